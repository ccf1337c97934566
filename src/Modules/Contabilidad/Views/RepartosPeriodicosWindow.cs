/*
 * Manages the periodic distributions of one analytic axis: the left side lists the definitions and
 * has a form to create, edit, reorder and delete them, and the right side previews, runs and
 * undoes a distribution over a date period. Cargar reads the centers, templates, definitions and
 * completed runs for the selected axis from the repository. It fills plain lists and the
 * observable collections bound to the grids. Picking a row copies its definition into the form
 * (Elegido), and LoQueHayEnLaFicha reads the form back for live validation, saving and display. In
 * both combos, index 0 is "(ninguna)" and index i points at the (i-1)th common center or template,
 * in the same filtered order used to build the combo. Simular only fills the preview grids, while
 * Ejecutar and Deshacer act through the repository and then refresh the list of completed runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Los repartos periódicos: lleva lo de los centros comunes a los principales,
/// en orden. Se puede simular antes de ejecutar, y las pasadas hechas se pueden deshacer.
/// </summary>
public class RepartosPeriodicosWindow : Window
{
    /// <summary>
    /// Every load, save, simulation, run and undo in this window goes through this repository.
    /// </summary>
    private readonly AccessAnaliticaRepository _repo = new();
    /// <summary>
    /// The axis selector: its CodEje filters every list loaded here and is passed to each simulate,
    /// run and lookup call, and changing it reloads the whole window.
    /// </summary>
    private readonly SelectorDeEje _eje = new();

    private DataGrid? _rejilla;
    private DataGrid? _rejillaSimulado;
    private DataGrid? _rejillaQueda;
    private DataGrid? _rejillaHechas;

    private TextBox? _nombre;
    private TextBox? _orden;
    private ComboBox? _comun;
    private ComboBox? _como;
    private ComboBox? _plantilla;
    private CheckBox? _activo;
    private TextBox? _cuentas;
    private ComboBox? _frecuencia;
    private TextBlock? _laFrase;
    private TextBlock? _losAvisos;
    private TextBlock? _loDeSimular;
    private TextBlock? _status;
    private DatePicker? _desde;
    private DatePicker? _hasta;

    /// <summary>
    /// Id of the definition shown in the form; 0 while a new one is being written, then replaced by
    /// the id GuardarReparto returns.
    /// </summary>
    private int _idActual;
    /// <summary>
    /// Passed to GuardarReparto as the new-or-existing flag; true only from PonerUnoNuevo until the
    /// first successful save or a row pick.
    /// </summary>
    private bool _esNuevo;

    /// <summary>
    /// Centers of the current axis; their order also decides the common-center combo entries, so
    /// ElCentroElegido must filter this list exactly as Cargar does.
    /// </summary>
    private readonly List<CentroDeCoste> _centros = [];
    /// <summary>
    /// Templates of the current axis, kept in the same order as the template combo entries that
    /// follow "(ninguna)".
    /// </summary>
    private readonly List<PlantillaDeReparto> _plantillas = [];
    /// <summary>
    /// Display rows bound to the grids; they are cleared and refilled rather than replaced, so the
    /// grids follow through collection change notifications.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FilaReparto> _repartos = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<FilaSimulada> _simulado = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<FilaQueda> _queda = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<FilaHecha> _hechas = [];
    /// <summary>
    /// Full definitions behind the rows in _repartos, matched by IdDefinicion against
    /// FilaReparto.Id.
    /// </summary>
    private readonly List<RepartoPeriodico> _losRepartos = [];

    /// <summary>
    /// Builds the layout at once but loads data only when the window opens; Cargar runs again each
    /// time the axis changes.
    /// </summary>
    public RepartosPeriodicosWindow()
    {
        Title = LanguageService.T("Analitica.Repartos.Titulo", "Analítica: repartos de fin de mes");
        Width = 1320;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Montar();
        Opened += (_, _) => Cargar();
    }

    /// <summary>
    /// First entry of both combos: index 0 means no center (empty code) and no template (id 0).
    /// </summary>
    private static readonly string Ninguna = "(ninguna)";

    // ────────────────────────────────────────────────────────────────────────
    // La pantalla
    // ────────────────────────────────────────────────────────────────────────

    private Control Montar()
    {
        var raiz = new DockPanel { LastChildFill = true };

        var donde = new TextBlock
        {
            Text = LanguageService.T("Analitica.Repartos.Ayuda", "Un reparto periódico lleva lo que se ha acumulado en un centro común —limpieza, administración, el alquiler de la nave— a los centros principales, que son los que generan ingresos y donde se quiere ver el resultado. Se puede repartir con una plantilla (60/40, o por metros) o a peso de lo que cada centro ya tenga en el periodo. Se hacen en orden, y un común puede repartir a otro común. Siempre se simula antes, y siempre se puede deshacer."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(14, 10, 14, 8),
            Opacity = 0.85,
        };
        // In the DockPanel, top items stack in the order they are added and the status line docks
        // to the bottom. The last child, the two-column grid, takes the remaining space.
        DockPanel.SetDock(donde, Dock.Top);
        raiz.Children.Add(donde);

        _eje.Margin = new Thickness(14, 0, 14, 8);
        _eje.HorizontalAlignment = HorizontalAlignment.Left;
        _eje.CambioElEje += (_, _) => Cargar();
        DockPanel.SetDock(_eje, Dock.Top);
        raiz.Children.Add(_eje);

        _status = new TextBlock { Margin = new Thickness(14, 6, 14, 10), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        // Left column (list and form) gets 1.3 parts of the width, right column (period, preview
        // and runs) gets 1.
        var tres = new Grid
        {
            Margin = new Thickness(10, 0, 10, 0),
            ColumnDefinitions = new ColumnDefinitions("1.3*,1*"),
            RowDefinitions = new RowDefinitions("*"),
        };
        tres.Children.Add(LaIzquierda());
        var derecha = LaDerecha();
        Grid.SetColumn(derecha, 1);
        tres.Children.Add(derecha);
        raiz.Children.Add(tres);

        return raiz;
    }

    private Control LaIzquierda()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 8, 2, 2) };
        var nuevo = new Button { Content = LanguageService.T("Analitica.Repartos.Nuevo", "Nuevo") };
        var subir = new Button { Content = LanguageService.T("Analitica.Repartos.Subir", "Subir") };
        var bajar = new Button { Content = LanguageService.T("Analitica.Repartos.Bajar", "Bajar") };
        var borrar = new Button { Content = LanguageService.T("Analitica.Repartos.Borrar", "Borrar") };
        nuevo.Click += (_, _) => PonerUnoNuevo();
        subir.Click += (_, _) => Mover(-1);
        bajar.Click += (_, _) => Mover(1);
        borrar.Click += async (_, _) =>
        {
            // With no row selected the condition short-circuits and Borrar runs without asking,
            // then returns at its own selection check; with a selection it deletes only after
            // confirmation.
            if (_rejilla?.SelectedItem == null || await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarReparto", "Se borra el reparto. Lo que ya movió se queda como está, y ya no se podrá deshacer desde aquí."))
                Borrar();
        };
        botones.Children.Add(nuevo);
        botones.Children.Add(subir);
        botones.Children.Add(bajar);
        botones.Children.Add(borrar);
        DockPanel.SetDock(botones, Dock.Top);
        panel.Children.Add(botones);

        // Filled by PintarLaList with the warning text about badly ordered definitions; empty text
        // when there is nothing to warn.
        _losAvisos = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(2, 6, 2, 2),
            Foreground = Avalonia.Media.Brushes.DarkRed,
        };
        DockPanel.SetDock(_losAvisos, Dock.Top);
        panel.Children.Add(_losAvisos);

        panel.Children.Add(LaListaYLaFicha());
        return panel;
    }

    private Control LaListaYLaFicha()
    {
        // The list takes the proportional row and the form below sizes to its content.
        var grid = new Grid { RowDefinitions = new RowDefinitions("1.1*,Auto") };

        _rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _repartos,
        };
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Repartos.Col.Orden", "Orden"), Binding = new Avalonia.Data.Binding("Orden"), Width = new DataGridLength(70) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Repartos.Col.Comun", "Centro común"), Binding = new Avalonia.Data.Binding("Comun"), Width = new DataGridLength(170) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Repartos.Col.Frase", "Qué hace"), Binding = new Avalonia.Data.Binding("Frase"), Width = new DataGridLength(420) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Repartos.Col.Activo", "¿Se usa?"), Binding = new Avalonia.Data.Binding("Activo"), Width = new DataGridLength(120) });
        // Each selection change refills the form from the chosen definition.
        _rejilla.SelectionChanged += (_, _) => Elegido();
        grid.Children.Add(_rejilla);

        var ficha = LaFicha();
        Grid.SetRow(ficha, 1);
        grid.Children.Add(ficha);
        return grid;
    }

    private Control LaFicha()
    {
        var panel = new StackPanel { Margin = new Thickness(2, 10, 2, 2), Spacing = 2 };

        var caja = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
        };

        _nombre = new TextBox { Margin = new Thickness(4, 2, 4, 2) };
        _orden = new TextBox { Margin = new Thickness(4, 2, 4, 2) };
        _comun = new ComboBox { Margin = new Thickness(4, 2, 4, 2) };
        // Every form control repaints the sentence on change, so validation follows each edit as
        // it happens.
        _comun.SelectionChanged += (_, _) => PintarLaFrase();
        _como = new ComboBox { Margin = new Thickness(4, 2, 4, 2) };
        // The two ways in this fixed order: index 0 template, index 1 weighted by what centers
        // hold; Elegido and LoQueHayEnLaFicha depend on these positions.
        _como.ItemsSource = new[]
        {
            ReglasRepartosPeriodicos.ComoSeDiceComoReparte(ComoRepartePeriodico.ConUnaPlantilla),
            ReglasRepartosPeriodicos.ComoSeDiceComoReparte(ComoRepartePeriodico.APesoDeLoQueTienen),
        };
        _como.SelectedIndex = 0;
        _como.SelectionChanged += (_, _) => PintarLaFrase();
        _plantilla = new ComboBox { Margin = new Thickness(4, 2, 4, 2) };
        _plantilla.SelectionChanged += (_, _) => PintarLaFrase();
        _activo = new CheckBox { Content = LanguageService.T("Analitica.Repartos.Activo", "Se hace"), IsChecked = true, Margin = new Thickness(4, 2, 4, 2) };

        Pon(caja, 0, LanguageService.T("Analitica.Repartos.Nombre", "Nombre :"), _nombre);
        Pon(caja, 1, LanguageService.T("Analitica.Repartos.Orden", "Orden :"), _orden);
        Pon(caja, 2, LanguageService.T("Analitica.Repartos.Comun", "Reparte el centro :"), _comun);
        Pon(caja, 3, LanguageService.T("Analitica.Repartos.Como", "Cómo lo reparte :"), _como);
        Pon(caja, 4, LanguageService.T("Analitica.Repartos.Plantilla", "Con la plantilla :"), _plantilla);
        _cuentas = new TextBox
        {
            Margin = new Thickness(4, 2, 4, 2),
            Watermark = LanguageService.T("Analitica.Repartos.Cuentas.Vacio", "vacío = el resto de las cuentas (por ejemplo: 621, 628)"),
        };
        _cuentas.TextChanged += (_, _) => PintarLaFrase();
        _frecuencia = new ComboBox { Margin = new Thickness(4, 2, 4, 2) };
        // Index 0 monthly, 1 quarterly, 2 yearly; the switch in LoQueHayEnLaFicha turns the index
        // back into the value.
        _frecuencia.ItemsSource = new[]
        {
            ReglasRepartosPeriodicos.ComoSeDiceLaFrecuencia(FrecuenciaDelReparto.Mensual),
            ReglasRepartosPeriodicos.ComoSeDiceLaFrecuencia(FrecuenciaDelReparto.Trimestral),
            ReglasRepartosPeriodicos.ComoSeDiceLaFrecuencia(FrecuenciaDelReparto.Anual),
        };
        _frecuencia.SelectedIndex = 0;
        _frecuencia.SelectionChanged += (_, _) => PintarLaFrase();
        Pon(caja, 5, LanguageService.T("Analitica.Repartos.Cuentas", "Cuentas que reparte :"), _cuentas);
        Pon(caja, 6, LanguageService.T("Analitica.Repartos.Frecuencia", "Cada cuánto :"), _frecuencia);

        // The check box carries its own text, so it goes straight into column 1 of the last row
        // without a label.
        Grid.SetRow(_activo, 7);
        Grid.SetColumn(_activo, 1);
        caja.Children.Add(_activo);

        panel.Children.Add(caja);

        _laFrase = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 8) };
        panel.Children.Add(_laFrase);

        var guardar = new Button { Content = LanguageService.T("Analitica.Repartos.Guardar", "Guardar el reparto"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2, 0, 2, 4) };
        guardar.Click += (_, _) => Guardar();
        panel.Children.Add(guardar);

        return panel;
    }

    private Control LaDerecha()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };

        var titulo = new TextBlock { Text = LanguageService.T("Analitica.Repartos.Periodo", "El periodo que se reparte"), FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(2, 6, 2, 4) };
        DockPanel.SetDock(titulo, Dock.Top);
        panel.Children.Add(titulo);

        // The default period is the whole previous month: on 15 March, primero is 1 March, desde
        // becomes 1 February and hasta becomes the last day of February.
        var hoy = DateTime.Today;
        var primero = new DateTime(hoy.Year, hoy.Month, 1);
        _desde = new DatePicker { SelectedDate = new DateTimeOffset(primero.AddMonths(-1)) };
        _hasta = new DatePicker { SelectedDate = new DateTimeOffset(primero.AddDays(-1)) };
        var periodo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 2, 2, 6), VerticalAlignment = VerticalAlignment.Center };
        periodo.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Desde", "Desde :"), VerticalAlignment = VerticalAlignment.Center });
        periodo.Children.Add(_desde);
        periodo.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Hasta", "Hasta :"), VerticalAlignment = VerticalAlignment.Center });
        periodo.Children.Add(_hasta);
        DockPanel.SetDock(periodo, Dock.Top);
        panel.Children.Add(periodo);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 2, 2, 6) };
        var simular = new Button { Content = LanguageService.T("Analitica.Repartos.Simular", "Simular (no escribe nada)") };
        var ejecutar = new Button { Content = LanguageService.T("Analitica.Repartos.Ejecutar", "Repartir de verdad") };
        var deshacer = new Button { Content = LanguageService.T("Analitica.Repartos.Deshacer", "Deshacer la marcada") };
        simular.Click += (_, _) => Simular();
        ejecutar.Click += async (_, _) =>
        {
            // Running always asks for confirmation first, since the message warns an existing pass
            // for the period will be undone and redone.
            if (await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.Repartir", "Se reparte el periodo de arriba. Si ya tenía una pasada hecha, se deshace y se hace de nuevo."))
                Ejecutar();
        };
        deshacer.Click += async (_, _) =>
        {
            // With no completed run selected the confirmation is skipped and Deshacer shows the
            // "mark one" message in the status line.
            if (_rejillaHechas?.SelectedItem == null || await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.Deshacer", "Se deshace la pasada marcada: los centros comunes vuelven a tener lo que tenían."))
                Deshacer();
        };
        botones.Children.Add(simular);
        botones.Children.Add(ejecutar);
        botones.Children.Add(deshacer);
        DockPanel.SetDock(botones, Dock.Top);
        panel.Children.Add(botones);

        _loDeSimular = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 8) };
        DockPanel.SetDock(_loDeSimular, Dock.Top);
        panel.Children.Add(_loDeSimular);

        // Rows from top to bottom: preview grid, heading, leftover grid, heading, completed-runs
        // grid.
        var partes = new Grid
        {
            RowDefinitions = new RowDefinitions("1.4*,Auto,*,Auto,*"),
        };

        _rejillaSimulado = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            ItemsSource = _simulado,
        };
        _rejillaSimulado.Columns.Add(Col("Analitica.Repartos.Col.Sale", "Sale de", "Sale", 130));
        _rejillaSimulado.Columns.Add(Col("Analitica.Repartos.Col.Va", "Va a", "Va", 130));
        _rejillaSimulado.Columns.Add(Col("Analitica.Repartos.Col.Parte", "Parte", "Parte", 90));
        _rejillaSimulado.Columns.Add(Col("Analitica.Repartos.Col.Importe", "Importe", "Importe", 120));
        partes.Children.Add(_rejillaSimulado);

        var enQueda = new TextBlock { Text = LanguageService.T("Analitica.Repartos.Queda", "Centros comunes que se quedan con dinero después de repartir (tendrían que quedar a cero)"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(2, 10, 2, 4) };
        Grid.SetRow(enQueda, 1);
        partes.Children.Add(enQueda);

        _rejillaQueda = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, ItemsSource = _queda };
        _rejillaQueda.Columns.Add(Col("Analitica.Repartos.Col.Centro", "Centro", "Centro", 170));
        _rejillaQueda.Columns.Add(Col("Analitica.Repartos.Col.SeQueda", "Se queda con", "Importe", 130));
        Grid.SetRow(_rejillaQueda, 2);
        partes.Children.Add(_rejillaQueda);

        var enHechas = new TextBlock { Text = LanguageService.T("Analitica.Repartos.Hechas", "Pasadas que ya se han hecho"), FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(2, 10, 2, 4) };
        Grid.SetRow(enHechas, 3);
        partes.Children.Add(enHechas);

        _rejillaHechas = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _hechas,
        };
        _rejillaHechas.Columns.Add(Col("Analitica.Repartos.Col.Cuando", "Cuándo", "Cuando", 110));
        _rejillaHechas.Columns.Add(Col("Analitica.Repartos.Col.PeriodoCol", "Periodo", "Periodo", 170));
        _rejillaHechas.Columns.Add(Col("Analitica.Repartos.Col.Movido", "Movió", "Movido", 120));
        _rejillaHechas.Columns.Add(Col("Analitica.Repartos.Col.Cuantas", "Imputaciones", "Cuantas", 110));
        Grid.SetRow(_rejillaHechas, 4);
        partes.Children.Add(_rejillaHechas);

        panel.Children.Add(partes);
        return panel;
    }

    /// <summary>
    /// campo is bound by property name, so it must match a property of the row class the grid
    /// shows.
    /// </summary>
    private static DataGridTextColumn Col(string clave, string porDefecto, string campo, int ancho)
        => new() { Header = LanguageService.T(clave, porDefecto), Binding = new Avalonia.Data.Binding(campo), Width = new DataGridLength(ancho) };

    /// <summary>
    /// Places the label in column 0 and the control in column 1 of the given row.
    /// </summary>
    private static void Pon(Grid rejilla, int fila, string etiqueta, Control caja)
    {
        var lbl = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 2, 2) };
        Grid.SetRow(lbl, fila);
        Grid.SetColumn(lbl, 0);
        rejilla.Children.Add(lbl);

        Grid.SetRow(caja, fila);
        Grid.SetColumn(caja, 1);
        rejilla.Children.Add(caja);
    }

    // ────────────────────────────────────────────────────────────────────────
    // Los datos
    // ────────────────────────────────────────────────────────────────────────

    private void Cargar()
    {
        // The axis loads first so CodEje is current for every filter below. Setting the combos'
        // ItemsSource and index fires PintarLaFrase while _losRepartos may still hold the previous
        // axis's definitions. The selection at the end refills and revalidates the form with fresh
        // data.
        try
        {
            _eje.Cargar(_repo);

            _centros.Clear();
            _centros.AddRange(_eje.SoloLosDelEje(_repo.ObtenerCentros()));
            _plantillas.Clear();
            // Templates are kept only when EsDelEje accepts their CodEje for the selected axis.
            _plantillas.AddRange(_repo.ObtenerPlantillas().Where(p => ReglasEjesAnaliticos.EsDelEje(p.CodEje, _eje.CodEje)));

            // Combo items are "(ninguna)" followed by the names of the common centers in _centros
            // order; ElCentroElegido relies on that order.
            var losComunes = new List<string> { Ninguna };
            losComunes.AddRange(_centros.Where(c => c.Tipo == TipoDeCentro.Comun).Select(ReglasMaestroDeCentros.ComoSeLlama));
            _comun!.ItemsSource = losComunes;
            _comun.SelectedIndex = 0;

            var lasPlantillas = new List<string> { Ninguna };
            lasPlantillas.AddRange(_plantillas.Select(ReglasPlantillasDeReparto.ComoSeLlama));
            _plantilla!.ItemsSource = lasPlantillas;
            _plantilla.SelectedIndex = 0;

            PintarLaLista();
            PintarLasHechas();

            // All on an empty list is true, so the warning also shows when the axis has no centers
            // at all.
            if (_centros.All(c => c.Tipo != TipoDeCentro.Comun))
                Estado(LanguageService.T("Analitica.Repartos.SinComunes",
                    "No hay ningún centro de tipo «común» en el maestro de centros. Los repartos periódicos llevan lo de los comunes (limpieza, administración, el alquiler) a los principales, así que primero hay que marcar como comunes los centros que lo sean, en Tablas → Financieras → Centros de coste."), error: true);
            else
                Estado($"{LanguageService.T("Analitica.Repartos.Cargados", "Repartos")}: {_repartos.Count}");

            // Selecting the first row fires Elegido, which fills the form; with no definitions the
            // form is blanked for a new one.
            if (_repartos.Count > 0)
                _rejilla!.SelectedIndex = 0;
            else
                PonerUnoNuevo();
        }
        catch (Exception ex)
        {
            // Any failure while loading ends up in the status line in red instead of escaping the
            // event handler.
            Estado(ex.Message, error: true);
        }
    }

    private void PintarLaLista()
    {
        _losRepartos.Clear();
        // Definitions are re-read from the repository on each call, so the list reflects saves,
        // moves and deletes made just before.
        _losRepartos.AddRange(_repo.ObtenerRepartos().Where(r => ReglasEjesAnaliticos.EsDelEje(r.CodEje, _eje.CodEje)));

        // Template lines as of the end date of the selected period; an id missing from this map is
        // passed to the checks as null.
        var lineas = _repo.LineasDeLasPlantillas(ElPeriodo().hasta);

        _repartos.Clear();
        foreach (var r in _losRepartos)
            _repartos.Add(new FilaReparto
            {
                Id = r.IdDefinicion,
                Orden = r.Orden,
                Comun = (r.CodCentroOrigen ?? "").Trim(),
                Frase = ReglasRepartosPeriodicos.ComoSeDiceLoQueHace(r, NombreDeLaPlantilla(r)),
                Activo = r.Activo
                    ? LanguageService.T("Analitica.Repartos.Si", "sí")
                    : LanguageService.T("Analitica.Repartos.No", "no"),
            });

        // The order check runs over all definitions of the axis at once, and its result becomes
        // the red warning text above the list.
        var losMalPuestos = ReglasRepartosPeriodicos.LosOrdenesMalPuestos(
            _losRepartos,
            id => _plantillas.FirstOrDefault(p => p.IdPlantilla == id),
            id => lineas.TryGetValue(id, out var l) ? l : null,
            LosCentrosComoLoQueTienen());

        _losAvisos!.Text = ReglasRepartosPeriodicos.ElAvisoDeLosOrdenes(losMalPuestos);
    }

    private void PintarLasHechas()
    {
        _hechas.Clear();
        // Only runs of the current axis are listed; dates and amounts are turned into
        // current-culture strings for display.
        foreach (var h in _repo.RepartosHechos().Where(h => ReglasEjesAnaliticos.EsDelEje(h.CodEje, _eje.CodEje)))
            _hechas.Add(new FilaHecha
            {
                Id = h.IdReparto,
                Cuando = h.Hecho.ToString("d", CultureInfo.CurrentCulture),
                Periodo = h.Desde.ToString("d", CultureInfo.CurrentCulture) + " – " + h.Hasta.ToString("d", CultureInfo.CurrentCulture),
                Movido = h.Movido.ToString("N2", CultureInfo.CurrentCulture),
                Cuantas = h.Cuantas.ToString(CultureInfo.CurrentCulture),
            });
    }

    /// <summary>
    /// Every center is passed with Importe 0, so for these checks only the trimmed codes, the
    /// common flag and EstaDeBaja (the inverse of Activo) carry data.
    /// </summary>
    private List<LoQueTieneUnCentro> LosCentrosComoLoQueTienen()
        => _centros.Select(c => new LoQueTieneUnCentro
        {
            CodEje = (c.CodEje ?? "").Trim(),
            CodCentro = (c.CodCentro ?? "").Trim(),
            Importe = 0m,
            EsComun = c.Tipo == TipoDeCentro.Comun,
            EstaDeBaja = !c.Activo,
        }).ToList();

    /// <summary>
    /// FirstOrDefault yields null when the id is not among the axis's templates, and that null is
    /// what ComoSeLlama receives.
    /// </summary>
    private string NombreDeLaPlantilla(RepartoPeriodico r)
        => ReglasPlantillasDeReparto.ComoSeLlama(_plantillas.FirstOrDefault(p => p.IdPlantilla == r.IdPlantilla));

    // ────────────────────────────────────────────────────────────────────────
    // Elegir y guardar
    // ────────────────────────────────────────────────────────────────────────

    private void Elegido()
    {
        // A cleared list or an empty selection leaves the form as it is.
        if (_rejilla?.SelectedItem is not FilaReparto fila) return;
        var r = _losRepartos.FirstOrDefault(x => x.IdDefinicion == fila.Id);
        if (r is null) return;

        _idActual = r.IdDefinicion;
        _esNuevo = false;
        _nombre!.Text = r.Nombre;
        _orden!.Text = r.Orden.ToString(CultureInfo.CurrentCulture);
        // The combo order is ConUnaPlantilla at 0, APesoDeLoQueTienen at 1. LoQueHayEnLaFicha maps
        // back by the same rule.
        _como!.SelectedIndex = r.Como == ComoRepartePeriodico.APesoDeLoQueTienen ? 1 : 0;
        _activo!.IsChecked = r.Activo;
        _cuentas!.Text = r.Cuentas;
        // The combo index comes from the enum's numeric value clamped into 0..2, so an
        // out-of-range value shows as the first or last entry.
        _frecuencia!.SelectedIndex = Math.Clamp((int)r.Frecuencia, 0, 2);

        // The origin code is matched trimmed and case-insensitively. Its display name is then
        // looked up in the combo items; IndexOf gives -1 when absent and Math.Max turns that into
        // 0, "(ninguna)". An origin that is not a common center has no entry, so it shows as
        // "(ninguna)".
        var comun = (r.CodCentroOrigen ?? "").Trim();
        var centroComun = _centros.FirstOrDefault(c =>
            string.Equals((c.CodCentro ?? "").Trim(), comun, StringComparison.OrdinalIgnoreCase));
        _comun!.SelectedIndex = centroComun is null ? 0 : Math.Max(0, (_comun.ItemsSource as List<string>)?.IndexOf(ReglasMaestroDeCentros.ComoSeLlama(centroComun)) ?? 0);

        // The template is found the same way; an unknown or zero IdPlantilla leaves the combo on
        // "(ninguna)".
        var p = _plantillas.FirstOrDefault(x => x.IdPlantilla == r.IdPlantilla);
        _plantilla!.SelectedIndex = p is null ? 0 : Math.Max(0, (_plantilla.ItemsSource as List<string>)?.IndexOf(ReglasPlantillasDeReparto.ComoSeLlama(p)) ?? 0);

        // The combo handlers above fire midway, while the form is half filled; this last call
        // validates the complete form.
        PintarLaFrase();
    }

    private void PonerUnoNuevo()
    {
        _idActual = 0;
        _esNuevo = true;
        _nombre!.Text = "";
        // Suggests an order after the existing ones by count, in steps of 10: with 3 definitions
        // it proposes 40.
        _orden!.Text = ((_losRepartos.Count + 1) * 10).ToString(CultureInfo.CurrentCulture);
        _comun!.SelectedIndex = 0;
        _como!.SelectedIndex = 0;
        _plantilla!.SelectedIndex = 0;
        _activo!.IsChecked = true;
        _cuentas!.Text = "";
        _frecuencia!.SelectedIndex = 0;
        PintarLaFrase();
    }

    private RepartoPeriodico LoQueHayEnLaFicha()
    {
        // Text that does not parse as an integer leaves orden at 0.
        int.TryParse((_orden!.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var orden);

        return new RepartoPeriodico
        {
            IdDefinicion = _idActual,
            CodEje = _eje.CodEje,
            Nombre = (_nombre!.Text ?? "").Trim(),
            CodCentroOrigen = ElCentroElegido(),
            Orden = orden,
            Como = _como!.SelectedIndex == 1 ? ComoRepartePeriodico.APesoDeLoQueTienen : ComoRepartePeriodico.ConUnaPlantilla,
            IdPlantilla = LaPlantillaElegida(),
            Activo = _activo!.IsChecked == true,
            Cuentas = (_cuentas!.Text ?? "").Trim(),
            Frecuencia = _frecuencia!.SelectedIndex switch
            {
                1 => FrecuenciaDelReparto.Trimestral,
                2 => FrecuenciaDelReparto.Anual,
                _ => FrecuenciaDelReparto.Mensual,
            },
        };
    }

    /// <summary>
    /// Index 0 ("(ninguna)") or -1 gives an empty code. Otherwise the index minus one points into
    /// the common centers in _centros order: index 2 gives comunes[1].
    /// </summary>
    private string ElCentroElegido()
    {
        if (_comun!.SelectedIndex <= 0) return "";
        var comunes = _centros.Where(c => c.Tipo == TipoDeCentro.Comun).ToList();
        var i = _comun.SelectedIndex - 1;
        return i >= 0 && i < comunes.Count ? (comunes[i].CodCentro ?? "").Trim() : "";
    }

    private int LaPlantillaElegida()
    {
        // Index 0 or -1 gives 0; index i gives the template at position i-1 of _plantillas, the
        // same order as the combo items.
        if (_plantilla!.SelectedIndex <= 0) return 0;
        var i = _plantilla.SelectedIndex - 1;
        return i >= 0 && i < _plantillas.Count ? _plantillas[i].IdPlantilla : 0;
    }

    private void PintarLaFrase()
    {
        // The form handlers are hooked before _laFrase is created at the end of LaFicha, so an
        // early event finds it null.
        if (_laFrase is null) return;
        try
        {
            // Builds the definition from the form without saving it and checks it against the
            // template's lines at the period's end, the centers and the other definitions of the
            // axis.
            var r = LoQueHayEnLaFicha();
            var lineas = _repo.LineasDeLasPlantillas(ElPeriodo().hasta);
            var p = _plantillas.FirstOrDefault(x => x.IdPlantilla == r.IdPlantilla);

            var porQueNo = ReglasRepartosPeriodicos.PorQueNoSePuedeGuardar(
                r,
                p,
                lineas.TryGetValue(r.IdPlantilla, out var l) ? l : null,
                LosCentrosComoLoQueTienen(),
                _losRepartos,
                id => _plantillas.FirstOrDefault(x => x.IdPlantilla == id),
                id => lineas.TryGetValue(id, out var ls) ? ls : null);

            // A non-empty reason means the definition cannot be saved: it is shown in red and the
            // descriptive sentence is skipped.
            if (porQueNo.Length > 0)
            {
                _laFrase.Text = porQueNo;
                _laFrase.Foreground = Avalonia.Media.Brushes.DarkRed;
                return;
            }

            // With nothing against it, the sentence describing what the definition does is shown
            // in green.
            _laFrase.Text = ReglasRepartosPeriodicos.ComoSeDiceLoQueHace(r, NombreDeLaPlantilla(r));
            _laFrase.Foreground = Avalonia.Media.Brushes.DarkGreen;
        }
        catch (Exception ex)
        {
            // Any failure while validating shows in the sentence area rather than in the status
            // line.
            _laFrase.Text = ex.Message;
            _laFrase.Foreground = Avalonia.Media.Brushes.DarkRed;
        }
    }

    private void Guardar()
    {
        try
        {
            // The list is repainted before the row is reselected so the saved row exists in
            // _repartos; selecting it fires Elegido, which reloads the form from the stored
            // definition.
            var id = _repo.GuardarReparto(LoQueHayEnLaFicha(), _esNuevo);
            PintarLaLista();
            // Later saves of the same form go to this id as an existing definition.
            _idActual = id;
            _esNuevo = false;
            Estado(LanguageService.T("Analitica.Repartos.Guardado", "Reparto guardado."));
            if (_rejilla is not null)
            {
                var fila = _repartos.FirstOrDefault(x => x.Id == id);
                if (fila is not null) _rejilla.SelectedItem = fila;
            }
        }
        catch (Exception ex)
        {
            Estado(ex.Message, error: true);
        }
    }

    private void Mover(int cuanto)
    {
        try
        {
            // Nothing moves without a selected row whose definition is still in memory.
            if (_rejilla?.SelectedItem is not FilaReparto fila) return;
            var r = _losRepartos.FirstOrDefault(x => x.IdDefinicion == fila.Id);
            if (r is null) return;

            // The neighbour is found by position after sorting by Orden: with orders 10, 20, 30,
            // moving 20 up (cuanto -1) picks 10, and the two swap so the selected one gets 10 and
            // the other gets 20.
            var enOrden = _losRepartos.OrderBy(x => x.Orden).ToList();
            var j = enOrden.IndexOf(r) + cuanto;
            // Moving the first row up or the last row down does nothing.
            if (j < 0 || j >= enOrden.Count) return;
            var vecino = enOrden[j];

            // New objects copy every field and change only Orden, so the loaded definitions stay
            // as they were until PintarLaLista reads them again.
            var cambiado = new RepartoPeriodico
            {
                IdDefinicion = r.IdDefinicion,
                CodEje = r.CodEje,
                Nombre = r.Nombre,
                CodCentroOrigen = r.CodCentroOrigen,
                Orden = vecino.Orden,
                Como = r.Como,
                IdPlantilla = r.IdPlantilla,
                Activo = r.Activo,
                Cuentas = r.Cuentas,
                Frecuencia = r.Frecuencia,
            };

            // The selected definition is saved with the neighbour's order, then the neighbour with
            // the selected one's old order.
            _repo.GuardarReparto(cambiado, esNuevo: false);
            _repo.GuardarReparto(new RepartoPeriodico
            {
                IdDefinicion = vecino.IdDefinicion,
                CodEje = vecino.CodEje,
                Nombre = vecino.Nombre,
                CodCentroOrigen = vecino.CodCentroOrigen,
                Orden = r.Orden,
                Como = vecino.Como,
                IdPlantilla = vecino.IdPlantilla,
                Activo = vecino.Activo,
                Cuentas = vecino.Cuentas,
                Frecuencia = vecino.Frecuencia,
            }, esNuevo: false);
            // After reloading, the moved row is reselected by id so repeated Subir or Bajar clicks
            // keep acting on it.
            PintarLaLista();
            var nueva = _repartos.FirstOrDefault(x => x.Id == r.IdDefinicion);
            if (nueva is not null) _rejilla!.SelectedItem = nueva;
            Estado(LanguageService.T("Analitica.Repartos.Movido", "Orden cambiado."));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, error: true);
        }
    }

    private void Borrar()
    {
        try
        {
            if (_rejilla?.SelectedItem is not FilaReparto fila) return;
            // The count of past passes is taken before the delete so the resulting message can say
            // what happens to what was already moved; an empty message falls back to the plain
            // "deleted" text.
            var avisoDeLoHecho = ReglasRepartosPeriodicos.LoQuePasaSiSeBorra(_repo.CuantasVecesSeHaRepartido(fila.Id));
            _repo.BorrarReparto(fila.Id);
            PintarLaLista();
            Estado(avisoDeLoHecho.Length > 0 ? avisoDeLoHecho : LanguageService.T("Analitica.Repartos.Borrado", "Reparto borrado."));
            // After a delete the form shows the first remaining definition, or a blank new one
            // when none remain.
            if (_repartos.Count > 0) _rejilla!.SelectedIndex = 0;
            else PonerUnoNuevo();
        }
        catch (Exception ex)
        {
            Estado(ex.Message, error: true);
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Simular y ejecutar
    // ────────────────────────────────────────────────────────────────────────

    private (DateTime desde, DateTime hasta) ElPeriodo() =>
        (_desde!.SelectedDate?.Date ?? DateTime.Today, _hasta!.SelectedDate?.Date ?? DateTime.Today);

    /// <summary>
    /// Takes the period and axis, asks the repository for the simulation, and fills the preview,
    /// leftover and summary areas from its result.
    /// </summary>
    private void Simular()
    {
        try
        {
            var (desde, hasta) = ElPeriodo();
            // The simulation returns the per-definition results, the centers left with money, the
            // amounts waiting for quarter or year close, and a fourth value not used here.
            var (lo, queda, espera, _) = _repo.SimularElReparto(desde, hasta, _eje.CodEje);

            _simulado.Clear();
            foreach (var h in lo)
            {
                // A definition that is not carried out gets one row: its origin center, with the
                // reason in the destination column and empty part and amount.
                if (!h.SeHace)
                {
                    _simulado.Add(new FilaSimulada
                    {
                        Sale = (h.Reparto.CodCentroOrigen ?? "").Trim(),
                        Va = h.PorQueNoSeHace,
                        Parte = "",
                        Importe = "",
                    });
                    continue;
                }

                // A carried-out definition gets one row per piece: from, to, share and amount.
                foreach (var trozo in h.Trozos)
                    _simulado.Add(new FilaSimulada
                    {
                        Sale = trozo.CodCentroOrigen,
                        Va = trozo.CodCentroDestino,
                        Parte = ReglasPlantillasDeReparto.ComoSeDiceElTanto(trozo.Porcentaje),
                        Importe = trozo.Importe.ToString("N2", CultureInfo.CurrentCulture),
                    });
            }

            _queda.Clear();
            foreach (var (centro, importe) in queda)
                _queda.Add(new FilaQueda { Centro = centro, Importe = importe.ToString("N2", CultureInfo.CurrentCulture) });

            // The imputation total sums over all writings of all results: two results whose
            // writings hold 3 and 5 imputations give 8.
            _loDeSimular!.Text = ReglasRepartosPeriodicos.LoQueSeVaAHacer(
                lo,
                lo.Sum(h => h.Escrituras.Sum(e => e.Imputaciones.Count)));
            // Red when any common center keeps money after distributing, blue otherwise.
            _loDeSimular.Foreground = queda.Count > 0 ? Avalonia.Media.Brushes.DarkRed : Avalonia.Media.Brushes.DarkBlue;

            // Amounts held for the close of the quarter or year are appended as "center amount"
            // pairs.
            if (espera.Count > 0)
                _loDeSimular.Text += "  " +
                    LanguageService.T("Analitica.Repartos.Espera", "Esperan al cierre del trimestre o del año") +
                    ": " + string.Join(", ", espera.Select(e => e.centro + " " + e.importe.ToString("N2", CultureInfo.CurrentCulture))) + ".";

            // When a pass already exists for this period and axis, its warning is appended and the
            // summary turns red whatever colour it had.
            var (ya, cuando, movido, puestas) = _repo.ElRepartoQueYaHay(desde, hasta, _eje.CodEje);
            if (ya > 0)
            {
                _loDeSimular.Text += "  " + ReglasRepartosPeriodicos.ElAvisoDeQueYaEstaHecho(cuando, movido, puestas);
                _loDeSimular.Foreground = Avalonia.Media.Brushes.DarkRed;
            }

            Estado(LanguageService.T("Analitica.Repartos.Simulado", "Simulado. No se ha escrito nada."));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, error: true);
        }
    }

    private void Ejecutar()
    {
        try
        {
            var (desde, hasta) = ElPeriodo();
            // The existing pass is checked first so the run is told to redo it instead of adding a
            // second one.
            var (ya, _, _, _) = _repo.ElRepartoQueYaHay(desde, hasta, _eje.CodEje);

            var (_, puestas, movido) = _repo.EjecutarElReparto(desde, hasta, _eje.CodEje, rehacerSiYaEsta: ya > 0);
            // After running, the runs grid is refreshed and the preview is recomputed to show the
            // new state. Simular writes its own status, so the message below must come after it.
            PintarLasHechas();
            Simular();

            // With an existing pass the text starts with "Reparto rehecho."; the counts fill the
            // template, e.g. 12 new imputations and 1500 moved, with the amount in current-culture
            // N2 format.
            var mensaje = (ya > 0
                ? LanguageService.T("Analitica.Repartos.Rehecho", "Reparto rehecho.") + " "
                : "") +
                string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Repartos.Hecho", "Repartido: {0} imputaciones nuevas, {1} movidos."),
                    puestas, movido.ToString("N2", CultureInfo.CurrentCulture));

            Estado(mensaje);
        }
        catch (Exception ex)
        {
            Estado(ex.Message, error: true);
        }
    }

    private void Deshacer()
    {
        try
        {
            // No selected pass means nothing to undo; the user is told to mark one.
            if (_rejillaHechas?.SelectedItem is not FilaHecha fila)
            {
                Estado(LanguageService.T("Analitica.Repartos.MarcaUna", "Marca en la lista de abajo la pasada que quieres deshacer."), error: true);
                return;
            }

            // Undoes the selected pass by its id and gets back the number of imputations and the
            // amount moved, used in the closing message.
            var (imputaciones, movido) = _repo.DeshacerElReparto(fila.Id);
            PintarLasHechas();
            // The preview no longer matches the data after undoing, so it is cleared rather than
            // left showing stale figures.
            _simulado.Clear();
            _queda.Clear();
            _loDeSimular!.Text = "";

            Estado(ReglasRepartosPeriodicos.LoQueSeVaADeshacer(movido, imputaciones));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, error: true);
        }
    }

    /// <summary>
    /// Shows a message in the status line: dark red for errors, dark blue otherwise.
    /// </summary>
    private void Estado(string mensaje, bool error = false)
    {
        _status!.Text = mensaje;
        _status.Foreground = error ? Avalonia.Media.Brushes.DarkRed : Avalonia.Media.Brushes.DarkBlue;
    }

    /// <summary>
    /// One list row per definition; Id links back to _losRepartos, and Activo holds the localized
    /// yes or no text.
    /// </summary>
    public sealed class FilaReparto
    {
        public int Id { get; set; }
        public int Orden { get; set; }
        public string Comun { get; set; } = "";
        public string Frase { get; set; } = "";
        public string Activo { get; set; } = "";
    }

    /// <summary>
    /// One preview row; for a definition that is not carried out, Va holds the reason and Parte and
    /// Importe stay empty.
    /// </summary>
    public sealed class FilaSimulada
    {
        public string Sale { get; set; } = "";
        public string Va { get; set; } = "";
        public string Parte { get; set; } = "";
        public string Importe { get; set; } = "";
    }

    /// <summary>
    /// A common center and the amount it keeps after the simulated distribution, already formatted.
    /// </summary>
    public sealed class FilaQueda
    {
        public string Centro { get; set; } = "";
        public string Importe { get; set; } = "";
    }

    /// <summary>
    /// One completed pass; Id is what Deshacer sends to the repository, and the other fields are
    /// preformatted text.
    /// </summary>
    public sealed class FilaHecha
    {
        public int Id { get; set; }
        public string Cuando { get; set; } = "";
        public string Periodo { get; set; } = "";
        public string Movido { get; set; } = "";
        public string Cuantas { get; set; } = "";
    }
}
