/*
 * Shows an incident message as a fixed-size modal dialog over the client window.
 * IncidenciaHelper.Separar splits the message into body text and an optional extra line, which
 * appears bold in the helper's colour below the body, and the returned task completes when the
 * dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SolvaDor.Modules.Clientes.ViewModels;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow : Window
{
    private async System.Threading.Tasks.Task Incidencia(string mensaje, string titulo)
    {
        // A null cc means there is no extra line, which selects the shorter height and skips the
        // highlighted block.
        var (texto, cc) = SolvaDor.Shared.Services.IncidenciaHelper.Separar(mensaje);
        // The dialog cannot be resized, so it is 60 pixels taller when the message carries an
        // extra highlighted line.
        var dialogo = new Window { Title = titulo, Width = 460, Height = cc == null ? 200 : 260 };
        dialogo.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialogo.CanResize = false;
        dialogo.Background = Avalonia.Media.Brushes.White;

        var boton = new Button { Content = "Cerrar", Width = 100, Height = 32, HorizontalAlignment = HorizontalAlignment.Right };
        // Closing returns no result, so callers cannot tell how the dialog was dismissed.
        boton.Click += (_, _) => dialogo.Close();

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = titulo, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold });
        // Wrapping keeps long messages within the fixed 460-pixel width.
        panel.Children.Add(new TextBlock { Text = texto, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (cc != null)
        {
            panel.Children.Add(new TextBlock { Text = cc, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = SolvaDor.Shared.Services.IncidenciaHelper.Color, FontWeight = Avalonia.Media.FontWeight.Bold });
        }
        // The button goes in last, so it sits below all the text.
        panel.Children.Add(boton);

        dialogo.Content = new Border { Padding = new Avalonia.Thickness(18), Child = panel };
        // Modal to this window, so the caller's await resumes only after the dialog closes.
        await dialogo.ShowDialog(this);
    }
}
