/*
 * A dialog built entirely in code that lists an invoice's receipts as rows, each with a date
 * picker and an amount box, and keeps a bold running total of the typed amounts. The constructor
 * makes two sets of clones of the input: one backs the rows, and the other is the default for
 * RecibosResultado, so the caller's list is never modified. Accepting rebuilds the result from the
 * rows and closes with true. Cancelling closes with false and leaves the default clones in place.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Cartera.Models;

namespace SolvaDor.Modules.Cartera.Views;

/// <summary>
/// Ventana para revisar/corregir a mano los vencimientos de los recibos de una factura.
/// Muestra cada recibo con su fecha de vencimiento y importe individual, y un botón
/// "Aceptar" que devuelve la lista resultante. "Cancelar" cierra sin cambios para
/// que se usen los vencimientos automáticos.
/// </summary>
public sealed class VencimientosManualesWindow : Window
{
    /// <summary>
    /// Clones that the rows are built from. AceptarClick copies them again rather than editing
    /// them.
    /// </summary>
    private readonly List<ReciboDocumento> _original;
    /// <summary>
    /// Ties each cloned receipt to its row controls, in input order. Both the total and the accept
    /// step walk this list.
    /// </summary>
    private readonly List<(ReciboDocumento recibo, CalendarDatePicker picker, TextBox importe)> _filas = new();

    /// <summary>
    /// Holds unchanged clones of the input until AceptarClick replaces it.
    /// </summary>
    public List<ReciboDocumento> RecibosResultado { get; private set; }

    public VencimientosManualesWindow(string tituloFactura, IReadOnlyList<ReciboDocumento> recibos)
    {
        _original = recibos.Select(r => r.Clone()).ToList();
        RecibosResultado = recibos.Select(r => r.Clone()).ToList();

        Title = "Revisar vencimientos";
        Width = 480;
        // Grows 56 per receipt from a base of 160 and is capped at 640. For example, 3 receipts
        // give 328, and 9 would give 664, so the height is 640.
        Height = Math.Min(160 + (recibos.Count * 56), 640);
        MinWidth = 420;
        MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;

        var header = new TextBlock
        {
            Text = $"Recibos de la factura {tituloFactura} — revisa fechas e importes",
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var panel = new StackPanel { Spacing = 10 };

        foreach (var recibo in _original)
        {
            var picker = new CalendarDatePicker { Width = 150, SelectedDate = recibo.FechaVencimiento };
            // Formatted with N2 in the current culture, which includes group separators. The
            // parsing below uses NumberStyles.Number in the same culture, so the text reads back
            // as the same value.
            var importeBox = new TextBox { Text = recibo.Importe.ToString("N2", CultureInfo.CurrentCulture), Width = 110 };

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("70,Auto,150,Auto,110"),
                Margin = new Thickness(0, 0, 0, 0)
            };

            var numLbl = new TextBlock { Text = $"Nº {recibo.NumRecibo}", VerticalAlignment = VerticalAlignment.Center };
            var venceLbl = new TextBlock { Text = "Vto.:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            var importeLbl = new TextBlock { Text = "Importe:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) };

            Grid.SetColumn(numLbl, 0);
            Grid.SetColumn(venceLbl, 1);
            Grid.SetColumn(picker, 2);
            Grid.SetColumn(importeLbl, 3);
            Grid.SetColumn(importeBox, 4);

            row.Children.Add(numLbl);
            row.Children.Add(venceLbl);
            row.Children.Add(picker);
            row.Children.Add(importeLbl);
            row.Children.Add(importeBox);

            panel.Children.Add(row);
            _filas.Add((recibo, picker, importeBox));
        }

        var scroll = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 420
        };

        var sumaTextBlock = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            FontWeight = FontWeight.Bold
        };
        // Runs after the loop, once _filas has every row, so the first total covers all receipts.
        ActualizarSuma(sumaTextBlock);

        foreach (var fila in _filas)
        {
            // PropertyChanged fires for any property of the box, not only Text. Each time, the
            // whole total is recomputed from every row.
            fila.importe.PropertyChanged += (_, _) => ActualizarSuma(sumaTextBlock);
        }

        var aceptarBtn = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Color.Parse("#16A34A")),
            Foreground = Brushes.White
        };
        aceptarBtn.Click += (_, _) => AceptarClick();

        var cancelarBtn = new Button
        {
            Content = "Cancelar (usar automático)",
            Width = 190,
            Height = 32
        };
        // RecibosResultado keeps the initial clones on this path.
        cancelarBtn.Click += (_, _) => Close(false);

        var botonesPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Children = { cancelarBtn, aceptarBtn }
        };

        var contenido = new StackPanel
        {
            Children = { header, scroll, sumaTextBlock, botonesPanel }
        };

        Content = new Border { Padding = new Thickness(18), Child = contenido };
    }

    private void ActualizarSuma(TextBlock destino)
    {
        decimal total = 0;
        foreach (var fila in _filas)
        {
            // Text that doesn't parse adds nothing, so it counts as zero in the displayed total.
            if (decimal.TryParse(fila.importe.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var imp))
            {
                total += imp;
            }
        }
        destino.Text = $"Suma de recibos: {total.ToString("N2", CultureInfo.CurrentCulture)}";
    }

    private void AceptarClick()
    {
        var resultado = new List<ReciboDocumento>(_filas.Count);

        foreach (var fila in _filas)
        {
            // Cloned again so the row's clone in _original stays as it was.
            var recibo = fila.recibo.Clone();

            // If the picker was cleared, the receipt keeps its original due date.
            recibo.FechaVencimiento = fila.picker.SelectedDate ?? fila.recibo.FechaVencimiento;

            // If the amount doesn't parse, the receipt keeps its original Importe. The displayed
            // total treats the same text as zero, so the two can differ.
            if (decimal.TryParse(fila.importe.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var imp))
            {
                recibo.Importe = imp;
            }

            resultado.Add(recibo);
        }

        // Set before Close so the result is already in place when the caller continues.
        RecibosResultado = resultado;
        Close(true);
    }
}
