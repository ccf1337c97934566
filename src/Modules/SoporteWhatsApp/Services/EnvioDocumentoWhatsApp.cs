using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Correo.Repositories;
using SolvaDor.Modules.Correo.Services;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.SoporteWhatsApp;

namespace SolvaDor.Modules.SoporteWhatsApp.Services;

/// <summary>
/// El reenvío de un documento que un cliente pide por WhatsApp: se imprime en PDF con su impreso
/// (sin abrir ventana) y sale por correo a la dirección de la ficha, con la cuenta de correo del
/// usuario o, si no tiene, la de la empresa.
/// </summary>
public sealed class EnvioDocumentoWhatsApp
{
    private readonly Action<string>? _traza;

    public EnvioDocumentoWhatsApp(Action<string>? traza)
    {
        _traza = traza;
    }

    /// <summary>El PDF del documento, o por qué no se ha podido hacer (en el hilo de la interfaz: el visor es una ventana).</summary>
    public Task<PdfDocumentoSinVentana> GenerarPdfAsync(ReenvioDocumento reenvio) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => DocumentoImpresionLegacyService.GenerarPdfSinVentanaAsync(NombreDelTipo(reenvio.Tipo), reenvio.Numero, reenvio.Seccion, reenvio.CodCliente));

    public async Task<ResultadoEnvioDocumento> EnviarAsync(ReenvioDocumento reenvio)
    {
        string? ruta = null;
        try
        {
            if (string.IsNullOrWhiteSpace(reenvio.Correo))
                return new ResultadoEnvioDocumento(false, "El cliente no tiene correo para enviarle el documento.");

            var pdf = await GenerarPdfAsync(reenvio);
            if (pdf.Bytes is null)
                return new ResultadoEnvioDocumento(false, pdf.Problema ?? "No se ha podido preparar el documento.");

            ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + ReglasAccesoWhatsApp.NombreFicheroPdf(reenvio.NumeroVisible));
            await File.WriteAllBytesAsync(ruta, pdf.Bytes);

            int idUsuario = AppSession.CurrentUser?.IdUsuario ?? 0;
            CuentaCorreoUsuario? cuentaUsuario = idUsuario == 0 ? null : new AccessUsuariosCorreoRepository().ObtenerPorUsuario(idUsuario);
            var cuenta = ResolverCuentaCorreoService.Resolver(cuentaUsuario, new AccessConfiguracionCorreoRepository().Cargar());

            var mensaje = new MensajeCorreo
            {
                Asunto = string.IsNullOrWhiteSpace(pdf.Asunto) ? reenvio.NumeroVisible : pdf.Asunto,
                Cuerpo = "Le enviamos el documento " + reenvio.NumeroVisible + " que nos ha pedido por WhatsApp.",
                EsHtml = false,
            };
            mensaje.Destinatarios.Add(new DestinatarioCorreo { Email = reenvio.Correo.Trim() });
            mensaje.Adjuntos.Add(new AdjuntoCorreo { RutaCompleta = ruta });

            await new EmailService().EnviarAsync(cuenta, mensaje);
            _traza?.Invoke("Enviado por correo " + reenvio.NumeroVisible + " a " + ReglasAccesoWhatsApp.OcultarCorreo(reenvio.Correo));
            return new ResultadoEnvioDocumento(true, string.Empty);
        }
        catch (Exception exc)
        {
            _traza?.Invoke("No se ha podido enviar " + reenvio.NumeroVisible + ": " + exc.Message);
            return new ResultadoEnvioDocumento(false, exc.Message);
        }
        finally
        {
            if (ruta is not null) try { File.Delete(ruta); } catch (IOException) { }
        }
    }

    /// <summary>El nombre del tipo como lo reconoce el impreso de documentos.</summary>
    private static string NombreDelTipo(TipoDocumentoWhatsApp tipo) => tipo switch
    {
        TipoDocumentoWhatsApp.Presupuesto => "PresupuestoCliente",
        TipoDocumentoWhatsApp.Pedido => "PedidoCliente",
        TipoDocumentoWhatsApp.Albaran => "AlbaranCliente",
        _ => "FacturaCliente",
    };
}
