/*
 * Shows a fixed-width dialog where the user records the payment for a fixed-asset purchase. The
 * user picks a date, a bank or cash account and an amount, while the supplier debt account is
 * shown as read-only text. The constructor fills the fields from the suggested values and connects
 * the buttons. Registrar reads the fields back and asks
 * ReglasCompraDeInmovilizado.LoQueFaltaParaElPago what is missing. If anything is, the list
 * appears in a red notice; otherwise the window closes with a PagoDeInmovilizadoPedido, and Cancel
 * closes it with null.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>Lo que el usuario decide al registrar un pago de inmovilizado.</summary>
public sealed record PagoDeInmovilizadoPedido(DateTime Fecha, string CuentaDelBanco, decimal Importe);

/// <summary>
/// Ventanita para los pagos de inmovilizado: fecha, banco y el importe.
/// </summary>
public sealed class PagoInmovilizadoWindow : Window
{
    private readonly CalendarDatePicker _fecha;
    private readonly LookupBox _banco;
    private readonly TextBox _importe;
    private readonly TextBlock _aviso;
    /// <summary>
    /// Trimmed once, so the header text and the validation in Registrar use the same account code.
    /// </summary>
    private readonly string _cuenta523;

    public PagoInmovilizadoWindow(string queSePaga, string cuenta523, string nombreProveedor,
        DateTime fechaSugerida, decimal importeSugerido, string bancoSugerido)
    {
        // A null argument becomes an empty string so that the trim and the later text join do not
        // fail.
        _cuenta523 = (cuenta523 ?? "").Trim();
        Title = LanguageService.T("Inmovilizado.Pago.Titulo", "Registrar pago");
        Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _fecha = new CalendarDatePicker { SelectedDate = fechaSugerida.Date, Width = 150 };
        _banco = new LookupBox
        {
            TableName = "SubCuentas08",
            KeyField = "CodCuenta",
            DescriptionField = "Titulo",
            CodeWidth = 110,
            DescriptionWidth = 240,
            ForceEditable = true,
            Code = bancoSugerido ?? ""
        };
        // Shows the amount with group separators and two decimals, for example 1234.5 as
        // "1,234.50" in an English culture. Registrar reads this text back with
        // NumeroDeTexto.Leer.
        _importe = new TextBox { Width = 120, Text = importeSugerido.ToString("N2") };
        _importe.Classes.Add("erpInput");
        // Hidden until a check fails; a successful check closes the window, so the notice is never
        // hidden again.
        _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var botonPagar = new Button { Content = LanguageService.T("Inmovilizado.Pago.Registrar", "Registrar el pago"), IsDefault = true };
        var botonCancelar = new Button { Content = LanguageService.T("Inmovilizado.Pago.Cancelar", "Cancelar"), IsCancel = true };
        // IsDefault and IsCancel let Enter and Escape trigger these same two handlers.
        botonPagar.Click += (_, _) => Registrar();
        botonCancelar.Click += (_, _) => Close(null);

        var pie = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { botonCancelar, botonPagar }
        };

        var raiz = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = queSePaga, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = LanguageService.T("Inmovilizado.Pago.Debe", "Al Debe, la deuda con el proveedor:") + "  " + _cuenta523 + "  " + (nombreProveedor ?? "").Trim(), TextWrapping = TextWrapping.Wrap, Opacity = .85 },
                Fila(LanguageService.T("Inmovilizado.Pago.Fecha", "Fecha :"), _fecha),
                Fila(LanguageService.T("Inmovilizado.Pago.Banco", "Al Haber, banco o caja (57…) :"), _banco),
                Fila(LanguageService.T("Inmovilizado.Pago.Importe", "Importe :"), _importe),
                _aviso,
                pie
            }
        };
        Content = raiz;
    }

    /// <summary>
    /// The fixed label width of 200 keeps every input in the same column.
    /// </summary>
    private static Control Fila(string etiqueta, Control control)
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila.Children.Add(new TextBlock { Text = etiqueta, Width = 200, VerticalAlignment = VerticalAlignment.Center });
        fila.Children.Add(control);
        return fila;
    }

    private void Registrar()
    {
        // A cleared picker gives null, which is left for the rule check to report; the time part
        // is dropped.
        DateTime? fecha = _fecha.SelectedDate is { } f ? f.Date : (DateTime?)null;
        string banco = (_banco.Code ?? "").Trim();
        decimal importe = NumeroDeTexto.Leer(_importe.Text);

        // Each returned entry names a missing item, so two items produce "Falta: a, b." in the
        // notice.
        IReadOnlyList<string> falta = ReglasCompraDeInmovilizado.LoQueFaltaParaElPago(_cuenta523, banco, fecha, importe);
        if (falta.Count > 0)
        {
            _aviso.Text = LanguageService.T("Inmovilizado.Pago.Falta", "Falta") + ": " + string.Join(", ", falta) + ".";
            _aviso.IsVisible = true;
            return;
        }
        // The null-forgiving access assumes the rule check lists something whenever fecha is null.
        Close(new PagoDeInmovilizadoPedido(fecha!.Value, banco, importe));
    }
}
