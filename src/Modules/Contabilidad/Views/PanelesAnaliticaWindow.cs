/*
 * A window that reads the company's analytics settings and the accounting entries that carry
 * analytics, shows them over eight tabs, and writes the user's changes back through one analytics
 * repository. Cargar is the single refresh: it runs once after the window opens, from the Refresh
 * button, when the axis selector changes, and after most saves. It loads the entries of the chosen
 * period and axis once and hands that same list to the pending, per-account, balance, mismatch and
 * start-up views. Combo boxes are filled from the centre lists held in fields, so a selected index
 * is turned back into a centre code by position. Each action follows the same order: repository
 * call, then a reload, then a message in the status bar, with any exception shown there instead.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Todo lo de la analítica que no pueden ser pestañas de Configuración de empresa, porque
/// aquí manda lo que hay escrito, no la ficha del cliente: los tramos de cuenta, los apuntes
/// que todavía no llevan o llevan mal el centro, y la comprobación de que el total de la
/// contabilidad sea el mismo que el del reparto.
/// </summary>
public sealed class PanelesAnaliticaWindow : Window
{
    /// <summary>
    /// Start and end of the period that every query uses, read through the Desde and Hasta
    /// properties. Changing them does not reload by itself; the Refresh button or an axis change
    /// does.
    /// </summary>
    private DatePicker? _desde;
    private DatePicker? _hasta;
    private TextBlock? _resumen;
    private TextBlock? _status;
    private ComboBox? _origen;
    private ComboBox? _destino;
    private TextBlock? _loQueSeMueve;
    private ComboBox? _bloqueCentro;
    private TextBox? _bloqueCuenta;
    private CalendarDatePicker? _bloqueFecha;
    private TextBlock? _bloqueCoge;
    private TextBlock? _loQueSaldria;
    /// <summary>
    /// Set while PintarElInterruptor writes IsChecked from stored data. The check box's change
    /// handler sees it and returns, so painting the stored state is not written straight back to
    /// the repository.
    /// </summary>
    private bool _montandoElInterruptor;
    private CheckBox? _analiticaEncendida;
    private TextBlock? _loDelInterruptor;

    /// <summary>
    /// The one repository instance behind every read and write in the window.
    /// </summary>
    private readonly AccessAnaliticaRepository _repo = new();

    /// <summary>
    /// Axis selector shown in the date bar. Its CodEje goes to every query, its CambioElEje event
    /// triggers Cargar, and Cargar must call its Cargar before CodEje or SoloLosDelEje are used.
    /// </summary>
    private readonly SelectorDeEje _eje = new();
    /// <summary>
    /// Bound two-way to the ranges grid. Edits, additions and removals stay only in memory until
    /// GuardarTramos writes the whole list.
    /// </summary>
    private readonly ObservableCollection<FilaTramo> _tramos = new();
    private readonly ObservableCollection<ApunteConAnalitica> _pendientes = new();
    private readonly ObservableCollection<FilaPorCuenta> _porCuenta = new();
    private DataGrid? _rejillaTramos;
    private DataGrid? _rejillaPendientes;
    /// <summary>
    /// Centres of the current axis, in the same order as the names placed in the origin,
    /// destination and block-centre combos. CodigoDe depends on that shared order to turn a
    /// selected index into a code.
    /// </summary>
    private List<CentroDeCoste> _centros = new();

    /// <summary>
    /// Every centre, whatever the axis. It fills the pending-centre combo, which has an extra
    /// "(ninguno)" item first, and the user check boxes.
    /// </summary>
    private List<CentroDeCoste> _todosLosCentros = new();
    private readonly ObservableCollection<FilaCentroNuevo> _centrosNuevos = new();
    private readonly ObservableCollection<FilaPropuesta> _propuestas = new();
    private ComboBox? _centroPendiente;
    private TextBlock? _loDelPendiente;

    /// <summary>
    /// Pending-centre code as last read by PintarElCentroPendiente. PintarElCuadre uses it, which
    /// is why Cargar paints the pending centre before the balance.
    /// </summary>
    private string _centroPendienteCargado = "";
    private ComboBox? _mesBloqueado;
    private TextBlock? _loDelBloqueo;
    private DataGrid? _rejillaDescuadrados;
    private ComboBox? _usuario;
    private StackPanel? _marcas;
    private TextBlock? _loQueVe;
    private Button? _guardarUsuario;
    private TextBox? _filtroCentro;
    private TextBox? _filtroUsuario;
    private TextBox? _filtroAsiento;
    private TextBlock? _cuantosHistorial;
    /// <summary>
    /// Months offered in the lock combo. Combo index 0 is "Ninguno", so combo index i stands for
    /// element i - 1 of this list.
    /// </summary>
    private List<DateTime> _mesesQueSeOfrecen = new();
    private List<string> _usuarios = new();
    /// <summary>
    /// User and centre-or-group code pairs as stored. It is reloaded after saving a user, so the
    /// marks and the summary reflect what was written.
    /// </summary>
    private List<(string Usuario, string CodCentro)> _asignados = new();
    private List<GrupoDeCentros> _grupos = new();
    private readonly ObservableCollection<FilaHistorial> _historial = new();
    private readonly ObservableCollection<ApunteConAnalitica> _descuadrados = new();
    /// <summary>
    /// The whole change log for the period. The three filter boxes are applied to this list in
    /// memory, so typing in them never queries the repository.
    /// </summary>
    private List<CambioDeAnalitica> _historialCargado = new();

    /// <summary>Un tramo de cuentas, tal como se edita en la rejilla.</summary>
    public sealed class FilaTramo
    {
        /// <summary>
        /// Edited as text in the grid and passed to GuardarTramos as they are, with no trimming or
        /// checks here.
        /// </summary>
        public string Desde { get; set; } = "";
        public string Hasta { get; set; } = "";
        /// <summary>
        /// Kept as an int so the grid can edit it as a number; it is cast to UsoDeLaAnalitica when
        /// read or saved.
        /// </summary>
        public int Uso { get; set; }
        /// <summary>
        /// Computed on each read from the current Uso, for the read-only "Qué hace" column.
        /// </summary>
        public string ComoSeDice => ReglasPanelesDeAnalitica.ComoSeDiceElUso((UsoDeLaAnalitica)Uso);
    }

    /// <summary>Un centro que saldría de una sección al arrancar con datos.</summary>
    public sealed class FilaCentroNuevo
    {
        /// <summary>
        /// Code and name joined for display by PintarElArranque, not a code usable for lookups.
        /// </summary>
        public string Centro { get; set; } = "";
        public string Seccion { get; set; } = "";
        public int Apuntes { get; set; }
        public string Importe { get; set; } = "";
        /// <summary>
        /// Holds a ready-made yes/no text for the grid rather than a bool.
        /// </summary>
        public string YaEstaba { get; set; } = "";
    }

    /// <summary>Una propuesta de centro para una cuenta, que se puede marcar para hacerla.</summary>
    public sealed class FilaPropuesta
    {
        /// <summary>
        /// The only editable column of the proposals grid. AplicarPropuestas takes just the rows
        /// where it is true.
        /// </summary>
        public bool Marcada { get; set; }
        public string Cuenta { get; set; } = "";
        public string Centro { get; set; } = "";
        public string Pruebas { get; set; } = "";
        public string Pendiente { get; set; } = "";
        /// <summary>
        /// Veces, DeCuantas and Pendientes are not shown as columns. They are carried so
        /// AplicarPropuestas can rebuild each PropuestaPorCuenta with the counts it was offered
        /// with.
        /// </summary>
        public int Veces { get; set; }
        public int DeCuantas { get; set; }
        public int Pendientes { get; set; }
    }

    /// <summary>Una fila del resumen «en qué cuentas está el pendiente y cuánto».</summary>
    public sealed class FilaPorCuenta
    {
        public string Cuenta { get; set; } = "";
        public int Cuantos { get; set; }
        /// <summary>
        /// Already formatted with two decimals in the current culture, so the grid shows it as
        /// text.
        /// </summary>
        public string Pendiente { get; set; } = "";
    }

    /// <summary>Un cambio de la analítica, de lo que era y de lo que ha pasado a ser.</summary>
    public sealed class FilaHistorial
    {
        /// <summary>
        /// Formatted time of the change, or empty when the record has none.
        /// </summary>
        public string Cuando { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string Motivo { get; set; } = "";
        public DateTime FechaAsiento { get; set; }
        public int Asiento { get; set; }
        /// <summary>
        /// Numeric section kept so a double click can pass it through
        /// ReglasBajarAlDetalle.LaSeccion when opening the entry.
        /// </summary>
        public int Seccion { get; set; }
        public int Apunte { get; set; }
        /// <summary>
        /// Antes and Despues show either a centre and split, or an analytics date with its months,
        /// depending on the kind of change.
        /// </summary>
        public string Antes { get; set; } = "";
        public string Despues { get; set; } = "";
    }

    /// <summary>
    /// Builds every control before the window is shown, so each field used with "!" already exists
    /// when Cargar runs.
    /// </summary>
    public PanelesAnaliticaWindow()
    {
        Title = LanguageService.T("Analitica.Paneles.Titulo", "Analítica: tramos, pendientes y cuadre");
        Width = 1060;
        Height = 700;
        MinWidth = 900;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Construir creates all tabs and their fields; nothing is loaded yet.
        Content = Construir();
        // The first load is posted to the UI thread at Background priority once the window has
        // opened, so the window appears before the repository is queried.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(Cargar, Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control Construir()
    {
        // LastChildFill makes the last child added, the tab control, take the space left after the
        // docked status bar and date bar.
        var raiz = new DockPanel { LastChildFill = true };

        _status = new TextBlock
        {
            Margin = new Thickness(14, 6, 14, 10),
            Foreground = Brushes.DarkBlue,
            TextWrapping = TextWrapping.Wrap
        };
        // The status bar is added before the tabs, so it is docked at the bottom and the tabs fill
        // what remains above it.
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        var fechas = BarraDeFechas();
        DockPanel.SetDock(fechas, Dock.Top);
        raiz.Children.Add(fechas);

        var pestanas = new TabControl { Margin = new Thickness(8, 0, 8, 0) };
        // Each tab's content comes from its own Pestana method, which also assigns the fields that
        // the load and action methods later use.
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Tramos", "Tramos de cuenta"), Content = PestanaTramos() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Pendientes", "Pendientes"), Content = PestanaPendientes() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Cuadre", "Cuadre"), Content = PestanaCuadre() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Cambio", "Cambio masivo"), Content = PestanaCambio() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Historial", "Historial"), Content = PestanaHistorial() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Bloqueo", "Bloqueo de meses"), Content = PestanaBloqueo() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Usuarios", "Centros por usuario"), Content = PestanaUsuarios() });
        pestanas.Items.Add(new TabItem { Header = LanguageService.T("Analitica.Paneles.Tab.Arranque", "Arrancar con datos"), Content = PestanaArranque() });
        raiz.Children.Add(pestanas);

        return raiz;
    }

    /// <summary>
    /// Builds the period and axis bar and wires the two triggers that reload the window.
    /// </summary>
    private Control BarraDeFechas()
    {
        var hoy = DateTime.Today;
        // The period defaults to 1 January of the current year through today, the same values
        // Desde and Hasta fall back to when a picker is cleared.
        _desde = new DatePicker { SelectedDate = new DateTimeOffset(new DateTime(hoy.Year, 1, 1)) };
        _hasta = new DatePicker { SelectedDate = new DateTimeOffset(hoy) };
        var refrescar = new Button { Content = LanguageService.T("Analitica.Paneles.Refrescar", "Actualizar") };
        // A manual refresh runs the full Cargar.
        refrescar.Click += (_, _) => Cargar();
        // Changing the axis changes the centres offered and every query, so the whole window
        // reloads.
        _eje.CambioElEje += (_, _) => Cargar();

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(14, 10, 14, 8),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Desde", "Desde :"), VerticalAlignment = VerticalAlignment.Center },
                _desde,
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Hasta", "Hasta :"), VerticalAlignment = VerticalAlignment.Center },
                _hasta,
                _eje,
                refrescar
            }
        };
    }

    // ---- Tramos de cuenta y pendientes ------------------------------------

    /// <summary>Pinta cómo está la analítica de esta empresa, sin guardar nada.</summary>
    private void PintarElInterruptor()
    {
        // Raised before IsChecked is set, so the IsCheckedChanged event raised by that assignment
        // is ignored by CambiarElInterruptor.
        _montandoElInterruptor = true;
        try
        {
            // One repository call gives the stored state, an entry count, a mismatch count and
            // whether the switch has been set by hand.
            var (estado, apuntes, descuadres, laHaTocado) = _repo.LoDelInterruptor();
            // Only the Encendida state shows as checked; any other state shows unchecked.
            _analiticaEncendida!.IsChecked = estado == ComoEstaLaAnalitica.Encendida;

            // If the switch has been set by hand, the text explains what switching on or off means
            // for the given entries; otherwise it explains why the state is as it is, using both
            // the entry and the mismatch counts.
            _loDelInterruptor!.Text = laHaTocado
                ? estado == ComoEstaLaAnalitica.Encendida
                    ? ReglasActivarLaAnalitica.LoQuePasaSiSeEnciende(apuntes)
                    : ReglasActivarLaAnalitica.LoQuePasaSiSeApaga(apuntes)
                : ReglasActivarLaAnalitica.PorQueEstaAsiSinTocarla(apuntes, descuadres);

            // The note is dark red while analytics is on and dark green otherwise.
            _loDelInterruptor.Foreground = estado == ComoEstaLaAnalitica.Encendida ? Brushes.DarkRed : Brushes.DarkGreen;
        }
        catch (Exception ex)
        {
            // A failed read shows the exception message in the switch note rather than in the
            // status bar.
            _loDelInterruptor!.Text = ex.Message;
        }
        finally
        {
            // Cleared in finally, so a failed read does not leave later user clicks ignored.
            _montandoElInterruptor = false;
        }
    }

    /// <summary>
    /// Handler for the check box. It saves the new state and repaints it from storage.
    /// </summary>
    private void CambiarElInterruptor()
    {
        // Skips changes caused by PintarElInterruptor itself.
        if (_montandoElInterruptor) return;
        try
        {
            // IsChecked == true maps both false and null to off.
            _repo.GuardarElInterruptor(_analiticaEncendida!.IsChecked == true);
            // Repainting reads the state back, so the box and note show what was actually stored.
            // Only the switch is refreshed, not the rest of the window.
            PintarElInterruptor();
        }
        catch (Exception ex)
        {
            _loDelInterruptor!.Text = ex.Message;
        }
    }


    /// <summary>
    /// Builds the ranges tab: the analytics switch, the pending-centre chooser, help text, an
    /// editable ranges grid and its buttons.
    /// </summary>
    private Control PestanaTramos()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(6) };

        var interruptor = new StackPanel { Spacing = 2, Margin = new Thickness(2, 2, 2, 10) };
        _analiticaEncendida = new CheckBox
        {
            Content = LanguageService.T("Analitica.Paneles.Activar", "Usar contabilidad analítica en esta empresa"),
            FontWeight = FontWeight.Bold
        };
        // Any change of the box, including those made while painting, reaches
        // CambiarElInterruptor, which filters them with the painting flag.
        _analiticaEncendida.IsCheckedChanged += (_, _) => CambiarElInterruptor();
        _loDelInterruptor = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 2, 0), Opacity = 0.9 };
        interruptor.Children.Add(_analiticaEncendida);
        interruptor.Children.Add(_loDelInterruptor);
        DockPanel.SetDock(interruptor, Dock.Top);
        panel.Children.Add(interruptor);

        var pendiente = new StackPanel { Spacing = 4, Margin = new Thickness(2, 0, 2, 10) };
        var guardarPendiente = new Button { Content = LanguageService.T("Analitica.Paneles.Pendiente.Guardar", "Guardar") };
        guardarPendiente.Click += (_, _) => GuardarElCentroPendiente();
        var crearPendiente = new Button { Content = LanguageService.T("Analitica.Paneles.Pendiente.Crear", "Crear el centro «PENDIENTE»") };
        crearPendiente.Click += (_, _) => CrearElCentroPendiente();
        var filaPendiente = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Pendiente.Centro", "Centro «pendiente» (para lo que aún no se sabe) :"), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Bold },
                (_centroPendiente = new ComboBox { Width = 260 }),
                guardarPendiente,
                crearPendiente
            }
        };
        pendiente.Children.Add(filaPendiente);
        _loDelPendiente = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 2, 0), Opacity = 0.9 };
        pendiente.Children.Add(_loDelPendiente);
        DockPanel.SetDock(pendiente, Dock.Top);
        panel.Children.Add(pendiente);

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Paneles.Tramos.Ayuda", "Qué cuentas llevan analítica. De fábrica, los grupos 6 y 7 (gastos e ingresos), y se puede dejar un apunte sin centro. Se compara por el principio de la cuenta: «62» coge toda la 62x. El tramo más largo que encaje es el que manda, así que se puede decir «todo el 6 opcional, pero la 629 obligatoria»."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 2, 2, 8),
            Opacity = 0.8
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        panel.Children.Add(ayuda);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(2, 8, 2, 2)
        };
        var anadir = new Button { Content = LanguageService.T("Analitica.Paneles.Tramos.Anadir", "Añadir tramo") };
        var quitar = new Button { Content = LanguageService.T("Analitica.Paneles.Tramos.Quitar", "Quitar el elegido") };
        var guardarTramos = new Button { Content = LanguageService.T("Analitica.Paneles.Tramos.Guardar", "Guardar los tramos") };
        var defecto = new Button { Content = LanguageService.T("Analitica.Paneles.Tramos.DeFabrica", "Dejarlos como de fábrica") };
        // A new row starts as account prefix "6" to "6", optional. It is only in the grid until
        // the ranges are saved.
        anadir.Click += (_, _) => _tramos.Add(new FilaTramo { Desde = "6", Hasta = "6", Uso = (int)UsoDeLaAnalitica.Opcional });
        quitar.Click += (_, _) => QuitarTramo();
        guardarTramos.Click += (_, _) => GuardarTramos();
        defecto.Click += (_, _) => PonerDeFabrica();
        botones.Children.Add(anadir);
        botones.Children.Add(quitar);
        botones.Children.Add(guardarTramos);
        botones.Children.Add(defecto);
        // Buttons docked at the bottom before the grid is added, so the grid, added last, fills
        // the middle.
        DockPanel.SetDock(botones, Dock.Bottom);
        panel.Children.Add(botones);

        // The grid edits FilaTramo objects in place through two-way bindings; single selection is
        // what QuitarTramo removes.
        _rejillaTramos = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _tramos
        };
        _rejillaTramos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Tramos.Col.Desde", "Desde"), Binding = new Avalonia.Data.Binding("Desde") { Mode = Avalonia.Data.BindingMode.TwoWay }, Width = new DataGridLength(120) });
        _rejillaTramos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Tramos.Col.Hasta", "Hasta"), Binding = new Avalonia.Data.Binding("Hasta") { Mode = Avalonia.Data.BindingMode.TwoWay }, Width = new DataGridLength(120) });
        // Read-only text column computed from Uso.
        _rejillaTramos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Tramos.Col.Uso", "Qué hace"), Binding = new Avalonia.Data.Binding("ComoSeDice"), IsReadOnly = true, Width = new DataGridLength(420) });
        // The header spells out the numeric codes that the user types into the Uso column.
        _rejillaTramos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Tramos.Col.Numero", "0 = no, 1 = opcional, 2 = obligatoria"), Binding = new Avalonia.Data.Binding("Uso") { Mode = Avalonia.Data.BindingMode.TwoWay }, Width = new DataGridLength(240) });
        panel.Children.Add(_rejillaTramos);

        return panel;
    }

    /// <summary>
    /// Builds the month-lock tab: help text, a combo of months with "Ninguno" first, a save button
    /// and a status note.
    /// </summary>
    private Control PestanaBloqueo()
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Spacing = 10;

        panel.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Paneles.Bloqueo.Ayuda", "Una vez revisado un mes, se bloquea su analítica para que no cambie: ni los asientos de esos meses que la cambiarían, ni las reglas, ni los repartos, ni el cambio masivo pueden tocarla. Los asientos se siguen pudiendo guardar si su analítica no cambia (por ejemplo, corregir un concepto o una línea de bancos). Se bloquea hasta un mes, incluido; para desbloquear, se elige uno anterior o «Ninguno»."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        var guardar = new Button { Content = LanguageService.T("Analitica.Paneles.Bloqueo.Guardar", "Guardar el bloqueo") };
        guardar.Click += (_, _) => GuardarElBloqueo();
        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Bloqueo.Hasta", "Bloqueada hasta (incluido) :"), VerticalAlignment = VerticalAlignment.Center },
                (_mesBloqueado = new ComboBox { Width = 220 }),
                guardar
            }
        };
        panel.Children.Add(fila);

        _loDelBloqueo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_loDelBloqueo);
        return panel;
    }

    /// <summary>
    /// Reads the locked-up-to month, rebuilds the list of offered months and reports how many
    /// pending entries fall inside the locked span.
    /// </summary>
    private void PintarElBloqueo()
    {
        try
        {
            var bloqueado = _repo.ElUltimoMesBloqueado();
            // The offered months depend on today and on the current lock; the result is kept so
            // GuardarElBloqueo can map the chosen index back to a month.
            _mesesQueSeOfrecen = ReglasBloqueoDeMeses.LosMesesQueSeOfrecen(DateTime.Today, bloqueado);

            // "Ninguno" is added first, so month k of the list is shown at combo index k + 1.
            var textos = new List<string> { LanguageService.T("Analitica.Paneles.Bloqueo.Ninguno", "Ninguno (nada bloqueado)") };
            textos.AddRange(_mesesQueSeOfrecen.Select(ReglasBloqueoDeMeses.ComoSeDiceElMes));

            _mesBloqueado!.ItemsSource = textos;

            if (bloqueado is null)
            {
                _mesBloqueado.SelectedIndex = 0;
            }
            else
            {
                // If the stored month is not among those offered, IndexOf gives -1 and the combo
                // falls back to index 0, "Ninguno".
                var dentro = _mesesQueSeOfrecen.IndexOf(bloqueado.Value);
                _mesBloqueado.SelectedIndex = dentro < 0 ? 0 : dentro + 1;
            }

            var hayQueCambiar = 0;
            // Only when a lock exists is a last locked day returned. The pending entries are then
            // counted from 1 January of that day's year up to that day, on the current axis.
            if (ReglasBloqueoDeMeses.ElUltimoDiaBloqueado(bloqueado) is { } hasta)
            {
                hayQueCambiar = ReglasPanelesDeAnalitica.LosPendientes(
                    _repo.ApuntesConAnalitica(new DateTime(hasta.Year, 1, 1), hasta, _eje.CodEje)).Count;
            }

            _loDelBloqueo!.Text = ReglasBloqueoDeMeses.ComoEsta(bloqueado, hayQueCambiar);
            // Any pending entry inside the locked span turns the note dark red, since those
            // entries can no longer get their analytics changed.
            _loDelBloqueo.Foreground = hayQueCambiar > 0 ? Brushes.DarkRed : Brushes.DarkBlue;
        }
        catch (Exception ex)
        {
            _loDelBloqueo!.Text = ex.Message;
            _loDelBloqueo.Foreground = Brushes.DarkRed;
        }
    }

    /// <summary>
    /// Saves the lock from the combo selection and repaints only the lock tab.
    /// </summary>
    private void GuardarElBloqueo()
    {
        try
        {
            // Combo index minus one gives the position in _mesesQueSeOfrecen. For example, index 3
            // selects month [2]; index 0 ("Ninguno") or -1 (no selection) give a negative
            // position.
            var posicion = _mesBloqueado!.SelectedIndex - 1;
            // A negative or out-of-range position saves null, which removes the lock.
            _repo.BloquearHasta(posicion < 0 || posicion >= _mesesQueSeOfrecen.Count ? null : _mesesQueSeOfrecen[posicion]);
            PintarElBloqueo();
            Estado(LanguageService.T("Analitica.Paneles.Bloqueo.Guardado", "Bloqueo guardado."));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>Lo que hay elegido como «pendiente».</summary>
    private void PintarElCentroPendiente()
    {
        try
        {
            var elegido = _repo.ElCentroPendiente();
            // Stored before the combo is built, so the balance text uses the code just read even
            // if filling the combo then fails.
            _centroPendienteCargado = elegido;
            var textos = new List<string> { LanguageService.T("Analitica.Paneles.Pendiente.Ninguno", "(ninguno)") };
            textos.AddRange(_todosLosCentros.Select(ReglasMaestroDeCentros.ComoSeLlama));
            _centroPendiente!.ItemsSource = textos;

            // Matching goes through ReglasCentroPendiente.EsElPendiente rather than plain string
            // equality. If no centre matches, "(ninguno)" is selected.
            var dentro = _todosLosCentros.FindIndex(c => ReglasCentroPendiente.EsElPendiente(c.CodCentro, elegido));
            _centroPendiente.SelectedIndex = dentro < 0 ? 0 : dentro + 1;

            _loDelPendiente!.Text = ReglasCentroPendiente.ComoEsta(elegido);
            _loDelPendiente.Foreground = Brushes.DarkBlue;
        }
        catch (Exception ex)
        {
            _loDelPendiente!.Text = ex.Message;
            _loDelPendiente.Foreground = Brushes.DarkRed;
        }
    }

    /// <summary>
    /// Saves the centre chosen in the combo as the pending centre, or an empty code for
    /// "(ninguno)".
    /// </summary>
    private void GuardarElCentroPendiente()
    {
        try
        {
            // Index minus one because of the "(ninguno)" item. For example, index 1 gives
            // _todosLosCentros[0]; index 0 or -1 save an empty code.
            var i = _centroPendiente!.SelectedIndex - 1;
            _repo.GuardarElCentroPendiente(i < 0 || i >= _todosLosCentros.Count ? "" : _todosLosCentros[i].CodCentro);
            // A full reload follows, because the pending centre shows up in the pending grid
            // column and in the balance text.
            Cargar();
            Estado(LanguageService.T("Analitica.Paneles.Pendiente.Guardado", "Centro pendiente guardado."));
        }
        catch (Exception ex)
        {
            _loDelPendiente!.Text = ex.Message;
            _loDelPendiente.Foreground = Brushes.DarkRed;
        }
    }

    private void CrearElCentroPendiente()
    {
        try
        {
            // The repository returns the code of the centre it created; that code is shown in the
            // status bar after the reload.
            var cod = _repo.CrearElCentroPendiente();
            Cargar();
            Estado(LanguageService.T("Analitica.Paneles.Pendiente.Creado", "Centro pendiente creado y elegido") + ": " + cod);
        }
        catch (Exception ex)
        {
            _loDelPendiente!.Text = ex.Message;
            _loDelPendiente.Foreground = Brushes.DarkRed;
        }
    }


    /// <summary>
    /// Builds the pending tab: a per-account summary on top and, below it, the grid of entries
    /// whose analytics are not yet complete.
    /// </summary>
    private Control PestanaPendientes()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(6) };

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Paneles.Pendientes.Ayuda", "Apuntes que llevan analítica y todavía no la tienen puesta del todo. No son errores: es el trabajo que falta. Un apunte sin centro se contabiliza y se cierra el mes igual."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 2, 2, 8),
            Opacity = 0.8
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        panel.Children.Add(ayuda);

        // Por cuenta: cuántos apuntes y cuánto está sin centro.
        var porCuenta = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, GridLinesVisibility = DataGridGridLinesVisibility.All, ItemsSource = _porCuenta, Height = 180, Margin = new Thickness(0, 0, 0, 8) };
        porCuenta.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuenta", "Cuenta"), Binding = new Avalonia.Data.Binding("Cuenta"), Width = new DataGridLength(160) });
        porCuenta.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuantos", "Apuntes"), Binding = new Avalonia.Data.Binding("Cuantos"), Width = new DataGridLength(100) });
        porCuenta.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Pendiente", "Pendiente"), Binding = new Avalonia.Data.Binding("Pendiente"), Width = new DataGridLength(160) });
        DockPanel.SetDock(porCuenta, Dock.Top);
        panel.Children.Add(porCuenta);

        _rejillaPendientes = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _pendientes
        };

        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Fecha", "Fecha"), Binding = new Avalonia.Data.Binding("FechaAsiento") { StringFormat = "{0:d}" }, Width = new DataGridLength(110) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Asiento", "Asiento"), Binding = new Avalonia.Data.Binding("Asiento"), Width = new DataGridLength(90) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Apunte", "Apunte"), Binding = new Avalonia.Data.Binding("Apunte"), Width = new DataGridLength(80) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuenta", "Cuenta"), Binding = new Avalonia.Data.Binding("CodCuenta"), Width = new DataGridLength(140) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Descripcion", "Concepto"), Binding = new Avalonia.Data.Binding("Descripcion"), Width = new DataGridLength(300) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Importe", "Importe"), Binding = new Avalonia.Data.Binding("Importe") { StringFormat = "{0:N2}" }, Width = new DataGridLength(110) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Pendiente", "Pendiente"), Binding = new Avalonia.Data.Binding("PorAsignar") { StringFormat = "{0:N2}" }, Width = new DataGridLength(110) });
        _rejillaPendientes.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.EnElPendiente", "En el centro pendiente"), Binding = new Avalonia.Data.Binding("EnElCentroPendiente") { StringFormat = "{0:N2}" }, Width = new DataGridLength(170) });

        // Double click opens the selected entry. The section text is used when it is non-blank;
        // otherwise the numeric section goes through ReglasBajarAlDetalle.LaSeccion.
        _rejillaPendientes.DoubleTapped += (_, _) =>
        {
            if (_rejillaPendientes.SelectedItem is ApunteConAnalitica a)
            {
                AbrirElAsiento(a.FechaAsiento, a.Asiento, (a.SeccionTexto ?? "").Trim().Length > 0 ? a.SeccionTexto!.Trim() : ReglasBajarAlDetalle.LaSeccion(a.Seccion));
            }
        };

        panel.Children.Add(_rejillaPendientes);

        return panel;
    }


    // ---- Centros por usuario -------------------------------------------------

    /// <summary>
    /// Con cada usuario, qué centros puede ver en la analítica. Sale de los usuarios reales
    /// (la tabla de usuarios y de permisos), no de lo que haya en la tabla de asignaciones.
    /// </summary>
    private Control PestanaUsuarios()
    {
        // Builds the users tab: the user combo, the save button, a summary of what the user can
        // see, and a scrolling list of check boxes for groups and centres.
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };

        var arriba = new StackPanel { Spacing = 8 };
        arriba.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Paneles.Usuarios.Ayuda", "Limita lo que un usuario ve en los informes de la analítica (Analítica: informes y el panel resumen) a sus centros. Marca los centros o los grupos (un grupo incluye todos los centros que cuelgan de él). Sin ninguno marcado, el usuario lo ve todo, y un administrador lo ve todo siempre. Qué ventanas puede abrir cada usuario se decide en los permisos. Solo un administrador puede cambiar esto."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Paneles.Usuarios.Usuario", "Usuario :"), VerticalAlignment = VerticalAlignment.Center });
        _usuario = new ComboBox { Width = 260 };
        // Every selection change, including those caused by CargarLosUsuarios refilling the list,
        // repaints the marks.
        _usuario.SelectionChanged += (_, _) => PintarElUsuario();
        fila.Children.Add(_usuario);
        _guardarUsuario = new Button { Content = LanguageService.T("Analitica.Paneles.Usuarios.Guardar", "Guardar sus centros") };
        _guardarUsuario.Click += (_, _) => GuardarElUsuario();
        fila.Children.Add(_guardarUsuario);
        arriba.Children.Add(fila);

        _loQueVe = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkBlue };
        arriba.Children.Add(_loQueVe);
        DockPanel.SetDock(arriba, Dock.Top);
        panel.Children.Add(arriba);

        _marcas = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
        // The check boxes go in a ScrollViewer because there is one for each group and each
        // centre.
        panel.Children.Add(new ScrollViewer { Content = _marcas });
        return panel;
    }

    /// <summary>
    /// Loads groups, stored assignments and the user list, keeps the previous selection where
    /// possible, and repaints.
    /// </summary>
    private void CargarLosUsuarios()
    {
        try
        {
            _grupos = _repo.ObtenerGrupos();
            _asignados = _repo.LosCentrosDeLosUsuarios();
            try
            {
                // Usernames come from the permissions repository: trimmed, blanks dropped,
                // duplicates removed and sorted, both ignoring case.
                _usuarios = new PermisosRepository().ObtenerUsuarios()
                    .Select(u => (u.Usuario ?? "").Trim())
                    .Where(u => u.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(u => u, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                // If the user list cannot be read, the users that already have assignments are
                // offered instead. This fallback list is not sorted, and the error is shown in the
                // status bar while loading goes on.
                _usuarios = _asignados.Select(a => a.Usuario.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                Estado(ex.Message, true);
            }

            // The previously selected name is read before the items are replaced, so a reload
            // keeps the same user selected.
            var antes = _usuario!.SelectedItem as string ?? "";
            _usuario.ItemsSource = _usuarios;
            var dentro = _usuarios.FindIndex(u => string.Equals(u, antes, StringComparison.OrdinalIgnoreCase));
            // The same user is found ignoring case; otherwise the first user is selected, or none
            // when the list is empty.
            _usuario.SelectedIndex = dentro >= 0 ? dentro : _usuarios.Count > 0 ? 0 : -1;
            // Only an administrator can save. With no current user this falls back to false.
            _guardarUsuario!.IsEnabled = AppSession.CurrentUser?.Administrador ?? false;
            // Painted explicitly because the selection index may not change, in which case no
            // SelectionChanged event would be raised.
            PintarElUsuario();
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Rebuilds one check box per group and per centre for the selected user and writes the summary
    /// of what that user sees.
    /// </summary>
    private void PintarElUsuario()
    {
        // The user combo is created and wired before _marcas exists, so a selection change at that
        // point is ignored.
        if (_marcas is null) return;

        var usuario = _usuario!.SelectedItem as string ?? "";
        // Codes stored for this user; both group codes and centre codes can appear.
        var suyos = ReglasCentrosDelUsuario.LosSuyos(usuario, _asignados);
        var admin = AppSession.CurrentUser?.Administrador ?? false;

        // Each box keeps its trimmed code in Tag for GuardarElUsuario. It is ticked when the user
        // has that code, ignoring case, and is editable only for an administrator.
        CheckBox Marca(string codigo, string texto) => new CheckBox
        {
            Content = texto,
            Tag = codigo,
            IsChecked = suyos.Contains(codigo, StringComparer.OrdinalIgnoreCase),
            IsEnabled = admin
        };

        _marcas.Children.Clear();
        // Groups are listed first, then centres, each sorted by code ignoring case.
        foreach (var g in _grupos.OrderBy(g => g.CodGrupo, StringComparer.OrdinalIgnoreCase))
        {
            _marcas.Children.Add(Marca(g.CodGrupo.Trim(),
                LanguageService.T("Analitica.Paneles.Usuarios.Grupo", "Grupo") + " " + g.CodGrupo.Trim() +
                (string.IsNullOrWhiteSpace(g.Nombre) ? "" : " — " + g.Nombre.Trim())));
        }
        foreach (var c in _todosLosCentros.OrderBy(c => c.CodCentro, StringComparer.OrdinalIgnoreCase))
        {
            _marcas.Children.Add(Marca(c.CodCentro.Trim(), ReglasMaestroDeCentros.ComoSeLlama(c)));
        }

        // A null result means the user is not limited; otherwise the returned set is described in
        // words. With no user selected the summary stays empty.
        var queVe = ReglasCentrosDelUsuario.LosQuePuedeVer(usuario, false, _asignados, _todosLosCentros, _grupos);
        _loQueVe!.Text = usuario.Length == 0
            ? ""
            : queVe is null
                ? LanguageService.T("Analitica.Paneles.Usuarios.Todo", "Este usuario ve todos los centros.")
                : ReglasCentrosDelUsuario.LoQueSeDice(queVe);
        // For a non-administrator the note is appended even when the summary is empty.
        if (!admin)
        {
            _loQueVe.Text += "  " + LanguageService.T("Analitica.Paneles.Usuarios.NoAdmin", "(Solo un administrador puede cambiarlo.)");
        }
    }

    /// <summary>
    /// Saves the ticked codes for the selected user, then reloads only the assignments and repaints
    /// this tab.
    /// </summary>
    private void GuardarElUsuario()
    {
        try
        {
            var usuario = _usuario!.SelectedItem as string ?? "";
            // Group and centre boxes are collected together, so the saved list mixes both kinds of
            // code. Boxes without a code are skipped.
            var marcados = _marcas!.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked == true)
                .Select(c => c.Tag as string ?? "")
                .Where(c => c.Length > 0)
                .ToList();

            _repo.GuardarLosCentrosDeUnUsuario(usuario, marcados);
            // Only the assignments are re-read; the rest of the window is not reloaded.
            _asignados = _repo.LosCentrosDeLosUsuarios();
            PintarElUsuario();
            Estado(LanguageService.T("Analitica.Paneles.Usuarios.Guardado", "Centros del usuario guardados") + ": " + usuario);
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }


    // ---- Historial ----------------------------------------------------------

    private Control PestanaHistorial()
    {
        // Builds the change-log tab: help text, three filter boxes with a result count, and a
        // read-only grid of changes.
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(6) };

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Paneles.Historial.Ayuda", "Cada vez que cambia la analítica de un apunte que ya existía queda aquí quién lo hizo, cuándo, con qué (el asiento, el cambio masivo, una regla, una plantilla, el arranque o el borrado del asiento) y qué tenía antes. Salen los apuntes del periodo de arriba. Los asientos nuevos no salen: no había un antes. Los repartos de fin de mes tampoco: tienen su propia lista y se deshacen enteros. Doble clic abre el asiento."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 2, 2, 8),
            Opacity = 0.8
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        panel.Children.Add(ayuda);

        var filtros = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Historial.Centro", "Centro :"), VerticalAlignment = VerticalAlignment.Center },
                (_filtroCentro = new TextBox { Width = 120 }),
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Historial.Usuario", "Usuario :"), VerticalAlignment = VerticalAlignment.Center },
                (_filtroUsuario = new TextBox { Width = 140 }),
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Historial.Asiento", "Asiento nº :"), VerticalAlignment = VerticalAlignment.Center },
                (_filtroAsiento = new TextBox { Width = 90 }),
                (_cuantosHistorial = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) })
            }
        };
        // Each filter re-runs PintarElHistorial on every keystroke, working on the list already
        // loaded in memory.
        foreach (var caja in new[] { _filtroCentro!, _filtroUsuario!, _filtroAsiento! })
        {
            caja.TextChanged += (_, _) => PintarElHistorial();
        }
        DockPanel.SetDock(filtros, Dock.Top);
        panel.Children.Add(filtros);

        var rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _historial
        };
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Historial.Col.Cuando", "Cuándo"), Binding = new Avalonia.Data.Binding("Cuando"), Width = new DataGridLength(140) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Historial.Col.Usuario", "Quién"), Binding = new Avalonia.Data.Binding("Usuario"), Width = new DataGridLength(110) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Historial.Col.Motivo", "Con qué"), Binding = new Avalonia.Data.Binding("Motivo"), Width = new DataGridLength(150) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Fecha", "Fecha"), Binding = new Avalonia.Data.Binding("FechaAsiento") { StringFormat = "{0:d}" }, Width = new DataGridLength(100) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Asiento", "Asiento"), Binding = new Avalonia.Data.Binding("Asiento"), Width = new DataGridLength(80) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Apunte", "Apunte"), Binding = new Avalonia.Data.Binding("Apunte"), Width = new DataGridLength(70) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Historial.Col.Antes", "Antes"), Binding = new Avalonia.Data.Binding("Antes"), Width = new DataGridLength(220) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Historial.Col.Despues", "Después"), Binding = new Avalonia.Data.Binding("Despues"), Width = new DataGridLength(220) });
        rejilla.DoubleTapped += (_, _) =>
        {
            if (rejilla.SelectedItem is FilaHistorial f)
            {
                // History rows hold only the numeric section, so the section is always derived
                // through LaSeccion.
                AbrirElAsiento(f.FechaAsiento, f.Asiento, ReglasBajarAlDetalle.LaSeccion(f.Seccion));
            }
        };

        panel.Children.Add(rejilla);
        return panel;
    }

    /// <summary>
    /// Reads the change log for the period; on failure it uses an empty list so the grid is cleared
    /// and the count shows zero.
    /// </summary>
    private void CargarElHistorial()
    {
        try
        {
            _historialCargado = _repo.ElHistorial(Desde, Hasta);
        }
        catch (Exception ex)
        {
            _historialCargado = new List<CambioDeAnalitica>();
            Estado(ex.Message, true);
        }
        // Called outside the try, so painting happens whether or not the load worked.
        PintarElHistorial();
    }

    private void PintarElHistorial()
    {
        // Text that is not a whole number, such as "12a", leaves asiento at 0, exactly as an empty
        // box does; how 0 filters is decided by LosQueSeEnsenan.
        int.TryParse((_filtroAsiento!.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var asiento);
        // The centre and user filters are passed as raw text; matching is left to
        // ReglasHistorialAnalitica.
        var seEnsenan = ReglasHistorialAnalitica.LosQueSeEnsenan(_historialCargado, _filtroCentro!.Text, _filtroUsuario!.Text, asiento);
        var sinCentro = LanguageService.T("Analitica.Paneles.Historial.SinCentro", "(sin centro)");

        // The bound collection is cleared and refilled, so the grid always shows the current
        // filter result.
        _historial.Clear();
        foreach (var c in seEnsenan)
        {
            _historial.Add(new FilaHistorial
            {
                Cuando = c.Cuando?.ToString("g", CultureInfo.CurrentCulture) ?? "",
                Usuario = c.Usuario,
                Motivo = ComoSeDiceElMotivo(c.Motivo),
                FechaAsiento = c.FechaAsiento,
                Asiento = c.Asiento,
                Seccion = c.Seccion,
                Apunte = c.Apunte,
                Antes = c.Motivo == PorQueCambioLaAnalitica.FechaAnalitica
                    ? LaFechaYSusMeses(c.FechaAnaliticaAnterior, c.MesesAnterior)
                    : ReglasHistorialAnalitica.ComoSeDiceUnLado(c.CentroAnterior, c.RepartoAnterior, sinCentro, null),
                Despues = c.Motivo == PorQueCambioLaAnalitica.FechaAnalitica
                    ? LaFechaYSusMeses(c.FechaAnaliticaNueva, c.MesesNuevo)
                    : ReglasHistorialAnalitica.ComoSeDiceUnLado(c.CentroNuevo, c.RepartoNuevo, sinCentro, null)
            });
        }

        // The count is of the filtered rows, not of everything loaded.
        _cuantosHistorial!.Text = LanguageService.T("Analitica.Paneles.Historial.Cuantos", "Cambios") + $": {seEnsenan.Count}";
    }

    /// <summary>
    /// Formats a date and adds the number of months only when it is above one. For example, 3
    /// months gives "date, en 3 meses", while 1 or 0 months give the date alone.
    /// </summary>
    private static string LaFechaYSusMeses(DateTime? fecha, int meses)
    {
        var texto = ReglasHistorialAnalitica.ComoSeDiceLaFecha(fecha, null);
        if (meses <= 1) return texto;
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Meses.Historial", "{0}, en {1} meses"), texto, meses);
    }

    /// <summary>
    /// Turns the stored reason into display text; null or any value not listed shows
    /// "(desconocido)".
    /// </summary>
    private static string ComoSeDiceElMotivo(PorQueCambioLaAnalitica? motivo) => motivo switch
    {
        PorQueCambioLaAnalitica.CambioMasivo => LanguageService.T("Analitica.Paneles.Historial.Motivo.CambioMasivo", "Cambio masivo"),
        PorQueCambioLaAnalitica.Asiento => LanguageService.T("Analitica.Paneles.Historial.Motivo.Asiento", "Asiento modificado"),
        PorQueCambioLaAnalitica.AsientoBorrado => LanguageService.T("Analitica.Paneles.Historial.Motivo.AsientoBorrado", "Asiento borrado"),
        PorQueCambioLaAnalitica.Regla => LanguageService.T("Analitica.Paneles.Historial.Motivo.Regla", "Regla recalculada"),
        PorQueCambioLaAnalitica.Plantilla => LanguageService.T("Analitica.Paneles.Historial.Motivo.Plantilla", "Plantilla aplicada"),
        PorQueCambioLaAnalitica.Arranque => LanguageService.T("Analitica.Paneles.Historial.Motivo.Arranque", "Arranque con datos"),
        PorQueCambioLaAnalitica.Importacion => LanguageService.T("Analitica.Paneles.Historial.Motivo.Importacion", "Importada de un fichero"),
        PorQueCambioLaAnalitica.FechaAnalitica => LanguageService.T("Analitica.Paneles.Historial.Motivo.FechaAnalitica", "Fecha analítica cambiada"),
        _ => LanguageService.T("Analitica.Paneles.Historial.Motivo.Desconocido", "(desconocido)")
    };

    /// <summary>
    /// Checks whether the entry can be opened and, if so, opens it in its own non-modal window.
    /// </summary>
    private void AbrirElAsiento(DateTime fecha, int asiento, string seccion)
    {
        // A non-empty text is the reason it cannot be opened; it is shown as an error and no
        // window opens.
        var porQueNo = ReglasBajarAlDetalle.PorQueNoSeAbreElAsiento(asiento);
        if (porQueNo.Length > 0)
        {
            Estado(porQueNo, true);
            return;
        }

        try
        {
            new AsientosWindow(fecha, asiento, seccion).Show();
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Builds the balance tab: a monospaced summary text and, docked below it, a grid of entries
    /// that do not balance.
    /// </summary>
    private Control PestanaCuadre()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(6) };

        _resumen = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4),
            FontFamily = new FontFamily("Consolas, monospace")
        };

        // Lo que no cuadra, para saber qué apuntes mirar. Si no hay, la rejilla no se pinta.
        _rejillaDescuadrados = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _descuadrados,
            IsVisible = false,
            MaxHeight = 280,
            Margin = new Thickness(4, 8, 4, 4)
        };
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Fecha", "Fecha"), Binding = new Avalonia.Data.Binding("FechaAsiento") { StringFormat = "{0:d}" }, Width = new DataGridLength(110) });
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Asiento", "Asiento"), Binding = new Avalonia.Data.Binding("Asiento"), Width = new DataGridLength(90) });
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Apunte", "Apunte"), Binding = new Avalonia.Data.Binding("Apunte"), Width = new DataGridLength(80) });
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuenta", "Cuenta"), Binding = new Avalonia.Data.Binding("CodCuenta"), Width = new DataGridLength(140) });
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Descripcion", "Concepto"), Binding = new Avalonia.Data.Binding("Descripcion"), Width = new DataGridLength(300) });
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Importe", "Importe"), Binding = new Avalonia.Data.Binding("Importe") { StringFormat = "{0:N2}" }, Width = new DataGridLength(110) });
        _rejillaDescuadrados.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Imputado", "Imputado"), Binding = new Avalonia.Data.Binding("Imputado") { StringFormat = "{0:N2}" }, Width = new DataGridLength(110) });
        _rejillaDescuadrados.DoubleTapped += (_, _) =>
        {
            if (_rejillaDescuadrados.SelectedItem is ApunteConAnalitica a)
            {
                AbrirElAsiento(a.FechaAsiento, a.Asiento, (a.SeccionTexto ?? "").Trim().Length > 0 ? a.SeccionTexto!.Trim() : ReglasBajarAlDetalle.LaSeccion(a.Seccion));
            }
        };
        // Docked at the bottom before the scrolling summary is added, so the summary fills the
        // rest of the tab.
        DockPanel.SetDock(_rejillaDescuadrados, Dock.Bottom);
        panel.Children.Add(_rejillaDescuadrados);

        panel.Children.Add(new ScrollViewer { Content = _resumen });
        return panel;
    }

    /// <summary>
    /// Builds the bulk-change tab: moving imputations from one centre to another, and setting the
    /// analytics date on a block of entries.
    /// </summary>
    private Control PestanaCambio()
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Spacing = 10;

        panel.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Paneles.Cambio.Ayuda", "Mueve de un centro a otro todas las imputaciones del periodo de arriba. Cada una queda anotada en el historial, con de dónde venía y a dónde ha ido."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Cambio.Origen", "Mover lo de :"), VerticalAlignment = VerticalAlignment.Center },
                (_origen = new ComboBox { Width = 260 }),
                new TextBlock { Text = LanguageService.T("Analitica.Paneles.Cambio.Destino", "al centro :"), VerticalAlignment = VerticalAlignment.Center },
                (_destino = new ComboBox { Width = 260 })
            }
        };
        // Changing either centre recounts what would be moved.
        _origen.SelectionChanged += (_, _) => ContarLoQueSeMueve();
        _destino.SelectionChanged += (_, _) => ContarLoQueSeMueve();
        panel.Children.Add(fila);

        _loQueSeMueve = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(_loQueSeMueve);

        var mover = new Button { Content = LanguageService.T("Analitica.Paneles.Cambio.Mover", "Mover") };
        mover.Click += async (_, _) =>
        {
            // The count is refreshed before asking, so the confirmation text matches the current
            // selection and period.
            ContarLoQueSeMueve();
            // The confirmation shows the count text plus a note that there is no undo. Mover runs
            // when the user confirms, or straight away when that text is empty, which happens when
            // no origin centre is chosen.
            if (string.IsNullOrEmpty(_loQueSeMueve.Text) || await ConfirmarAnalitica.SeguroConTexto(this, _loQueSeMueve!.Text + " " + LanguageService.T("Analitica.Confirmar.MoverSinBoton", "No hay un botón para deshacerlo.")))
            {
                Mover();
            }
        };
        panel.Children.Add(mover);

        // Poner la fecha analítica a apuntes concretos. Con la fecha en blanco, vuelven a la de su asiento.
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Fecha.Bloque.Titulo", "Fecha analítica en bloque"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
        panel.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Fecha.Bloque.Ayuda", "Para los apuntes contabilizados en el periodo de arriba: pone la fecha a la que cuentan en la analítica. Con la fecha en blanco, vuelven a la de su asiento.") + " " +
                   LanguageService.T("Analitica.Meses.Bloque", "Los apuntes repartidos en varios meses no se tocan: se corrigen en su asiento."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        var filaBloque = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Analitica.Fecha.Bloque.Centro", "Centro (opcional):"), VerticalAlignment = VerticalAlignment.Center },
                (_bloqueCentro = new ComboBox { Width = 240 }),
                new TextBlock { Text = LanguageService.T("Analitica.Fecha.Bloque.Cuenta", "Cuenta que empieza por:"), VerticalAlignment = VerticalAlignment.Center },
                (_bloqueCuenta = new TextBox { Width = 110 }),
                new TextBlock { Text = LanguageService.T("Analitica.Fecha.Etiqueta", "Fecha analítica:"), VerticalAlignment = VerticalAlignment.Center },
                (_bloqueFecha = new CalendarDatePicker { Width = 130 })
            }
        };
        // The block is recounted when the centre changes and when the account box loses focus, not
        // on every keystroke.
        _bloqueCentro.SelectionChanged += (_, _) => ContarElBloque();
        _bloqueCuenta.LostFocus += (_, _) => ContarElBloque();
        panel.Children.Add(filaBloque);

        _bloqueCoge = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_bloqueCoge);

        var aplicar = new Button { Content = LanguageService.T("Analitica.Fecha.Bloque.Aplicar", "Poner la fecha") };
        aplicar.Click += async (_, _) =>
        {
            // Recounted first so the confirmation shows the current number and amount.
            ContarElBloque();
            if (await ConfirmarAnalitica.SeguroConTexto(this, _bloqueCoge.Text ?? ""))
            {
                PonerLaFechaEnBloque();
            }
        };
        panel.Children.Add(aplicar);

        return panel;
    }


    /// <summary>
    /// Para no empezar con una pantalla vacía: con lo que ya se ha escrito en la contabilidad,
    /// sin imputar nada a ningún centro que no se sepa.
    /// </summary>
    private Control PestanaArranque()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(6) };

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Arranque.Ayuda", "Para no empezar con una pantalla vacía. Lo de abajo mira lo que ya tienes escrito y rellena la analítica de los años anteriores: nada de esto inventa un dato, y solo toca los apuntes que no tienen NADA imputado. Se puede volver a pasar sin duplicar."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 2, 2, 8),
            Opacity = 0.85
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        panel.Children.Add(ayuda);

        var cabeceraUno = new TextBlock
        {
            Text = LanguageService.T("Analitica.Arranque.Secciones", "1 · Un centro por cada Sección, y los apuntes de esos años imputados a la suya"),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(2, 4, 2, 4)
        };
        DockPanel.SetDock(cabeceraUno, Dock.Top);
        panel.Children.Add(cabeceraUno);

        var rejillaCentros = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _centrosNuevos,
            Height = 170,
            Margin = new Thickness(0, 0, 0, 6)
        };
        rejillaCentros.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Arranque.Col.Centro", "Centro que saldría"), Binding = new Avalonia.Data.Binding("Centro"), Width = new DataGridLength(300) });
        rejillaCentros.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Arranque.Col.Seccion", "De la sección"), Binding = new Avalonia.Data.Binding("Seccion"), Width = new DataGridLength(120) });
        rejillaCentros.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuantos", "Apuntes"), Binding = new Avalonia.Data.Binding("Apuntes"), Width = new DataGridLength(100) });
        rejillaCentros.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Importe", "Importe"), Binding = new Avalonia.Data.Binding("Importe"), Width = new DataGridLength(150) });
        rejillaCentros.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Arranque.Col.YaEstaba", "¿Ya existe?"), Binding = new Avalonia.Data.Binding("YaEstaba"), Width = new DataGridLength(110) });
        DockPanel.SetDock(rejillaCentros, Dock.Top);
        // Step one's parts are all docked at the top in order, and step two's button is docked at
        // the bottom, so the proposals grid, added last, fills the middle.
        panel.Children.Add(rejillaCentros);

        _loQueSaldria = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 6) };
        DockPanel.SetDock(_loQueSaldria, Dock.Top);
        panel.Children.Add(_loQueSaldria);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 0, 2, 10) };
        var hacerlo = new Button { Content = LanguageService.T("Analitica.Arranque.Hacerlo", "Crear los centros e imputar") };
        hacerlo.Click += async (_, _) =>
        {
            // The key and default text are passed to ConfirmarAnalitica.Seguro; the start-up runs
            // only if it returns true.
            if (await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.Arrancar", "Se crean los centros de la lista y se imputan los apuntes del periodo que no tienen nada imputado.")) ArrancarDesdeLasSecciones();
        };
        botones.Children.Add(hacerlo);
        DockPanel.SetDock(botones, Dock.Top);
        panel.Children.Add(botones);

        var cabecera = new TextBlock
        {
            Text = LanguageService.T("Analitica.Arranque.Propuestas", "2 · Y lo que falta, mirando con qué centro has usado cada cuenta hasta ahora"),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(2, 4, 2, 4)
        };
        DockPanel.SetDock(cabecera, Dock.Top);
        panel.Children.Add(cabecera);

        var botonesDos = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 6, 2, 2) };
        var aplicar = new Button { Content = LanguageService.T("Analitica.Arranque.Aplicar", "Imputar las marcadas") };
        aplicar.Click += async (_, _) =>
        {
            if (await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.Propuestas", "Se imputan los apuntes pendientes de las cuentas marcadas."))
                AplicarPropuestas();
        };
        botonesDos.Children.Add(aplicar);
        DockPanel.SetDock(botonesDos, Dock.Bottom);
        panel.Children.Add(botonesDos);

        var rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _propuestas
        };
        // The tick column is the only editable one in this grid, bound two-way to Marcada.
        rejilla.Columns.Add(new DataGridCheckBoxColumn { Header = LanguageService.T("Analitica.Arranque.Col.Marcar", "Hacerlo"), Binding = new Avalonia.Data.Binding("Marcada") { Mode = Avalonia.Data.BindingMode.TwoWay }, Width = new DataGridLength(80) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Cuenta", "Cuenta"), Binding = new Avalonia.Data.Binding("Cuenta"), IsReadOnly = true, Width = new DataGridLength(150) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Arranque.Col.AlCentro", "Al centro"), Binding = new Avalonia.Data.Binding("Centro"), IsReadOnly = true, Width = new DataGridLength(220) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Arranque.Col.Pruebas", "Porque hasta ahora"), Binding = new Avalonia.Data.Binding("Pruebas"), IsReadOnly = true, Width = new DataGridLength(190) });
        rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Paneles.Col.Pendiente", "Pendiente"), Binding = new Avalonia.Data.Binding("Pendiente"), IsReadOnly = true, Width = new DataGridLength(160) });

        panel.Children.Add(rejilla);
        return panel;
    }


    /// <summary>
    /// Lo que hay y lo que saldría de pulsar, sin tocar nada: cuántos centros de cada sección
    /// se crearían y cuántos apuntes quedarían imputados.
    /// </summary>
    private void PintarElArranque(List<ApunteConAnalitica> apuntes)
    {
        // Only the entries that ReglasArranqueDeAnalitica allows to be touched feed both the
        // section centres and the proposals.
        var solos = ReglasArranqueDeAnalitica.LosQueSePuedenTocar(apuntes);

        _centrosNuevos.Clear();
        var nombres = _repo.NombresDeLasSecciones();
        // Existing centres of the current axis are passed so each proposed centre can be marked as
        // already existing or new.
        var centros = ReglasArranqueDeAnalitica.CentrosDesdeLasSecciones(solos, nombres, _centros);
        foreach (var c in centros)
        {
            _centrosNuevos.Add(new FilaCentroNuevo
            {
                Centro = $"{c.CodCentro} — {c.Nombre}".Trim(' ', '—'),
                Seccion = c.DeQueSeccion,
                Apuntes = c.Apuntes,
                Importe = c.Importe.ToString("N2", CultureInfo.CurrentCulture) + " €",
                YaEstaba = c.YaEstaba ? LanguageService.T("Analitica.Arranque.Si", "sí, no se crea") : LanguageService.T("Analitica.Arranque.No", "se crea")
            });
        }

        // An empty centre list means nothing to start. Otherwise the summary gets the number of
        // centres to create (those not already there), the total entries and the total amount.
        _loQueSaldria!.Text = centros.Count == 0
            ? LanguageService.T("Analitica.Arranque.NadaQueHacer", "No hay ningún apunte sin imputar en este periodo: no hay nada que arrancar.")
            : ReglasArranqueDeAnalitica.LoQueSeVaAHacer(
                centros.Count(c => !c.YaEstaba),
                centros.Sum(c => c.Apuntes),
                centros.Sum(c => c.Importe));

        _propuestas.Clear();
        // The period's existing imputations on this axis are the evidence the account proposals
        // are built from.
        var hechas = _repo.ImputacionesDelPeriodo(Desde, Hasta, _eje.CodEje);
        foreach (var p in ReglasArranqueDeAnalitica.PropuestasPorCuenta(hechas, solos))
        {
            // Proposals that cannot be applied are left out of the grid entirely.
            if (!ReglasArranqueDeAnalitica.SePuedeAplicar(p)) continue;
            _propuestas.Add(new FilaPropuesta
            {
                Marcada = false,
                Cuenta = p.CodCuenta,
                Centro = p.CodCentro,
                Pruebas = ReglasArranqueDeAnalitica.LasPruebas(p),
                Pendiente = $"{p.Pendientes} · {p.ImportePendiente.ToString("N2", CultureInfo.CurrentCulture)} €",
                Veces = p.Veces,
                DeCuantas = p.DeCuantas,
                Pendientes = p.Pendientes
            });
        }
    }

    /// <summary>
    /// Runs the section start-up for the period and axis, reloads, and reports the counts as
    /// "centres / entries", for example "3 / 120".
    /// </summary>
    private void ArrancarDesdeLasSecciones()
    {
        try
        {
            var (creados, apuntes) = _repo.ArrancarDesdeLasSecciones(Desde, Hasta, _eje.CodEje);
            Cargar();
            Estado(LanguageService.T("Analitica.Arranque.Hecho", "Centros creados e imputaciones hechas") + $": {creados} / {apuntes}");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Applies the ticked proposals for the current period and axis, then reloads and reports how
    /// many imputations were made.
    /// </summary>
    private void AplicarPropuestas()
    {
        try
        {
            // Each ticked row is turned back into a PropuestaPorCuenta with the counts it was
            // shown with.
            var marcadas = _propuestas.Where(f => f.Marcada)
                .Select(f => new PropuestaPorCuenta
                {
                    CodCuenta = f.Cuenta,
                    CodCentro = f.Centro,
                    Veces = f.Veces,
                    DeCuantas = f.DeCuantas,
                    Pendientes = f.Pendientes
                })
                .ToList();

            // With nothing ticked, an error is shown and the repository is not called.
            if (marcadas.Count == 0)
            {
                Estado(LanguageService.T("Analitica.Arranque.NingunaMarcada", "No has marcado ninguna."), true);
                return;
            }

            var hechas = _repo.AplicarPropuestas(marcadas, Desde, Hasta, _eje.CodEje);
            Cargar();
            Estado(LanguageService.T("Analitica.Arranque.Imputadas", "Imputaciones hechas") + $": {hechas}");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }


    // ---- Carga y cuadre ------------------------------------------------------

    private DateTime Desde => _desde!.SelectedDate?.Date ?? new DateTime(DateTime.Today.Year, 1, 1);

    /// <summary>
    /// Both Desde and Hasta fall back to 1 January of this year and today when a picker has no
    /// date, and drop any time part.
    /// </summary>
    private DateTime Hasta => _hasta!.SelectedDate?.Date ?? DateTime.Today;

    /// <summary>
    /// Full reload: the switch, ranges, centres and combos, pending centre, lock, period entries
    /// and every view built from them, history and users. An exception stops the remaining steps
    /// and shows its message; the parts already refreshed keep their new content.
    /// </summary>
    private void Cargar()
    {
        try
        {
            PintarElInterruptor();

            // Ranges are re-read from storage, so any unsaved grid edits are discarded on every
            // reload.
            _tramos.Clear();
            foreach (var rango in AccessAnaliticaRepository.RangosDeLaEmpresa())
            {
                _tramos.Add(new FilaTramo { Desde = rango.Desde, Hasta = rango.Hasta, Uso = (int)rango.Uso });
            }

            // The axis must be loaded before it filters the centres and before CodEje is used
            // below.
            _eje.Cargar(_repo);
            _todosLosCentros = _repo.ObtenerCentros();
            _centros = _eje.SoloLosDelEje(_todosLosCentros);
            // One array of names goes to all three centre combos, so their indices line up with
            // _centros for CodigoDe.
            var nombres = _centros.Select(ReglasMaestroDeCentros.ComoSeLlama).ToArray();
            _origen!.ItemsSource = nombres;
            _destino!.ItemsSource = nombres;
            _bloqueCentro!.ItemsSource = nombres;

            // Must come after _todosLosCentros is filled, and before PintarElCuadre, which reads
            // the code this call stores.
            PintarElCentroPendiente();
            PintarElBloqueo();

            // Entries are read once and the same list feeds the pending, per-account, balance,
            // mismatch and start-up views.
            var apuntes = _repo.ApuntesConAnalitica(Desde, Hasta, _eje.CodEje);

            _pendientes.Clear();
            foreach (var a in ReglasPanelesDeAnalitica.LosPendientes(apuntes))
            {
                _pendientes.Add(a);
            }

            _porCuenta.Clear();
            foreach (var (cuenta, cuantos, pendiente) in ReglasPanelesDeAnalitica.PendientePorCuenta(apuntes))
            {
                _porCuenta.Add(new FilaPorCuenta { Cuenta = cuenta, Cuantos = cuantos, Pendiente = pendiente.ToString("N2", CultureInfo.CurrentCulture) });
            }

            PintarElCuadre(ReglasPanelesDeAnalitica.ElCuadre(apuntes));

            _descuadrados.Clear();
            foreach (var a in ReglasPanelesDeAnalitica.LosDescuadrados(apuntes))
            {
                _descuadrados.Add(a);
            }
            // The mismatch grid is shown only when something does not balance.
            _rejillaDescuadrados!.IsVisible = _descuadrados.Count > 0;

            PintarElArranque(apuntes);
            // Recounts of the bulk-change and block views run after the combos have new items.
            ContarLoQueSeMueve();
            ContarElBloque();
            CargarElHistorial();
            // Users are reloaded last, after _todosLosCentros, which the check boxes list.
            CargarLosUsuarios();

            Estado(LanguageService.T("Analitica.Paneles.Cargado", "Apuntes del periodo con analítica") + $": {apuntes.Count}");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Writes the balance summary as plain text and colours it by whether everything balances.
    /// </summary>
    private void PintarElCuadre(ResumenDelCuadre cuadre)
    {
        // Every amount uses two decimals in the current culture followed by a euro sign.
        static string Dinero(decimal importe) => importe.ToString("N2", CultureInfo.CurrentCulture) + " €";

        var texto = new StringBuilder();
        texto.AppendLine(LanguageService.T("Analitica.Paneles.Cuadre.Apuntes", "Apuntes del periodo que llevan analítica") + ": " + cuadre.Apuntes);
        texto.AppendLine();
        texto.AppendLine(LanguageService.T("Analitica.Paneles.Cuadre.Contabilidad", "En la contabilidad") + ": " + Dinero(cuadre.EnLaContabilidad));
        texto.AppendLine(LanguageService.T("Analitica.Paneles.Cuadre.Analitica", "En la analítica") + ":    " + Dinero(cuadre.EnLaAnalitica));
        texto.AppendLine(LanguageService.T("Analitica.Paneles.Cuadre.Pendiente", "Falta por imputar") + ":  " + Dinero(cuadre.Pendiente));
        texto.AppendLine();
        texto.AppendLine(LanguageService.T("Analitica.Paneles.Cuadre.SinNada", "Sin nada imputado") + ": " + cuadre.SinNada);
        texto.AppendLine(LanguageService.T("Analitica.Paneles.Cuadre.AMedias", "Con algo, pero no todo") + ": " + cuadre.AMedias);

        // Returns an empty text when there is nothing to say about the pending centre, in which
        // case nothing is added.
        var enElPendiente = ReglasCentroPendiente.LoQueHayEnElPendiente(_centroPendienteCargado, cuadre.EnElCentroPendiente, cuadre.ApuntesEnElCentroPendiente);
        if (enElPendiente.Length > 0)
        {
            texto.AppendLine(enElPendiente);
        }

        // A separate query for amounts posted in one period but counted in another by their
        // analytics date. The block appears only when HayAlgo is true.
        var otros = _repo.LoDeOtrosPeriodosEn(Desde, Hasta, _eje.CodEje);
        if (otros.HayAlgo)
        {
            texto.AppendLine();
            texto.AppendLine(LanguageService.T("Analitica.Fecha.Cuadre.Titulo", "Gasto de otro periodo (por su fecha analítica)"));
            texto.AppendLine(LanguageService.T("Analitica.Fecha.Cuadre.Entra", "Contabilizado en otro periodo y contado aquí") + ": " + Dinero(otros.Entra));
            texto.AppendLine(LanguageService.T("Analitica.Fecha.Cuadre.Sale", "Contabilizado aquí y contado en otro periodo") + ": " + Dinero(otros.Sale));
            // The figure from LoQueDicenLosInformes, fed with the analytics total, is shown with
            // its sign flipped.
            texto.AppendLine(LanguageService.T("Analitica.Fecha.Cuadre.Informes", "Lo que dicen los informes de este periodo") + ": " + Dinero(-otros.LoQueDicenLosInformes(cuadre.EnLaAnalitica)));
        }

        // Any imputations whose section could not be told apart add a warning with their count.
        var sinAclarar = _repo.ImputacionesConLaSeccionSinAclarar();
        if (sinAclarar > 0)
        {
            texto.AppendLine();
            texto.AppendLine(string.Format(LanguageService.T("Analitica.Secciones.SinAclarar", "⚠ {0} imputaciones de asientos con el mismo número en dos secciones no se han podido separar. Están en la sección 0 y sus apuntes salen como pendientes: revísalas antes de volver a imputar."), sinAclarar));
        }

        texto.AppendLine();
        // The mismatch count in brackets belongs to the "DESCUADRA" branch only, because string
        // concatenation binds tighter than the conditional operator.
        texto.AppendLine(cuadre.Cuadra
            ? LanguageService.T("Analitica.Paneles.Cuadre.Bien", "Cuadra. Lo que falta por imputar es trabajo pendiente, no un error: ningún apunte tiene imputado de más ni con el signo cambiado.")
            : LanguageService.T("Analitica.Paneles.Cuadre.Mal", "DESCUADRA. Hay apuntes con más imputado que su importe, o con el signo al revés. Eso no se arregla imputando más: hay algo mal escrito.") + " (" + cuadre.Descuadrados + ")");

        _resumen!.Text = texto.ToString();
        // Blue when it balances, dark red when it does not.
        _resumen.Foreground = cuadre.Cuadra ? Brushes.DarkBlue : Brushes.DarkRed;
    }


    /// <summary>
    /// Removes the selected row from the in-memory list only; storage changes when the ranges are
    /// saved.
    /// </summary>
    private void QuitarTramo()
    {
        if (_rejillaTramos!.SelectedItem is FilaTramo fila)
        {
            _tramos.Remove(fila);
        }
    }

    /// <summary>
    /// Replaces the grid with the factory ranges; nothing is saved until GuardarTramos.
    /// </summary>
    private void PonerDeFabrica()
    {
        _tramos.Clear();
        foreach (var rango in ReglasAnalitica.RangosDeFabrica())
        {
            _tramos.Add(new FilaTramo { Desde = rango.Desde, Hasta = rango.Hasta, Uso = (int)rango.Uso });
        }
    }

    /// <summary>
    /// Saves the whole grid as the company's ranges, then reloads so the grid shows what was
    /// stored.
    /// </summary>
    private void GuardarTramos()
    {
        try
        {
            // Desde and Hasta go as typed, and the int Uso is cast back to the enum. For example 2
            // gives the third member, which the column header calls mandatory.
            var rangos = _tramos.Select(f => new RangoDeCuentasAnaliticas
            {
                Desde = f.Desde,
                Hasta = f.Hasta,
                Uso = (UsoDeLaAnalitica)f.Uso
            }).ToList();

            _repo.GuardarRangos(rangos);
            Cargar();
            Estado(LanguageService.T("Analitica.Paneles.Tramos.Guardados", "Tramos guardados."));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }


    // ---- Cambio masivo ----------------------------------------------------

    /// <summary>El código del centro que hay elegido en una caja, o vacío si no hay.</summary>
    private string CodigoDe(ComboBox caja)
    {
        var i = caja.SelectedIndex;
        return i < 0 || i >= _centros.Count ? "" : (_centros[i].CodCentro ?? "").Trim();
    }

    /// <summary>
    /// Counts the origin centre's imputations in the period and writes what a move would do.
    /// </summary>
    private void ContarLoQueSeMueve()
    {
        try
        {
            var origen = CodigoDe(_origen!);
            // With no origin the text is cleared, and the Move button then skips the confirmation.
            if (origen.Length == 0)
            {
                _loQueSeMueve!.Text = string.Empty;
                return;
            }

            var coge = _repo.ImputacionesDe(_eje.CodEje, origen, Desde, Hasta);
            // Without a destination it shows the count and total and asks for a centre; with one,
            // the text comes from ReglasPanelesDeAnalitica.LoQueSeVaAMover.
            _loQueSeMueve!.Text = CodigoDe(_destino!).Length == 0
                ? string.Format(LanguageService.T("Analitica.Paneles.Cambio.FaltaDestino", "Hay {0} imputación(es), {1} €. Elige a qué centro van."), coge.Count, coge.Sum(i => i.Importe).ToString("N2", CultureInfo.CurrentCulture))
                : ReglasPanelesDeAnalitica.LoQueSeVaAMover(coge.Count, coge.Sum(i => i.Importe), CodigoDe(_destino!));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>Cuenta los apuntes que entrarían en el cambio con estos datos.</summary>
    private void ContarElBloque()
    {
        try
        {
            // The centre may be empty, since it is optional in the form, and the account prefix is
            // passed as typed.
            var (cuantos, importe) = _repo.LoQueCogeElBloque(_eje.CodEje, CodigoDe(_bloqueCentro!), _bloqueCuenta!.Text, Desde, Hasta);
            _bloqueCoge!.Text = string.Format(LanguageService.T("Analitica.Fecha.Bloque.Coge", "Coge {0} apuntes, por {1} €."), cuantos, importe.ToString("N2", CultureInfo.CurrentCulture));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Sets, or clears when the date is blank, the analytics date on the matching entries, then
    /// reloads and reports the count.
    /// </summary>
    private void PonerLaFechaEnBloque()
    {
        try
        {
            // A blank picker passes null, which per the tab's help text returns the entries to
            // their entry date.
            var cuantos = _repo.PonerLaFechaAnaliticaEnMasa(_eje.CodEje, CodigoDe(_bloqueCentro!), _bloqueCuenta!.Text, Desde, Hasta,
                _bloqueFecha!.SelectedDate?.Date);

            // The extra notice is asked for only when a date was chosen; its text, if any, is
            // added to the status message.
            var aviso = _bloqueFecha.SelectedDate is { } fecha ? _repo.LoQueHayQueSaberDeLaFecha(Desde, fecha, 1) : "";
            Cargar();
            Estado(LanguageService.T("Analitica.Fecha.Bloque.Hecho", "Apuntes cambiados") + $": {cuantos}" + (aviso.Length > 0 ? " " + aviso : ""));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Moves the imputations from origin to destination for the period and axis, reloads, and
    /// reports how many were moved.
    /// </summary>
    private void Mover()
    {
        try
        {
            var cuantos = _repo.CambiarCentroEnMasa(_eje.CodEje, CodigoDe(_origen!), CodigoDe(_destino!), Desde, Hasta);
            Cargar();
            Estado(LanguageService.T("Analitica.Paneles.Cambio.Hecho", "Imputaciones movidas") + $": {cuantos}");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Writes a message to the bottom status bar, dark red for errors and dark blue otherwise.
    /// </summary>
    private void Estado(string mensaje, bool error = false)
    {
        _status!.Text = mensaje;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
