/*
 * Builds the cells and runs the per-row actions of the bank reconciliation grid. Each action calls
 * one repository operation on the row's movement, then reloads the rows with CargarMovimientos and
 * reports the outcome through Status. An exception is caught and its message shown as an error
 * status. Actions that need the working bank account read it from ObtenerCuentaTrabajo and stop
 * with a status message when none is selected. The two undo actions ask for confirmation first.
 * The split action builds a modal dialog in code, rebuilds its fields whenever the part count or
 * subaccount option changes, and checks the amounts before calling the repository.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
    // El color del importe lo decide el signo: los negativos en rojo.
    private static Control CrearCeldaImporte(MovimientoFila? fila, INameScope _)
        => new TextBlock
        {
            Text = (fila?.Importe ?? 0m).ToString("N2", CultureInfo.CurrentCulture),
            Foreground = fila is not null && fila.Importe < 0 ? ColorRojo : Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };

    /// <summary>
    /// Status cell with the icon in bold followed by the status text; a null row gives two empty
    /// texts, the first one black.
    /// </summary>
    private static Control CrearCeldaEstado(MovimientoFila? fila, INameScope _)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new TextBlock
        {
            Text = fila?.EstadoIcono ?? string.Empty,
            Foreground = fila?.EstadoColor ?? Brushes.Black,
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = fila?.EstadoTexto ?? string.Empty,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    // ============ Reglas ============
    private void OpenReglas_Click(object? sender, RoutedEventArgs e)
    {
        // Opens a non-modal window; each click creates a new instance, so several can be open at
        // once.
        new ReglasConciliacionWindow().Show();
    }

    private void OpenAlias_Click(object? sender, RoutedEventArgs e)
    {
        new AliasConciliacionWindow().Show();
    }

    /// <summary>Cuentas de destino del traspaso: todas menos la propia.</summary>
    private IEnumerable<CuentaBancoPropia> CuentasDestinoTraspaso(IEnumerable<CuentaBancoPropia> cuentas)
        => cuentas.Where(c =>
        {
            // The working account is read inside the lambda, so it is fetched again for every
            // element at enumeration time, not when this method is called; with no working account
            // selected, every account is returned.
            var propia = ObtenerCuentaTrabajo();
            return propia == null || c.CodCuentaBanco != propia.CodCuentaBanco;
        });

    /// <summary>Cobro (importe positivo) pendiente de asignar o pago pendiente de identificar.</summary>
    private void MarcarPendiente_Click(MovimientoFila fila)
    {
        try
        {
            // Only a strictly positive amount counts as a collection; zero and negative amounts go
            // to the else branch and become pending identification.
            if (fila.Mov.Importe > 0)
                _repository.MarcarCobroPendienteAsignar(fila.Mov);
            else
                _repository.MarcarPendienteIdentificar(fila.Mov);
            // Reloading after the repository change makes the grid show the new state; it only
            // runs when the repository call did not throw.
            CargarMovimientos();
            Status(LanguageService.T("Bancos.Conciliacion.Marcado", "Movimiento actualizado."), false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private async void DeshacerConciliacion_Click(MovimientoFila fila)
    {
        // Only the Clasificado state picks the shorter message, because a classification has no
        // receipt that returns to pending.
        var esClasificado = fila.Mov.Estado == EstadoConciliacion.Clasificado;
        var confirm = await DialogService.PreguntarSiNoAsync(this,
            LanguageService.T("Bancos.Conciliacion.DeshacerConfirmarTitulo", "Deshacer conciliación"),
            esClasificado
                ? LanguageService.T("Bancos.Conciliacion.DeshacerConfirmarMensajeClasificado", "Se borrará el asiento contable generado. ¿Seguro que quieres deshacer esta clasificación?")
                : LanguageService.T("Bancos.Conciliacion.DeshacerConfirmarMensaje", "Se borrará el asiento contable generado y el recibo volverá a quedar pendiente. ¿Seguro que quieres deshacer esta conciliación?"),
            LanguageService.T("Bancos.Conciliacion.Deshacer", "↩ Deshacer conciliación"),
            LanguageService.T("Common.Cancel", "Cancelar"));
        // Cancelling leaves the movement untouched and shows no status.
        if (!confirm) return;
        try
        {
            _repository.DeshacerConciliacion(fila.Mov);
            CargarMovimientos();
            Status(LanguageService.T("Bancos.Conciliacion.Deshecho", "Deshecho -- el movimiento vuelve a estar pendiente."), false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private async void DeshacerDivision_Click(MovimientoFila fila)
    {
        // The children are the loaded rows in _todas whose MovimientoOrigen equals this movement's
        // code; their count is used only in the confirmation text. It is computed before the
        // account check.
        var hijos = _todas.Where(f => f.Mov.MovimientoOrigen == fila.Mov.CodMovimiento).ToList();
        var cuenta = ObtenerCuentaTrabajo();
        if (cuenta == null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
            return;
        }
        var confirm = await DialogService.PreguntarSiNoAsync(this,
            LanguageService.T("Bancos.Conciliacion.DeshacerDivisionConfirmarTitulo", "Deshacer división"),
            string.Format(LanguageService.T("Bancos.Conciliacion.DeshacerDivisionConfirmarMensaje", "Se borrarán los {0} pagos generados por la división. ¿Seguro que quieres deshacerla?"), hijos.Count),
            LanguageService.T("Bancos.Conciliacion.DeshacerDivision", "↩ Deshacer división"),
            LanguageService.T("Common.Cancel", "Cancelar"));
        if (!confirm) return;
        try
        {
            // The repository receives only the parent movement and the bank account code; the
            // children list built above is not passed.
            _repository.DeshacerDivision(fila.Mov, cuenta.CodCuentaBanco);
            CargarMovimientos();
            Status(LanguageService.T("Bancos.Conciliacion.Deshecho", "Deshecho -- el movimiento vuelve a estar pendiente."), false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Un traspaso es entre dos cuentas bancarias propias: la de trabajo y la elegida como destino.
    /// </summary>
    private void Traspaso_Click(MovimientoFila fila, ComboBox comboDestino)
    {
        var cuenta = ObtenerCuentaTrabajo();
        if (cuenta == null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
            return;
        }
        // The pattern match rejects both an empty selection and any item that is not a
        // CuentaBancoPropia.
        if (comboDestino.SelectedItem is not CuentaBancoPropia cuentaDestino)
        {
            Status(LanguageService.T("Bancos.Conciliacion.FaltaDestino", "Selecciona la cuenta de destino."), true);
            return;
        }

        try
        {
            // The movement is classified against the destination's CodCuenta, while the working
            // account is identified by its CodCuentaBanco. The quick cost-centre code is passed
            // only when it is not blank; otherwise null is passed.
            _repository.ClasificarMovimiento(
                fila.Mov,
                cuenta.CodCuentaBanco,
                cuentaDestino.CodCuenta,
                LanguageService.T("Bancos.Conciliacion.TipoTraspaso", "Traspaso"),
                string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
            CargarMovimientos();
            Status(LanguageService.T("Bancos.Conciliacion.Traspasado", "Traspaso registrado."), false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Marks the movement as a duplicate immediately, with no confirmation dialog.
    /// </summary>
    private void Duplicado_Click(MovimientoFila fila)
    {
        try
        {
            _repository.MarcarDuplicado(fila.Mov);
            CargarMovimientos();
            Status(LanguageService.T("Bancos.Conciliacion.Marcado", "Movimiento actualizado."), false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private async void Dividir_Click(MovimientoFila fila)
    {
        var cuenta = ObtenerCuentaTrabajo();
        if (cuenta is null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
            return;
        }

        // The items are the strings "2", "3" and "4", which CuantosPagos parses back to numbers;
        // index 0 makes two parts the default.
        var comboCantidad = new ComboBox
        {
            ItemsSource = new[] { 2, 3, 4 }.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList(),
            SelectedIndex = 0
        };
        var panelPartes = new StackPanel { Spacing = 4 };
        var partes = new List<(TextBox importe, TextBox asunto, LookupBox? cuenta)>();
        var chkSubcuentas = new CheckBox { Content = LanguageService.T("Bancos.Conciliacion.UsarSubcuentas", "Clasificar en subcuentas"), IsChecked = false };
        // The total is taken as an absolute value. For example, a movement of -150 must be split
        // into positive parts that add up to 150.
        var importeTotal = Math.Abs(fila.Mov.Importe);
        // The button stays null until after the first construirCampos call, which is why
        // actualizarBotonDividir checks for null.
        Button? botonDividir = null;

        // If the selected item cannot be parsed as an integer, the count falls back to 2.
        int CuantosPagos()
            => int.TryParse(comboCantidad.SelectedItem as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 2;

        // Amounts are parsed with the current culture; empty or unparsable text counts as 0, which
        // the click handler then rejects.
        static decimal importeDe(TextBox caja)
            => decimal.TryParse(caja.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var valor) ? valor : 0m;

        void actualizarBotonDividir()
        {
            if (botonDividir is null) return;
            botonDividir.Content = string.Format(LanguageService.T("Bancos.Conciliacion.DividirEnNPagos", "Dividir en {0} pagos"), CuantosPagos());
        }

        void construirCampos()
        {
            // Clearing both the panel and the partes list discards any amounts or subjects already
            // typed whenever the count or the checkbox changes.
            panelPartes.Children.Clear();
            partes.Clear();
            var cantidad = CuantosPagos();
            // Cabecera de columnas.
            var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // An empty cell as wide as the "Pago n" labels lines the headers up above the amount
            // and subject boxes.
            cabecera.Children.Add(new TextBlock { Text = "", Width = AnchoEtiquetaPago });
            cabecera.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Importe", "Importe :").TrimEnd(' ', ':'),
                Width = AnchoImportePago,
                FontSize = 11,
                Foreground = Brushes.Gray
            });
            cabecera.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Asunto", "Asunto :").TrimEnd(' ', ':'),
                FontSize = 11,
                Foreground = Brushes.Gray
            });
            panelPartes.Children.Add(cabecera);

            for (int i = 1; i <= cantidad; i++)
            {
                var panelPar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                panelPar.Children.Add(new TextBlock
                {
                    Text = string.Format(LanguageService.T("Bancos.Conciliacion.PagoNumero", "Pago {0}"), i),
                    Width = AnchoEtiquetaPago,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var importe = new TextBox { Width = AnchoImportePago, PlaceholderText = "0,00" };
                panelPar.Children.Add(importe);
                var asunto = new TextBox { Width = AnchoAsuntoPago, PlaceholderText = LanguageService.T("Bancos.Conciliacion.AsuntoOpcional", "(opcional)") };
                panelPar.Children.Add(asunto);
                panelPartes.Children.Add(panelPar);

                // El buscador de subcuentas, en fila propia debajo del importe.
                LookupBox? lookupSub = null;
                // The subaccount lookup is only created while the checkbox is ticked; otherwise
                // the tuple's third element stays null.
                if (chkSubcuentas.IsChecked == true)
                {
                    var panelSub = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                    panelSub.Margin = new Thickness(AnchoEtiquetaPago, 0, 0, 4);
                    lookupSub = new LookupBox
                    {
                        TableName = "SubCuentas08",
                        KeyField = "CodCuenta",
                        DescriptionField = "Titulo",
                        CodeWidth = 80,
                        DescriptionWidth = 160,
                        ForceEditable = true
                    };
                    panelSub.Children.Add(lookupSub);
                    panelPartes.Children.Add(panelSub);
                }

                partes.Add((importe, asunto, lookupSub));
            }
        }

        var panelCantidad = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panelCantidad.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Bancos.Conciliacion.DividirCuantas", "Dividir en :").TrimEnd(' ', ':'),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        });
        panelCantidad.Children.Add(comboCantidad);
        panelCantidad.Children.Add(chkSubcuentas);
        var dialogBody = new StackPanel { Spacing = 8 };
        dialogBody.Children.Add(panelCantidad);
        dialogBody.Children.Add(panelPartes);

        // Both controls rebuild the fields and refresh the button caption, so the caption always
        // matches the number of rows shown.
        comboCantidad.SelectionChanged += (_, _) => { construirCampos(); actualizarBotonDividir(); };
        chkSubcuentas.IsCheckedChanged += (_, _) => { construirCampos(); actualizarBotonDividir(); };

        // The first build runs before the button exists, so the caption refresh here would do
        // nothing; the button gets its caption when it is created.
        construirCampos();

        botonDividir = new Button
        {
            Content = string.Format(LanguageService.T("Bancos.Conciliacion.DividirEnNPagos", "Dividir en {0} pagos"), CuantosPagos())
        };
        dialogBody.Children.Add(botonDividir);

        var dialog = new Window
        {
            Title = LanguageService.T("Bancos.Conciliacion.Dividir", "Dividir movimiento"),
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = dialogBody
        };

        botonDividir.Click += (_, _) =>
        {
            // The checks run in order: every part must be non-zero, then the parts must add up to
            // the total, then each part must have a subaccount when that option is ticked.
            var sumas = partes.Select(p => importeDe(p.importe)).ToList();
            if (sumas.Any(s => s == 0))
            {
                Status(LanguageService.T("Bancos.Conciliacion.DividirImporteRequerido", "Todos los pagos deben tener un importe."), true);
                return;
            }
            var sumaPartes = sumas.Sum();
            // Exact decimal equality is required. With a total of 100.00, three parts of 33.33 add
            // up to 99.99 and are rejected, while 33.33 + 33.33 + 33.34 is accepted.
            if (sumaPartes != importeTotal)
            {
                Status(string.Format(
                    LanguageService.T("Bancos.Conciliacion.DividirSumaNoCuadra", "La suma de los pagos ({0}) no cuadra con el total ({1})."),
                    sumaPartes.ToString("N2", CultureInfo.CurrentCulture),
                    importeTotal.ToString("N2", CultureInfo.CurrentCulture)), true);
                return;
            }
            if (chkSubcuentas.IsChecked == true)
            {
                // Validation messages go to the main window's Status while the dialog stays open,
                // so the user can correct the parts.
                var sinSubcuenta = partes.Any(p => p.cuenta == null || string.IsNullOrWhiteSpace(p.cuenta.Code));
                if (sinSubcuenta)
                {
                    Status(LanguageService.T("Bancos.Conciliacion.DividirSubcuentaRequerida", "Selecciona una subcuenta."), true);
                    return;
                }
            }
            try
            {
                // The raw amount texts are passed rather than the parsed values. Subaccount codes
                // are passed only when the checkbox is ticked, otherwise null. The subject texts
                // may be null or empty.
                _repository.DividirMovimiento(
                    fila.Mov,
                    cuenta.CodCuentaBanco,
                    partes.Select(p => p.importe.Text ?? string.Empty).ToList(),
                    chkSubcuentas.IsChecked == true ? partes.Select(p => p.cuenta?.Code).ToList() : null,
                    partes.Select(p => p.asunto.Text).ToList());
                // The dialog closes only on success; if the repository throws, it stays open and
                // the error appears in the status.
                dialog.Close();
                CargarMovimientos();
                Status(LanguageService.T("Bancos.Conciliacion.Dividido", "Dividido en pagos."), false);
            }
            catch (Exception ex)
            {
                Status(ex.Message, true);
            }
        };

        // The dialog is shown modally with this window as owner, and the method waits here until
        // it closes.
        await dialog.ShowDialog(this);
    }
}
