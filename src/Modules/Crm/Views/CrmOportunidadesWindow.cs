/*
 * Builds and drives the CRM opportunities window: a filterable grid of opportunities, a detail
 * form, an activities tab and a linked-budgets tab, all under one shared record bar. The full
 * listing is read into _todas. ReglasListadoDeOportunidades.Filtrar turns the on-screen filter
 * into the rows held in _filas. Selecting a row reloads the full opportunity into _actual, which
 * every tab paints from. Edits are possible only while _editando is on and are written by
 * GuardarAsync. Each save, archive, link or activity change rereads _todas and calls Aplicar, so
 * the grid, the totals and the selection stay in step.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Styles;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Las oportunidades del CRM: el embudo de ventas.
///
/// Tiene cuatro pestañas: Selección (rejilla filtrable y buscable),
/// Generales (la ficha de cada fila), Actividades (lo que se ha hecho y lo
/// que se tiene pendiente) y Presupuestos (los enlazados a la oportunidad).
///
/// La barra de registros de arriba sirve para todas: en la ficha manda
/// el botón «Aceptar»; en la rejilla, el buscador.
///
/// Del CRM no se borra: una oportunidad se archiva, y las archivadas solo
/// salen marcando «Incluir las archivadas».
/// </summary>
public partial class CrmOportunidadesWindow : Window
{
    /// <summary>
    /// Data access for opportunities, states, origins, loss reasons, budgets and activities. One
    /// instance serves the whole window, and every reload goes through it.
    /// </summary>
    private readonly AccessCrmPipelineRepository _repositorio = new();
    /// <summary>
    /// The rows currently shown in the selection grid. Aplicar clears and refills it from _todas.
    /// Navigation, reselection and the detail's client name all look rows up here, so an
    /// opportunity that is filtered out is invisible to them.
    /// </summary>
    private readonly ObservableCollection<OportunidadDelListado> _filas = new();
    /// <summary>
    /// Never null: the constructor turns a null user into an empty string. FiltroDeLaPantalla
    /// always puts this user into the filter, whatever filter record was applied.
    /// </summary>
    private readonly string _usuarioActual;
    /// <summary>
    /// When not empty, FiltroDeLaPantalla uses this client code in place of the Cliente filter box.
    /// It is also handed to the quick-create window, which keeps the window pinned to that client.
    /// </summary>
    private readonly string _codClienteFijo;

    /// <summary>
    /// Every opportunity returned by ObtenerParaElListado, unfiltered. It changes only on an
    /// explicit reload, so code that changes data must reread it before calling Aplicar, or the
    /// grid keeps showing the old values.
    /// </summary>
    private List<OportunidadDelListado> _todas = new();
    /// <summary>
    /// States as a plain id and name list. The detail combo uses the same order. The filter combo
    /// is shifted by one for its «(cualquiera)» entry.
    /// </summary>
    private List<SolvaDor.Modules.Crm.Models.CrmListaItem> _estados = new();
    /// <summary>
    /// Origins as an id and name list. Both the filter combo and the detail combo put a placeholder
    /// first, so their indexes are this list's index plus one.
    /// </summary>
    private List<SolvaDor.Modules.Crm.Models.CrmListaItem> _origenes = new();
    /// <summary>
    /// Pipeline view of the states, matched to _estados by id through MismoTexto. It feeds the
    /// probability defaults, the closing checks, the filtering and the totals line.
    /// </summary>
    private List<EstadoDelPipeline> _estadosDelPipeline = new();
    /// <summary>
    /// Bound to the budgets grid. PintarPresupuestos clears and refills it for the current
    /// opportunity.
    /// </summary>
    private readonly ObservableCollection<PresupuestoDelCrm> _presupuestos = new();
    /// <summary>
    /// Bound to the activities grid. PintarActividades rebuilds it each time it runs.
    /// </summary>
    private readonly ObservableCollection<FilaDeActividad> _actividades = new();

    // DataGrid (la lista de oportunidades)
    private DataGrid _rejilla = null!;

    // TabControl (los selectores de pestañas)
    private TabControl _pestanas = null!;

    // Botonera de registros de arriba
    private SolvaDor.Shared.Controls.RegistroBar _barra = null!;

    // Para saber si la línea de debajo de la botonera debe estar visible
    private Border _franjaDelFiltro = null!;
    /// <summary>
    /// Receives the sentence built by PintarFranjaDelFiltro, which lists the filters that are
    /// hiding rows.
    /// </summary>
    private TextBlock _textoDelFiltro = null!;

    // Para contar lo que se ve y lo que representa
    private TextBlock _resumen = null!;

    // Los campos de filtrar (en la pestaña Selección)
    private CheckBox _chkSoloMias = null!;
    /// <summary>
    /// Items 0, 1 and 2 stand for open, closed and all. PonerFiltro and FiltroDeLaPantalla both
    /// depend on that order.
    /// </summary>
    private ComboBox _cboSituacion = null!;
    private CheckBox _chkOlvidadas = null!;
    private CheckBox _chkArchivadas = null!;
    private TextBox _txtBuscar = null!;
    private TextBox _fCliente = null!;
    private ComboBox _fEstado = null!;
    private ComboBox _fOrigen = null!;
    private TextBox _fResponsable = null!;
    /// <summary>
    /// Its item positions are cast straight to and from OrdenDelListado, so position i must
    /// correspond to enum value i.
    /// </summary>
    private ComboBox _cboOrden = null!;

    // Los botones de las actividades, los documentos y los presupuestos: se crean al montar cada
    // pestaña y se encienden según lo que haya elegido.
    private Button _btnNuevaActividad = null!;
    private Button _btnModificarActividad = null!;
    private Button _btnMarcarHecha = null!;
    private Button _btnDocsActividad = null!;
    private Button _btnDocsOportunidad = null!;
    private Button _btnDocsOportunidadFicha = null!;
    private Button _btnNuevoPresupuesto = null!;
    private Button _btnVincularPresupuesto = null!;
    private Button _btnDesvincularPresupuesto = null!;

    // Los campos de la pestaña Ficha
    private TextBox _vTitulo = null!;
    private TextBox _vCliente = null!;
    private TextBox _vNombreCliente = null!;
    private TextBox _vResponsable = null!;
    private TextBox _vRepresentante = null!;
    private ComboBox _vEstado = null!;
    private ComboBox _vOrigen = null!;
    private TextBox _vImporte = null!;
    private TextBox _vProbabilidad = null!;
    private TextBox _vPonderado = null!;
    private CalendarDatePicker _vCierrePrevista = null!;
    private TextBox _vCompetidor = null!;
    private ComboBox _vPrioridad = null!;
    private TextBox _vDescripcion = null!;
    private TextBox _vObservaciones = null!;
    private TextBlock _vFirma = null!;

    // DataGrid (los presupuestos de la oportunidad)
    private DataGrid _rejillaPresupuestos = null!;

    // Para contar lo que se ve y lo que representan
    private TextBlock _resumenPresupuestos = null!;

    // La rejilla de las actividades de la oportunidad
    private DataGrid _rejillaActividades = null!;
    private TextBlock _resumenActividades = null!;

    // El embudo puede arrancar con «mostrar solo las olvidadas».
    private readonly bool _entrarEnLasOlvidadas;

    /// <summary>
    /// The full record for the selected row, or null when the grid is empty. Every tab paints from
    /// it, and GuardarAsync copies the form into it before writing.
    /// </summary>
    private Oportunidad? _actual;
    /// <summary>
    /// True only while a saved opportunity is being edited. SetEditando enforces this, and both the
    /// state-change handler and GuardarAsync do nothing while it is false.
    /// </summary>
    private bool _editando;
    /// <summary>
    /// The pipeline state the current probability value belongs to. AlCambiarElEstadoEnLaFicha uses
    /// it to tell a state's default probability from one typed by hand.
    /// </summary>
    private EstadoDelPipeline? _estadoEnLaCaja;

    /// <summary>
    /// If idOportunidadInicial is positive, only the jump to that opportunity is scheduled and
    /// empezarConAlta is ignored.
    /// </summary>
    public CrmOportunidadesWindow(
        string usuarioActual,
        string codClienteFijo = "",
        bool entrarEnLasOlvidadas = false,
        int idOportunidadInicial = 0,
        bool empezarConAlta = false)
    {
        _usuarioActual = usuarioActual ?? "";
        // Trimmed, so a code made only of spaces counts as no fixed client.
        _codClienteFijo = (codClienteFijo ?? "").Trim();
        _entrarEnLasOlvidadas = entrarEnLasOlvidadas;

        Title = T("Crm.Oportunidades.Titulo", "Oportunidades (CRM)");
        Width = 1180;
        Height = 860;
        MinWidth = 900;
        MinHeight = 620;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;
        // Montar must run before anything below, because it creates every control that the list,
        // filter and paint methods write to.
        Content = Montar();

        ErpTabTitleStyle.ApplyTo(this);

        // The lists and _todas have to be loaded before the first filter, because Aplicar filters
        // _todas and reads the combos filled here.
        CargarListas();
        // Applying the start filter selects the first row that passes, if any. That selection
        // loads _actual through Seleccionar.
        PonerFiltroDeArranque();
        // Starts read-only. SetEditando(false) also sets the text boxes' backgrounds and disables
        // the combos and the date picker.
        SetEditando(false);
        // Painting both tabs here leaves them consistent, whether or not Aplicar found a row to
        // select.
        PintarActividades();
        PintarPresupuestos();

        // Si la abren con una oportunidad concreta se la enseña nada más
        // arrancar: en la rejilla y abierta en su ficha.
        //
        // Si la abren para dar de alta una desde cero se abre la ventana de
        // alta nada más aparecer.
        if (idOportunidadInicial > 0)
        {
            // Deferred to Opened, so the jump runs once the window is on screen and its grid is
            // filled.
            Opened += (_, _) => IrALaOportunidad(idOportunidadInicial);
        }
        else if (empezarConAlta)
        {
            // Deferred to Opened, so the quick-create dialog opens over the window that is already
            // showing.
            Opened += async (_, _) => await AltaRapida();
        }
    }

    /// <summary>
    /// Pone el filtro en «todas», busca la oportunidad entre las que se han
    /// pintado y la abre en la pestaña Generales.
    /// </summary>
    private void IrALaOportunidad(int id)
    {
        // Starts from the empty filter with archived ones included, so the target passes whether
        // or not it is archived. A fixed client code still narrows the list, because Aplicar
        // rebuilds the filter through FiltroDeLaPantalla.
        var filtro = ReglasListadoDeOportunidades.FiltroSinNada() with
        {
            Usuario = _usuarioActual,
            IncluirArchivadas = true,
        };
        PonerFiltro(filtro);

        // If the id is not among the rows left after filtering, the window stays on Selección with
        // the wide filter applied.
        var fila = _filas.FirstOrDefault(f => f.IdOportunidad == id);
        if (fila == null) return;

        // Setting SelectedItem raises SelectionChanged, so Seleccionar loads the full opportunity
        // before the tab switch below.
        _rejilla.SelectedItem = fila;
        // Index 1 is Generales, following the tab order built in Montar.
        _pestanas.SelectedIndex = 1;
    }

    // ------------------------------------------------------------------
    //  Montaje de la ventana
    // ------------------------------------------------------------------

    private Control Montar()
    {
        // Define el diseño general de la ventana: DockPanel con LastChildFill
        var raiz = new DockPanel { LastChildFill = true };

        // Crea una nueva barra de registros para la parte superior de la ventana
        _barra = new SolvaDor.Shared.Controls.RegistroBar();
        // SetEditando calls this again after every SetEditing, so the bar keeps the same setup in
        // both modes.
        _barra.PrepararUsoDirecto();

        // Configura los campos que se mostrarán en el panel de búsqueda de registros
        _barra.SetCamposBusqueda("Título", "Cliente", "Estado", "Importe", "Cierre", "Responsable");
        
        // Desactiva el modo de edición inicialmente
        _barra.SetEditing(false);

        // Configura los eventos de los botones de navegación y gestión de registros
        _barra.NuevoButton.Click += async (_, _) => await AltaRapida();
        // Edit needs a loaded opportunity. SetEditando can still refuse, and stay read-only, when
        // that opportunity has no id yet.
        _barra.EditarButton.Click += (_, _) =>
        {
            if (_actual == null) return;
            _pestanas.SelectedIndex = 1;
            SetEditando(true);
        };
        // The delete button never deletes. It toggles the archived flag of the current
        // opportunity.
        _barra.EliminarButton.Click += (_, _) => ArchivarODesarchivar();
        // Refresh rereads states, origins and the full listing, then refilters. The current
        // opportunity stays selected if it still passes.
        _barra.RefrescarButton.Click += (_, _) => { CargarListas(); Aplicar(); };
        _barra.BuscarButton.Click += (_, _) => Aplicar();
        _barra.PrimeroButton.Click += (_, _) => Ir(0);
        _barra.AnteriorButton.Click += (_, _) => IrRelativo(-1);
        _barra.SiguienteButton.Click += (_, _) => IrRelativo(1);
        // On an empty grid Ir returns straight away, so Último with zero rows, which would ask for
        // index -1, does nothing.
        _barra.UltimoButton.Click += (_, _) => Ir(_filas.Count - 1);
        _barra.AceptarButton.Click += async (_, _) => await GuardarAsync();
        // Cancel leaves edit mode and repaints from _actual, discarding whatever was typed.
        // _actual itself is changed only by GuardarAsync and the other save paths.
        _barra.CancelarButton.Click += (_, _) => { SetEditando(false); PintarFicha(); };
        // Closes the window with true as its dialog result.
        _barra.SalirRegistroButton.Click += (_, _) => Close(true);

        DockPanel.SetDock(_barra, Dock.Top);
        raiz.Children.Add(_barra);

        // Franja que avisa de que el listado está filtrado y lo deja volver sin esfuerzo.
        _textoDelFiltro = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                                          Foreground = new SolidColorBrush(Color.Parse("#7C2D12")) };
        // Ver todas resets every filter control to the empty filter and applies it straight away.
        var verTodas = new Button { Content = T("Crm.Filtro.VerTodas", "Ver todas"), Height = 30,
                                    Margin = new Thickness(10, 0, 0, 0) };
        // Uses the same call as «Quitar los filtros», so the strip and the side panel clear the
        // filters the same way.
        verTodas.Click += (_, _) => PonerFiltro(ReglasListadoDeOportunidades.FiltroSinNada());
        var franja = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        franja.Children.Add(_textoDelFiltro);
        franja.Children.Add(verTodas);
        // Visible only when PintarFranjaDelFiltro finds that the filter hides something. It sits
        // between the bar and the tabs.
        _franjaDelFiltro = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FEF3C7")),
            BorderBrush = new SolidColorBrush(Color.Parse("#D97706")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 5),
            Child = franja,
        };
        DockPanel.SetDock(_franjaDelFiltro, Dock.Top);
        raiz.Children.Add(_franjaDelFiltro);

        _pestanas = new TabControl();
        // This order fixes the tab indexes used elsewhere: 0 Selección, 1 Generales, 2
        // Actividades, 3 Presupuestos. Each builder stores its controls in fields, so all of them
        // exist once Montar returns.
        _pestanas.ItemsSource = new object[]
        {
            new TabItem { Header = ErpTabTitleStyle.Header(T("Common.Selection", "Selección")), Content = PestanaListado() },
            new TabItem { Header = ErpTabTitleStyle.Header(T("Common.General", "Generales")),   Content = PestanaFicha() },
            new TabItem { Header = ErpTabTitleStyle.Header(T("Crm.Tab.Actividades", "Actividades")), Content = PestanaActividades() },
            new TabItem { Header = ErpTabTitleStyle.Header(T("Crm.Tab.Presupuestos", "Presupuestos")), Content = PestanaPresupuestos() },
        };
        raiz.Children.Add(_pestanas);

        // Sincroniza el texto de búsqueda de la barra de registros con el campo de búsqueda del panel Selección
        _barra.BuscarTextBox.TextChanged += (_, _) =>
        {
            // Copies the bar's search text into the Selección box and refilters. The ordinal
            // comparison skips the refilter when the box already holds exactly the same text.
            var texto = _barra.BuscarTextBox.Text ?? "";
            if (string.Equals(texto, _txtBuscar.Text ?? "", StringComparison.Ordinal)) return;
            _txtBuscar.Text = texto;
            Aplicar();
        };

        // Explica el borrado del CRM: aquí «eliminar» siempre archiva.
        ToolTip.SetTip(_barra.EliminarButton, T("Crm.Tip.Archivar",
            "Archivar la oportunidad (o desarchivarla si ya lo está). Las archivadas se ven marcando «Incluir las archivadas»."));

        return raiz;
    }

    private Control PestanaListado()
    {
        var raiz = new DockPanel { LastChildFill = true };

        // ---- Los campos de filtrar ----

        var pila = new StackPanel { Width = 230, Margin = new Thickness(8), Spacing = 5 };

        // A NaN width leaves the box without a fixed width, so its layout decides the size.
        _txtBuscar = Caja(double.NaN);
        // Caja left-aligns its boxes. Stretching here makes the search box fill the panel's width.
        _txtBuscar.HorizontalAlignment = HorizontalAlignment.Stretch;
        pila.Children.Add(Rotulo(T("Crm.Filtro.Buscar", "Buscar")));
        pila.Children.Add(_txtBuscar);
        pila.Children.Add(new TextBlock
        {
            Text = T("Crm.Filtro.BuscarPista", "Busca en el título, el cliente, el competidor y las observaciones. No hacen falta los acentos."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#475569")),
        });

        // None of the filter controls refilter when they change. Their values take effect on
        // Buscar, on the bar's search, or on any PonerFiltro call.
        _chkSoloMias = new CheckBox { Content = T("Crm.Filtro.SoloMias", "Solo las mías") };
        pila.Children.Add(_chkSoloMias);

        pila.Children.Add(Rotulo(T("Crm.Filtro.Situacion", "Situación")));
        _cboSituacion = new ComboBox { Width = 200 };
        _cboSituacion.ItemsSource = new List<string>
        {
            T("Crm.Situacion.Abiertas", "Abiertas"),
            T("Crm.Situacion.Cerradas", "Cerradas"),
            T("Crm.Situacion.Todas",    "Todas"),
        };
        // Starts on «Abiertas», although PonerFiltroDeArranque overwrites it straight after
        // construction.
        _cboSituacion.SelectedIndex = 0;
        pila.Children.Add(_cboSituacion);

        _chkOlvidadas = new CheckBox { Content = T("Crm.Filtro.SoloOlvidadas", "Solo las olvidadas") };
        pila.Children.Add(_chkOlvidadas);

        _chkArchivadas = new CheckBox { Content = T("Crm.Filtro.IncluirArchivadas", "Incluir las archivadas") };
        pila.Children.Add(_chkArchivadas);

        pila.Children.Add(Rotulo(T("Crm.Campo.Cliente", "Cliente")));
        _fCliente = Caja(130);
        SolvaDor.Shared.Controls.AtajoDeCuenta.SetActivo(_fCliente, true);
        var filaCliente = new StackPanel { Orientation = Orientation.Horizontal };
        filaCliente.Children.Add(_fCliente);
        // No name box is passed, so the lookup fills only the client code here.
        filaCliente.Children.Add(BotonCliente(_fCliente, null));
        pila.Children.Add(filaCliente);

        pila.Children.Add(Rotulo(T("Crm.Campo.Estado", "Estado")));
        // Filled in CargarListas, with «(cualquiera)» placed in front of the states.
        _fEstado = new ComboBox { Width = 200 };
        pila.Children.Add(_fEstado);

        pila.Children.Add(Rotulo(T("Crm.Campo.Origen", "Origen")));
        _fOrigen = new ComboBox { Width = 200 };
        pila.Children.Add(_fOrigen);

        pila.Children.Add(Rotulo(T("Crm.Campo.Responsable", "Responsable")));
        _fResponsable = Caja(200);
        pila.Children.Add(_fResponsable);

        pila.Children.Add(Rotulo(T("Crm.Filtro.Orden", "Ordenar por")));
        _cboOrden = new ComboBox { Width = 200 };
        _cboOrden.ItemsSource = new List<string>
        {
            T("Crm.Orden.Prisa", "Lo que corre más prisa"),
            T("Crm.Orden.Importe", "Importe"),
            T("Crm.Orden.Alta", "Fecha de alta"),
            T("Crm.Orden.Cliente", "Cliente"),
            T("Crm.Orden.Estado", "Estado"),
        };
        // Starts on the first order, which the (OrdenDelListado) cast reads as enum value 0.
        _cboOrden.SelectedIndex = 0;
        pila.Children.Add(_cboOrden);

        var buscar = new Button { Content = T("Common.Search", "Buscar"), Height = 32,
                                  Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        buscar.Click += (_, _) => Aplicar();
        pila.Children.Add(buscar);

        var quitar = new Button { Content = T("Crm.Filtro.Quitar", "Quitar los filtros"), Height = 28,
                                  HorizontalAlignment = HorizontalAlignment.Left };
        // «Quitar los filtros» applies the empty filter through PonerFiltro, which also resets the
        // state and origin combos.
        quitar.Click += (_, _) => PonerFiltro(ReglasListadoDeOportunidades.FiltroSinNada());
        pila.Children.Add(quitar);

        var como = new Button { Content = T("Crm.Filtro.ComoAlEntrar", "Las mías y abiertas"), Height = 28,
                                HorizontalAlignment = HorizontalAlignment.Left };
        // Restores the entry filter for the current user, the same one the window opens with
        // unless it was opened for the forgotten ones.
        como.Click += (_, _) => PonerFiltroDeEntrada();
        pila.Children.Add(como);

        var scrollFiltros = new ScrollViewer
        {
            Content = pila,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Docked right, so the grid, added last to a LastChildFill panel, takes all the remaining
        // space.
        DockPanel.SetDock(scrollFiltros, Dock.Right);
        raiz.Children.Add(scrollFiltros);

        // ---- Lo que se enseña ----

        _resumen = new TextBlock { Margin = new Thickness(10, 6, 10, 2), FontWeight = FontWeight.SemiBold };
        // Docked at the bottom under the grid. PintarResumen fills it on every Aplicar.
        DockPanel.SetDock(_resumen, Dock.Bottom);
        raiz.Children.Add(_resumen);

        // Read-only and bound to _filas. Aplicar changes what it shows by replacing the
        // collection's contents, not by setting a new source.
        _rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _filas,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
        };
        _rejilla.Columns.Add(Col(T("Crm.Col.Numero", "Nº"), nameof(OportunidadDelListado.IdOportunidad), 55));
        _rejilla.Columns.Add(ColAncha(T("Crm.Campo.Titulo", "Título"), nameof(OportunidadDelListado.Titulo), 150));
        _rejilla.Columns.Add(ColAncha(T("Crm.Campo.Cliente", "Cliente"), nameof(OportunidadDelListado.NombreCliente), 120));
        _rejilla.Columns.Add(Col(T("Crm.Campo.Estado", "Estado"), nameof(OportunidadDelListado.NombreEstado), 120));
        // Amounts go through a template, so they are formatted with N2 in the current culture and
        // aligned right.
        _rejilla.Columns.Add(ColDinero(T("Crm.Col.Importe", "Importe"),
            o => o.ImporteEstimado, 110));
        // The probability uses the «0.##» format with no % sign: 50 shows as 50, and 37.5 shows as
        // 37.5 with the culture's decimal separator.
        _rejilla.Columns.Add(ColPorciento(T("Crm.Col.Prob", "Prob. %"), 90));
        _rejilla.Columns.Add(ColDinero(T("Crm.Col.Ponderado", "Ponderado"),
            o => o.ValorPonderado, 110));
        // The expected close date is always shown plain. Only the Próxima column is flagged when
        // its date has passed.
        _rejilla.Columns.Add(ColFecha(T("Crm.Col.CierrePrevista", "Cierre prev."),
            o => o.FechaCierrePrevista, 110, false));
        _rejilla.Columns.Add(ColFecha(T("Crm.Col.Proxima", "Próxima"),
            o => o.ProximaActividad, 110, true));
        _rejilla.Columns.Add(Col(T("Crm.Campo.Responsable", "Responsable"), nameof(OportunidadDelListado.UsuarioResponsable), 120));
        // Every selection change reloads the opportunity from the repository and repaints the
        // detail, activities and budgets.
        _rejilla.SelectionChanged += (_, _) => Seleccionar();
        // Double tap opens Generales, but only when a row has been loaded into _actual.
        _rejilla.DoubleTapped += (_, _) => { if (_actual != null) _pestanas.SelectedIndex = 1; };
        raiz.Children.Add(_rejilla);

        return raiz;
    }

    private Control PestanaFicha()
    {
        var g = new Grid { Margin = new Thickness(12) };
        // Four columns: label, value, label, value. Wide fields start at column 1 and span the
        // last three.
        g.ColumnDefinitions = new ColumnDefinitions("130,*,130,*");
        // Row 8, Observaciones, takes the leftover height. Every other row sizes to its content.
        g.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*,Auto");

        // ---- Fila 0: Título ----

        _vTitulo = Caja(double.NaN);
        Poner(g, Etiqueta(T("Crm.Campo.Titulo", "Título") + " :"), 0, 0);
        PonerAncho(g, _vTitulo, 0, 1, 3);

        // ---- Fila 1: Cliente (más ventana de cuentas y este documento) ----

        _vCliente = Caja(120);
        SolvaDor.Shared.Controls.AtajoDeCuenta.SetActivo(_vCliente, true);
        // The name box is never typed into. The client lookup fills it, or PintarFicha takes it
        // from the listing row.
        _vNombreCliente = Caja(double.NaN);
        _vNombreCliente.IsReadOnly = true;
        var celdaCliente = new StackPanel { Orientation = Orientation.Horizontal };
        celdaCliente.Children.Add(_vCliente);
        celdaCliente.Children.Add(BotonCliente(_vCliente, _vNombreCliente));
        celdaCliente.Children.Add(_vNombreCliente);
        // Starts disabled. PintarActividades enables it once a saved opportunity is selected.
        _btnDocsOportunidadFicha = new Button
        {
            Content = T("Crm.Docs.DeLaOportunidad", "Documentos de la oportunidad"),
            Margin = new Thickness(8, 4, 4, 4),
            Padding = new Thickness(10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = false,
        };
        _btnDocsOportunidadFicha.Click += async (_, _) => await DocumentosDeLaOportunidad();
        celdaCliente.Children.Add(_btnDocsOportunidadFicha);
        Poner(g, Etiqueta(T("Crm.Campo.Cliente", "Cliente") + " :"), 1, 0);
        PonerAncho(g, celdaCliente, 1, 1, 3);

        // ---- Fila 2: Estado + Origen ----

        _vEstado = new ComboBox { Width = 200, Margin = new Thickness(4) };
        // While editing, a state change can rewrite the probability box, through
        // AlCambiarElEstadoEnLaFicha.
        _vEstado.SelectionChanged += (_, _) => AlCambiarElEstadoEnLaFicha();
        _vOrigen = new ComboBox { Width = 200, Margin = new Thickness(4) };
        Poner(g, Etiqueta(T("Crm.Campo.Estado", "Estado") + " :"), 2, 0);
        Poner(g, _vEstado, 2, 1);
        Poner(g, Etiqueta(T("Crm.Campo.Origen", "Origen") + " :"), 2, 2);
        Poner(g, _vOrigen, 2, 3);

        // ---- Fila 3: Importe + Probabilidad + Ponderado ----

        _vImporte = Caja(130);
        _vProbabilidad = Caja(80);
        // Ponderado is computed only in PintarFicha from the stored values. It does not follow
        // what is typed until the record is saved and repainted.
        _vPonderado = Caja(130);
        _vPonderado.IsReadOnly = true; // lo saca el sistema
        Poner(g, Etiqueta(T("Crm.Campo.ImporteEstimado", "Importe estimado") + " :"), 3, 0);
        Poner(g, _vImporte, 3, 1);
        var filaProb = new StackPanel { Orientation = Orientation.Horizontal };
        filaProb.Children.Add(_vProbabilidad);
        filaProb.Children.Add(new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center,
                                              Margin = new Thickness(2, 0, 10, 0) });
        filaProb.Children.Add(new TextBlock { Text = T("Crm.Campo.Ponderado", "Ponderado") + ":",
                                              VerticalAlignment = VerticalAlignment.Center });
        filaProb.Children.Add(_vPonderado);
        Poner(g, Etiqueta(T("Crm.Campo.Probabilidad", "Probabilidad") + " :"), 3, 2);
        Poner(g, filaProb, 3, 3);

        // ---- Fila 4: Responsable + Representante ----

        _vResponsable = Caja(180);
        _vRepresentante = Caja(130);
        var filaRep = new StackPanel { Orientation = Orientation.Horizontal };
        filaRep.Children.Add(_vRepresentante);
        // Looks up the Representantes table and writes the chosen CodRepresentante into the box.
        filaRep.Children.Add(BotonLookup(_vRepresentante, "Representantes", "CodRepresentante", "Nombre"));
        Poner(g, Etiqueta(T("Crm.Campo.Responsable", "Responsable") + " :"), 4, 0);
        Poner(g, _vResponsable, 4, 1);
        Poner(g, Etiqueta(T("Crm.Campo.Representante", "Representante") + " :"), 4, 2);
        Poner(g, filaRep, 4, 3);

        // ---- Fila 5: Cierre previsto + Prioridad ----

        _vCierrePrevista = new CalendarDatePicker { Width = 180, Margin = new Thickness(4),
                                                    HorizontalAlignment = HorizontalAlignment.Left };
        _vPrioridad = new ComboBox { Width = 160, Margin = new Thickness(4) };
        // The order Alta, Normal, Baja matches the normalized priorities 1, 0 and -1 used by
        // PintarFicha and GuardarAsync.
        _vPrioridad.ItemsSource = new List<string>
        {
            T("Crm.Prioridad.Alta", "Alta"),
            T("Crm.Prioridad.Normal", "Normal"),
            T("Crm.Prioridad.Baja", "Baja"),
        };
        Poner(g, Etiqueta(T("Crm.Campo.CierrePrevista", "Cierre previsto") + " :"), 5, 0);
        Poner(g, _vCierrePrevista, 5, 1);
        Poner(g, Etiqueta(T("Crm.Campo.Prioridad", "Prioridad") + " :"), 5, 2);
        Poner(g, _vPrioridad, 5, 3);

        // ---- Fila 6: Competidor ----

        _vCompetidor = Caja(double.NaN);
        _vCompetidor.HorizontalAlignment = HorizontalAlignment.Stretch;
        Poner(g, Etiqueta(T("Crm.Campo.Competidor", "Competidor") + " :"), 6, 0);
        // The competitor spans the three value columns, like the title.
        PonerAncho(g, _vCompetidor, 6, 1, 3);

        // ---- Fila 7: Descripción ----

        _vDescripcion = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                      MinHeight = 70, Margin = new Thickness(4),
                                      Background = Brushes.White };
        Poner(g, Etiqueta(T("Crm.Campo.Descripcion", "Descripción") + " :"), 7, 0);
        PonerAncho(g, _vDescripcion, 7, 1, 3);

        // ---- Fila 8: Observaciones ----

        _vObservaciones = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                        MinHeight = 80, Margin = new Thickness(4),
                                        Background = Brushes.LightYellow };
        Poner(g, Etiqueta(T("Crm.Campo.Observaciones", "Observaciones") + " :"), 8, 0);
        PonerAncho(g, _vObservaciones, 8, 1, 3);

        // ---- Fila 9: Quién la ha dado de alta ----

        _vFirma = new TextBlock { Margin = new Thickness(4, 6, 4, 0), FontSize = 11,
                                  Foreground = new SolidColorBrush(Color.Parse("#475569")),
                                  TextWrapping = TextWrapping.Wrap };
        // The signature line spans all four columns, labels included, under the notes.
        PonerAncho(g, _vFirma, 9, 0, 4);

        var scroll = new ScrollViewer
        {
            Content = g,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Scrolling both ways keeps every field reachable when the window is at its minimum size.
        return scroll;
    }

    // ------------------------------------------------------------------
    //  Las listas y el filtro
    // ------------------------------------------------------------------

    private void CargarListas()
    {
        // Each call rereads everything from the repository, including the full listing in _todas.
        _estados = _repositorio.ObtenerEstados();
        _origenes = _repositorio.ObtenerOrigenes();
        _estadosDelPipeline = _repositorio.ObtenerEstadosDelPipeline();
        _todas = _repositorio.ObtenerParaElListado();

        // «(cualquiera)» at index 0 means no state filter. FiltroDeLaPantalla subtracts one, so
        // index 0 becomes -1 and IdDeLaLista returns an empty id.
        var filtroEstados = new List<string> { T("Crm.Filtro.Cualquiera", "(cualquiera)") };
        filtroEstados.AddRange(_estados.Select(e => e.Nombre));
        _fEstado.ItemsSource = filtroEstados;
        // After the items change, picks the catch-all entry whenever the combo is left with no
        // selection.
        if (_fEstado.SelectedIndex < 0) _fEstado.SelectedIndex = 0;

        // The detail's state combo has no placeholder, so its index is the same as the index in
        // _estados.
        _vEstado.ItemsSource = _estados.Select(e => e.Nombre).ToList();

        var filtroOrigenes = new List<string> { T("Crm.Filtro.Cualquiera", "(cualquiera)") };
        filtroOrigenes.AddRange(_origenes.Select(o => o.Nombre));
        // Same «(cualquiera)» scheme as the states, read back through IdDeLaLista with the index
        // minus one.
        _fOrigen.ItemsSource = filtroOrigenes;
        if (_fOrigen.SelectedIndex < 0) _fOrigen.SelectedIndex = 0;

        // En la ficha la ComboBox lleva primero "(sin origen)" para poder quitarlo.
        var origenesDeLaFicha = new List<string> { T("Crm.Filtro.SinOrigen", "(sin origen)") };
        origenesDeLaFicha.AddRange(_origenes.Select(o => o.Nombre));
        // PintarFicha selects an origin with FindIndex + 1 on this list, and GuardarAsync reads it
        // back with - 1.
        _vOrigen.ItemsSource = origenesDeLaFicha;
    }

    /// <summary>
    /// El filtro de entrada: las del usuario que entra y abiertas.
    /// </summary>
    private void PonerFiltroDeEntrada()
    {
        // The entry filter is built for _usuarioActual by the rules class. PonerFiltro then writes
        // it into the controls and applies it.
        PonerFiltro(ReglasListadoDeOportunidades.FiltroDeEntrada(_usuarioActual));
    }

    /// <summary>
    /// El filtro con el que se abre: el de entrada, o el de las olvidadas
    /// cuando la ventana se abre para verlas.
    /// </summary>
    private void PonerFiltroDeArranque()
    {
        // Used only by the constructor. The «Las mías y abiertas» button always uses the entry
        // filter instead.
        PonerFiltro(_entrarEnLasOlvidadas
            ? ReglasListadoDeOportunidades.FiltroDeLasOlvidadas(_usuarioActual)
            : ReglasListadoDeOportunidades.FiltroDeEntrada(_usuarioActual));
    }

    private void PonerFiltro(FiltroDeOportunidades f)
    {
        // Writes the filter into the controls instead of applying it directly, so what Aplicar
        // reads back is exactly what the screen shows.
        _chkSoloMias.IsChecked = f.SoloMias;
        // Any situation other than open or closed maps to «Todas», index 2.
        _cboSituacion.SelectedIndex = f.Situacion switch
        {
            SituacionDeLaOportunidad.Abiertas => 0,
            SituacionDeLaOportunidad.Cerradas => 1,
            _ => 2,
        };
        _chkOlvidadas.IsChecked = f.SoloOlvidadas;
        _chkArchivadas.IsChecked = f.IncluirArchivadas;
        _txtBuscar.Text = f.Texto;
        _fCliente.Text = f.CodCliente;
        _fResponsable.Text = f.UsuarioResponsable;
        // State and origin always go back to «(cualquiera)», because the filter's IdEstado and
        // IdOrigen are not written into the combos.
        _fEstado.SelectedIndex = 0;
        _fOrigen.SelectedIndex = 0;
        // Assumes the order enum values line up with the positions in _cboOrden.
        _cboOrden.SelectedIndex = (int)f.Orden;
        // Applying also repaints the strip and the totals line, and reselects a row.
        Aplicar();
    }

    /// <summary>
    /// El filtro tal como está montado ahora mismo en la pantalla.
    /// </summary>
    private FiltroDeOportunidades FiltroDeLaPantalla() => new()
    {
        Usuario = _usuarioActual,
        SoloMias = _chkSoloMias.IsChecked == true,
        Situacion = _cboSituacion.SelectedIndex switch
        {
            0 => SituacionDeLaOportunidad.Abiertas,
            1 => SituacionDeLaOportunidad.Cerradas,
            _ => SituacionDeLaOportunidad.Todas,
        },
        SoloOlvidadas = _chkOlvidadas.IsChecked == true,
        IncluirArchivadas = _chkArchivadas.IsChecked == true,
        Texto = _txtBuscar.Text ?? "",
        CodCliente = _codClienteFijo.Length > 0 ? _codClienteFijo : (_fCliente.Text ?? ""),
        IdEstado = IdDeLaLista(_estados, _fEstado.SelectedIndex - 1),
        IdOrigen = IdDeLaLista(_origenes, _fOrigen.SelectedIndex - 1),
        UsuarioResponsable = _fResponsable.Text ?? "",
        Orden = (OrdenDelListado)Math.Max(0, _cboOrden.SelectedIndex),
    };

    private void Aplicar()
    {
        // The filter is rebuilt from the controls every time, so any choices not yet applied take
        // effect now.
        var filtro = FiltroDeLaPantalla();

        // Filters the cached _todas, passing the current time so time-based rules are judged
        // against now.
        var dentro = ReglasListadoDeOportunidades.Filtrar(
            _todas, _estadosDelPipeline, filtro, DateTime.Now);

        // Remembered before Clear, because emptying the bound collection can drop the grid's
        // selection.
        var seleccionado = _actual?.IdOportunidad ?? 0;
        // Clearing can raise SelectionChanged with no item, which Seleccionar ignores. _actual
        // stays as it was until a row is chosen below.
        _filas.Clear();
        foreach (var fila in dentro) _filas.Add(fila);

        PintarFranjaDelFiltro(filtro, dentro.Count);
        PintarResumen(dentro);

        // If opportunity 42 was selected and still passes, it is selected again. If it was
        // filtered out, the first row is selected. With no rows, _actual is cleared and every tab
        // repaints empty. Any selection made here goes through Seleccionar and rereads the record.
        var que = dentro.FirstOrDefault(o => o.IdOportunidad == seleccionado);
        if (que != null) _rejilla.SelectedItem = que;
        else if (_filas.Count > 0) _rejilla.SelectedItem = _filas[0];
        else { _actual = null; PintarFicha(); PintarActividades(); PintarPresupuestos(); }
    }

    /// <summary>
    /// Avisa de que el listado está filtrado y dice por qué.
    /// </summary>
    private void PintarFranjaDelFiltro(FiltroDeOportunidades filtro, int cuantas)
    {
        // When nothing is hidden, the strip is hidden and its old text is left in place.
        var escondiendo = ReglasListadoDeOportunidades.EstaEscondiendoAlgo(filtro);
        _franjaDelFiltro.IsVisible = escondiendo;
        if (!escondiendo) return;

        var piezas = new List<string>();
        // «solo las tuyas» is listed only when there is a user to compare with.
        if (filtro.SoloMias && filtro.Usuario.Length > 0) piezas.Add(T("Crm.Filtro.Dice.Mias", "solo las tuyas"));
        if (filtro.Situacion == SituacionDeLaOportunidad.Abiertas) piezas.Add(T("Crm.Filtro.Dice.Abiertas", "solo las abiertas"));
        if (filtro.Situacion == SituacionDeLaOportunidad.Cerradas) piezas.Add(T("Crm.Filtro.Dice.Cerradas", "solo las cerradas"));
        if (filtro.SoloOlvidadas) piezas.Add(T("Crm.Filtro.Dice.Olvidadas", "solo las olvidadas"));
        // Each text criterion is listed only when it is non-blank after trimming, matching what
        // hides rows.
        if (filtro.CodCliente.Trim().Length > 0) piezas.Add(T("Crm.Filtro.Dice.Cliente", "un cliente"));
        if (filtro.IdEstado.Trim().Length > 0) piezas.Add(T("Crm.Filtro.Dice.Estado", "un estado"));
        if (filtro.IdOrigen.Trim().Length > 0) piezas.Add(T("Crm.Filtro.Dice.Origen", "un origen"));
        if (filtro.UsuarioResponsable.Trim().Length > 0) piezas.Add(T("Crm.Filtro.Dice.Responsable", "un responsable"));
        if (filtro.Texto.Trim().Length > 0) piezas.Add(T("Crm.Filtro.Dice.Texto", "un texto"));

        // With 12 rows and the entry filter, the text reads, with each piece translated, «Estás
        // viendo 12 oportunidades: el listado está filtrado por solo las tuyas, solo las abiertas.
        // Puede haber más.»
        _textoDelFiltro.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("Crm.Filtro.Aviso", "Estás viendo {0} oportunidades: el listado está filtrado por {1}. Puede haber más."),
            cuantas.ToString(System.Globalization.CultureInfo.CurrentCulture),
            string.Join(", ", piezas));
    }

    private void PintarResumen(List<OportunidadDelListado> dentro)
    {
        var ahora = DateTime.Now;
        // Maps the visible rows to the pipeline shape the totals need. The id goes through the
        // invariant culture, so it carries no group separators.
        var tabla = dentro.Select(o => new OportunidadEnElPipeline
        {
            Id = o.IdOportunidad.ToString(System.Globalization.CultureInfo.InvariantCulture),
            IdEstado = o.IdEstado,
            ImporteEstimado = o.ImporteEstimado,
            Probabilidad = o.Probabilidad,
            FechaCierreReal = o.FechaCierreReal,
            ProximaActividad = o.ProximaActividad,
            ProximaActividadPorDelante = o.ProximaActividadPorDelante,
        });
        // The period is the current calendar month. On 15 March it runs from 1 March to 31 March,
        // which is 1 April minus one day.
        var resumen = ReglasPipeline.Resumir(tabla, _estadosDelPipeline,
            new DateTime(ahora.Year, ahora.Month, 1),
            new DateTime(ahora.Year, ahora.Month, 1).AddMonths(1).AddDays(-1), ahora);

        // The totals cover only the visible rows, so the line changes with the filter. Amounts are
        // shown with N2 in the current culture.
        _resumen.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("Crm.Resumen", "{0} en el listado · {1} abiertas por {2} · ponderado {3} · {4} sin próxima acción"),
            dentro.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
            resumen.Abiertas.ToString(System.Globalization.CultureInfo.CurrentCulture),
            resumen.Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
            resumen.Ponderado.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
            resumen.Olvidadas.ToString(System.Globalization.CultureInfo.CurrentCulture));
    }

    private void Seleccionar()
    {
        // Ignores a change to no selection, such as while Aplicar clears the grid.
        if (_rejilla.SelectedItem is not OportunidadDelListado elegida) return;
        // Reads the full record instead of using the listing row, so the detail has every field,
        // including description, notes and loss reason.
        _actual = _repositorio.ObtenerOportunidad(elegida.IdOportunidad);
        PintarFicha();
        PintarActividades();
        PintarPresupuestos();
    }

    private void PintarFicha()
    {
        // With no selection, an empty Oportunidad blanks every field and hides the signature line.
        var o = _actual ?? new Oportunidad();

        _vTitulo.Text = o.Titulo;
        _vCliente.Text = o.CodCliente;
        // The client name comes from the visible listing row. If that row is not in the grid, the
        // name box stays empty.
        _vNombreCliente.Text = _filas.FirstOrDefault(f => f.IdOportunidad == o.IdOportunidad)?.NombreCliente ?? "";
        _vResponsable.Text = o.UsuarioResponsable;
        _vRepresentante.Text = o.CodRepresentante;

        // FindIndex returns -1 for an unknown or empty state, which leaves the combo with nothing
        // selected.
        _vEstado.SelectedIndex = _estados.FindIndex(e =>
            ReglasListadoDeOportunidades.MismoTexto(e.Id, o.IdEstado));
        // Keeps the stored state's pipeline entry as the reference for the next probability
        // change.
        _estadoEnLaCaja = _estadosDelPipeline.FirstOrDefault(e =>
            ReglasListadoDeOportunidades.MismoTexto(e.Id, o.IdEstado));

        // The + 1 skips «(sin origen)». An unknown or empty origin gives -1 + 1 = 0, which selects
        // «(sin origen)».
        _vOrigen.SelectedIndex = _origenes.FindIndex(x =>
            ReglasListadoDeOportunidades.MismoTexto(x.Id, o.IdOrigen)) + 1;

        // A zero amount shows as an empty box rather than as zero with decimals.
        _vImporte.Text = o.ImporteEstimado == 0 ? "" : o.ImporteEstimado.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        // «0.##» drops trailing zeros, so 50 shows as 50 and 12.5 as 12.5, with the current
        // culture's decimal separator.
        _vProbabilidad.Text = o.Probabilidad.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        // The weighted value is recomputed here from the stored amount and probability, never from
        // what is being typed.
        _vPonderado.Text = ReglasPipeline.ValorPonderado(o.ImporteEstimado, o.Probabilidad)
            .ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

        _vCierrePrevista.SelectedDate = o.FechaCierrePrevista?.Date;
        _vCompetidor.Text = o.Competidor;
        // Normalized priority 1 selects Alta and -1 selects Baja. Anything else selects Normal,
        // and GuardarAsync maps back with the same table.
        _vPrioridad.SelectedIndex = ReglasPipeline.PrioridadNormalizada(o.Prioridad) switch
        {
            1 => 0,
            -1 => 2,
            _ => 1,
        };
        _vDescripcion.Text = o.Descripcion;
        _vObservaciones.Text = o.Observaciones;

        // The loss reason name is looked up by id. If the id is not in the list, the raw id is
        // shown instead.
        var motivo = string.IsNullOrWhiteSpace(o.IdMotivoPerdida)
            ? ""
            : " · " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("Crm.Ficha.Motivo", "Motivo de pérdida: {0}"),
                _repositorio.ObtenerMotivosDePerdida().FirstOrDefault(m => ReglasListadoDeOportunidades.MismoTexto(m.Id, o.IdMotivoPerdida))?.Nombre ?? o.IdMotivoPerdida);
        // An unsaved opportunity, id 0, shows no signature. A missing creation date shows «?».
        // Archived and loss-reason notes are appended after the date.
        _vFirma.Text = o.IdOportunidad == 0 ? "" : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("Crm.Ficha.Firma", "Nº {0} · dada de alta por {1} el {2}{3}"),
            o.IdOportunidad.ToString(System.Globalization.CultureInfo.CurrentCulture),
            o.UsuarioCreador,
            o.FechaAlta?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "?",
            (o.Archivada ? " · " + T("Crm.Ficha.Archivada", "ARCHIVADA") : "") + motivo);
    }

    /// <summary>
    /// Al cambiar el estado en la ficha, la probabilidad se pone sola a la
    /// del estado nuevo —salvo que ya se haya escrito a mano el porcentaje.
    /// </summary>
    private void AlCambiarElEstadoEnLaFicha()
    {
        // Runs only while editing, so PintarFicha setting the combo never rewrites the
        // probability.
        if (!_editando || _actual == null) return;

        // An index of -1 or out of range means no state is chosen, and then nothing changes.
        var estado = _vEstado.SelectedIndex >= 0 && _vEstado.SelectedIndex < _estados.Count
            ? _estados[_vEstado.SelectedIndex]
            : null;
        var nuevo = estado == null ? null : _estadosDelPipeline.FirstOrDefault(e =>
            ReglasListadoDeOportunidades.MismoTexto(e.Id, estado.Id));
        if (nuevo == null) return;

        // The percentage is parsed with the same reader the quick-create window uses for amounts.
        var escrita = AltaRapidaOportunidadWindow.LeerImporte(_vProbabilidad.Text);
        // LaHaEscritoLaPersona checks the typed value against the previous state to see whether it
        // was typed by hand. ProbabilidadAlPasarA then returns either the typed value or the new
        // state's value.
        var ponerLaProb = ReglasPipeline.ProbabilidadAlPasarA(
            nuevo, escrita, ReglasPipeline.LaHaEscritoLaPersona(_estadoEnLaCaja, escrita));

        _vProbabilidad.Text = ponerLaProb.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        // Stored so a later state change compares against this state, not the one the record was
        // loaded with.
        _estadoEnLaCaja = nuevo;
    }

    private async Task GuardarAsync()
    {
        // Nothing is saved outside edit mode or without an opportunity.
        if (!_editando || _actual == null) return;

        var estado = _vEstado.SelectedIndex >= 0 && _vEstado.SelectedIndex < _estados.Count
            ? _estados[_vEstado.SelectedIndex]
            : null;
        var nuevo = estado == null ? null : _estadosDelPipeline.FirstOrDefault(e =>
            ReglasListadoDeOportunidades.MismoTexto(e.Id, estado.Id));

        var importe = AltaRapidaOportunidadWindow.LeerImporte(_vImporte.Text);
        var probEscrita = AltaRapidaOportunidadWindow.LeerImporte(_vProbabilidad.Text);

        var motivo = _actual.IdMotivoPerdida;
        // Moving to a lost state with no reason on record asks for one before anything else is
        // checked.
        if ((nuevo?.EsPerdido ?? false) && string.IsNullOrWhiteSpace(motivo))
        {
            var elegirMotivo = new ElegirMotivoDePerdidaWindow(_repositorio.ObtenerMotivosDePerdida());
            var elegido = await elegirMotivo.ShowDialog<string?>(this);
            if (string.IsNullOrWhiteSpace(elegido)) return; // No lo han dicho: no se pierde
            motivo = elegido!;
        }

        // Las reglas que avisan en vez de dejar pasar
        var avisoDeCierre = ReglasPipeline.PuedeCerrarse(nuevo, motivo, importe);
        // When the closing check refuses, nothing is written and edit mode stays on, so the form
        // can be corrected.
        if (!avisoDeCierre.SePuede)
        {
            Avisar(avisoDeCierre.Motivo);
            return;
        }

        // From here the form is copied into _actual. None of it is stored until Actualizar below.
        _actual.Titulo = (_vTitulo.Text ?? "").Trim();
        _actual.CodCliente = (_vCliente.Text ?? "").Trim();
        _actual.UsuarioResponsable = (_vResponsable.Text ?? "").Trim();
        _actual.CodRepresentante = (_vRepresentante.Text ?? "").Trim();
        // An unselected state is saved as an empty id.
        _actual.IdEstado = estado?.Id ?? "";
        _actual.ImporteEstimado = importe;

        // Al guardar se aplica la regla de la probabilidad del estado nuevo.
        _actual.Probabilidad = ReglasPipeline.ProbabilidadAlPasarA(nuevo, probEscrita, true);
        _actual.FechaCierrePrevista = _vCierrePrevista.SelectedDate?.Date;
        // FechaDeCierre receives the new state, the real close date already stored and today. It
        // returns the date to keep.
        _actual.FechaCierreReal = ReglasPipeline.FechaDeCierre(nuevo, _actual.FechaCierreReal, DateTime.Today);
        // The chosen or existing reason goes through the rules together with the new state. The
        // value they return is the one saved.
        _actual.IdMotivoPerdida = ReglasPipeline.MotivoDePerdidaAlPasarA(nuevo, motivo, null);
        _actual.Competidor = (_vCompetidor.Text ?? "").Trim();
        // The reverse of the mapping in PintarFicha: Alta is 1, Baja is -1 and Normal is 0.
        _actual.Prioridad = _vPrioridad.SelectedIndex switch { 0 => 1, 2 => -1, _ => 0 };
        // Index 0, «(sin origen)», becomes -1, which IdDeLaLista turns into an empty id.
        _actual.IdOrigen = IdDeLaLista(_origenes, _vOrigen.SelectedIndex - 1);
        _actual.Descripcion = _vDescripcion.Text ?? "";
        _actual.Observaciones = _vObservaciones.Text ?? "";

        // The current user is passed along with the record on every update.
        _repositorio.Actualizar(_actual, _usuarioActual);

        // Reloaded before Aplicar so the grid shows the saved values. Aplicar reselects this id,
        // and Seleccionar rereads it from the repository.
        _todas = _repositorio.ObtenerParaElListado();
        SetEditando(false);
        Aplicar();
        // Repaints the detail read-only from the reread record.
        PintarFicha();
    }

    // ------------------------------------------------------------------
    //  El alta de una oportunidad
    // ------------------------------------------------------------------

    /// <summary>
    /// Da de alta una oportunidad en una ventana aparte, con lo justo. Si en
    /// ella se apuntó un presupuesto, se enlaza a la oportunidad nueva.
    /// </summary>
    private async Task AltaRapida()
    {
        // The dialog returns the new opportunity, or null when it is cancelled. A fixed client
        // code is handed to it.
        var alta = new AltaRapidaOportunidadWindow(_estados, _usuarioActual, _codClienteFijo);
        var hecha = await alta.ShowDialog<Oportunidad?>(this);
        if (hecha == null) return;

        // Insertar returns the new id. An id that is not positive skips the budget link below.
        var id = _repositorio.Insertar(hecha, _usuarioActual);

        // Si se apuntó un presupuesto, se enlaza ahora que la oportunidad
        // tiene número.
        if (alta.NumeroDelPresupuesto > 0 && id > 0)
        {
            _repositorio.EnlazarPresupuesto(hecha.CodCliente, alta.NumeroDelPresupuesto, id);
        }

        // Reread so the new opportunity is in _todas before it is looked for.
        _todas = _repositorio.ObtenerParaElListado();

        // Se busca la nueva en lo que ya se está viendo. Si se queda fuera del
        // filtro, se quitan los filtros.
        var filtro = FiltroDeLaPantalla();
        // Checks whether the current on-screen filter lets the new id through. If it would be
        // hidden, the filters are cleared, which also refills the grid.
        var hayUnaNueva = ReglasListadoDeOportunidades.Filtrar(_todas, _estadosDelPipeline, filtro, DateTime.Now)
            .Any(o => o.IdOportunidad == id);
        if (!hayUnaNueva) PonerFiltro(ReglasListadoDeOportunidades.FiltroSinNada());
        else Aplicar();

        // If the new row is still not in the grid, the selection is left as Aplicar set it.
        var quedaEnLaRejilla = _filas.FirstOrDefault(o => o.IdOportunidad == id);
        if (quedaEnLaRejilla != null)
        {
            _rejilla.SelectedItem = quedaEnLaRejilla;
            // Scrolls so the new row is visible, even when the grid is long.
            _rejilla.ScrollIntoView(quedaEnLaRejilla, null);
        }
    }

    private void ArchivarODesarchivar()
    {
        // A missing or unsaved opportunity cannot be archived.
        if (_actual == null || _actual.IdOportunidad == 0) return;

        // Passes the opposite of the current flag, so the same button both archives and restores.
        _repositorio.Archivar(_actual.IdOportunidad, !_actual.Archivada, _usuarioActual);
        // Rereads the record so _actual carries the new flag before the repaint.
        _actual = _repositorio.ObtenerOportunidad(_actual.IdOportunidad);

        _todas = _repositorio.ObtenerParaElListado();
        // When archived rows are excluded, the row drops out and Aplicar selects another.
        // PintarFicha then paints whichever _actual Aplicar left.
        Aplicar();
        PintarFicha();
    }

    private void SetEditando(bool valor)
    {
        // Edit mode needs a saved opportunity. Asking for it with none, or with id 0, still ends
        // read-only.
        _editando = valor && _actual != null && _actual.IdOportunidad != 0;
        _barra.SetEditing(_editando);
        // Called after each SetEditing, just as in Montar.
        _barra.PrepararUsoDirecto();

        foreach (var c in new TextBox[] { _vTitulo, _vCliente, _vResponsable, _vRepresentante,
                                          _vImporte, _vProbabilidad, _vCompetidor,
                                          _vDescripcion, _vObservaciones })
        {
            c.IsReadOnly = !_editando;
            // Hit testing is turned off as well, so read-only boxes take no clicks while browsing.
            c.IsHitTestVisible = _editando;
            c.Background = _editando ? Brushes.White : Brushes.LightYellow;
        }
        // Ponderado and the client name stay read-only in both modes, whatever the loop above set.
        _vPonderado.IsReadOnly = true;       // siempre lo saca el sistema
        _vPonderado.Background = Brushes.LightYellow;
        _vNombreCliente.IsReadOnly = true;   // siempre sale del cliente por código
        _vNombreCliente.Background = Brushes.LightYellow;

        // Combos and the date picker have no read-only mode, so they are disabled instead.
        foreach (var c in new Control[] { _vEstado, _vOrigen, _vPrioridad, _vCierrePrevista })
        {
            c.IsEnabled = _editando;
            c.IsHitTestVisible = _editando;
        }
    }

    // ------------------------------------------------------------------
    //  Las actividades de la oportunidad (pestaña Actividades)
    //
    //  Las pendientes y las hechas de esta oportunidad.
    // ------------------------------------------------------------------

    private Control PestanaActividades()
    {
        var raiz = new DockPanel { LastChildFill = true };

        // The button row is docked at the top, above the summary line and the grid.
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                       Margin = new Thickness(8, 8, 8, 4) };

        _btnNuevaActividad = new Button { Content = T("Crm.Actividad.Nueva", "Nueva actividad"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnNuevaActividad.Click += async (_, _) => await NuevaActividad();
        _btnModificarActividad = new Button { Content = T("Crm.Actividad.Modificar", "Modificar actividad"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnModificarActividad.Click += async (_, _) => await ModificarActividad();
        _btnMarcarHecha = new Button { Content = T("Crm.Actividad.MarcarHecha", "Marcar como hecha"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnMarcarHecha.Click += (_, _) => MarcarHecha();

        botones.Children.Add(_btnNuevaActividad);
        botones.Children.Add(_btnModificarActividad);
        botones.Children.Add(_btnMarcarHecha);

        _btnDocsActividad = new Button { Content = T("Crm.Docs.DeLaActividad", "Documentos de la actividad"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnDocsActividad.Click += async (_, _) => await DocumentosDeLaActividad();
        _btnDocsOportunidad = new Button { Content = T("Crm.Docs.DeLaOportunidad", "Documentos de la oportunidad"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnDocsOportunidad.Click += async (_, _) => await DocumentosDeLaOportunidad();
        botones.Children.Add(_btnDocsActividad);
        botones.Children.Add(_btnDocsOportunidad);

        DockPanel.SetDock(botones, Dock.Top);
        raiz.Children.Add(botones);

        _resumenActividades = new TextBlock { Margin = new Thickness(10, 2, 10, 6), FontWeight = FontWeight.SemiBold,
                                              TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_resumenActividades, Dock.Top);
        raiz.Children.Add(_resumenActividades);

        // Read-only and bound to _actividades, which PintarActividades rebuilds from the
        // repository.
        _rejillaActividades = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _actividades,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
        };

        // Doble pulsación: abrir la ventana de modificar actividad
        _rejillaActividades.DoubleTapped += async (_, _) => await ModificarActividad();
        // Empieza por el «Cuándo»: lo primero que se mira de una actividad es si
        // está a tiempo —«HOY», «en 2 día(s)» o «vencida hace 5 día(s)»—.
        var cuando = new DataGridTemplateColumn
        {
            Header = T("Crm.Actividad.Col.Cuando", "Cuándo"),
            Width = new DataGridLength(250),
            IsReadOnly = true,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FilaDeActividad>((fila, _) =>
            {
                // The template is built per cell, with recycling off. Each row's colours come from
                // its own values, so they cannot carry over to another row.
                var txt = new TextBlock { Text = fila?.Cuando ?? "" };
                // Vencida va en rojo y negrita; hecha, apagada.
                txt.Foreground = fila is { Vencida: true } ? new SolidColorBrush(Color.Parse("#B91C1C"))
                                                           : fila is { Hecha: true } ? new SolidColorBrush(Color.Parse("#64748B"))
                                                                                    : Brushes.Black;
                txt.FontWeight = fila is { Vencida: true } ? FontWeight.SemiBold : FontWeight.Normal;
                txt.VerticalAlignment = VerticalAlignment.Center;
                txt.Margin = new Thickness(4, 0, 4, 0);
                return txt;
            }, supportsRecycling: false),
        };

        _rejillaActividades.Columns.Add(cuando);
        // Asunto has no fixed width, so ColActividad makes it share the spare width, with a 220
        // minimum.
        _rejillaActividades.Columns.Add(ColActividad(T("Crm.Actividad.Asunto", "Asunto"), nameof(FilaDeActividad.Asunto), 0, 220));
        _rejillaActividades.Columns.Add(ColActividad(T("Crm.Actividad.Col.Vence", "Vence"), nameof(FilaDeActividad.Vence), 110, 0));
        _rejillaActividades.Columns.Add(ColActividad(T("Crm.Campo.Responsable", "Responsable"), nameof(FilaDeActividad.Realiza), 125, 0));
        _rejillaActividades.Columns.Add(ColActividad(T("Crm.Campo.Prioridad", "Prioridad"), nameof(FilaDeActividad.PrioridadTexto), 100, 0));
        _rejillaActividades.Columns.Add(ColActividad(T("Crm.Actividad.Col.Apunto", "Apuntó"), nameof(FilaDeActividad.Crea), 105, 0));
        _rejillaActividades.Columns.Add(ColActividad(T("Crm.Actividad.Col.Docs", "Docs."), nameof(FilaDeActividad.Documentos), 80, 0));

        raiz.Children.Add(_rejillaActividades);
        return raiz;
    }

    /// <summary>
    /// Columna de la rejilla de actividades: con ancho fijo si se le da, o que se reparte lo que sobre.
    /// </summary>
    private static DataGridTextColumn ColActividad(string cabecera, string enlace, double ancho, double minimo)
    {
        // Asunto, given width 0 and minimum 220, becomes a star column. Vence, given 110 and 0,
        // gets a fixed 110.
        return ancho > 0
            ? Col(cabecera, enlace, ancho)
            : ColAncha(cabecera, enlace, minimo);
    }

    /// <summary>
    /// Lo que toca hacer con una actividad: cuándo vence, de qué va y quién la lleva.
    /// </summary>
    public sealed class FilaDeActividad
    {
        /// <summary>«vencida hace 3 día(s)», «en 2 día(s)», «HOY»…: lo que toca, cantado.</summary>
        public string Cuando { get; init; } = "";
        public string Asunto { get; init; } = "";
        /// <summary>
        /// The due date already formatted as a short date, or empty when the activity has none.
        /// </summary>
        public string Vence { get; init; } = "";
        /// <summary>Si ya ha pasado su hora sin hacerse; se enseña en negrita.</summary>
        public bool Vencida { get; init; }
        /// <summary>Si ya está hecha; se enseña apagada.</summary>
        public bool Hecha { get; init; }
        public string Realiza { get; init; } = "";
        public string Crea { get; init; } = "";
        public string PrioridadTexto { get; init; } = "";
        /// <summary>Cuántos documentos cuelgan de esta actividad; «» si no hay ninguno.</summary>
        public string Documentos { get; init; } = "";
        /// <summary>La fila de BBDD_CRM, para guardar o modificar sin releer.</summary>
        public SolvaDor.Modules.Clientes.Models.CrmIncidencia? Fila { get; init; }
    }

    private void PintarActividades()
    {
        // Starts by clearing the rows and switching every per-activity button off. Only
        // ActividadSeleccionada turns them back on.
        _actividades.Clear();
        // New activities and opportunity documents need a saved id.
        _btnNuevaActividad.IsEnabled = _actual != null && _actual.IdOportunidad != 0;
        _btnMarcarHecha.IsEnabled = false;
        _btnModificarActividad.IsEnabled = false;
        _btnDocsActividad.IsEnabled = false;
        var conOportunidad = _actual != null && _actual.IdOportunidad != 0;
        _btnDocsOportunidad.IsEnabled = conOportunidad;
        if (_btnDocsOportunidadFicha != null) _btnDocsOportunidadFicha.IsEnabled = conOportunidad;

        if (_actual == null || _actual.IdOportunidad == 0)
        {
            _resumenActividades.Text = T("Crm.Actividad.ElijeUna", "Elige una oportunidad para ver sus actividades.");
            return;
        }

        List<(SolvaDor.Modules.Clientes.Models.CrmIncidencia fila, ActividadDelCrm ya)> filas;
        try
        {
            // Any read error ends here with a hint in the summary line, leaving the grid empty.
            filas = _repositorio.ActividadesConSuFila(_actual.IdOportunidad);
        }
        catch (Exception)
        {
            _resumenActividades.Text = T("Crm.Actividad.NoSePuedeLeer", "No se han podido leer las actividades. ¿Se ha pasado «Actualizar» en esta empresa?");
            return;
        }

        // Keeps the same instances as the pairs, so each activity can later be matched back to its
        // row by reference.
        var actividades = filas.Select(p => p.ya).ToList();

        // Cuántos documentos cuelgan de cada una, para enseñarlo en la rejilla.
        // Si la tabla no está lista (no se ha pasado Actualizar) se calla.
        var docsPorActividad = new Dictionary<int, int>();
        try
        {
            var repoDocs = new SolvaDor.Modules.Documentos.Repositories.AccessDocumentoAdjuntoRepository();
            // Groups the opportunity's attachments by Numero, which is matched to IdActividad
            // below. Numero 7 with three attachments gives the entry 7 → 3.
            docsPorActividad = repoDocs.ObtenerAdjuntosDeOportunidad(_actual.IdOportunidad)
                .GroupBy(d => d.Numero)
                .ToDictionary(g => g.Key, g => g.Count());
        }
        catch (Exception) { /* sin tabla de docs todavía: la rejilla se queda sin el recuento */ }

        // The loop walks the list after ReglasActividades.Ordenar has had it, and the «(la
        // próxima)» mark comes from Proxima.
        ReglasActividades.Ordenar(actividades);
        var proxima = ReglasActividades.Proxima(actividades);

        var ahora = DateTime.Now;
        foreach (var ya in actividades)
        {
            // Matched by reference, because the list was projected from the pairs. The pair
            // holding this same instance supplies its database row.
            var fila = filas.FirstOrDefault(p => ReferenceEquals(p.ya, ya)).fila;
            // ComoSeDice returns a key and a day count, which TextoDelCuando turns into text. A
            // pending activity five days overdue reads «vencida hace 5 día(s)». The next one also
            // gets «(la próxima)».
            var dondeVa = ReglasActividades.ComoSeDice(ya.FechaVencimiento, !ReglasActividades.EstaPendiente(ya), ahora);
            _actividades.Add(new FilaDeActividad
            {
                Cuando = TextoDelCuando(dondeVa.Como, dondeVa.Dias)
                       + (ReferenceEquals(ya, proxima) ? "  " + T("Crm.Actividad.EsLaProxima", "(la próxima)") : ""),
                Vencida = ReglasActividades.EstaVencida(ya, ahora),
                Hecha = !ReglasActividades.EstaPendiente(ya),
                Asunto = ya.Asunto,
                Vence = ya.FechaVencimiento?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "",
                Realiza = ya.Realiza,
                Crea = ya.Crea,
                PrioridadTexto = TextoDeLaPrioridad(ya.Prioridad),
                Fila = fila,
                Documentos = fila is { IdActividad: > 0 }
                             && docsPorActividad.TryGetValue(fila.IdActividad, out var nDocs) && nDocs > 0
                             ? nDocs.ToString(System.Globalization.CultureInfo.CurrentCulture)
                             : "",
            });
        }

        // The summary counts every activity of the opportunity, including finished ones.
        var resumen = ReglasActividades.Resumir(actividades, "", ahora);
        _resumenActividades.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("Crm.Actividad.Resumen", "{0} pendientes · {1} vencidas · {2} para hoy · {3} sin fecha · {4} hechas"),
            resumen.Pendientes, resumen.Vencidas, resumen.ParaHoy, resumen.SinFecha, resumen.Completadas);

        // Unsubscribing before subscribing means repeated repaints leave exactly one handler
        // attached.
        _rejillaActividades.SelectionChanged -= ActividadSeleccionada;
        _rejillaActividades.SelectionChanged += ActividadSeleccionada;
    }

    private void ActividadSeleccionada(object? remitente, SelectionChangedEventArgs e)
    {
        var fila = _rejillaActividades.SelectedItem as FilaDeActividad;
        // Marking as done is offered only for a pending row. Editing and documents are offered for
        // any selected row.
        _btnMarcarHecha.IsEnabled = fila != null && !fila.Hecha;
        _btnModificarActividad.IsEnabled = fila != null;
        _btnDocsActividad.IsEnabled = fila != null;
    }

    /// <summary>
    /// Keys that are not recognised fall back to «sin fecha». The day count is used only for
    /// overdue and upcoming activities.
    /// </summary>
    private string TextoDelCuando(string clave, int dias) => clave switch
    {
        "Vencida" => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                   T("Crm.Actividad.Cuando.Vencida", "vencida hace {0} día(s)"), dias),
        "Hoy" => T("Crm.Actividad.Cuando.Hoy", "HOY"),
        "Faltan" => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                   T("Crm.Actividad.Cuando.Faltan", "en {0} día(s)"), dias),
        "Hecha" => T("Crm.Actividad.Cuando.Hecha", "hecha"),
        _ => T("Crm.Actividad.Cuando.SinFecha", "sin fecha"),
    };

    /// <summary>
    /// Same normalization as the detail form: 1 is Alta, -1 is Baja, and anything else is Normal.
    /// </summary>
    private string TextoDeLaPrioridad(int prioridad) => ReglasPipeline.PrioridadNormalizada(prioridad) switch
    {
        1 => T("Crm.Prioridad.Alta", "Alta"),
        -1 => T("Crm.Prioridad.Baja", "Baja"),
        _ => T("Crm.Prioridad.Normal", "Normal"),
    };

    /// <summary>
    /// Actividad nueva ligada a esta oportunidad y a su cliente.
    /// </summary>
    private async Task NuevaActividad()
    {
        // Only a saved opportunity can get activities.
        if (_actual == null || _actual.IdOportunidad == 0) return;

        // null as the last argument opens the window for a new activity. ModificarActividad passes
        // the existing row instead.
        var nueva = new NuevaActividadWindow(_usuarioActual, _actual.CodCliente, _actual.IdOportunidad, null);
        var nuevaActividad = await nueva.ShowDialog<SolvaDor.Modules.Clientes.Models.CrmIncidencia?>(this);
        if (nuevaActividad == null) return;

        // Saved through the general CRM repository, not through _repositorio.
        new SolvaDor.Modules.Clientes.Repositories.AccessCrmRepository().Guardar(nuevaActividad);

        // The listing is reread so columns such as Próxima reflect the change. Aplicar then
        // reselects the opportunity, which reloads it.
        _todas = _repositorio.ObtenerParaElListado();
        Aplicar();
        PintarActividades();
    }

    /// <summary>
    /// Abre la ventana de modificar actividad para la fila seleccionada en la rejilla.
    /// </summary>
    private async Task ModificarActividad()
    {
        if (_actual == null) return;
        var fila = _rejillaActividades.SelectedItem as FilaDeActividad;
        // Rows without their database record cannot be edited.
        if (fila?.Fila is null) return;

        // The same window edits the row passed in, bound to this opportunity and its client.
        var ventana = new NuevaActividadWindow(_usuarioActual, _actual.CodCliente, _actual.IdOportunidad, fila.Fila);
        var actividadModificada = await ventana.ShowDialog<SolvaDor.Modules.Clientes.Models.CrmIncidencia?>(this);
        if (actividadModificada == null) return;

        new SolvaDor.Modules.Clientes.Repositories.AccessCrmRepository().Guardar(actividadModificada);

        _todas = _repositorio.ObtenerParaElListado();
        Aplicar();
        PintarActividades();
    }

    /// <summary>
    /// El espacio de fotos y archivos (PDF) de la actividad elegida. Antes se
    /// asegura que la actividad tenga su número; sin él no se pueden colgar
    /// documentos.
    /// </summary>
    private async Task DocumentosDeLaActividad()
    {
        if (_actual == null || _actual.IdOportunidad == 0) return;
        if (_rejillaActividades.SelectedItem is not FilaDeActividad fila || fila.Fila == null) return;

        int idAct;
        try
        {
            // AsegurarIdActividad returns the activity's number. Any error is shown and stops the
            // action.
            idAct = new SolvaDor.Modules.Clientes.Repositories.AccessCrmRepository().AsegurarIdActividad(fila.Fila);
        }
        catch (Exception ex)
        {
            await DialogService.MostrarErrorAsync(this, T("Crm.Docs.DeLaActividad", "Documentos de la actividad"), ex.Message);
            return;
        }

        // A number of zero or less means no documents can be attached, and the message points to
        // «Actualizar».
        if (idAct <= 0)
        {
            await DialogService.MostrarErrorAsync(this,
                T("Crm.Docs.DeLaActividad", "Documentos de la actividad"),
                T("Crm.Docs.FaltaActualizar", "Para adjuntar documentos a las actividades hay que pulsar «Actualizar» en esta empresa (Administración de la base de datos)."));
            return;
        }

        // For opportunity 42, the text reads «Oportunidad nº 42 · » plus its title, then « —
        // Actividad: » plus the activity's subject.
        var contexto = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("Crm.Docs.Contexto", "Oportunidad nº {0} · {1} — Actividad: {2}"),
            _actual.IdOportunidad, _actual.Titulo, fila.Asunto);

        // The opportunity id is passed as invariant-culture text and the activity number
        // separately, along with the client code, the name from the detail form and the context
        // line.
        var ventana = new SolvaDor.Modules.Documentos.Views.AdjuntosDocumentoWindow(
            "20",
            _actual.IdOportunidad.ToString(System.Globalization.CultureInfo.InvariantCulture),
            idAct,
            _actual.CodCliente,
            _vNombreCliente.Text ?? "",
            null,
            T("Crm.Docs.Cliente", "Cliente"),
            contexto);
        await ventana.ShowDialog(this);
        PintarActividades();   // por si se han añadido o quitado documentos (para el recuento de la rejilla)
    }

    /// <summary>
    /// El espacio de fotos y archivos (PDF) de la oportunidad en sí: lo que es de toda
    /// ella, no de una actividad concreta —las de cada una van con «Documentos de la actividad».
    /// </summary>
    private async Task DocumentosDeLaOportunidad()
    {
        if (_actual == null || _actual.IdOportunidad == 0) return;

        // Qué actividad da cada documento, para enseñarlo en la rejilla de abajo.
        var actividades = new Dictionary<int, string>();
        try
        {
            // Only activities with a number can own documents, so rows with IdActividad 0 are left
            // out of the map.
            foreach (var (fila, _) in _repositorio.ActividadesConSuFila(_actual.IdOportunidad))
            {
                if (fila.IdActividad > 0) actividades[fila.IdActividad] = fila.Asunto;
            }
        }
        catch (Exception) { /* sin actividades, una lista vacía vale */ }

        // Opens modally with the opportunity's id, title and client, plus the map of activity
        // names.
        var ventana = new DocumentosOportunidadWindow(
            _actual.IdOportunidad, _actual.Titulo, _actual.CodCliente, _vNombreCliente.Text ?? "", actividades);
        await ventana.ShowDialog(this);
    }

    private void MarcarHecha()
    {
        if (_rejillaActividades.SelectedItem is not FilaDeActividad fila || fila.Fila == null) return;
        if (_actual == null) return;

        // Turns the repository's per-state closed flags into the state that counts as closed for
        // activities.
        var cerradoDeLaTabla = ReglasActividades.EstadoCerradoDeLaTabla(
            _repositorio.CerradoDeCadaEstado().Select(p => (p.Key, p.Value)));
        // AlCompletar takes today and that state. It returns the completed flag, the completion
        // date and the state to write.
        var alCompletar = ReglasActividades.AlCompletar(DateTime.Today, cerradoDeLaTabla);

        // Changes the record the grid row holds, then saves it.
        var arreglada = fila.Fila;
        arreglada.Completada = alCompletar.Completada;
        arreglada.FechaCompletada = alCompletar.FechaCompletada;
        // An empty state from the rules keeps the activity's current state.
        if (alCompletar.Estado.Length > 0) arreglada.Estado = alCompletar.Estado;

        new SolvaDor.Modules.Clientes.Repositories.AccessCrmRepository().Guardar(arreglada);

        // Rereads and refilters so the listing's activity columns update, then rebuilds the
        // activities grid.
        _todas = _repositorio.ObtenerParaElListado();
        Aplicar();
        PintarActividades();
    }

    // ------------------------------------------------------------------
    //  Los presupuestos de la oportunidad (pestaña Presupuestos)
    //
    //  Los presupuestos del cliente enlazados a esta oportunidad.
    // ------------------------------------------------------------------

    private Control PestanaPresupuestos()
    {
        // Same layout as the activities tab: buttons at the top, then the summary, then the grid
        // filling the rest.
        var raiz = new DockPanel { LastChildFill = true };

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                       Margin = new Thickness(8, 8, 8, 4) };

        _btnNuevoPresupuesto = new Button { Content = T("Crm.Presu.Nuevo", "Crear presupuesto"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnNuevoPresupuesto.Click += async (_, _) => await CrearPresupuesto();
        _btnVincularPresupuesto = new Button { Content = T("Crm.Presu.Vincular", "Vincular uno que ya existe"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnVincularPresupuesto.Click += async (_, _) => await VincularPresupuesto();
        _btnDesvincularPresupuesto = new Button { Content = T("Crm.Presu.Desvincular", "Quitar de esta oportunidad"), Height = 30, Padding = new Thickness(12, 0, 12, 0) };
        _btnDesvincularPresupuesto.Click += (_, _) => DesvincularPresupuesto();

        botones.Children.Add(_btnNuevoPresupuesto);
        botones.Children.Add(_btnVincularPresupuesto);
        botones.Children.Add(_btnDesvincularPresupuesto);
        DockPanel.SetDock(botones, Dock.Top);
        raiz.Children.Add(botones);

        _resumenPresupuestos = new TextBlock { Margin = new Thickness(10, 2, 10, 6), FontWeight = FontWeight.SemiBold,
                                               TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_resumenPresupuestos, Dock.Top);
        raiz.Children.Add(_resumenPresupuestos);

        _rejillaPresupuestos = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _presupuestos,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
        };
        _rejillaPresupuestos.Columns.Add(Col(T("Crm.Presu.Col.Numero", "Número"), nameof(PresupuestoDelCrm.Numero), 90));
        _rejillaPresupuestos.Columns.Add(ColFechaDelPresupuesto(T("Crm.Presu.Col.Fecha", "Fecha"), 110));
        _rejillaPresupuestos.Columns.Add(ColImporteDelPresupuesto(T("Crm.Presu.Col.Total", "Total"), 110));
        _rejillaPresupuestos.Columns.Add(ColAncha(T("Crm.Presu.Col.Observaciones", "Observaciones"),
            nameof(PresupuestoDelCrm.Observaciones), 220));
        // Unlinking is possible only while a budget is selected.
        _rejillaPresupuestos.SelectionChanged += (_, _) =>
            _btnDesvincularPresupuesto.IsEnabled = _rejillaPresupuestos.SelectedItem is PresupuestoDelCrm;
        // Double tap opens the client's budgets window, then repaints in case a budget changed.
        _rejillaPresupuestos.DoubleTapped += async (_, _) => await AbrirPresupuestoElegido();
        raiz.Children.Add(_rejillaPresupuestos);

        return raiz;
    }

    private static DataGridTemplateColumn ColFechaDelPresupuesto(string cabecera, double ancho)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera,
            Width = new DataGridLength(ancho),
            IsReadOnly = true,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PresupuestoDelCrm>((fila, _) =>
            {
                // A missing row or date shows an empty cell.
                var txt = new TextBlock { Text = fila?.Fecha?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "" };
                txt.VerticalAlignment = VerticalAlignment.Center;
                txt.Margin = new Thickness(4, 0, 4, 0);
                return txt;
            }),
        };
    }

    private static DataGridTemplateColumn ColImporteDelPresupuesto(string cabecera, double ancho)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera,
            Width = new DataGridLength(ancho),
            IsReadOnly = true,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PresupuestoDelCrm>((fila, _) =>
            {
                // Totals use N2 in the current culture, aligned right.
                var txt = new TextBlock { Text = fila?.Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) ?? "" };
                txt.TextAlignment = TextAlignment.Right;
                txt.VerticalAlignment = VerticalAlignment.Center;
                txt.Margin = new Thickness(4, 0, 6, 0);
                return txt;
            }),
        };
    }

    private void PintarPresupuestos()
    {
        // Clears the rows and disables unlinking first. Creating and linking need a saved
        // opportunity.
        _presupuestos.Clear();
        var conOportunidad = _actual != null && _actual.IdOportunidad != 0;
        _btnNuevoPresupuesto.IsEnabled = conOportunidad;
        _btnVincularPresupuesto.IsEnabled = conOportunidad;
        _btnDesvincularPresupuesto.IsEnabled = false;

        if (!conOportunidad)
        {
            _resumenPresupuestos.Text = T("Crm.Presu.ElijeUna", "Elige una oportunidad para ver sus presupuestos.");
            return;
        }

        try
        {
            // Reads every budget and keeps those linked to this opportunity. A failure shows a
            // hint instead of rows.
            foreach (var p in ReglasPresupuestos.DeLaOportunidad(
                         _repositorio.ObtenerPresupuestos(), _actual!.IdOportunidad))
            {
                _presupuestos.Add(p);
            }
        }
        catch (Exception)
        {
            _resumenPresupuestos.Text = T("Crm.Presu.NoSePuedeLeer", "No se han podido leer los presupuestos. ¿Se ha pasado «Actualizar» en esta empresa?");
            return;
        }

        // Three budgets adding up to 1250 read as «3 presupuesto(s) por» followed by 1250 in N2
        // format for the current culture.
        var (cuantos, total) = ReglasPresupuestos.Resumir(_presupuestos);
        _resumenPresupuestos.Text = cuantos == 0
            ? T("Crm.Presu.Ninguno", "Esta oportunidad todavía no tiene ningún presupuesto.")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("Crm.Presu.Resumen", "{0} presupuesto(s) por {1}"),
                cuantos.ToString(System.Globalization.CultureInfo.CurrentCulture),
                total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Nuevo presupuesto: se abre la ventana de presupuestos del cliente,
    /// empezando con uno nuevo. Al cerrarla, si ha salido un presupuesto
    /// nuevo, se propone enlazarlo a esta oportunidad.
    /// </summary>
    private async Task CrearPresupuesto()
    {
        if (_actual == null || _actual.IdOportunidad == 0) return;

        // Taken before the window opens, so the fallback can look for budgets made after this
        // moment.
        var antesDeAbrir = DateTime.Now;
        // A snapshot of the client's unlinked budget numbers before opening. A number that appears
        // afterwards points to the budget just created.
        var yaEstaban = ReglasPresupuestos
            .CandidatosParaEnlazar(_repositorio.ObtenerPresupuestos(), _actual.CodCliente, _actual.IdOportunidad)
            .Select(p => p.Numero).ToList();

        try
        {
            // Opens straight onto a new budget for this client.
            var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(
                SolvaDor.Modules.Documentos.Models.DocumentoConfig.PresupuestoCliente,
                _actual.CodCliente) { EmpezarConUnoNuevo = true };
            await ventana.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // If the window cannot open, the error text is shown and nothing is linked.
            Avisar(T("Crm.Presu.NoSePuedeAbrir", "No se ha podido abrir la ventana de presupuestos.") + "\n\n" + ex.Message);
            return;
        }

        // ¿Ha salido uno nuevo? Primero por el número —el de los que no estaban—
        // y, si no, por la hora de apertura.
        var ahora = _repositorio.ObtenerPresupuestos();
        var sueltos = ReglasPresupuestos.CandidatosParaEnlazar(ahora, _actual.CodCliente, _actual.IdOportunidad);
        // If numbers 10 and 11 were unlinked before and 10, 11 and 12 are now, 12 is the number
        // not seen before. When ElQueSeHaCreado finds nothing, ElQueSePropone looks using the
        // opening time.
        var propuesto = ReglasPresupuestos.ElQueSeHaCreado(sueltos, yaEstaban)
                        ?? ReglasPresupuestos.ElQueSePropone(sueltos, antesDeAbrir);

        // With no budget to propose, the tab is simply repainted.
        if (propuesto == null)
        {
            PintarPresupuestos(); // por si se ha modificado alguno que ya estaba enlazado
            return;
        }

        // Proposes the budget by number and total, and asks before linking anything.
        var enlazarlo = await DialogService.PreguntarSiNoAsync(this,
            T("Crm.Presu.Proponer.Titulo", "Enlazar el presupuesto"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                          T("Crm.Presu.Proponer.Texto", "¿Enlazo a esta oportunidad el presupuesto nº {0}, de {1}?"),
                          propuesto.Numero.ToString(System.Globalization.CultureInfo.CurrentCulture), propuesto.Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)),
            T("Crm.Presu.Proponer.Si", "Enlazarlo"), T("Crm.Presu.Proponer.No", "No, dejarlo suelto"));
        if (!enlazarlo)
        {
            PintarPresupuestos();
            return;
        }

        // Linking goes through the same path as choosing an existing budget.
        await EnlazarYPreguntarPorElImporte(propuesto);
    }

    /// <summary>
    /// «Vincular uno que ya existe»: se elige entre los presupuestos sueltos
    /// del cliente. Los que ya cuelgan de otra oportunidad no salen.
    /// </summary>
    private async Task VincularPresupuesto()
    {
        if (_actual == null || _actual.IdOportunidad == 0) return;

        // The candidates are this client's unlinked budgets. Budgets already hanging from another
        // opportunity are excluded.
        var candidatos = ReglasPresupuestos.CandidatosParaEnlazar(
            _repositorio.ObtenerPresupuestos(), _actual.CodCliente, _actual.IdOportunidad);
        if (candidatos.Count == 0)
        {
            Avisar(T("Crm.Presu.SinCandidatos", "Este cliente no tiene ningún presupuesto suelto. Los que ya cuelgan de otra oportunidad no salen aquí: hay que quitarlos de allí primero."));
            return;
        }

        // Returns the chosen budget, or null when cancelled.
        var ventana = new ElegirPresupuestoWindow(candidatos);
        var elegido = await ventana.ShowDialog<PresupuestoDelCrm?>(this);
        if (elegido == null) return;

        await EnlazarYPreguntarPorElImporte(elegido);
    }

    /// <summary>
    /// Graba el enlace y, si los importes no cuadran, pregunta si se pasa el
    /// del presupuesto a la oportunidad antes de volver a pintar la pestaña.
    /// </summary>
    private async Task EnlazarYPreguntarPorElImporte(PresupuestoDelCrm presupuesto)
    {
        if (_actual == null) return;

        // Un presupuesto que no se puede enlazar a esta oportunidad se avisa
        // en vez de quitárselo en silencio a otra.
        var aviso = ReglasPresupuestos.PuedeEnlazarse(presupuesto, _actual.CodCliente, _actual.IdOportunidad);
        if (!aviso.SePuede)
        {
            Avisar(aviso.Motivo);
            return;
        }

        // The link is written before the amount question, so a no to that question still leaves
        // the budget linked.
        _repositorio.EnlazarPresupuesto(presupuesto.CodCliente, presupuesto.Numero, _actual.IdOportunidad);

        // AlEnlazar compares the opportunity's amount with the budget total and says whether to
        // ask.
        var decision = ReglasPresupuestos.AlEnlazar(_actual.ImporteEstimado, presupuesto.Total);
        if (decision.SePregunta)
        {
            var pregunta = new PreguntaDelImporteWindow(decision.ImporteDeLaOportunidad, decision.ImporteDelPresupuesto);
            var pasarlo = await pregunta.ShowDialog<bool?>(this);
            // Only an explicit yes copies the total. Closing the dialog gives null, which counts
            // as no.
            if (pasarlo == true)
            {
                _actual.ImporteEstimado = decision.ImporteDelPresupuesto;
                _repositorio.Actualizar(_actual, _usuarioActual);
            }
        }

        // Reread and repaint, so the listing, the detail amount and the budgets tab all show the
        // new link.
        _todas = _repositorio.ObtenerParaElListado();
        Aplicar();
        PintarFicha();
        PintarPresupuestos();
    }

    /// <summary>
    /// «Quitar de esta oportunidad»: deja el presupuesto suelto (enlace a 0).
    /// </summary>
    private void DesvincularPresupuesto()
    {
        if (_actual == null) return;
        if (_rejillaPresupuestos.SelectedItem is not PresupuestoDelCrm elegido) return;

        // Number 0 leaves the budget linked to no opportunity.
        _repositorio.EnlazarPresupuesto(elegido.CodCliente, elegido.Numero, 0);

        _todas = _repositorio.ObtenerParaElListado();
        Aplicar();
        PintarPresupuestos();
    }

    /// <summary>
    /// Doble pulsación: la ventana de presupuestos con el cliente puesto.
    /// Al cerrarla se vuelve a leer por si se ha modificado alguno.
    /// </summary>
    private async Task AbrirPresupuestoElegido()
    {
        // Needs a selected budget. Its client code opens the window.
        if (_rejillaPresupuestos.SelectedItem is not PresupuestoDelCrm elegido) return;
        try
        {
            var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(
                SolvaDor.Modules.Documentos.Models.DocumentoConfig.PresupuestoCliente, elegido.CodCliente);
            await ventana.ShowDialog(this);
            // Repainted only after the window closes normally. On an exception the grid is left
            // unchanged.
            PintarPresupuestos();
        }
        catch (Exception)
        {
            // Si no se puede abrir la ventanita, la rejilla se queda como está.
        }
    }

    /// <summary>
    /// Un aviso sencillo en una ventanita.
    /// </summary>
    private void Avisar(string texto)
    {
        // A plain modal window with wrapped text, used for every refusal and failure shown in this
        // window.
        var ventana = new Window
        {
            Title = T("Crm.Aviso.Titulo", "No se puede guardar"),
            Width = 480, Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#D4D0C8")),
            Content = new TextBlock { Text = texto, Margin = new Thickness(20),
                                      TextWrapping = TextWrapping.Wrap, FontSize = 13 },
        };
        ventana.ShowDialog(this);
    }

    private static string IdDeLaLista(List<SolvaDor.Modules.Crm.Models.CrmListaItem> lista, int indice)
    {
        // With «(cualquiera)» selected the index is -1 and the id is empty. Combo index 3 becomes
        // list index 2.
        if (indice < 0 || indice >= lista.Count) return "";
        return lista[indice].Id;
    }

    // ------------------------------------------------------------------
    //  Movimiento por la rejilla (registros de arriba)
    // ------------------------------------------------------------------

    private void Ir(int indice)
    {
        if (_filas.Count == 0) return;
        // Clamped, so with 10 rows Ir(99) selects row 9 and Ir(-1) selects row 0.
        var que = Math.Clamp(indice, 0, _filas.Count - 1);
        _rejilla.SelectedItem = _filas[que];
        _rejilla.ScrollIntoView(_filas[que], null);
    }

    private void IrRelativo(int delta)
    {
        if (_filas.Count == 0) return;
        // With no selection it counts from row 0, so Siguiente then moves to row 1.
        var indice = _rejilla.SelectedItem is OportunidadDelListado elegida ? _filas.IndexOf(elegida) : 0;
        Ir(Math.Clamp(indice + delta, 0, _filas.Count - 1));
    }

    // ------------------------------------------------------------------
    //  Utilidades de pintura
    // ------------------------------------------------------------------

    /// <summary>
    /// La lupa para elegir un cliente: pone su código y, si se le da la caja
    /// del nombre, también el nombre.
    /// </summary>
    private Button BotonCliente(TextBox destino, TextBox? nombre)
    {
        var lupa = BotonConLupa();
        lupa.Click += async (_, _) =>
        {
            // Looks up the Clientes table by CodCliente with Nombre as the description, starting
            // from the text already in the box.
            var win = new GenericLookupWindow("Clientes", "CodCliente", "Nombre", null, true,
                fila =>
                {
                    // The callback writes the code and, when a name box was given, the name too.
                    destino.Text = fila.GetString("CodCliente");
                    if (nombre != null) nombre.Text = fila.GetString("Nombre");
                },
                destino.Text ?? "");
            await win.ShowDialog(this);
        };
        return lupa;
    }

    private Button BotonLookup(TextBox destino, string tabla, string campoClave, string campoDescripcion)
    {
        var lupa = BotonConLupa();
        lupa.Click += async (_, _) =>
        {
            // Same lookup for any table, but only the key column is written back.
            var win = new GenericLookupWindow(tabla, campoClave, campoDescripcion, null, true,
                fila => destino.Text = fila.GetString(campoClave), destino.Text ?? "");
            await win.ShowDialog(this);
        };
        return lupa;
    }

    private static Button BotonConLupa()
    {
        var boton = new Button();
        // A fixed vector icon at 16 by 16, centred on a 32 by 26 button.
        boton.Content = new PathIcon { Data = Geometry.Parse("M9.5,3A6.5,6.5 0,0 1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0,0 1 3,9.5A6.5,6.5 0,0 1 9.5,3M9.5,5C7,5 5,7 5,9.5S7,14 9.5,14 14,12 14,9.5 12,5 9.5,5Z"), Width = 16, Height = 16, Foreground = new SolidColorBrush(Color.Parse("#0F172A")) };
        boton.Width = 32;
        boton.Height = 26;
        boton.Padding = new Thickness(0);
        boton.Margin = new Thickness(0, 4, 4, 4);
        boton.HorizontalContentAlignment = HorizontalAlignment.Center;
        boton.VerticalContentAlignment = VerticalAlignment.Center;
        return boton;
    }

    private static DataGridTextColumn Col(string cabecera, string enlace, double ancho)
    {
        // A plain bound text column with a fixed width. It is read-only like every grid here.
        return new DataGridTextColumn
        {
            Header = cabecera,
            Binding = new Binding(enlace),
            Width = new DataGridLength(ancho),
            IsReadOnly = true,
        };
    }

    /// <summary>
    /// Columna que se reparte lo que sobra de la rejilla: así la de asunto o la
    /// de descripción no quedan cortas. Lleva un ancho mínimo por si la
    /// rejilla es muy estrecha.
    /// </summary>
    private static DataGridTextColumn ColAncha(string cabecera, string enlace, double minimo)
    {
        // A star width of 1 shares the leftover space equally among these columns. MinWidth keeps
        // them usable in a narrow grid.
        return new DataGridTextColumn
        {
            Header = cabecera,
            Binding = new Binding(enlace),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = minimo,
            IsReadOnly = true,
        };
    }

    private static DataGridTemplateColumn ColDinero(string cabecera,
        Func<OportunidadDelListado, decimal> dato, double ancho)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera,
            Width = new DataGridLength(ancho),
            IsReadOnly = true,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<OportunidadDelListado>((fila, _) =>
            {
                // Takes a selector so one template can serve any money property of the listing
                // row.
                var txt = new TextBlock { Text = fila == null
                    ? ""
                    : dato(fila).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) };
                txt.HorizontalAlignment = HorizontalAlignment.Right;
                txt.VerticalAlignment = VerticalAlignment.Center;
                txt.Margin = new Thickness(0, 0, 6, 0);
                return txt;
            }, supportsRecycling: false),
        };
    }

    private static DataGridTemplateColumn ColPorciento(string cabecera, double ancho)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera,
            Width = new DataGridLength(ancho),
            IsReadOnly = true,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<OportunidadDelListado>((fila, _) =>
            {
                // Same «0.##» format as the detail form, without the % sign.
                var txt = new TextBlock { Text = fila == null
                    ? ""
                    : fila.Probabilidad.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) };
                txt.HorizontalAlignment = HorizontalAlignment.Right;
                txt.VerticalAlignment = VerticalAlignment.Center;
                txt.Margin = new Thickness(0, 0, 6, 0);
                return txt;
            }, supportsRecycling: false),
        };
    }

    private static DataGridTemplateColumn ColFecha(string cabecera,
        Func<OportunidadDelListado, DateTime?> dato, double ancho, bool avisarSiPaso)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera,
            Width = new DataGridLength(ancho),
            IsReadOnly = true,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<OportunidadDelListado>((fila, _) =>
            {
                var fecha = fila == null ? null : dato(fila);
                // Only columns built with avisarSiPaso ask ReglasPipeline.EstaVencida. When it
                // says yes, the date is drawn highlighted and semibold.
                var atrancada = avisarSiPaso && ReglasPipeline.EstaVencida(fecha, false, DateTime.Now);

                var txt = new TextBlock();
                txt.Text = fecha?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "";
                txt.Foreground = atrancada ? new SolidColorBrush(Color.Parse("#B91C1C")) : Brushes.Black;
                txt.FontWeight = atrancada ? FontWeight.SemiBold : FontWeight.Normal;
                txt.VerticalAlignment = VerticalAlignment.Center;
                txt.Margin = new Thickness(4, 0, 4, 0);
                return txt;
            }, supportsRecycling: false),
        };
    }

    private static TextBox Caja(double ancho)
    {
        var txt = new TextBox();
        // NaN leaves the box without a fixed width.
        txt.Width = double.IsNaN(ancho) ? double.NaN : ancho;
        txt.MinHeight = 24;
        txt.Margin = new Thickness(4);
        // Light yellow is also the read-only colour SetEditando uses, so new boxes start looking
        // read-only.
        txt.Background = Brushes.LightYellow;
        txt.HorizontalAlignment = HorizontalAlignment.Left;
        return txt;
    }

    private static TextBlock Etiqueta(string texto)
    {
        var lab = new TextBlock { Text = texto };
        lab.VerticalAlignment = VerticalAlignment.Center;
        lab.Margin = new Thickness(4, 4, 4, 4);
        return lab;
    }

    private static TextBlock Rotulo(string texto)
    {
        // Appends the colon, so callers pass only the bare label text.
        return new TextBlock { Text = texto + ":", FontWeight = FontWeight.SemiBold,
                               Margin = new Thickness(0, 4, 0, 0) };
    }

    private static void Poner(Grid g, Control c, int fila, int columna)
    {
        // Places a control in one cell.
        Grid.SetRow(c, fila);
        Grid.SetColumn(c, columna);
        g.Children.Add(c);
    }

    private static void PonerAncho(Grid g, Control c, int fila, int columna, int columnas)
    {
        Grid.SetRow(c, fila);
        Grid.SetColumn(c, columna);
        // PonerAncho places a control across several columns starting at the given one. The detail
        // form spans three or four.
        Grid.SetColumnSpan(c, columnas);
        g.Children.Add(c);
    }

    /// <summary>
    /// Looks up a translated text by key and returns the given Spanish fallback when the key has no
    /// translation.
    /// </summary>
    private static string T(string key, string fallback) => SolvaDor.Shared.Localization.RuntimeI18n.T(key, fallback);
}
