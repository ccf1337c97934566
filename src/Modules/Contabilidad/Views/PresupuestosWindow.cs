using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Informe;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// PRESUPUESTOS: lo que se ha PENSADO gastar o vender en cada centro y en
/// cada mes. Parados en el año, el comercio en noviembre y diciembre, las
/// ferias en su mes, las nóminas dónde toquen.
/// <para>
/// El asiento dice lo que ha pasado, el presupuesto dice lo que se pensaba
/// que iba a pasar, y restarlos es la desviación.
/// </para>
/// <para>
/// Se teclea el anual y «Repartir en doce meses» pone un doceavo en cada
/// mes; luego se corrigen los que no van así.
/// </para>
/// <para>
/// El ejercicio no se ve en la rejilla: se elige arriba y los presupuestos
/// son de ese año y no de otro.
/// </para>
/// </summary>
public sealed class PresupuestosWindow : Window
{
    private readonly AccessAnaliticaRepository _repo = new();
    private List<CentroDeCoste> _centros = new();
    private List<LineaDePresupuesto> _lineas = new();
    private readonly ObservableCollection<FilaPresupuesto> _lista = new();

    /// <summary>
    /// El plan con el que se trabaja: el centro se elige entre los suyos y no
    /// entre todo lo que haya en el fichero.
    /// </summary>
    private readonly SelectorDeEje _eje = new();

    /// <summary>
    /// Revisiones del presupuesto del ejercicio y eje elegidos, y la que se
    /// está mirando.
    /// </summary>
    private List<int> _versiones = new List<int> { 1 };
    private int _versionElegida = 1;

    /// <summary>
    /// El ejercicio y el eje de las líneas que están cargadas AHORA MISMO.
    /// Las líneas se leen al darle a «Ver el ejercicio», no al teclear el año:
    /// sin esto, cambiar el año sin volver a pulsar y guardar escribiría en
    /// otro ejercicio.
    /// </summary>
    private (int Ejercicio, string CodEje)? _sitioCargado;

    /// <summary>
    /// Mientras se rellena la lista de revisiones el combo dispara avisos por
    /// el camino: se cargaría el presupuesto dos veces.
    /// </summary>
    private bool _pintandoVersiones;
    private readonly TextBlock[] _nombresDeLosMeses = new TextBlock[12];

    private DataGrid _rejilla;
    private TextBox _ejercicio;
    private ComboBox _version;
    private Button _borrarRevision;
    private ComboBox _centro;
    private TextBox _cuenta;
    private ComboBox _tipo;
    private TextBox _anual;
    private readonly TextBox[] _meses = new TextBox[12];
    private TextBlock _loQueSuman;
    private TextBlock _elAviso;
    private TextBlock _status;

    /// <summary>
    /// Mientras se rellena la ficha a mano no se va calculando el cuadre ni el
    /// aviso: cada casilla que se toca en mitad de la pintura lo rehacía todo.
    /// </summary>
    private bool _montando;

    /// <summary>
    /// Abre la ventana de presupuestos del ejercicio en curso.
    /// </summary>
    public PresupuestosWindow()
    {
        Title = LanguageService.T("Analitica.Presupuestos.Titulo", "Analítica: presupuestos");
        Width = 1140;
        Height = 740;
        MinWidth = 940;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = Montar();

        // Loaded once the window is open, after every control exists.
        Opened += (_, _) => Cargar();
    }

    private Control Montar()
    {
        var raiz = new DockPanel { LastChildFill = true };

        var ayuda = new TextBlock
        {
            Text = LanguageService.T("Analitica.Presupuestos.Ayuda",
                "Pon el importe que esperas de un centro en el año y el programa lo reparte entre los doce meses; después puedes corregir los meses que no van a partes iguales (agosto parado, la campaña de Navidad). Los doce tienen que seguir sumando el anual. Si quieres detalle, presupuesta por cuentas en vez del centro entero — pero no las dos cosas a la vez: entonces el presupuesto de ese centro serían dos números distintos y la desviación saldría a la mitad de lo que es."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(14, 10, 14, 8),
            Opacity = 0.85,
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        raiz.Children.Add(ayuda);

        var barra = LaBarra();
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);

        _status = new TextBlock
        {
            Margin = new Avalonia.Thickness(14, 6, 14, 10),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkBlue,
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        // La lista a la izquierda y la ficha, algo más ancha, a la derecha.
        var cuerpo = new Grid
        {
            Margin = new Avalonia.Thickness(10, 0, 10, 0),
            ColumnDefinitions = new ColumnDefinitions("1.05*,1.35*"),
            RowDefinitions = new RowDefinitions("*"),
        };

        cuerpo.Children.Add(LaLista());

        var ficha = LaFicha();
        Grid.SetColumn(ficha, 1);
        cuerpo.Children.Add(ficha);

        raiz.Children.Add(cuerpo);
        return raiz;
    }

    private Control LaBarra()
    {
        var donde = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(14, 0, 14, 8) };

        // Starts on the current calendar year.
        _ejercicio = new TextBox { Width = 90, Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) };
        var ver = new Button { Content = LanguageService.T("Analitica.Presupuestos.Actualizar", "Ver el ejercicio") };
        ver.Click += (_, _) => Cargar();

        donde.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Presupuestos.Ejercicio", "Ejercicio :"), VerticalAlignment = VerticalAlignment.Center });
        donde.Children.Add(_ejercicio);
        // Al cambiar de eje se vuelve a cargar.
        _eje.CambioElEje += (_, _) => Cargar();
        donde.Children.Add(_eje);
        donde.Children.Add(ver);

        // Revisiones del presupuesto de este ejercicio y este eje.
        _version = new ComboBox { MinWidth = 130 };
        _version.SelectionChanged += (_, _) => AlElegirVersion();
        var crearVersion = new Button { Content = LanguageService.T("Analitica.Versiones.Crear", "Crear revisión") };
        crearVersion.Click += (_, _) => CrearRevision();
        _borrarRevision = new Button { Content = LanguageService.T("Analitica.Versiones.Borrar", "Borrar revisión") };
        _borrarRevision.Click += async (_, _) => await BorrarRevision();

        donde.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Versiones.Etiqueta", "Versión :"), VerticalAlignment = VerticalAlignment.Center });
        donde.Children.Add(_version);
        donde.Children.Add(crearVersion);
        donde.Children.Add(_borrarRevision);

        // Del año pasado o de un Excel, sobre el año que se mira.
        var traer = new Button { Content = LanguageService.T("Analitica.Presupuestos.Traer", "Traer de otro año o de un Excel...") };
        traer.Click += (_, _) => Traer();
        donde.Children.Add(traer);

        // Lo cargado, a la misma plantilla del Excel de origen.
        var aExcel = new Button { Content = LanguageService.T("Analitica.Presupuestos.AExcel", "Llevar a Excel") };
        aExcel.Click += async (_, _) => await AExcel();
        donde.Children.Add(aExcel);

        return donde;
    }

    /// <summary>
    /// Coge presupuestos de otro sitio y los mete en este.
    /// </summary>
    private void Traer()
    {
        try
        {
            if (SeHaCambiadoElEjercicioSinVerlo()) return;

            // The axis name and revision name are passed only when there is a choice of several.
            // With a single one they are null.
            var dlg = new TraerPresupuestoWindow(ElEjercicio(), _eje.CodEje,
                _eje.HayVarios ? _eje.NombreDelEje : null,
                _versionElegida, _versiones.Count > 1 ? NombreDeLaVersion(_versionElegida) : null);
            // After the other window saves, this screen reloads so the list shows the imported
            // lines.
            dlg.AlGrabar = Cargar;
            dlg.Show(this);
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private Control LaLista()
    {
        var donde = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(4) };

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(2, 8, 2, 2) };
        var nuevo = new Button { Content = LanguageService.T("Analitica.Presupuestos.Nuevo", "Nuevo") };
        var baja = new Button { Content = LanguageService.T("Analitica.Presupuestos.Borrar", "Borrar") };
        nuevo.Click += (_, _) => PonerUnoNuevo();
        baja.Click += async (_, _) =>
        {
            // With no row selected the dialog is skipped. `Borrar` then reports that nothing was
            // chosen.
            if (_rejilla.SelectedItem == null || await ConfirmarAnalitica.Seguro(this,
                "Analitica.Confirmar.BorrarPresupuesto", "Se borra esta línea del presupuesto."))
                Borrar();
        };
        botones.Children.Add(nuevo);
        botones.Children.Add(baja);
        DockPanel.SetDock(botones, Dock.Bottom);
        donde.Children.Add(botones);

        _rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _lista,
        };
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Presupuestos.Col.Centro", "Centro"), Binding = new Avalonia.Data.Binding(nameof(FilaPresupuesto.Centro)), Width = new DataGridLength(200) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Presupuestos.Col.Cuenta", "Cuenta"), Binding = new Avalonia.Data.Binding(nameof(FilaPresupuesto.Cuenta)), Width = new DataGridLength(130) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Presupuestos.Col.Que", "Qué es"), Binding = new Avalonia.Data.Binding(nameof(FilaPresupuesto.Que)), Width = new DataGridLength(90) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Presupuestos.Col.Anual", "Al año"), Binding = new Avalonia.Data.Binding(nameof(FilaPresupuesto.Anual)), Width = new DataGridLength(130) });
        _rejilla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Presupuestos.Col.Meses", "Meses"), Binding = new Avalonia.Data.Binding(nameof(FilaPresupuesto.Meses)), Width = new DataGridLength(80) });
        _rejilla.SelectionChanged += (_, _) => Elegido();

        donde.Children.Add(_rejilla);
        return donde;
    }

    private Control LaFicha()
    {
        var raiz = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(4) };

        var donde = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Avalonia.Thickness(2, 8, 2, 6),
        };

        _centro = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _centro.SelectionChanged += (_, _) => PintarElAviso();
        _cuenta = new TextBox { Watermark = LanguageService.T("Analitica.Presupuestos.CuentaVacia", "(vacío = el centro entero)") };
        // La cuenta lleva el atajo para buscarla.
        AtajoDeCuenta.SetActivo(_cuenta, true);

        // The combo position maps to a mode through `LosModosEnOrden`. `ElModo` and
        // `IndiceDelModo` rely on that same order.
        _tipo = new ComboBox { ItemsSource = ReglasPresupuestos.LosModosEnOrden.Select(ComoSeLlamaElModo).ToList(), SelectedIndex = 0 };
        _tipo.SelectionChanged += (_, _) => AlCambiarDeModo();
        _anual = new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };

        Poner(donde, 0, LanguageService.T("Analitica.Presupuestos.Centro", "Centro :"), _centro);
        Poner(donde, 1, LanguageService.T("Analitica.Presupuestos.Cuenta", "Cuenta :"), _cuenta);
        Poner(donde, 2, LanguageService.T("Analitica.Presupuestos.Que", "Qué es :"), _tipo);
        Poner(donde, 3, LanguageService.T("Analitica.Presupuestos.Anual", "Al año :"), _anual);

        DockPanel.SetDock(donde, Dock.Top);
        raiz.Children.Add(donde);

        var repartir = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(2, 2, 2, 8),
        };
        var reparto = new Button { Content = LanguageService.T("Analitica.Presupuestos.EnDoce", "Repartir en doce meses") };
        reparto.Click += (_, _) => RepartirEnDoce();
        repartir.Children.Add(reparto);
        repartir.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Presupuestos.EnDoceAyuda", "y luego corrige los meses que hagan falta"), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 });
        DockPanel.SetDock(repartir, Dock.Top);
        raiz.Children.Add(repartir);

        var meses = LosDoceMeses();
        DockPanel.SetDock(meses, Dock.Top);
        raiz.Children.Add(meses);

        _loQueSuman = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(2, 6, 2, 2),
            FontWeight = FontWeight.Bold,
        };
        DockPanel.SetDock(_loQueSuman, Dock.Top);
        raiz.Children.Add(_loQueSuman);

        _elAviso = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(2, 4, 2, 2),
            Foreground = Brushes.DarkRed,
        };
        DockPanel.SetDock(_elAviso, Dock.Top);
        raiz.Children.Add(_elAviso);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(2, 8, 2, 2) };
        var guardar = new Button { Content = LanguageService.T("Analitica.Presupuestos.Guardar", "Guardar") };
        guardar.Click += (_, _) => Guardar();
        botones.Children.Add(guardar);
        DockPanel.SetDock(botones, Dock.Bottom);
        raiz.Children.Add(botones);

        // Un hueco que se lleva lo que sobre: los botones se quedan abajo.
        raiz.Children.Add(new TextBlock());

        return raiz;
    }

    /// <summary>
    /// El nombre de cada modo en el desplegable: lo que no es ingreso ni
    /// «tal como está» se llama gasto.
    /// </summary>
    private static string ComoSeLlamaElModo(ComoVienenLosDoce como)
        => como switch
        {
            ComoVienenLosDoce.TodoIngreso => LanguageService.T("Analitica.Presupuestos.Ingreso", "Ingreso"),
            ComoVienenLosDoce.CadaUnoConSuSigno => LanguageService.T("Analitica.Presupuestos.TalComoEsta", "Tal como está"),
            _ => LanguageService.T("Analitica.Presupuestos.Gasto", "Gasto"),
        };

    private Control LosDoceMeses()
    {
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Avalonia.Thickness(2, 2, 2, 2),
        };

        // Cada mes: su nombre a la izquierda de su casilla, así no hay que contar.
        for (int mes = 1; mes <= 12; mes++)
        {
            // Months run down in columns of four. For example, May (5) gives row 0, group 1, so
            // its label goes in column 2 and its box in column 3.
            int fila = (mes - 1) % 4;
            int grupo = (mes - 1) / 4;

            var nombre = new TextBlock
            {
                Text = ReglasMatrizYEvolucion.ComoSeDiceElMes(ReglasPresupuestos.LaClaveDelMes(DateTime.Today.Year, mes)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(6, 3, 6, 3),
                MinWidth = 60,
            };
            _nombresDeLosMeses[mes - 1] = nombre;
            Grid.SetRow(nombre, fila); Grid.SetColumn(nombre, grupo * 2);
            grilla.Children.Add(nombre);

            var donde = new TextBox { Width = 110, Margin = new Avalonia.Thickness(0, 3, 10, 3) };
            // El cuadre se va viendo según se teclea, no al guardar.
            donde.TextChanged += (_, _) => PintarElCuadre();
            _meses[mes - 1] = donde;

            Grid.SetRow(donde, fila); Grid.SetColumn(donde, grupo * 2 + 1);
            grilla.Children.Add(donde);
        }
        return grilla;
    }

    private static void Poner(Grid donde, int fila, string etiqueta, Control que)
    {
        var e = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 4, 8, 4) };
        Grid.SetRow(e, fila); Grid.SetColumn(e, 0);
        donde.Children.Add(e);

        Grid.SetRow(que, fila); Grid.SetColumn(que, 1);
        if (que is Control c) c.Margin = new Avalonia.Thickness(0, 4, 0, 4);
        donde.Children.Add(que);
    }

    private int ElEjercicio()
    {
        var t = (_ejercicio.Text ?? "").Trim();
        // An unreadable year falls back to the current year rather than failing.
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n : DateTime.Today.Year;
    }

    private void Cargar()
    {
        try
        {
            // Hay que releer solo los centros que son de este plan: pintar todos
            // hacía creer que aquí había datos de otro eje.
            _eje.Cargar(_repo);
            // Only the centres of the chosen axis. `CentroElegido` and `Elegido` index into this
            // same list, so the combo and `_centros` must stay in step.
            _centros = _eje.SoloLosDelEje(_repo.ObtenerCentros());
            var nombres = _centros.Select(ReglasMaestroDeCentros.ComoSeLlama).ToList();
            var estaba = _centro.SelectedIndex;
            _centro.ItemsSource = nombres;
            // Keeps the earlier position when it still exists in the new list; otherwise the first
            // centre, or -1 when the axis has no centres.
            _centro.SelectedIndex = estaba >= 0 && estaba < nombres.Count ? estaba : (nombres.Count > 0 ? 0 : -1);

            // Las revisiones de este mismo ejercicio y eje.
            PintarLasVersiones();

            // Los nombres de los meses, con el año del ejercicio que se mira.
            for (int m = 1; m <= 12; m++)
                _nombresDeLosMeses[m - 1].Text = ReglasMatrizYEvolucion.ComoSeDiceElMes(
                    ReglasPresupuestos.LaClaveDelMes(ElEjercicio(), m));

            // Must come after `PintarLasVersiones`, which may change `_versionElegida`. Read
            // earlier, the lines would belong to the previous revision.
            _lineas = _repo.PresupuestoDelEjercicio(ElEjercicio(), _versionElegida, _eje.CodEje);
            PintarLaLista();
            PintarElCuadre();
            PintarElAviso();
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Como se dice en pantalla un número de revisión: «Inicial» la 1 y
    /// «Revisado» la 2 y siguientes. Lo que se guarda es el número.
    /// </summary>
    internal static string NombreDeLaVersion(int version)
        => ReglasVersionesDePresupuesto.ComoSeLlama(
               version,
               LanguageService.T("Analitica.Versiones.Inicial", "Inicial"),
               LanguageService.T("Analitica.Versiones.Revisado", "Revisado"));

    /// <summary>
    /// Rellena la lista de revisiones de este ejercicio y este eje y elige la
    /// que se enseña.
    /// </summary>
    private void PintarLasVersiones()
    {
        var ejercicio = ElEjercicio();
        // A null axis code becomes "" so the tuple compares equal to what was stored in
        // `_sitioCargado`, which also holds "".
        var codEje = _eje.CodEje ?? "";

        // Decided before `_sitioCargado` is overwritten two lines down. Moving the assignment
        // above this line would make every load look like the same year and axis, so the chosen
        // revision would carry over to a different exercise.
        var mismoSitio = _sitioCargado is { } sitio
                         && sitio.Ejercicio == ejercicio && sitio.CodEje == codEje;

        _versiones = _repo.VersionesDelPresupuesto(ejercicio, codEje);
        _versionElegida = ReglasVersionesDePresupuesto.LaQueSeEnsena(_versiones, _versionElegida, mismoSitio);
        // From here on, this is the exercise and axis that Save, Delete, Import and Export trust.
        // It is only set on a real load, never while the year is being typed.
        _sitioCargado = (ejercicio, codEje);

        // Filling `ItemsSource` and `SelectedIndex` raises `SelectionChanged`. `AlElegirVersion`
        // sees this flag and returns, so the budget is not loaded a second time inside this same
        // load.
        _pintandoVersiones = true;
        // The `finally` clears the flag even if the combo throws. Otherwise every later change of
        // revision would be ignored.
        try
        {
            _version.ItemsSource = _versiones.Select(NombreDeLaVersion).ToList();
            // If the chosen revision is not in the list, `IndexOf` gives -1 and the combo shows
            // nothing selected.
            _version.SelectedIndex = _versiones.IndexOf(_versionElegida);
        }
        finally
        {
            _pintandoVersiones = false;
        }

        // La revisión que se ve solo se puede borrar si las reglas lo dejan.
        _borrarRevision.IsEnabled = ReglasVersionesDePresupuesto.PorQueNoSePuedeBorrar(_versionElegida).Length == 0;
    }

    /// <summary>
    /// Al elegir otra revisión se lee su presupuesto y la ficha se deja en
    /// blanco.
    /// </summary>
    private void AlElegirVersion()
    {
        if (_pintandoVersiones) return;

        var i = _version.SelectedIndex;
        // Ignores out-of-range indexes and reselection of the current revision, so the same budget
        // is not reloaded and the form is not wiped.
        if (i < 0 || i >= _versiones.Count || _versiones[i] == _versionElegida) return;

        _versionElegida = _versiones[i];
        // Loads first and clears the form after, so the form never keeps months from the revision
        // that was left.
        Cargar();
        PonerUnoNuevo();
    }

    /// <summary>
    /// Cuando se ha cambiado el ejercicio pero no se le ha dado a «Ver el
    /// ejercicio»: hasta ahí solo son cifras tecleadas.
    /// </summary>
    private bool SeHaCambiadoElEjercicioSinVerlo()
    {
        // A window that has never loaded (`_sitioCargado` null) also counts as changed. So nothing
        // is written until «Ver el ejercicio» has run at least once.
        if (_sitioCargado is { } sitio && sitio.Ejercicio == ElEjercicio()) return false;

        Estado(LanguageService.T("Analitica.Versiones.VerPrimero", "Has cambiado el ejercicio: pulsa «Ver el ejercicio» antes."), true);
        return true;
    }

    /// <summary>
    /// Copia del presupuesto que se está mirando, en la siguiente revisión: lo
    /// que se cambie en una no pasa a la otra sola.
    /// </summary>
    private void CrearRevision()
    {
        try
        {
            if (SeHaCambiadoElEjercicioSinVerlo()) return;

            var desde = NombreDeLaVersion(_versionElegida);
            var nueva = _repo.CrearRevisionDelPresupuesto(ElEjercicio(), _versionElegida, _eje.CodEje);

            _versionElegida = nueva;
            Cargar();
            PonerUnoNuevo();
            Estado(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Versiones.Creada", "Creada «{0}», copiando «{1}». Lo que cambies ahora no toca a «{1}»."),
                NombreDeLaVersion(nueva), desde));
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Borra entera la revisión que se está viendo, con sus doce meses, después
    /// de preguntar.
    /// </summary>
    private async Task BorrarRevision()
    {
        try
        {
            if (SeHaCambiadoElEjercicioSinVerlo()) return;

            // Captured before the dialog is awaited, so the revision confirmed is the one deleted
            // even if the selection changes meanwhile.
            var version = _versionElegida;
            var nombre = NombreDeLaVersion(version);

            if (!await DialogoDeAviso.PreguntarAsync(this,
                    LanguageService.T("Analitica.Versiones.Borrar", "Borrar revisión"),
                    string.Format(CultureInfo.CurrentCulture,
                        LanguageService.T("Analitica.Versiones.BorrarPregunta", "Se borra «{0}» entera de {1}. No se puede deshacer."),
                        nombre, ElEjercicio())))
                return;

            // The year, revision and axis are the loaded ones, because
            // `SeHaCambiadoElEjercicioSinVerlo` has already checked the year.
            var cuantos = _repo.BorrarVersionDelPresupuesto(ElEjercicio(), version, _eje.CodEje);

            Cargar();
            PonerUnoNuevo();
            Estado(LanguageService.T("Analitica.Presupuestos.Borrado", "Borrado")
                   + ": " + cuantos.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Presupuestos.MesesGuardados", "meses") + ".");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private void PintarLaLista()
    {
        _lista.Clear();

        // Se agrupa por centro y cuenta: cada grupo son los doce meses de una
        // línea del presupuesto y se enseña una vez, con lo que suma.
        foreach (var grupo in _lineas
                     .GroupBy(l => ((l.CodCentro ?? "").Trim(), (l.Cuenta ?? "").Trim()))
                     .OrderBy(g => g.Key.Item1, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(g => g.Key.Item2, StringComparer.Ordinal))
        {
            // The yearly figure shown is the sum of the stored months, not a separately stored
            // total.
            var anual = grupo.Sum(l => l.Importe);

            _lista.Add(new FilaPresupuesto
            {
                Centro = ComoSeLlamaElCentro(grupo.Key.Item1),
                CodCentro = grupo.Key.Item1,
                Cuenta = grupo.Key.Item2,
                Que = ReglasPresupuestos.ComoSeDiceQueEs(ReglasPresupuestos.QueEs(anual)),
                Anual = ReglasPresupuestos.ComoSeDiceElDinero(ReglasPresupuestos.ComoSeTeclea(anual)),
                Meses = grupo.Count().ToString(CultureInfo.CurrentCulture),
            });
        }

        // Un centro con presupuesto en sus cuentas y, además, con su presupuesto
        // propio tiene DOS números. Que la lista lo diga, porque la desviación
        // saldría a la mitad de lo que es.
        var aLaVez = ReglasPresupuestos.LosQueSeCuentanDosVeces(_lineas);
        if (aLaVez.Count > 0)
            Estado("⚠ " + LanguageService.T("Analitica.Presupuestos.DosVeces",
                       "Estos centros tienen presupuesto del centro entero Y de sus cuentas, así que su presupuesto son dos números distintos y la desviación saldrá a la mitad de lo que es. Hay que borrar uno de los dos") + ": " + string.Join(", ", aLaVez) + ".", true);
        else
            Estado(LanguageService.T("Analitica.Presupuestos.Cargado", "Presupuestos") + ": " + _lista.Count.ToString(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Al coger una fila, la ficha de al lado recibe sus doce meses: así se
    /// corrige un presupuesto sin volver a escribir los doce.
    /// </summary>
    private void Elegido()
    {
        // Also reached when the list is cleared or the selection is set to null; then nothing is
        // filled.
        if (_rejilla.SelectedItem is not FilaPresupuesto fila) return;

        // Filling the fields fires `TextChanged` and `SelectionChanged` on each one. The flag
        // holds back the balance and warning until the end, and `AlCambiarDeModo` does not
        // re-enter this method.
        _montando = true;
        try
        {
            // El centro puede ser uno que ya no está en el fichero de centros:
            // entonces se queda sin elegir en vez de enseñar el primero y que
            // se guarde mal.
            var indice = _centros.FindIndex(c => string.Equals((c.CodCentro ?? "").Trim(), fila.CodCentro, StringComparison.OrdinalIgnoreCase));
            // `FindIndex` gives -1 for a centre not in `_centros`, leaving the combo empty.
            // `CentroElegido` then returns "", so saving cannot fall onto the wrong centre.
            _centro.SelectedIndex = indice;
            _cuenta.Text = fila.Cuenta;

            var lineas = LasLineasDe(fila.CodCentro, fila.Cuenta);
            var anual = lineas.Sum(l => l.Importe);

            // El modo sale de cómo vienen los importes guardados.
            var como = ReglasPresupuestos.ComoVienenEstosDoce(lineas.Select(l => l.Importe).ToList());
            _tipo.SelectedIndex = IndiceDelModo(como);
            // In the mode that keeps each sign, the signed total is shown as is. In the other
            // modes it goes through `ComoSeTeclea`, which is the same conversion the list uses.
            _anual.Text = (como == ComoVienenLosDoce.CadaUnoConSuSigno ? anual : ReglasPresupuestos.ComoSeTeclea(anual))
                .ToString("0.00", CultureInfo.CurrentCulture);

            for (int mes = 1; mes <= 12; mes++)
            {
                // A month with no stored record stays blank. `LoTecleado` reads a blank as 0, so
                // saving writes it as a zero line.
                var de_ese_mes = lineas.FirstOrDefault(l => l.Mes == mes);
                _meses[mes - 1].Text = de_ese_mes == null ? ""
                    : ReglasPresupuestos.ComoSeTeclearianLosDoce(
                        new List<decimal> { de_ese_mes.Importe }, como)[0]
                        .ToString("0.00", CultureInfo.CurrentCulture);
            }
        }
        finally
        {
            _montando = false;
        }
        // Run once after the flag is cleared, with every field already in place.
        PintarElCuadre();
        PintarElAviso();
    }

    /// <summary>
    /// Centre and account are both compared without case and against trimmed stored values. The
    /// caller passes already trimmed codes.
    /// </summary>
    private List<LineaDePresupuesto> LasLineasDe(string codCentro, string cuenta)
        => _lineas
            .Where(l => string.Equals((l.CodCentro ?? "").Trim(), codCentro, StringComparison.OrdinalIgnoreCase)
                     && string.Equals((l.Cuenta ?? "").Trim(), cuenta, StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Mes)
            .ToList();

    private void PonerUnoNuevo()
    {
        _montando = true;
        try
        {
            // Clearing the selection raises `Elegido`, which returns at once because there is no
            // row.
            _rejilla.SelectedItem = null;
            _cuenta.Text = "";
            _anual.Text = "";
            // Set while `_montando` is on, so `AlCambiarDeModo` does not repaint in the middle of
            // clearing.
            _tipo.SelectedIndex = 0;
            for (int i = 0; i < 12; i++) _meses[i].Text = "";
        }
        finally
        {
            _montando = false;
        }
        PintarElCuadre();
        PintarElAviso();
    }

    /// <summary>
    /// Reparte el anual en los doce meses; luego se corrigen los que no van así.
    /// </summary>
    private void RepartirEnDoce()
    {
        // Built from the yearly field as typed. If the yearly field is blank or unreadable it
        // counts as 0.
        var doce = ReglasPresupuestos.ElAnualEnDoceMeses(LoTecleado(_anual.Text));
        _montando = true;
        try
        {
            // Written under the flag, so the balance is worked out once at the end instead of
            // twelve times.
            for (int i = 0; i < 12; i++) _meses[i].Text = doce[i].ToString("0.00", CultureInfo.CurrentCulture);
        }
        finally
        {
            _montando = false;
        }
        PintarElCuadre();
    }

    /// <summary>
    /// El modo según la posición del desplegable: el orden lo fija
    /// <c>LosModosEnOrden</c>.
    /// </summary>
    private ComoVienenLosDoce ElModo()
        => ReglasPresupuestos.ElModoDeLaPosicion(_tipo.SelectedIndex);

    private static int IndiceDelModo(ComoVienenLosDoce como)
        => ReglasPresupuestos.LaPosicionDelModo(como);

    /// <summary>
    /// Al cambiar el modo de signo se vuelve a pintar la ficha.
    /// </summary>
    private void AlCambiarDeModo()
    {
        // Events can arrive while the window is still being built, or while the form is being
        // filled. Both are ignored.
        if (_montando || _rejilla is null) return;

        // Se repinta el cuadre; el modo elegido se queda como lo ha dejado
        // quien lo ha cambiado.
        PintarElCuadre();
    }

    /// <summary>
    /// Lo tecleado en las doce casillas.
    /// </summary>
    private List<decimal> LosDoceTecleados()
    {
        var lista = new List<decimal>(12);
        for (int i = 0; i < 12; i++) lista.Add(LoTecleado(_meses[i].Text));
        return lista;
    }

    /// <summary>
    /// Blank gives 0. La cultura actual se prueba primero sin separador de miles, luego la
    /// invariante y por último la actual con miles: así "1.5" es 1,5 y "1.234,56" sigue siendo
    /// 1234,56 con una cultura de coma decimal. Anything unreadable also gives 0, never an error.
    /// </summary>
    private static decimal LoTecleado(string texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return 0m;

        if (decimal.TryParse(t, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var como_toca)) return como_toca;
        if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var con_punto)) return con_punto;
        if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out var con_miles)) return con_miles;
        return 0m;
    }

    /// <summary>
    /// Avisa del cuadre mientras se escribe: los doce tienen que sumar el
    /// anual, y es más fácil de ver en pantalla que con el mensaje de error.
    /// </summary>
    private void PintarElCuadre()
    {
        // `TextChanged` on the month boxes fires while they are being built, before `_loQueSuman`
        // exists.
        if (_montando || _loQueSuman is null) return;

        var anual = LoTecleado(_anual.Text);
        var doce = LosDoceTecleados();
        var suman = ReglasPresupuestos.LoQueSuman(doce);

        // An empty reason means the twelve months add up to the yearly figure. Any text is shown
        // in red in place of the sum.
        var motivo = ReglasPresupuestos.PorQueNoCuadraElAnual(anual, doce);
        _loQueSuman.Text = motivo.Length > 0
            ? "⚠ " + motivo
            : LanguageService.T("Analitica.Presupuestos.Cuadra", "Los doce meses suman") + " " + ReglasPresupuestos.ComoSeDiceElDinero(suman) + ".";
        _loQueSuman.Foreground = motivo.Length > 0 ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// Avisa mientras se teclea: lo que dicen las reglas del centro elegido,
    /// los meses de signo al revés y la revisión que no es la última.
    /// </summary>
    private void PintarElAviso()
    {
        // `_centro.SelectionChanged` can fire before the warning text block has been created.
        if (_elAviso == null) return;

        var mensajes = new List<string>();

        var delCentro = ReglasPresupuestos.ElAvisoDelPresupuesto(CentroElegido(), _centros);
        if (delCentro.Length > 0) mensajes.Add(delCentro);

        // Looks at what is stored for this centre and account, not at what is typed. The warning
        // follows the saved line.
        var alReves = LoGuardadoVaAlReves(CentroElegido(), (_cuenta?.Text ?? "").Trim());
        if (alReves.Count > 0) mensajes.Add(LoQueSeDiceDeLoMezclado(alReves));

        // La que se toca es la revisión que se está viendo, aunque no sea la última.
        if (_versionElegida != ReglasVersionesDePresupuesto.LaUltimaDe(_versiones))
            mensajes.Add(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Versiones.NoEsLaUltima", "Estás en «{0}», que no es la última: lo que guardes cambia esa versión y lo que se compara con ella."),
                NombreDeLaVersion(_versionElegida)));

        _elAviso.Text = string.Join(" ", mensajes);
    }

    /// <summary>
    /// El aviso de los meses al revés, en claro.
    /// </summary>
    private static string LoQueSeDiceDeLoMezclado(List<int> alReves)
        => "⚠ " + LanguageService.T("Analitica.Presupuestos.Mezclada", "Esta línea tiene meses de los dos signos (los meses") + " " + string.Join(", ", alReves) + "). "
           + LanguageService.T("Analitica.Presupuestos.MezcladaPorQue",
               "Por eso el tipo dice «Tal como está» y los importes se ven con su signo: así es como están guardados y así se guardan al aceptar. Un centro puede tener meses de los dos lados (una tienda que pierde dinero en agosto), y el informe lo compara bien. No le quites el signo: eso sí cambiaría la desviación de esos meses.");

    /// <summary>
    /// El código del centro elegido en la lista, o vacío si no hay ninguno.
    /// </summary>
    private string CentroElegido()
    {
        var i = _centro.SelectedIndex;
        return i >= 0 && i < _centros.Count ? (_centros[i].CodCentro ?? "").Trim() : "";
    }

    /// <summary>
    /// El nombre con el que se enseña un centro en la lista.
    /// </summary>
    private string ComoSeLlamaElCentro(string codigo)
        => ReglasPresupuestos.ComoSeLlamaElCentro(codigo, _centros);

    /// <summary>
    /// Los meses del centro y cuenta que se están viendo que van al revés
    /// (cuenta en blanco = el centro entero).
    /// </summary>
    private List<int> LoGuardadoVaAlReves(string codCentro, string cuenta)
        => ReglasPresupuestos.LosMesesQueVanAlReves(
            LasLineasDe(codCentro, cuenta).Select(l => l.Importe).ToList());

    /// <summary>
    /// Guarda las doce casillas como doce líneas: el mes en blanco es una
    /// línea a cero.
    /// </summary>
    private void Guardar()
    {
        try
        {
            // Antes de mirar nada más: con el ejercicio cambiado sin verlo, lo
            // que hay en pantalla es de otro año.
            if (SeHaCambiadoElEjercicioSinVerlo()) return;

            // "" when no centre is chosen; `PorQueNoSePuedeGuardar` receives it and decides.
            var codCentro = CentroElegido();
            var cuenta = (_cuenta.Text ?? "").Trim();

            // Checked against `_lineas`, the loaded revision, so clashes such as whole-centre plus
            // per-account lines are judged on the data actually on screen.
            var pegas = ReglasPresupuestos.PorQueNoSePuedeGuardar(
                codCentro, cuenta, ElEjercicio(),
                LoTecleado(_anual.Text), LosDoceTecleados(), _lineas, _centros);
            if (pegas.Length > 0)
            {
                Estado("⚠ " + pegas, true);
                return;
            }

            // El aviso de los meses al revés no frena el guardado: puede haber
            // un importe de verdad en negativo.
            var guardadas = _repo.GuardarPresupuesto(ElEjercicio(), _versionElegida,
                _eje.CodEje, codCentro, cuenta,
                LoTecleado(_anual.Text), LosDoceTecleados(), ElModo());

            // Re-read after saving so the list shows what was stored, not what was typed.
            _lineas = _repo.PresupuestoDelEjercicio(ElEjercicio(), _versionElegida, _eje.CodEje);
            PintarLaLista();
            Estado(LanguageService.T("Analitica.Presupuestos.Guardado", "Guardado") + ": " + guardadas.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Presupuestos.MesesGuardados", "meses") + ".");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private void Borrar()
    {
        try
        {
            if (SeHaCambiadoElEjercicioSinVerlo()) return;

            if (_rejilla.SelectedItem is not FilaPresupuesto fila)
            {
                Estado(LanguageService.T("Analitica.Presupuestos.ElijeUno", "Elige un presupuesto de la lista."), true);
                return;
            }

            var cuantas = _repo.BorrarPresupuesto(ElEjercicio(), _versionElegida,
                _eje.CodEje, fila.CodCentro, fila.Cuenta);

            // The list is reloaded before the form is cleared. Clearing the selection first would
            // point at a row that no longer exists.
            _lineas = _repo.PresupuestoDelEjercicio(ElEjercicio(), _versionElegida, _eje.CodEje);
            PintarLaLista();
            PonerUnoNuevo();
            Estado(LanguageService.T("Analitica.Presupuestos.Borrado", "Borrado") + ": " + cuantas.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Presupuestos.MesesGuardados", "meses") + ".");
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    /// <summary>
    /// Lo cargado, en un Excel con la plantilla de presupuestos.
    /// </summary>
    private async Task AExcel()
    {
        try
        {
            // Exports what is stored for the loaded year and revision. Unsaved edits in the form
            // are not included.
            if (SeHaCambiadoElEjercicioSinVerlo()) return;

            var ejercicio = ElEjercicio();
            var lineas = _repo.PresupuestoDelEjercicio(ejercicio, _versionElegida, _eje.CodEje);
            if (lineas.Count == 0)
            {
                Estado(LanguageService.T("Analitica.Presupuestos.NadaQueLlevar", "Este ejercicio no tiene nada presupuestado."), true);
                return;
            }

            var storage = GetTopLevel(this)?.StorageProvider;
            // With no storage provider there is no file dialog, so the export stops without a
            // message.
            if (storage == null) return;

            var ruta = (await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LanguageService.T("Analitica.Presupuestos.AExcel", "Llevar a Excel"),
                SuggestedFileName = ("presupuesto_" + ejercicio.ToString(CultureInfo.InvariantCulture)
                                     + (_versiones.Count > 1 ? "_" + NombreDeLaVersion(_versionElegida).Replace(" ", "_") : "") + ".xlsx"),
                DefaultExtension = "xlsx",
                FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
            }))?.TryGetLocalPath();
            // A cancelled dialog, or a location with no local path, ends here quietly.
            if (string.IsNullOrWhiteSpace(ruta)) return;

            EscritorXlsx.Escribir(
                ruta,
                "Presupuesto",
                ReglasPresupuestoEnExcel.TitulosDeLaPlantilla,
                ReglasPresupuestoEnExcel.LasFilasDelExcel(lineas, ejercicio)
                    .Select(f => (IReadOnlyList<string>)f),
                (columna, texto) => columna < 4
                                    || !decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var importe)
                    ? (EscritorXlsx.CeldaNumerica?)null
                    : new EscritorXlsx.CeldaNumerica(importe, false));

            Estado(LanguageService.T("Analitica.Presupuestos.LlevadoAExcel", "Guardado en") + " " + ruta);
        }
        catch (Exception ex)
        {
            Estado(ex.Message, true);
        }
    }

    private void Estado(string mensaje, bool error = false)
    {
        _status.Text = mensaje;
        // Errors are shown in dark red and ordinary messages in dark blue, in the same text block.
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// Una fila de la lista de presupuestos ya leídos.
    /// </summary>
    public sealed class FilaPresupuesto
    {
        public string Centro { get; set; } = "";
        public string CodCentro { get; set; } = "";
        public string Cuenta { get; set; } = ""; // vacío = el centro entero
        public string Que { get; set; } = "";
        public string Anual { get; set; } = "";
        public string Meses { get; set; } = "";
    }
}
