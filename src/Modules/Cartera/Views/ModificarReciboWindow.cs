/*
 * Edits a copy of a receipt in a dialog built in code, covering the invoice number, due date,
 * amount, payment mode and the issued and accounted flags. The constructor fills each control from
 * the given receipt and sets ReciboResultado to a clone of it, so the property is never null even
 * if the user cancels. Aceptar validates the amount, rebuilds ReciboResultado from a fresh clone
 * of the original plus the control values, and closes with true. Cancelar closes with false and
 * leaves the result as the untouched clone, so callers should rely on the edits only after a true
 * result.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Cartera.Views;

/// <summary>Ventana sencilla para modificar un recibo existente: nº factura, fecha de vencimiento, importe, modo de pago, emitido y contabilizado.</summary>
public sealed class ModificarReciboWindow : Window
{
    /// <summary>
    /// Source for every fresh clone and for fallback values; this class only reads it and never
    /// assigns its fields.
    /// </summary>
    private readonly ReciboDocumento _original;
    private readonly TextBox _numFacturaBox;
    private readonly CalendarDatePicker _fechaVencimientoPicker;
    private readonly TextBox _importeBox;
    private readonly LookupBox _modoPagoLookup;
    private readonly CheckBox _emitidoCheck;
    private readonly CheckBox _contabilizadoCheck;

    /// <summary>Recibo resultado: copia del original, con los cambios si el usuario pulsa Aceptar.</summary>
    public ReciboDocumento ReciboResultado { get; private set; }

    /// <param name="recibo">Recibo a modificar (no se toca hasta que el usuario pulse Aceptar).</param>
    public ModificarReciboWindow(ReciboDocumento recibo)
    {
        _original = recibo;
        // Gives callers a usable object even when the dialog is closed without pressing Aceptar.
        ReciboResultado = recibo.Clone();

        Title = "Modificar Recibo";
        Width = 460;
        Height = 420;
        MinWidth = 420;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var tituloBlock = new TextBlock
        {
            Text = $"Recibo {recibo.NumFactura} - {recibo.NumRecibo}",
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };

        _numFacturaBox = new TextBox { Text = recibo.NumFactura, Width = 200 };

        _fechaVencimientoPicker = new CalendarDatePicker
        {
            Width = 200,
            SelectedDate = recibo.FechaVencimiento
        };

        // The amount is shown with two decimals in the current culture so that AceptarClick can
        // parse it back with the same culture. An amount with more decimals is displayed rounded
        // to two, and if the text is left unchanged, the rounded value is what gets saved on
        // Aceptar.
        _importeBox = new TextBox { Text = recibo.Importe.ToString("N2", CultureInfo.CurrentCulture), Width = 200 };

        _modoPagoLookup = new LookupBox
        {
            TableName = "ModoPago",
            KeyField = "CodPago",
            DescriptionField = "Descripcion",
            Code = recibo.CodPago,
            CodeWidth = 70,
            DescriptionWidth = 220,
            ForceEditable = true
        };

        _emitidoCheck = new CheckBox { Content = "Emitido", IsChecked = recibo.Emitido };
        _contabilizadoCheck = new CheckBox { Content = "Contabilizado", IsChecked = recibo.Contabilizado };

        var aceptarButton = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#16A34A")),
            Foreground = Brushes.White
        };
        aceptarButton.Click += (_, _) => AceptarClick();

        var cancelarButton = new Button
        {
            Content = "Cancelar",
            Width = 100,
            Height = 32
        };
        // False marks cancellation for the caller; ReciboResultado still holds the unmodified
        // clone.
        cancelarButton.Click += (_, _) => Close(false);

        Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    tituloBlock,
                    CampoCon("Nº Factura", _numFacturaBox),
                    CampoCon("Fecha vencimiento", _fechaVencimientoPicker),
                    CampoCon("Importe", _importeBox),
                    CampoCon("Modo de pago", _modoPagoLookup),
                    _emitidoCheck,
                    _contabilizadoCheck,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Avalonia.Thickness(0, 12, 0, 0),
                        Children = { cancelarButton, aceptarButton }
                    }
                }
            }
        };
    }

    private static StackPanel CampoCon(string etiqueta, Control control)
    {
        return new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = etiqueta, FontSize = 12 },
                control
            }
        };
    }

    private void AceptarClick()
    {
        // An unparsable, zero or negative amount silently restores the original figure and keeps
        // the dialog open, and none of the other fields are applied.
        if (!decimal.TryParse(_importeBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var importe) || importe <= 0)
        {
            _importeBox.Text = _original.Importe.ToString("N2", CultureInfo.CurrentCulture);
            return;
        }

        // Starts again from the original rather than the constructor's clone, so any field not
        // edited here comes straight from the receipt passed in.
        ReciboResultado = _original.Clone();
        // A blank or whitespace-only invoice number keeps the original value; any other text is
        // trimmed before it is stored.
        ReciboResultado.NumFactura = string.IsNullOrWhiteSpace(_numFacturaBox.Text) ? _original.NumFactura : _numFacturaBox.Text.Trim();
        ReciboResultado.FechaVencimiento = _fechaVencimientoPicker.SelectedDate;
        ReciboResultado.Importe = importe;
        ReciboResultado.CodPago = _modoPagoLookup.Code;
        // An indeterminate check box, whose IsChecked is null, counts as false.
        ReciboResultado.Emitido = _emitidoCheck.IsChecked.GetValueOrDefault();
        ReciboResultado.Contabilizado = _contabilizadoCheck.IsChecked.GetValueOrDefault();

        Close(true);
    }
}
