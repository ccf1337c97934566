using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Seguridad.Views;

/// <summary>
/// La declaración responsable del productor (RD 1007/2023, art. 13.2) y su <b>número
/// de obligaciones</b> del artículo 14.5, ambos calculados por el propio sistema a
/// partir del versionado del software y de las empresas vigentes — nunca cosidos a
/// mano. Es el comprobante que el usuario guarda y puede presentar ante la AEAT.
/// </summary>
public sealed class DeclaracionResponsableWindow : Window
{
    private readonly DeclaracionResponsable _declaracion;

    public DeclaracionResponsableWindow()
    {
        // The declaration is built once, from the published version date at midnight, and the
        // whole window shows and saves that same text; it does not follow later changes while the
        // window is open.
        _declaracion = GeneradorDeclaracionResponsable.Actual(VersionSistemaInformatico.FechaPublicacion.ToDateTime(TimeOnly.MinValue));

        Title = "Declaración responsable del productor";
        Width = 880;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var raiz = new DockPanel { LastChildFill = true, Margin = new Thickness(12) };

        // Pie: guardar o cerrar.
        var pie = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        var guardar = new Button { Content = "Guardar como fichero de texto…" };
        guardar.Click += async (_, _) => await GuardarAsync();
        pie.Children.Add(guardar);
        var cerrar = new Button { Content = "Cerrar" };
        cerrar.Click += (_, _) => Close();
        pie.Children.Add(cerrar);
        // The footer and warning are docked before the text box because LastChildFill gives the
        // remaining space to the last child added.
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);

        // Aviso: si falta algún dato, no se le vende un fichero incompleto como bueno.
        if (!_declaracion.EstaCompleta)
        {
            var aviso = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#FEE2E2")),
                BorderBrush = new SolidColorBrush(Color.Parse("#B91C1C")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = GeneradorDeclaracionResponsable.AvisoIncompleta(_declaracion.QueFalta),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#7F1D1D")),
                    FontWeight = FontWeight.SemiBold,
                },
            };
            DockPanel.SetDock(aviso, Dock.Top);
            raiz.Children.Add(aviso);
        }

        // El texto, de sólo lectura y seleccionable, en monoespacio para leerlo cómodo.
        raiz.Children.Add(new TextBox
        {
            Text = _declaracion.Texto,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            FontSize = 12,
            VerticalContentAlignment = VerticalAlignment.Top,
        });

        Content = raiz;
    }

    /// <summary>Le ofrece el fichero como texto plano (UTF-8), nombre y carpeta a su elección.</summary>
    private async Task GuardarAsync()
    {
        // Without a top level or storage provider there is nowhere to offer a save dialog, so the
        // button silently does nothing.
        var archivos = GetTopLevel(this)?.StorageProvider;
        if (archivos is null) return;

        // The suggested name carries the current version, so declarations saved from different
        // versions do not overwrite each other by default.
        var destino = await archivos.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Guardar la declaración responsable",
            SuggestedFileName = $"Declaracion_responsable_DorneMex_{VersionSistemaInformatico.Actual}.txt",
            DefaultExtension = "txt",
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Texto") { Patterns = new[] { "*.txt" } },
            },
        });
        // Null means the user cancelled the picker; nothing is written.
        if (destino is null) return;

        try
        {
            // Each save opens the chosen file anew through the storage provider, so the writer and
            // stream are disposed before the method returns even when writing fails.
            await using var salida = await destino.OpenWriteAsync();
            // UTF-8 without a byte order mark: the file starts directly with the text, so readers
            // that treat a BOM as content see no stray leading characters.
            await using var escritor = new StreamWriter(salida, new UTF8Encoding(false));
            await escritor.WriteAsync(_declaracion.Texto);
        }
        catch (Exception ex)
        {
            // Sin permiso de escritura o carpeta bloqueada: se le avisa, la ventana sigue abierta y el
            // usuario lo intenta en otro sitio, sin que la aplicación se caiga.
            var error = new Window
            {
                Title = "No se pudo guardar",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBlock
                {
                    Text = $"La declaración no se ha guardado: {ex.Message}",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(16),
                },
            };
            await error.ShowDialog(this);
        }
    }
}
