/*
 * Builds a fixed-size modal dialog in code that asks how much of a receipt's total should be split
 * off into a new receipt. The constructor stores the total and lays out an amount box, a hidden
 * warning line and two buttons. Aceptar checks the typed amount against the stored total and
 * closes with that decimal, while Cancelar closes with null, so the caller awaiting the dialog
 * gets either a valid amount or null.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace SolvaDor.Modules.Cartera.Views;

/// <summary>Ventana modal para fraccionar un recibo: el usuario indica el importe nuevo.</summary>
public sealed class FraccionarReciboWindow : Window
{
    /// <summary>
    /// Upper bound for validation: AceptarClick rejects any amount equal to or above this total, so
    /// the original receipt always keeps a positive remainder.
    /// </summary>
    private readonly decimal _importeTotal;
    private readonly TextBox _importeBox;
    private readonly TextBlock _avisoBlock;

    /// <param name="importeTotal">Importe total del recibo a fraccionar (solo lectura, para informar).</param>
    public FraccionarReciboWindow(decimal importeTotal)
    {
        _importeTotal = importeTotal;

        Title = "Fraccionar Recibo";
        Width = 400;
        Height = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.White;

        var tituloBlock = new TextBlock
        {
            Text = "Fraccionar Recibo",
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.Bold
        };

        var infoBlock = new TextBlock
        {
            Text = $"Importe total del recibo: {importeTotal:N2}. Indica el importe que se separará en un recibo nuevo; el resto quedará en este recibo.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        _importeBox = new TextBox { Width = 160 };

        // Starts hidden and appears on the first failed validation; it stays visible with the same
        // text after any later failed attempts.
        _avisoBlock = new TextBlock
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false
        };

        var aceptarButton = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB")),
            Foreground = Brushes.White
        };
        aceptarButton.Click += (_, _) => AceptarClick();

        var cancelarButton = new Button
        {
            Content = "Cancelar",
            Width = 100,
            Height = 32
        };
        // A null result tells cancel apart from acceptance, because an accepted amount is always
        // strictly positive.
        cancelarButton.Click += (_, _) => Close(null);

        Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    tituloBlock,
                    infoBlock,
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = "Importe a separar", FontSize = 12 },
                            _importeBox
                        }
                    },
                    _avisoBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Avalonia.Thickness(0, 8, 0, 0),
                        Children = { cancelarButton, aceptarButton }
                    }
                }
            }
        };
    }

    private void AceptarClick()
    {
        // Parses with the current culture's separators and allows thousands grouping, so under a
        // Spanish culture "1.234,50" reads as 1234.50. With a total of 100, typing 30 passes and
        // closes with 30, while 0, 100, 150 or non-numeric text fall into the warning branch.
        if (!decimal.TryParse(_importeBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var importe)
            || importe <= 0
            || importe >= _importeTotal)
        {
            _avisoBlock.Text = "El importe debe ser mayor que 0 y menor que el importe total del recibo.";
            _avisoBlock.IsVisible = true;
            // Returning here keeps the window open so the user can correct the amount.
            return;
        }

        Close(importe);
    }
}
