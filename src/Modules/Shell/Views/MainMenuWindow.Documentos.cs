/*
 * Opens the document-related menu entries and runs two supplier-invoice imports. One reads a
 * Facturae XML file. The other sends a PDF or image to Azure Document Intelligence and lets the
 * user review what was read. Both end in ImportarAsync, which stops with a message if the
 * preparation cannot be confirmed and offers to match the invoice to an order when there are
 * candidates. It then confirms the invoice and reports the result. Finally it may mark the VAT as
 * non-deductible and/or pass the invoice to fixed assets. All messages go to the banner through
 * Avisar.
 */
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Modules.Documentos.Facturae;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    private const int NodoImportarFacturae = 1048;
    private const int NodoFacturarTickets = 1062;
    private const int NodoDiarioContable = 1084;

    /// <summary>Sección de los documentos que se crean desde el menú, la de siempre.</summary>
    private const string SeccionPorDefecto = "0";

    partial void AbrirDeDocumentos(int id, ref Task? tarea)
    {
        // Ids not listed here leave tarea null, so the dispatcher keeps trying other modules.
        switch (id)
        {
            case NodoImportarFacturae:
                tarea = ImportarFacturaeProveedorAsync();
                break;
            case NodoFacturarTickets:
                new FacturarTicketWindow(SeccionPorDefecto).Show();
                tarea = Task.CompletedTask;
                break;
            case NodoDiarioContable:
                // This node opens the listing selector for "Contabilidad" instead of a window of
                // its own.
                tarea = DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Contabilidad");
                break;
            case NodoTpv:
                new DocumentoWindow(DocumentoConfig.TpvCliente).Show();
                tarea = Task.CompletedTask;
                break;
        }
    }

    /// <summary>
    /// Compras › Importar Factura Proveedor (IA): el PDF o la imagen va a Azure Document Intelligence
    /// con el endpoint y la clave de la empresa, se revisa lo leído y se da de alta la factura.
    /// </summary>
    public async Task EjecutarImportarFacturaProveedorIaAsync()
    {
        var (endpoint, clave) = new AccessConfiguracionRepository().ObtenerCredencialesAzureDocInt();
        // If either credential is empty the import stops before a file is asked for.
        if (endpoint.Length == 0 || clave.Length == 0)
        {
            Avisar(LanguageService.T("ImportarIa.SinConfigurar",
                "Falta el endpoint o la clave de Azure Document Intelligence: póngalos en Empresas, pestaña «Importar Facturas (IA)»."));
            return;
        }

        var archivo = await ElegirArchivoAsync("Factura del proveedor (PDF o imagen)", "*.pdf", "*.jpg", "*.jpeg", "*.png", "*.tif", "*.tiff");
        if (archivo is null) return;
        var contenido = await File.ReadAllBytesAsync(archivo);
        // The extension is lower-cased and has no dot, so "Factura.PDF" gives "pdf". It goes to
        // both the analysis and the review.
        var extension = Path.GetExtension(archivo).TrimStart('.').ToLowerInvariant();

        FacturaeImportadaData leida;
        try
        {
            // Any exception from the analysis is shown as its message and ends the import.
            leida = await new AzureDocumentIntelligenceService().AnalizarFacturaAsync(contenido, extension, endpoint, clave);
        }
        catch (Exception ex)
        {
            Avisar(ex.Message);
            return;
        }

        var revision = new RevisarFacturaImportadaIaWindow(leida, contenido, extension);
        var revisada = await revision.ShowDialog<FacturaeImportadaData?>(this);
        // A null result means the review was cancelled.
        if (revisada is null) return;

        var servicio = new ImportarFacturaProveedorService();
        // The review window's flags are passed on; the Facturae path passes false for both.
        await ImportarAsync(servicio, servicio.Preparar(revisada, SeccionPorDefecto), revision.EsInmovilizado, revision.IvaNoDeducible);
    }

    /// <summary>Compras › Importar factura proveedor: el XML Facturae que manda el proveedor.</summary>
    private async Task ImportarFacturaeProveedorAsync()
    {
        var archivo = await ElegirArchivoAsync("Factura Facturae del proveedor", "*.xml", "*.xsig");
        if (archivo is null) return;
        var servicio = new ImportarFacturaProveedorService();
        await ImportarAsync(servicio, servicio.Preparar(await File.ReadAllTextAsync(archivo), SeccionPorDefecto), false, false);
    }

    /// <summary>
    /// Paso común de las dos importaciones: avisa de lo que impide seguir, deja elegir el pedido con
    /// que casarla si hay candidatos, la da de alta y, si se pidió en la revisión, la pasa a
    /// inmovilizado o deja de deducir su IVA.
    /// </summary>
    private async Task ImportarAsync(ImportarFacturaProveedorService servicio, ImportarFacturaProveedorPreparacion preparacion,
        bool esInmovilizado, bool ivaNoDeducible)
    {
        if (!preparacion.PuedeConfirmar)
        {
            // Message priority: an explicit error first, then already imported, then supplier not
            // found, then a generic refusal.
            Avisar(preparacion.Error.Length > 0 ? preparacion.Error
                : preparacion.YaImportadaAntes ? "Esta factura ya se había importado."
                : preparacion.ProveedorNoEncontrado ? "No hay ningún proveedor con el NIF de la factura: dé de alta el proveedor y vuelva a importarla."
                : "No se puede importar esta factura.");
            return;
        }

        int? pedido = null;
        // Without candidates, pedido stays null and confirmation goes ahead unmatched. Otherwise
        // the import total and supplier code go to the selection window.
        if (preparacion.Candidatos is { Count: > 0 } candidatos)
            pedido = await new SeleccionarPedidoCandidatoWindow(candidatos, preparacion.DatosImportados!.Total, preparacion.CodProveedor).ShowDialog(this);

        var resultado = servicio.Confirmar(preparacion, pedido);
        if (!resultado.Ok)
        {
            Avisar(resultado.Error);
            return;
        }

        var hecho = $"Factura {resultado.NumeroFacturaCreada} del proveedor {resultado.CodProveedor} importada"
                    + (resultado.CasadaConPedido ? $", casada con el pedido {resultado.NumeroPedidoCasado}." : ".");
        // Warnings and incidences are appended after the success text in a single banner message.
        var avisos = resultado.Avisos.Concat(resultado.Incidencias).ToList();
        Avisar(avisos.Count == 0 ? hecho : hecho + " " + string.Join(" ", avisos));

        // This runs only when an invoice number was created. The invoice is read back by supplier,
        // number and section, and if it is not found the extra steps are skipped without a
        // message.
        if ((esInmovilizado || ivaNoDeducible) && resultado.NumeroFacturaCreada is { } numero)
        {
            var inmovilizado = new AccessInmovilizadoRepository();
            var factura = inmovilizado.LeerFacturaDeProveedor(resultado.CodProveedor, numero.ToString(), preparacion.Seccion);
            if (factura is null) return;
            // VAT is handled before fixed assets. Each step first asks whether the change is
            // allowed and shows the reason instead when it is not.
            if (ivaNoDeducible)
            {
                var motivo = AccessIvaNoDeducibleRepository.PorQueNoSePuedeCambiar(factura);
                if (motivo.Length > 0) Avisar(motivo);
                else new AccessIvaNoDeducibleRepository().Cambiar(factura, ReglasIvaNoDeducible.NoDeduce(factura.IvaNoDeducible));
            }
            if (esInmovilizado)
            {
                var motivo = AccessInmovilizadoRepository.PorQueNoSePuedePasar(factura);
                if (motivo.Length > 0) Avisar(motivo);
                else await new FacturaAInmovilizadoWindow(inmovilizado, factura).ShowDialog<string?>(this);
            }
        }
    }

    private async Task<string?> ElegirArchivoAsync(string titulo, params string[] patrones)
    {
        var archivos = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(titulo) { Patterns = patrones }],
        });
        // Returns null when the user cancels, or when TryGetLocalPath finds no local path for the
        // file.
        return archivos.Count == 0 ? null : archivos[0].TryGetLocalPath();
    }
}
