/*
 * Builds an Avalonia window that closes when Escape is pressed, plus two factories for wrapping
 * text blocks bound to a "Mensaje" property: a small amber-brown warning text and a plain message
 * text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Views;

public partial class ModelosHaciendaWindow : Window
{
    public ModelosHaciendaWindow()
    {
        InitializeComponent();
        // Escape is checked on the window's own KeyDown, so it closes from any focused child that
        // lets the key through.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private static Control CrearTextoAviso()
    {
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#92400E"))
        };
        // ReflectionBinding looks up "Mensaje" by name at runtime on the DataContext the block
        // inherits once placed in the tree.
        texto.Bind(TextBlock.TextProperty, new ReflectionBinding("Mensaje"));
        return texto;
    }

    private static Control CrearTextoMensaje()
    {
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        };
        texto.Bind(TextBlock.TextProperty, new ReflectionBinding("Mensaje"));
        return texto;
    }
}
