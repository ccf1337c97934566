/*
 * Builds an error window entirely in code and shows its parts stacked vertically: a bold dark-red
 * title, an optional wrapped subtitle, the message in a read-only text box, and a right-aligned
 * close button.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class DocumentoErrorDialog : Window
{
    public DocumentoErrorDialog(string titulo, string mensaje, string? subtitulo = null)
    {
        Title = titulo;
        Width = 680;
        Height = 360;
        MinWidth = 560;
        MinHeight = 260;

        // Centers the window over the owner window it is shown from.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        var header = new TextBlock
        {
            Text = titulo,
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.DarkRed,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };

        var content = new Avalonia.Controls.StackPanel();
        content.Children.Add(header);

        // A null, empty or whitespace-only subtitle adds no row, so the message sits directly
        // under the title.
        if (!string.IsNullOrWhiteSpace(subtitulo))
        {
            content.Children.Add(new TextBlock
            {
                Text = subtitulo,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 0, 0, 10)
            });
        }

        // A read-only TextBox keeps long messages within 180–220 pixels of height and lets the
        // user select and copy the text.
        var scroll = new TextBox
        {
            Text = mensaje,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 180,
            MaxHeight = 220
        };

        var btnCerrar = new Button
        {
            Content = "Cerrar",
            Width = 110,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 14, 0, 0)
        };
        btnCerrar.Click += (_, _) => Close();

        content.Children.Add(scroll);
        content.Children.Add(btnCerrar);

        // The padded white Border wraps the whole stack as the window's single content.
        Content = new Border
        {
            Padding = new Avalonia.Thickness(18),
            Background = Brushes.White,
            Child = content
        };
    }
}
