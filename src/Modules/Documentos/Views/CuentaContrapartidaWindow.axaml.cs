/*
 * Builds, entirely in code, a fixed-size modal that asks for a contra account and a posting date
 * for an on-account payment of the given amount. The constructor creates the lookup, date picker
 * and warning text as fields, then lays them out above Cancel and Accept buttons. Accept validates
 * both values: it either shows a warning and keeps the window open, or closes with the account and
 * date. Cancel closes with null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>Modal para indicar la cuenta contable de contrapartida (Caja/Banco, cuentas del grupo 57) y la fecha
/// del asiento de un pago a cuenta. Al aceptar cierra devolviendo la cuenta y la fecha; al cancelar devuelve
/// null. La aceptación se rechaza si la cuenta o la fecha quedan vacías.</summary>
public sealed class CuentaContrapartidaWindow : Window
{
    /// <summary>
    /// Read only when Accept is pressed. Its Code starts preset, so the user may accept without
    /// typing an account.
    /// </summary>
    private readonly LookupBox _cuentaLookup;
    private readonly CalendarDatePicker _fechaPicker;
    /// <summary>
    /// Hidden until a check fails. Both warnings reuse it, so only the latest message is shown.
    /// </summary>
    private readonly TextBlock _avisoBlock;

    /// <summary>
    /// The amount is only displayed, formatted with two decimals under the current culture. It does
    /// not take part in the result.
    /// </summary>
    public CuentaContrapartidaWindow(decimal importe)
    {
        Title = "Pago a Cuenta";
        Width = 460;
        Height = 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.White;

        var titulo = new TextBlock { Text = "Pago a Cuenta", FontSize = 16, FontWeight = FontWeight.Bold };
        var detalle = new TextBlock
        {
            Text = $"Importe: {importe:N2}. Indica la cuenta contable de contrapartida (Caja/Banco) y la fecha con las que se va a asentar este pago a cuenta.",
            TextWrapping = TextWrapping.Wrap
        };

        _cuentaLookup = new LookupBox
        {
            TableName = "SubCuentas08",
            KeyField = "CodCuenta",
            DescriptionField = "Titulo",
            KeyPrefix = "57",
            ForceEditable = true,
            CodeWidth = 100,
            DescriptionWidth = 240,
            Code = "5720000001"
        };
        // Defaults to today, but the user can clear it, which is why Accept checks for a missing
        // date.
        _fechaPicker = new CalendarDatePicker { Width = 200, SelectedDate = DateTime.Today };
        _avisoBlock = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var aceptar = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB")),
            Foreground = Brushes.White
        };
        aceptar.Click += (_, _) => AceptarClick();
        var cancelar = new Button { Content = "Cancelar", Width = 100, Height = 32 };
        // A null result tells the caller the user cancelled, as opposed to the tuple returned by
        // Accept.
        cancelar.Click += (_, _) => Close(null);

        Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    titulo,
                    detalle,
                    new StackPanel { Spacing = 2, Children = { new TextBlock { Text = "Cuenta contrapartida", FontSize = 12 }, _cuentaLookup } },
                    new StackPanel { Spacing = 2, Children = { new TextBlock { Text = "Fecha del asiento", FontSize = 12 }, _fechaPicker } },
                    _avisoBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Avalonia.Thickness(0, 8, 0, 0),
                        Children = { cancelar, aceptar }
                    }
                }
            }
        };
    }

    /// <summary>Valida la cuenta y la fecha; si todo es válido cierra el modal devolviéndolas, si no muestra un
    /// aviso y permanece abierto.</summary>
    private void AceptarClick()
    {
        // A null Code becomes empty and the value is trimmed, so " 5720000001 " is returned as
        // "5720000001" and a blank entry fails the check.
        var cuenta = (_cuentaLookup.Code ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cuenta))
        {
            _avisoBlock.Text = "Indica la cuenta contable de contrapartida.";
            _avisoBlock.IsVisible = true;
            return;
        }
        // Binds the non-null DateTime. A cleared picker shows the date warning instead.
        if (_fechaPicker.SelectedDate is not DateTime fecha)
        {
            _avisoBlock.Text = "Indica la fecha del asiento.";
            _avisoBlock.IsVisible = true;
            return;
        }
        // The result is a (string, DateTime) tuple, so callers must unpack that shape from the
        // dialog result.
        Close((cuenta, fecha));
    }
}
