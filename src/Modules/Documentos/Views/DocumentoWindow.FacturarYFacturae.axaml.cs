/*
 * Handles the document window's invoicing and action buttons: turning a delivery note into an
 * invoice, previewing and exporting the registration XML sent to the AEAT, attachments, drawn
 * signatures, down-payments, profitability on F5, undoing and rectifying invoices, Facturae
 * export, and line reordering with auto-scroll to a new line. Most handlers mark the event handled
 * at once and stop unless the DataContext is a DocumentoViewModel. The view model does the data
 * work, while these handlers chain modal dialogs, pass their results back and report the outcome
 * through MostrarMensajeDocumentoAsync or DialogService. The flag
 * _laAccionEnCursoPoneSuPropioAviso is raised only around the invoicing and down-payment calls and
 * cleared in finally. The fields _ultimaLineaAutoScroll and _autoScrollNuevaLineaEnCurso are
 * shared between AutoScrollLineaNuevaSiProcede and the callback it posts.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Documentos.Views;

public partial class DocumentoWindow : Window
{
    /// <summary>
    /// Asks for the invoice number, date and section in NuevaFacturaWindow, seeded with a suggested
    /// number. When the view model requests it, a summary of what will be registered is shown next.
    /// Then FacturarAlbaranActualAsync runs. A positive id means the invoice exists; zero or less
    /// means the view model left its reason in ArticuloAviso.
    /// </summary>
    private async void FacturarAlbaran_Click(object? sender, RoutedEventArgs e)
    {
        // Marked handled before any early return, so the click is consumed even when nothing
        // happens.
        e.Handled = true;
        if (DataContext is not DocumentoViewModel vm) return;
        // A rectifying customer delivery note skips the invoice dialog and goes through the view
        // model's command instead.
        if (vm.Rectificativa && vm.EsAlbaranCliente && !vm.ContextoEsProveedor)
        {
            vm.FacturarAlbaranCommand.Execute(null);
            return;
        }

        string _ = vm.NumeroDocumento;
        string __ = vm.CodCliente;

        // Only a default for the dialog; the number the user confirms arrives back in
        // solicitud.NumeroFactura.
        int sugerido = vm.ObtenerSiguienteNumeroFacturaParaAlbaranActual();

        var facturarWindow = new NuevaFacturaWindow(
            vm.CodCliente,
            vm.NombreCliente,
            vm.Seccion,
            sugerido,
            DateTime.Today,
            vm.ContextoEsProveedor
        );

        // A null result means the dialog was cancelled and nothing has been written yet.
        NuevaFacturaRequest? solicitud = await facturarWindow.ShowDialog<NuevaFacturaRequest?>(this);
        if (solicitud is null)
            return;

        // The using keeps the returned object until the method exits on any path, including the
        // cancel below, so whatever it sets with the chosen analytic date and months covers the
        // invoicing call.
        using var _fechaAlbaran = AccessDocumentoRepository.ConLaFechaAnalitica(solicitud.FechaAnalitica, solicitud.MesesAnalitica);

        // The preview applies only to customer invoices. It is built on a worker thread so the
        // window stays responsive while the text is prepared.
        if (vm.PreguntarAntesDeFacturarEnEstaVentana && !vm.ContextoEsProveedor)
        {
            string queSeVaA = await Task.Run(() => vm.TextoDeLoQueSeVaARegistrarAlFacturar(solicitud.FechaFactura, solicitud.Seccion));

            bool sigue = await DialogService.PreguntarSiNoAsync(
                this,
                LanguageService.T("Documento.Aviso.AntesDeFacturar.Titulo", "Antes de facturar: esto es lo que se registrará"),
                queSeVaA,
                LanguageService.T("Documento.Aviso.AntesDeFacturar.Facturar", "Facturar"),
                LanguageService.T("Documento.Aviso.AntesDeFacturar.Cancelar", "Cancelar"));
            if (!sigue)
                return;
        }

        // Revisor de vencimientos: ventana con la propuesta para revisar y confirmar.
        vm.GeneracionRecibosService.RevisorVencimientosAsync = (numFactura, recibos) =>
            MostrarRevisionVencimientosAsync(numFactura, recibos);

        int facturaId;
        // Raised only for the duration of the invoicing call; finally clears it even if the call
        // throws.
        _laAccionEnCursoPoneSuPropioAviso = true;
        try
        {
            // The date goes as text. In the custom format the '/' is the current culture's date
            // separator, so the slashes appear only where the culture uses them.
            facturaId = await vm.FacturarAlbaranActualAsync(solicitud.NumeroFactura, solicitud.FechaFactura.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture), solicitud.Seccion, solicitud.NumeroFacturaProveedor);
        }
        finally
        {
            _laAccionEnCursoPoneSuPropioAviso = false;
        }

        // Fuera de TPV, la factura creada se abre en lugar de este documento.
        if (facturaId > 0 && !vm.EsTpv)
        {
            // The document type of the new invoice follows the supplier or customer context of
            // this window.
            var tipoFactura = vm.ContextoEsProveedor
                ? DocumentoConfig.FacturaProveedor
                : DocumentoConfig.FacturaCliente;

            // Outside point-of-sale mode, the created invoice opens in place of this window and
            // keeps the client code and the notice text and colour.
            AbrirElNuevoYCerrarEste(
                tipoFactura,
                facturaId.ToString(CultureInfo.InvariantCulture),
                solicitud.Seccion,
                vm.CodCliente,
                vm.ArticuloAviso,
                vm.ArticuloAvisoColor,
                null);
        }
        else if (facturaId > 0)
        {
            // In point-of-sale mode the window stays open, and only the new id and the chosen date
            // are reported.
            await MostrarMensajeDocumentoAsync(
                "Factura generada",
                $"Se ha generado la factura: {facturaId}\nFecha: {solicitud.FechaFactura:dd/MM/yyyy}");
        }
        else
        {
            // Invoicing did not produce an id, and ArticuloAviso holds the explanation from the
            // view model.
            await MostrarMensajeDocumentoAsync("Aviso de facturación", vm.ArticuloAviso);
        }
    }

    /// <summary>
    /// Cómo quedaría el registro en la AEAT, sin grabar ni firmar nada. El resumen
    /// se prepara en un hilo aparte.
    /// </summary>
    private async void VerLoQueSeRegistra_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not DocumentoViewModel vm) return;

        try
        {
            // The summary runs on a thread-pool thread. Any exception it throws resurfaces at the
            // await and is caught below.
            string texto = await Task.Run(vm.TextoDeLoQueSeVaARegistrar);
            // MostrarErrorAsync serves here only as a message box and is also used on success.
            await DialogService.MostrarErrorAsync(this, "Lo que se va a registrar en la AEAT", texto);
        }
        catch (Exception ex)
        {
            await DialogService.MostrarErrorAsync(this, "Lo que se va a registrar en la AEAT",
                "No se ha podido preparar el resumen: " + ex.Message);
        }
    }

    /// <summary>
    /// El XML del registro ya presentado, tal cual se firmó y se mandó a la AEAT. Se
    /// sugiere un nombre de fichero con el número de factura.
    /// </summary>
    private async void GuardarXmlRegistro_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not DocumentoViewModel vm) return;

        // The raw official number is both the lookup key for the stored registration and the base
        // of the suggested file name.
        string numero = vm.NumeroOficialCrudo;
        (string xml, string nombre) = await Task.Run(() =>
            new SolvaDor.Modules.Tablas.Configuracion.Repositories.RegistrosOficialesRepository().XmlDelAlta(numero));

        // When no XML comes back, the second tuple item is shown as the message, so in that case
        // it carries the reason and not a file name.
        if (string.IsNullOrWhiteSpace(xml))
        {
            await DialogService.MostrarErrorAsync(this, "XML del registro de VERI*FACTU", nombre);
            return;
        }

        // Without a top-level window there is no file picker, and the method ends silently.
        IStorageProvider? storage = GetTopLevel(this)?.StorageProvider;
        if (storage is null)
            return;

        // Slashes and backslashes become dashes so the number is valid in a file name; for
        // example, A/12 gives Verifactu_A-12.xml.
        string sugerido = "Verifactu_" + numero.Replace('/', '-').Replace('\\', '-') + ".xml";
        var fichero = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Guardar el XML del registro",
            SuggestedFileName = sugerido,
            DefaultExtension = "xml",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("XML del registro") { Patterns = new[] { "*.xml" } },
            },
        });
        if (fichero is null)
            return;

        try
        {
            // Truncating a seekable stream first means overwriting a longer existing file leaves
            // no old bytes at the end.
            await using var stream = await fichero.OpenWriteAsync();
            if (stream.CanSeek)
                stream.SetLength(0);
            // StreamWriter with Encoding.UTF8 writes a byte-order mark at the start of the file,
            // unlike GuardarFacturaeAsync below. The writer is disposed before the stream, which
            // flushes the text.
            await using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);
            await writer.WriteAsync(xml);
        }
        catch (Exception ex)
        {
            await DialogService.MostrarErrorAsync(this, "XML del registro de VERI*FACTU",
                "No se ha podido escribir el fichero: " + ex.Message);
            return;
        }

        // Reached only after a successful write, because the catch returns.
        await DialogService.MostrarErrorAsync(this, "XML del registro de VERI*FACTU",
            "Guardado el XML del registro de " + numero + ".\n\n" +
            "Esto es lo que se FIRMÓ y se le mandó a la AEAT, tal cual, no una reconstrucción " +
            "con los datos de hoy. Si alguna vez no coincide con lo que dice «Ver lo que se va " +
            "a registrar», el que vale es este.");
    }

    private void Relaciones_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not DocumentoViewModel vm)
            return;

        var root = vm.ConstruirArbolRelaciones();
        var ventana = new RelacionesDocumentoWindow(root);
        // ShowDialog is not awaited: the discard lets the handler return while the modal tree
        // window stays open.
        _ = ventana.ShowDialog(this);
    }

    /// <summary>
    /// Ficheros adjuntos del documento actual. Si el documento aún no está
    /// guardado se avisa y no se abre.
    /// </summary>
    private async void Adjuntos_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not DocumentoViewModel vm) return;

        // A document counts as saved only when its number parses as a positive integer. Empty,
        // non-numeric, zero or negative values all take this branch.
        if (!int.TryParse(vm.NumeroDocumento, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int numero) || numero <= 0)
        {
            // The number is shown in quotes as read, or as a placeholder when empty, together with
            // the loaded line count.
            string leido = string.IsNullOrEmpty(vm.NumeroDocumento) ? "(vacío)" : "\"" + vm.NumeroDocumento + "\"";
            await MostrarMensajeDocumentoAsync("Documentos adjuntos",
                $"Guarda el documento antes de adjuntar ficheros. (Diagnóstico release344: el número de documento leído en este momento es {leido}, líneas cargadas: {vm.Lineas.Count}.)");
            return;
        }

        // Attachments are keyed by this type code, the section and the document number.
        string tipoDocumento = SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository
            .ObtenerCodigoTipoDocumento(vm.Config);

        RelacionDocumentoNodo? relaciones = null;
        try
        {
            // A failure here is swallowed and relaciones stays null, so the attachments window
            // opens without the tree.
            relaciones = vm.ConstruirArbolRelaciones();
        }
        catch (Exception)
        {
            // Sin el árbol de relaciones, la ventana de adjuntos se abre igual.
        }

        var ventana = new AdjuntosDocumentoWindow(tipoDocumento, vm.Seccion, numero,
            vm.CodCliente, vm.NombreCliente, relaciones, null, null);
        await ventana.ShowDialog(this);
    }

    /// <summary>
    /// Confirma el importe «A cuenta» del documento contra la cuenta de contrapartida
    /// y la fecha valor que se elijan.
    /// </summary>
    private async void PonerPagoACuenta_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not DocumentoViewModel vm) return;

        if (!int.TryParse(vm.NumeroDocumento, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int facturaId) || facturaId <= 0)
        {
            await MostrarMensajeDocumentoAsync("Pago a Cuenta",
                "Guarda el documento antes de poner un pago a cuenta.");
            return;
        }

        // The amount is parsed with the current culture and thousands separators are allowed, so
        // under es-ES "1.234,56" reads as 1234.56. Non-numbers, zero and negative amounts stop
        // here.
        if (!decimal.TryParse(vm.ACuenta, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal importeACuenta)
            || importeACuenta <= 0m)
        {
            await MostrarMensajeDocumentoAsync("Pago a Cuenta",
                "Indica primero el importe del pago a cuenta (mayor que 0).");
            return;
        }

        var ventana = new CuentaContrapartidaWindow(importeACuenta);
        // The dialog returns a nullable tuple. Cancelling, or returning a blank account id, ends
        // the handler without touching the document.
        var resultado = await ventana.ShowDialog<(string Id, DateTime FechaValor)?>(this);
        if (resultado is null || string.IsNullOrWhiteSpace(resultado.Value.Id))
            return;

        bool ok;
        // As in invoicing, the flag covers only the confirmation call and is cleared in finally.
        _laAccionEnCursoPoneSuPropioAviso = true;
        try
        {
            ok = await vm.ConfirmarPagoACuentaAsync(resultado.Value.Id, resultado.Value.FechaValor);
        }
        finally
        {
            _laAccionEnCursoPoneSuPropioAviso = false;
        }

        // Shown whether or not the confirmation succeeded, since ArticuloAviso carries the outcome
        // text either way.
        await MostrarMensajeDocumentoAsync("Pago a Cuenta", vm.ArticuloAviso);
        _ = ok;
    }

    /// <summary>
    /// Firma digital del documento: un lienzo donde el cliente dibuja su firma con el dedo
    /// (o con el ratón) y se guarda como imagen PNG en los ficheros adjuntos del documento.
    /// Es firma manuscrita digitalizada y sirve para cualquier tipo de documento.
    /// </summary>
    private async void Firmar_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not DocumentoViewModel vm) return;

        if (!int.TryParse(vm.NumeroDocumento, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int numero) || numero <= 0)
        {
            await MostrarMensajeDocumentoAsync("Firmar documento", "Guarda el documento antes de firmarlo.");
            return;
        }

        string tipoDocumento = SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository
            .ObtenerCodigoTipoDocumento(vm.Config);

        // The same repository instance looks up the existing signature, opens it and adds the new
        // one.
        var repositorioAdjuntos = new SolvaDor.Modules.Documentos.Repositories.AccessDocumentoAdjuntoRepository();

        SolvaDor.Modules.Documentos.Models.DocumentoAdjunto? firmaExistente = null;
        try
        {
            // A stored signature is recognised only by its file name: it starts with Firma_ and
            // ends with .png, compared case-insensitively. This matches the temporary names built
            // below. The first match wins when several exist.
            firmaExistente = repositorioAdjuntos.ObtenerAdjuntos(tipoDocumento, vm.Seccion, numero)
                .FirstOrDefault(a =>
                    a.NombreFichero.StartsWith("Firma_", StringComparison.OrdinalIgnoreCase) &&
                    a.NombreFichero.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            // No se pudieron leer los adjuntos: se deja dibujar una firma nueva.
        }

        // Ya hay una firma guardada en este documento.
        if (firmaExistente is not null)
        {
            // Accept opens the stored image with the system's default viewer and ends. Cancel
            // falls through to drawing, and the new signature is added beside the old one.
            if (await ConfirmarOperacionDocumentoAsync("Firmar documento",
                $"Este documento ya tiene una firma guardada el {firmaExistente.FechaAdjunto:dd/MM/yyyy HH:mm}.\n\n" +
                "Pulsa \"Aceptar\" para verla, o \"Cancelar\" para firmar de nuevo (se guarda como una firma adicional, sin borrar la anterior)."))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        repositorioAdjuntos.ObtenerRutaAbsoluta(firmaExistente)) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    await MostrarMensajeDocumentoAsync("Firmar documento", "No se ha podido abrir la firma guardada: " + ex.Message);
                }
                return;
            }
        }

        var firmaWindow = new FirmaDocumentoWindow();
        // A null or empty byte array means the signature window was closed without signing.
        var pngBytes = await firmaWindow.ShowDialog<byte[]>(this);
        if (pngBytes is null || pngBytes.Length == 0)
            return;

        // The name carries the Firma_ prefix that the lookup above relies on. The timestamp goes
        // down to the second, so two signatures saved within the same second share a temporary
        // name.
        string rutaTemporal = Path.Combine(Path.GetTempPath(), $"Firma_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        try
        {
            await File.WriteAllBytesAsync(rutaTemporal, pngBytes);
            // The temporary file serves only as input to AgregarAdjunto. It is deleted in finally
            // whether or not the call succeeds.
            repositorioAdjuntos.AgregarAdjunto(tipoDocumento, vm.Seccion, numero, vm.CodCliente, rutaTemporal);
            await MostrarMensajeDocumentoAsync("Firmar documento",
                "Firma guardada correctamente. Vuelve a pulsar \"Firmar\" para verla cuando quieras.");
        }
        catch (Exception ex)
        {
            await MostrarMensajeDocumentoAsync("Firmar documento",
                "No se ha podido guardar la firma: " + SolvaDor.Shared.Data.DbEngineHelper.ExtraerDetalleError(ex));
        }
        finally
        {
            // Errors while deleting are ignored so they cannot replace the message already shown.
            try { if (File.Exists(rutaTemporal)) File.Delete(rutaTemporal); } catch { }
        }
    }

    /// <summary>
    /// Only F5 is acted on. Other keys return before e.Handled is set and continue to other
    /// handlers.
    /// </summary>
    private async void DocumentoWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // F5 ⇒ rentabilidad del documento.
        if (e.Key != Key.F5)
            return;

        if (DataContext is not DocumentoViewModel vm)
            return;

        // Set before the saved-document check, so F5 is consumed even when only the warning
        // appears.
        e.Handled = true;

        if (!int.TryParse(vm.NumeroDocumento, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rentDocId) || rentDocId <= 0)
        {
            await MostrarMensajeDocumentoAsync("Rentabilidad",
                "Guarda el documento antes de ver su rentabilidad.");
            return;
        }

        RentabilidadDocumentoResumen resumen;
        try
        {
            // Calculated synchronously on the UI thread. A failure is reported and the window is
            // not opened.
            resumen = vm.CalcularRentabilidad();
        }
        catch (Exception ex)
        {
            await MostrarMensajeDocumentoAsync("Rentabilidad",
                "No se ha podido calcular la rentabilidad: " + ex.Message);
            return;
        }

        var rentWindow = new RentabilidadDocumentoWindow(
            vm.TextoTipoDocumento, rentDocId, vm.Seccion,
            vm.CodCliente, vm.NombreCliente,
            vm.CodRepresentante, vm.DescripcionRepresentante,
            resumen);
        await rentWindow.ShowDialog(this);
    }
    
            // ─────────────────────────────────────────────────────────
            // DESHACER FACTURA
            // ─────────────────────────────────────────────────────────
            private async void DeshacerFactura_Click(object? sender, RoutedEventArgs e)
            {
                e.Handled = true;
                if (DataContext is not DocumentoViewModel vm) return;

                // A null result means undoing is allowed. Any other value is the blocking reason,
                // shown as is.
                var bloqueo = vm.ValidarDeshacerFacturaActual();
                if (bloqueo is not null)
                {
                    await MostrarMensajeDocumentoAsync("Aviso", bloqueo);
                    return;
                }

                // Read before the confirmation dialog, so the message names the invoice being
                // undone.
                string numFactura = vm.NumeroDocumento;
                var confirmado = await ConfirmarOperacionDocumentoAsync(
                    "Deshacer factura",
                    $"¿Seguro que quieres deshacer la factura {numFactura} del cliente {vm.CodCliente}?\n\n" +
                    $"Se borrará la factura y su asiento contable (si lo tiene), y el/los albarán(es) de origen " +
                    $"volverán a estar pendientes de facturar.\n\n" +
                    $"Esta acción no se puede deshacer.");

                if (!confirmado)
                    return;

                try
                {
                    // Runs synchronously on the UI thread. On success the window closes after the
                    // result is shown, because the invoice it displays has been deleted.
                    var resultado = vm.DeshacerFacturaActualConfirmado();
                    await MostrarMensajeDocumentoAsync("Factura deshecha", resultado);
                    Close();
                }
                catch (Exception ex)
                {
                    // On error the window stays open on the same invoice.
                    await MostrarMensajeDocumentoAsync("Aviso", $"Error deshaciendo factura: {ex.Message}");
                }
            }

            private async void DeshacerFacturaProveedor_Click(
                object? sender, RoutedEventArgs e)
            {
                e.Handled = true;
                if (DataContext is not DocumentoViewModel vm) return;

                // Unlike the customer case, here an empty string, not null, means undoing is
                // allowed.
                var aviso = vm.ValidarDeshacerFacturaDeProveedor();
                if (aviso.Length > 0)
                {
                    await MostrarMensajeDocumentoAsync("No se puede deshacer", aviso);
                    return;
                }

                var confirmado = await ConfirmarOperacionDocumentoAsync(
                    "Deshacer factura de proveedor",
                    vm.TextoConfirmacionDeshacerFacturaDeProveedor());

                if (!confirmado)
                    return;

                try
                {
                    var resultado = vm.DeshacerFacturaDeProveedorConfirmado();
                    await MostrarMensajeDocumentoAsync("Factura deshecha", resultado);
                    Close();
                }
                catch (Exception ex)
                {
                    // The error detail comes from DbEngineHelper, not from the raw exception
                    // message.
                    await MostrarMensajeDocumentoAsync("No se puede deshacer",
                        DbEngineHelper.ExtraerDetalleError(ex));
                }
            }

            // ─────────────────────────────────────────────────────────
            // FACTURA RECTIFICATIVA
            // ─────────────────────────────────────────────────────────
            // Se abre la ventana de la rectificativa y, si se acepta, se crea.

            private async void RectificarFactura_Click(
                object? sender, RoutedEventArgs e)
            {
                e.Handled = true;
                if (DataContext is not DocumentoViewModel vm) return;

                FacturaRectificable facturaOriginal;
                try
                {
                    // Reading can throw when the invoice cannot be rectified. Its message is shown
                    // directly and no window opens.
                    facturaOriginal = vm.LeerFacturaParaRectificar();
                }
                catch (Exception ex)
                {
                    await MostrarMensajeDocumentoAsync("Rectificar factura", ex.Message);
                    return;
                }

                var ventana = new RectificativaWindow(facturaOriginal);
                // A null request means the rectification window was cancelled.
                SolicitudRectificativa? solicitud = await ventana.ShowDialog<SolicitudRectificativa?>(this);

                if (solicitud is null)
                    return;

                try
                {
                    var servicio = new SolvaDor.Modules.Documentos.Services.CreacionRectificativaService();
                    // On success this window stays open and only the service's result message is
                    // shown.
                    var resultado = await servicio.CrearAsync(solicitud);

                    await MostrarMensajeDocumentoAsync("Factura rectificativa creada",
                        resultado.Mensaje);
                }
                catch (Exception ex)
                {
                    await MostrarMensajeDocumentoAsync("Rectificar factura",
                        "No se ha creado la rectificativa: " + ex.Message);
                }
            }

            // ─────────────────────────────────────────────────────────
            // FACTURAE   (factura electrónica para el sector público)
            // ─────────────────────────────────────────────────────────

            private async void GenerarFacturae_Click(object? sender, RoutedEventArgs e)
            {
                e.Handled = true;
                if (DataContext is not DocumentoViewModel vm) return;

                string titulo =
                    SolvaDor.Shared.I18n.LanguageService.T("Facturae.Titulo", "Factura electrónica (Facturae)");

                SolvaDor.Modules.Documentos.Facturae.FacturaeGenerationResult resultado;
                try
                {
                    // Only InvalidOperationException is treated as a generation failure with a
                    // user-facing message.
                    resultado = vm.GenerarFacturae();
                }
                catch (InvalidOperationException ex)
                {
                    await MostrarMensajeDocumentoAsync(titulo, ex.Message);
                    return;
                }

                SolvaDor.Modules.Documentos.Facturae.FacturaeFirmada fichero;
                try
                {
                    fichero = SolvaDor.Modules.Documentos.Facturae.FacturaeFirmaService.FirmarSiHayCertificado(
                        resultado.Xml);
                }
                catch (SolvaDor.Modules.Documentos.Facturae.FacturaeNoFirmadaException ex)
                {
                    // No se ha podido firmar: se pregunta y, si contestan «Sí», el mismo XML
                    // se guarda sin firma.
                    bool continuar = await SolvaDor.Shared.Views.DialogoDeAviso.PreguntarAsync(this, titulo,
                        SolvaDor.Modules.Documentos.Facturae.FacturaeFirmaService.PreguntaGuardarSinFirmar(ex.Message));
                    if (!continuar)
                        return;

                    // Saving unsigned by choice keeps the generated XML. Its state drives both the
                    // file name suffix and the final message.
                    fichero = new SolvaDor.Modules.Documentos.Facturae.FacturaeFirmada
                    {
                        Xml = resultado.Xml,
                        Estado = SolvaDor.Modules.Documentos.Facturae.EstadoFirmaFacturae.SinFirmarPorDecision,
                    };
                }

                var storageProvider = GetTopLevel(this)?.StorageProvider;
                if (storageProvider is null)
                    return;

                // Only a signed file gets the plain name Facturae_<number>.xml. Any other state
                // appends the translated suffix, for example Facturae_123_sin_firmar.xml.
                var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = SolvaDor.Shared.I18n.LanguageService.T("Facturae.Guardar.Titulo",
                        "Guardar Facturae"),
                    SuggestedFileName =
                        "Facturae_" + vm.NumeroDocumento +
                        (fichero.Estado == SolvaDor.Modules.Documentos.Facturae.EstadoFirmaFacturae.Firmada
                            ? ""
                            : SolvaDor.Shared.I18n.LanguageService.T("Facturae.Guardar.SufijoSinFirmar",
                                "_sin_firmar")) +
                        ".xml",
                    DefaultExtension = "xml",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType(
                            SolvaDor.Shared.I18n.LanguageService.T("Facturae.Guardar.Tipo", "XML Facturae"))
                        {
                            Patterns = new[] { "*.xml" },
                        },
                    },
                });

                if (file is null)
                    return;

                try
                {
                    // Writing goes through the shared helper, so the file gets UTF-8 without BOM
                    // and is truncated.
                    await GuardarFacturaeAsync(file, fichero.Xml);
                }
                catch (Exception ex)
                {
                    await MostrarMensajeDocumentoAsync(titulo,
                        "No se ha podido escribir el fichero: " + ex.Message);
                    return;
                }

                // Built only after a successful write, because a write error returns above.
                string mensajeFinal = MensajeFinalFacturae(fichero, resultado.Avisos);

                await MostrarMensajeDocumentoAsync(
                    SolvaDor.Shared.I18n.LanguageService.T("Facturae.Final.Titulo", "Facturae generado"),
                    mensajeFinal);
            }

            /// <summary>
            /// Escribe el XML en el fichero elegido. Se trunca antes y se pone UTF-8
            /// sin BOM: el XML declara la codificación y algunos validadores rechazan
            /// el BOM delante de la cabecera.
            /// </summary>
            internal static async Task GuardarFacturaeAsync(IStorageFile archivo, string xml)
            {
                // Encoded up front, so the exact byte count is known for the final length.
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(xml);

                await using var stream = await archivo.OpenWriteAsync();
                // Truncating first makes a shorter XML fully replace a longer existing file.
                if (stream.CanSeek)
                    stream.SetLength(0);
                await stream.WriteAsync(bytes);
                // Setting the length to the byte count leaves the file exactly as long as the XML;
                // for example, 2048 bytes written gives a 2048-byte file.
                if (stream.CanSeek)
                    stream.SetLength(bytes.Length);
            }

            /// <summary>
            /// Lo que se le dice al usuario según cómo ha quedado el fichero. Los avisos van
            /// DESPUÉS y se ven igual sea cual sea el estado.
            /// </summary>
            internal static string MensajeFinalFacturae(
                SolvaDor.Modules.Documentos.Facturae.FacturaeFirmada fichero,
                System.Collections.Generic.IReadOnlyList<string> avisos)
            {
                // The base text depends on the signing state and includes the company NIF taken
                // from the runtime context.
                string mensaje = SolvaDor.Modules.Documentos.Facturae.FacturaeFirmaService
                    .MensajeFinal(fichero, SolvaDor.Shared.Context.SolvaDorRuntimeContext.Empresa.Nif);

                // With two warnings, a and b, the message ends with the heading, then "- a" and "-
                // b" on separate lines.
                if (avisos.Count > 0)
                {
                    mensaje +=
                        "\n\n" +
                        SolvaDor.Shared.I18n.LanguageService.T("Facturae.Final.Revisa", "Revisa esto antes de darlo por bueno:") +
                        "\n- " + string.Join("\n- ", avisos);
                }

                return mensaje;
            }

        private void MoverLineaArriba_Click(object? sender, RoutedEventArgs e)
        {
            // Only in edit mode. Outside it, the click is left unhandled.
            if (DataContext is DocumentoViewModel vm && vm.IsEnEdicion)
            {
                // Copies the grid's selection into the view model first, so the move acts on the
                // row the user sees selected.
                SincronizarLineaSeleccionadaDesdeGrid(vm);
                vm.MoverLineaArriba();
                e.Handled = true;
            }
        }

        private void MoverLineaAbajo_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is DocumentoViewModel vm && vm.IsEnEdicion)
            {
                SincronizarLineaSeleccionadaDesdeGrid(vm);
                vm.MoverLineaAbajo();
                e.Handled = true;
            }
        }

        /// <summary>
        /// When the grid selection is null or not a DocumentoLinea, LineaSeleccionada is left
        /// unchanged.
        /// </summary>
        private void SincronizarLineaSeleccionadaDesdeGrid(DocumentoViewModel vm)
        {
            if (LineasGrid.SelectedItem is DocumentoLinea linea)
            {
                vm.LineaSeleccionada = linea;
            }
        }

        private void AutoScrollLineaNuevaSiProcede(DocumentoViewModel vm)
        {
            // Acts only while editing a pending line that is selected, and not while a scroll
            // posted earlier is still running.
            if (!vm.IsEnEdicion || !vm.EditandoLineaPendiente || vm.LineaSeleccionada == null || _autoScrollNuevaLineaEnCurso)
                return;

            var linea = vm.LineaSeleccionada;
            // Only the last line in the list, that is, a freshly appended one, triggers the
            // scroll.
            if (ReferenceEquals(vm.Lineas.LastOrDefault(), linea) == false)
                return;

            int numLinea = linea.NumLinea;
            if (numLinea <= 0 || numLinea == _ultimaLineaAutoScroll)
                return;

            _ultimaLineaAutoScroll = numLinea;
            // Set before posting. It blocks further calls until the callback's finally clears it.
            _autoScrollNuevaLineaEnCurso = true;

            // Background priority is lower than layout and input, so the grid has usually laid out
            // the new row before scrolling to it.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    LineasGrid.ScrollIntoView(linea, null);
                    // Selection is set only when it differs, which avoids raising selection
                    // changes for nothing.
                    if (!ReferenceEquals(LineasGrid.SelectedItem, linea))
                        LineasGrid.SelectedItem = linea;

                    // Focus is posted again, so it runs after this callback has scrolled and
                    // selected.
                    EnfocarArticuloNuevaLinea();
                }
                catch
                {
                    // No bloquear la edición por un scroll fallido.
                }
                finally
                {
                    // Cleared even when scrolling throws, so later new lines can still scroll.
                    _autoScrollNuevaLineaEnCurso = false;
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void EnfocarArticuloNuevaLinea()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Looked up by name at run time. A missing or read-only box leaves focus where
                    // it is.
                    var box = this.FindControl<TextBox>("LineaArticuloTextBox");
                    if (box == null || box.IsReadOnly)
                        return;

                    box.Focus();
                    // Selecting all means the first keystroke replaces any text already in the
                    // article box.
                    box.SelectAll();
                }
                catch
                {
                    // Si no se puede enfocar, no alterar el flujo de edición.
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
}
