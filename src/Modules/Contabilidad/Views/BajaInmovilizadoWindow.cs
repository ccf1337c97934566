using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>La baja de un inmovilizado, pedida en diálogo: la fecha, la causa, el importe
/// recibido, la "cuenta del cobro" y la "cuenta de pérdidas o beneficios" que elija el usuario.</summary>
public sealed record BajaDeInmovilizadoPedida(
    DateTime Fecha, string Causa, decimal Importe, string CuentaDelCobro, string CuentaDePerdidasOBeneficios);

/// <summary>El diálogo de la baja de inmovilizado. El diálogo reúne la fecha, la causa y
/// el importe que se recibe por el activo (0 por omisión);
/// la cuenta del cobro y la de pérdida o beneficio se eligen del listado de subcuentas.</summary>
public sealed class BajaInmovilizadoWindow : Window
{
    private readonly CalendarDatePicker _fecha;
    private readonly TextBox _causa;
    private readonly TextBox _importe;
    private readonly SolvaDor.Shared.Controls.LookupBox _cobro;
    private readonly SolvaDor.Shared.Controls.LookupBox _contrapartida;
    private readonly TextBlock _aviso;
    private readonly DatosDelActivo _activo;

    public BajaInmovilizadoWindow(string queSeDaDeBaja, DatosDelActivo activo, DateTime fechaSugerida)
    {
        _activo = activo;
        Title = LanguageService.T("Inmovilizado.Baja.Titulo", "Dar de baja el activo");
        Width = 640; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _fecha = new CalendarDatePicker { SelectedDate = fechaSugerida.Date, Width = 150 };
        _causa = new TextBox { Classes = { "erpInput" }, Width = 300 };
        _importe = new TextBox
        {
            Classes = { "erpInput" }, Width = 120,
            Text = 0m.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
        };
        // Las dos cuentas se eligen de la lista de subcuentas y admiten escritura.
        _cobro = new SolvaDor.Shared.Controls.LookupBox
        {
            TableName = "SubCuentas08", KeyField = "CodCuenta",
            DescriptionField = "Titulo", CodeWidth = 110, DescriptionWidth = 240,
            ForceEditable = true
        };
        // Same source as the payment account; the two codes are checked by the rules, not here, so
        // they may even be equal.
        _contrapartida = new SolvaDor.Shared.Controls.LookupBox
        {
            TableName = "SubCuentas08", KeyField = "CodCuenta",
            DescriptionField = "Titulo", CodeWidth = 110, DescriptionWidth = 240,
            ForceEditable = true
        };
        _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var dar = new Button { Content = LanguageService.T("Inmovilizado.Baja.Dar", "Dar de baja"), IsDefault = true };
        var cancelar = new Button { Content = LanguageService.T("Inmovilizado.Pago.Cancelar", "Cancelar"), IsCancel = true };
        dar.Click += (_, _) => Dar();
        // Closing with null tells the caller that nothing was requested; a filled request comes
        // only from Dar.
        cancelar.Click += (_, _) => Close(null);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        botones.Children.Add(cancelar);
        botones.Children.Add(dar);

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new TextBlock { Text = queSeDaDeBaja, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                Fila(LanguageService.T("Inmovilizado.Label.Fecha", "Fecha"), _fecha),
                Fila(LanguageService.T("Inmovilizado.Label.Causa", "Causa"), _causa),
                Fila(LanguageService.T("Inmovilizado.Label.ImporteRecibido", "Importe recibido"), _importe),
                Fila(LanguageService.T("Inmovilizado.Baja.CuentaCobro", "Cuenta del cobro (caja, banco o cliente)"), _cobro),
                Fila(LanguageService.T("Inmovilizado.Baja.CuentaContrapartida", "Cuenta de pérdida o beneficio (671 / 771)"), _contrapartida),
                _aviso, botones
            }
        };
    }

    /// <summary>
    /// Fixed label width keeps every control aligned in one column; long labels wrap instead of
    /// pushing the control.
    /// </summary>
    private static Control Fila(string etiqueta, Control control)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = etiqueta, Width = 210, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(control);
        return panel;
    }

    private void Dar()
    {
        // Only the date part is kept, so a time of day never reaches the request.
        var fecha = _fecha.SelectedDate?.Date;
        // The amount is read with the same helper whatever the culture, since the box is filled
        // with "N2" in the current culture (0 shows as 0.00 or 0,00).
        var importe = NumeroDeTexto.Leer(_importe.Text);
        var cobro = (_cobro.Code ?? "").Trim();
        var contrapartida = (_contrapartida.Code ?? "").Trim();

        // Se reúne todo lo que falta para avisar de una vez.
        var faltan = new List<string>();
        if (fecha is null) faltan.Add(LanguageService.T("Inmovilizado.Baja.FaltaFecha", "la fecha"));
        // The check runs on a copy of the asset carrying the amount typed here, so the rules see
        // the amount being received rather than the one stored on the asset; the stored data is
        // left unchanged if the dialog is cancelled.
        faltan.AddRange(ReglasAmortizacion.LoQueFaltaParaAsentarLaBaja(ConElImporte(importe), cobro, contrapartida));
        if (faltan.Count > 0)
        {
            // All missing items go in one message, for example "Falta: la fecha; …", and the
            // dialog stays open with no result.
            _aviso.Text = LanguageService.T("Inmovilizado.Pago.Falta", "Falta") + ": " + string.Join("; ", faltan) + ".";
            _aviso.IsVisible = true;
            return;
        }
        // The date is non-null here because a missing date was added to the list above and
        // returned early. The cause may be empty: it is not among the required data.
        Close(new BajaDeInmovilizadoPedida(fecha!.Value, (_causa.Text ?? "").Trim(), importe, cobro, contrapartida));
    }

    /// <summary>Copia de los datos del activo con el importe que se recibe por la baja.</summary>
    private DatosDelActivo ConElImporte(decimal importe) => new()
    {
        CodInventario = _activo.CodInventario, Concepto = _activo.Concepto, ImpCompra = _activo.ImpCompra,
        ImpAmortizado = _activo.ImpAmortizado, ImpBaja = importe,
        SubInmovilizado = _activo.SubInmovilizado, SubDotacion = _activo.SubDotacion, SubAmortizacion = _activo.SubAmortizacion
    };
}
