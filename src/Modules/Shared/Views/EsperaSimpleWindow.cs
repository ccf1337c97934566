/*
 * Shows a small fixed-size window with no title bar, containing a wrapping, centered message above
 * a progress bar that animates without a value. The message is given at construction and can be
 * replaced later through ActualizarMensaje.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting.Unicode;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Threading;



namespace SolvaDor.Modules.Shared.Views;

public sealed class EsperaSimpleWindow : Window
{
    /// <summary>
    /// Kept as a field so ActualizarMensaje can change the text after the window is built.
    /// </summary>
    private readonly TextBlock _mensajeTexto;

    public EsperaSimpleWindow(string mensaje)
    {
        Title = "Un momento...";
        Width = 420;
        Height = 150;
        CanResize = false;
        WindowDecorations = Avalonia.Controls.WindowDecorations.BorderOnly;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse("#F1F5F9"));

        var raiz = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 14,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        _mensajeTexto = new TextBlock
        {
            Text = mensaje,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center
        };

        raiz.Children.Add(_mensajeTexto);

        // Indeterminate mode needs no Value, because no progress fraction is tracked.
        raiz.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 8
        });

        Content = raiz;
    }

    /// <summary>
    /// Changes only the message text. Avalonia controls must be touched on the UI thread, so
    /// background callers should go through Dispatcher.UIThread.
    /// </summary>
    public void ActualizarMensaje(string mensaje)
    {
        _mensajeTexto.Text = mensaje;
    }
}
