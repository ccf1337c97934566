/*
 * Builds and runs the backup window for the open company. The constructor assembles every control
 * in code. Once the window opens, CargarTodo fills the controls from ConfiguracionCopiasService
 * and lists the copies found in the destination folder. The settings boxes write into the shared
 * _config through GuardarAjustes, which both the save button and a manual copy call. Copy, check
 * and restore each first test _ocupado and read their inputs on the UI thread, then hand the slow
 * work to Task.Run. Progress lines stream into the detail box, the outcome goes to the status
 * line, and a finally block releases the buttons.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.BaseDatos.Views;

/// <summary>
/// Ventana de copias de seguridad de la carpeta de la empresa abierta.
/// Tres cosas:
///   1) configurar dónde, qué y cuándo (se guarda con el botón y antes de cada copia a mano);
///   2) hacer una copia a mano, comprobar una copia, y restaurarla;
///   3) ver el registro de lo que han ido haciendo las copias —automáticas incluidas—.
/// El trabajo lento corre en un hilo y esta ventana se queda libre siempre.
/// </summary>
public sealed partial class CopiasSeguridadWindow : Window
{
    /// <summary>
    /// Used here to list copies, verify one, read a manifest and restore. New copies go through the
    /// static CopiasAutomaticasService instead.
    /// </summary>
    private readonly CopiaSeguridadService _servicio = new();
    /// <summary>
    /// Bound as the grid's ItemsSource, so clearing and refilling this collection in CargarCopias
    /// is what updates the grid.
    /// </summary>
    private readonly ObservableCollection<CopiaExistente> _copias = new();
    /// <summary>
    /// Read once at construction and again in CargarTodo. GuardarAjustes changes this same instance
    /// and writes it back, so it holds the last saved values plus any that failed to persist.
    /// </summary>
    private ConfiguracionCopias _config = ConfiguracionCopiasService.Leer();

    private TextBox _carpetaDestino = null!;
    private TextBox _maximoCopias = null!;

    private CheckBox _chkBaseDatos = null!;
    private CheckBox _chkAdjuntos = null!;
    private CheckBox _chkListados = null!;
    private CheckBox _chkRemesas = null!;
    private CheckBox _chkImagenes = null!;
    private CheckBox _chkCatalogo = null!;

    private CheckBox _chkAlCerrar = null!;
    private CheckBox _chkSoloBdAutomaticas = null!;
    private TextBox _cadaHoras = null!;
    private TextBox _minutosEntre = null!;

    private Button _btnCopiar = null!;
    private Button _btnVerificar = null!;
    private Button _btnRestaurar = null!;

    private DataGrid _grid = null!;
    private TextBlock _estado = null!;
    private TextBox _detalle = null!;
    /// <summary>
    /// Set and cleared only through Ocupado. Copy, check and restore return at once while it is
    /// true, so a second click during a long job does nothing.
    /// </summary>
    private bool _ocupado;

    public CopiasSeguridadWindow()
    {
        Title = "Copias de seguridad";
        Width = 1080;
        Height = 760;
        MinWidth = 900;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Construir assigns every field declared with null!, so building the content here, before
        // Opened can fire, guarantees CargarTodo finds the controls in place.
        Content = Construir();

        // Al abrirla se cargan los ajustes y las copias, sin bloquear la ventana.
        Opened += (_, _) => Dispatcher.UIThread.Post(CargarTodo, DispatcherPriority.Background);
    }

    private Control Construir()
    {
        // Children are docked in the order they are added. Top items stack downward and the log
        // box sits at the bottom, so the one child left undocked takes whatever space remains.
        var raiz = new DockPanel { LastChildFill = true, Margin = new Thickness(12) };

        // ----- De qué empresa se habla. Sin empresa abierta no hay qué copiar. -----
        var contexto = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Text = DescribirEmpresa(),
        };
        DockPanel.SetDock(contexto, Dock.Top);
        raiz.Children.Add(contexto);

        // ----- Tres bloques en columnas: dónde, qué, cuándo. -----
        var columnas = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Margin = new Thickness(0, 0, 0, 8) };
        columnas.Children.Add(GrupoDestino());
        var contenido = GrupoContenido();
        Grid.SetColumn(contenido, 1);
        columnas.Children.Add(contenido);
        var automaticas = GrupoAutomaticas();
        Grid.SetColumn(automaticas, 2);
        columnas.Children.Add(automaticas);
        DockPanel.SetDock(columnas, Dock.Top);
        raiz.Children.Add(columnas);

        // ----- Botones. -----
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var copiar = Boton("Copiar ahora", "#16A34A");
        copiar.Click += async (_, _) => await CopiarAhoraAsync();
        botones.Children.Add(copiar);
        _btnCopiar = copiar;

        var comprobar = Boton("Comprobar la copia elegida", "#2563EB");
        comprobar.Click += async (_, _) => await VerificarAsync();
        botones.Children.Add(comprobar);
        _btnVerificar = comprobar;

        var restaurar = Boton("Restaurar la copia elegida…", "#B45309");
        restaurar.Click += async (_, _) => await RestaurarAsync();
        botones.Children.Add(restaurar);
        _btnRestaurar = restaurar;

        var guardar = new Button { Content = "Guardar ajustes" };
        guardar.Click += (_, _) =>
        {
            try
            {
                GuardarAjustes();
                Estado("Ajustes guardados.", false);
            }
            catch (Exception ex)
            {
                Estado("No se han podido guardar los ajustes: " + ex.Message, true);
            }
            // Sits after the try/catch, so the timer is readjusted on every click, whether or not
            // saving succeeded.
            CopiasAutomaticasService.ReajustarTemporizador();
        };
        botones.Children.Add(guardar);

        var abrirCarpeta = new Button { Content = "Abrir la carpeta" };
        abrirCarpeta.Click += (_, _) => AbrirCarpeta();
        botones.Children.Add(abrirCarpeta);

        var refrescar = new Button { Content = "Refrescar" };
        // Lists copies from whatever folder is typed in the box, even if it has not been saved
        // yet.
        refrescar.Click += (_, _) => CargarCopias();
        botones.Children.Add(refrescar);

        var cerrar = new Button { Content = "Cerrar" };
        cerrar.Click += (_, _) => Close();
        botones.Children.Add(cerrar);

        DockPanel.SetDock(botones, Dock.Top);
        raiz.Children.Add(botones);

        // ----- Línea de estado y, debajo, el diario paso a paso. -----
        _estado = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_estado, Dock.Top);
        raiz.Children.Add(_estado);

        _detalle = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            Height = 130,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
        };
        // Added before the grid so that it claims the bottom strip, and the grid then fills the
        // space between the status line and this log.
        DockPanel.SetDock(_detalle, Dock.Bottom);
        raiz.Children.Add(_detalle);

        // ----- El registro de las copias. -----
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _copias,
        };
        // Dates show as day/month/year and 24-hour time. For example, a copy at 18:05 on 3 March
        // 2024 reads 03/03/2024 18:05.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new Avalonia.Data.Binding("Fecha") { StringFormat = "{0:dd/MM/yyyy HH:mm}" }, Width = new DataGridLength(140) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Empresa", Binding = new Avalonia.Data.Binding("Empresa"), Width = new DataGridLength(190) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Motor", Binding = new Avalonia.Data.Binding("Motor"), Width = new DataGridLength(80) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Motivo", Binding = new Avalonia.Data.Binding("Motivo"), Width = new DataGridLength(150) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Contenido", Binding = new Avalonia.Data.Binding("Contenido"), Width = new DataGridLength(260) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Ficheros", Binding = new Avalonia.Data.Binding("NumeroFicheros"), Width = new DataGridLength(80) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tamaño", Binding = new Avalonia.Data.Binding("TamanoTexto"), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Hecha por", Binding = new Avalonia.Data.Binding("Puesto"), Width = new DataGridLength(260) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Aviso", Binding = new Avalonia.Data.Binding("Problema"), Width = new DataGridLength(250) });
        // Added last and left undocked, so LastChildFill gives the grid all the remaining space.
        // Any child added after it would take that place instead.
        raiz.Children.Add(_grid);

        return raiz;
    }

    private static Button Boton(string texto, string color)
    {
        var b = new Button { Content = texto };
        // The color arrives as a "#RRGGBB" string, such as "#16A34A", and is parsed into a solid
        // brush. The text is always white so it stays readable on the three colored action
        // buttons.
        b.Background = new SolidColorBrush(Color.Parse(color));
        b.Foreground = Brushes.White;
        return b;
    }

    private static GroupBox Grupo(string titulo, Control contenido)
    {
        // Every group gets the same right margin of 8, including the one in the last column, which
        // leaves a small gap at the window's right edge.
        var g = new GroupBox { Header = titulo, Content = contenido, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8) };
        return g;
    }

    private Control GrupoDestino()
    {
        var pila = new StackPanel { Spacing = 6 };

        pila.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Text = "Elige un sitio que NO sea el mismo disco donde están los datos: un disco externo, "
                 + "una carpeta de red o una carpeta que se sincronice con la nube. "
                 + "Una copia en el mismo disco no sirve de nada el día que se estropea ese disco o te "
                 + "roban el ordenador.",
        });

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // GuardarAjustes, CargarCopias and AbrirCarpeta all read this box trimmed, so stray spaces
        // around a typed path never reach the services.
        _carpetaDestino = new TextBox { Width = 250 };
        fila.Children.Add(_carpetaDestino);
        var examinar = new Button { Content = "…", Width = 36 };
        examinar.Click += async (_, _) => await ElegirCarpetaAsync();
        fila.Children.Add(examinar);
        pila.Children.Add(fila);

        var maximo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        maximo.Children.Add(new TextBlock { Text = "Conservar las últimas", VerticalAlignment = VerticalAlignment.Center });
        // Parsed by Entero. A non-numeric or negative entry keeps the previous value instead of
        // failing.
        _maximoCopias = new TextBox { Width = 60 };
        maximo.Children.Add(_maximoCopias);
        maximo.Children.Add(new TextBlock { Text = "copias (0 = no borrar ninguna)", VerticalAlignment = VerticalAlignment.Center });
        pila.Children.Add(maximo);

        return Grupo("Dónde se guardan", pila);
    }

    private Control GrupoContenido()
    {
        var pila = new StackPanel { Spacing = 4 };
        // Locked as ticked. ContenidoElegido sets BaseDatos to true regardless, so the database is
        // part of every copy made from this window.
        _chkBaseDatos = new CheckBox { Content = "Base de datos de la empresa", IsChecked = true, IsEnabled = false };
        _chkAdjuntos = new CheckBox { Content = "Documentos adjuntos y carpetas de clientes" };
        _chkListados = new CheckBox { Content = "Listados e impresos" };
        _chkRemesas = new CheckBox { Content = "Remesas" };
        _chkImagenes = new CheckBox { Content = "Imágenes de artículos" };
        _chkCatalogo = new CheckBox { Content = "Catálogo de empresas y configuración" };
        pila.Children.Add(_chkBaseDatos);
        pila.Children.Add(_chkAdjuntos);
        pila.Children.Add(_chkListados);
        pila.Children.Add(_chkRemesas);
        pila.Children.Add(_chkImagenes);
        pila.Children.Add(_chkCatalogo);
        pila.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 4, 0, 0),
            Text = "Sin el catálogo y la configuración, una copia sirve para recuperar datos, pero no para dejar un ordenador nuevo funcionando tal cual.",
        });
        return Grupo("Qué lleva la copia", pila);
    }

    private Control GrupoAutomaticas()
    {
        var pila = new StackPanel { Spacing = 4 };
        _chkAlCerrar = new CheckBox { Content = "Al cerrar el programa" };
        pila.Children.Add(_chkAlCerrar);

        var cada = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        cada.Children.Add(new TextBlock { Text = "Cada", VerticalAlignment = VerticalAlignment.Center });
        _cadaHoras = new TextBox { Width = 50 };
        cada.Children.Add(_cadaHoras);
        cada.Children.Add(new TextBlock { Text = "horas (0 = no)", VerticalAlignment = VerticalAlignment.Center });
        pila.Children.Add(cada);

        _chkSoloBdAutomaticas = new CheckBox { Content = "Las automáticas, solo base de datos y configuración" };
        pila.Children.Add(_chkSoloBdAutomaticas);

        var entre = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        entre.Children.Add(new TextBlock { Text = "Mínimo entre automáticas:", VerticalAlignment = VerticalAlignment.Center });
        _minutosEntre = new TextBox { Width = 50 };
        entre.Children.Add(_minutosEntre);
        entre.Children.Add(new TextBlock { Text = "minutos", VerticalAlignment = VerticalAlignment.Center });
        pila.Children.Add(entre);

        pila.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 4, 0, 0),
            Text = "Recomendado: así la copia automática tarda segundos. Los adjuntos y las imágenes, que ocupan mucho y cambian poco, "
                 + "van en la copia completa que hagas a mano de vez en cuando.\n\n"
                 + "Con varios puestos: al cerrar copia solo quien sale el último (con gente dentro, la copia no es de fiar), "
                 + "y la periódica se hace una cada X entre todos, no una por persona. Lo que hagas a mano con el botón se copia siempre.",
        });
        return Grupo("Copias automáticas", pila);
    }

    /// <summary>De qué empresa se está hablando, para que nadie copie otra por error.</summary>
    private static string DescribirEmpresa()
    {
        // With no company open, only this message is shown. The buttons stay enabled and the shown
        // code does not block them.
        var empresa = AppSession.CurrentCompany;
        if (empresa == null)
        {
            return "No hay ninguna empresa abierta: no se puede copiar nada.";
        }

        // For a Postgres company with database "db1", the line reads "Empresa abierta: Name (Code)
        // — PostgreSQL (db1) — carpeta: path". Any other engine is described as Access.
        var motor = empresa.Motor == SolvaDor.Shared.Config.MotorBaseDatos.Postgres
            ? "PostgreSQL (" + empresa.BaseDatosPostgres + ")"
            : "Access";
        return $"Empresa abierta: {empresa.NombreEmpresa} ({empresa.Codigo}) — {motor} — carpeta: {empresa.PathFicheros}";
    }

    // ------------------------------------------------------------------- datos

    private void CargarTodo()
    {
        // Read again here because the file may have changed since the field initializer ran, for
        // example through automatic copies recording their result.
        _config = ConfiguracionCopiasService.Leer();
        _carpetaDestino.Text = _config.CarpetaDestino;
        // The numbers are written with the invariant culture, matching the culture Entero parses
        // with, so a value read back unchanged round-trips exactly.
        _maximoCopias.Text = _config.MaximoCopias.ToString(CultureInfo.InvariantCulture);
        _cadaHoras.Text = _config.CadaHoras.ToString(CultureInfo.InvariantCulture);
        _minutosEntre.Text = _config.MinutosEntreAutomaticas.ToString(CultureInfo.InvariantCulture);
        _chkAlCerrar.IsChecked = _config.CopiarAlCerrar;
        _chkSoloBdAutomaticas.IsChecked = _config.AutomaticasSoloBaseDatos;
        _chkAdjuntos.IsChecked = _config.Contenido.Adjuntos;
        _chkListados.IsChecked = _config.Contenido.Listados;
        _chkRemesas.IsChecked = _config.Contenido.Remesas;
        _chkImagenes.IsChecked = _config.Contenido.ImagenesArticulos;
        _chkCatalogo.IsChecked = _config.Contenido.CatalogoYConfiguracion;

        CargarCopias();

        if (_config.UltimaCopiaUtc.HasValue)
        {
            // The stored time is UTC and is shown in local time. The line turns red only when the
            // recorded result starts with exactly "ERROR" (case-sensitive, ordinal).
            Estado($"Última copia: {_config.UltimaCopiaUtc.Value.ToLocalTime():dd/MM/yyyy HH:mm}. {_config.UltimaCopiaResultado}",
                   _config.UltimaCopiaResultado.StartsWith("ERROR", StringComparison.Ordinal));
        }
        else
        {
            Estado("Todavía no se ha hecho ninguna copia desde este ordenador.", false);
        }
    }

    /// <summary>
    /// Reads the checkboxes, so it must run on the UI thread. That is why CopiarAhoraAsync takes
    /// this snapshot before handing work to Task.Run.
    /// </summary>
    private ContenidoCopia ContenidoElegido() => new()
    {
        BaseDatos = true,
        Adjuntos = _chkAdjuntos.IsChecked == true,
        Listados = _chkListados.IsChecked == true,
        Remesas = _chkRemesas.IsChecked == true,
        ImagenesArticulos = _chkImagenes.IsChecked == true,
        CatalogoYConfiguracion = _chkCatalogo.IsChecked == true,
    };

    /// <summary>
    /// Guarda lo que hay ahora en los cuadros. Se llama también antes de cada copia a mano,
    /// para no perder cambios de quien no ha pulsado "guardar" y sí "copiar".
    /// Si un número está mal, se queda el anterior en vez de tumbarse con una excepción en la cara.
    /// </summary>
    private void GuardarAjustes()
    {
        // Stores the trimmed path, so CopiarAhoraAsync's emptiness test treats a box holding only
        // spaces as having no folder.
        _config.CarpetaDestino = (_carpetaDestino.Text ?? "").Trim();
        _config.MaximoCopias = Entero(_maximoCopias.Text, _config.MaximoCopias);
        _config.CadaHoras = Entero(_cadaHoras.Text, _config.CadaHoras);
        _config.MinutosEntreAutomaticas = Entero(_minutosEntre.Text, _config.MinutosEntreAutomaticas);
        _config.CopiarAlCerrar = _chkAlCerrar.IsChecked == true;
        _config.AutomaticasSoloBaseDatos = _chkSoloBdAutomaticas.IsChecked == true;
        _config.Contenido = ContenidoElegido();
        // Exceptions from the write are not caught here. The save button reports them in the
        // status line, while CopiarAhoraAsync discards them and copies anyway.
        ConfiguracionCopiasService.Guardar(_config);
    }

    private static int Entero(string? texto, int porDefecto)
    {
        // Accepts only a non-negative whole number, with surrounding spaces trimmed. For example,
        // " 12 " gives 12, while "-3", "1.5", "abc", an empty box or a value too large for an int
        // all return porDefecto.
        return int.TryParse((texto ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0
            ? n
            : porDefecto;
    }

    private void CargarCopias()
    {
        // Clears first, so a blank folder box leaves the grid empty instead of showing the
        // previous folder's copies.
        _copias.Clear();
        var carpeta = (_carpetaDestino.Text ?? "").Trim();
        if (carpeta.Length == 0)
        {
            return;
        }
        foreach (var copia in _servicio.ListarCopias(carpeta))
        {
            _copias.Add(copia);
        }
    }

    private void Estado(string texto, bool error)
    {
        _estado.Text = texto;
        _estado.Foreground = error ? Brushes.DarkRed : Brushes.DarkGreen;
    }

    private void Log(string linea)
    {
        // The first line goes in with no leading newline and later lines are appended below, so
        // the box reads as a top-to-bottom log.
        _detalle.Text = string.IsNullOrEmpty(_detalle.Text) ? linea : _detalle.Text + Environment.NewLine + linea;
    }

    private void Ocupado(bool si)
    {
        // Only the copy, check and restore buttons are disabled. Save, refresh, open folder and
        // close stay usable during a job.
        _ocupado = si;
        _btnCopiar.IsEnabled = !si;
        _btnVerificar.IsEnabled = !si;
        _btnRestaurar.IsEnabled = !si;
        Cursor = new Cursor(si ? StandardCursorType.Wait : StandardCursorType.Arrow);
    }

    // ------------------------------------------------------------- elegir carpeta

    private async Task ElegirCarpetaAsync()
    {
        // Without a top-level storage provider there is no picker to show, so the method silently
        // does nothing.
        var proveedor = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (proveedor == null)
        {
            return;
        }

        var elegidas = await proveedor.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Carpeta donde guardar las copias de seguridad",
            AllowMultiple = false,
        });

        if (elegidas.Count == 0)
        {
            return;
        }

        // Locations with no disk path, such as some virtual or cloud picker entries, give null
        // here.
        var carpeta = elegidas[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(carpeta))
        {
            return; // Sitio sin ruta de disco: no se puede usar.
        }

        _carpetaDestino.Text = carpeta;
        // Within this class the same-disk warning runs only for folders chosen with the picker. A
        // path typed into the box is not checked.
        AvisarSiMismoDisco(carpeta);
        CargarCopias();
    }

    /// <summary>Avisa de que la carpeta de copias está en el mismo disco que los datos: entonces no es "otra copia".</summary>
    private void AvisarSiMismoDisco(string carpeta)
    {
        try
        {
            var empresa = AppSession.CurrentCompany?.PathFicheros ?? "";
            if (empresa.Length == 0)
            {
                return;
            }
            // Both paths are made absolute before their roots are compared. For example,
            // "D:\Copias" and "d:\Datos\Emp" both give "D:\", which match ignoring case, so the
            // warning appears.
            var raizA = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(carpeta)) ?? "";
            var raizB = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(empresa)) ?? "";
            if (raizA.Length > 0 && string.Equals(raizA, raizB, StringComparison.OrdinalIgnoreCase))
            {
                Estado("Aviso: las copias van al mismo disco que los datos (" + raizA + "). "
                       + "Si ese disco falla o te roban el ordenador, se pierden las dos cosas a la vez.", true);
            }
        }
        catch (Exception)
        {
            // Sin más: el aviso es orientativo y no merece parar la ventana.
        }
    }

    private void AbrirCarpeta()
    {
        var carpeta = (_carpetaDestino.Text ?? "").Trim();
        if (carpeta.Length == 0)
        {
            Estado("No hay ninguna carpeta configurada.", true);
            return;
        }

        // Returns an error text to show, or null when the folder could be created and opened.
        var error = ExploradorArchivosService.CrearYAbrirCarpeta(carpeta);
        if (error != null)
        {
            Estado(error, true);
        }
    }

    // ---------------------------------------------------- copiar / verificar / restaurar

    private async Task CopiarAhoraAsync()
    {
        if (_ocupado)
        {
            return;
        }
        // Saving first means a copy made straight after editing the boxes uses what is on screen,
        // not what was last saved. The folder check below reads the trimmed value that was just
        // stored. If the file cannot be written, the copy still uses the values on screen.
        try { GuardarAjustes(); } catch (Exception) { }
        if (_config.CarpetaDestino.Length == 0)
        {
            await DialogService.MostrarErrorAsync(this, "Copias de seguridad", "Elige antes la carpeta donde guardar las copias.");
            return;
        }

        Ocupado(true);
        Estado("Haciendo la copia…", false);
        _detalle.Text = "";

        // The checkbox snapshot is taken here on the UI thread. The worker lambda only captures
        // this object and never touches the controls.
        var contenido = ContenidoElegido();
        // Created on the UI thread, Progress<string> posts each report back to that thread, so Log
        // updates the text box there rather than on the worker.
        IProgress<string> progreso = new Progress<string>(Log);
        try
        {
            // "A mano" is the reason recorded for this copy. Each progress text from the worker is
            // forwarded to the detail log.
            ResultadoCopia resultado = await Task.Run(() => CopiasAutomaticasService.Copiar(contenido, "A mano", t => progreso.Report(t)));
            // Los avisos se dicen, no se tragan.
            foreach (var aviso in resultado.Avisos)
            {
                Log("· " + aviso);
            }
            Estado(resultado.Mensaje, !resultado.Correcto);
            // Relists from the box so the new copy appears in the grid, or so a copy pruned by the
            // keep-last limit disappears.
            CargarCopias();
        }
        finally
        {
            // Runs even if the worker throws, so the buttons and cursor are always restored.
            Ocupado(false);
        }
    }

    private CopiaExistente? Elegida()
    {
        // Only a row of type CopiaExistente counts. Otherwise the status line asks for a selection
        // and callers simply return null-handled.
        if (_grid.SelectedItem is CopiaExistente copia)
        {
            return copia;
        }
        Estado("Elige antes una copia de la lista.", true);
        return null;
    }

    private async Task VerificarAsync()
    {
        if (_ocupado)
        {
            return;
        }
        var copia = Elegida();
        if (copia == null)
        {
            return;
        }

        Ocupado(true);
        Estado("Comprobando la copia fichero a fichero…", false);
        _detalle.Text = "";
        IProgress<string> progreso = new Progress<string>(Log);
        try
        {
            // Works from the selected copy's path only. The grid is not reloaded afterwards, since
            // checking does not change the list.
            ResultadoCopia resultado = await Task.Run(() => _servicio.VerificarCopia(copia.Ruta, t => progreso.Report(t)));
            foreach (var aviso in resultado.Avisos)
            {
                Log("· " + aviso);
            }
            Estado(resultado.Mensaje, !resultado.Correcto);
        }
        finally
        {
            Ocupado(false);
        }
    }

    /// <summary>
    /// Restaurar, cuidando tres cosas:
    ///  - si es sobre la empresa en marcha, se hace primero una copia de lo que haya ahora
    ///    (salvo que falle, caso en el que se pregunta);
    ///  - se recuerda que después de cambiar hay que reiniciar el programa, porque la
    ///    empresa que tenía abierta ya no es la misma;
    ///  - y se explica aparte lo de VERI*FACTU, que es lo más delicado.
    /// </summary>
    private async Task RestaurarAsync()
    {
        if (_ocupado)
        {
            return;
        }
        var copia = Elegida();
        if (copia == null)
        {
            return;
        }

        // Read on the UI thread before any dialog. A copy without a readable manifest is refused
        // outright.
        var manifiesto = _servicio.LeerManifiesto(copia.Ruta);
        if (manifiesto == null)
        {
            await DialogService.MostrarErrorAsync(this, "Restaurar", "Esta copia no tiene manifiesto: está a medias o dañada. No se puede restaurar.");
            return;
        }

        var dialogo = new RestaurarCopiaWindow(manifiesto);
        // Modal, so the rest of this window cannot be clicked until it closes. The busy state is
        // therefore set only after confirmation.
        await dialogo.ShowDialog(this);
        if (!dialogo.Confirmado)
        {
            return;
        }

        Ocupado(true);
        _detalle.Text = "";
        Estado("Restaurando…", false);

        try
        {
            // 1) Copia previa de lo que hay ahora mismo, si se va a tocar esa empresa.
            if (dialogo.EncimaDeLaEmpresa && AppSession.CurrentCompany != null)
            {
                Log("Haciendo antes una copia de lo que hay ahora mismo…");
                // Uses the contents from the saved configuration, not the unsaved checkboxes. No
                // progress callback is passed, so only the final line below reaches the log.
                ResultadoCopia previa = await Task.Run(() =>
                    CopiasAutomaticasService.Copiar(ConfiguracionCopiasService.Leer().Contenido, "Antes de restaurar", null));
                Log(previa.Correcto ? "· " + previa.Mensaje : "· NO se ha podido hacer la copia previa: " + previa.Mensaje);
                if (!previa.Correcto)
                {
                    var seguir = await DialogService.PreguntarSiNoAsync(
                        this,
                        "Restaurar",
                        "No se ha podido hacer una copia de lo que hay ahora mismo:\n\n" + previa.Mensaje
                        + "\n\nSi sigues adelante y la restauración no es la que esperas, no habrá vuelta atrás.\n\n¿Restaurar igualmente?",
                        "Restaurar igualmente",
                        "Cancelar");
                    if (!seguir)
                    {
                        Estado("Restauración cancelada.", false);
                        // Returning from inside the try still runs the finally block, so the
                        // buttons come back after a cancel.
                        return;
                    }
                }
            }

            // 2) La propia restauración.
            var destino = new DestinoRestauracion
            {
                CarpetaEmpresa = dialogo.CarpetaDestino,
                RestaurarCatalogoYConfiguracion = dialogo.RestaurarCatalogo,
                CarpetaPrograma = AppContext.BaseDirectory,
            };

            // The engine name is compared ignoring case. Only a Postgres copy gets a database
            // restore function, built from the dialog's database name and clean-first choice.
            // Other engines pass null.
            Func<string, string?>? restaurarPg = string.Equals(manifiesto.Motor, "Postgres", StringComparison.OrdinalIgnoreCase)
                ? CopiasAutomaticasService.RestauracionPostgres(dialogo.BaseDatosPostgres, dialogo.LimpiarAntes)
                : null;

            IProgress<string> progreso = new Progress<string>(Log);
            // The manifest, destination and restore function are all prepared above on the UI
            // thread. The worker receives them through the closure.
            ResultadoCopia resultado = await Task.Run(() =>
                _servicio.Restaurar(copia.Ruta, destino, restaurarPg, t => progreso.Report(t)));

            Estado(resultado.Mensaje, !resultado.Correcto);
            // The outcome is recorded on success and on failure alike, with the copy's file name.
            // On success the copy date and target folder are included.
            CopiasAutomaticasService.Apuntar(resultado.Correcto
                ? $"RESTAURACIÓN desde {System.IO.Path.GetFileName(copia.Ruta)} (copia del {manifiesto.FechaTexto}) sobre {dialogo.CarpetaDestino}."
                : "RESTAURACIÓN FALLIDA desde " + System.IO.Path.GetFileName(copia.Ruta) + ": " + resultado.Mensaje);

            if (resultado.Correcto)
            {
                // Only a successful restore shows the after-restore instructions. A failure leaves
                // just the red status line and the recorded entry.
                await DialogService.MostrarErrorAsync(this, "Restauración terminada", TextoDespuesDeRestaurar(manifiesto, dialogo));
            }
        }
        finally
        {
            Ocupado(false);
        }
    }

    /// <summary>
    /// Lo que hay que avisarle a quien acaba de restaurar. Incluye:
    ///  - que lo que se hiciera DESPUÉS de esa copia no está;
    ///  - que hay que reiniciar el programa si se restauró encima de la empresa abierta;
    ///  - y qué hacer con VERI*FACTU.
    /// </summary>
    private static string TextoDespuesDeRestaurar(ManifiestoCopia manifiesto, RestaurarCopiaWindow dialogo)
    {
        // Every message starts with the copy's date and the target folder, then the warning that
        // later work is missing. The restart or new-company advice follows, and the tax-chain
        // warning comes last.
        var texto = $"Se han restaurado los datos de la copia del {manifiesto.FechaTexto} en:\n{dialogo.CarpetaDestino}\n\n";

        texto += "IMPORTANTE: todo lo que se hiciera DESPUÉS de esa fecha y hora no está aquí.\n\n";

        // Whether the restore went over the open company decides between advice to register the
        // separate folder as a company and advice to restart the program.
        if (!dialogo.EncimaDeLaEmpresa)
        {
            texto += "Como has restaurado a una carpeta aparte, el programa sigue trabajando con la empresa de siempre. "
                   + "Para usar lo restaurado, da de alta una empresa que apunte a esa carpeta "
                   + "(Administración de la base de datos > Nueva Empresa), o cambia la carpeta de la empresa con Modificar Empresa.\n\n";
        }
        else
        {
            texto += "Cierra y vuelve a abrir el programa antes de seguir trabajando: la empresa que tenías abierta ya no es la misma.\n\n";
        }

        // VERI*FACTU se avisa siempre, se haya restaurado encima de la empresa o aparte.
        texto += "Y si esta empresa ya ha emitido facturas con VERI*FACTU, PARA antes de emitir ninguna factura más:\n"
               + "las facturas que hicieras después de esta copia no están aquí, pero es muy probable que SÍ estén en la AEAT. "
               + "Si sigues facturando sin más, repetirás números de factura y la cadena de huellas quedará partida en dos. "
               + "Entra en Tablas > Empresas > VERI*FACTU > Ver registros y comprobar la cadena, "
               + "mira cuál es el último registro que tienes, y compáralo con lo que la AEAT tiene registrado antes de emitir nada.";

        return texto;
    }
}
