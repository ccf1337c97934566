/*
 * A modal payment dialog for a point-of-sale sale. It shows the total, lets the user pick cash or
 * card, proposes the account configured for that choice and, for cash, shows the change while the
 * handed amount is typed. Switching the radio buttons runs AplicarFormaDePago, which swaps the
 * proposed account, enables or clears the amount box and then calls RecalcularCambio; typing in
 * the box calls RecalcularCambio directly. AceptarClick checks the account and the handed amount,
 * then closes with a ResultadoCobroTpv, while cancel closes with null.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>Ventana de cobro del TPV: forma de pago, cuenta donde entra el dinero y, en efectivo, lo entregado y el cambio.</summary>
public sealed class CobroTpvWindow : Window
{
    private readonly decimal _total;
    private readonly RadioButton _efectivo;
    private readonly RadioButton _tarjeta;
    private readonly LookupBox _cuentaLookup;
    private readonly TextBox _entregadoBox;
    private readonly TextBlock _cambioBlock;
    private readonly TextBlock _avisoBlock;
    /// <summary>
    /// Both are trimmed, with null turned into empty, in the constructor. AplicarFormaDePago copies
    /// one of them into the lookup on every switch, replacing whatever code was there.
    /// </summary>
    private readonly string _cuentaEfectivo;
    private readonly string _cuentaTarjeta;

    public CobroTpvWindow(decimal total, string cuentaEfectivoConfigurada, string cuentaTarjetaConfigurada)
    {
        _total = total;
        _cuentaEfectivo = (cuentaEfectivoConfigurada ?? "").Trim();
        _cuentaTarjeta = (cuentaTarjetaConfigurada ?? "").Trim();
        Title = LanguageService.T("Tpv.Cobro.Titulo", "Cobrar");
        Width = 480;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.White;

        var totalBlock = new TextBlock
        {
            Text = $"{LanguageService.T("Tpv.Cobro.Total", "Total a cobrar")}: {total.ToString("N2", CultureInfo.CurrentCulture)}",
            FontSize = 22, FontWeight = FontWeight.Bold
        };

        _efectivo = new RadioButton
        {
            Content = LanguageService.T("Tpv.Cobro.Efectivo", "Efectivo"),
            GroupName = "FormaPagoTpv",
            IsChecked = true
        };
        _tarjeta = new RadioButton
        {
            Content = LanguageService.T("Tpv.Cobro.Tarjeta", "Tarjeta"),
            GroupName = "FormaPagoTpv"
        };

        // Starts on the cash account because cash is the option checked by default.
        _cuentaLookup = new LookupBox
        {
            TableName = "SubCuentas08", KeyField = "CodCuenta", DescriptionField = "Titulo",
            KeyPrefix = "57",
            ForceEditable = true, CodeWidth = 110, DescriptionWidth = 250,
            Code = _cuentaEfectivo
        };

        _entregadoBox = new TextBox { Width = 140, FontSize = 18 };
        _cambioBlock = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#166534")) };
        _avisoBlock = new TextBlock { Foreground = Brushes.DarkRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var entregaPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Tpv.Cobro.Entregado", "Entrega"), VerticalAlignment = VerticalAlignment.Center },
                _entregadoBox,
                new TextBlock { Text = LanguageService.T("Tpv.Cobro.Cambio", "Cambio") + ":", VerticalAlignment = VerticalAlignment.Center },
                _cambioBlock
            }
        };

        _entregadoBox.TextChanged += (_, _) => RecalcularCambio();
        // These handlers are attached after _efectivo was already checked, so the initial state is
        // applied by the explicit call at the end of the constructor. A switch changes both
        // buttons, so AplicarFormaDePago can run twice; it reads only the current state, so both
        // runs end the same way.
        _efectivo.IsCheckedChanged += (_, _) => AplicarFormaDePago();
        _tarjeta.IsCheckedChanged += (_, _) => AplicarFormaDePago();

        var aceptarBtn = new Button
        {
            Content = LanguageService.T("Tpv.Cobro.Aceptar", "Cobrar y facturar"),
            Height = 40, MinWidth = 170,
            FontWeight = FontWeight.Bold,
            Background = new SolidColorBrush(Color.Parse("#2563EB")), Foreground = Brushes.White,
            IsDefault = true
        };
        aceptarBtn.Click += (_, _) => AceptarClick();

        var cancelarBtn = new Button { Content = LanguageService.T("Tpv.Cobro.Cancelar", "Cancelar"), Height = 40, MinWidth = 110, IsCancel = true };
        cancelarBtn.Click += (_, _) => Close(null);

        Content = new Border
        {
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    totalBlock,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, Children = { _efectivo, _tarjeta } },
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = LanguageService.T("Tpv.Cobro.Cuenta", "El dinero entra en la cuenta"), FontSize = 12 },
                            _cuentaLookup
                        }
                    },
                    entregaPanel,
                    new TextBlock { Text = LanguageService.T("Tpv.Cobro.Nota", "Lo entregado y el cambio son solo para ti: no se guardan ni se le cuentan a la AEAT. Lo que se factura es el total."), FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#6B7280")), TextWrapping = TextWrapping.Wrap },
                    _avisoBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children = { cancelarBtn, aceptarBtn }
                    }
                }
            }
        };

        AplicarFormaDePago();
    }

    private void AplicarFormaDePago()
    {
        // IsChecked is a nullable bool; comparing it to true treats null as card.
        var esEfectivo = _efectivo.IsChecked == true;
        _cuentaLookup.Code = esEfectivo ? _cuentaEfectivo : _cuentaTarjeta;
        _entregadoBox.IsEnabled = esEfectivo;
        // Switching to card clears the typed amount, so switching back to cash starts from a blank
        // box.
        if (!esEfectivo)
        {
            _entregadoBox.Text = string.Empty;
        }
        RecalcularCambio();
    }

    private void RecalcularCambio()
    {
        if (_efectivo.IsChecked != true)
        {
            _cambioBlock.Text = "—";
            return;
        }

        // An empty, unparseable, zero or negative amount shows a dash instead of a change figure.
        if (!TryLeerDecimal(_entregadoBox.Text, out var entregado) || entregado <= 0)
        {
            _cambioBlock.Text = "—";
            return;
        }

        // Example: with a total of 12.50, handing over 20 shows 7.50 in green, while handing over
        // 10 shows "faltan 2.50" in red.
        var cambio = entregado - _total;
        _cambioBlock.Text = cambio < 0
            ? $"{LanguageService.T("Tpv.Cobro.Falta", "faltan")} {(-cambio).ToString("N2", CultureInfo.CurrentCulture)}"
            : cambio.ToString("N2", CultureInfo.CurrentCulture);
        _cambioBlock.Foreground = cambio < 0
            ? new SolidColorBrush(Color.Parse("#C00000"))
            : new SolidColorBrush(Color.Parse("#166534"));
    }

    private static bool TryLeerDecimal(string? texto, out decimal valor)
    {
        valor = 0;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        // Commas become dots and parsing uses the invariant culture, so "12,5" and "12.5" both
        // give 12.5. A grouped amount such as "1.234,50" becomes "1.234.50" and fails.
        return decimal.TryParse(texto.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
    }

    private void AceptarClick()
    {
        var cuenta = (_cuentaLookup.Code ?? string.Empty).Trim();
        var esEfectivo = _efectivo.IsChecked == true;

        // A missing account is a warning, not a block. The first click shows the message and
        // returns, and a second click while the message is still visible goes on with an empty
        // account.
        if (string.IsNullOrWhiteSpace(cuenta) && !_avisoBlock.IsVisible)
        {
            _avisoBlock.Text = LanguageService.T(
                "Tpv.Cobro.SinCuenta",
                "No hay cuenta puesta para esta forma de pago (Tablas → Valores por defecto → Configuraciones). Si sigues, la venta se factura igual pero su recibo queda PENDIENTE de cobrar a mano en Cartera. Vuelve a pulsar «Cobrar y facturar» para continuar así.");
            _avisoBlock.IsVisible = true;
            return;
        }

        // Both stay 0 for card, and for cash when the amount is blank, unparseable or not
        // positive, so the result then carries 0 and 0.
        decimal entregado = 0, cambio = 0;
        if (esEfectivo && TryLeerDecimal(_entregadoBox.Text, out var entregadoLeido) && entregadoLeido > 0)
        {
            entregado = entregadoLeido;
            cambio = entregadoLeido - _total;
            // A short payment keeps the window open; for example, a total of 30 with 25 handed
            // over gives -5 and shows the warning.
            if (cambio < 0)
            {
                _avisoBlock.Text = LanguageService.T("Tpv.Cobro.NoLlega", "Lo que entrega el cliente no llega al total. Corrígelo o déjalo en blanco.");
                _avisoBlock.IsVisible = true;
                return;
            }
        }

        Close(new ResultadoCobroTpv(esEfectivo, cuenta, entregado, cambio));
    }

    /// <summary>
    /// The dialog's result. Cambio is Entregado minus the total, so 50 handed over on 42.30 gives
    /// 7.70. CodCuenta may be empty if the missing-account warning was passed.
    /// </summary>
    public sealed record ResultadoCobroTpv(bool FormaEfectivo, string CodCuenta, decimal Entregado, decimal Cambio);
}
