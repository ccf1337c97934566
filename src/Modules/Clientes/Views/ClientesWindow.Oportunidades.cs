/*
 * Builds and runs the CRM block of the customer window. It shows a grid of the opportunities for
 * the customer in the DataContext, a summary line, and buttons that open the CRM opportunity
 * dialog to create or edit one. It also loads incidents, shows active alerts, and provides helpers
 * that find tabs by header text. The customer code is read by reflection from the DataContext, and
 * the last loaded code is kept in _ultimoCodigoClienteCrm so that property notifications reload
 * only when the code really changes. OnOpened also starts a documents-tab visual refresh that
 * reacts to view model changes and tab selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.ViewModels;
using System.Reflection;
using Avalonia.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Linq;
using BindingBase = Avalonia.Data.BindingBase;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow : Window
{
    // "Oportunidades para la cuenta en el CRM": se ven las oportunidades del mismo código de
    // cliente que la ficha está mostrando y se da de alta una sobre él (CrmOportunidadesWindow en
    // modo nuevo y con el cliente precargado).
    private global::Avalonia.Controls.Control ConstruirBloqueDeOportunidades()
    {
        // LastChildFill makes the grid fill the remaining space; it is added last with no dock,
        // below the toolbar and summary that are docked on top.
        var contenedor = new DockPanel { LastChildFill = true };

        var barra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            Margin = new Thickness(0, 0, 0, 6) };
        _crmBtnNuevaOportunidad = SolvaDor.Shared.Controls.IconosDeCodigo.Boton(
            "M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2Z",
            TCrm("Crm.Ficha.NuevaOportunidad", "Nueva oportunidad"),
            TCrm("Crm.Ficha.NuevaOportunidad", "Nueva oportunidad"));
        // The handler is an async lambda on an event. NuevaOportunidadDelCliente catches its own
        // exceptions, so a failing dialog does not escape from the click.
        _crmBtnNuevaOportunidad.Click += async (_, _) => await NuevaOportunidadDelCliente();
        _crmBtnAbrirOportunidad = SolvaDor.Shared.Controls.IconosDeCodigo.Boton(
            "M14 3v2h3.6l-9.8 9.8 1.4 1.4L19 6.4V10h2V3h-7M5 5h5V3H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2v-5h-2v5H5V5Z",
            TCrm("Crm.Ficha.AbrirEnElCrm", "Abrir en el CRM"),
            TCrm("Crm.Ficha.AbrirEnElCrm", "Abrir en el CRM"));
        _crmBtnAbrirOportunidad.Click += async (_, _) => await AbrirOportunidadEnElCrm();
        barra.Children.Add(_crmBtnNuevaOportunidad);
        barra.Children.Add(_crmBtnAbrirOportunidad);
        DockPanel.SetDock(barra, Dock.Top); contenedor.Children.Add(barra);

        _crmResumen = new TextBlock { Margin = new Thickness(2, 0, 2, 6),
            FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_crmResumen, Dock.Top); contenedor.Children.Add(_crmResumen);

        // CargarOportunidadesDelCliente clears and refills this same _crmOportunidades collection
        // and never assigns a new one, so this ItemsSource assignment is made only once.
        _crmRejillaOportunidades = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = _crmOportunidades,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All
        };
        // Text columns bind by property name through CrmCol. Using nameof keeps the binding paths
        // tied to the OportunidadDelListado members.
        _crmRejillaOportunidades.Columns.Add(CrmCol(TCrm("Crm.Campo.Titulo", "Título"), nameof(SolvaDor.Shared.Crm.OportunidadDelListado.Titulo), 240));
        _crmRejillaOportunidades.Columns.Add(CrmCol(TCrm("Crm.Campo.Estado", "Estado"), nameof(SolvaDor.Shared.Crm.OportunidadDelListado.NombreEstado), 120));
        _crmRejillaOportunidades.Columns.Add(ColDineroDelCliente(TCrm("Crm.Col.Importe", "Importe"), 95));
        // The expected close date is shown plain (avisarSiPaso false), while the next activity
        // column below is highlighted when it is overdue.
        _crmRejillaOportunidades.Columns.Add(ColFechaDelCliente(TCrm("Crm.Col.CierrePrevista", "Cierre prev."),
            o => o.FechaCierrePrevista, 125, avisarSiPaso: false));
        _crmRejillaOportunidades.Columns.Add(ColFechaDelCliente(TCrm("Crm.Col.Proxima", "Próxima"),
            o => o.ProximaActividad, 100, avisarSiPaso: true));
        _crmRejillaOportunidades.Columns.Add(CrmCol(TCrm("Crm.Campo.Responsable", "Responsable"),
            nameof(SolvaDor.Shared.Crm.OportunidadDelListado.UsuarioResponsable), 130));
        // Doble click en una fila = abrirla igual que el botón.
        _crmRejillaOportunidades.DoubleTapped += async (_, _) => await AbrirOportunidadEnElCrm();
        // The open button is enabled only while the selected item is an OportunidadDelListado.
        // Each reload disables it again, because the list is rebuilt and the selection is lost.
        _crmRejillaOportunidades.SelectionChanged += (_, _) =>
        {
            if (_crmBtnAbrirOportunidad != null)
                _crmBtnAbrirOportunidad!.IsEnabled = _crmRejillaOportunidades?.SelectedItem is SolvaDor.Shared.Crm.OportunidadDelListado;
        };
        contenedor.Children.Add(_crmRejillaOportunidades);

        // The block takes row 0 of whatever Grid the caller inserts it into.
        Grid.SetRow(contenedor, 0);
        return contenedor;
    }

    /// <summary>
    /// Amount column. A null row falls back to 0m, and the value is formatted N2 in the current
    /// culture. For example, 1234.5 shows as "1.234,50" under es-ES.
    /// </summary>
    private static DataGridTemplateColumn ColDineroDelCliente(string cabecera, double ancho)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera, Width = new DataGridLength(ancho), IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<SolvaDor.Shared.Crm.OportunidadDelListado>((fila, _) =>
                new TextBlock
                {
                    Text = (fila?.ImporteEstimado ?? 0m).ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                })
        };
    }

    // Misma regla de vencimiento que el pipeline (Shared.Crm.ReglasPipeline): una próxima
    // acción vencida va en rojo y en seminegrita.
    private static DataGridTemplateColumn ColFechaDelCliente(string cabecera,
        Func<SolvaDor.Shared.Crm.OportunidadDelListado, DateTime?> dato, double ancho, bool avisarSiPaso)
    {
        return new DataGridTemplateColumn
        {
            Header = cabecera, Width = new DataGridLength(ancho), IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<SolvaDor.Shared.Crm.OportunidadDelListado>((fila, _) =>
            {
                // A null row gives a null date, which renders as empty text and is never treated
                // as overdue.
                DateTime? fecha = fila == null ? null : dato(fila);
                // When avisarSiPaso is false, EstaVencida is not called at all. When it is true,
                // the date is checked against DateTime.Now at the moment the cell is built, so the
                // colour does not change while the cell stays on screen.
                bool vencida = avisarSiPaso
                    && SolvaDor.Shared.Crm.ReglasPipeline.EstaVencida(fecha, completada: false, ahora: DateTime.Now);
                return new TextBlock
                {
                    Text = fecha.HasValue ? fecha.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : string.Empty,
                    Foreground = vencida ? new SolidColorBrush(Color.Parse("#B91C1C")) : Brushes.Black,
                    FontWeight = vencida ? FontWeight.SemiBold : FontWeight.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
            })
        };
    }

    private void CargarCrmRuntime()
    {
        // The property names are tried in order, and the first one that exists wins even if its
        // value is blank.
        var code = GetStringFromDataContextCrm("CodigoCliente", "CodCliente", "Cliente", "Codigo");
        // With no customer code the previous incidents, opportunities and summary are cleared,
        // the empty code is stored and the method returns early.
        if (string.IsNullOrWhiteSpace(code))
        {
            // The clear path also empties the grid and disables the open button without calling
            // the pipeline.
            _crmItems.Clear();
            _crmOportunidades.Clear();
            if (_crmResumen != null) _crmResumen.Text = string.Empty;
            if (_crmBtnAbrirOportunidad != null) _crmBtnAbrirOportunidad.IsEnabled = false;
            _ultimoCodigoClienteCrm = code;
            return;
        }

        // Incidents are replaced as a whole on every load.
        _crmItems.Clear();
        foreach (var incidencia in _crmRepository.ObtenerIncidenciasCliente(code))
            _crmItems.Add(incidencia);

        // The code is stored before the opportunities and alerts are loaded.
        // ClientesCrm_PropertyChanged compares against this value to skip reloads for the same
        // customer.
        _ultimoCodigoClienteCrm = code;
        CargarOportunidadesDelCliente(code);
        MostrarAvisosCrm(code);
    }

    // El resumen sale de las reglas del CRM (ReglasCrmDelCliente). Esta capa solo pinta cifras
    // que ya están calculadas; si no hay nada que contar lo dice, y si el pipeline no respondió
    // muestra un aviso -un fallo aquí no puede tumbar la ficha-.
    private void CargarOportunidadesDelCliente(string codCliente)
    {
        // If the block has not been built yet (no summary TextBlock), nothing is loaded and the
        // list is not even cleared.
        if (_crmResumen == null) return;
        _crmOportunidades.Clear();
        // Sin código de cliente la ficha no tiene a quién enganchar la oportunidad: el botón de
        // dar de alta se apaga en vez de abrir un CRM que no sabría de qué cliente se trata.
        if (_crmBtnNuevaOportunidad != null)
            _crmBtnNuevaOportunidad.IsEnabled = SolvaDor.Shared.Crm.ReglasCrmDelCliente.PuedeDarseDeAlta(codCliente);
        if (_crmBtnAbrirOportunidad != null) _crmBtnAbrirOportunidad.IsEnabled = false;
        try
        {
            // One timestamp is shared by the filtering and the summary, so both judge overdue
            // items against the same instant.
            var ahora = DateTime.Now;
            var estados = _crmPipeline.ObtenerEstadosDelPipeline();
            var oportunidades = SolvaDor.Shared.Crm.ReglasCrmDelCliente.Oportunidades(
                _crmPipeline.ObtenerParaElListado(), estados, codCliente, ahora);
            // Rows are added before the summary is computed. If Resumir or the formatting throws,
            // the grid keeps its rows and only the summary shows the error text. If reading the
            // pipeline throws, the list stays empty because it was cleared above.
            foreach (var o in oportunidades) _crmOportunidades.Add(o);
            var resumen = SolvaDor.Shared.Crm.ReglasCrmDelCliente.Resumir(oportunidades, estados, ahora);
            // The localized template must keep the seven indexes. They are {0} open count, {1}
            // open amount, {2} weighted amount, {3} won count, {4} won amount, {5} lost count and
            // {6} Olvidadas (open items with no next action).
            _crmResumen.Text = resumen.EstaVacio
                ? TCrm("Crm.Ficha.SinOportunidades", "Este cliente no tiene ninguna oportunidad. Con «Nueva oportunidad» se le abre la primera.")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    TCrm("Crm.Ficha.Resumen", "{0} en juego por {1} · ponderado {2} · {3} ganadas por {4} · {5} perdidas · {6} sin próxima acción"),
                    resumen.EnJuego, resumen.ImporteEnJuego.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    resumen.Ponderado.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    resumen.Ganadas, resumen.ImporteGanado.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    resumen.Perdidas, resumen.Olvidadas);
        }
        catch (Exception)
        {
            // Any exception ends up here, so a pipeline failure only changes this text and the
            // customer window stays usable.
            _crmResumen.Text = TCrm("Crm.Ficha.NoSePuedeLeer", "No se han podido leer las oportunidades de este cliente. ¿Se ha pasado «Actualizar» en esta empresa?");
        }
    }

    // Nueva oportunidad pre-rellena con el cliente de esta ficha; al cerrar la ventana la lista
    // se repuebla para que lo recién dado de alta ya aparezca sin reabrir la pestaña.
    private async System.Threading.Tasks.Task NuevaOportunidadDelCliente()
    {
        // The code is read again from the DataContext when the button is clicked, not taken from
        // _ultimoCodigoClienteCrm.
        var codCliente = GetStringFromDataContextCrm("CodigoCliente", "CodCliente", "Cliente", "Codigo");
        if (!SolvaDor.Shared.Crm.ReglasCrmDelCliente.PuedeDarseDeAlta(codCliente)) return;
        try
        {
            var ventana = new SolvaDor.Modules.Crm.Views.CrmOportunidadesWindow(
                DetectarUsuarioActualCrm(), codCliente, false, 0, true);
            await ventana.ShowDialog(this);
            // The reload runs after the dialog closes, whatever its result. If anything throws,
            // the empty catch leaves the list as it was.
            CargarOportunidadesDelCliente(codCliente);
        }
        catch (Exception) { }
    }

    // Doble click / Abrir en el CRM: la oportunidad puntual por su código, no "la más reciente de
    // este cliente" porque un cliente puede tener varias y el usuario ha llegado aquí por una
    // concreta. Al cerrar, la ficha se repuebla con la (posiblemente) recién editada.
    private async System.Threading.Tasks.Task AbrirOportunidadEnElCrm()
    {
        // With no row selected, a double tap or click does nothing.
        var sel = _crmRejillaOportunidades?.SelectedItem as SolvaDor.Shared.Crm.OportunidadDelListado;
        if (sel == null) return;
        // The dialog uses the row's own CodCliente, but the reload uses this customer code, so the
        // list stays the one for the displayed customer.
        var codCliente = GetStringFromDataContextCrm("CodigoCliente", "CodCliente", "Cliente", "Codigo");
        try
        {
            var ventana = new SolvaDor.Modules.Crm.Views.CrmOportunidadesWindow(
                DetectarUsuarioActualCrm(), sel.CodCliente, false, sel.IdOportunidad, false);
            await ventana.ShowDialog(this);
            CargarOportunidadesDelCliente(codCliente);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opens the incidents dialog with the customer's code, name and user, then reloads incidents,
    /// opportunities and alerts after it closes.
    /// </summary>
    private void AbrirCrmWindow(bool nuevo)
    {
        var code = GetStringFromDataContextCrm("CodigoCliente", "CodCliente", "Cliente", "Codigo");
        var name = GetStringFromDataContextCrm("Nombre", "NombreCliente", "RazonSocial", "NombreFiscal");
        var usuario = DetectarUsuarioActualCrm();

        var crmWindow = new CrmIncidenciasWindow(code, name, usuario);
        // The continuation is not guaranteed to run on the UI thread, so the reload is posted to
        // Dispatcher.UIThread.
        crmWindow.ShowDialog<bool?>(this).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(() => CargarCrmRuntime());
        });
    }

    private void MostrarAvisosCrm(string codCliente)
    {
        var usuario = DetectarUsuarioActualCrm();

        foreach (var aviso in _crmRepository.ObtenerAvisosActivos(codCliente, usuario))
        {
            // The dedup key joins the customer code, user, date as yyyyMMdd, time and subject,
            // giving for example "C001|user1||10:00|Call back" when the date is null.
            // _avisosMostradosCrm.Add returns false for a key already seen, so later reloads do
            // not show the same alert twice.
            var key = $"{codCliente}|{usuario}|{aviso.Fecha?.ToString("yyyyMMdd")}|{aviso.Hora}|{aviso.Asunto}";
            if (!_avisosMostradosCrm.Add(key))
                continue;

            // Each new alert is posted separately at Background priority as its own modal window
            // over this one. Several alerts therefore produce several dialogs, one after another.
            Dispatcher.UIThread.Post(async () =>
            {
                var ventana = new Window
                {
                    Title = TCrm("CRM.Alert", "Aviso CRM"),
                    Width = 460,
                    Height = 180,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new TextBlock
                    {
                        Text = aviso.Asunto,
                        Margin = new Thickness(20),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 16
                    }
                };

                await ventana.ShowDialog(this);
            }, DispatcherPriority.Background);
        }
    }

    private void SuscribirCambiosClienteCrm()
    {
        // Detaching from the previous DataContext first prevents duplicate handlers and stops the
        // old view model from calling into this window.
        if (_crmVmSuscrito != null)
            _crmVmSuscrito.PropertyChanged -= ClientesCrm_PropertyChanged;

        _crmVmSuscrito = DataContext as INotifyPropertyChanged;
        if (_crmVmSuscrito != null)
            _crmVmSuscrito.PropertyChanged += ClientesCrm_PropertyChanged;
    }

    private void ClientesCrm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var nombrePropiedad = e.PropertyName ?? string.Empty;
        // A null or blank property name (a change to all properties) passes through. Otherwise
        // only the four customer-related names continue.
        if (!string.IsNullOrWhiteSpace(nombrePropiedad)
            && !nombrePropiedad.Equals("CodigoCliente", StringComparison.OrdinalIgnoreCase)
            && !nombrePropiedad.Equals("CodCliente", StringComparison.OrdinalIgnoreCase)
            && !nombrePropiedad.Equals("ClienteActual", StringComparison.OrdinalIgnoreCase)
            && !nombrePropiedad.Equals("RegistroActual", StringComparison.OrdinalIgnoreCase))
            return;

        // The work is posted at Background priority so the view model finishes its update before
        // the code is read. The code is compared case-insensitively, so "c001" after "C001" does
        // not reload.
        Dispatcher.UIThread.Post(() =>
        {
            var code = GetStringFromDataContextCrm("CodigoCliente", "CodCliente", "Cliente", "Codigo");
            if (string.Equals(code, _ultimoCodigoClienteCrm, StringComparison.OrdinalIgnoreCase))
                return;

            CargarCrmRuntime();
        }, DispatcherPriority.Background);
    }
    /// <summary>
    /// Removes every tab whose header matches "Correspondencia" or "CRM", except tabValida.
    /// </summary>
    private static void EliminarTabsCrmDuplicadas(TabControl tabs, TabItem tabValida)
    {
        // Si el TabControl está alimentado por ItemsSource, no removemos items a mano.
        if (tabs.ItemsSource != null) return;

        // The matches are materialized with ToList before removal, so Items is not modified while
        // it is being enumerated.
        var duplicadas = tabs.Items
            .OfType<TabItem>()
            .Where(t => !ReferenceEquals(t, tabValida) && TextosCoincidenCrm(t.Header, "Correspondencia", "CRM"))
            .ToList();

        foreach (var tab in duplicadas)
            tabs.Items.Remove(tab);
    }

    /// <summary>
    /// Looks in three places in turn: direct Items, then ItemsSource entries that are TabItems,
    /// then TabItems found in the visual tree. The first match wins.
    /// </summary>
    private static TabItem? BuscarTabCrmPorCabecera(TabControl tabs, params string[] textos)
    {
        // Búsqueda sobre tabs creadas dinámicamente a mano (Items directos)
        foreach (var item in tabs.Items)
        {
            if (item is TabItem mano && TextosCoincidenCrm(mano.Header, textos))
                return mano;
        }

        // Búsqueda sobre tabs generadas por ItemsSource
        var itemsSource = tabs.ItemsSource;
        if (itemsSource != null)
        {
            foreach (var obj in itemsSource)
            {
                if (obj is TabItem desdeItemsSource && TextosCoincidenCrm(desdeItemsSource.Header, textos))
                    return desdeItemsSource;
            }
        }

        // Búsqueda en visual tree (tabs materializadas en UI)
        foreach (var tab in tabs.GetVisualDescendants().OfType<TabItem>())
        {
            if (TextosCoincidenCrm(tab.Header, textos))
                return tab;
        }

        return null;
    }

    private static bool TextosCoincidenCrm(object? header, params string[] textos)
    {
        var textoHeader = ObtenerTextoHeaderCrm(header);

        // Blank search texts are ignored. A match is either equality after trimming both sides, or
        // the header containing the untrimmed text, both case-insensitive. For example, header
        // "Oportunidades CRM" matches "CRM" through Contains, and " CRM " matches header "CRM"
        // only through the trimmed equality.
        return textos.Any(t =>
            !string.IsNullOrWhiteSpace(t) &&
            (string.Equals(textoHeader.Trim(), t.Trim(), StringComparison.OrdinalIgnoreCase) ||
             textoHeader.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Text is extracted recursively. ContentControl and Border unwrap their content or child, and
    /// a Panel returns its first child with non-blank text. Any other header, or a panel with no
    /// text, falls back to ToString.
    /// </summary>
    private static string ObtenerTextoHeaderCrm(object? header)
    {
        if (header == null)
            return string.Empty;

        if (header is string str)
            return str;

        if (header is TextBlock txt)
            return txt.Text ?? string.Empty;

        if (header is ContentControl cc)
            return ObtenerTextoHeaderCrm(cc.Content);

        if (header is Border border)
            return ObtenerTextoHeaderCrm(border.Child);

        if (header is Panel panel)
        {
            foreach (var child in panel.Children)
            {
                var txt2 = ObtenerTextoHeaderCrm(child);
                if (!string.IsNullOrWhiteSpace(txt2))
                    return txt2;
            }
        }

        return header.ToString() ?? string.Empty;
    }

    /// <summary>
    /// A plain text column bound to a property path, with a fixed width.
    /// </summary>
    private static DataGridTextColumn CrmCol(string header, string binding, double width) =>
        new DataGridTextColumn
        {
            Header = header,
            Binding = new Avalonia.Data.Binding(binding),
            Width = new DataGridLength(width)
        };

    private string GetStringFromDataContextCrm(params string[] names)
    {
        var obj = DataContext;
        if (obj == null) return string.Empty;

        foreach (var name in names)
        {
            try
            {
                // The lookup includes non-public members and ignores case. An exception from the
                // lookup or the getter is swallowed and the next name is tried. The found value is
                // converted with ToString and trimmed.
                var prop = obj.GetType().GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null)
                    return prop.GetValue(obj)?.ToString()?.Trim() ?? string.Empty;
            }
            catch { }
        }

        return string.Empty;
    }

    private static string DetectarUsuarioActualCrm()
    {
        // All CRM calls in this window get the user through this single point.
        return SolvaDor.Shared.Services.AppSession.UsuarioActualOElDeWindows();
    }

    private static string TCrm(string key, string fallback)
    {
        // Every label goes through the runtime translator, with the Spanish text as the fallback.
        return SolvaDor.Shared.Localization.RuntimeI18n.T(key, fallback);
    }

    protected override void OnOpened(EventArgs e)
    {
        // The base runs first, then the documents visual setup, then the new-customer setup.
        base.OnOpened(e);
        InicializarDocumentosRuntimeVisualFix();
        InicializarNuevoClienteUx();
    }

    private void InicializarDocumentosRuntimeVisualFix()
    {
        // On later openings only the tab hook and the scheduled refreshes are repeated.
        // LayoutUpdated and the view model handler are attached once, guarded by the flag set
        // below.
        if (_documentosRuntimeVisualFixInicializado)
        {
            ConectarTabsDocumentosRuntimeVisualFix();
            ProgramarAplicacionesVisuales();
            ProgramarRefrescoDocumentosCliente();
            return;
        }

        _documentosRuntimeVisualFixInicializado = true;

        LayoutUpdated += ClientesWindow_DocumentosRuntimeLayoutUpdated;

        if (DataContext is ClientesViewModel viewModel)
        {
            // Subscribes only if the DataContext is a ClientesViewModel when the window first
            // opens. A view model assigned later gets no handler here.
            if (viewModel is INotifyPropertyChanged notificador) { notificador.PropertyChanged += (_, e) =>
            {
                var prop = e.PropertyName ?? string.Empty;
                if (EsCambioVisualDocumentos(prop))
                {
                    // The layout pass counter is reset to 0 before each rescheduling.
                    _documentosRuntimeLayoutPasses = 0;
                    ProgramarAplicacionesVisuales();
                }
                if (EsCambioClienteDocumentos(prop))
                {
                    _documentosRuntimeLayoutPasses = 0;
                    ProgramarRefrescoDocumentosCliente();
                }

            }; }
        }

        ConectarTabsDocumentosRuntimeVisualFix();
        ProgramarAplicacionesVisuales();
        ProgramarRefrescoDocumentosCliente();
    }

    private static bool EsCambioVisualDocumentos(string propertyName)
    {
        // The pattern binds before ||. A filter change is one of the three exact names, or any
        // name starting with "EsFiltro" in any case.
        return propertyName is "FiltroDocumentosCliente"
            or "DocumentosFechaDesde"
            or "DocumentosFechaHasta"
            || propertyName.StartsWith("EsFiltro", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EsCambioClienteDocumentos(string propertyName)
    {
        // These customer-change names are compared case-insensitively. The list is wider than the
        // one ClientesCrm_PropertyChanged uses for the CRM reload.
        return propertyName.Equals("CodigoCliente", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("CodCliente", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("ClienteSeleccionado", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("ClienteActual", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("SelectedCliente", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("RegistroActual", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("CurrentRecord", StringComparison.OrdinalIgnoreCase);
    }

    private void ConectarTabsDocumentosRuntimeVisualFix()
    {
        if (_documentosRuntimeTabsHooked)
            return;

        // Takes the first TabControl in the visual tree. If the tree is not built yet, it retries
        // every 250 ms until one appears, and the hook is attached once.
        var tabs = GetVisualDescendants<TabControl>(this).FirstOrDefault();
        if (tabs == null)
        {
            DispatcherTimer.RunOnce(ConectarTabsDocumentosRuntimeVisualFix, TimeSpan.FromMilliseconds(250));
            return;
        }

        _documentosRuntimeTabsHooked = true;

        tabs.SelectionChanged += (_, _) =>
        {
            if (EsPestanaDocumentosSeleccionada(tabs))
            {
                _documentosRuntimeLayoutPasses = 0;
                ProgramarAplicacionesVisuales();
                // Selecting the documents tab applies the visuals right away and again 300 ms
                // later, once the tab content has had time to materialize.
                DispatcherTimer.RunOnce(ProgramarAplicacionesVisuales, TimeSpan.FromMilliseconds(300));
            }
        };
    }

    private static bool EsPestanaDocumentosSeleccionada(TabControl tabs)
    {
        // The documents tab is recognized by its header text containing "Documentos", ignoring
        // case.
        return tabs.SelectedItem is TabItem tab
            && TextoHeader(tab.Header).Contains("Documentos", StringComparison.OrdinalIgnoreCase);
    }
}
