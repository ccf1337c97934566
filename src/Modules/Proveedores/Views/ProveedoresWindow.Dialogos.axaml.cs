/*
 * Builds modal dialogs in code for the supplier window: a confirmation that reports whether
 * Aceptar closed it, and a notice that shows a message with an optional highlighted incident line.
 * Both open centered over this window and await ShowDialog, so callers resume only after the
 * dialog closes. A click handler reads the document type from the clicked button's Tag, builds a
 * configuration from it and opens a new document.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Proveedores.Views;

public partial class ProveedoresWindow : Window
{
    private async System.Threading.Tasks.Task<bool> ConfirmarAsync(string titulo, string mensaje)
    {
        var dialogo = new Window { Title = titulo, Width = 460, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Avalonia.Media.Brushes.White };
        // Stays false unless Aceptar is clicked, so closing through Cancelar or the window's own
        // close control returns false.
        bool confirmado = false;
        var btnSi = new Button { Content = "Aceptar", Width = 100, Height = 32, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB")), Foreground = Avalonia.Media.Brushes.White };
        btnSi.Click += (_, _) => { confirmado = true; dialogo.Close(); };
        var btnNo = new Button { Content = "Cancelar", Width = 100, Height = 32 };
        btnNo.Click += (_, _) => { dialogo.Close(); };
        dialogo.Content = new Border { Padding = new Avalonia.Thickness(18), Child = new StackPanel { Spacing = 16, Children = { new TextBlock { Text = titulo, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold }, new TextBlock { Text = mensaje, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { btnNo, btnSi } } } } };
        // The task completes only when the dialog closes, so confirmado holds the result of the
        // last click.
        await dialogo.ShowDialog(this);
        return confirmado;
    }

    private async System.Threading.Tasks.Task MostrarAvisoProveedorAsync(string titulo, string mensaje)
    {
        // Separa el texto del mensaje de la incidencia resaltada via IncidenciaHelper.
        var (texto, incidencia) = SolvaDor.Shared.Services.IncidenciaHelper.Separar(mensaje);
        // The dialog grows from 200 to 260 pixels tall only when Separar returned an incident,
        // leaving room for the extra bold line.
        var dialogo = new Window { Title = titulo, Width = 460, Height = incidencia == null ? 200 : 260, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Avalonia.Media.Brushes.White };
        var btnOk = new Button { Content = "Cerrar", Width = 100, Height = 32, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        btnOk.Click += (_, _) => dialogo.Close();
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = titulo, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = texto, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (incidencia != null)
        {
            panel.Children.Add(new TextBlock { Text = incidencia, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = SolvaDor.Shared.Services.IncidenciaHelper.Color, FontWeight = Avalonia.Media.FontWeight.Bold });
        }
        panel.Children.Add(btnOk);
        dialogo.Content = new Border { Padding = new Avalonia.Thickness(18), Child = panel };
        await dialogo.ShowDialog(this);
    }

    // Lanzaderas de documentos
    private async void OnNuevoDocumentoProveedorClick(object? sender, RoutedEventArgs e)
    {
        // A non-button sender, or a button whose Tag is missing or not a string, does nothing.
        if (sender is Button boton && boton.Tag is string tipo)
        {
            // The Tag string is the only input that selects which document configuration is built.
            var config = CrearConfigDocumentoProveedor(tipo);
            await AbrirNuevoDocumentoDeProveedor(config);
        }
    }
}
