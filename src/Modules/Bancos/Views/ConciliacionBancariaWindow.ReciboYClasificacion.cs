/*
 * Carries out the actions of the reconciliation window's panels for one bank movement: reconciling
 * it against a single chosen receipt, opening that receipt's invoice attachments, switching the
 * third-party lookup between customers and suppliers, marking the movement as pending invoice, and
 * classifying it to a ledger account. The interactive handlers validate the panel inputs, write
 * through _repository or _reciboRepository, reload the movements with CargarMovimientos, and
 * report through Status or AvisarAsientoGenerado. They catch repository exceptions and show them
 * as status messages. The checker and worker pairs split this up: TerceroIndicado and
 * ClasificacionValida only validate, while MarcarFilaPendienteFactura and ClasificarFila only
 * write and rely on their caller having validated first.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SolvaDor.Modules.Bancos.Repositories;
using Avalonia.Media;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using SkiaSharp;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
    /// <summary>
    /// Reconciles the movement in fila with the one receipt selected in gridRecibos. When the
    /// amounts differ, it asks the user to split the receipt or add a difference line, then
    /// reconciles, reloads and reports. Being async void, it must not let exceptions escape, so the
    /// whole write path sits inside the try/catch.
    /// </summary>
    private async void ConciliarReciboSeleccionado(DataGrid gridRecibos, RadioButton radioCliente, MovimientoFila fila)
    {
        // A multi-selection is refused outright rather than narrowed to the first row, because
        // only one receipt can be reconciled per movement.
        if (gridRecibos.SelectedItems.Count > 1)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SoloUnRecibo", "Solo se puede conciliar con un recibo cada vez. Si este movimiento corresponde a varios recibos (p.ej. una factura pagada en varios recibos juntos), usa antes \"Dividir en varios pagos\" para repartirlo, y concilia cada parte con su propio recibo."), true);
            return;
        }

        if (gridRecibos.SelectedItem is not ReciboFilaCandidata candidata)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaRecibo", "Selecciona un recibo de la lista."), true);
            return;
        }

        var recibo = candidata.Recibo;
        var cuenta = ObtenerCuentaTrabajo();
        if (cuenta == null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
            return;
        }

        try
        {
            // The customer/supplier radio decides which side of the ledger the receipt belongs to,
            // both for splitting and for reconciling.
            bool esCliente = radioCliente.IsChecked == true;
            int codMovimiento = fila.Mov.CodMovimiento;
            var seleccionGrid = _grid.SelectedItem as MovimientoFila;
            // Logs the row captured by the panel alongside _seleccionada and the grid's current
            // selection, so the trace shows whether they point at different movements.
            TrazaConciliacion($"ConstruirPanelBuscarFactura.Click(Conciliar): fila(closure)=\"{fila.Concepto}\" (Cod={codMovimiento}) _seleccionada=\"{_seleccionada?.Concepto ?? "(null)"}\" (Cod={_seleccionada?.Mov.CodMovimiento.ToString() ?? "-"}) _grid.SelectedItem=\"{seleccionGrid?.Concepto ?? "(null)"}\" (Cod={seleccionGrid?.Mov.CodMovimiento.ToString() ?? "-"}) recibo=Factura {recibo.NumFactura}/Recibo {recibo.NumRecibo} Importe={recibo.Importe} Tercero={recibo.CodTercero}");

            // The movement's sign gives its direction, so only its magnitude is compared with the
            // receipt. For example, a movement of -120.00 against a receipt of 150.00 compares
            // 120.00 with 150.00, and the dialog text presents the difference as the amount
            // missing.
            decimal importeBanco = Math.Abs(fila.Mov.Importe);
            var cuadre = RepartoMovimientoService.Comparar(importeBanco, recibo.Importe);
            decimal diferencia = RepartoMovimientoService.Diferencia(importeBanco, recibo.Importe);
            TrazaConciliacion($"Conciliar: importeBanco={importeBanco:N2}, importeRecibo={recibo.Importe:N2}, cuadre={cuadre}, diferencia={diferencia:N2}.");

            bool partirRecibo = false;
            bool crearLineaDiferencia = false;
            // Receipt larger than the bank amount: the only way forward is splitting. Declining
            // returns before any write, leaving nothing reconciled.
            if (cuadre == CuadreConciliacion.ReciboMayor)
            {
                partirRecibo = await DialogService.PreguntarSiNoAsync(
                    this,
                    LanguageService.T("Bancos.Conciliacion.ImporteNoCoincideTitulo", "El importe no coincide"),
                    string.Format(LanguageService.T("Bancos.Conciliacion.ImporteReciboMayor", "El recibo de la factura {0} es de {1:N2} y el banco ha movido {2:N2}: faltan {3:N2}.\n\n¿Quieres que parta el recibo en dos -- uno de {2:N2}, que se concilia ahora, y otro de {3:N2} que se queda pendiente de cobro en la misma factura?\n\nSi dices que no, no se concilia nada."),
                        recibo.NumFactura, recibo.Importe, importeBanco, diferencia),
                    LanguageService.T("Bancos.Conciliacion.PartirRecibo", "Partir el recibo y conciliar"),
                    LanguageService.T("Common.Cancel", "Cancelar"));
                if (!partirRecibo)
                {
                    Status(LanguageService.T("Bancos.Conciliacion.ImporteNoCoincideCancelado", "No se ha conciliado nada: el recibo vale más que el importe del banco."), true);
                    return;
                }
            }
            else if (cuadre == CuadreConciliacion.ReciboMenor)
            {
                // Receipt smaller than the bank amount: the reconciliation goes ahead whatever the
                // answer. The answer only decides whether the surplus also gets its own pending
                // line.
                crearLineaDiferencia = await DialogService.PreguntarSiNoAsync(
                    this,
                    LanguageService.T("Bancos.Conciliacion.ImporteNoCoincideTitulo", "El importe no coincide"),
                    string.Format(LanguageService.T("Bancos.Conciliacion.ImporteReciboMenor", "El banco ha movido {0:N2} y el recibo de la factura {1} es solo de {2:N2}: sobran {3:N2}.\n\nSe va a asociar igualmente a esa factura. ¿Quieres que además te deje una línea de conciliación nueva de {3:N2}, pendiente de identificar, para la diferencia?"),
                        importeBanco, recibo.NumFactura, recibo.Importe, diferencia),
                    LanguageService.T("Bancos.Conciliacion.CrearLineaDiferencia", "Sí, crear la línea"),
                    LanguageService.T("Bancos.Conciliacion.SoloAsociar", "Solo asociar"));
            }

            if (partirRecibo)
            {
                TrazaConciliacion($"Conciliar: partiendo el recibo {recibo.NumRecibo} de la factura {recibo.NumFactura} en {importeBanco:N2} + {diferencia:N2}.");
                // Fraccionar is called while recibo still holds its original amount. Only
                // afterwards is the in-memory Importe lowered to the banked amount, so
                // ConciliarConRecibo below posts just that portion.
                _reciboRepository.Fraccionar(esCliente, recibo, importeBanco);
                recibo.Importe = importeBanco;
            }

            // A blank quick cost-centre lookup is passed as null, not as an empty code.
            _repository.ConciliarConRecibo(fila.Mov, esCliente, recibo, cuenta.CodCuentaBanco, string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code, null);

            if (crearLineaDiferencia)
            {
                // The difference line is created only after the reconciliation has succeeded. If
                // ConciliarConRecibo throws, no orphan line is left behind.
                int codLinea = _repository.CrearLineaDiferencia(fila.Mov, diferencia, string.Format(LanguageService.T("Bancos.Conciliacion.ConceptoDiferencia", "Diferencia de {0}"), fila.Mov.Concepto));
                TrazaConciliacion($"Conciliar: creada la línea de diferencia #{codLinea} por {diferencia:N2}.");
            }

            // Reloading replaces the rows, so the message and notice below use the codMovimiento
            // captured earlier instead of reading fila again.
            CargarMovimientos();

            string mensaje = LanguageService.T("Bancos.Conciliacion.Conciliado", "Movimiento conciliado.");
            if (partirRecibo)
            {
                mensaje = string.Format(LanguageService.T("Bancos.Conciliacion.ConciliadoRecibopartido", "Movimiento conciliado. El recibo se ha partido: quedan {0:N2} pendientes de cobro en la factura {1}."), diferencia, recibo.NumFactura);
            }
            else if (crearLineaDiferencia)
            {
                mensaje = string.Format(LanguageService.T("Bancos.Conciliacion.ConciliadoConDiferencia", "Movimiento conciliado. Se ha creado una línea nueva de {0:N2} pendiente de identificar."), diferencia);
            }

            AvisarAsientoGenerado(codMovimiento, mensaje);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Opens the attachments dialog of the invoice behind the selected receipt, as a customer or
    /// supplier invoice according to the radio.
    /// </summary>
    private async void AbrirAdjuntosFacturaRecibo(DataGrid gridRecibos, RadioButton radioCliente)
    {
        if (gridRecibos.SelectedItem is not ReciboFilaCandidata candidata)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaRecibo", "Selecciona un recibo de la lista."), true);
            return;
        }

        var recibo = candidata.Recibo;
        // NumFactura is text. It must parse as a positive integer under invariant culture, or the
        // attachments window is not opened.
        if (!int.TryParse(recibo.NumFactura, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numFactura) || numFactura <= 0)
        {
            Status(LanguageService.T("Bancos.Conciliacion.NumFacturaInvalido", "El número de factura de este recibo no es válido para adjuntar ficheros."), true);
            return;
        }

        try
        {
            bool esCliente = radioCliente.IsChecked == true;
            // The document type code comes from the configured customer or supplier invoice type,
            // so the attachments match those filed for that invoice.
            string codigoTipo = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(esCliente ? DocumentoConfig.FacturaCliente : DocumentoConfig.FacturaProveedor);
            var ventana = new AdjuntosDocumentoWindow(codigoTipo, recibo.Seccion, numFactura, recibo.CodTercero, recibo.NombreF, null, null, null);
            await ventana.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Fills the third-party lookup with a suggested code and immediately reruns the receipt search
    /// with it.
    /// </summary>
    private static void AplicarTerceroSugerido(LookupBox lookupTercero, string codigo, Action buscarRecibos)
    {
        lookupTercero.Code = codigo;
        buscarRecibos();
    }

    /// <summary>
    /// Points the lookup at the customer or supplier table. The two tables use different key and
    /// name columns, so all three properties change together.
    /// </summary>
    private static void ActualizarLookupTercero(RadioButton radioCliente, LookupBox lookupTercero)
    {
        if (radioCliente.IsChecked == true)
        {
            lookupTercero.TableName = "Clientes";
            lookupTercero.KeyField = "CodCliente";
            lookupTercero.DescriptionField = "Nombre";
            return;
        }

        lookupTercero.TableName = "Proveedores";
        lookupTercero.KeyField = "CodProveedor";
        lookupTercero.DescriptionField = "NombreFiscal";
    }

    /// <summary>
    /// Standalone handler: it validates the third party, marks the movement, reloads and reports.
    /// Repository errors become a status message.
    /// </summary>
    private void MarcarPendienteFacturaDesdePanel(MovimientoFila fila, RadioButton radioCliente, LookupBox lookupTercero)
    {
        if (string.IsNullOrWhiteSpace(lookupTercero.Code))
        {
            Status(LanguageService.T("Bancos.Conciliacion.FaltaTercero", "Indica el cliente o proveedor."), true);
            return;
        }

        try
        {
            _repository.MarcarPendienteFactura(fila.Mov, lookupTercero.Code, lookupTercero.Description, radioCliente.IsChecked == true);
            CargarMovimientos();
            Status(LanguageService.T("Bancos.Conciliacion.Marcado", "Movimiento actualizado."), false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Only reports a missing third party and returns false. It changes nothing.
    /// </summary>
    private bool TerceroIndicado(LookupBox lookupTercero)
    {
        if (string.IsNullOrWhiteSpace(lookupTercero.Code))
        {
            Status(LanguageService.T("Bancos.Conciliacion.FaltaTercero", "Indica el cliente o proveedor."), true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Performs no validation, no reload and no error handling, so callers must check
    /// TerceroIndicado first and handle exceptions themselves.
    /// </summary>
    private void MarcarFilaPendienteFactura(MovimientoFila fila, RadioButton radioCliente, LookupBox lookupTercero)
    {
        _repository.MarcarPendienteFactura(fila.Mov, lookupTercero.Code, lookupTercero.Description, radioCliente.IsChecked == true);
    }

    private static void AbrirFacturaDirecta(MovimientoFila fila)
    {
        // Opens a direct-invoice window non-modally, passing whether the movement is an outflow
        // (negative amount).
        new FacturaDirectaWindow(fila.Mov.Importe < 0m).Show();
    }

    /// <summary>
    /// Classifies the movement to the ledger account in lookupCuenta against the working bank
    /// account, then reloads. It reports through AvisarAsientoGenerado, whose message says an entry
    /// was generated.
    /// </summary>
    private void ClasificarDesdePanel(MovimientoFila fila, LookupBox lookupCuenta, TextBox txtTipo)
    {
        var cuenta = ObtenerCuentaTrabajo();
        if (cuenta == null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
            return;
        }

        if (string.IsNullOrWhiteSpace(lookupCuenta.Code))
        {
            Status(LanguageService.T("Bancos.Conciliacion.FaltaCuentaDestino", "Indica la cuenta contable."), true);
            return;
        }

        try
        {
            int codMovimiento = fila.Mov.CodMovimiento;
            var seleccionGrid = _grid.SelectedItem as MovimientoFila;
            TrazaConciliacion($"ConstruirPanelClasificar.Click: fila(closure)=\"{fila.Concepto}\" (Cod={codMovimiento}) _seleccionada=\"{_seleccionada?.Concepto ?? "(null)"}\" (Cod={_seleccionada?.Mov.CodMovimiento.ToString() ?? "-"}) _grid.SelectedItem=\"{seleccionGrid?.Concepto ?? "(null)"}\" (Cod={seleccionGrid?.Mov.CodMovimiento.ToString() ?? "-"}) cuentaContable={lookupCuenta.Code} centroCoste={_lookupCentroCosteRapido.Code}");
            // The type falls back to the movement's current type only when the text box's Text is
            // null. Empty or whitespace text yields an empty string, which is what gets passed.
            _repository.ClasificarMovimiento(fila.Mov, cuenta.CodCuentaBanco, lookupCuenta.Code, txtTipo.Text?.Trim() ?? fila.Mov.TipoMovimiento, string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
            CargarMovimientos();
            AvisarAsientoGenerado(codMovimiento, LanguageService.T("Bancos.Conciliacion.Clasificado", "Movimiento clasificado y asiento generado."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Runs the same two checks as ClasificarDesdePanel without writing anything, reporting the
    /// first failure through Status.
    /// </summary>
    private bool ClasificacionValida(LookupBox lookupCuenta)
    {
        if (ObtenerCuentaTrabajo() == null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
            return false;
        }

        if (string.IsNullOrWhiteSpace(lookupCuenta.Code))
        {
            Status(LanguageService.T("Bancos.Conciliacion.FaltaCuentaDestino", "Indica la cuenta contable."), true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Dereferences the working account without a null check, so it expects ClasificacionValida to
    /// have passed just before. It neither reloads nor catches exceptions.
    /// </summary>
    private void ClasificarFila(MovimientoFila fila, LookupBox lookupCuenta, TextBox txtTipo)
    {
        var cuenta = ObtenerCuentaTrabajo();
        _repository.ClasificarMovimiento(fila.Mov, cuenta.CodCuentaBanco, lookupCuenta.Code, txtTipo.Text?.Trim() ?? fila.Mov.TipoMovimiento, string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code);
    }
}
