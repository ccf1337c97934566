/*
 * Builds a resizable warning window entirely in code, centred on screen: a bold amber heading, the
 * message wrapped inside a scroll viewer and a right-aligned Cerrar button, stacked in a three-row
 * grid within a white, amber-bordered frame.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Shared.Views;

/// <summary>
/// Ventana auxiliar para rutas que no pueden arrancar su shell principal.
/// </summary>
public sealed class AvisoBloqueanteWindow : Window
{
    /// <summary>
    /// titulo serves both as the window Title and as the heading text.
    /// </summary>
    public AvisoBloqueanteWindow(string titulo, string mensaje)
    {
        Title = titulo;
        Width = 620;
        Height = 320;
        MinWidth = 480;
        MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = true;

        var titulo_ = new TextBlock
        {
            Text = titulo,
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#B45309")),
            Margin = new(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };

        var mensaje_ = new TextBlock
        {
            Text = mensaje,
            TextWrapping = TextWrapping.Wrap
        };

        var cerrar = new Button
        {
            Content = "Cerrar",
            Width = 110,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 18, 0, 0)
        };
        // Clicking closes this window without passing a result value.
        cerrar.Click += (_, _) => Close();

        // Auto,*,Auto sizes the heading and button to their content and leaves the middle row the
        // rest.
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        panel.Children.Add(titulo_);
        // The message scrolls vertically once past 420 pixels or the space left in the window, and
        // horizontal scrolling is off so the text wraps.
        panel.Children.Add(new ScrollViewer
        {
            Content = mensaje_,
            MaxHeight = 420,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });
        panel.Children.Add(cerrar);
        // Children[1] is the ScrollViewer, so it moves to the middle row while the heading stays
        // in row 0 by default; adding children in another order would misplace them.
        Grid.SetRow(panel.Children[1], 1);
        Grid.SetRow(cerrar, 2);

        Content = new Border
        {
            Padding = new(20),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#FDE68A")),
            BorderThickness = new(2),
            Child = panel
        };
    }
}
