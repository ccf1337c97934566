/*
 * Builds an Avalonia window of analytic-accounting reports, and every figure in it is limited to
 * the cost centres the current user may see. Cargar reads everything once from
 * AccessAnaliticaRepository and keeps it in fields: the visible centres, the axis, the imputations
 * of the period and of the same period a year earlier, the plan templates with their versions and
 * lines, the budget lines of every version, and the units. Pintar and the per-tab painters then
 * rebuild the ObservableCollections bound to the grids in memory only, so the centre, digit,
 * checkbox and version controls repaint without reading again. Changing the dates takes effect
 * only through Actualizar, an axis change or opening a saved report, because all of these reload.
 * Double-clicks drill down by setting _mira and the centre combo and then switching tab. Saved
 * reports store only the control configuration, and the tab in front is turned into one row model
 * that feeds both the Excel and the PDF export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Informe;
using SolvaDor.Shared.Informes;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Los informes de la analítica: el resultado por centro, de dónde sale, el mayor analítico,
/// la matriz de cuentas por centros, la evolución por meses, el contra presupuesto y el coste
/// unitario. Todos se hacen SOLO con los centros que el usuario puede ver.
///
/// Las imputaciones del periodo se leen una vez en Cargar; los pintados trabajan en memoria
/// sobre lo ya leído.
/// </summary>
public sealed partial class InformesAnaliticaWindow : Window
{
    // ------------- los controles

    private DatePicker _desde;
    private DatePicker _hasta;
    private ComboBox _centro;
    private TextBlock _total;
    private TextBlock _status;
    private TabControl _pestanas;
    private ComboBox _guardados;
    /// <summary>
    /// Guard raised while PintarLosGuardados replaces the combo items, so the SelectionChanged
    /// handler does not open a saved report as a side effect of repainting the list.
    /// </summary>
    private bool _pintandoGuardados;
    private ComboBox _digitos;
    private DataGrid _rejillaMatriz;
    private DataGrid _rejillaEvolucion;
    private TextBlock _loDeLaMatriz;
    private TextBlock _loDeLaEvolucion;
    private DataGrid _rejillaPresupuesto;
    private TextBlock _loDelPresupuesto;
    private CheckBox _porMeses;
    private CheckBox _porCuentaI6;
    /// <summary>
    /// The visible centre codes from the last Cargar. PintarElPresupuesto reuses them to filter
    /// each version's lines; until the first Cargar the field is still null.
    /// </summary>
    private HashSet<string> _centrosQueVe;
    /// <summary>
    /// Guard raised while the version combos are repopulated or set in code, so their
    /// SelectionChanged handlers do not repaint the budget halfway through.
    /// </summary>
    private bool _pintandoVersiones;
    private TextBlock _etiquetaVersion;
    private TextBlock _etiquetaComparar;
    private ComboBox _versionI6;
    private ComboBox _compararI6;
    private DataGridTextColumn _colPresupuesto;
    private DataGridTextColumn _colDesviacion;
    private DataGridTextColumn _colComoVa;
    private DataGridTextColumn _colPresupuestoOtra;
    private DataGridTextColumn _colDesviacionOtra;
    private DataGridTextColumn _colComoVaOtra;
    /// <summary>
    /// True when a second version other than the requested one is chosen. It is written by
    /// PintarElPresupuesto and read afterwards by PonerLosTitulosDelI6 and the export, so both
    /// follow the last budget paint.
    /// </summary>
    private bool _i6Comparando;
    /// <summary>
    /// Read once per Cargar. It only adds a warning to the budget footer and turns that footer red.
    /// </summary>
    private bool _laAnaliticaEstaApagada;
    private TextBlock _loDelCosteUnitario;
    private TextBlock _loQueSeMira;
    private Button _verTodo = null!;
    private TextBlock _limite;

    // ------------- el repositorio, el eje y lo que se pinta

    private readonly AccessAnaliticaRepository _repo = new();
    /// <summary>
    /// The axis selector. Its CodEje filters centres, groups, imputations, budget and units, and
    /// changing it triggers a full Cargar.
    /// </summary>
    private readonly SelectorDeEje _eje = new();

    /// <summary>
    /// The bound row collections. Each paint clears and refills them in place, so the grids keep
    /// their ItemsSource and only see collection changes.
    /// </summary>
    private readonly ObservableCollection<FilaResultado> _resultado = new();
    private readonly ObservableCollection<FilaCuenta>    _porCuenta  = new();
    private readonly ObservableCollection<FilaMayor>     _mayor      = new();
    private readonly ObservableCollection<FilaAncha>     _matriz = new();
    private readonly ObservableCollection<FilaAncha>     _evolucion = new();
    // Los informes que ya se han guardado. Se pintan en el desplegable de arriba.
    private List<SolvaDor.Shared.Contabilidad.InformeGuardado> _informesGuardados = new();
    private readonly ObservableCollection<FilaI6>        _presupuesto = new();
    // Las líneas del presupuesto de la versión pedida, solo de los centros que ve el usuario.
    private List<LineaDePresupuesto>
        _lineasDePresupuesto = new();

    // El presupuesto de TODAS sus versiones, para poder enfrentar una versión a otra en el mismo informe.
    private List<LineaDePresupuesto>
        _todasLasVersiones = new();
    /// <summary>
    /// Runs parallel to the items of _versionI6: combo index i stands for _opcionesVersion[i], and
    /// the value 0 at index 0 is the "La última" entry.
    /// </summary>
    private List<int>
        _opcionesVersion = new();
    /// <summary>
    /// Runs parallel to the items of _compararI6: index 0 holds -1, the "(ninguna)" entry meaning
    /// no comparison.
    /// </summary>
    private List<int>
        _opcionesComparar = new();

    /// <summary>
    /// Column titles kept from the last matrix and evolution paint, so the export uses exactly the
    /// headers that are on screen.
    /// </summary>
    private List<string> _titulosMatriz = new();
    private List<string> _titulosEvolucion = new();
    private List<CentroDeCoste> _centros = new();
    private List<ImputacionConSuApunte> _imputaciones = new();
    private readonly ObservableCollection<FilaI8> _costeUnitario = new();
    private List<LineaDeUnidades> _unidades = new();
    /// <summary>
    /// The drill-down filter (account, month, digit cut) applied on top of the chosen centre. It
    /// only narrows the "De dónde sale" and ledger tabs and the total shown for tabs 1, 2, 5 and 6.
    /// </summary>
    private LoQueSeMira _mira = new();
    private string _centroPendiente = "";
    /// <summary>
    /// The centre codes in matrix column order, kept so that a double-click can map a column's
    /// DisplayIndex minus 1 back to its centre.
    /// </summary>
    private List<string> _centrosDeLaMatriz = new();
    /// <summary>
    /// The month keys in evolution column order, kept for the same column-to-month mapping on
    /// double-click.
    /// </summary>
    private List<string> _mesesDeLaEvolucion = new();
    /// <summary>
    /// The imputations of the same period one year earlier. They feed only the "Año anterior" and
    /// difference columns of the evolution.
    /// </summary>
    private List<ImputacionConSuApunte> _delAnoAnterior = new();

    // El nombre de cada plantilla, por su id, y sus versiones: se leen UNA vez al cargar.
    private Dictionary<int, string>
        _comoSeLlamanLasPlantillas = new();
    /// <summary>
    /// The versions of each template, keyed by template id. LoDeLaPlantillaEn uses them to find the
    /// version in force on an entry's date.
    /// </summary>
    private Dictionary<int, List<VersionDePlantilla>>
        _versionesDeLasPlantillas = new();

    // TODAS las líneas de todas las versiones de todas las plantillas, por (plantilla, versión): una
    // lectura, aquí, y después se suma en memoria.
    private Dictionary<(int plantilla, int version), List<LineaDePlantilla>>
        _lineasPorVersion = new();

    // El centro que hay elegido, por su CÓDIGO y no por el número de la fila del combo.
    private string _centroAlCargar = "";
    // El total de TODA la tabla de arriba, escrito aparte del aviso de estado.
    private string _totalDeTodos = "";

    // El total de lo que se está mirando (el centro y la cuenta elegidos), escrito también aparte.
    private string _totalDeLoMirado = "";
    /// <summary>
    /// Colours of the two totals. Each turns dark red when its Resultado is negative, and
    /// PonerElTotal applies whichever one belongs to the current tab.
    /// </summary>
    private IBrush _colorDeTodos = Brushes.DarkBlue;
    private IBrush _colorDeLoMirado = Brushes.DarkBlue;

    /// <summary>
    /// The window sets its size, builds the whole control tree, and defers loading until it has
    /// opened.
    /// </summary>
    public InformesAnaliticaWindow()
    {
        Title = LanguageService.T("Analitica.Informes.Titulo", "Analítica: resultado por centro");
        Width = 1080;
        Height = 700;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Construir();

        // Cargar is posted at background priority from Opened, so it runs after the handler
        // returns and after pending higher-priority UI work instead of inside construction.
        Opened += (_, _) => Dispatcher.UIThread.Post(Cargar, DispatcherPriority.Background);
    }

    /// <summary>
    /// Builds the layout in a DockPanel, where the order of adding matters. Docked children sit
    /// nearer their edge the earlier they are added: _status is added before _total, so it is the
    /// bottom line with the total above it. _pestanas goes last and fills the remaining space.
    /// </summary>
    private Control Construir()
    {
        var raiz = new DockPanel { LastChildFill = true };

        // ---- El aviso de estado, abajo. ----
        _status = new TextBlock
        {
            Margin = new Thickness(14, 6, 14, 10),
            Foreground = Brushes.DarkBlue,
            TextWrapping = TextWrapping.Wrap,
        };
        // Added first among the bottom-docked controls, so the status text stays under the fixed
        // total line.
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        var barra = Barra();
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);

        // ---- Los informes guardados, y Excel y PDF del que hay delante. ----
        var tiraLosInformes = FilaDeInformes();
        DockPanel.SetDock(tiraLosInformes, Dock.Top);
        raiz.Children.Add(tiraLosInformes);

        // The notice about the user's centre restriction. Cargar fills it and shows it only when
        // ReglasCentrosDelUsuario returns text, and it is also copied into the PDF header.
        _limite = new TextBlock
        {
            Margin = new Thickness(14, 0, 14, 6),
            Foreground = Brushes.DarkRed,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        };
        DockPanel.SetDock(_limite, Dock.Top);
        raiz.Children.Add(_limite);

        // ---- Lo que se mira y el botón de verlo todo: solo se ve si hay algo mirado. ----
        _loQueSeMira = new TextBlock { Foreground = Brushes.DarkRed, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _verTodo = new Button { Content = LanguageService.T("Analitica.Informes.VerTodo", "Ver todo") };
        _verTodo.Click += (_, _) => { _mira = new LoQueSeMira(); Pintar(); };
        var filtro = new DockPanel { Margin = new Thickness(14, 0, 14, 6), IsVisible = false };
        DockPanel.SetDock(_verTodo, Dock.Right);
        filtro.Children.Add(_verTodo);
        filtro.Children.Add(_loQueSeMira);
        // The filter strip shows itself whenever Pintar writes a non-empty description of _mira,
        // so it needs no separate show or hide calls.
        _loQueSeMira.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) filtro.IsVisible = !string.IsNullOrEmpty(_loQueSeMira.Text);
        };
        DockPanel.SetDock(filtro, Dock.Top);
        raiz.Children.Add(filtro);

        var instruccion = new TextBlock
        {
            Margin = new Thickness(14, 0, 14, 4),
            Opacity = 0.7,
            Text = LanguageService.T("Analitica.Informes.DobleClic", "Doble clic en una fila o en una casilla para bajar al detalle; en el mayor analítico, abre el asiento."),
        };
        DockPanel.SetDock(instruccion, Dock.Top);
        raiz.Children.Add(instruccion);

        // ---- El total, fijo y aparte de las pestañas, abajo. ----
        _total = new TextBlock
        {
            Margin = new Thickness(14, 4, 14, 4),
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(_total, Dock.Bottom);
        raiz.Children.Add(_total);

        _pestanas = new TabControl { Margin = new Thickness(8, 0, 8, 0) };
        // Changing tab recomputes nothing. It only swaps which of the two totals already built by
        // Pintar is shown.
        _pestanas.SelectionChanged += (_, _) => { if (_total != null) PonerElTotal(); };

        // The tab order sets indices 0 to 6, and these numbers are hard-coded in PonerElTotal,
        // ElInformeEnPapel, LoQueSeEstaMirando and the drill-downs, where 2 is the ledger.
        // Reordering tabs means updating all of them.
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.Resultado", "Resultado por centro"),
            Content = RejillaResultado(),
        });
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.PorCuenta", "De dónde sale"),
            Content = RejillaPorCuenta(),
        });
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.Mayor", "Mayor analítico"),
            Content = RejillaMayor(),
        });
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.Matriz", "Cuentas × centros"),
            Content = PanelMatriz(),
        });
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.Evolucion", "Evolución por meses"),
            Content = PanelEvolucion(),
        });
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.Presupuesto", "Contra presupuesto"),
            Content = PanelPresupuesto(),
        });
        _pestanas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Informes.Tab.CosteUnitario", "Coste unitario"),
            Content = PanelCosteUnitario(),
        });
        raiz.Children.Add(_pestanas);
        return raiz;
    }

    /// <summary>
    /// El informe contra presupuesto: por centro y cuenta, mes a mes o en total del periodo,
    /// con el presupuesto, el real, la desviación y cómo va; y, si se elige, otra versión al lado.
    /// </summary>
    private Control PanelPresupuesto()
    {
        // Builds the budget tab. A top bar holds the two checkboxes and the version combos, a
        // footer text holds notes and warnings, and the grid has fixed columns whose "other
        // version" ones are toggled later.
        var panel = new DockPanel { LastChildFill = true };

        var barra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(6, 8, 6, 6) };
        // Starts checked, so the budget opens month by month. Either checkbox repaints only the
        // budget tab.
        _porMeses = new CheckBox { Content = LanguageService.T("Analitica.Informes.PorMeses", "Mes a mes"), IsChecked = true };
        _porCuentaI6 = new CheckBox { Content = LanguageService.T("Analitica.Informes.PorCuentaI6", "Abrir por cuentas") };
        _porMeses.IsCheckedChanged += (_, _) => PintarElPresupuesto();
        _porCuentaI6.IsCheckedChanged += (_, _) => PintarElPresupuesto();

        _etiquetaVersion = new TextBlock { Text = LanguageService.T("Analitica.Versiones.Etiqueta", "Versión :"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _versionI6 = new ComboBox { MinWidth = 130 };
        _etiquetaComparar = new TextBlock { Text = LanguageService.T("Analitica.Versiones.CompararCon", "Comparar con :"), VerticalAlignment = VerticalAlignment.Center };
        _compararI6 = new ComboBox { MinWidth = 130 };
        // Picking a version repaints unless the change comes from code under _pintandoVersiones.
        _versionI6.SelectionChanged    += (_, _) => { if (!_pintandoVersiones) PintarElPresupuesto(); };
        _compararI6.SelectionChanged += (_, _) => { if (!_pintandoVersiones) PintarElPresupuesto(); };
        barra.Children.Add(_porMeses);
        barra.Children.Add(_porCuentaI6);
        barra.Children.Add(_etiquetaVersion);
        barra.Children.Add(_versionI6);
        barra.Children.Add(_etiquetaComparar);
        barra.Children.Add(_compararI6);
        DockPanel.SetDock(barra, Dock.Top);
        panel.Children.Add(barra);

        _loDelPresupuesto = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 4, 6, 6) };
        DockPanel.SetDock(_loDelPresupuesto, Dock.Bottom);
        panel.Children.Add(_loDelPresupuesto);

        _rejillaPresupuesto = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _presupuesto,
        };
        // Doble clic: se baja a los apuntes de la línea.
        _rejillaPresupuesto.DoubleTapped += (_, _) => BajarDesdeElPresupuesto();
        _rejillaPresupuesto.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.Centro", "Centro"), Binding = new Avalonia.Data.Binding("Centro"), Width = new DataGridLength(210) });
        _rejillaPresupuesto.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.Cuenta",  "Cuenta"),  Binding = new Avalonia.Data.Binding("Cuenta"),  Width = new DataGridLength(110) });
        _rejillaPresupuesto.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.Mes",     "Mes"),     Binding = new Avalonia.Data.Binding("Mes"),     Width = new DataGridLength(90) });
        _colPresupuesto = new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.Presupuesto", "Presupuesto"), Binding = new Avalonia.Data.Binding("Presupuesto"), Width = new DataGridLength(120) };
        _rejillaPresupuesto.Columns.Add(_colPresupuesto);

        // The three "other version" columns start hidden and without a header.
        // PonerLosTitulosDelI6 gives them a header and visibility once a comparison is chosen.
        _colPresupuestoOtra = new DataGridTextColumn { Binding = new Avalonia.Data.Binding("PresupuestoOtra"), Width = new DataGridLength(120), IsVisible = false };
        _rejillaPresupuesto.Columns.Add(_colPresupuestoOtra);

        _rejillaPresupuesto.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.Real",   "Real"),   Binding = new Avalonia.Data.Binding("Real"),   Width = new DataGridLength(120) });

        _colDesviacion = new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.Desviacion", "Desviación"), Binding = new Avalonia.Data.Binding("Desviacion"), Width = new DataGridLength(120) };
        _rejillaPresupuesto.Columns.Add(_colDesviacion);

        _colDesviacionOtra = new DataGridTextColumn { Binding = new Avalonia.Data.Binding("DesviacionOtra"), Width = new DataGridLength(120), IsVisible = false };
        _rejillaPresupuesto.Columns.Add(_colDesviacionOtra);

        _colComoVa = new DataGridTextColumn { Header = LanguageService.T("Analitica.Informes.Col.ComoVa", "Cómo va"), Binding = new Avalonia.Data.Binding("ComoVa"), Width = new DataGridLength(300) };
        _rejillaPresupuesto.Columns.Add(_colComoVa);

        // On screen the other-version columns sit interleaved next to their counterparts. The
        // export in LoQueSeEstaMirando puts all three of them after the requested ones instead.
        _colComoVaOtra = new DataGridTextColumn { Binding = new Avalonia.Data.Binding("ComoVaOtra"), Width = new DataGridLength(300), IsVisible = false };
        _rejillaPresupuesto.Columns.Add(_colComoVaOtra);

        panel.Children.Add(_rejillaPresupuesto);
        return panel;
    }

    /// <summary>
    /// El coste unitario: lo que cuesta cada unidad de cada servicio, por centro, con los gastos
    /// del centro entre las unidades anotadas; y los meses que no llevan unidades.
    /// </summary>
    private Control PanelCosteUnitario()
    {
        var panel = new DockPanel { LastChildFill = true };

        _loDelCosteUnitario = new TextBlock { Margin = new Thickness(6, 6, 6, 4), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_loDelCosteUnitario, Dock.Bottom);
        panel.Children.Add(_loDelCosteUnitario);

        // Double-clicking a unit-cost row opens "De dónde sale" (tab 1) for its centre. Total rows
        // pass EsTotal as noEsUnCentro, so the rules refuse and a message appears instead.
        var g = Rejilla(_costeUnitario);
        g.DoubleTapped += (_, _) => { if (g.SelectedItem is FilaI8 f) BajarAlCentro(f.CodCentro, f.EsTotal, 1); };
        g.Columns.Add(Texto("Analitica.Informes.Col.Centro",          "Centro",             "Centro",            250));
        g.Columns.Add(Texto("Analitica.Informes.Col.Unidad",          "Unidad",             "Unidad",            100));
        g.Columns.Add(Texto("Analitica.Informes.Col.Cantidad",        "Unidades",           "Cantidad",          110));
        g.Columns.Add(Texto("Analitica.Informes.Col.Gastos",          "Gastos",             "Coste",             130));
        g.Columns.Add(Texto("Analitica.Informes.Col.CostePorUnidad",  "Coste por unidad",   "CostePorUnidad",    160));
        g.Columns.Add(Texto("Analitica.Informes.Col.IngresoPorUnidad", "Ingreso por unidad", "IngresoPorUnidad", 160));
        g.Columns.Add(Texto("Analitica.Informes.Col.Faltan",          "Meses sin unidades", "Faltan",            220));
        panel.Children.Add(g);

        return panel;
    }

    private Control Barra()
    {
        // The period starts as 1 January of the current year up to today. The pickers have no
        // change handler, so new dates are only read when something calls Cargar.
        var hoy = DateTime.Today;
        _desde = new DatePicker { SelectedDate = new DateTime(hoy.Year, 1, 1) };
        _hasta = new DatePicker { SelectedDate = hoy };
        _centro = new ComboBox { Width = 260 };
        // Choosing a centre repaints from memory. No data is read again.
        _centro.SelectionChanged += (_, _) => Pintar();

        var refrescar = new Button { Content = LanguageService.T("Analitica.Informes.Refrescar", "Actualizar") };
        refrescar.Click += (_, _) => Cargar();

        var fechas = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 10, 14, 8), VerticalAlignment = VerticalAlignment.Center };

        // A different axis changes which centres, imputations and budgets apply, so it reloads
        // everything.
        _eje.CambioElEje += (_, _) => Cargar();
        fechas.Children.Add(_eje);

        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Informes.Desde", "Desde :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_desde);
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Informes.Hasta", "Hasta :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_hasta);
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Informes.Centro", "Centro :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_centro);

        // El recorte de la cuenta en la matriz y la evolución: por defecto a 3 dígitos.
        _digitos = new ComboBox { Width = 190 };
        // The combo items are the offered digit counts, turned into text, and combo index i stands
        // for DigitosQueSeOfrecen[i].
        _digitos.ItemsSource = ReglasMatrizYEvolucion.DigitosQueSeOfrecen.Select(ReglasMatrizYEvolucion.ComoSeDiceElRecorte).ToList();
        // Preselects the entry for 3 digits. If 3 is not offered, IndexOf gives -1, nothing is
        // selected, and DigitosElegidos still falls back to 3.
        _digitos.SelectedIndex = Array.IndexOf(ReglasMatrizYEvolucion.DigitosQueSeOfrecen, 3);
        _digitos.SelectionChanged += (_, _) => Pintar();
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Informes.Recorte", "Cuenta a :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_digitos);

        fechas.Children.Add(refrescar);
        return fechas;
    }

    /// <summary>La hilera de los informes guardados: elegir uno, guardar, borrar, y llevar a Excel y PDF.</summary>
    private Control FilaDeInformes()
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 0, 14, 8) };

        _guardados = new ComboBox { MinWidth = 280 };
        // Choosing a saved report opens it at once, unless the combo is being refilled under
        // _pintandoGuardados.
        _guardados.SelectionChanged += (_, _) => { if (!_pintandoGuardados) AbrirElElegido(); };
        var guardar = new Button { Content = LanguageService.T("Analitica.Guardados.Guardar", "Guardar este informe...") };
        // The async handlers await methods that catch their own exceptions and report them through
        // Estado.
        guardar.Click += async (_, _) => await GuardarEsteInforme();
        var borrar = new Button { Content = LanguageService.T("Analitica.Guardados.Borrar", "Borrar") };
        borrar.Click += async (_, _) => await BorrarElElegido();

        var excel = new Button { Content = LanguageService.T("Analitica.Informes.Excel", "Llevar a Excel"), Margin = new Thickness(24, 0, 0, 0) };
        excel.Click += async (_, _) => await AExcel();
        var pdf = new Button { Content = LanguageService.T("Analitica.Informes.Pdf", "Llevar a PDF") };
        pdf.Click += async (_, _) => await APdf();

        fila.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Guardados.Etiqueta", "Informe guardado:"), VerticalAlignment = VerticalAlignment.Center });
        fila.Children.Add(_guardados);
        fila.Children.Add(guardar);
        fila.Children.Add(borrar);

        fila.Children.Add(excel);
        fila.Children.Add(pdf);
        return fila;
    }

    /// <summary>
    /// Se rellena el desplegable de los informes guardados. Lo que se guarda es la CONFIGURACIÓN,
    /// nunca cifras: al abrir uno se sacan otra vez.
    /// </summary>
    private void PintarLosGuardados(int? elegido = null)
    {
        // Re-reads the saved list from the repository on every call, so the combo reflects saves
        // and deletions made just before.
        _informesGuardados = _repo.InformesGuardados();
        var nombres = new List<string> { LanguageService.T("Analitica.Guardados.Ninguno", "(ninguno)") };
        nombres.AddRange(_informesGuardados.Select(i => i.Nombre));

        _pintandoGuardados = true;
        try
        {
            _guardados.ItemsSource = nombres;
            // Finds the list position of the requested id. With no id, or an id not in the list,
            // it gets -1 and the +1 below selects "(ninguno)". For example, an id at position 2
            // selects combo index 3.
            var indice = elegido.HasValue ? _informesGuardados.FindIndex(x => x.IdInforme == elegido.Value) : -1;
            _guardados.SelectedIndex = indice + 1;     // El "(ninguno)" es el 0
        }
        finally { _pintandoGuardados = false; }
    }

    private InformeGuardado? ElElegido()
    {
        // Undoes the +1 of the "(ninguno)" entry. Index 0 becomes -1 and returns null, just as any
        // out-of-range index does.
        var i = _guardados.SelectedIndex - 1;
        return i >= 0 && i < _informesGuardados.Count ? _informesGuardados[i] : null;
    }

    /// <summary>
    /// Lo que se está viendo: pestaña, periodo, fechas, eje, centro, recorte, vista y versiones.
    /// </summary>
    private ConfiguracionDeInforme LoQueSeEstaViendo(PeriodoDelInforme periodo) => new()
    {
        Pestana = _pestanas.SelectedIndex,
        Periodo = periodo,
        Desde = Desde,
        Hasta = Hasta,
        CodEje = _eje.CodEje,
        CodCentro = CentroElegido(),
        Digitos = DigitosElegidos(),
        PorMeses = _porMeses.IsChecked == true,
        PorCuenta = _porCuentaI6.IsChecked == true,
        Version = LaOpcion(_versionI6, _opcionesVersion, 0),
        Comparar = LaOpcion(_compararI6, _opcionesComparar, -1),
    };

    private async Task GuardarEsteInforme()
    {
        // Opens the save dialog with the selected report's name as the suggestion, a proposed
        // period built from the current dates, and a validator closed over the current list, user
        // and administrator flag.
        try
        {
            var usuario = AppSession.UsuarioActualOElDeWindows();
            var admin = AppSession.CurrentUser?.Administrador ?? false;

            var dialogo = new GuardarInformeWindow(
                ElElegido()?.Nombre ?? "",
                ReglasInformesGuardados.ElQueSePropone(Desde, Hasta, DateTime.Today),
                nombre => ReglasInformesGuardados.PorQueNoSePuedeGuardar(nombre, _informesGuardados, usuario, admin));
            await dialogo.ShowDialog(this);
            // Stops when the dialog was cancelled or returned no name. Item2 carries the period
            // type that is stored with the configuration.
            if (dialogo.Elegido is not { } e || e.Item1 is null) return;

            GuardarComo(e.Item1, e.Item2);
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    private void GuardarComo(string nombre, PeriodoDelInforme periodo)
    {
        // Stores the current control state and gets back the new report's id, then repaints the
        // list with that report selected; the guard keeps this from reopening it.
        var guardado = _repo.GuardarInforme(nombre, LoQueSeEstaViendo(periodo));

        PintarLosGuardados(guardado);
        Estado(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Guardados.Hecho", "Guardado: «{0}»."), nombre), false);
    }

    private async Task BorrarElElegido()
    {
        try
        {
            // With "(ninguno)" selected nothing happens. Otherwise the user must confirm, and only
            // the saved configuration is deleted.
            var suyo = ElElegido();
            if (suyo is null) return;
            if (!await DialogoDeAviso.PreguntarAsync(this, LanguageService.T("Analitica.Guardados.Borrar", "Borrar"),
                    string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Guardados.BorrarPregunta", "Se borra el informe guardado «{0}». Los datos no se tocan."), suyo.Nombre))) return;

            _repo.BorrarInforme(suyo.IdInforme);
            // Repaints without an id, so "(ninguno)" is selected again.
            PintarLosGuardados();
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Al elegir un informe guardado se abre CON ÉL: su configuración se lleva a los controles,
    /// se vuelven a leer las imputaciones de sus fechas y se pinta.
    /// </summary>
    private void AbrirElElegido()
    {
        // Opens the report chosen in the combo and turns any exception into a status message
        // instead of letting it escape the selection handler.
        var informe = ElElegido();
        if (informe is null) return;
        try { AbrirInforme(informe); }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    private void AbrirInforme(InformeGuardado informe)
    {
        // LaGuardada gives null when the stored configuration cannot be read; the report is then
        // left alone with a red status.
        var c = ReglasInformesGuardados.LaGuardada(informe.Configuracion);
        if (c is null)
        { Estado(LanguageService.T("Analitica.Guardados.NoSeLee", "Este informe guardado no se puede leer."), true); return; }

        var avisos = new List<string>();

        // El eje: si el que él miraba ya no existe, se ve otro.
        _eje.Cargar(_repo);
        if (!_eje.Elegir(c.CodEje)) avisos.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Guardados.SinEje", "El eje {0} ya no existe: se ve otro."), c.CodEje));

        // Las fechas ANTES de cargar.
        var (desde, hasta) = ReglasInformesGuardados.LasFechas(c.Periodo, c.Desde, c.Hasta, DateTime.Today);
        _desde.SelectedDate = desde;
        _hasta.SelectedDate = hasta;

        // La mira a cero, y Cargar lee las imputaciones de SUS fechas.
        _mira = new LoQueSeMira();
        // Cargar reloads everything for the new dates and axis. Its own Pintar still uses the
        // previously chosen centre, which is replaced just below.
        Cargar();

        // El centro, por el código; si ya no está o ya no se ve, se ven todos.
        var i = _centros.FindIndex(x => string.Equals((x.CodCentro ?? "").Trim(), c.CodCentro, StringComparison.OrdinalIgnoreCase));
        if (c.CodCentro.Length > 0 && i < 0)
            avisos.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Guardados.SinCentro", "El centro {0} ya no está o no lo puedes ver: se ven todos."), c.CodCentro));
        _centro.SelectedIndex = c.CodCentro.Length > 0 ? i + 1 : 0;

        // A digit count that is no longer offered leaves the current selection untouched.
        var cifrasRecorte = Array.IndexOf(ReglasMatrizYEvolucion.DigitosQueSeOfrecen, c.Digitos);
        if (cifrasRecorte >= 0) _digitos.SelectedIndex = cifrasRecorte;
        _porMeses.IsChecked = c.PorMeses;
        _porCuentaI6.IsChecked = c.PorCuenta;

        // Las versiones guardadas, por su código; Cargar ya ha repoblado las dos combos.
        var bOpcVersion = _opcionesVersion.IndexOf(c.Version);
        var bOpcComparar = _opcionesComparar.IndexOf(c.Comparar);

        if (bOpcVersion < 0 || bOpcComparar < 0)
            avisos.Add(LanguageService.T("Analitica.Guardados.SinVersion", "Una versión del presupuesto de este informe no está en estas fechas: se usa la última."));
        // The guard keeps each combo assignment from repainting. The single Pintar further down
        // covers both.
        _pintandoVersiones = true;
        try
        {
            _versionI6.SelectedIndex = Math.Max(0, bOpcVersion);
            _compararI6.SelectedIndex = Math.Max(0, bOpcComparar);
        }
        finally { _pintandoVersiones = false; }

        // La pestaña que él tenía al guardar.
        if (c.Pestana >= 0 && c.Pestana < _pestanas.ItemCount) _pestanas.SelectedIndex = c.Pestana;

        // One final full paint, so every tab matches the restored controls whichever change
        // handlers did or did not fire above.
        Pintar();

        var abierto = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Guardados.Abierto", "Informe «{0}»."), informe.Nombre);
        // The status shows the report name followed by every warning, in red if there was at least
        // one.
        Estado(string.Join(" ", new[] { abierto }.Concat(avisos)), avisos.Count > 0);
    }

    /// <summary>
    /// El informe de delante, para papel: la cabecera con las fechas, el eje, el centro y lo mirado,
    /// el pie con la fecha y el usuario, y el total o la nota de la pestaña como nota.
    /// </summary>
    private SolvaDor.Shared.Informes.InformeParaPapel ElInformeEnPapel()
    {
        // Builds the printable report from the same rows as the Excel export, adding a header with
        // context and a footer with the print time and user.
        var mirando = LoQueSeEstaMirando();

        var cabecera = new List<string>();
        // The period line always goes first; the date format follows the current culture.
        cabecera.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Informes.Pdf.Del", "Del {0} al {1}"), Desde.ToString("d", CultureInfo.CurrentCulture), Hasta.ToString("d", CultureInfo.CurrentCulture)));
        // The axis name is printed only when there is more than one axis to choose from.
        if (_eje.HayVarios) cabecera.Add(LanguageService.T("Analitica.Eje.Etiqueta", "Eje:") + " " + _eje.NombreDelEje);
        if (_centro.SelectedIndex > 0 && _centro.SelectedItem is string c) cabecera.Add(LanguageService.T("Analitica.Informes.Centro", "Centro :") + " " + c);
        if (_limite.IsVisible && !string.IsNullOrEmpty(_limite.Text)) cabecera.Add(_limite.Text);
        // The drill-down description is printed only for tabs 1 and 2, the only tabs whose rows
        // _mira narrows.
        if (!string.IsNullOrEmpty(_loQueSeMira.Text) && _pestanas.SelectedIndex is 1 or 2) cabecera.Add(_loQueSeMira.Text);

        // The note under the table is the total line for tabs 0 to 2, or the footer text of the
        // matrix, evolution, budget or unit-cost tab.
        var total = _pestanas.SelectedIndex switch
        {
            0 or 1 or 2 => _total.Text,
            3 => _loDeLaMatriz.Text,
            4 => _loDeLaEvolucion.Text,
            5 => _loDelPresupuesto.Text,
            6 => _loDelCosteUnitario.Text,
            _ => "",
        };

        return new SolvaDor.Shared.Informes.InformeParaPapel
        {
            Empresa = AppSession.CurrentCompany?.NombreEmpresa ?? "",
            Titulo = mirando.Nombre,
            Cabecera = cabecera,
            Pie = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Informes.Pdf.Generado", "Generado el {0} por {1}"), DateTime.Now.ToString("g", CultureInfo.CurrentCulture), AppSession.UsuarioActualOElDeWindows()),
            Titulos = mirando.Titulos,
            Filas = mirando.Filas,
            Notas = new[] { total ?? "" },
            TextoPagina = LanguageService.T("Analitica.Informes.Pdf.Pagina", "Página {0} de {1}"),
            TextoColumnas = LanguageService.T("Analitica.Informes.Pdf.Columnas", "Columnas {0} a {1} de {2}"),
            TextoSinDatos = LanguageService.T("Analitica.Informes.Pdf.SinDatos", "No hay datos en estas fechas."),
        };
    }

    /// <summary>El informe de delante, maquetado en hojas apaisadas A4 y llevado a PDF.</summary>
    private byte[] ElPdf() => SolvaDor.Modules.Impresos.Views.LegacyImpresoPreviewWindow.PdfDeUnaMaqueta(
        297, 210, SolvaDor.Shared.Informes.MaquetaDeInforme.Maquetar(ElInformeEnPapel()));

    private async Task APdf()
    {
        try
        {
            // Asks for a destination with a date-stamped suggested name, for example Analitica_
            // followed by yyyyMMdd and .pdf.
            var archivo = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LanguageService.T("Analitica.Informes.Pdf", "Llevar a PDF"),
                SuggestedFileName = "Analitica_" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".pdf",
                DefaultExtension = "pdf",
                FileTypeChoices = new List<FilePickerFileType> { new("PDF") { Patterns = new[] { "*.pdf" } } },
            });

            // A cancelled picker, or a file without a local path, ends here without any message.
            var ruta = archivo?.TryGetLocalPath() ?? "";
            if (ruta.Length == 0) return;

            // The PDF is built only after the path is known, then written, and the file is opened
            // with the operating system's default handler.
            await File.WriteAllBytesAsync(ruta, ElPdf());

            Estado(LanguageService.T("Analitica.Informes.Guardado", "Guardado en") + ": " + Path.GetFileName(ruta));
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private int DigitosElegidos()
    {
        // The null-conditional allows calls before the combo exists. Any index outside the offered
        // list, including -1, yields 3 digits.
        var i = _digitos?.SelectedIndex ?? -1;
        return i >= 0 && i < ReglasMatrizYEvolucion.DigitosQueSeOfrecen.Length
            ? ReglasMatrizYEvolucion.DigitosQueSeOfrecen[i] : 3;
    }

    // ------------- Las rejillas, y lo que se hace al abrirlas

    private Control RejillaResultado()
    {
        // On the result grid a double-click opens "De dónde sale" (tab 1) for the row's centre.
        // Subtotal rows pass EsSubtotal as noEsUnCentro, so the rules refuse them.
        var g = Rejilla(_resultado);
        // Un subtotal de grupo no es un centro y no deja bajar.
        g.DoubleTapped += (_, _) =>
        {
            if (g.SelectedItem is FilaResultado f) BajarAlCentro(f.CodCentro, f.EsSubtotal, 1);
        };
        g.Columns.Add(Texto("Analitica.Informes.Col.Centro",    "Centro",    "Centro",    300));
        g.Columns.Add(Texto("Analitica.Informes.Col.Ingresos",  "Ingresos",  "Ingresos",  140));
        g.Columns.Add(Texto("Analitica.Informes.Col.Gastos",    "Gastos",    "Gastos",    140));
        g.Columns.Add(Texto("Analitica.Informes.Col.Otros",     "Otros",     "Otros",     120));
        g.Columns.Add(Texto("Analitica.Informes.Col.Resultado", "Resultado", "Resultado", 150));
        g.Columns.Add(Texto("Analitica.Informes.Col.Apuntes",   "Apuntes",   "Cuantas",   90));
        return g;
    }

    private Control RejillaPorCuenta()
    {
        var g = Rejilla(_porCuenta);
        g.DoubleTapped += (_, _) =>
        {
            // Se fija la cuenta en la mira y se conserva el mes.
            if (g.SelectedItem is not FilaCuenta f) return;
            // Drill-down from an account row: the account replaces any earlier account, the month
            // is kept, the digit cut is not carried over, and the chosen centre stays in the
            // combo.
            _mira = new LoQueSeMira { Cuenta = f.Cuenta, Mes = _mira.Mes };
            Pintar();
            _pestanas.SelectedIndex = 2;   // y se enseña en el mayor
        };
        g.Columns.Add(Texto("Analitica.Informes.Col.Cuenta",   "Cuenta",   "Cuenta",   180));
        g.Columns.Add(Texto("Analitica.Informes.Col.Apuntes",  "Apuntes",  "Cuantas",  100));
        g.Columns.Add(Texto("Analitica.Informes.Col.Importe",  "Importe",  "Importe",  160));
        return g;
    }

    private Control RejillaMayor()
    {
        var g = Rejilla(_mayor);
        // Doble clic: se abre el asiento del apunte.
        g.DoubleTapped += (_, _) =>
        {
            // In the ledger a double-click opens the accounting entry of the row instead of
            // narrowing further.
            if (g.SelectedItem is FilaMayor f) AbrirElAsiento(f);
        };
        g.Columns.Add(Texto("Analitica.Informes.Col.Fecha",    "Fecha",         "Fecha",      110));
        g.Columns.Add(Texto("Analitica.Informes.Col.Asiento",  "Asiento",       "Asiento",     90));
        g.Columns.Add(Texto("Analitica.Informes.Col.Apunte",   "Apunte",        "Apunte",      80));
        g.Columns.Add(Texto("Analitica.Informes.Col.Cuenta",   "Cuenta",        "Cuenta",     140));
        g.Columns.Add(Texto("Analitica.Informes.Col.Concepto", "Concepto",      "Concepto",   300));
        g.Columns.Add(Texto("Analitica.Informes.Col.Importe",  "Importe",       "Importe",    120));
        g.Columns.Add(Texto("Analitica.Informes.Col.Origen",   "De dónde sale", "Origen",     200));
        return g;
    }

    private Control PanelMatriz()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(2) };

        _loDeLaMatriz = new TextBlock { Margin = new Thickness(6, 4, 6, 6), TextWrapping = TextWrapping.Wrap, Opacity = 0.9 };
        DockPanel.SetDock(_loDeLaMatriz, Dock.Top);
        panel.Children.Add(_loDeLaMatriz);

        // The matrix and evolution grids get no columns here. MontarColumnas rebuilds them on
        // every paint because their count depends on the data.
        _rejillaMatriz = Rejilla(_matriz);
        _rejillaMatriz.DoubleTapped += (_, _) => BajarDesdeLaMatriz();
        panel.Children.Add(_rejillaMatriz);
        return panel;
    }

    private Control PanelEvolucion()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(2) };

        _loDeLaEvolucion = new TextBlock { Margin = new Thickness(6, 4, 6, 6), TextWrapping = TextWrapping.Wrap, Opacity = 0.9 };
        DockPanel.SetDock(_loDeLaEvolucion, Dock.Top);
        panel.Children.Add(_loDeLaEvolucion);

        _rejillaEvolucion = Rejilla(_evolucion);
        _rejillaEvolucion.DoubleTapped += (_, _) => BajarDesdeLaEvolucion();
        panel.Children.Add(_rejillaEvolucion);
        return panel;
    }

    /// <summary>
    /// Las columnas de la matriz y de la evolución cambian en cada pintado: la primera es el
    /// nombre de la fila y las demás, sus celdas.
    /// </summary>
    private static void MontarColumnas(DataGrid rejilla, string tituloDeLaPrimera, IReadOnlyList<string> titulos, int anchoDeLaPrimera = 230)
    {
        // Rebuilds all columns. The first one binds Nombre, and column i + 1 binds Celdas[i]. With
        // three titles, for example, the columns are Nombre, Celdas[0], Celdas[1] and Celdas[2],
        // so every FilaAncha must carry at least as many cells as there are titles.
        rejilla.Columns.Clear();
        rejilla.Columns.Add(new DataGridTextColumn { Header = tituloDeLaPrimera, Binding = new Avalonia.Data.Binding("Nombre"), Width = new DataGridLength(anchoDeLaPrimera) });
        for (var i = 0; i < titulos.Count; i++)
            rejilla.Columns.Add(new DataGridTextColumn { Header = titulos[i], Binding = new Avalonia.Data.Binding($"Celdas[{i}]"), Width = new DataGridLength(110) });
    }

    private static DataGrid Rejilla(System.Collections.IEnumerable fuente)
    {
        // A shared read-only, single-selection grid with manual columns, used by the fixed-column
        // tabs and by the matrix and evolution.
        return new DataGrid
        {
            Margin = new Thickness(2),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = fuente,
        };
    }

    private static DataGridTextColumn Texto(string clave, string reserva, string propiedad, int ancho)
    {
        // Builds a text column whose header is translated from the key, with the fallback text if
        // there is no translation, bound to the named property at a fixed width.
        return new DataGridTextColumn
        {
            Header = LanguageService.T(clave, reserva),
            Binding = new Avalonia.Data.Binding(propiedad),
            Width = new DataGridLength(ancho),
        };
    }

    /// <summary>
    /// If a picker is cleared, the period falls back to 1 January of this year through today, the
    /// same dates the pickers start with.
    /// </summary>
    private DateTime Desde => _desde.SelectedDate?.Date ?? new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime Hasta => _hasta.SelectedDate?.Date ?? DateTime.Today;

    /// <summary>
    /// Lee lo que se pinta: los centros que el usuario puede VER, primero, y con ellos se filtra
    /// cada lectura —las imputaciones del periodo y del año anterior, el presupuesto y las unidades—.
    /// </summary>
    private void Cargar()
    {
        try
        {
            // The visible centres are read first, and every later read is filtered through them,
            // so nothing the user cannot see reaches any tab.
            var centrosQueVe = _repo.LosCentrosQueVeElUsuario();
            _limite.Text = ReglasCentrosDelUsuario.LoQueSeDice(centrosQueVe);
            _limite.IsVisible = _limite.Text.Length > 0;

            _eje.Cargar(_repo);

            // Keeps the centres that belong to the current axis and are visible to the user, in
            // the order that the repository returns them.
            _centros = ReglasCentrosDelUsuario.Solo(
                centrosQueVe, _eje.SoloLosDelEje(_repo.ObtenerCentros()), c => c.CodCentro);
            _centroPendiente = _repo.ElCentroPendiente();
            var nombres = new List<string> { LanguageService.T("Analitica.Informes.Todos", "(todos)") };
            nombres.AddRange(_centros.Select(ReglasMaestroDeCentros.ComoSeLlama));

            // The previous code is copied before ItemsSource changes, because replacing the items
            // can clear the selection and run Pintar, which overwrites _centroAlCargar.
            var elQueHabia = _centroAlCargar;
            _centro.ItemsSource = nombres;

            var i = _centros.FindIndex(c => string.Equals((c.CodCentro ?? "").Trim(), elQueHabia, StringComparison.OrdinalIgnoreCase));
            _centro.SelectedIndex = i + 1;                                                // El "(todos)" es el 0

            _imputaciones = ReglasCentrosDelUsuario.Solo(
                centrosQueVe, _repo.ImputacionesDelPeriodo(Desde, Hasta, _eje.CodEje), i => i.CodCentro);

            // El mismo periodo del año anterior, también solo con los centros que ve el usuario.
            var (desdeAnoAnterior, hastaAnoAnterior) = ReglasMatrizYEvolucion.ElMismoPeriodoDelAnoAnterior(Desde, Hasta);
            _delAnoAnterior = ReglasCentrosDelUsuario.Solo(
                centrosQueVe, _repo.ImputacionesDelPeriodo(desdeAnoAnterior, hastaAnoAnterior, _eje.CodEje), i => i.CodCentro);

            // Las plantillas, sus versiones y sus líneas, de una vez.
            _comoSeLlamanLasPlantillas = _repo.ObtenerPlantillas()
                .ToDictionary(p => p.IdPlantilla, p => ReglasPlantillasDeReparto.ComoSeLlama(p));
            _versionesDeLasPlantillas = _repo.VersionesDeLasPlantillas();

            _lineasPorVersion = _repo.LineasDeTodasLasVersiones();

            _laAnaliticaEstaApagada = _repo.EstadoDeLaAnalitica() == ComoEstaLaAnalitica.Apagada;

            _centrosQueVe = centrosQueVe;
            // Las versiones del presupuesto de todos los ejercicios del periodo.
            _todasLasVersiones = new List<LineaDePresupuesto>();
            foreach (var ejercicio in ReglasPresupuestos.LosEjerciciosDelPeriodo(Desde, Hasta))
                _todasLasVersiones.AddRange(_repo.PresupuestoDeTodasLasVersiones(ejercicio, _eje.CodEje));

            // The version combos are refilled before Pintar, so LaOpcion reads the new option
            // lists when the budget paints.
            PintarLasVersionesDelI6();

            // Units for each financial year in the period, filtered to visible centres. They feed
            // only the unit-cost tab.
            _unidades = new List<LineaDeUnidades>();
            foreach (var ejercicio in ReglasPresupuestos.LosEjerciciosDelPeriodo(Desde, Hasta))
                _unidades.AddRange(ReglasCentrosDelUsuario.Solo(centrosQueVe, _repo.UnidadesDelEjercicio(ejercicio, _eje.CodEje), u => u.CodCentro));

            Pintar();

            // Los informes guardados: solo cuando aún no se han pintado, para no perder el elegido.
            if (_guardados.ItemCount == 0) PintarLosGuardados();

            Estado(LanguageService.T("Analitica.Informes.Cargado", "Imputaciones del periodo") + $": {_imputaciones.Count}");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private string CentroElegido()
    {
        var i = _centro.SelectedIndex - 1;
        return i < 0 || i >= _centros.Count ? "" : (_centros[i].CodCentro ?? "").Trim();
    }

    private void PonerElTotal()
    {
        // Tabs 1, 2, 5 and 6 show the total of the centre plus _mira; tabs 0, 3 and 4 show the
        // total of the whole first table.
        var mirando = _pestanas.SelectedIndex is 1 or 2 or 5 or 6;   // De dónde sale, Mayor analítico, Contra presupuesto, Coste unitario
        _total.Text = mirando ? _totalDeLoMirado : _totalDeTodos;
        _total.Foreground = mirando ? _colorDeLoMirado : _colorDeTodos;
    }

    /// <summary>
    /// Formats one total line as TOTAL, the optional " code" text, then Ingresos, Gastos and
    /// Resultado with three spaces between parts. An empty quien prints just TOTAL.
    /// </summary>
    private string ComoSeDiceElTotal(string quien, LineaDeResultado total) =>
        LanguageService.T("Analitica.Informes.Total", "TOTAL") + quien + "   "
        + LanguageService.T("Analitica.Informes.Col.Ingresos", "Ingresos") + ": " + Dinero(total.Ingresos) + "   "
        + LanguageService.T("Analitica.Informes.Col.Gastos", "Gastos") + ": " + Dinero(total.Gastos) + "   "
        + LanguageService.T("Analitica.Informes.Col.Resultado", "Resultado") + ": " + Dinero(total.Resultado);

    private void Pintar()
    {
        try
        {
            // The result is computed for every visible centre first. It is then cut to the chosen
            // centre, and the unit-cost tab also receives it in full.
            var resultado = ReglasInformesDeAnalitica.ResultadoPorCentro(_imputaciones, _centros);

            var centro = CentroElegido();
            // Remembers the chosen code so that a later Cargar can reselect the same centre by
            // code.
            _centroAlCargar = centro;

            // Los subtotales por grupo, solo cuando se ven todos los centros.
            var aEseCentro = ReglasInformesDeAnalitica.SoloLasDelCentro(resultado, centro);
            var filas = centro.Length > 0
                ? aEseCentro
                : ReglasInformesDeAnalitica.ConSubtotalesPorGrupo(aEseCentro, _eje.SoloLosDelEje(_repo.ObtenerGrupos()));

            _resultado.Clear();
            foreach (var linea in filas)
            {
                // The pending centre keeps its row but gets the label the rules give it for
                // reports. Subtotals are never renamed.
                var fila = FilaResultado.De(linea);
                // El centro PENDIENTE se llama aparte en los informes, con su código y en su sitio.
                if (!linea.EsSubtotal && ReglasCentroPendiente.EsElPendiente(linea.CodCentro, _centroPendiente))
                    fila.Centro = ReglasCentroPendiente.ComoSeLlamaEnLosInformes(fila.Centro);
                _resultado.Add(fila);
            }

            var total = ReglasInformesDeAnalitica.ElTotal(filas);
            _totalDeTodos = ComoSeDiceElTotal(centro.Length > 0 ? " " + centro : "", total);
            // The all-rows total is dark blue, or dark red when its Resultado is below zero.
            _colorDeTodos = total.Resultado < 0 ? Brushes.DarkRed : Brushes.DarkBlue;

            // Lo que se mira: el centro y, si la hay, la cuenta y el mes. Sobre las imputaciones ya cargadas.
            var losDeLaCuenta = ReglasBajarAlDetalle.ElDetalle(_imputaciones,
                new LoQueSeMira { Centro = centro, Cuenta = _mira.Cuenta, Mes = _mira.Mes, Recorte = _mira.Recorte });
            // With no centre, account or month to narrow by, the overall total is reused.
            // Otherwise the detail set is summed again through the same result rules, filtered by
            // the centre code once more.
            var alDetalle = centro.Length > 0 || !string.IsNullOrEmpty(_mira.Cuenta) || !string.IsNullOrEmpty(_mira.Mes)
                ? ReglasInformesDeAnalitica.ElTotal(ReglasInformesDeAnalitica.ResultadoPorCentro(
                    losDeLaCuenta.Where(i => centro.Length == 0 || string.Equals((i.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase)), _centros))
                : total;
            _totalDeLoMirado = ComoSeDiceElTotal(centro.Length > 0 ? " " + centro : "", alDetalle);
            _colorDeLoMirado = alDetalle.Resultado < 0 ? Brushes.DarkRed : Brushes.DarkBlue;
            PonerElTotal();
            // Writing the description also shows or hides the filter strip through its
            // PropertyChanged handler.
            _loQueSeMira.Text = ReglasBajarAlDetalle.ComoSeDiceLoQueSeMira(_mira);

            _porCuenta.Clear();
            foreach (var (codigo, cuantas, importe) in ReglasInformesDeAnalitica.DetallePorCuenta(losDeLaCuenta, centro))
                _porCuenta.Add(new FilaCuenta { Cuenta = codigo, Cuantas = cuantas, Importe = Dinero(importe) });

            _mayor.Clear();
            // Each ledger row is labelled with its template's name and units as of the entry date,
            // using only what Cargar already loaded.
            foreach (var i in ReglasInformesDeAnalitica.MayorAnalitico(losDeLaCuenta, centro))
                _mayor.Add(FilaMayor.De(i, LoDeLaPlantillaEn(i.IdPlantilla, i.FechaAsiento)));

            // The other tabs follow in a fixed order: matrix, evolution, budget, unit cost. They
            // read the chosen centre but not _mira.
            PintarLaMatriz();
            PintarLaEvolucion();
            PintarElPresupuesto();
            PintarElCosteUnitario(resultado);
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// El coste de cada unidad de cada servicio, por los gastos del centro y el número de
    /// unidades anotadas en la analítica.
    /// </summary>
    private void PintarElCosteUnitario(List<LineaDeResultado> resultado)
    {
        // Returns when called before the unit-cost panel exists.
        if (_loDelCosteUnitario is null) return;

        // Rows come from the unfiltered result and the loaded units for the period. The centres
        // with expenses but no units are worked out from those same rows.
        var filas = ReglasCosteUnitario.LasFilasDelI8(resultado, _unidades, Desde, Hasta);
        var sinUnidades = ReglasCosteUnitario.LosCentrosConGastosYSinUnidades(resultado, filas);

        // Con un centro elegido arriba, solo sus filas y sin las de total.
        var elegido = CentroElegido();
        // With a centre chosen only its own rows are shown, and the per-unit total rows are
        // dropped.
        var aQueCentro = elegido.Length > 0
            ? filas.Where(f => !f.EsTotal && string.Equals(f.CodCentro, elegido, StringComparison.OrdinalIgnoreCase))
            : filas;

        _costeUnitario.Clear();
        foreach (var f in aQueCentro) _costeUnitario.Add(FilaI8.De(f, this));

        // The footer and its colour are built from every row, not only the ones shown for the
        // chosen centre.
        _loDelCosteUnitario.Text = ReglasCosteUnitario.ComoSeDiceElI8(filas, sinUnidades, Desde, Hasta);

        _loDelCosteUnitario.Foreground = ReglasCosteUnitario.HayQueAvisar(filas, Desde, Hasta)
            ? Brushes.DarkRed
            : Brushes.DarkBlue;
    }

    /// <summary>
    /// El presupuesto y la desviación: por centro, por cuenta y por mes del periodo, o en total
    /// del periodo sin la casilla de meses. Con otra versión elegida, sus columnas van al lado.
    /// </summary>
    private void PintarElPresupuesto()
    {
        // Returns when a checkbox or combo fires before the grid is built.
        if (_rejillaPresupuesto is null) return;

        var porCuenta = _porCuentaI6.IsChecked == true;
        var porMeses = _porMeses.IsChecked == true;
        // Both the month list and the real amounts come from the loaded period, and the real side
        // is rebuilt from _imputaciones on every paint.
        var meses = ReglasMatrizYEvolucion.LosMesesQueSalen(Desde, Hasta);

        // La versión pedida, y la que se compara con ella si se pide otra.
        var version = LaOpcion(_versionI6, _opcionesVersion, 0);
        var contraQue = LaOpcion(_compararI6, _opcionesComparar, -1);

        // A comparison counts only when one is chosen and it is a different version. Choosing the
        // same version twice, for example 2 against 2, shows the single-version layout.
        _i6Comparando = contraQue != -1 && contraQue != version;

        // Las líneas de la versión, solo de los centros que ve el usuario.
        _lineasDePresupuesto = ReglasCentrosDelUsuario.Solo(
            _centrosQueVe,
            ReglasVersionesDePresupuesto.LasDeLaVersion(_todasLasVersiones, version),
            l => l.CodCentro);

        // Y las de la otra versión, igual.
        var lineasDeLaOtra = _i6Comparando
            ? ReglasCentrosDelUsuario.Solo(
                _centrosQueVe,
                ReglasVersionesDePresupuesto.LasDeLaVersion(_todasLasVersiones, contraQue),
                l => l.CodCentro)
            : new List<LineaDePresupuesto>();

        var losDelReal = ReglasPresupuestos.LoRealDeLasImputaciones(_imputaciones);

        List<FilaDeDesviacion> lasFilas, lasDeLaOtra;
        // With a comparison, both sets of rows come from one call against the same months and real
        // amounts, so their keys can be paired. Otherwise only the requested version is computed.
        if (_i6Comparando)
        {
            (lasFilas, lasDeLaOtra) = ReglasVersionesDePresupuesto.LasDosVersiones(
                meses, _lineasDePresupuesto, lineasDeLaOtra, losDelReal, porCuenta);
        }
        else
        {
            lasFilas = ReglasPresupuestos.LasFilasDelI6(meses, _lineasDePresupuesto, losDelReal, porCuenta);
            lasDeLaOtra = new List<FilaDeDesviacion>();
        }

        // El recorte a UN centro, sobre las filas ya calculadas.
        var elegido = CentroElegido();
        // The cut to one centre happens after the rows are computed, and it is applied equally to
        // the requested rows and to the other version's rows.
        if (elegido.Length > 0)
        {
            lasFilas = lasFilas.Where(f => string.Equals((f.CodCentro ?? "").Trim(), elegido, StringComparison.OrdinalIgnoreCase)).ToList();
            lasDeLaOtra = lasDeLaOtra.Where(f => string.Equals((f.CodCentro ?? "").Trim(), elegido, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // La fila de la otra versión, por centro, cuenta y mes.
        var otraPorClave = lasDeLaOtra.ToDictionary(f => (f.CodCentro, f.Cuenta, f.Mes));

        // Headers and column visibility are set before rows are added, and they also settle
        // _i6Comparando's effect on the visible columns.
        PonerLosTitulosDelI6(version, contraQue);

        _presupuesto.Clear();
        if (porMeses)
        {
            // Cada centro-cuenta con sus meses y, debajo, su total.
            foreach (var g in lasFilas.GroupBy(f => ((f.CodCentro ?? "").Trim(), (f.Cuenta ?? "").Trim())))
            {
                foreach (var f in g)
                    _presupuesto.Add(FilaI6.De(f, this, otra: otraPorClave.TryGetValue((f.CodCentro, f.Cuenta, f.Mes), out var otra) ? otra : null));
                var elTotal = ReglasPresupuestos.ElTotalDe(lasFilas, g.Key.Item1, g.Key.Item2);
                _presupuesto.Add(FilaI6.De(elTotal, this, esTotal: true,
                    otra: _i6Comparando ? ReglasPresupuestos.ElTotalDe(lasDeLaOtra, g.Key.Item1, g.Key.Item2) : null));
            }
        }
        else
        {
            // Without months, each centre-and-account group adds only its total row.
            foreach (var g in lasFilas.GroupBy(f => ((f.CodCentro ?? "").Trim(), (f.Cuenta ?? "").Trim())))
                _presupuesto.Add(FilaI6.De(ReglasPresupuestos.ElTotalDe(lasFilas, g.Key.Item1, g.Key.Item2), this,
                    otra: _i6Comparando ? ReglasPresupuestos.ElTotalDe(lasDeLaOtra, g.Key.Item1, g.Key.Item2) : null));
        }

        // Lo que se dice al pie, con sus avisos.
        var motivos = new List<string>
        {
            ReglasPresupuestos.ComoSeDiceElI6(lasFilas, meses.Count),
        };
        // Names the version actually used only while the version combos are visible, that is, when
        // more than one version exists.
        if (_etiquetaVersion.IsVisible) motivos.Add(LoQueSeDiceDeLasVersiones(version));
        // Collects the financial years missing the requested version, or the compared one, with no
        // duplicates and in ascending order, so the warning lists each year once.
        var losAnosSinEsa = ReglasVersionesDePresupuesto.LosEjerciciosSinEsaVersion(_todasLasVersiones, version)
            .Union(_i6Comparando ? ReglasVersionesDePresupuesto.LosEjerciciosSinEsaVersion(_todasLasVersiones, contraQue) : new List<int>())
            .OrderBy(a => a).ToList();
        if (losAnosSinEsa.Count > 0)
            motivos.Add("⚠ " + LanguageService.T("Analitica.Versiones.AnoSinEsa", "Estos años no tienen esa versión y sus meses salen sin presupuesto") + ": " + string.Join(", ", losAnosSinEsa) + ".");

        // Los centros con presupuesto del centro entero y de sus cuentas se cuentan dos veces.
        var lasDosCuentas = ReglasPresupuestos.LosQueSeCuentanDosVeces(_lineasDePresupuesto)
            .Union(ReglasPresupuestos.LosQueSeCuentanDosVeces(lineasDeLaOtra), StringComparer.OrdinalIgnoreCase)
            .ToList();
        var hayAlarma = lasDosCuentas.Count > 0 || losAnosSinEsa.Count > 0;
        if (lasDosCuentas.Count > 0)
            motivos.Add("⚠ " + LanguageService.T("Analitica.Informes.DosVeces", "Hay centros con presupuesto del centro entero Y de sus cuentas, así que su presupuesto son dos números distintos y la desviación de esas filas está mal") + ": " + string.Join(", ", lasDosCuentas.Take(6)) + (lasDosCuentas.Count > 6 ? "…" : "") + ".");

        if (_laAnaliticaEstaApagada)
            motivos.Add("⚠ " + LanguageService.T("Analitica.Informes.Apagada", "La analítica de esta empresa está apagada, así que no se están anotando imputaciones: el real de este informe es el que hay, no el de la contabilidad, y los centros saldrán mejor de lo previsto sin serlo"));

        _loDelPresupuesto.Text = string.Join("  ", motivos);
        // The footer turns dark red on any warning: double counts, years without the version, or
        // analytics switched off.
        _loDelPresupuesto.Foreground = hayAlarma || _laAnaliticaEstaApagada ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// Maps a combo's selected index to its option list and returns siNo when there is no valid
    /// selection. For example, index 2 with options [0, 3, 5] gives 5, and index -1 gives siNo.
    /// </summary>
    private static int LaOpcion(ComboBox combo, List<int> opciones, int siNo)
    {
        var i = combo.SelectedIndex;
        return i < 0 || i >= opciones.Count ? siNo : opciones[i];
    }

    /// <summary>
    /// Las versiones de presupuesto que se ofrecen, en los dos desplegables: «La última» y «(ninguna)»
    /// primero. Se mantiene lo elegido, y los desplegables solo se ven si hay más de una versión.
    /// </summary>
    private void PintarLasVersionesDelI6()
    {
        // The current choices are read before the option lists are replaced, so they can be
        // selected again in the new lists.
        var version = LaOpcion(_versionI6, _opcionesVersion, 0);
        var contraQue = LaOpcion(_compararI6, _opcionesComparar, -1);
        // The offered versions come from every loaded budget line, so they depend on the financial
        // years the period touches.
        var ofrecidas = ReglasVersionesDePresupuesto.LasQueSeOfrecen(_todasLasVersiones.Select(ReglasVersionesDePresupuesto.DeLaLinea));

        // Each list starts with its sentinel, 0 or -1, which keeps index 0 meaning "La última" and
        // "(ninguna)".
        _opcionesVersion = new List<int> { 0 };
        _opcionesVersion.AddRange(ofrecidas);
        _opcionesComparar = new List<int> { -1 };
        _opcionesComparar.AddRange(ofrecidas);

        _pintandoVersiones = true;
        try
        {
            _versionI6.ItemsSource = _opcionesVersion
                .Select(v => v == 0 ? LanguageService.T("Analitica.Versiones.LaUltima", "La última") : PresupuestosWindow.NombreDeLaVersion(v))
                .ToList();
            _compararI6.ItemsSource = _opcionesComparar
                .Select(v => v == -1 ? LanguageService.T("Analitica.Versiones.Ninguna", "(ninguna)") : PresupuestosWindow.NombreDeLaVersion(v))
                .ToList();
            // A previous choice not in the new lists falls back to index 0.
            _versionI6.SelectedIndex = Math.Max(0, _opcionesVersion.IndexOf(version));
            _compararI6.SelectedIndex = Math.Max(0, _opcionesComparar.IndexOf(contraQue));
        }
        finally { _pintandoVersiones = false; }

        // With one version or none there is nothing to choose, so both labels and combos are
        // hidden, and the budget footer and headers leave out version names.
        var hayVarias = ofrecidas.Count > 1;
        _etiquetaVersion.IsVisible = hayVarias;
        _versionI6.IsVisible = hayVarias;
        _etiquetaComparar.IsVisible = hayVarias;
        _compararI6.IsVisible = hayVarias;
    }

    /// <summary>El nombre de la versión PEDIDA: con «La última», el de la única versión que manda
    /// si solo hay una, y si no, «La última».</summary>
    private string NombreDeLoPedido(int pedida)
    {
        // A concrete version shows its own name. For 0, the versions that apply are looked up, and
        // if they all resolve to one version, say 2, that version's name is shown; otherwise "La
        // última".
        if (pedida != 0) return PresupuestosWindow.NombreDeLaVersion(pedida);
        var versiones = ReglasVersionesDePresupuesto.LasQueMandan(_todasLasVersiones, pedida).Select(x => x.Item2).Distinct().ToList();
        return versiones.Count == 1 ? PresupuestosWindow.NombreDeLaVersion(versiones[0]) : LanguageService.T("Analitica.Versiones.LaUltima", "La última");
    }

    private void PonerLosTitulosDelI6(int pedida, int contraQue)
    {
        var presupuesto = LanguageService.T("Analitica.Informes.Col.Presupuesto", "Presupuesto");
        var desviacion = LanguageService.T("Analitica.Informes.Col.Desviacion", "Desviación");
        var comoVa = LanguageService.T("Analitica.Informes.Col.ComoVa", "Cómo va");

        // Relies on the visibility set by PintarLasVersionesDelI6, so headers carry a version name
        // only when there is more than one version.
        var hayVersiones = _etiquetaVersion.IsVisible;                                 // solo si ya son varias
        var verPedida = hayVersiones ? " (" + NombreDeLoPedido(pedida) + ")" : "";

        _colPresupuesto.Header = presupuesto + verPedida;
        _colDesviacion.Header = desviacion + verPedida;
        _colComoVa.Header = comoVa + verPedida;
        // The columns widen from 120 to 190 whenever a version name is added to the headers or a
        // comparison is shown.
        _colPresupuesto.Width  = new DataGridLength(verPedida.Length > 0 || _i6Comparando ? 190 : 120);
        _colDesviacion.Width   = new DataGridLength(verPedida.Length > 0 || _i6Comparando ? 190 : 120);
        _colPresupuestoOtra.Width = new DataGridLength(verPedida.Length > 0 || _i6Comparando ? 190 : 120);
        _colDesviacionOtra.Width  = new DataGridLength(verPedida.Length > 0 || _i6Comparando ? 190 : 120);

        _colPresupuestoOtra.IsVisible = _i6Comparando;
        _colDesviacionOtra.IsVisible  = _i6Comparando;
        _colComoVaOtra.IsVisible      = _i6Comparando;

        // The other-version headers are only rewritten when comparing. Hidden columns keep
        // whatever header they had before.
        if (!_i6Comparando) return;
        var verLaOtra = " (" + NombreDeLoPedido(contraQue) + ")";
        _colPresupuestoOtra.Header = presupuesto + verLaOtra;
        _colDesviacionOtra.Header  = desviacion + verLaOtra;
        _colComoVaOtra.Header      = comoVa + verLaOtra;
    }

    private string LoQueSeDiceDeLasVersiones(int pedida)
    {
        // Lists each version that applies as the first item of its pair, in invariant format,
        // followed by the version's name, all joined with commas.
        var que = ReglasVersionesDePresupuesto.LasQueMandan(_todasLasVersiones, pedida);
        return LanguageService.T("Analitica.Versiones.SeCompara", "Presupuesto que se usa") + ": "
            + string.Join(", ", que.Select(x => x.Item1.ToString(CultureInfo.InvariantCulture) + " " + PresupuestosWindow.NombreDeLaVersion(x.Item2))) + ".";
    }

    /// <summary>
    /// La matriz: cuentas recortadas a N dígitos por centros de coste, con su total por fila y por
    /// columna; si no cuadra, se avisa al pie.
    /// </summary>
    private void PintarLaMatriz()
    {
        // The matrix is limited to the chosen centre only, never by _mira, and account codes are
        // cut to the chosen number of digits.
        var digitos = DigitosElegidos();
        // Sobre lo que está elegido arriba: todos o un solo centro.
        var delAlcance = ReglasBajarAlDetalle.ElDetalle(_imputaciones, new LoQueSeMira { Centro = CentroElegido() });

        var celdas = ReglasMatrizYEvolucion.LasCeldasDeLaMatriz(delAlcance, digitos);
        var lasCuentas = ReglasMatrizYEvolucion.LasCuentasQueSalen(delAlcance, digitos);
        var losCentros = ReglasMatrizYEvolucion.LosCentrosQueSalen(delAlcance);

        // Rows are the cut accounts and columns the centres found in the data. Column totals are
        // summed across rows for each centre position.
        var filas = ReglasMatrizYEvolucion.LasFilasDeLaMatriz(celdas, lasCuentas, losCentros, c => c);
        var totalDeCenteros = ReglasMatrizYEvolucion.LosTotalesDeLasColumnas(filas, losCentros.Count);

        // The centre order is kept so that a double-click on column k + 1 can return
        // _centrosDeLaMatriz[k].
        _centrosDeLaMatriz = losCentros;
        _titulosMatriz = losCentros.Select(c => ComoSeLlamaElCentro(c)).Append(LanguageService.T("Analitica.Informes.Col.Total", "TOTAL")).ToList();

        MontarColumnas(_rejillaMatriz, LanguageService.T("Analitica.Informes.Col.Cuenta", "Cuenta"), _titulosMatriz, 200);
        _matriz.Clear();
        // Zero cells are blank through Hueco, while each row's total keeps its money format even
        // at zero.
        foreach (var f in filas)
            _matriz.Add(new FilaAncha { Clave = f.Clave, Nombre = f.Nombre, Celdas = f.Importes.Select(Hueco).Append(Dinero(f.Total)).ToList() });
        // The total row has no Clave. That empty key makes it a highlighted row in the export, and
        // the matrix double-click does nothing on it.
        if (filas.Count > 0)
            _matriz.Add(new FilaAncha { Nombre = LanguageService.T("Analitica.Informes.Col.Total", "TOTAL"), Celdas = totalDeCenteros.Select(Hueco).Append(Dinero(ReglasMatrizYEvolucion.ElTotalDeTodo(filas))).ToList() });

        // LaMatrizCuadra returns text only when the totals do not match. That text then replaces
        // the normal description and turns dark red.
        var cuadroDeLaMatriz = ReglasMatrizYEvolucion.LaMatrizCuadra(filas, totalDeCenteros);
        _loDeLaMatriz.Text = cuadroDeLaMatriz.Length > 0
            ? cuadroDeLaMatriz
            : ReglasMatrizYEvolucion.ComoSeDiceLaMatriz(lasCuentas.Count, losCentros.Count, digitos);
        _loDeLaMatriz.Foreground = cuadroDeLaMatriz.Length > 0 ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// La evolución: cada centro a través de los meses del periodo, con su TOTAL, el del mismo
    /// periodo del año anterior y cómo va frente a él.
    /// </summary>
    private void PintarLaEvolucion()
    {
        // The columns are the period's months, then TOTAL, the previous year's amount and the
        // difference. Both years are limited to the chosen centre.
        var meses = ReglasMatrizYEvolucion.LosMesesQueSalen(Desde, Hasta);
        var delAlcance = ReglasBajarAlDetalle.ElDetalle(_imputaciones, new LoQueSeMira { Centro = CentroElegido() });

        var delEjercicioVisto = ReglasBajarAlDetalle.ElDetalle(_delAnoAnterior, new LoQueSeMira { Centro = CentroElegido() });

        // Each result pairs a centre row for this period with its previous-year figures: Total and
        // ComoSeDice.
        var filas = ReglasMatrizYEvolucion.LasFilasDeLaEvolucion(delAlcance, delEjercicioVisto, meses, ComoSeLlamaElCentro);

        _mesesDeLaEvolucion = meses;
        _titulosEvolucion = meses.Select(ReglasMatrizYEvolucion.ComoSeDiceElMes)
            .Append(LanguageService.T("Analitica.Informes.Col.Total", "TOTAL"))
            .Append(LanguageService.T("Analitica.Informes.Col.AnoAnterior", "Año anterior"))
            .Append(LanguageService.T("Analitica.Informes.Col.Diferencia", "Dif."))
            .ToList();

        MontarColumnas(_rejillaEvolucion, LanguageService.T("Analitica.Informes.Col.Centro", "Centro"), _titulosEvolucion);
        _evolucion.Clear();
        // Cells follow the title order: one per month with zeros blank, then the total as money,
        // the previous year with zero blank, then the comparison text.
        foreach (var (f, anterior) in filas)
        {
            _evolucion.Add(new FilaAncha
            {
                Clave = f.Clave,
                Nombre = f.Nombre,
                Celdas = f.Importes.Select(Hueco)
                    .Append(Dinero(f.Total))
                    .Append(Hueco(anterior.Total))
                    .Append(anterior.ComoSeDice)
                    .ToList(),
            });
        }

        // The total row sums the month columns and the row totals. The previous-year total is the
        // sum of the rows' previous totals, and it is compared through the same rule.
        if (filas.Count > 0)
        {
            var importesTotales = ReglasMatrizYEvolucion.LosTotalesDeLasColumnas(filas.Select(x => x.Item1), meses.Count);
            var totalDelEjercicio = ReglasMatrizYEvolucion.ElTotalDeTodo(filas.Select(x => x.Item1));
            var totalDelEjercicioVisto = filas.Sum(x => x.Item2.Total);
            var comoVaElTotal = ReglasMatrizYEvolucion.ComoVaContraElAnoAnterior(totalDelEjercicio, totalDelEjercicioVisto);
            _evolucion.Add(new FilaAncha
            {
                Nombre = LanguageService.T("Analitica.Informes.Col.Total", "TOTAL"),
                Celdas = importesTotales.Select(Hueco)
                    .Append(Dinero(totalDelEjercicio))
                    .Append(Hueco(totalDelEjercicioVisto))
                    .Append(comoVaElTotal.ComoSeDice)
                    .ToList(),
            });
        }

        _loDeLaEvolucion.Text = ReglasMatrizYEvolucion.ComoSeDiceLaEvolucion(Desde, Hasta, filas.Count);
        _loDeLaEvolucion.Foreground = Brushes.DarkBlue;
    }

    /// <summary>
    /// El código del centro con su nombre del maestro detrás. Si el centro no está en el
    /// maestro, el código solo.
    /// </summary>
    private string ComoSeLlamaElCentro(string codigo)
    {
        // Looks the code up by trimmed, case-insensitive match. A code such as "A1" with the name
        // "Taller" gives "A1 — Taller", and an unknown code or an empty name gives just the code.
        var cod = (codigo ?? "").Trim();
        var centro = _centros.FirstOrDefault(x => string.Equals((x.CodCentro ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
        if (centro is null) return cod;
        var nombre = (centro.Nombre ?? "").Trim();
        return nombre.Length == 0 ? cod : cod + " — " + nombre;
    }

    /// <summary>
    /// En blanco, y no un "0,00 €" por cada casilla: una columna por mes llena de ceros
    /// tapaba las cifras de verdad.
    /// </summary>
    private static string Hueco(decimal d) => d == 0 ? "" : Dinero(d);

    /// <summary>
    /// El nombre de la plantilla y las unidades de su versión vigente en esta fecha, buscados en
    /// lo ya cargado.
    /// </summary>
    private (string Nombre, decimal Unidades) LoDeLaPlantillaEn(int idPlantilla, DateTime fecha)
    {
        // An id of zero or less returns an empty name and 0 units, since there is no template to
        // look up.
        if (idPlantilla <= 0) return ("", 0);

        // A template or version missing from the loaded data leaves the name empty and the units
        // at 0, and nothing is read again.
        _comoSeLlamanLasPlantillas.TryGetValue(idPlantilla, out var nombre);
        _versionesDeLasPlantillas.TryGetValue(idPlantilla, out var versiones);
        var enEstaFecha = ReglasVersionesDePlantilla.LaVigenteEn(versiones, fecha);

        var unidades = 0m;
        // Units are summed only from the lines of the version that LaVigenteEn picks for the entry
        // date.
        if (enEstaFecha is not null
            && _lineasPorVersion.TryGetValue((idPlantilla, enEstaFecha.IdVersion), out var lineas))
        {
            unidades = ReglasPlantillasDeReparto.LasUnidadesQueSuman(lineas);
        }

        return (nombre ?? "", unidades);
    }

    /// <summary>
    /// Money is N2 in the current culture plus the euro sign. With es-ES, 1234.5 prints as
    /// "1.234,50 €".
    /// </summary>
    private static string Dinero(decimal d) => d.ToString("N2", CultureInfo.CurrentCulture) + " €";

    private async Task AExcel()
    {
        try
        {
            // The rows are taken from the tab in front before the file dialog opens.
            var mirando = LoQueSeEstaMirando();

            var archivo = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LanguageService.T("Analitica.Informes.Excel", "Llevar a Excel"),
                SuggestedFileName = "Analitica_" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".xlsx",
                DefaultExtension = "xlsx",
            });
            // A cancelled dialog, or a file without a local path, ends quietly.
            if (archivo is null) return;

            var ruta = archivo.TryGetLocalPath() ?? "";
            if (ruta.Length == 0) return;

            // The workbook gets the tab name, the column titles and every row's cell texts;
            // EscritorXlsx.ElDineroDeUnInforme is passed along with them.
            EscritorXlsx.Escribir(ruta, mirando.Nombre, mirando.Titulos, mirando.Filas.Select(f => f.Celdas), EscritorXlsx.ElDineroDeUnInforme);

            Estado(LanguageService.T("Analitica.Informes.Guardado", "Guardado en") + ": " + Path.GetFileName(ruta));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Shorthand for a column header key under "Analitica.Informes.Col.", with its fallback text.
    /// </summary>
    private static string TCol(string clave, string siNo) => LanguageService.T("Analitica.Informes.Col." + clave, siNo);

    /// <summary>
    /// El informe de delante, por su nombre, sus columnas y sus filas, para llevarlo a Excel o a PDF.
    /// </summary>
    private LoQueSeMira_ LoQueSeEstaMirando()
    {
        // Collects the rows of whichever tab is in front. The local Anadir adds a row's cells and
        // whether it is highlighted.
        var moltes = new List<SolvaDor.Shared.Informes.FilaDePapel>();
        void Anadir(bool resaltada, string[] celdas) => moltes.Add(new SolvaDor.Shared.Informes.FilaDePapel(celdas, resaltada));

        // The branches follow the tab indices from Construir; index 0 and any unknown index fall
        // through to the result table at the end.
        if (_pestanas.SelectedIndex == 1)
        {
            var titulo = LanguageService.T("Analitica.Informes.Tab.PorCuenta", "De dónde sale");
            var cols = new List<string> { TCol("Cuenta", "Cuenta"), TCol("Apuntes", "Apuntes"), TCol("Importe", "Importe") };
            foreach (var f in _porCuenta) Anadir(false, new[] { f.Cuenta, f.Cuantas.ToString(CultureInfo.CurrentCulture), f.Importe });
            return new LoQueSeMira_(titulo, cols, moltes);
        }
        if (_pestanas.SelectedIndex == 2)
        {
            var titulo = LanguageService.T("Analitica.Informes.Tab.Mayor", "Mayor analítico");
            var cols = new List<string> { TCol("Fecha", "Fecha"), TCol("Asiento", "Asiento"), TCol("Apunte", "Apunte"), TCol("Cuenta", "Cuenta"), TCol("Concepto", "Concepto"), TCol("Importe", "Importe"), TCol("Origen", "De dónde sale") };
            foreach (var f in _mayor) Anadir(false, new[] { f.Fecha, f.Asiento, f.Apunte, f.Cuenta, f.Concepto, f.Importe, f.Origen });
            return new LoQueSeMira_(titulo, cols, moltes);
        }
        if (_pestanas.SelectedIndex == 3)
        {
            var titulo = LanguageService.T("Analitica.Informes.Tab.Matriz", "Cuentas × centros");
            var cols = new List<string> { LanguageService.T("Analitica.Informes.Col.Cuenta", "Cuenta") };
            cols.AddRange(_titulosMatriz);
            // Matrix and evolution rows with an empty Clave, which are the TOTAL rows, are
            // highlighted.
            foreach (var f in _matriz) Anadir(f.Clave.Length == 0, new[] { f.Nombre }.Concat(f.Celdas).ToArray());
            return new LoQueSeMira_(titulo, cols, moltes);
        }
        if (_pestanas.SelectedIndex == 4)
        {
            var titulo = LanguageService.T("Analitica.Informes.Tab.Evolucion", "Evolución por meses");
            var cols = new List<string> { LanguageService.T("Analitica.Informes.Col.Centro", "Centro") };
            cols.AddRange(_titulosEvolucion);
            foreach (var f in _evolucion) Anadir(f.Clave.Length == 0, new[] { f.Nombre }.Concat(f.Celdas).ToArray());
            return new LoQueSeMira_(titulo, cols, moltes);
        }
        if (_pestanas.SelectedIndex == 5)
        {
            var titulo = LanguageService.T("Analitica.Informes.Tab.Presupuesto", "Contra presupuesto");
            // Budget headers are read from the grid columns, so they include the version names set
            // by PonerLosTitulosDelI6.
            var cols = new List<string>
            {
                LanguageService.T("Analitica.Informes.Col.Centro", "Centro"),
                LanguageService.T("Analitica.Informes.Col.Cuenta", "Cuenta"),
                LanguageService.T("Analitica.Informes.Col.Mes", "Mes"),
                Convert.ToString(_colPresupuesto.Header, CultureInfo.CurrentCulture) ?? "",
                LanguageService.T("Analitica.Informes.Col.Real", "Real"),
                Convert.ToString(_colDesviacion.Header, CultureInfo.CurrentCulture) ?? "",
                Convert.ToString(_colComoVa.Header, CultureInfo.CurrentCulture) ?? ""
            };
            if (_i6Comparando)
            {
                cols.Add(Convert.ToString(_colPresupuestoOtra.Header, CultureInfo.CurrentCulture) ?? "");
                cols.Add(Convert.ToString(_colDesviacionOtra.Header, CultureInfo.CurrentCulture) ?? "");
                cols.Add(Convert.ToString(_colComoVaOtra.Header, CultureInfo.CurrentCulture) ?? "");
            }
            // Budget totals are highlighted only in month-by-month mode, where they are the rows
            // with no month key. In total mode every row is a total and none is highlighted.
            foreach (var f in _presupuesto)
                Anadir(_porMeses.IsChecked == true && f.ClaveDelMes.Length == 0,
                    _i6Comparando
                        ? new[] { f.Centro, f.Cuenta, f.Mes, f.Presupuesto, f.Real, f.Desviacion, f.ComoVa, f.PresupuestoOtra, f.DesviacionOtra, f.ComoVaOtra }
                        : new[] { f.Centro, f.Cuenta, f.Mes, f.Presupuesto, f.Real, f.Desviacion, f.ComoVa });
            return new LoQueSeMira_(titulo, cols, moltes);
        }
        if (_pestanas.SelectedIndex == 6)
        {
            var titulo = LanguageService.T("Analitica.Informes.Tab.CosteUnitario", "Coste unitario");
            var cols = new List<string>
            {
                LanguageService.T("Analitica.Informes.Col.Centro",          "Centro"),
                LanguageService.T("Analitica.Informes.Col.Unidad",          "Unidad"),
                LanguageService.T("Analitica.Informes.Col.Cantidad",        "Unidades"),
                LanguageService.T("Analitica.Informes.Col.Gastos",          "Gastos"),
                LanguageService.T("Analitica.Informes.Col.CostePorUnidad",  "Coste por unidad"),
                LanguageService.T("Analitica.Informes.Col.IngresoPorUnidad", "Ingreso por unidad"),
                LanguageService.T("Analitica.Informes.Col.Faltan", "Meses sin unidades"),
            };
            foreach (var f in _costeUnitario)
                Anadir(f.EsTotal, new[] { f.Centro, f.Unidad, f.Cantidad, f.Coste, f.CostePorUnidad, f.IngresoPorUnidad, f.Faltan });
            return new LoQueSeMira_(titulo, cols, moltes);
        }

        // Result rows mark subtotals as highlighted, and the apuntes count is printed in the
        // current culture.
        var titulo0 = LanguageService.T("Analitica.Informes.Tab.Resultado", "Resultado por centro");
        var cols0 = new List<string> { TCol("Centro", "Centro"), TCol("Ingresos", "Ingresos"), TCol("Gastos", "Gastos"), TCol("Otros", "Otros"), TCol("Resultado", "Resultado"), TCol("Apuntes", "Apuntes") };
        foreach (var f in _resultado) Anadir(f.EsSubtotal, new[] { f.Centro, f.Ingresos, f.Gastos, f.Otros, f.Resultado, f.Cuantas.ToString(CultureInfo.CurrentCulture) });
        return new LoQueSeMira_(titulo0, cols0, moltes);
    }

    /// <summary>El informe de delante: su nombre, sus columnas y sus filas.</summary>
    private sealed record LoQueSeMira_(string Nombre, List<string> Titulos, List<SolvaDor.Shared.Informes.FilaDePapel> Filas);

    private void BajarAlCentro(string codCentro, bool noEsUnCentro, int pestana, LoQueSeMira? mira = null)
    {
        // Las razones de negarse están en las reglas; aquí solo se busca el centro en el combo.
        var porQueNo = ReglasBajarAlDetalle.PorQueNoSeBajaDelCentro(codCentro, noEsUnCentro);
        if (porQueNo.Length > 0) { Estado(porQueNo, true); return; }

        // The centre has to be in the combo, so one missing from the visible list of the axis
        // cannot be chosen.
        var i = _centros.FindIndex(c => string.Equals((c.CodCentro ?? "").Trim(), codCentro.Trim(), StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            Estado(LanguageService.T("Analitica.Informes.CentroFueraDelMaestro", "Ese centro ya no está en el maestro de centros, así que no se puede elegir arriba") + ": " + codCentro, true);
            return;
        }

        // La mira se fija antes de cambiar el centro, para que el pintado ya la lleve.
        _mira = mira ?? new LoQueSeMira();

        // Changing the index repaints through SelectionChanged. If the centre is already chosen
        // nothing would fire, so Pintar is called directly.
        if (_centro.SelectedIndex != i + 1)
        {
            _centro.SelectedIndex = i + 1;            // El "(todos)" es el 0: el Pintar corre solo
        }
        else
        {
            Pintar();
        }

        // Y se abre la pestaña pedida.
        _pestanas.SelectedIndex = pestana;
    }

    /// <summary>Doble clic en la matriz: lleva al mayor analítico de esa cuenta en el centro de la
    /// casilla; en la columna de la cuenta o del total, de esa cuenta en todos los centros.</summary>
    private void BajarDesdeLaMatriz()
    {
        if (_rejillaMatriz.SelectedItem is not FilaAncha f) return;

        // DisplayIndex 0 is the account column, so subtracting 1 maps column k + 1 to
        // _centrosDeLaMatriz[k]. The account column gives -1 and the TOTAL column gives an index
        // equal to the centre count, and both end up as "".
        var columna = (_rejillaMatriz.CurrentColumn?.DisplayIndex ?? 0) - 1;     // 0 = Cuenta
        var centro = columna >= 0 && columna < _centrosDeLaMatriz.Count ? _centrosDeLaMatriz[columna] : "";
        // The matrix's digit cut travels with the account, so that a cut key such as a 3-digit
        // prefix matches full account codes in the ledger.
        var soloLaCuenta = new LoQueSeMira { Cuenta = f.Clave, Recorte = DigitosElegidos() };  // con el recorte de la matriz, para que la cuenta case

        // A centre cell goes through BajarAlCentro, so that centre is chosen above and the ledger
        // shows that account in it.
        if (centro.Length > 0)
        {
            BajarAlCentro(centro, noEsUnCentro: false, pestana: 2, soloLaCuenta);     // El mayor analítico del centro y la cuenta
            return;
        }

        if (f.Clave.Length == 0) return;      // TOTAL: no es una cuenta ni un centro

        // From the account or TOTAL column the filter covers every centre shown. The combo is left
        // as it is, so a centre already chosen still applies.
        _mira = soloLaCuenta;
        Pintar();
        _pestanas.SelectedIndex = 2;          // El mayor analítico ya trae lo mirado
    }

    /// <summary>Doble clic en la evolución: lleva a ver los apuntes de ESE centro en ESE mes; en la
    /// fila del total, los de ese mes en todos los centros.</summary>
    private void BajarDesdeLaEvolucion()
    {
        if (_rejillaEvolucion.SelectedItem is not FilaAncha f) return;

        // DisplayIndex 0 is the centre column, so column k + 1 maps to month k. The TOTAL,
        // previous-year and difference columns fall past the month list and give "".
        var columna = (_rejillaEvolucion.CurrentColumn?.DisplayIndex ?? 0) - 1;   // 0 = Centro
        var mes = columna >= 0 && columna < _mesesDeLaEvolucion.Count ? _mesesDeLaEvolucion[columna] : "";

        // On the total row a month is needed. Without one there is nothing to narrow to; with one,
        // the ledger shows that month for every centre shown.
        if (f.Clave.Length == 0)
        {
            if (mes.Length == 0) return;

            _mira = new LoQueSeMira { Mes = mes };
            Pintar();
            _pestanas.SelectedIndex = 2;      // Aquí no hay centro que elegir arriba: se ven todos, y el mayor ya trae lo mirado
            return;
        }

        // On a centre row an empty month means the whole period of that centre.
        BajarAlCentro(f.Clave, noEsUnCentro: false, pestana: 2, new LoQueSeMira { Mes = mes });
    }

    /// <summary>Doble clic en una línea del presupuesto: lleva a ver sus apuntes, con la cuenta, el
    /// centro y el mes de la fila.</summary>
    private void BajarDesdeElPresupuesto()
    {
        // Total rows have an empty ClaveDelMes, so drilling from one shows the account's entries
        // in that centre for the whole period.
        if (_rejillaPresupuesto.SelectedItem is not FilaI6 f) return;
        BajarAlCentro(f.CodCentro, noEsUnCentro: false, pestana: 2,
            new LoQueSeMira { Cuenta = f.Cuenta, Mes = f.ClaveDelMes });
    }

    private void AbrirElAsiento(FilaMayor f)
    {
        // Por qué no se abre lo dicen las reglas; aquí solo va el aviso.
        var porQueNo = ReglasBajarAlDetalle.PorQueNoSeAbreElAsiento(f.NumeroDelAsiento);
        if (porQueNo.Length > 0) { Estado(porQueNo, true); return; }

        try
        {
            // The entry window is opened on its own with the entry's date, number and section
            // mapped by the rules, and this window stays as it is.
            var ventana = new AsientosWindow(f.FechaDelAsiento, f.NumeroDelAsiento, ReglasBajarAlDetalle.LaSeccion(f.SeccionDelAsiento));
            ventana.Show();
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private void Estado(string mensaje, bool error = false)
    {
        // Every message, normal or error, replaces the previous one; errors show in dark red.
        _status.Text = mensaje;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    // ------------- Las filas que se pintan

    public sealed class FilaResultado
    {
        public string Centro { get; set; } = "";
        public string Ingresos { get; set; } = "";
        public string Gastos { get; set; } = "";
        public string Otros { get; set; } = "";
        public string Resultado { get; set; } = "";
        public int Cuantas { get; set; }
        /// <summary>
        /// The trimmed code behind each row, used when drilling down. EsSubtotal marks group rows,
        /// which are not centres.
        /// </summary>
        public string CodCentro { get; set; } = "";
        public bool EsSubtotal { get; set; }

        public static FilaResultado De(LineaDeResultado l)
        {
            // Joins code and name, then trims spaces and dashes from both ends, so a row with no
            // code, such as a group named "Grupo", shows just "Grupo".
            var nombre = (l.CodCentro + " — " + l.Nombre).Trim(' ', '—');
            return new FilaResultado
            {
                CodCentro = (l.CodCentro ?? "").Trim(),
                EsSubtotal = l.EsSubtotal,
                Centro = new string(' ', Math.Max(0, l.Nivel) * 3) + (l.EsSubtotal ? nombre.ToUpperInvariant() : nombre),
                Ingresos = Dinero(l.Ingresos),
                Gastos = Dinero(l.Gastos),
                Otros = l.Otros == 0 ? "" : Dinero(l.Otros),
                Resultado = Dinero(l.Resultado),
                Cuantas = l.Cuantas,
            };
        }
    }

    public sealed class FilaCuenta
    {
        public string Cuenta { get; set; } = "";
        public int Cuantas { get; set; }
        public string Importe { get; set; } = "";
    }

    public sealed class FilaAncha
    {
        /// <summary>
        /// An empty Clave marks a TOTAL row: drill-downs ignore it and the export highlights it.
        /// Celdas has to line up with the titles given to MontarColumnas.
        /// </summary>
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        public List<string> Celdas { get; set; } = new();
    }

    public sealed class FilaI6
    {
        public string Centro { get; set; } = "";
        public string Cuenta { get; set; } = "";
        public string Mes { get; set; } = "";
        public string Presupuesto { get; set; } = "";
        public string Real { get; set; } = "";
        public string Desviacion { get; set; } = "";
        public string ComoVa { get; set; } = "";
        public string PresupuestoOtra { get; set; } = "";
        public string DesviacionOtra { get; set; } = "";
        public string ComoVaOtra { get; set; } = "";
        /// <summary>
        /// CodCentro and ClaveDelMes are the raw keys used for drilling down, beside the display
        /// texts. ClaveDelMes is empty on total rows.
        /// </summary>
        public string CodCentro { get; set; } = "";
        public string ClaveDelMes { get; set; } = "";

        private static string ElComoVa(FilaDeDesviacion f)
        {
            // With a budget the rules' text is used. Without one, a non-zero real amount gets a
            // "no budget" note and a zero one stays blank.
            if (f.HayPresupuesto) return f.ComoSeDice;
            return f.Real != 0
                ? LanguageService.T("Analitica.Informes.SinPresupuesto", "sin presupuesto: no se desvía de nada")
                : "";
        }

        public static FilaI6 De(FilaDeDesviacion f, InformesAnaliticaWindow ventana, bool esTotal = false, FilaDeDesviacion? otra = null)
        {
            // Builds a display row. The other version's cells are filled only when its row exists
            // and has a budget, and its text follows the same rule as the main one.
            var centro = ventana.ComoSeLlamaElCentro((f.CodCentro ?? "").Trim());
            return new FilaI6
            {
                PresupuestoOtra = otra is not null && otra.HayPresupuesto ? Dinero(otra.Presupuesto) : "",
                DesviacionOtra = otra is not null && otra.HayPresupuesto ? Hueco(otra.Desviacion) : "",
                ComoVaOtra = otra is null ? "" : ElComoVa(otra),
                CodCentro = (f.CodCentro ?? "").Trim(),
                ClaveDelMes = esTotal ? "" : (f.Mes ?? "").Trim(),
                Centro = esTotal ? centro.ToUpperInvariant() : centro,
                Cuenta = (f.Cuenta ?? "").Trim(),
                Mes = !esTotal && (f.Mes ?? "").Length != 0
                    ? ReglasMatrizYEvolucion.ComoSeDiceElMes(f.Mes)
                    : LanguageService.T("Analitica.Informes.Col.Total", "TOTAL"),
                Presupuesto = f.HayPresupuesto ? Dinero(f.Presupuesto) : "",
                Real = Hueco(f.Real),
                Desviacion = f.HayPresupuesto ? Hueco(f.Desviacion) : "",
                ComoVa = ElComoVa(f),
            };
        }
    }

    public sealed class FilaI8
    {
        public string Centro { get; set; } = "";
        public string Unidad { get; set; } = "";
        public string Cantidad { get; set; } = "";
        public string Coste { get; set; } = "";
        public string CostePorUnidad { get; set; } = "";
        public string IngresoPorUnidad { get; set; } = "";
        public string Faltan { get; set; } = "";
        public string CodCentro { get; set; } = "";
        public bool EsTotal { get; set; }

        /// <summary>
        /// Total rows are labelled TOTAL plus the unit in capitals, while other rows carry the
        /// centre name. The quantity uses "#,##0.##", so 1234.5 shows as 1.234,5 in es-ES. The
        /// income-per-unit cell stays blank when there is no income.
        /// </summary>
        public static FilaI8 De(FilaDeCosteUnitario f, InformesAnaliticaWindow ventana) => new()
        {
            CodCentro = (f.CodCentro ?? "").Trim(),
            EsTotal = f.EsTotal,
            Centro = f.EsTotal
                ? LanguageService.T("Analitica.Informes.Col.Total", "TOTAL") + " " + f.Unidad.ToUpperInvariant()
                : ventana.ComoSeLlamaElCentro(f.CodCentro),
            Unidad = f.Unidad,
            Cantidad = f.Cantidad.ToString("#,##0.##", CultureInfo.CurrentCulture),
            Coste = Dinero(f.Coste),
            CostePorUnidad = ReglasCosteUnitario.ComoSeDiceElCostePorUnidad(f.CostePorUnidad, f.Unidad),
            IngresoPorUnidad = f.Ingresos == 0 ? "" : ReglasCosteUnitario.ComoSeDiceElCostePorUnidad(f.IngresoPorUnidad, f.Unidad),
            Faltan = string.Join(", ", f.MesesSinUnidades.Select(ReglasMatrizYEvolucion.ComoSeDiceElMes)),
        };
    }

    public sealed class FilaMayor
    {
        public string Fecha { get; set; } = "";
        public string Asiento { get; set; } = "";
        public string Apunte { get; set; } = "";
        public string Cuenta { get; set; } = "";
        public string Concepto { get; set; } = "";
        public string Importe { get; set; } = "";
        public string Origen { get; set; } = "";
        /// <summary>
        /// The entry's date, number and section, kept unformatted so that a double-click can open
        /// the entry.
        /// </summary>
        public DateTime FechaDelAsiento { get; set; }
        public int NumeroDelAsiento { get; set; }
        public int SeccionDelAsiento { get; set; }

        public static FilaMayor De(ImputacionConSuApunte i, (string Nombre, decimal Unidades) suya = default)
        {
            // La fecha analítica, y la del asiento entre paréntesis si no es la misma.
            var delAsiento = i.FechaAnalitica.Date != i.FechaAsiento.Date
                ? " (" + string.Format(LanguageService.T("Analitica.Fecha.Mayor.Asiento", "asiento {0}"), i.FechaAsiento.ToString("d", CultureInfo.CurrentCulture)) + ")"
                : "";
            return new FilaMayor
            {
                FechaDelAsiento = i.FechaAsiento,
                NumeroDelAsiento = i.Asiento,
                SeccionDelAsiento = i.Seccion,
                Fecha = i.FechaAnalitica.ToString("d", CultureInfo.CurrentCulture) + delAsiento,
                Asiento = i.Asiento.ToString(CultureInfo.CurrentCulture),
                Apunte = i.Apunte.ToString(CultureInfo.CurrentCulture),
                Cuenta = i.CodCuenta,
                Concepto = i.Descripcion,
                Importe = Dinero(ReglasInformesDeAnalitica.ComoSeLee(i.Importe)),
                Origen = ReglasInformesDeAnalitica.ComoSeDiceElOrigen(i.Origen, i.IdRegla, suya.Nombre, i.Unidades, suya.Unidades, i.Importe, i.CentroOrigenDelReparto, i.Porcentaje),
            };
        }
    }
}
