/*
 * Builds a window for editing the rules that assign cost centres automatically, along with the
 * distribution templates they use. A second tab shows which centre an imaginary entry would get,
 * and why. Cargar reads axes, centres, templates and rules from AccessAnaliticaRepository. It then
 * builds one centre/template pair of combo boxes per axis and fills the grid, marking rules that
 * an earlier rule hides. Picking a row copies the stored rule into the form. LaDeLaFicha turns the
 * form back into a ReglaDeImputacion, which the live sentence, saving and the dry-run count all
 * use. Saving, deleting, moving and recalculating each write through the repository and then call
 * Cargar again, so the grid shows the stored state, not the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.I18n;
using AtajoDeCuenta = SolvaDor.Shared.Controls.AtajoDeCuenta;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Las reglas que ponen el centro de coste solo, y las plantillas de reparto que usan.
/// "La cuenta 621 va a estructura", "todo lo del proveedor de limpieza se reparte con los metros", "la furgoneta se parte
/// entre su motor, los neumáticos y el seguro": se decide aquí una vez y queda para siempre, tanto en la contabilidad que se
/// escribe a mano como en la que hace el programa al contabilizar la factura.
/// Lo escrito a mano en un apunte no se toca nunca.
/// </summary>
public class ReglasAnaliticaWindow : Window
{
    /// <summary>
    /// Single repository instance used for every read and write in the window.
    /// </summary>
    private readonly AccessAnaliticaRepository _repo = new();
    /// <summary>
    /// Rows shown in the grid, bound as its ItemsSource; Cargar clears and refills it after each
    /// change.
    /// </summary>
    private readonly ObservableCollection<FilaRegla> _reglas = new();
    /// <summary>
    /// Label for the first item of every centre and template combo, so a combo's index is one
    /// higher than the matching position in its list.
    /// </summary>
    private static readonly string Ninguno = "(ninguno)";

    /// <summary>
    /// Centres, templates and axes cached by Cargar; the destination combos, the sentence and the
    /// validation all read from these copies.
    /// </summary>
    private List<CentroDeCoste> _centros = new();
    private List<PlantillaDeReparto> _plantillas = new();
    /// <summary>Qué plantillas se pueden usar.</summary>
    private List<int> _plantillasUsables = new();
    private List<EjeAnalitico> _ejes = new();

    /// <summary>Lo que hay que elegir, uno por eje: el centro y la plantilla de ese eje.</summary>
    private sealed class CasillasDeUnEje
    {
        /// <summary>
        /// The two combos for one axis; each one's items are "(ninguno)" followed by its list
        /// below, in the same order.
        /// </summary>
        public ComboBox Centro { get; init; } = null!;
        public ComboBox Plantilla { get; init; } = null!;
        /// <summary>
        /// Only the centres and templates that belong to this axis, kept in the same order as the
        /// combo items after the first.
        /// </summary>
        public List<CentroDeCoste> Centros { get; init; } = new();
        public List<PlantillaDeReparto> Plantillas { get; init; } = new();
    }
    /// <summary>Las casillas de la ficha, una por eje: en el orden de los ejes y con la letra delante cuando hay más de uno.</summary>
    private readonly Dictionary<string, CasillasDeUnEje> _destinos = new(StringComparer.OrdinalIgnoreCase);
    private StackPanel _casillasDeDestino = null!;
    private DataGrid _rejilla = null!;
    private TextBox _nombre = null!, _orden = null!, _valor = null!;
    private ComboBox _que = null!;
    private CheckBox _activa = null!;
    private TextBlock _laFrase = null!, _losAvisos = null!, _loDeProbar = null!, _status = null!;
    private DatePicker _desde = null!, _hasta = null!;
    /// <summary>
    /// Id of the rule shown in the form; 0 means a new rule or none, which blocks Borrar and
    /// Recalcular.
    /// </summary>
    private int _idActual;
    /// <summary>
    /// Passed to GuardarRegla to tell inserting from updating.
    /// </summary>
    private bool _esNueva;

    // ▶ Probar: en qué centro iría un apunte imaginario, y por qué.
    private TextBox _pCuenta = null!, _pTercero = null!, _pArticulo = null!, _pConcepto = null!, _pSeccion = null!;
    private ComboBox _pEsProveedor = null!;
    private SelectableTextBlock _pResultado = null!;

    public ReglasAnaliticaWindow()
    {
        Title = LanguageService.T("Analitica.Reglas.Titulo", "Analítica: reglas automáticas");
        Width = 1240; Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The whole layout is built here, but data is loaded only once the window opens.
        Content = Montar();
        Opened += (_, _) => Cargar();
    }

    private Control Montar()
    {
        // With LastChildFill the last child takes the remaining space, so the help and status bars
        // are added before the tab control.
        var raiz = new DockPanel { LastChildFill = true };

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Reglas.Ayuda",
                "Una regla pone el centro de coste sola: «la cuenta 621 va a estructura», «todo lo del proveedor de limpieza se reparte con la plantilla de los metros». Se miran en orden y gana la primera que encaja. Nunca pisan lo que hayas escrito a mano en un apunte, y van por delante de los centros por defecto del artículo, del cliente y de la subcuenta."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 10, 14, 8),
            Opacity = 0.85
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        raiz.Children.Add(ayuda);

        _status = new TextBlock { Margin = new Thickness(14, 6, 14, 10), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        var cuerpo = new Grid
        {
            Margin = new Thickness(10, 0, 10, 0),
            ColumnDefinitions = new ColumnDefinitions("1.45*,1*"),
            RowDefinitions = new RowDefinitions("*")
        };
        // Rule list on the left column (default 0), form on the right, in a 1.45 : 1 width ratio.
        cuerpo.Children.Add(LaLista());
        var ficha = LaFicha();
        Grid.SetColumn(ficha, 1);
        cuerpo.Children.Add(ficha);
        var pestanas = new TabControl { Margin = new Thickness(4, 0, 4, 0) };
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Reglas.Pestana.Reglas", "Reglas"), Content = cuerpo });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Reglas.Pestana.Probar", "Probar: ¿a qué centro iría?"), Content = LaPestanaDeProbar() });
        raiz.Children.Add(pestanas);
        return raiz;
    }

    /// <summary>
    /// Una regla se comprueba con un apunte imaginario: a qué centro iría y por qué. No escribe nada.
    /// </summary>
    private Control LaPestanaDeProbar()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(8) };
        var arriba = new StackPanel { Spacing = 6 };
        arriba.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Reglas.Probar.Ayuda",
                "Escribe una cuenta y, si quieres, un proveedor o cliente, un artículo, un concepto y una sección. " +
                "El programa dice a qué centro iría ese apunte y por qué, escalón a escalón: en una factura y en un asiento a mano, que no miran lo mismo. " +
                "No escribe nada."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85
        });

        // Two label/box pairs per row: columns 0–1 and 2–3, the second box column stretching.
        var campos = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,260,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        _pCuenta = new TextBox();
        _pTercero = new TextBox();
        // Both account and third-party boxes get the account shortcut behaviour from
        // AtajoDeCuenta.
        AtajoDeCuenta.SetActivo(_pCuenta, true);
        AtajoDeCuenta.SetActivo(_pTercero, true);
        _pEsProveedor = new ComboBox { ItemsSource = new[] { LanguageService.T("Analitica.Reglas.Probar.EsProveedor", "es un proveedor"), LanguageService.T("Analitica.Reglas.Probar.EsCliente", "es un cliente") }, SelectedIndex = 0 };
        _pArticulo = new TextBox();
        _pConcepto = new TextBox();
        _pSeccion = new TextBox();

        // Places a localized label at column col and the control at col + 1; labels in the second
        // pair get a 16-pixel left gap to separate them from the first.
        void Casilla(int fila, int col, string clave, string texto, Control caja)
        {
            var etiqueta = new TextBlock { Text = LanguageService.T(clave, texto), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(col == 0 ? 0 : 16, 2, 6, 2) };
            Grid.SetRow(etiqueta, fila); Grid.SetColumn(etiqueta, col); campos.Children.Add(etiqueta);
            caja.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(caja, fila); Grid.SetColumn(caja, col + 1); campos.Children.Add(caja);
        }
        Casilla(0, 0, "Analitica.Reglas.Probar.Cuenta", "Cuenta :", _pCuenta);
        Casilla(0, 2, "Analitica.Reglas.Probar.Concepto", "Concepto :", _pConcepto);
        var deQuien = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The third-party box is fixed narrow so the supplier/customer choice fits beside it in
        // the 260-wide column.
        _pTercero.Width = 140;
        deQuien.Children.Add(_pTercero);
        deQuien.Children.Add(_pEsProveedor);
        Casilla(1, 0, "Analitica.Reglas.Probar.Tercero", "Proveedor o cliente :", deQuien);
        Casilla(1, 2, "Analitica.Reglas.Probar.Seccion", "Sección :", _pSeccion);
        Casilla(2, 0, "Analitica.Reglas.Probar.Articulo", "Artículo :", _pArticulo);
        arriba.Children.Add(campos);

        var probar = new Button { Content = LanguageService.T("Analitica.Reglas.Probar.Boton", "¿A qué centro iría?") };
        probar.Click += (_, _) => ProbarElCentro();
        arriba.Children.Add(probar);

        DockPanel.SetDock(arriba, Dock.Top);
        panel.Children.Add(arriba);

        // Selectable so the explanation can be copied; the ScrollViewer lets long step-by-step
        // traces scroll.
        _pResultado = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 12, 2, 2) };
        panel.Children.Add(new ScrollViewer { Content = _pResultado });
        return panel;
    }

    /// <summary>
    /// Runs one test: reads the typed values, asks the repository for what it knows about that
    /// account, third party and article, then has ReglasProbarElCentro work out and phrase the
    /// result. Nothing is saved.
    /// </summary>
    private void ProbarElCentro()
    {
        try
        {
            var cuenta = (_pCuenta.Text ?? "").Trim();
            // The account is the only required input; the other fields go through as empty strings
            // when blank.
            if (cuenta.Length == 0)
            {
                _pResultado.Text = LanguageService.T("Analitica.Reglas.Probar.FaltaCuenta", "Escribe la cuenta del apunte.");
                _pResultado.Foreground = Avalonia.Media.Brushes.DarkRed;
                return;
            }
            var datos = new LoQueSePrueba
            {
                Cuenta = cuenta,
                CodTercero = _pTercero.Text ?? "",
                CodArticulo = _pArticulo.Text ?? "",
                Concepto = _pConcepto.Text ?? "",
                Seccion = _pSeccion.Text ?? ""
            };
            // Index 0 of the combo is "es un proveedor", so true means the code is looked up as a
            // supplier and false as a customer.
            var lo = _repo.LoQueSabeParaProbar(datos.Cuenta, datos.CodTercero, _pEsProveedor.SelectedIndex == 0, datos.CodArticulo);
            _pResultado.Text = ReglasProbarElCentro.ComoSeDice(ReglasProbarElCentro.QueSaldria(datos, lo));
            // Clearing the local value drops any dark red left by an earlier error, returning to
            // the inherited colour.
            _pResultado.ClearValue(TextBlock.ForegroundProperty);
        }
        catch (Exception ex)
        {
            // Any failure is shown in the result area in red instead of the status bar.
            _pResultado.Text = ex.Message;
            _pResultado.Foreground = Avalonia.Media.Brushes.DarkRed;
        }
    }

    private Control LaLista()
    {
        var raiz = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 8, 2, 2) };
        var nueva = new Button { Content = LanguageService.T("Analitica.Reglas.Nueva", "Nueva") };
        var subir = new Button { Content = LanguageService.T("Analitica.Reglas.Subir", "Subir") };
        var bajar = new Button { Content = LanguageService.T("Analitica.Reglas.Bajar", "Bajar") };
        var borrar = new Button { Content = LanguageService.T("Analitica.Reglas.Borrar", "Borrar") };
        nueva.Click += (_, _) => PonerUnaNueva();
        // Moving up lowers the order number and moving down raises it; see Mover for the step
        // size.
        subir.Click += (_, _) => Mover(-1);
        bajar.Click += (_, _) => Mover(1);
        // When no row is selected the confirmation is skipped and Borrar itself decides from
        // _idActual.
        borrar.Click += async (_, _) => { if (_rejilla.SelectedItem == null || await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarRegla", "Se borra la regla. Lo que ya imputó se queda, y no se podrá recalcular.")) Borrar(); };
        botones.Children.Add(nueva);
        botones.Children.Add(subir);
        botones.Children.Add(bajar);
        botones.Children.Add(borrar);
        DockPanel.SetDock(botones, Dock.Bottom);
        raiz.Children.Add(botones);

        // Filled by Cargar with the list of rules hidden by an earlier one; empty when there are
        // none.
        _losAvisos = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 2), Foreground = Avalonia.Media.Brushes.DarkRed };
        DockPanel.SetDock(_losAvisos, Dock.Bottom);
        raiz.Children.Add(_losAvisos);

        _rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _reglas
        };
        // Columns bind by property name to FilaRegla, so renaming a property there requires
        // changing the name here too.
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Reglas.Col.Orden", "Orden"), Binding = new Avalonia.Data.Binding(nameof(FilaRegla.Orden)), Width = new DataGridLength(70) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Reglas.Col.Nombre", "Nombre"), Binding = new Avalonia.Data.Binding(nameof(FilaRegla.Nombre)), Width = new DataGridLength(190) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Reglas.Col.Frase", "Qué hace"), Binding = new Avalonia.Data.Binding(nameof(FilaRegla.Frase)), Width = new DataGridLength(380) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Reglas.Col.Puestas", "Ha puesto"), Binding = new Avalonia.Data.Binding(nameof(FilaRegla.Puestas)), Width = new DataGridLength(100) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Reglas.Col.Activa", "¿Se usa?"), Binding = new Avalonia.Data.Binding(nameof(FilaRegla.Activa)), Width = new DataGridLength(140) });
        // Selecting a row, including the selection Cargar sets, loads that rule into the form.
        _rejilla.SelectionChanged += (_, _) => Elegida();
        raiz.Children.Add(_rejilla);
        return raiz;
    }

    private Control LaFicha()
    {
        var raiz = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };

        var campos = new Grid
        {
            Margin = new Thickness(2, 2, 2, 6),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto")
        };
        _nombre = new TextBox { Margin = new Thickness(4, 2, 4, 2) };
        _orden = new TextBox { Margin = new Thickness(4, 2, 4, 2) };
        // The items are built in the numeric order of QueMiraLaRegla, because Elegida sets
        // SelectedIndex from (int)r.Que and LaDeLaFicha casts the index back; changing this order
        // would mismatch the two.
        _que = new ComboBox
        {
            ItemsSource = new[]
            {
                ReglasImputacionAutomatica.ComoSeDiceQueMira(QueMiraLaRegla.Cuenta),
                ReglasImputacionAutomatica.ComoSeDiceQueMira(QueMiraLaRegla.Tercero),
                ReglasImputacionAutomatica.ComoSeDiceQueMira(QueMiraLaRegla.Articulo),
                ReglasImputacionAutomatica.ComoSeDiceQueMira(QueMiraLaRegla.Seccion),
                ReglasImputacionAutomatica.ComoSeDiceQueMira(QueMiraLaRegla.Concepto)
            },
            SelectedIndex = 0,
            Margin = new Thickness(4, 2, 4, 2)
        };
        // Changing the field or its value redraws the sentence, so errors show while typing.
        _que.SelectionChanged += (_, _) => PintarLaFrase();
        _valor = new TextBox { Margin = new Thickness(4, 2, 4, 2) };
        _valor.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) PintarLaFrase(); };

        // Stays empty until Cargar calls MontarLasCasillasDeDestino, because the number of axes is
        // known only then.
        _casillasDeDestino = new StackPanel { Spacing = 2 };
        _activa = new CheckBox { Content = LanguageService.T("Analitica.Reglas.Activa", "Se aplica"), IsChecked = true, Margin = new Thickness(4, 2, 4, 2) };

        Pon(campos, 0, LanguageService.T("Analitica.Reglas.Nombre", "Nombre :"), _nombre);
        Pon(campos, 1, LanguageService.T("Analitica.Reglas.Orden", "Orden :"), _orden);
        Pon(campos, 2, LanguageService.T("Analitica.Reglas.Que", "Se fija en :"), _que);
        Pon(campos, 3, LanguageService.T("Analitica.Reglas.Valor", "Valor :"), _valor);
        Grid.SetRow(_casillasDeDestino, 4); Grid.SetColumnSpan(_casillasDeDestino, 2); campos.Children.Add(_casillasDeDestino);
        Grid.SetRow(_activa, 5); Grid.SetColumn(_activa, 1); campos.Children.Add(_activa);
        DockPanel.SetDock(campos, Dock.Top);
        raiz.Children.Add(campos);

        _laFrase = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 8) };
        DockPanel.SetDock(_laFrase, Dock.Top);
        raiz.Children.Add(_laFrase);

        var guardar = new Button
        {
            Content = LanguageService.T("Analitica.Reglas.Guardar", "Guardar la regla"),
            Margin = new Thickness(2, 0, 2, 10), HorizontalAlignment = HorizontalAlignment.Left
        };
        guardar.Click += (_, _) => Guardar();
        DockPanel.SetDock(guardar, Dock.Top);
        raiz.Children.Add(guardar);

        // Added last, so this block takes the space left in the form column.
        raiz.Children.Add(ElProbarYElRecalcular());
        return raiz;
    }

    /// <summary>
    /// Builds the period selector with a dry-run button and a recalculate button; both use the same
    /// Desde–Hasta range.
    /// </summary>
    private Control ElProbarYElRecalcular()
    {
        var raiz = new DockPanel { LastChildFill = true };
        var titulo = new TextBlock { Text = LanguageService.T("Analitica.Reglas.Probar", "Probar y recalcular en un periodo"), FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(2, 4, 2, 4) };
        DockPanel.SetDock(titulo, Dock.Top);
        raiz.Children.Add(titulo);

        var hoy = DateTime.Today;
        // Defaults to 1 January of the current year up to today; Desde and Hasta fall back to the
        // same dates when a picker is cleared.
        _desde = new DatePicker { SelectedDate = new DateTimeOffset(new DateTime(hoy.Year, 1, 1)) };
        _hasta = new DatePicker { SelectedDate = new DateTimeOffset(hoy) };
        var fechas = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 2, 2, 6), VerticalAlignment = VerticalAlignment.Center };
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Desde", "Desde :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_desde);
        fechas.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Hasta", "Hasta :"), VerticalAlignment = VerticalAlignment.Center });
        fechas.Children.Add(_hasta);
        DockPanel.SetDock(fechas, Dock.Top);
        raiz.Children.Add(fechas);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 6, 2, 2) };
        var probar = new Button { Content = LanguageService.T("Analitica.Reglas.Hacerlo", "Probar (no escribe nada)") };
        var recalcular = new Button { Content = LanguageService.T("Analitica.Reglas.Recalcular", "Recalcular esta regla") };
        probar.Click += (_, _) => Probar();
        // Recalculating replaces what this rule put in the period, so it asks for confirmation
        // first.
        recalcular.Click += async (_, _) => { if (await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.Recalcular", "Se quita lo que esta regla puso en el periodo y se vuelven a imputar los apuntes que encajen y estén vacíos. Lo demás no se toca.")) Recalcular(); };
        botones.Children.Add(probar);
        botones.Children.Add(recalcular);
        DockPanel.SetDock(botones, Dock.Top);
        raiz.Children.Add(botones);

        _loDeProbar = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 2) };
        raiz.Children.Add(_loDeProbar);
        return raiz;
    }

    /// <summary>
    /// Puts a label in column 0 and the control in column 1 of the given row; the form and each
    /// axis block use it.
    /// </summary>
    private static void Pon(Grid rejilla, int fila, string etiqueta, Control caja)
    {
        var t = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 2, 2) };
        Grid.SetRow(t, fila); Grid.SetColumn(t, 0); rejilla.Children.Add(t);
        Grid.SetRow(caja, fila); Grid.SetColumn(caja, 1); rejilla.Children.Add(caja);
    }

    /// <summary>
    /// Reloads everything from the repository and rebuilds the grid. Each write action calls it
    /// afterwards.
    /// </summary>
    private void Cargar()
    {
        try
        {
            // Axes, centres and templates must be loaded before MontarLasCasillasDeDestino, which
            // filters them per axis.
            _ejes = _repo.ObtenerEjes();
            _centros = _repo.ObtenerCentros();
            _plantillas = _repo.ObtenerPlantillas();
            _plantillasUsables = _repo.LasPlantillasQueSePuedenUsar();
            MontarLasCasillasDeDestino();
            var reglas = _repo.ObtenerReglas();
            // Qué destinos le come cada regla de arriba, eje por eje.
            var tapadaEnEjes = new Dictionary<int, List<string>>();
            // Only the first covering rule found for each hidden rule is kept, because TryAdd
            // ignores later ones.
            var lasQueTapan = new Dictionary<int, ReglaDeImputacion>();
            // Hidden rules are checked axis by axis, so one rule can be hidden in some axes and
            // still apply in others.
            foreach (var eje in _ejes)
                foreach (var (tapada, tapa) in ReglasImputacionAutomatica.LasQueNuncaSeVanAAplicar(reglas, eje.CodEje))
                {
                    if (!tapadaEnEjes.TryGetValue(tapada.IdRegla, out var enQueEjes)) tapadaEnEjes[tapada.IdRegla] = enQueEjes = new List<string>();
                    enQueEjes.Add(ReglasEjesAnaliticos.ComoSeLlama(eje));
                    lasQueTapan.TryAdd(tapada.IdRegla, tapa);
                }

            _reglas.Clear();
            foreach (var r in reglas)
            {
                // Tapada en TODOS los ejes de los que pone = nunca se aplica. Tapada en algún eje = se aplica igual, en los demás.
                var tapadaEjes = tapadaEnEjes.TryGetValue(r.IdRegla, out var enQueEjes) ? enQueEjes : null;
                // A rule counts as never applying when it is hidden in at least as many axes as it
                // has destinations. Example: a rule with destinations in two axes, hidden in one,
                // shows "sí, menos en" plus that axis name.
                var tapadaEnTodos = tapadaEjes != null && tapadaEjes.Count >= ReglasImputacionAutomatica.LosDestinos(r).Count;
                // Inactive is checked first, so a rule switched off shows "no" even when it is
                // also hidden.
                var activa = !r.Activo ? LanguageService.T("Analitica.Reglas.DeBaja", "no")
                           : tapadaEnTodos ? LanguageService.T("Analitica.Reglas.Tapada", "NUNCA (tapada)")
                           : tapadaEjes != null ? LanguageService.T("Analitica.Reglas.TapadaEn", "sí, menos en") + " " + string.Join(", ", tapadaEjes)
                           : LanguageService.T("Analitica.Reglas.Si", "sí");
                _reglas.Add(new FilaRegla
                {
                    Id = r.IdRegla,
                    Orden = r.Orden,
                    Nombre = r.Nombre,
                    Frase = ReglasImputacionAutomatica.ComoSeDiceLaRegla(r, ComoSeLlamaElDestino(r)),
                    Puestas = _repo.CuantasImputacionesDeLaRegla(r.IdRegla).ToString(System.Globalization.CultureInfo.CurrentCulture),
                    Activa = activa
                });
            }
            // Each warning reads "hidden ← hiding", naming the rule to move and the one above it.
            _losAvisos.Text = lasQueTapan.Count == 0
                ? ""
                : LanguageService.T("Analitica.Reglas.AvisoTapadas",
                    "Hay reglas que nunca se van a aplicar porque otra anterior coge ya todo lo que ellas cogen. Súbelas por encima de la que las tapa:") + " " +
                  string.Join("; ", lasQueTapan.Select(kv => ReglasImputacionAutomatica.ComoSeLlama(reglas.FirstOrDefault(r => r.IdRegla == kv.Key)!) + " ← " + ReglasImputacionAutomatica.ComoSeLlama(kv.Value)));
            Estado(LanguageService.T("Analitica.Reglas.Cargadas", "Reglas") + $": {_reglas.Count}");
            // Selecting the first row fills the form through Elegida; with no rules the form is
            // set up as a new rule.
            if (_reglas.Count > 0) _rejilla.SelectedIndex = 0; else PonerUnaNueva();
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Las casillas de destino de la ficha: una por eje y en el orden de los ejes.
    /// Con un solo eje no llevan rótulo encima.
    /// </summary>
    private void MontarLasCasillasDeDestino()
    {
        _casillasDeDestino.Children.Clear();
        _destinos.Clear();
        // With a single axis no heading is drawn and the rows start at 0.
        var varios = ReglasEjesAnaliticos.HayVarios(_ejes);
        foreach (var eje in _ejes)
        {
            var e = ReglasEjesAnaliticos.ElEje(eje.CodEje);
            // Each axis only offers its own centres and templates, so a rule cannot send one axis
            // to another axis's centre.
            var casillas = new CasillasDeUnEje
            {
                Centro = new ComboBox { Margin = new Thickness(4, 2, 4, 2) },
                Plantilla = new ComboBox { Margin = new Thickness(4, 2, 4, 2) },
                Centros = ReglasEjesAnaliticos.LosCentrosDelEje(_centros, e),
                Plantillas = _plantillas.Where(p => ReglasEjesAnaliticos.EsDelEje(p.CodEje, e)).ToList()
            };
            // The "(ninguno)" first entry with index 0 means no centre or template on that axis.
            var centros = new List<string> { Ninguno };
            centros.AddRange(casillas.Centros.Select(ReglasMaestroDeCentros.ComoSeLlama));
            casillas.Centro.ItemsSource = centros;
            casillas.Centro.SelectedIndex = 0;
            var plantillas = new List<string> { Ninguno };
            plantillas.AddRange(casillas.Plantillas.Select(ReglasPlantillasDeReparto.ComoSeLlama));
            casillas.Plantilla.ItemsSource = plantillas;
            casillas.Plantilla.SelectedIndex = 0;
            // Indexed by the axis code from ElEje, the same key that LaDeLaFicha writes as CodEje
            // and Elegida uses in ElDestinoEn.
            _destinos[e] = casillas;

            casillas.Centro.SelectionChanged += (_, _) => PintarLaFrase();
            casillas.Plantilla.SelectionChanged += (_, _) => PintarLaFrase();

            var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
            // The heading takes row 0 when present, pushing the centre and template rows down one.
            var fila0 = 0;
            if (varios)
            {
                var rotulo = new TextBlock { Text = LanguageService.T("Analitica.Reglas.EnElEje", "En el eje") + " «" + ReglasEjesAnaliticos.ComoSeLlama(eje) + "»",
                                             FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(2, 6, 2, 0) };
                Grid.SetColumnSpan(rotulo, 2);
                fila.Children.Add(rotulo);
                fila0 = 1;
            }
            Pon(fila, fila0,     LanguageService.T("Analitica.Reglas.Centro", "Va al centro :"), casillas.Centro);
            Pon(fila, fila0 + 1, LanguageService.T("Analitica.Reglas.Plantilla", "…o reparte con :"), casillas.Plantilla);
            _casillasDeDestino.Children.Add(fila);
        }
    }

    /// <summary>«va al centro X» y/o «reparte Y», cada uno con la letra de su eje cuando hay más de uno.</summary>
    private string ComoSeLlamaElDestino(ReglaDeImputacion r)
    {
        var varios = ReglasEjesAnaliticos.HayVarios(_ejes);
        return string.Join("; ", ReglasImputacionAutomatica.LosDestinos(r).Select(d =>
            (varios ? ReglasEjesAnaliticos.ComoSeLlama(_ejes.FirstOrDefault(e => ReglasEjesAnaliticos.EsDelEje(e.CodEje, d.CodEje))) + ": " : "") + ComoSeLlamaUnDestino(d)));
    }

    /// <summary>
    /// A template takes precedence when IdPlantilla is positive; otherwise the centre code is
    /// looked up.
    /// </summary>
    private string ComoSeLlamaUnDestino(DestinoDeLaRegla d)
    {
        if (d.IdPlantilla > 0)
        {
            var nombre = ReglasPlantillasDeReparto.ComoSeLlama(_plantillas.FirstOrDefault(x => x.IdPlantilla == d.IdPlantilla));
            // An unusable template gets a warning after its name; an empty name is returned as is.
            return nombre.Length == 0 || _plantillasUsables.Contains(d.IdPlantilla) ? nombre : nombre + " " + LanguageService.T("Analitica.Reglas.PlantillaMala", "(¡no se puede usar!)");
        }
        var c = _centros.FirstOrDefault(x => string.Equals((x.CodCentro ?? "").Trim(), (d.CodCentro ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        // A centre code not found in the cache is shown trimmed as typed instead of being dropped.
        return c == null ? (d.CodCentro ?? "").Trim() : ReglasMaestroDeCentros.ComoSeLlama(c);
    }

    /// <summary>
    /// Copies the selected rule into the form, re-reading rules from the repository rather than
    /// trusting the row.
    /// </summary>
    private void Elegida()
    {
        if (_rejilla.SelectedItem is not FilaRegla fila) return;
        var r = _repo.ObtenerReglas().FirstOrDefault(x => x.IdRegla == fila.Id);
        if (r == null) return;
        _idActual = r.IdRegla; _esNueva = false;
        _nombre.Text = r.Nombre;
        _orden.Text = r.Orden.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Relies on the combo items following the numeric order of QueMiraLaRegla.
        _que.SelectedIndex = (int)r.Que;
        _valor.Text = r.Valor;
        _activa.IsChecked = r.Activo;
        // Every axis combo is set, including axes where the rule has no destination, which reset
        // to "(ninguno)".
        foreach (var (eje, casillas) in _destinos)
        {
            // Lo que esa regla pone en ese eje, o nada.
            var d = ReglasImputacionAutomatica.ElDestinoEn(r, eje);
            // The stored centre code is compared to trimmed cache codes, ignoring case.
            var iCentro = d == null ? -1 : casillas.Centros.FindIndex(c => string.Equals((c.CodCentro ?? "").Trim(), d.CodCentro, StringComparison.OrdinalIgnoreCase));
            // Adds one to skip "(ninguno)"; an empty or unknown code falls back to index 0.
            // Example: the centre at Centros[2] selects item 3.
            casillas.Centro.SelectedIndex = d != null && d.CodCentro.Length > 0 && iCentro >= 0 ? iCentro + 1 : 0;
            var iPlantilla = d == null ? -1 : casillas.Plantillas.FindIndex(x => x.IdPlantilla == d.IdPlantilla);
            casillas.Plantilla.SelectedIndex = d != null && d.IdPlantilla > 0 && iPlantilla >= 0 ? iPlantilla + 1 : 0;
        }
        PintarLaFrase();
        // Clears any earlier dry-run result, which belonged to the previous rule.
        _loDeProbar.Text = "";
    }

    private void PonerUnaNueva()
    {
        _idActual = 0; _esNueva = true;
        _nombre.Text = "";
        // Proposes an order ten above the highest: 20 with no rules, 40 when the highest is 30.
        _orden.Text = ((_reglas.Count == 0 ? 10 : _reglas.Max(r => r.Orden)) + 10).ToString(System.Globalization.CultureInfo.CurrentCulture);
        _que.SelectedIndex = 0;
        _valor.Text = "";
        foreach (var casillas in _destinos.Values)
        {
            casillas.Centro.SelectedIndex = 0;
            casillas.Plantilla.SelectedIndex = 0;
        }
        _activa.IsChecked = true;
        // Clearing the selection lets the form be edited as a new rule; Elegida returns early on a
        // null item.
        _rejilla.SelectedItem = null;
        _loDeProbar.Text = "";
        PintarLaFrase();
    }

    /// <summary>Lo que hay escrito en la ficha, como una regla.</summary>
    private ReglaDeImputacion LaDeLaFicha()
    {
        var destinos = new List<DestinoDeLaRegla>();
        foreach (var (eje, casillas) in _destinos)
        {
            // Subtracting one undoes the "(ninguno)" entry: index 0 gives -1, meaning no centre.
            // An unselected combo (-1) gives -2 and is ignored the same way.
            var iCentro = casillas.Centro.SelectedIndex - 1;
            var iPlantilla = casillas.Plantilla.SelectedIndex - 1;
            // A destination is added for every axis, even when both parts are empty;
            // ConLosDestinos receives the full axis list as well.
            destinos.Add(new DestinoDeLaRegla
            {
                CodEje = eje,
                CodCentro = iCentro >= 0 && iCentro < casillas.Centros.Count ? (casillas.Centros[iCentro].CodCentro ?? "").Trim() : "",
                IdPlantilla = iPlantilla >= 0 && iPlantilla < casillas.Plantillas.Count ? casillas.Plantillas[iPlantilla].IdPlantilla : 0
            });
        }
        return ReglasImputacionAutomatica.ConLosDestinos(new ReglaDeImputacion
        {
            IdRegla = _idActual,
            Orden = (int)NumeroDeTexto.Leer(_orden.Text),
            Nombre = (_nombre.Text ?? "").Trim(),
            Que = (QueMiraLaRegla)Math.Max(0, _que.SelectedIndex),
            Valor = (_valor.Text ?? "").Trim(),
            Activo = _activa.IsChecked == true
        }, destinos, _ejes.Select(e => e.CodEje));
    }

    /// <summary>
    /// Redraws the sentence under the form: the reason the rule cannot be saved, in red, takes
    /// precedence over its description in blue.
    /// </summary>
    private void PintarLaFrase()
    {
        var r = LaDeLaFicha();
        // Validation receives each template's axis and a way to name an axis, so it can report
        // templates or centres placed in the wrong axis by name.
        var paraElQueNoEsValida = ReglasImputacionAutomatica.PorQueNoSePuedeGuardar(r, _centros, _plantillasUsables,
            _plantillas.ToDictionary(p => p.IdPlantilla, p => ReglasEjesAnaliticos.ElEje(p.CodEje)),
            cod => ReglasEjesAnaliticos.ComoSeLlama(_ejes.FirstOrDefault(e => ReglasEjesAnaliticos.EsDelEje(e.CodEje, cod))));
        var frase = ReglasImputacionAutomatica.ComoSeDiceLaRegla(r, ComoSeLlamaElDestino(r));
        if (paraElQueNoEsValida.Length > 0)
        {
            _laFrase.Text = paraElQueNoEsValida;
            _laFrase.Foreground = Avalonia.Media.Brushes.DarkRed;
            return;
        }
        // Rules that look at fields only an invoice carries get a note that they cannot be
        // recalculated over entries.
        var sufijo = ReglasImputacionAutomatica.SoloSirveEnLaFactura(r.Que)
            ? " " + LanguageService.T("Analitica.Reglas.SoloFactura", "(solo se aplica al contabilizar una factura: un apunte contable no lleva el cliente ni el artículo, así que esta regla no se puede recalcular)")
            : "";
        _laFrase.Text = frase + sufijo;
        _laFrase.Foreground = Avalonia.Media.Brushes.DarkBlue;
    }

    private void Guardar()
    {
        // Cargar sets its own status text first, so the success message is written after it to
        // replace it.
        try { _repo.GuardarRegla(LaDeLaFicha(), _esNueva); Cargar(); Estado(LanguageService.T("Analitica.Reglas.Guardada", "Regla guardada.")); }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    private void Borrar()
    {
        try
        {
            // Needs a stored rule; a new unsaved form has id 0.
            if (_idActual <= 0) { Estado(LanguageService.T("Analitica.Reglas.NingunaElegida", "No hay ninguna regla elegida."), true); return; }
            // Counted before deleting so the message can say how many imputations remain behind.
            var suyas = _repo.CuantasImputacionesDeLaRegla(_idActual);
            _repo.BorrarRegla(_idActual);
            Cargar();
            Estado(suyas == 0
                ? LanguageService.T("Analitica.Reglas.Borrada", "Regla borrada.")
                : LanguageService.T("Analitica.Reglas.BorradaConPuestas", "Regla borrada. Las imputaciones que había puesto se quedan como están, y ya no hay forma de recalcularlas: si quieres quitarlas, hazlo antes de borrar la regla.") + $" ({suyas})");
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Changes the selected rule's order by 15 per step, not below 0, then saves and reselects it.
    /// With orders spaced ten apart one step crosses exactly one neighbour: 20 moved up becomes 5,
    /// ahead of 10, and moved down becomes 35, after 30.
    /// </summary>
    private void Mover(int cuanto)
    {
        try
        {
            if (_rejilla.SelectedItem is not FilaRegla fila) { Estado(LanguageService.T("Analitica.Reglas.NingunaElegida", "No hay ninguna regla elegida."), true); return; }
            // Works on the stored rule, so unsaved edits in the form are not saved by moving.
            var r = _repo.ObtenerReglas().FirstOrDefault(x => x.IdRegla == fila.Id);
            if (r == null) return;
            _repo.GuardarRegla(ReglasImputacionAutomatica.ConOtroOrden(r, Math.Max(0, r.Orden + cuanto * 15)), false);
            Cargar();
            // Cargar rebuilt the rows and selected the first, so the moved rule is found again by
            // id.
            var otra = _reglas.FirstOrDefault(x => x.Id == fila.Id);
            if (otra != null) _rejilla.SelectedItem = otra;
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// The date part only, falling back to the same defaults as the pickers when one is cleared.
    /// </summary>
    private DateTime Desde => _desde.SelectedDate?.Date ?? new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime Hasta => _hasta.SelectedDate?.Date ?? DateTime.Today;

    /// <summary>
    /// Cuenta, sin escribir nada, los apuntes del periodo que esta regla imputaría si se recalculara: eje por eje.
    /// Cada vuelta manda solo de los destinos de ESE eje.
    /// </summary>
    private void Probar()
    {
        try
        {
            var r = LaDeLaFicha();
            var varios = ReglasEjesAnaliticos.HayVarios(_ejes);
            var trozos = new System.Text.StringBuilder();
            var destinos = ReglasImputacionAutomatica.LosDestinos(r);
            // A rule with no destinations still gets one pass in its own axis, so some count is
            // always shown.
            if (destinos.Count == 0) destinos.Add(new DestinoDeLaRegla { CodEje = r.CodEje });
            foreach (var d in destinos)
            {
                // EnElEje narrows the rule to the destinations of that axis; when it returns null
                // the whole rule is used.
                var (apuntes, importe, seRespetan) = _repo.ProbarLaRegla(ReglasImputacionAutomatica.EnElEje(r, d.CodEje) ?? r, Desde, Hasta, d.CodEje);
                // A blank line separates the results of successive axes.
                if (trozos.Length > 0) trozos.Append('\n');
                if (varios) trozos.Append(LanguageService.T("Analitica.Reglas.EnElEje", "En el eje")).Append(" «")
                          .Append(ReglasEjesAnaliticos.ComoSeLlama(_ejes.FirstOrDefault(e => ReglasEjesAnaliticos.EsDelEje(e.CodEje, d.CodEje)))).Append("»\n");
                trozos.Append(LanguageService.T("Analitica.Reglas.Encajan", "Apuntes del periodo que encajan") + $": {apuntes}")
                      .Append($"   ({Math.Abs(importe).ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} €)")
                      .Append('\n').Append(LanguageService.T("Analitica.Reglas.ConAlgo", "De esos, con algo imputado ya (la regla no los toca)") + $": {seRespetan}");
            }
            _loDeProbar.Text = trozos.ToString();
            _loDeProbar.Foreground = Avalonia.Media.Brushes.DarkBlue;
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Replaces in the period what the saved rule imputed and reapplies it. It uses the stored rule
    /// by id, so unsaved form edits are not used.
    /// </summary>
    private void Recalcular()
    {
        try
        {
            if (_idActual <= 0) { Estado(LanguageService.T("Analitica.Reglas.GuardaPrimero", "Guarda la regla antes de recalcular con ella."), true); return; }
            var (borradas, puestas, seRespetan) = _repo.RecalcularLaRegla(_idActual, Desde, Hasta, null);
            // Reloaded first so the "Ha puesto" column shows the new count; Elegida clears the
            // result text, so the text is written after the reload.
            Cargar();
            // Shows removed → placed / entries left alone because they already had something
            // imputed.
            _loDeProbar.Text = LanguageService.T("Analitica.Reglas.Recalculada", "Borradas las suyas y vueltas a calcular") + $": {borradas} → {puestas} / {seRespetan}";
            _loDeProbar.Foreground = Avalonia.Media.Brushes.DarkBlue;
            Estado(LanguageService.T("Analitica.Reglas.Recalculada", "Borradas las suyas y vueltas a calcular") + $": {borradas} → {puestas} / {seRespetan}");
        }
        catch (Exception ex) { Estado(ex.Message, true); }
    }

    /// <summary>
    /// Single place for status messages: dark red for errors, dark blue otherwise.
    /// </summary>
    private void Estado(string mensaje, bool error = false)
    {
        _status.Text = mensaje;
        _status.Foreground = error ? Avalonia.Media.Brushes.DarkRed : Avalonia.Media.Brushes.DarkBlue;
    }

    /// <summary>
    /// One grid row with text already formatted for display; Id links it back to the stored rule.
    /// </summary>
    public sealed class FilaRegla
    {
        public int Id { get; set; }
        public int Orden { get; set; }
        public string Nombre { get; set; } = "";
        public string Frase { get; set; } = "";
        public string Puestas { get; set; } = "";
        public string Activa { get; set; } = "";
    }
}
