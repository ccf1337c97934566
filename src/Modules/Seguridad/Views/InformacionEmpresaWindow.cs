/*
 * Builds a read-only window that reports the active company's session and database settings, the
 * installation, the Veri*factu environment banner and a diagnosis of where the listings menu file
 * is read from. The constructor lays out a scrolling panel above a button bar, then runs
 * CargarInformacion once. CargarInformacion fills the panel through the Agregar helpers while
 * building a plain-text copy of the same report in a StringBuilder, which the copy button sends to
 * the clipboard. Values that may throw are read through ObtenerValorSeguro, so one failing getter
 * shows a message in its row instead of stopping the whole report.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Views;

public sealed class InformacionEmpresaWindow : Window
{
    /// <summary>
    /// Vertical container for the banner, titles, rows and blocks; the order of the helper calls in
    /// CargarInformacion is the on-screen order.
    /// </summary>
    private readonly StackPanel _panel;
    /// <summary>
    /// Assigned once, as the last step of CargarInformacion, which the constructor runs before the
    /// window can be shown.
    /// </summary>
    private string _informeTexto = "";

    public InformacionEmpresaWindow()
    {
        Title = "Información de empresa";
        Width = 640;
        Height = 620;
        MinWidth = 480;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Must exist before CargarInformacion runs, because every helper adds its controls to it.
        _panel = new StackPanel { Margin = new Thickness(20), Spacing = 2 };

        var scroll = new ScrollViewer
        {
            Content = _panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var botonCopiar = new Button { Content = "Copiar todo" };
        botonCopiar.Click += async (_, _) =>
        {
            // If no top-level or clipboard can be obtained, the click does nothing.
            var clipboard = GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(_informeTexto);
            }
        };

        var botonCerrar = new Button { Content = "Cerrar" };
        botonCerrar.Click += (_, _) => Close();

        var barra = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 0, 20, 16),
            Spacing = 8
        };
        barra.Children.Add(botonCopiar);
        barra.Children.Add(botonCerrar);

        // The bar is docked to the bottom first; the scroll viewer is added last, so with the
        // DockPanel's default last-child fill it takes all the remaining space.
        var raiz = new DockPanel();
        DockPanel.SetDock(barra, Dock.Bottom);
        raiz.Children.Add(barra);
        raiz.Children.Add(scroll);

        Content = raiz;

        // Runs after _panel is created, because every helper writes into it.
        CargarInformacion();
    }

    private void CargarInformacion()
    {
        var sb = new StringBuilder();
        sb.AppendLine("INFORMACIÓN DE EMPRESA");
        sb.AppendLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        sb.AppendLine();

        // Goes first so the environment warning sits above every other section, both on screen and
        // in the copied text.
        AgregarCartelEntorno(sb);

        // AgregarTitulo only adds to the panel, so section titles do not appear in the copied
        // text.
        AgregarTitulo("Empresa activa");
        var empresa = AppSession.CurrentCompany;
        if (empresa != null)
        {
            AgregarFila(sb, "Código", empresa.Codigo);
            AgregarFila(sb, "Nombre", empresa.NombreEmpresa);
            // The pattern shows the user name only when it is non-null and non-empty; otherwise it
            // shows "(ninguno)".
            AgregarFila(sb, "Usuario conectado", AppSession.CurrentUser?.Usuario is { Length: > 0 } usr ? usr : "(ninguno)");
            AgregarFila(sb, "Motor de base de datos (de esta empresa)",
                empresa.Motor == MotorBaseDatos.Postgres ? "PostgreSQL" : "Access");

            // PostgreSQL companies show the server settings from AppConfig plus the per-company
            // database name; the other branch shows the database file path instead.
            if (empresa.Motor == MotorBaseDatos.Postgres)
            {
                var config = AppConfig.Postgres;
                AgregarFila(sb, "Servidor (host)", config?.Host is { Length: > 0 } host ? host : "(sin configurar en BBDD.txt)");
                // If the config is null, the whole expression becomes null and "-" is shown.
                AgregarFila(sb, "Puerto", config?.Puerto.ToString(CultureInfo.InvariantCulture) ?? "-");
                AgregarFila(sb, "Usuario de conexión", config?.Usuario is { Length: > 0 } usuario ? usuario : "(sin configurar)");
                AgregarFila(sb, "Base de datos", string.IsNullOrWhiteSpace(empresa.BaseDatosPostgres)
                    ? "(sin configurar en Permisos > Empresas)"
                    : empresa.BaseDatosPostgres);
                AgregarFila(sb, "Carpeta de listados de la empresa (1ª, solo lo que el programa no trae)",
                    ObtenerValorSeguro(() => AppSession.RutaListadosPreferenteEmpresa));
                AgregarFila(sb, "Carpeta de listados de la empresa (2ª, solo lo que el programa no trae)",
                    ObtenerValorSeguro(() => AppSession.RutaListadosEmpresa));
            }
            else
            {
                AgregarFila(sb, "Ruta de la base de datos",
                    ObtenerValorSeguro(() => AppSession.RutaBaseDatosEmpresa));
                AgregarFila(sb, "Carpeta de listados de la empresa (1ª, solo lo que el programa no trae)",
                    ObtenerValorSeguro(() => AppSession.RutaListadosPreferenteEmpresa));
                AgregarFila(sb, "Carpeta de listados de la empresa (2ª, solo lo que el programa no trae)",
                    ObtenerValorSeguro(() => AppSession.RutaListadosEmpresa));
            }
        }
        else
        {
            AgregarFila(sb, "Empresa", "No hay ninguna empresa seleccionada en esta sesión.");
        }

        AgregarTitulo("Instalación");
        // This is the engine of the login database, which can differ from the active company's
        // engine shown above.
        AgregarFila(sb, "Motor de Permisos (inicio de sesión)",
            AppConfig.Motor == MotorBaseDatos.Postgres ? "PostgreSQL" : "Access");
        if (AppConfig.Motor == MotorBaseDatos.Access)
        {
            AgregarFila(sb, "Ruta de Permisos.accdb", ObtenerValorSeguro(() => AppConfig.RutaPermisos));
            // The diagnosis text is wrapped so an exception becomes a "(no disponible: ...)" row.
            AgregarFila(sb, "Proveedor de Access en uso", ObtenerValorSeguro(() => SolvaDor.Shared.Data.ProveedorAccess.Diagnostico()));
        }
        AgregarFila(sb, "Carpeta del programa", AppContext.BaseDirectory);
        AgregarFila(sb, "Fecha de compilación", ObtenerFechaCompilacion());

        AgregarTitulo("Diagnóstico: ¿de dónde sale Znodelistmn.txt (Selección de listados)?");
        try
        {
            // Returns the path in use (null if none was found), each candidate path with an
            // existence flag, and any copies found in the company folder.
            var (rutaUsada, candidatos, copiasEmpresa) =
                DocumentoImpresionLegacyService.DiagnosticarMenuDeListados();
            AgregarFila(sb, "Se está usando", rutaUsada ?? "(no se ha encontrado en ninguna de las rutas revisadas)");
            var bloqueCandidatos = new StringBuilder();
            foreach (var (ruta, existe) in candidatos)
            {
                // Example: with two candidates where only the second exists, the block reads "✗
                // first" then "✓ second".
                bloqueCandidatos.AppendLine((existe ? "✓ " : "✗ ") + ruta);
            }
            // TrimEnd drops the trailing newline left by the last AppendLine.
            AgregarBloqueMultilinea(sb, "Rutas del programa revisadas, en orden (la primera que exista es la que se usa)",
                bloqueCandidatos.ToString().TrimEnd());
            // The block for company-folder copies is shown only when at least one copy exists.
            if (copiasEmpresa.Count > 0)
            {
                AgregarBloqueMultilinea(sb, "Copia en la carpeta de la empresa: NO se usa (el menú es siempre el del programa; se deja ahí por si quiere copiar algo a mano)",
                    string.Join(Environment.NewLine, copiasEmpresa));
            }
            AgregarFila(sb, "Impresos y listados (.txt)",
                "primero los del programa (WELBEVIO_Listados y Listados junto al programa); la carpeta de la empresa solo para los que el programa no trae. El logo (Anagrama) sí es el de la empresa primero.");
        }
        catch (Exception ex)
        {
            // Rows added before the exception stay on screen; this row is added after them.
            AgregarFila(sb, "Se está usando", "(no se ha podido comprobar: " + ex.Message + ")");
        }

        _informeTexto = sb.ToString();
    }

    /// <summary>
    /// El aviso más visible de esta ventana: en qué entorno está la empresa.
    /// </summary>
    private void AgregarCartelEntorno(StringBuilder sb)
    {
        // Not initialised here: both the try and the catch assign all five, so each is definitely
        // assigned below.
        string titular;
        string explicacion;
        string destino;
        string colorFondo;
        string colorBorde;

        try
        {
            var config = new RegistroOficialRepository().Leer();

            // GeneraRegistros is evaluated again for each AvisoEntornoVerifactu call, using the
            // same config.
            titular = AvisoEntornoVerifactu.Titular(ReglasRegistroOficial.GeneraRegistros(config), config.Entorno);
            explicacion = AvisoEntornoVerifactu.Explicacion(ReglasRegistroOficial.GeneraRegistros(config), config.Entorno);

            var esPruebas = ReglasRegistroOficial.EsEntornoDePruebas(config.Entorno);
            // Both addresses for the same environment are passed, one for the ordinary certificate
            // and one for the seal certificate.
            destino = AvisoEntornoVerifactu.DondeSeEnvia(
                ReglasRegistroOficial.GeneraRegistros(config),
                config.Entorno,
                SobreSoapVerifactu.Direccion(esPruebas, certificadoDeSello: false),
                SobreSoapVerifactu.Direccion(esPruebas, certificadoDeSello: true));

            colorFondo = AvisoEntornoVerifactu.ColorFondo(ReglasRegistroOficial.GeneraRegistros(config), config.Entorno);
            colorBorde = AvisoEntornoVerifactu.ColorBorde(ReglasRegistroOficial.GeneraRegistros(config), config.Entorno);
        }
        catch (Exception ex)
        {
            // Si no se puede leer el entorno, NO se dice "estás en pruebas": se dice que no se sabe.
            titular = "NO SE HA PODIDO LEER EL ENTORNO DE VERI*FACTU";
            explicacion = "Esta ventana no ha podido leer en qué entorno está la empresa: " + ex.Message +
                          ". No des por hecho que estás en pruebas; míralo en Tablas → Empresas → VERI*FACTU antes de facturar.";
            // Empty, so the address line is left out of both the text and the banner.
            destino = "";
            colorFondo = "#FEE2E2";
            colorBorde = "#DC2626";
        }

        // En texto plano también, por si alguien copia la ventana entera a una incidencia.
        sb.AppendLine(titular);
        sb.AppendLine(explicacion);
        if (destino.Length > 0)
        {
            sb.AppendLine(destino);
        }
        sb.AppendLine();

        var contenido = new StackPanel { Spacing = 6 };
        contenido.Children.Add(new TextBlock
        {
            Text = titular,
            FontWeight = FontWeight.Bold,
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap
        });
        contenido.Children.Add(new TextBlock
        {
            Text = explicacion,
            TextWrapping = TextWrapping.Wrap
        });
        if (destino.Length > 0)
        {
            contenido.Children.Add(new TextBlock
            {
                Text = destino,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                FontSize = 11
            });
        }

        // Color.Parse runs outside the try, so a colour string it cannot parse throws from here
        // and not into the fallback above.
        _panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse(colorFondo)),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(colorBorde)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 10),
            Child = contenido
        });
    }

    /// <summary>
    /// Only visual: nothing is written to the StringBuilder.
    /// </summary>
    private void AgregarTitulo(string texto)
    {
        _panel.Children.Add(new TextBlock
        {
            Text = texto,
            FontWeight = FontWeight.Bold,
            FontSize = 16,
            Margin = new Thickness(0, 14, 0, 6)
        });
    }

    /// <summary>
    /// TextBox de solo lectura en vez de TextBlock: permite seleccionar y copiar (Ctrl+C) el valor.
    /// </summary>
    private void AgregarFila(StringBuilder sb, string etiqueta, string valor)
    {
        // Text form is one line per row, "etiqueta: valor".
        sb.AppendLine($"{etiqueta}: {valor}");

        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,*"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var lbl = new TextBlock
        {
            Text = etiqueta,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(lbl, 0);

        // Border, background and padding are removed so the box reads as plain text while still
        // allowing selection.
        var tb = new TextBox
        {
            Text = valor,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Avalonia.Media.Brushes.Transparent,
            Padding = new Thickness(0),
            MinHeight = 0,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(tb, 1);

        fila.Children.Add(lbl);
        fila.Children.Add(tb);
        _panel.Children.Add(fila);
    }

    private void AgregarBloqueMultilinea(StringBuilder sb, string etiqueta, string contenido)
    {
        // Text form is the label line, the content, then a blank line separating it from the next
        // entry.
        sb.AppendLine($"{etiqueta}:");
        sb.AppendLine(contenido);
        sb.AppendLine();

        _panel.Children.Add(new TextBlock
        {
            Text = etiqueta,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 2)
        });

        // NoWrap with a fixed height of 150 keeps one path per line; longer or extra content
        // scrolls inside the box instead of growing the window.
        _panel.Children.Add(new TextBox
        {
            Text = contenido,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = Avalonia.Media.Brushes.LightGray,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 0, 10),
            Height = 150
        });
    }

    /// <summary>
    /// Returns the getter's value unchanged, null included, or the exception message when the
    /// getter throws any exception.
    /// </summary>
    private static string ObtenerValorSeguro(Func<string> obtenerValor)
    {
        try
        {
            return obtenerValor();
        }
        catch (Exception ex)
        {
            return "(no disponible: " + ex.Message + ")";
        }
    }

    private static string ObtenerFechaCompilacion()
    {
        try
        {
            // Location can be empty, for example in single-file deployments, which is handled the
            // same as a missing file.
            var ruta = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
            {
                return "(desconocida)";
            }

            // The entry assembly file's last write time, in local time, is what is reported as the
            // build date.
            var fecha = File.GetLastWriteTime(ruta);
            return fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        }
        catch
        {
            // Any failure reading the file or its timestamp gives the same "(desconocida)" as a
            // missing path.
            return "(desconocida)";
        }
    }
}
