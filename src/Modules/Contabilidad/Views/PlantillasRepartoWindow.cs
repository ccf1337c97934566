/*
 * Edits the allocation templates of the chosen analytic axis and applies a saved template to the
 * marked journal lines of a period. Cargar reads centres, templates, versions and their lines from
 * AccessAnaliticaRepository into dictionaries and grid rows. Choosing a template fills the form,
 * the version grid and the line grid, and choosing a version swaps in that version's lines. Every
 * edit recomputes each centre's share and the validity message through ReglasPlantillasDeReparto
 * without saving anything. Saving or deleting a template or version goes to the repository, then
 * reloads everything with Cargar and reselects the same template by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Las plantillas de reparto: cuánto le toca a cada centro de un apunte que lleva el importe entero.
///
/// Se pintan las plantillas del eje elegido, con sus versiones por fechas, y se aplican a los
/// apuntes marcados de un periodo.
/// </summary>
public class PlantillasRepartoWindow : Window
{
    private readonly AccessAnaliticaRepository _repo = new();
    /// <summary>
    /// Axis picker. Its CodEje filters the templates, the centres and the journal lines, and
    /// changing it reloads the window.
    /// </summary>
    private readonly SelectorDeEje _eje = new();
    private readonly ObservableCollection<FilaPlantilla> _plantillas = new();
    private readonly ObservableCollection<FilaLinea> _lineas = new();
    private readonly ObservableCollection<FilaApunte> _apuntes = new();
    private List<CentroDeCoste> _centros = new();
    /// <summary>
    /// Every line of every version of a template, joined per template id. Cargar builds it by
    /// grouping _lineasPorVersion on the template part of its key.
    /// </summary>
    private Dictionary<int, List<LineaDePlantilla>> _lineasPorPlantilla = new();
    private readonly ObservableCollection<FilaVersion> _versiones = new();
    /// <summary>
    /// Lines keyed by (template id, version id). Version 0 holds the undated lines, so key (5, 0)
    /// gives template 5's lines that apply when no dated version covers a date.
    /// </summary>
    private Dictionary<(int, int), List<LineaDePlantilla>> _lineasPorVersion = new();
    /// <summary>
    /// Dated versions per template id. A template without versions has no entry here, so lookups go
    /// through TryGetValue.
    /// </summary>
    private Dictionary<int, List<VersionDePlantilla>> _versionesPorPlantilla = new();

    // La plantilla y la versión que se están editando.
    private int _idActual;
    /// <summary>
    /// Elegida, PonerUnaNueva, BorrarLaVersion and the «Las de siempre» button set this back to 0.
    /// Only VersionElegida and GuardarLaVersion put a real version id in it.
    /// </summary>
    private int _idVersion;   // 0 = «de siempre»
    /// <summary>
    /// The null! controls are created by Montar and its helpers inside the constructor, before
    /// Cargar or any handler can touch them.
    /// </summary>
    private DataGrid _rejillaPlantillas = null!;
    private DataGrid _rejillaLineas = null!;
    private DataGrid _rejillaApuntes = null!;
    private TextBox _codigo = null!;
    private TextBox _nombre = null!;
    private ComboBox _como = null!;
    private CheckBox _activo = null!;
    private TextBlock _laSuma = null!;
    private TextBlock _loQueHaria = null!;
    private TextBlock _status = null!;
    private DatePicker _desde = null!, _hasta = null!;
    private DataGrid _rejillaVersiones = null!;
    private DatePicker _verDesde = null!, _verHasta = null!;
    private TextBox _verNombre = null!;
    private TextBlock _loDeLasVersiones = null!;
    /// <summary>
    /// _montandoVersiones is true while PintarLasVersiones rebuilds _versiones, so the grid's
    /// SelectionChanged does not run VersionElegida halfway through the rebuild. _esNueva tells
    /// GuardarPlantilla whether the form holds a template not yet stored; PonerUnaNueva sets it and
    /// Elegida clears it.
    /// </summary>
    private bool _montandoVersiones, _esNueva;

    public PlantillasRepartoWindow()
    {
        Title = LanguageService.T("Analitica.Plantillas.Titulo", "Analítica: plantillas de reparto");
        Width = 1180; Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Content = VentanasMaximizadas.MaximizadaConDesplazamiento(this, Montar(), 1500, 900);

        // Loading waits for Opened. Montar has already built every control in the constructor, and
        // Cargar writes into them.
        Opened += (_, _) => Cargar();
    }

    /// <summary>
    /// Top and bottom docks are added before the body grid because, with LastChildFill, only the
    /// last child added takes the remaining space.
    /// </summary>
    private Control Montar()
    {
        var raiz = new DockPanel { LastChildFill = true };

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Plantillas.Ayuda",
                "Una plantilla dice cómo se parte un apunte entre varios centros: el alquiler de la nave, " +
                "60 % a la tienda y 40 % al taller. Se puede escribir en porcentajes, o en unidades " +
                "(metros, horas, gimnastas) y entonces los porcentajes salen solos. Los porcentajes tienen " +
                "que sumar 100 exactamente: una plantilla que sume 90 repartiría el apunte entero de todas " +
                "formas, y cada línea diría un porcentaje que no es el que lleva."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(14, 10, 14, 8),
            Opacity = 0.85,
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        raiz.Children.Add(ayuda);

        _eje.Margin = new Thickness(14, 0, 14, 8);
        _eje.HorizontalAlignment = HorizontalAlignment.Left;
        // Journal lines found for the previous axis are dropped before reloading, since their
        // templates and centres no longer match.
        _eje.CambioElEje += (_, _) => { _apuntes.Clear(); Cargar(); };
        DockPanel.SetDock(_eje, Dock.Top);
        raiz.Children.Add(_eje);

        _status = new TextBlock { Margin = new Thickness(14, 6, 14, 10), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        var cuerpo = new Grid { Margin = new Thickness(10, 0, 10, 0), ColumnDefinitions = new ColumnDefinitions("1.1*,1.4*"), RowDefinitions = new RowDefinitions("*") };
        cuerpo.Children.Add(LaIzquierda());
        var derecha = LaDerecha();
        Grid.SetColumn(derecha, 1);
        cuerpo.Children.Add(derecha);

        raiz.Children.Add(cuerpo);
        return raiz;
    }

    private Control LaIzquierda()
    {
        var General = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };

        var arriba = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 8, 2, 2) };
        var nueva = new Button { Content = LanguageService.T("Analitica.Plantillas.Nueva", "Nueva") };
        var borrar = new Button { Content = LanguageService.T("Analitica.Plantillas.Borrar", "Borrar") };
        nueva.Click += (_, _) => PonerUnaNueva();
        borrar.Click += async (_, _) =>
        {
            // Confirmation is asked only when a row is selected. With no selection Borrar runs
            // directly, and it reports that no template is chosen when _idActual is 0.
            if (_rejillaPlantillas.SelectedItem != null
                && !await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarPlantilla",
                    "Se borra la plantilla elegida."))
                return;
            Borrar();
        };
        arriba.Children.Add(nueva); arriba.Children.Add(borrar);
        DockPanel.SetDock(arriba, Dock.Bottom);
        General.Children.Add(arriba);

        _rejillaPlantillas = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _plantillas,
        };
        _rejillaPlantillas.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Codigo", "Código"), Binding = new Binding("Codigo"), Width = new DataGridLength(110) });
        _rejillaPlantillas.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Nombre", "Nombre"),  Binding = new Binding("Nombre"), Width = new DataGridLength(230) });
        _rejillaPlantillas.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Como", "Cómo reparte"),      Binding = new Binding("Como"), Width = new DataGridLength(130) });
        _rejillaPlantillas.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Centros", "Centros"),            Binding = new Binding("Centros"), Width = new DataGridLength(80) });
        _rejillaPlantillas.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Suma", "Suman"), Binding = new Binding("Suma"), Width = new DataGridLength(100) });
        _rejillaPlantillas.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Activo", "¿Se usa?"), Binding = new Binding("Activa"), Width = new DataGridLength(90) });
        // Every selection change goes through Elegida, including those caused by Cargar and by
        // setting SelectedItem in code. Elegida ignores a null selection.
        _rejillaPlantillas.SelectionChanged += (_, _) => Elegida();
        General.Children.Add(_rejillaPlantillas);

        return General;
    }

    /// <summary>
    /// Version strip: date pickers and a name for the version header, the version grid, and a line
    /// that reports gaps between versions and which version applies today.
    /// </summary>
    private Control ElPanelDeLasVersiones()
    {
        var P = new DockPanel { LastChildFill = true, Margin = new Thickness(2, 2, 2, 6) };

        var explicacion = new TextBlock
        {
            Text = LanguageService.T("Analitica.Plantillas.Versiones.Titulo",
                "Versiones con vigencia (opcional): si una cubre la fecha del apunte, manda ella; " +
                "si no, mandan las líneas de siempre."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = .85,
            Margin = new Thickness(0, 0, 0, 4),
        };
        DockPanel.SetDock(explicacion, Dock.Top);
        P.Children.Add(explicacion);

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 4) };
        _verDesde = new DatePicker(); _verHasta = new DatePicker();
        _verNombre = new TextBox { Width = 150 };
        var guardar = new Button { Content = LanguageService.T("Analitica.Plantillas.VersionGuardar", "Guardar la versión") };
        var borrar = new Button { Content = LanguageService.T("Analitica.Plantillas.VersionBorrar", "Borrar la versión") };
        var asDeSiempre = new Button { Content = LanguageService.T("Analitica.Plantillas.VersionDeSiempre", "Las de siempre") };
        guardar.Click += (_, _) => GuardarLaVersion();
        borrar.Click += async (_, _) =>
        {
            // Same rule as the template delete: confirm only when a row is selected; otherwise
            // BorrarLaVersion returns at once.
            if (_rejillaVersiones.SelectedItem != null
                && !await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarVersion",
                    "Se borra la versión elegida, con sus líneas."))
                return;
            BorrarLaVersion();
        };
        asDeSiempre.Click += (_, _) =>
        {
            // Going back to version 0 shows the undated lines again. Clearing the grid selection
            // passes through VersionElegida, which returns on null.
            _idVersion = 0;
            _rejillaVersiones.SelectedItem = null;
            PintarLasLineasDeLaVersion();
        };

        fila.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Plantillas.VersionDesde", "Desde :"), VerticalAlignment = VerticalAlignment.Center });
        fila.Children.Add(_verDesde);
        fila.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Plantillas.VersionHasta", "Hasta :"), VerticalAlignment = VerticalAlignment.Center });
        fila.Children.Add(_verHasta);
        fila.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Plantillas.VersionNombre", "Nombre :"), VerticalAlignment = VerticalAlignment.Center });
        fila.Children.Add(_verNombre);
        fila.Children.Add(guardar); fila.Children.Add(borrar); fila.Children.Add(asDeSiempre);
        DockPanel.SetDock(fila, Dock.Top);
        P.Children.Add(fila);

        _rejillaVersiones = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _versiones,
            MaxHeight = 120,
        };
        _rejillaVersiones.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Vigencia", "Vigencia"), Binding = new Binding("Vigencia"), Width = new DataGridLength(230) });
        _rejillaVersiones.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.VersionNombre", "Nombre"), Binding = new Binding("Nombre"), Width = new DataGridLength(160) });
        _rejillaVersiones.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Centros", "Centros"), Binding = new Binding("Centros"), Width = new DataGridLength(80) });
        _rejillaVersiones.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.Suma", "Suman"), Binding = new Binding("Suma"), Width = new DataGridLength(110) });
        _rejillaVersiones.SelectionChanged += (_, _) => VersionElegida();
        DockPanel.SetDock(_rejillaVersiones, Dock.Top);
        P.Children.Add(_rejillaVersiones);

        _loDeLasVersiones = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        DockPanel.SetDock(_loDeLasVersiones, Dock.Top);
        P.Children.Add(_loDeLasVersiones);

        DockPanel.SetDock(P, Dock.Top);
        return P;
    }

    private Control LaDerecha()
    {
        var R = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };

        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,1.2*,Auto,1.4*"),
            RowDefinitions    = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(2, 2, 2, 8),
        };
        _codigo = new TextBox { Margin = new Thickness(4, 2, 12, 2) };
        _nombre = new TextBox { Margin = new Thickness(4, 2, 4, 2) };
        _como   = new ComboBox { Margin = new Thickness(4, 2, 12, 2) };
        // Item order matters: ComoElegido and Elegida map index 0 to PorPorcentaje and index 1 to
        // PorUnidades.
        _como.ItemsSource = new[]
        {
            ReglasPlantillasDeReparto.ComoSeDiceComoSeReparte(ComoSeReparte.PorPorcentaje),
            ReglasPlantillasDeReparto.ComoSeDiceComoSeReparte(ComoSeReparte.PorUnidades),
        };
        _como.SelectedIndex = 0;
        // Switching the mode changes how the lines are read, so the shares are recomputed at once.
        _como.SelectionChanged += (_, _) => RecalcularLaSuma();
        _activo = new CheckBox { Content = LanguageService.T("Analitica.Plantillas.Activa", "Se puede usar"), IsChecked = true, Margin = new Thickness(4, 2, 4, 2) };

        Pon(cabecera, 0, 0, LanguageService.T("Analitica.Plantillas.Codigo", "Código :"),   _codigo);
        Pon(cabecera, 0, 2, LanguageService.T("Analitica.Plantillas.Nombre", "Nombre :"),    _nombre);
        Pon(cabecera, 1, 0, LanguageService.T("Analitica.Plantillas.Como", "Reparte :"),     _como);
        Grid.SetRow(_activo, 1); Grid.SetColumn(_activo, 3);
        cabecera.Children.Add(_activo);
        DockPanel.SetDock(cabecera, Dock.Top);
        R.Children.Add(cabecera);

        R.Children.Add(ElPanelDeLasVersiones());

        var botonesLinea = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 6, 2, 6) };
        var anadir  = new Button { Content = LanguageService.T("Analitica.Plantillas.AnadirLinea", "Añadir centro") };
        var quitar  = new Button { Content = LanguageService.T("Analitica.Plantillas.QuitarLinea", "Quitar el elegido") };
        var recalcular = new Button { Content = LanguageService.T("Analitica.Plantillas.Recalcular", "Recalcular") };
        var guardar = new Button { Content = LanguageService.T("Analitica.Plantillas.Guardar", "Guardar la plantilla") };
        // The added row is empty. Recalculating right away shows what the rules say about it.
        anadir.Click   += (_, _) => { _lineas.Add(new FilaLinea()); RecalcularLaSuma(); };
        quitar.Click   += (_, _) => QuitarLinea();
        recalcular.Click += (_, _) => RecalcularLaSuma();
        guardar.Click  += (_, _) => Guardar();
        botonesLinea.Children.Add(anadir); botonesLinea.Children.Add(quitar); botonesLinea.Children.Add(recalcular); botonesLinea.Children.Add(guardar);
        DockPanel.SetDock(botonesLinea, Dock.Top);
        R.Children.Add(botonesLinea);

        _rejillaLineas = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _lineas,
            Height = 190,
            Margin = new Thickness(0, 0, 0, 4),
        };
        // Each Centro cell gets its own AutoCompleteBox from CajaDeCentro, and that box edits the
        // row's Centro.
        _rejillaLineas.Columns.Add(new DataGridTemplateColumn
        {
            Header = LanguageService.T("Analitica.Plantillas.Col.Centro", "Centro"),
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FilaLinea>((_, _) => CajaDeCentro()),
            Width = new DataGridLength(230),
        });
        _rejillaLineas.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Analitica.Plantillas.Col.Porcentaje", "% (si reparte por porcentaje)"),
            Binding = new Binding("Porcentaje") { Mode = BindingMode.TwoWay },
            Width = new DataGridLength(230),
        });
        _rejillaLineas.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Analitica.Plantillas.Col.Unidades", "Unidades (si reparte por unidades)"),
            Binding = new Binding("Unidades") { Mode = BindingMode.TwoWay },
            Width = new DataGridLength(250),
        });
        // RecalcularLaSuma fills this column from the cleaned lines, so it is read-only and any
        // value here is replaced on the next recount.
        _rejillaLineas.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Analitica.Plantillas.Col.Sale", "Le toca"),
            Binding = new Binding("LeToca"),
            IsReadOnly = true,
            Width = new DataGridLength(120),
        });
        // Posting delays the recount until the edited value has reached the FilaLinea row. Running
        // it inline could read the old text.
        _rejillaLineas.CellEditEnded += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(RecalcularLaSuma);
        DockPanel.SetDock(_rejillaLineas, Dock.Top);
        R.Children.Add(_rejillaLineas);

        _laSuma = new TextBlock { Margin = new Thickness(2, 2, 2, 10), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(_laSuma, Dock.Top);
        R.Children.Add(_laSuma);

        R.Children.Add(ElAplicar());
        return R;
    }

    /// <summary>
    /// Apply panel: period pickers and search, the journal-line grid with tick boxes, the summary
    /// of what would be done, and the buttons that mark all, unmark all or apply.
    /// </summary>
    private Control ElAplicar()
    {
        var P = new DockPanel { LastChildFill = true };

        var titulo = new TextBlock
        {
            Text = LanguageService.T("Analitica.Plantillas.Repartir", "Repartir apuntes con esta plantilla"),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(2, 4, 2, 4),
        };
        DockPanel.SetDock(titulo, Dock.Top);
        P.Children.Add(titulo);

        var hoy = DateTime.Today;
        // The period starts as 1 January of the current year through today, the same fallback the
        // Desde and Hasta properties use when a picker is cleared.
        _desde = new DatePicker { SelectedDate = new DateTimeOffset(new DateTime(hoy.Year, 1, 1)) };
        _hasta = new DatePicker { SelectedDate = new DateTimeOffset(hoy) };
        var buscar = new Button { Content = LanguageService.T("Analitica.Plantillas.Buscar", "Buscar apuntes") };
        buscar.Click += (_, _) => BuscarApuntes();

        var fechas = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 2, 2, 6), VerticalAlignment = VerticalAlignment.Center };
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Desde", "Desde :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_desde);
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Hasta", "Hasta :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_hasta);
        fechas.Children.Add(buscar);
        DockPanel.SetDock(fechas, Dock.Top);
        P.Children.Add(fechas);

        var botonesApunte = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 6, 2, 2) };
        var todos  = new Button { Content = LanguageService.T("Analitica.Plantillas.Todos", "Marcar todos") };
        var ninguno = new Button { Content = LanguageService.T("Analitica.Plantillas.Ninguno", "Desmarcar todos") };
        var hacerlo = new Button { Content = LanguageService.T("Analitica.Plantillas.Hacerlo", "Repartir los marcados") };
        todos.Click  += (_, _) => Marcar(true);
        ninguno.Click += (_, _) => Marcar(false);
        hacerlo.Click += async (_, _) =>
        {
            // Recounting first keeps _loQueHaria current, because that text becomes the
            // confirmation prompt. With nothing marked no prompt is shown, and Repartir reports
            // the empty selection.
            ContarLoQueHaria();
            if (_apuntes.Any(f => f.Marcado)
                && !await ConfirmarAnalitica.SeguroConTexto(this, _loQueHaria.Text ?? ""))
                return;
            Repartir();
        };
        botonesApunte.Children.Add(todos); botonesApunte.Children.Add(ninguno); botonesApunte.Children.Add(hacerlo);
        DockPanel.SetDock(botonesApunte, Dock.Bottom);
        P.Children.Add(botonesApunte);

        _loQueHaria = new TextBlock { Margin = new Thickness(2, 4, 2, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(_loQueHaria, Dock.Bottom);
        P.Children.Add(_loQueHaria);

        _rejillaApuntes = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _apuntes,
        };
        // El commit de la casilla ocurre en el pointer-release sobre la celda; en burbuja (también los ya
        // atendidos) + Post recuenta después de que el binding ya haya actualizado la fila.
        _rejillaApuntes.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(ContarLoQueHaria, Avalonia.Threading.DispatcherPriority.Background),
            Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        // The tick column is two-way bound and is the only editable column. Marcado is what
        // ContarLoQueHaria and Repartir read.
        _rejillaApuntes.Columns.Add(new DataGridCheckBoxColumn
        { Header = LanguageService.T("Analitica.Plantillas.Col.Marcar", "Repartir"), Binding = new Binding("Marcado") { Mode = BindingMode.TwoWay }, Width = new DataGridLength(80) });
        _rejillaApuntes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Fecha", "Fecha"),  Binding = new Binding("Fecha"),   IsReadOnly = true, Width = new DataGridLength(100) });
        _rejillaApuntes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Asiento", "Asiento"), Binding = new Binding("Asiento"), IsReadOnly = true, Width = new DataGridLength(80) });
        _rejillaApuntes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuenta", "Cuenta"), Binding = new Binding("Cuenta"), IsReadOnly = true, Width = new DataGridLength(130) });
        _rejillaApuntes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Descripcion", "Concepto"),     Binding = new Binding("Concepto"), IsReadOnly = true, Width = new DataGridLength(240) });
        _rejillaApuntes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Importe", "Importe"),      Binding = new Binding("Importe"), IsReadOnly = true, Width = new DataGridLength(110) });
        _rejillaApuntes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Plantillas.Col.YaTiene", "Ya imputado (se sustituye)"), Binding = new Binding("YaTiene"), IsReadOnly = true, Width = new DataGridLength(200) });
        P.Children.Add(_rejillaApuntes);

        return P;
    }

    /// <summary>
    /// Places a label in the given column and its control in the next one. Pon(cabecera, 0, 2, ...)
    /// puts the label in column 2 and the text box in column 3, matching the Auto,*,Auto,* column
    /// layout.
    /// </summary>
    private static void Pon(Grid rejilla, int fila, int columna, string etiqueta, Control caja)
    {
        var t = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) };
        Grid.SetRow(t, fila); Grid.SetColumn(t, columna);
        rejilla.Children.Add(t);
        Grid.SetRow(caja, fila); Grid.SetColumn(caja, columna + 1);
        rejilla.Children.Add(caja);
    }

    /// <summary>
    /// Any index other than 1, including -1 with nothing selected, counts as percentage.
    /// </summary>
    private ComoSeReparte ComoElegido() => _como.SelectedIndex == 1 ? ComoSeReparte.PorUnidades : ComoSeReparte.PorPorcentaje;

    /// <summary>
    /// Rebuilds every cache and the template list for the current axis from the repository. Any
    /// exception is shown in red in the status line, and whatever was already replaced stays
    /// replaced.
    /// </summary>
    private void Cargar()
    {
        try
        {
            _eje.Cargar(_repo);
            // Only centres of the chosen axis are offered in the centre boxes and used for
            // validation.
            _centros = _eje.SoloLosDelEje(_repo.ObtenerCentros());
            _lineasPorVersion = _repo.LineasDeTodasLasVersiones();
            _versionesPorPlantilla = _repo.VersionesDeLasPlantillas();
            // Joins all versions per template. A template with lines under versions 0 and 3 gets
            // both lists concatenated under its id.
            _lineasPorPlantilla = _lineasPorVersion
                .GroupBy(x => x.Key.Item1)
                .ToDictionary(g => g.Key,
                    g => g.SelectMany(x => x.Value).ToList());

            _plantillas.Clear();
            // Solo las del eje elegido: una plantilla de COM no sirve para sumar un apunte de ALQ.
            foreach (var p in _repo.ObtenerPlantillas()
                                   .Where(p => ReglasEjesAnaliticos.EsDelEje(p.CodEje, _eje.CodEje)))
            {
                // One cleaned list per version key of this template, in dictionary order. The
                // first list, hay, gives the centre count.
                var versiones = _lineasPorVersion.Where(x => x.Key.Item1 == p.IdPlantilla).Select(x => ReglasPlantillasDeReparto.ComoSeGuardanLasLineas(p, x.Value)).ToList();
                var hay = versiones.Count > 0 ? versiones[0] : new List<LineaDePlantilla>();
                // Suma shows the total when the template has at most one line list. With two or
                // more it shows how many there are: lines under versions 0 and 3 give "2
                // versiones". It adds ⚠ when any list fails SePuedeAplicar with an amount of 1.
                _plantillas.Add(new FilaPlantilla
                {
                    Id = p.IdPlantilla,
                    Codigo = p.CodPlantilla,
                    Nombre = p.Nombre,
                    Como = p.Como == ComoSeReparte.PorUnidades ? LanguageService.T("Analitica.Plantillas.PorUnidades", "por unidades") : LanguageService.T("Analitica.Plantillas.PorPorcentaje", "por porcentaje"),
                    Centros = hay.Count,
                    Suma = versiones.Count <= 1
                        ? ReglasPlantillasDeReparto.ComoSeDiceElTanto(ReglasPlantillasDeReparto.LoQueSuman(hay))
                        : versiones.Count.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Plantillas.Versiones", "versiones")
                          + (versiones.All(v => ReglasPlantillasDeReparto.SePuedeAplicar(p, v, 1m)) ? "" : " ⚠"),
                    Activa = p.Activo ? LanguageService.T("Analitica.Plantillas.Si", "sí") : LanguageService.T("Analitica.Plantillas.No", "de baja"),
                });
            }

            Estado(LanguageService.T("Analitica.Plantillas.Cargadas", "Plantillas") + $": {_plantillas.Count}");
            // Setting SelectedIndex fires Elegida for the first template. When there are none, the
            // form is reset so there is always somewhere to type.
            if (_plantillas.Count > 0)
                _rejillaPlantillas.SelectedIndex = 0;
            else
                PonerUnaNueva();   // que haya siempre un sitio donde escribir
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Copies the selected row into the form and always starts on the undated lines, version 0.
    /// </summary>
    private void Elegida()
    {
        if (_rejillaPlantillas.SelectedItem is not FilaPlantilla f) return;
        _idActual = f.Id;
        _esNueva = false;
        _codigo.Text = f.Codigo;
        _nombre.Text = f.Nombre;
        // The row keeps only display text, so the active flag is recovered by comparing Activa
        // with the translated "de baja" label.
        _activo.IsChecked = f.Activa != LanguageService.T("Analitica.Plantillas.No", "de baja");
        // The row does not keep the mode either, so it is read again from the repository. If the
        // template is not found, p is null and the combo falls back to percentage.
        var p = _repo.ObtenerPlantillas().FirstOrDefault(x => x.IdPlantilla == f.Id);
        _como.SelectedIndex = p?.Como == ComoSeReparte.PorUnidades ? 1 : 0;
        // Resetting to 0 here means every reselection, including the ones after a save or a
        // delete, shows the undated lines.
        _idVersion = 0;
        PintarLasVersiones();
        PintarLasLineasDeLaVersion();
    }

    /// <summary>
    /// Las versiones de la plantilla elegida, con la que se usaría hoy ya contada en el aviso.
    /// </summary>
    private void PintarLasVersiones()
    {
        // The flag is set before _versiones is cleared and reset in finally, so an exception
        // cannot leave VersionElegida blocked.
        _montandoVersiones = true;
        try
        {
            // mias stays null for a template with no dated versions, and ComoSeOrdenan receives it
            // as it is.
            _versionesPorPlantilla.TryGetValue(_idActual, out var mias);
            var ordenadas = ReglasVersionesDePlantilla.ComoSeOrdenan(mias);

            _versiones.Clear();
            foreach (var v in ordenadas)
            {
                // A version with no stored lines shows 0 centres and the sum of an empty list.
                _lineasPorVersion.TryGetValue((_idActual, v.IdVersion), out var lineas);
                _versiones.Add(new FilaVersion
                {
                    Id = v.IdVersion,
                    Nombre = ReglasVersionesDePlantilla.ComoSeLlama(v),
                    Vigencia = ReglasVersionesDePlantilla.ComoSeDiceLaVigencia(v),
                    Centros = lineas?.Count ?? 0,
                    Suma = ReglasPlantillasDeReparto.ComoSeDiceElTanto(
                        ReglasPlantillasDeReparto.LoQueSuman(lineas ?? new List<LineaDePlantilla>())),
                });
            }

            // The line about today is built only when there is at least one version. Gap warnings
            // go in front and turn the text red; otherwise it is blue.
            var huecos = ReglasVersionesDePlantilla.ElAvisoDeLosHuecos(ordenadas);
            var hoy = ordenadas.Count == 0 ? "" : ReglasVersionesDePlantilla.LaQueSeUsariaEn(ordenadas, DateTime.Today);
            _loDeLasVersiones.Text = huecos.Length > 0 ? huecos + "  " + hoy : hoy;
            _loDeLasVersiones.Foreground = huecos.Length > 0 ? Brushes.DarkRed : Brushes.DarkBlue;
        }
        finally { _montandoVersiones = false; }
    }

    /// <summary>
    /// Replaces the grid rows with the lines stored under (_idActual, _idVersion). For an unsaved
    /// template, or a key with no lines, the grid stays empty. Zero values show as blank through
    /// Numero.
    /// </summary>
    private void PintarLasLineasDeLaVersion()
    {
        _lineas.Clear();
        if (_lineasPorVersion.TryGetValue((_idActual, _idVersion), out var lineas))
            foreach (var l in lineas)
                _lineas.Add(new FilaLinea
                {
                    Centro = l.CodCentro,
                    Porcentaje = Numero(l.Porcentaje),
                    Unidades = Numero(l.Unidades),
                });
        // Fills LeToca and the validity message for the rows just loaded.
        RecalcularLaSuma();
    }

    /// <summary>
    /// Makes the chosen version the one being edited, so the form shows its lines and saving writes
    /// to it.
    /// </summary>
    private void VersionElegida()
    {
        // Ignores the selection changes raised while PintarLasVersiones clears and refills the
        // grid.
        if (_montandoVersiones) return;
        if (_rejillaVersiones.SelectedItem is not FilaVersion fv) return;
        _idVersion = fv.Id;
        // Id 0 is the undated set, which has no name of its own.
        _verNombre.Text = fv.Id == 0 ? "" : fv.Nombre;
        // A dated version loads its validity range into the pickers, so saving it keeps its dates.
        if (fv.Id != 0)
        {
            // For version 0 this block is skipped, so the pickers keep whatever dates they had.
            _versionesPorPlantilla.TryGetValue(_idActual, out var mias);
            var v = mias?.FirstOrDefault(x => x.IdVersion == fv.Id);
            _verDesde.SelectedDate = v?.Desde is DateTime d ? new DateTimeOffset(d) : (DateTimeOffset?)null;
            _verHasta.SelectedDate = v?.Hasta is DateTime h ? new DateTimeOffset(h) : (DateTimeOffset?)null;
        }
        PintarLasLineasDeLaVersion();
        Estado(LanguageService.T("Analitica.Plantillas.VersionElegida", "Editando la versión") + ": " + fv.Vigencia);
    }

    /// <summary>
    /// Stores the version header, dates and name, for the current template, then shows the saved
    /// version as the one being edited.
    /// </summary>
    private void GuardarLaVersion()
    {
        try
        {
            // The template has to be stored first, because the version needs its id.
            if (_idActual <= 0)
            { Estado(LanguageService.T("Analitica.Plantillas.VersionSinPlantilla",
                "Primero pulsa «Guardar la plantilla». Las versiones con fechas son opcionales: " +
                "sin ninguna, la plantilla vale siempre."), true); return; }

            // While the undated lines are shown, saving creates a new version. With a dated
            // version selected, it updates that one.
            bool esNueva = _idVersion == 0;
            // Only the date part of each picker is kept, and an empty picker gives a null bound.
            var v = new VersionDePlantilla
            {
                IdVersion = esNueva ? 0 : _idVersion,
                IdPlantilla = _idActual,
                Desde = _verDesde.SelectedDate?.Date,
                Hasta = _verHasta.SelectedDate?.Date,
                Nombre = (_verNombre.Text ?? "").Trim(),
            };
            // The repository returns the id of the stored version, which is used below to keep
            // that version selected for editing.
            int guardada = _repo.GuardarVersion(v, esNueva);

            // Recontar el aviso de la plantilla y volver a pintar: una versión nueva puede cambiar la suma.
            Cargar();
            // Reselecting the template runs Elegida, which sets _idVersion to 0. That is why the
            // saved id is assigned only after this step.
            var fp = _plantillas.FirstOrDefault(x => x.Id == _idActual);
            if (fp != null) _rejillaPlantillas.SelectedItem = fp;
            _idVersion = guardada;
            PintarLasVersiones();
            PintarLasLineasDeLaVersion();
            Estado(LanguageService.T("Analitica.Plantillas.VersionGuardada", "Versión guardada."));
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Deletes the selected dated version, then reloads and returns to the same template on its
    /// undated lines.
    /// </summary>
    private void BorrarLaVersion()
    {
        try
        {
            if (_rejillaVersiones.SelectedItem is not FilaVersion fv) return;
            if (fv.Id == 0)
            {
                // La de siempre no se borra: son las líneas de toda la vida y ahí siguen.
                Estado(ReglasVersionesDePlantilla.LoQuePasaSiSeBorra(
                    new VersionDePlantilla { IdVersion = 0 }, null), true);
                return;
            }
            _repo.BorrarVersion(fv.Id);
            // The deleted id has no lines left to show, so editing falls back to the undated set
            // before reloading.
            _idVersion = 0;
            Cargar();
            // Reselecting runs Elegida, which repaints the version grid and the lines.
            var fp = _plantillas.FirstOrDefault(x => x.Id == _idActual);
            if (fp != null) _rejillaPlantillas.SelectedItem = fp;
            Estado(LanguageService.T("Analitica.Plantillas.VersionBorrada", "Versión borrada."));
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Clears the form for a template not stored yet: both ids become 0 and _esNueva becomes true.
    /// The journal lines and the summary are cleared too, since they went with the previous
    /// template.
    /// </summary>
    private void PonerUnaNueva()
    {
        _idActual = 0; _idVersion = 0;
        _versiones.Clear();
        _esNueva = true;
        _codigo.Text = "";
        _nombre.Text = "";
        _como.SelectedIndex = 0;
        _activo.IsChecked = true;
        _lineas.Clear();
        _apuntes.Clear();
        _loQueHaria.Text = "";
        // Setting the selection to null fires Elegida, which returns early because nothing is
        // selected.
        _rejillaPlantillas.SelectedItem = null;
        _verNombre.Text = "";
        _loDeLasVersiones.Text = "";
        RecalcularLaSuma();
    }

    /// <summary>
    /// La caja del centro de cada línea: busca entre los centros del eje, abre la lista al entrar
    /// con el teclado y recalcula la suma cuando se va el foco o se cierra la lista.
    /// </summary>
    private AutoCompleteBox CajaDeCentro()
    {
        var caja = new AutoCompleteBox
        {
            FilterMode = Avalonia.Controls.AutoCompleteFilterMode.Custom,
            ItemFilter = (escrito, item) => ReglasMaestroDeCentros.CoincideConLoEscrito(item as CentroDeCoste, escrito),
            ValueMemberBinding = new Binding("CodCentro"),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<CentroDeCoste>(
                (c, _) => new TextBlock { Text = ReglasMaestroDeCentros.ComoSeLlama(c) }, true),
            MinimumPrefixLength = 0,
            MaxDropDownHeight = 260,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsSource = ReglasMaestroDeCentros.LosQueSePuedenElegir(_centros),
        };
        // The cell's data context is its FilaLinea, so typing or picking a centre writes straight
        // into that row's Centro.
        caja.Bind(Avalonia.Controls.AutoCompleteBox.TextProperty, new Binding("Centro") { Mode = BindingMode.TwoWay });
        caja.GotFocus += (_, e) =>
        {
            // The list opens by itself only when the cell is reached with Tab or the arrow keys. A
            // mouse click leaves it closed.
            if (e.NavigationMethod != Avalonia.Input.NavigationMethod.Tab
                && e.NavigationMethod != Avalonia.Input.NavigationMethod.Directional)
                return;
            // Posted so it runs after focus has settled. If focus has already moved on, or the
            // list is already open, nothing happens.
            Dispatcher.UIThread.Post(() =>
            {
                if (caja.IsKeyboardFocusWithin && !caja.IsDropDownOpen)
                    caja.IsDropDownOpen = true;
            });
        };
        // Focus moving into the drop-down list does not count as leaving. The recount waits until
        // the list is closed and focus is outside the box.
        caja.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (!caja.IsDropDownOpen && !caja.IsKeyboardFocusWithin)
                RecalcularLaSuma();
        });
        // Closing the list while still typing in the box does not recount; the later LostFocus
        // does.
        caja.DropDownClosed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (!caja.IsKeyboardFocusWithin)
                RecalcularLaSuma();
        });
        return caja;
    }

    /// <summary>
    /// With no row selected nothing is removed, but the shares are still recomputed.
    /// </summary>
    private void QuitarLinea()
    {
        if (_rejillaLineas.SelectedItem is FilaLinea l) _lineas.Remove(l);
        RecalcularLaSuma();
    }

    /// <summary>
    /// Lo que saldría a cada centro y si la plantilla cuadra al 100 %, sin guardar nada.
    /// El aviso está aquí y no solo al guardar: así se ve mientras se escribe.
    /// </summary>
    private void RecalcularLaSuma()
    {
        // Works only from what is in the form: nothing is saved and nothing is read from the
        // repository.
        var p = LaDeLaFicha();
        var lineas = LasDeLaFicha();
        var limpias = ReglasPlantillasDeReparto.ComoSeGuardanLasLineas(p, lineas);

        for (int i = 0; i < _lineas.Count; i++)
        {
            string cod = (_lineas[i].Centro ?? "").Trim();
            // Rows are matched to cleaned lines by centre code, trimmed and case-insensitive. With
            // duplicate codes, every such row shows the first match. A row whose code has no
            // cleaned line shows blank.
            var hay = limpias.FirstOrDefault(l => string.Equals((l.CodCentro ?? "").Trim(), cod,
                StringComparison.OrdinalIgnoreCase));
            _lineas[i].LeToca = hay == null ? "" : ReglasPlantillasDeReparto.ComoSeDiceElTanto(hay.Porcentaje);
        }
        // El DataGrid no siempre refresca una celda no enlazada a dos vías al cambiar un número.
        _rejillaLineas.ItemsSource = null;
        _rejillaLineas.ItemsSource = _lineas;

        // Validation runs on the raw lines against the axis centres, while the total shown comes
        // from the cleaned lines. An empty string from PorQueNoSePuedeGuardar means the template
        // can be saved.
        var queFalla = ReglasPlantillasDeReparto.PorQueNoSePuedeGuardar(p, lineas, _centros);
        var suma = ReglasPlantillasDeReparto.LoQueSuman(limpias);
        _laSuma.Text = queFalla.Length == 0
            ? LanguageService.T("Analitica.Plantillas.SumanBien", "Suman") + " " + ReglasPlantillasDeReparto.ComoSeDiceElTanto(suma) + ". " + LanguageService.T("Analitica.Plantillas.SePuede", "Se puede guardar.")
            : queFalla;
        _laSuma.Foreground = queFalla.Length == 0 ? Brushes.DarkBlue : Brushes.DarkRed;
    }

    /// <summary>
    /// The form as a template: texts trimmed, the axis taken from the picker, and Activo true only
    /// when the box is ticked, so a null state counts as inactive.
    /// </summary>
    private PlantillaDeReparto LaDeLaFicha()
        => new()
        {
            IdPlantilla = _idActual,
            CodPlantilla = (_codigo.Text ?? "").Trim(),
            Nombre = (_nombre.Text ?? "").Trim(),
            CodEje = _eje.CodEje,
            Como = ComoElegido(),
            Activo = _activo.IsChecked == true,
        };

    /// <summary>
    /// Orden follows grid order from 0, so rows for A, B and C get 0, 1 and 2. Empty rows are
    /// included, and the typed text is turned into numbers by NumeroDeTexto.Leer.
    /// </summary>
    private List<LineaDePlantilla> LasDeLaFicha()
    {
        var salida = new List<LineaDePlantilla>();
        int orden = 0;
        foreach (var f in _lineas)
            salida.Add(new LineaDePlantilla
            {
                IdPlantilla = _idActual,
                Orden = orden++,
                CodCentro = (f.Centro ?? "").Trim(),
                Porcentaje = Decimal(f.Porcentaje),
                Unidades = Decimal(f.Unidades),
            });
        return salida;
    }

    /// <summary>
    /// Stores the form's template and lines, then reloads and reselects the stored template by the
    /// id the repository returns.
    /// </summary>
    private void Guardar()
    {
        try
        {
            // Commits a cell still being edited, so its text reaches _lineas before LasDeLaFicha
            // reads it.
            _rejillaLineas.CommitEdit();
            // _esNueva and _idVersion tell the repository whether the template is new and which
            // version the lines belong to.
            int id = _repo.GuardarPlantilla(LaDeLaFicha(), LasDeLaFicha(), _esNueva, _idVersion);
            Cargar();
            // Selecting it runs Elegida, so after saving, the form is back on version 0.
            var f = _plantillas.FirstOrDefault(x => x.Id == id);
            if (f != null) _rejillaPlantillas.SelectedItem = f;
            Estado(LanguageService.T("Analitica.Plantillas.Guardada", "Plantilla guardada."));
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// After the delete, Cargar selects the first remaining template or resets the form.
    /// </summary>
    private void Borrar()
    {
        try
        {
            if (_idActual <= 0) { Estado(LanguageService.T("Analitica.Plantillas.NingunaElegida", "No hay ninguna plantilla elegida."), true); return; }
            _repo.BorrarPlantilla(_idActual);
            Cargar();
            Estado(LanguageService.T("Analitica.Plantillas.Borrada", "Plantilla borrada."));
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Period bounds for the search. A cleared picker falls back to the same defaults the pickers
    /// start with.
    /// </summary>
    private DateTime Desde => _desde.SelectedDate?.Date ?? new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime Hasta => _hasta.SelectedDate?.Date ?? DateTime.Today;

    /// <summary>
    /// Lists the journal lines of the period for the current axis, all unmarked, then refreshes the
    /// summary and the count in the status line.
    /// </summary>
    private void BuscarApuntes()
    {
        try
        {
            _apuntes.Clear();
            foreach (var a in _repo.ApuntesConAnalitica(Desde, Hasta, _eje.CodEje))
            {
                // A zero amount has nothing to split, so such lines are not listed.
                if (a.Importe == 0m) continue;
                // The formatted texts are only for display. The original record stays in Apunte
                // for the total and for the repository call.
                _apuntes.Add(new FilaApunte
                {
                    Marcado = false,
                    Fecha = a.FechaAsiento.ToString("d", CultureInfo.CurrentCulture),
                    Asiento = a.Asiento.ToString(CultureInfo.CurrentCulture),
                    Cuenta = a.CodCuenta,
                    Concepto = a.Descripcion,
                    Importe = a.Importe.ToString("N2", CultureInfo.CurrentCulture) + " €",
                    YaTiene = a.Imputado == 0m
                        ? LanguageService.T("Analitica.Plantillas.Nada", "nada")
                        : a.Imputado.ToString("N2", CultureInfo.CurrentCulture) + " €",
                    Apunte = a,
                });
            }
            ContarLoQueHaria();
            Estado(LanguageService.T("Analitica.Plantillas.Encontrados", "Apuntes del periodo que llevan analítica") + $": {_apuntes.Count}");
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Sets every row to the same value. FilaApunte raises no change notifications, so the grid has
    /// to be rebound to redraw the ticks.
    /// </summary>
    private void Marcar(bool si)
    {
        foreach (var f in _apuntes) f.Marcado = si;
        // Que las casillas se repinten.
        _rejillaApuntes.ItemsSource = null;
        _rejillaApuntes.ItemsSource = _apuntes;
        ContarLoQueHaria();
    }

    /// <summary>
    /// Builds the confirmation text from the form's template, the number of marked lines and their
    /// total. Marking lines of 100, 200 and 50 passes 3 and 350. A row without Apunte adds 0.
    /// </summary>
    private void ContarLoQueHaria()
    {
        var marcados = _apuntes.Where(f => f.Marcado).ToList();
        _loQueHaria.Text = marcados.Count == 0
            ? LanguageService.T("Analitica.Plantillas.NadaMarcado", "No has marcado ningún apunte.")
            : ReglasPlantillasDeReparto.LoQueSeVaAHacer(LaDeLaFicha(), marcados.Count, marcados.Sum(f => f.Apunte?.Importe ?? 0m));
    }

    /// <summary>
    /// Applies the stored template to the marked lines. Only _idActual goes to the repository, so
    /// unsaved edits in the form are not passed along.
    /// </summary>
    private void Repartir()
    {
        try
        {
            if (_idActual <= 0) { Estado(LanguageService.T("Analitica.Plantillas.GuardaPrimero", "Guarda la plantilla antes de repartir con ella."), true); return; }
            // Rows without a source record are left out.
            var marcados = _apuntes.Where(f => f.Marcado && f.Apunte != null)
                                   .Select(f => f.Apunte!).ToList();
            if (marcados.Count == 0) { Estado(LanguageService.T("Analitica.Plantillas.NadaMarcado", "No has marcado ningún apunte."), true); return; }

            // The repository returns how many lines were split and how many were skipped, shown as
            // "repartidos / saltados".
            var (repartidos, saltados) = _repo.AplicarPlantilla(_idActual, marcados);
            // Searching again refreshes the already-imputed column and clears every mark.
            BuscarApuntes();
            Estado(LanguageService.T("Analitica.Plantillas.Repartidos", "Apuntes repartidos") + $": {repartidos} / {saltados}");
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    // ---------------------------------------------------------------- auxiliares

    private void Estado(string mensaje, bool error = false)
    {
        // Every message goes to this line: red when error is set, blue otherwise.
        _status.Text = mensaje;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>El cero se deja en blanco.</summary>
    private static string Numero(decimal d) => d == 0 ? "" : d.ToString("0.####", CultureInfo.CurrentCulture);

    /// <summary>Lo escrito en la celda, tal como venga, pasado a número.</summary>
    private static decimal Decimal(string? texto) => NumeroDeTexto.Leer(texto);

    /// <summary>
    /// Display row for a template. Only Id feeds back into the logic; the rest is text, which is
    /// why Elegida reads the mode again and parses Activa.
    /// </summary>
    public sealed class FilaPlantilla
    {
        public int Id { get; set; }
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Como { get; set; } = "";
        public int Centros { get; set; }
        public string Suma { get; set; } = "";
        public string Activa { get; set; } = "";
    }

    /// <summary>
    /// Display row for a dated version. VersionElegida and BorrarLaVersion treat Id 0 as the
    /// undated set.
    /// </summary>
    public sealed class FilaVersion
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Vigencia { get; set; } = "";
        public int Centros { get; set; }
        public string Suma { get; set; } = "";
    }

    /// <summary>
    /// Edit row for one centre. Porcentaje and Unidades stay as typed text until LasDeLaFicha
    /// parses them, and it has no change notifications, hence the grid rebinding in
    /// RecalcularLaSuma.
    /// </summary>
    public sealed class FilaLinea
    {
        public string Centro { get; set; } = "";
        public string Porcentaje { get; set; } = "";
        public string Unidades { get; set; } = "";
        public string LeToca { get; set; } = "";
    }

    /// <summary>
    /// Marcado is the only value edited in the grid. Apunte keeps the source record that Repartir
    /// passes to the repository.
    /// </summary>
    public sealed class FilaApunte
    {
        public bool Marcado { get; set; }
        public ApunteConAnalitica? Apunte { get; set; }
        public string Fecha { get; set; } = "";
        public string Asiento { get; set; } = "";
        public string Cuenta { get; set; } = "";
        public string Concepto { get; set; } = "";
        public string Importe { get; set; } = "";
        public string YaTiene { get; set; } = "";
    }
}
