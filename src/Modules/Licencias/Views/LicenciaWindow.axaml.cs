/*
 * Builds, entirely in code, a window that shows the program's licence state and lets the user load
 * or recheck a licence. When LicenciaDelPrograma.EnUso is false, only a red notice is built.
 * Otherwise the constructor rereads the licence and calls Mostrar, which repaints the status box
 * and rebuilds the data grid and the portal panel from a SituacionLicencia. Each action button
 * runs through the handler made by Boton, which disables every registered button, runs the action,
 * shows any exception through Resultado and then re-enables them. Pasted text and chosen files
 * both end in CargarAsync, which strips whitespace and passes the text to LicenciaDelPrograma on a
 * worker thread before redrawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Licencias.Services;
using SolvaDor.Shared.Licencias;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Licencias.Views;

/// <summary>
/// Un único sitio del programa para licencia: por qué se ha bloqueado la
/// factura y dónde se quita.
/// </summary>
public sealed class LicenciaWindow : Window
{
    /// <summary>
    /// Status box. Pintar sets its colours and also recolours the two text blocks inside it, so all
    /// three must exist before Pintar runs.
    /// </summary>
    private readonly Border _estado;
    private readonly TextBlock _estadoTitulo;
    private readonly TextBlock _estadoTexto;
    /// <summary>
    /// Two-column grid, with labels in the Auto column and values in the star column. Every Mostrar
    /// call rebuilds its rows from scratch through Fila.
    /// </summary>
    private readonly Grid _datos;
    /// <summary>
    /// Holds the portal notice and the list of occupied seats. It starts hidden and is shown only
    /// when Mostrar adds at least one child.
    /// </summary>
    private readonly StackPanel _portal;
    private readonly TextBox _pegado;
    private readonly TextBlock _resultado;
    /// <summary>
    /// Every button made by Boton is registered here, so any click can disable all of them while an
    /// action runs. The Close button is not made by Boton, so it stays enabled.
    /// </summary>
    private readonly List<Button> _botones = new();

    public LicenciaWindow()
    {
        Title = LanguageService.T("Licencia.Titulo", "Licencia");
        Width = 620;
        Height = 640;
        MinWidth = 480;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        _estado = new Border { Padding = new Thickness(16, 12), CornerRadius = new CornerRadius(6) };
        _estadoTexto = new TextBlock { Margin = new Thickness(0, 6, 0, 0), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        _estadoTitulo = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        _datos = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 14, 0, 0) };
        _portal = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Spacing = 4, IsVisible = false };
        _pegado = new TextBox
        {
            Height = 70,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            FontSize = 11
        };
        _resultado = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };

        var cuerpo = new StackPanel { Margin = new Thickness(20), Spacing = 2 };
        _estado.Child = new StackPanel { Children = { _estadoTitulo, _estadoTexto } };

        // In this branch _datos, _portal, _pegado and _resultado are built but never added to the
        // tree. Mostrar is not called either, so the red free-edition text stays as set here.
        if (!LicenciaDelPrograma.EnUso)
        {
            // Edición gratuita: ni caja para pegar, ni datos, ni portal. Un
            // aviso y dónde sacar la de pago.
            Pintar(_estado, Rojo);
            _estadoTitulo.Text = LanguageService.T("Licencia.Gratuita.Titulo", "Edición gratuita");
            _estadoTexto.Text = LanguageService.T("Licencia.Gratuita.Texto", "Esta edición de DorneMex no emite facturas de venta, tenga la licencia que tenga. Para facturar hace falta la edición completa: pídesela a un distribuidor de talletro.");
            cuerpo.Children.Add(_estado);
        }
        else
        {
            cuerpo.Children.Add(_estado);
            cuerpo.Children.Add(_datos);
            cuerpo.Children.Add(_portal);

            cuerpo.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Licencia.Pegar.Rotulo", "Pega aquí el texto de la licencia (empieza por WELBEVIO1.):"),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 16, 0, 4)
            });
            cuerpo.Children.Add(_pegado);

            var botones = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Passing principal: true gives only this first button the blue background and white
            // text.
            botones.Children.Add(Boton(LanguageService.T("Licencia.Boton.Pegar", "Cargar la licencia pegada"), CargarPegadaAsync, principal: true));
            botones.Children.Add(Boton(LanguageService.T("Licencia.Boton.Archivo", "Cargar archivo .lic..."), CargarArchivoAsync));
            botones.Children.Add(Boton(LanguageService.T("Licencia.Boton.Comprobar", "Comprobar ahora"), ComprobarAsync));
            cuerpo.Children.Add(botones);
            cuerpo.Children.Add(_resultado);
        }

        var pie = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 0, 20, 16),
            Spacing = 8
        };
        var cerrar = new Button { Content = LanguageService.T("Common.Close", "Cerrar"), MinWidth = 90 };
        cerrar.Click += (_, _) => Close();
        pie.Children.Add(cerrar);

        // The footer is docked to the bottom and added before the ScrollViewer, so the
        // ScrollViewer, as the last child, fills the remaining space and the Close button stays
        // visible while the body scrolls.
        var raiz = new DockPanel();
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);
        raiz.Children.Add(new ScrollViewer { Content = cuerpo, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Content = raiz;

        if (LicenciaDelPrograma.EnUso)
        {
            // Se vuelve a leer el fichero al abrir: otra ventana pudo cambiar
            // la licencia mientras estaba cerrada.
            LicenciaDelPrograma.Releer();
            // Releer runs first so that Situacion reports the state of the file just reread.
            Mostrar(LicenciaDelPrograma.Situacion());
        }
    }

    /// <summary>
    /// Each triple holds the background, border and text colour as hex strings, in the order Pintar
    /// reads them.
    /// </summary>
    private static readonly (string Fondo, string Borde, string Texto) Verde = ("#DCFCE7", "#16A34A", "#14532D");
    private static readonly (string Fondo, string Borde, string Texto) Ambar = ("#FEF3C7", "#D97706", "#78350F");
    private static readonly (string Fondo, string Borde, string Texto) Rojo = ("#FEE2E2", "#DC2626", "#7F1D1D");

    /// <summary>
    /// Whatever border is passed, the text colour always goes to _estadoTitulo and _estadoTexto.
    /// </summary>
    private void Pintar(Border b, (string Fondo, string Borde, string Texto) c)
    {
        b.Background = new SolidColorBrush(Color.Parse(c.Fondo));
        b.BorderBrush = new SolidColorBrush(Color.Parse(c.Borde));
        b.BorderThickness = new Thickness(1.5);
        _estadoTitulo.Foreground = new SolidColorBrush(Color.Parse(c.Texto));
        _estadoTexto.Foreground = new SolidColorBrush(Color.Parse(c.Texto));
    }

    private Button Boton(string texto, Func<Task> accion, bool principal = false)
    {
        var b = new Button { Content = texto, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(12, 5) };
        if (principal)
        {
            b.Background = new SolidColorBrush(Color.Parse("#2563EB"));
            b.Foreground = Brushes.White;
        }

        // While the action is awaited every registered button is disabled, so a second click
        // cannot start an overlapping load or check. The grey "connecting" text is replaced by the
        // action's own Resultado call, or cleared when a file pick is abandoned.
        b.Click += async (_, _) =>
        {
            foreach (var x in _botones)
            {
                x.IsEnabled = false;
            }

            _resultado.Text = LanguageService.T("Licencia.Conectando", "Hablando con el servicio de licencias...");
            _resultado.Foreground = Brushes.DimGray;
            try
            {
                await accion();
            }
            catch (Exception ex)
            {
                // Any exception from the action, such as a failed file read, is shown in red with
                // its message and does not propagate out of the handler.
                Resultado(false, ex.Message);
            }
            finally
            {
                // Being in finally, the buttons are re-enabled on success, on a caught error and
                // on an early return alike.
                foreach (var x in _botones)
                {
                    x.IsEnabled = true;
                }
            }
        };
        _botones.Add(b);
        return b;
    }

    private async Task CargarPegadaAsync()
    {
        var texto = _pegado.Text ?? "";
        // Whitespace-only text is rejected before the licence service is touched. The untrimmed
        // text is passed on because CargarAsync strips all whitespace itself.
        if (texto.Trim().Length == 0)
        {
            Resultado(false, LanguageService.T("Licencia.Pegar.Vacio", "Pega primero el texto de la licencia en la caja."));
            return;
        }

        await CargarAsync(texto);
    }

    private async Task CargarArchivoAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        // With no storage provider, the "connecting" text is cleared and the method returns
        // without a message.
        if (top?.StorageProvider is not { } proveedor)
        {
            _resultado.Text = "";
            return;
        }

        var elegidos = await proveedor.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = LanguageService.T("Licencia.Boton.Archivo", "Cargar archivo .lic..."),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(LanguageService.T("Licencia.Archivo.Tipo", "Licencia de talletro")) { Patterns = new[] { "*.lic", "*.txt" } }
            }
        });
        // A cancelled picker returns an empty list, which gives a null path and the same silent
        // clear below.
        var ruta = elegidos.Count == 0 ? null : elegidos[0].TryGetLocalPath();
        // `TryGetLocalPath()` puede dar "null" fuera del escritorio.
        if (string.IsNullOrWhiteSpace(ruta))
        {
            _resultado.Text = "";
            return;
        }

        // Any read error here reaches the catch in Boton's handler. The box shows the trimmed text
        // so the user sees what was loaded, while CargarAsync receives the raw text.
        var texto = await File.ReadAllTextAsync(ruta);
        _pegado.Text = texto.Trim();
        await CargarAsync(texto);
    }

    private async Task CargarAsync(string texto)
    {
        // Tal cual lo pega el correo (con saltos de línea si se ha partido), sin
        // espacios ni saltos de línea.
        var limpio = string.Concat(texto.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        // The load runs on the thread pool. Mostrar reposts itself to the UI thread if it is
        // reached from elsewhere.
        var (ok, mensaje, situacion) = await Task.Run(() => LicenciaDelPrograma.CargarAsync(limpio));
        Mostrar(situacion);
        // The result is green only when the load succeeded and the situation allows invoicing, so
        // a successful load that leaves an expired demo still shows in red. On success the text
        // goes through Mensaje; on failure the service's message is shown as is.
        Resultado(ok && situacion.PuedeFacturar, ok ? Mensaje(mensaje, situacion) : mensaje);
    }

    private async Task ComprobarAsync()
    {
        var situacion = await Task.Run(() => LicenciaDelPrograma.SincronizarAsync(true));
        Mostrar(situacion);
        var aviso = LicenciaDelPrograma.Servicio.UltimoAvisoPortal;
        // A portal notice takes priority over the situation text and makes the result red, even
        // when the situation allows invoicing.
        Resultado(situacion.PuedeFacturar && aviso is null, aviso ?? TextosLicencia.Mensaje(situacion, LicenciaDelPrograma.FechaPublicacion));
    }

    /// <summary>
    /// Si el servicio devuelve el mismo mensaje de la situación, se enseña el
    /// texto completo de la situación; si no, el del servicio.
    /// </summary>
    private static string Mensaje(string delServicio, SituacionLicencia s)
    {
        // Plain string equality: a message that differs only in case or spacing counts as
        // different, and the service's text is shown.
        return delServicio == s.Mensaje
            ? TextosLicencia.Mensaje(s, LicenciaDelPrograma.FechaPublicacion)
            : delServicio;
    }

    private void Resultado(bool bien, string texto)
    {
        _resultado.Text = texto;
        // Dark green for success, dark red for failure or any error.
        _resultado.Foreground = new SolidColorBrush(Color.Parse(bien ? "#166534" : "#991B1B"));
    }

    private void Mostrar(SituacionLicencia s)
    {
        // Called from a thread without UI access, Mostrar posts itself with the same situation and
        // returns, so the body below only runs on the UI thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Mostrar(s));
            return;
        }

        // Activa paints green, Demo amber, and every other state red.
        Pintar(_estado, s.Estado == EstadoLicencia.Activa ? Verde : s.Estado == EstadoLicencia.Demo ? Ambar : Rojo);
        _estadoTitulo.Text = Nombre(s.Estado);
        _estadoTexto.Text = TextosLicencia.Mensaje(s, LicenciaDelPrograma.FechaPublicacion);

        // Both the children and the row definitions are cleared so that Fila's row index starts at
        // 0 again. Without this, rows would pile up on each call.
        _datos.Children.Clear();
        _datos.RowDefinitions.Clear();
        // Without a licence, only the computer-name and program-version rows are shown.
        if (s.Licencia is { } l)
        {
            Fila(LanguageService.T("Licencia.Dato.Numero", "Número"), l.Id);
            Fila(LanguageService.T("Licencia.Dato.Titular", "Titular"), l.Titular);
            Fila(LanguageService.T("Licencia.Dato.Nif", "NIF"), l.Nif);
            Fila(LanguageService.T("Licencia.Dato.Puestos", "Puestos"), l.Puestos.ToString(CultureInfo.InvariantCulture));
            // Demo licences show their expiry date; other licences show the date updates are
            // covered until.
            if (l.EsDemo)
            {
                Fila(LanguageService.T("Licencia.Dato.Caduca", "Caduca"), Fecha(l.Caduca));
            }
            else
            {
                Fila(LanguageService.T("Licencia.Dato.ActualizacionesHasta", "Actualizaciones hasta"), Fecha(l.ActualizacionesHasta));
            }

            Fila(LanguageService.T("Licencia.Dato.Distribuidor", "Distribuidor"), l.Distribuidor);
            // A null activation date shows the "(sin activar)" placeholder instead of an empty
            // value.
            Fila(LanguageService.T("Licencia.Dato.ActivadoHasta", "Activado en este equipo hasta"), s.ActivacionHasta is null ? LanguageService.T("Licencia.Dato.SinActivar", "(sin activar)") : Fecha(s.ActivacionHasta));
        }

        Fila(LanguageService.T("Licencia.Dato.Equipo", "Este equipo"), HuellaEquipo.NombreEquipo());
        Fila(LanguageService.T("Licencia.Dato.Version", "Versión del programa"), $"1.1.000 ({LanguageService.T("Licencia.Dato.PublicadaEl", "publicada el")} {Fecha(LicenciaDelPrograma.FechaPublicacion)})");

        // Avisos del portal y equipos que ocupan los puestos: solo aparecen
        // cuando llegan.
        _portal.Children.Clear();
        var service = LicenciaDelPrograma.Servicio;
        var ocupados = service.EquiposOcupados;
        var aviso = service.UltimoAvisoPortal;
        // A null or empty notice adds nothing.
        if (aviso is { Length: > 0 })
        {
            _portal.Children.Add(new TextBlock
            {
                Text = aviso,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#991B1B"))
            });
        }

        if (ocupados is { Count: > 0 })
        {
            _portal.Children.Add(new TextBlock { Text = LanguageService.T("Licencia.Ocupados.Titulo", "Equipos que ocupan los puestos:"), Margin = new Thickness(0, 4, 0, 0) });
            foreach (var e in ocupados)
            {
                // Each occupied computer is listed indented, with its last connection formatted by
                // Ultima.
                _portal.Children.Add(new TextBlock { Text = $"    {e.Equipo}   ({Ultima(e.Ultima)})", FontSize = 12 });
            }

            _portal.Children.Add(new TextBlock { Text = LanguageService.T("Licencia.Ocupados.Liberar", "Tu distribuidor puede liberar uno."), FontStyle = FontStyle.Italic });
        }

        // The panel shows only if a notice or the seat list was added above.
        _portal.IsVisible = _portal.Children.Count > 0;
    }

    private void Fila(string etiqueta, string valor)
    {
        // The new row's index is the current row count. After three rows the count is 3, so the
        // next label and value go into row 3, the fourth row.
        var fila = _datos.RowDefinitions.Count;
        _datos.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _datos.Children.Add(new TextBlock { Text = etiqueta + ":", Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 14, 2) });
        var valorControl = new SelectableTextBlock { Text = valor, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 2), TextWrapping = TextWrapping.Wrap };
        // Children[^1] is the label just added. It keeps the default column 0, while the value is
        // placed in column 1.
        Grid.SetRow(_datos.Children[^1], fila);
        Grid.SetRow(valorControl, fila);
        Grid.SetColumn(valorControl, 1);
        _datos.Children.Add(valorControl);
    }

    private static string Fecha(DateOnly? fecha)
    {
        // A null date gives an empty string. InvariantCulture keeps the day/month/year separators
        // as literal slashes.
        return fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";
    }

    private static string Ultima(string iso)
    {
        // If the text does not parse, the raw string is returned unchanged. If it parses, it is
        // converted to local time and prefixed with the "última conexión" label.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? $"{LanguageService.T("Licencia.Ocupados.Ultima", "última conexión")} {d.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}"
            : iso;
    }

    /// <summary>
    /// Maps each known state to its localized display name. Any value not listed falls back to the
    /// enum's ToString text.
    /// </summary>
    public static string Nombre(EstadoLicencia e)
    {
        return e switch
        {
            EstadoLicencia.Activa => LanguageService.T("Licencia.Nombre.Activa", "Licencia activa"),
            EstadoLicencia.Demo => LanguageService.T("Licencia.Nombre.Demo", "Demostración"),
            EstadoLicencia.SinLicencia => LanguageService.T("Licencia.Nombre.SinLicencia", "Sin licencia: no factura"),
            EstadoLicencia.NoValida => LanguageService.T("Licencia.Nombre.NoValida", "Licencia no válida"),
            EstadoLicencia.PendienteActivar => LanguageService.T("Licencia.Nombre.PendienteActivar", "Falta activar este equipo"),
            EstadoLicencia.ActivacionCaducada => LanguageService.T("Licencia.Nombre.ActivacionCaducada", "Activación caducada"),
            EstadoLicencia.VersionNoCubierta => LanguageService.T("Licencia.Nombre.VersionNoCubierta", "Esta versión no está cubierta"),
            EstadoLicencia.DemoCaducada => LanguageService.T("Licencia.Nombre.DemoCaducada", "Demostración terminada"),
            _ => e.ToString()!
        };
    }
}
