/*
 * Shows a backup's summary, lets the user choose where and how to restore it, and checks those
 * choices before reporting back. The constructor builds every control and keeps references in
 * fields. The read-only properties read those controls directly, so they still hold the user's
 * choices after the window closes. Only Aceptar sets CarpetaDestino and Confirmado; Cancelar or
 * closing the window leaves Confirmado false. Restoring over the open company requires typing its
 * name. The PostgreSQL database name and the clean option are shown only when the manifest's
 * engine is Postgres.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.BaseDatos.Views;

/// <summary>
/// Ventana para restaurar una copia de seguridad. Obliga a elegir dónde:
/// la opción «encima de la empresa abierta» pide confirmación escribiendo el nombre de
/// la empresa, porque es la única que destruye datos (todo lo que haya desde la copia).
/// </summary>
public sealed class RestaurarCopiaWindow : Window
{
    /// <summary>
    /// Kept so Aceptar can check the engine again when the user confirms, after the constructor has
    /// finished.
    /// </summary>
    private readonly ManifiestoCopia _manifiesto;
    private readonly RadioButton _opcionCarpeta;
    private readonly RadioButton _opcionEncima;
    private readonly TextBox _carpeta;
    private readonly TextBox _confirmacion;
    private readonly CheckBox _chkCatalogo;
    private readonly CheckBox _chkLimpiarPostgres;
    private readonly TextBox _basePostgres;
    private readonly TextBlock _aviso;

    /// <summary>
    /// Starts false and is set true only at the end of Aceptar, after every check passes. The
    /// caller should ignore CarpetaDestino and the other options unless this is true.
    /// </summary>
    public bool Confirmado { get; private set; }

    /// <summary>True si se restaura encima de la empresa abierta; false si a una carpeta.</summary>
    public bool EncimaDeLaEmpresa => _opcionEncima.IsChecked == true;

    /// <summary>Carpeta elegida. Solo vale si <see cref="EncimaDeLaEmpresa"/> es false.</summary>
    public string CarpetaDestino { get; private set; } = "";

    /// <summary>
    /// The checkbox is disabled when the copy has no catalog and starts unchecked, so in that case
    /// this is always false.
    /// </summary>
    public bool RestaurarCatalogo => _chkCatalogo.IsChecked == true;
    /// <summary>
    /// The checkbox starts checked, so this reads true unless the user unticks it. That includes
    /// non-Postgres copies, where the box is hidden but still checked.
    /// </summary>
    public bool LimpiarAntes => _chkLimpiarPostgres.IsChecked == true;
    /// <summary>
    /// Null text counts as empty, and spaces are trimmed. Aceptar rejects an empty value for
    /// Postgres copies.
    /// </summary>
    public string BaseDatosPostgres => (_basePostgres.Text ?? "").Trim();

    public RestaurarCopiaWindow(ManifiestoCopia manifiesto)
    {
        // A null manifest throws at once, so every later use of _manifiesto can assume it is set.
        _manifiesto = manifiesto ?? throw new System.ArgumentNullException(nameof(manifiesto));

        Title = "Restaurar una copia de seguridad";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The engine match ignores case, so "postgres" also counts. Aceptar repeats the same test.
        bool esPostgres = string.Equals(manifiesto.Motor, "Postgres", System.StringComparison.OrdinalIgnoreCase);
        // The open company is read once here, only for the label and to enable the option. Aceptar
        // reads the session again, in case it has changed since.
        var empresaAbierta = AppSession.CurrentCompany;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };

        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Text = $"Copia del {manifiesto.FechaTexto} — {manifiesto.NombreEmpresa} ({manifiesto.CodigoEmpresa}) — {manifiesto.Motor}"
        });

        panel.Children.Add(new TextBlock
        {
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Text = $"Lleva: {manifiesto.Contenido.Resumen()}. {manifiesto.Ficheros.Count} fichero(s), " +
                $"{CopiaSeguridadTextos.Tamano(manifiesto.TotalBytes)} sin comprimir. " +
                $"Hecha por {(manifiesto.Usuario.Length > 0 ? manifiesto.Usuario : "(sin usuario)")} en {manifiesto.Equipo}. " +
                $"Carpeta original: {manifiesto.CarpetaEmpresaOriginal}"
        });

        // --- Dónde restaurar ---
        _opcionCarpeta = new RadioButton { GroupName = "DestinoRestauracion", Content = "A una carpeta aparte (no toca nada de lo que hay ahora)", IsChecked = true };
        panel.Children.Add(_opcionCarpeta);

        var filaCarpeta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(24, 0, 0, 0) };
        // Prefilled with a suggested folder, which is empty if the suggestion could not be built.
        _carpeta = new TextBox { Width = 460, Text = CarpetaPropuesta(manifiesto) };
        filaCarpeta.Children.Add(_carpeta);

        var bExaminar = new Button { Content = "…", Width = 36 };
        // The handler awaits the folder picker, so the typed path changes only after the user
        // picks a folder.
        bExaminar.Click += async (_, _) => await ElegirCarpetaAsync();
        filaCarpeta.Children.Add(bExaminar);
        panel.Children.Add(filaCarpeta);

        panel.Children.Add(new TextBlock
        {
            Margin = new Avalonia.Thickness(24, 0, 0, 0),
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Text = "Lo normal para mirar qué hay dentro antes de tocar nada. Después puedes dar de alta " +
                "una empresa que apunte a esa carpeta y abrirla como una más."
        });

        // With no company open this option is disabled, so the folder option, which starts
        // checked, stays the only choice.
        _opcionEncima = new RadioButton
        {
            GroupName = "DestinoRestauracion",
            Content = empresaAbierta == null
                ? "Encima de la empresa abierta (no hay ninguna empresa abierta)"
                : $"Encima de la empresa abierta: {empresaAbierta.NombreEmpresa} — {empresaAbierta.PathFicheros}",
            IsEnabled = empresaAbierta != null,
            Foreground = Brushes.DarkRed
        };
        panel.Children.Add(_opcionEncima);

        panel.Children.Add(new TextBlock
        {
            Margin = new Avalonia.Thickness(24, 0, 0, 0),
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap,
            Text = "Esto PISA los datos de la empresa con los de la copia. Todo lo que se haya hecho desde " +
                "esa copia se pierde. Antes de restaurar, el programa hace una copia de lo que hay ahora."
        });

        var filaConfirmacion = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(24, 0, 0, 0) };
        filaConfirmacion.Children.Add(new TextBlock { Text = "Escribe el nombre de la empresa para confirmarlo:", VerticalAlignment = VerticalAlignment.Center });
        _confirmacion = new TextBox { Width = 240 };
        filaConfirmacion.Children.Add(_confirmacion);
        panel.Children.Add(filaConfirmacion);

        // --- Opciones comunes ---
        _chkCatalogo = new CheckBox
        {
            Content = "Restaurar también el catálogo de empresas y la configuración (permisos.accdb, BBDD.txt)",
            IsEnabled = manifiesto.Contenido.CatalogoYConfiguracion
        };
        panel.Children.Add(_chkCatalogo);
        panel.Children.Add(new TextBlock
        {
            Margin = new Avalonia.Thickness(24, 0, 0, 0),
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Text = manifiesto.Contenido.CatalogoYConfiguracion
                ? "Solo para montar un ordenador nuevo desde cero. En un ordenador que ya funciona, dejarlo sin marcar: " +
                  "cambiaría la lista de empresas y la configuración de conexión de ESTE equipo."
                : "Esta copia no lleva catálogo ni configuración."
        });

        // Both controls are created even for other engines, so BaseDatosPostgres and LimpiarAntes
        // never hit a null field. They are added to the panel only for Postgres.
        _basePostgres = new TextBox { Width = 240, Text = manifiesto.BaseDatosPostgres, IsVisible = esPostgres };
        _chkLimpiarPostgres = new CheckBox { Content = "Vaciar la base de datos antes de restaurar (--clean)", IsVisible = esPostgres, IsChecked = true };
        if (esPostgres)
        {
            var filaBd = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            filaBd.Children.Add(new TextBlock { Text = "Base de datos de PostgreSQL donde restaurar:", VerticalAlignment = VerticalAlignment.Center });
            filaBd.Children.Add(_basePostgres);
            panel.Children.Add(filaBd);
            panel.Children.Add(_chkLimpiarPostgres);
        }

        _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_aviso);

        // --- Acciones ---
        var filaBotones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Clicking does not close the window directly. Aceptar closes it only if every check
        // passes; otherwise it writes the reason into _aviso and leaves the window open.
        var bAceptar = new Button { Content = "Restaurar", Background = new SolidColorBrush(Color.Parse("#B45309")), Foreground = Brushes.White, Width = 120, Height = 32 };
        bAceptar.Click += (_, _) => Aceptar();
        var bCancelar = new Button { Content = "Cancelar", Width = 120, Height = 32 };
        bCancelar.Click += (_, _) => Close();
        filaBotones.Children.Add(bAceptar);
        filaBotones.Children.Add(bCancelar);
        panel.Children.Add(filaBotones);

        // The height follows the content and the window cannot be resized, so the ScrollViewer
        // lets a tall panel still be reached.
        Content = new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Una carpeta nueva propuesta para la restauración, al lado de la carpeta ORIGINAL de la empresa
    /// (fuera de ella), con un nombre que lleva el código de la empresa y la fecha de la copia.
    /// </summary>
    private static string CarpetaPropuesta(ManifiestoCopia manifiesto)
    {
        try
        {
            // Trailing separators are trimmed first so GetDirectoryName returns the folder's
            // parent. For example, "C:\Empresas\E01\" becomes "C:\Empresas\E01", whose parent is
            // "C:\Empresas". Without the trim, the result would be the company folder itself.
            string padre = manifiesto.CarpetaEmpresaOriginal.Length > 0
                ? System.IO.Path.GetDirectoryName(manifiesto.CarpetaEmpresaOriginal.TrimEnd(System.IO.Path.DirectorySeparatorChar)) ?? ""
                : "";

            // Si no hay carpeta padre calculable, se propone dentro de la carpeta temporal del sistema.
            if (padre.Length == 0)
                padre = System.IO.Path.GetTempPath();

            // Con la fecha de la copia, no con la de hoy: así se ve de qué copia es la restauración.
            string nombre = $"Restaurada_{manifiesto.CodigoEmpresa}_{manifiesto.FechaUtc.ToLocalTime():yyyyMMdd_HHmm}";
            return System.IO.Path.Combine(padre, nombre);
        }
        catch (System.Exception)
        {
            // Any failure while building the path leaves the box empty. Aceptar then asks for a
            // folder instead of using a bad path.
            return "";
        }
    }

    private async System.Threading.Tasks.Task ElegirCarpetaAsync()
    {
        // Without a storage provider, the button does nothing and the typed path stays as it is.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider == null) return;

        var carpetas = await provider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Carpeta donde restaurar",
            AllowMultiple = false
        });
        if (carpetas.Count == 0) return;

        // A picked folder with no local path leaves the current text unchanged.
        var ruta = carpetas[0].TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(ruta)) _carpeta.Text = ruta;
    }

    private void Aceptar()
    {
        // For the overwrite option the checks run in order: a company is open, the typed name
        // matches, and the company has a folder. The first failure shows a message and returns,
        // and Confirmado stays false.
        if (EncimaDeLaEmpresa)
        {
            var empresa = AppSession.CurrentCompany;
            if (empresa == null) { _aviso.Text = "No hay ninguna empresa abierta."; return; }
            // Both sides are trimmed and case is ignored, so typing " empresa uno " matches a
            // company named "Empresa Uno".
            if (!string.Equals((_confirmacion.Text ?? "").Trim(), empresa.NombreEmpresa.Trim(),
                    System.StringComparison.OrdinalIgnoreCase))
            {
                _aviso.Text = $"Para restaurar encima hay que escribir exactamente el nombre de la empresa: \"{empresa.NombreEmpresa}\".";
                return;
            }
            if (string.IsNullOrWhiteSpace(empresa.PathFicheros))
            {
                _aviso.Text = "La empresa abierta no tiene carpeta configurada.";
                return;
            }
            // The destination becomes the open company's own folder, which is why the typed name
            // is required first.
            CarpetaDestino = empresa.PathFicheros;
        }
        else
        {
            var carpeta = (_carpeta.Text ?? "").Trim();
            if (carpeta.Length == 0) { _aviso.Text = "Indica la carpeta donde restaurar."; return; }
            // Only emptiness is checked here. The folder may not exist yet, as with the suggested
            // one.
            CarpetaDestino = carpeta;
        }

        // This check runs after CarpetaDestino has been set. A rejection here can leave that
        // property filled while Confirmado stays false.
        if (string.Equals(_manifiesto.Motor, "Postgres", System.StringComparison.OrdinalIgnoreCase)
            && BaseDatosPostgres.Length == 0)
        {
            _aviso.Text = "Indica en qué base de datos de PostgreSQL hay que restaurar.";
            return;
        }

        // The only place Confirmado becomes true, just before the window closes.
        Confirmado = true;
        Close();
    }
}
