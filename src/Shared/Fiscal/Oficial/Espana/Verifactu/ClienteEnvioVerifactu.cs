using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// La respuesta de la AEAT tal como llega. CodigoHttp es lo del protocolo (200=correcto
    /// … 500=error, 503=no disponible, 401/403=no admite el certificado, 404=no esta el
    /// servicio) y Cuerpo el XML de respuesta.
    /// </summary>
    public sealed class RespuestaCruda
    {
        public int CodigoHttp { get; init; }
        public string Cuerpo { get; init; } = "";
        public bool EsCorrecta => CodigoHttp >= 200 && CodigoHttp < 300;
    }

    /// <summary>
    /// Conecta con la AEAT y le entrega las facturas: envía el XML y devuelve lo que la AEAT
    /// contesta, SIN interpretar nada.
    ///
    /// POR QUÉ SOLO TRANSPORTA: interpretar la respuesta es lógica de negocio, y vive en
    /// <see cref="RespuestaEnvioAEAT"/>, donde se puede probar sin red ni certificado.
    ///
    /// EL CERTIFICADO: se pone en la conexión como certificado de cliente. Si la AEAT no lo
    /// admite, responde 401/403 y las facturas se quedan pendientes.
    ///
    /// EL ENTORNO (producción o pruebas) no se elige aquí: el llamador pasa la dirección y el
    /// certificado del entorno al que va.
    /// </summary>
    public static class ClienteEnvioVerifactu
    {
        /// <summary>
        /// Lo que se espera a la AEAT antes de dar el envío por caído: tres minutos, más que
        /// los 100 s por defecto de <see cref="HttpClient"/>.
        /// </summary>
        public static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Envuelve el XML en el sobre SOAP, lo entrega y devuelve lo que conteste la AEAT.
        /// </summary>
        public static async Task<RespuestaCruda> EnviarAsync(
            string mensajeXml, string direccion, X509Certificate2 certificado,
            CancellationToken cancelar = default)
        {
            if (string.IsNullOrWhiteSpace(mensajeXml)) throw new ArgumentException("No hay nada que enviar.", nameof(mensajeXml));
            if (string.IsNullOrWhiteSpace(direccion)) throw new ArgumentException("Falta la dirección del servicio.", nameof(direccion));
            if (certificado == null) throw new ArgumentNullException(nameof(certificado));

            var sobre = SobreSoapVerifactu.Envolver(mensajeXml);

            // ClientCertificateOptions.Manual: se usa el certificado que se añade aquí.
            using var manejador = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            };
            // Manual mode sends only the certificates added to this collection, so this one
            // certificate is what presents the client to the AEAT.
            manejador.ClientCertificates.Add(certificado);

            // A new handler and client are built for each send and disposed at the end, each
            // carrying its own certificate.
            using var cliente = new HttpClient(manejador) { Timeout = EsperaMaxima };

            // UTF8Encoding(false) leaves out the byte-order mark, so the body starts directly with
            // the SOAP envelope.
            using var contenido = new StringContent(sobre, new UTF8Encoding(false), "text/xml");
            // The Content-Type is replaced so that it carries exactly "text/xml" with charset
            // "utf-8".
            contenido.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            using var peticion = new HttpRequestMessage(HttpMethod.Post, direccion) { Content = contenido };
            // TryAddWithoutValidation is used because the value is a quoted empty string, which
            // standard header parsing might not accept.
            peticion.Headers.TryAddWithoutValidation("SOAPAction", "\"\"");
            peticion.Headers.UserAgent.ParseAdd("DorneMex/1.1.000");

            try
            {
                // Any HTTP status comes back as a RespuestaCruda; only network failures and
                // timeouts end up in the catch blocks.
                using var respuesta = await cliente.SendAsync(peticion, cancelar).ConfigureAwait(false);
                // La fecha de la propia respuesta es el reloj de la AEAT, y cada envío
                // deja anotada la diferencia con el del ordenador (RelojDeLaAeat).
                if (respuesta.Headers.Date is { } fechaAeat)
                    RelojDeLaAeat.Anotar(fechaAeat, DateTimeOffset.Now);
                // The same token is used here as well, so a cancellation while the body is being
                // read also interrupts the send.
                var cuerpo = await respuesta.Content.ReadAsStringAsync(cancelar).ConfigureAwait(false);
                // The status code is returned as it is; judging it belongs to whoever calls,
                // through EsCorrecta or MensajeHttp.
                return new RespuestaCruda { CodigoHttp = (int)respuesta.StatusCode, Cuerpo = cuerpo };
            }
            catch (TaskCanceledException) when (!cancelar.IsCancellationRequested)
            {
                // Se ha agotado la espera sin que nadie cancelara: se explica con un texto
                // claro, porque la AEAT pudo recibir el envío igualmente.
                throw new InvalidOperationException(
                    $"La AEAT no ha contestado en {EsperaMaxima.TotalMinutes:0} minutos. El envío puede haber llegado igualmente: " +
                    "no se da ninguna factura por rechazada, se dejan como estaban y se vuelve a intentar más tarde (si la AEAT ya las tenía, lo dirá y se anotarán como aceptadas).");
            }
            catch (HttpRequestException ex)
            {
                // The original exception is kept as the inner exception so the technical details
                // are not lost.
                throw new InvalidOperationException(MensajeDeRed(ex), ex);
            }
        }

        /// <summary>
        /// El mensaje que se enseña cuando la conexión falla del todo: distingue un fallo de
        /// la conexión segura, un servidor que no se encuentra y el resto, y añade el detalle
        /// técnico.
        /// </summary>
        private static string MensajeDeRed(HttpRequestException ex)
        {
            var detalle = ex.Message;
            var debajo = ex.InnerException?.Message ?? "";
            // Both messages are joined so that a TLS error nested in the inner exception is still
            // recognised.
            var texto = detalle + " " + debajo;

            // The checks are substring matches that ignore case, and the secure-connection check
            // comes first, so a text that would match both cases is reported as a connection
            // problem.
            bool ssl = texto.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0
                       || texto.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0
                       || texto.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ssl)
                return "No se ha podido establecer la conexión segura con la AEAT. Suele ser una de tres: " +
                       "el certificado configurado no es el bueno o ha caducado; el antivirus o el cortafuegos de la empresa " +
                       "está abriendo el tráfico por en medio; o hay un proxy que no deja pasar el certificado. " +
                       "Detalle técnico: " + texto.Trim();

            // "nombre" also matches any Spanish message that mentions a name, so the test is wide.
            bool sinInternet = texto.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0
                               || texto.IndexOf("name or service not known", StringComparison.OrdinalIgnoreCase) >= 0
                               || texto.IndexOf("nombre", StringComparison.OrdinalIgnoreCase) >= 0;
            if (sinInternet)
                return "No se encuentra el servidor de la AEAT. Comprueba la conexión a internet. Detalle técnico: " + texto.Trim();

            // Whatever matches neither case ends up here, and the invoices are told to stay
            // pending.
            return "No se ha podido conectar con la AEAT. Las facturas se quedan pendientes y se vuelve a intentar más tarde. " +
                   "Detalle técnico: " + texto.Trim();
        }

        /// <summary>
        /// El mensaje que se enseña al gestor cuando la AEAT no ha aceptado el envío, en lugar
        /// del código crudo.
        /// </summary>
        public static string MensajeHttp(RespuestaCruda respuesta) =>
            respuesta.CodigoHttp switch
            {
                401 or 403 =>
                    $"La AEAT no admite el certificado ({respuesta.CodigoHttp}). Comprueba que el " +
                    "certificado configurado corresponde al titular del NIF que factura, o a alguien " +
                    "apoderado para presentar por él.",
                404 =>
                    "La dirección del servicio de la AEAT no responde (404). Puede que hayan cambiado " +
                    "la dirección del servicio.",
                >= 500 =>
                    $"El servicio de la AEAT está dando error ({respuesta.CodigoHttp}). No es un " +
                    "problema de las facturas: se quedan pendientes y se vuelve a intentar más tarde.",
                _ => $"La AEAT ha contestado con el código {respuesta.CodigoHttp}.",
            };
    }
}
