using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Shared.Seguridad;

namespace SolvaDor.Modules.Asistente.Services {
    /// <summary>
    /// Habla, por HTTP, con el servicio de análisis remoto de WELBEVIO.
    ///
    /// <para>
    /// Dos cuestiones a propósito, visibles en el código:
    /// </para>
    /// <list type="bullet">
    /// <item><description>
    /// <b>Cliente compartido de verdad.</b> Sin un <c>HttpHandler</c> propio <b>se
    /// reutiliza una sola instancia</b>. Los límites son <b>de la consulta, no del
    /// cliente</b>: el cliente no tiene tiempo máximo y cada llamada pone el suyo,
    /// ligado además a la cancelación de quien llama.
    /// </description></item>
    /// <item><description>
    /// <b>Una delegación finísima.</b> Lo que de verdad decide está fuera: la
    /// dirección (<c>ReglasWelbevio</c>) y leer lo que devuelve (<c>WelbevioRespuesta</c>).
    /// </description></item>
    /// </list>
    /// </summary>
    public sealed class WelbevioCliente {
        /// <summary>
        /// El cliente compartido por todas las instancias que no reciben un
        /// manejador propio.
        /// </summary>
        private static readonly HttpClient Compartido = new() {
            // El límite de cada consulta lo pone el que llama, con su propio
            // CancelAfter.
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly HttpClient _http;
        private readonly string     _url;
        private readonly string     _clave;
        private readonly TimeSpan   _tiempo;

        /// <summary>
        /// El tiempo máximo, en segundos. Recortado por <c>ReglasWelbevio</c>.
        /// </summary>
        public WelbevioCliente(string url, string clave, int segundos,
                          HttpMessageHandler manejador = null) {
            // Null url or key become empty strings and are trimmed, so later checks only ever see
            // a string; an empty key means no header is sent at all.
            _url  = (url   ?? "").Trim();
            _clave = (clave ?? "").Trim();
            // ReglasWelbevio clamps the requested seconds, so the limit actually used may differ from
            // the stored value.
            _tiempo = TimeSpan.FromSeconds(ReglasWelbevio.ElTiempoMaximo(segundos));

            // With no handler of its own, every instance shares the static client; only an
            // injected handler gets a client of its own.
            if (manejador == null) {
                _http = Compartido;
            } else {
                // The infinite timeout matters here too: HttpClient's default 100 s would
                // otherwise cut a request before a longer per-call limit is reached.
                _http = new HttpClient(manejador) { Timeout = Timeout.InfiniteTimeSpan };
            }
        }

        /// <summary>
        /// La dirección guardada y un cliente construido con ella (el tiempo y la clave
        /// propios de esa dirección). Sin dirección configurada, el cliente es
        /// <c>null</c>; si algo falla, la dirección vuelve vacía.
        /// </summary>
        public static (string dir, WelbevioCliente cliente) DeLaEmpresaAbierta() {
            // Any failure reading settings or unprotecting the key yields an empty address and no
            // client, never an exception to the caller.
            try {
                var v   = new AccessValoresPorDefectoRepository().Obtener();
                string dir = (v.WelbevioUrl ?? "").Trim();
                // An address that is not configured is still returned, so the caller can show what
                // was stored.
                if (!ReglasWelbevio.EstaConfigurada(dir)) return (dir, null);
                string clave = CredencialConfiguracionProtector.Desproteger(v.WelbevioClave);
                return (dir, new WelbevioCliente(dir, clave, v.WelbevioTiempoMaximo));
            } catch (Exception) {
                return ("", null);
            }
        }

        /// <summary>En los mensajes de error, sin tener que exponer el campo.</summary>
        public TimeSpan TiempoMaximo => _tiempo;

        /// <summary>
        /// El estado del servicio. <c>null</c>, y no una excepción, con la
        /// dirección sin guardar o sin responder.
        /// </summary>
        public async Task<SaludWelbevio> SaludAsync(CancellationToken cancelar = default) {
            if (!ReglasWelbevio.EstaConfigurada(_url)) return null;

            // Linked so that both the caller's cancellation and the fixed 10 s health limit end
            // the request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            try {
                using var peticion = new HttpRequestMessage(HttpMethod.Get,
                    ReglasWelbevio.LaDireccion(_url, "salud"));
                PonerLaClave(peticion);
                using var r    = await _http.SendAsync(peticion, cts.Token).ConfigureAwait(false);
                var       cuerpo = await r.Content.ReadAsStringAsync(cts.Token)
                                          .ConfigureAwait(false);
                // The status code is passed along with the body, so a non-success reply is
                // interpreted by WelbevioRespuesta rather than thrown here.
                return WelbevioRespuesta.LeerSalud((int) r.StatusCode, cuerpo);
            } catch (Exception ex) when (
                   ex is HttpRequestException or TaskCanceledException or
                         OperationCanceledException or InvalidOperationException) {
                // Comprobación para describirla, no para actuar. Que el servicio no
                // responda aquí es una respuesta, no un error.
                return null;
            }
        }

        public async Task<ResultadoWelbevio> PreguntarAsync(string empresa,
                                                       string pregunta,
                                                       string usuario,
                                                       CancellationToken cancelar = default) {
            if (!ReglasWelbevio.EstaConfigurada(_url))
                return WelbevioRespuesta.NoResponde("sin dirección");

            // Dos relojes: el nuestro, que corta en _tiempo, y el de cancelar.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
            // The shared client has no timeout, so this CancelAfter is the only time limit on the
            // question.
            cts.CancelAfter(_tiempo);

            // The payload is serialized before the try, so a serialization failure is not turned
            // into a NoResponde result.
            string carga = JsonSerializer.Serialize(new {
                empresa  = (empresa  ?? "").Trim(),
                pregunta = (pregunta ?? "").Trim(),
                usuario  = (usuario  ?? "").Trim(),
                contexto = (string) null
            });

            try {
                using var peticion = new HttpRequestMessage(
                    HttpMethod.Post, ReglasWelbevio.LaDireccion(_url, "preguntar")) {
                        Content = new StringContent(carga, Encoding.UTF8, "application/json")
                    };
                PonerLaClave(peticion);

                // Reading the body also uses the linked token, so the time limit covers the
                // download, not just the headers.
                using var r = await _http.SendAsync(peticion, cts.Token).ConfigureAwait(false);
                var cuerpo = await r.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                return WelbevioRespuesta.Leer((int) r.StatusCode, cuerpo);
            } catch (OperationCanceledException) when (cancelar.IsCancellationRequested) {
                // Se ha pulsado Cancelar. No es un fallo.
                return WelbevioRespuesta.Cancelada();
            } catch (OperationCanceledException) {
                // Reached when the linked source fired but the caller's token did not, which here
                // means our own time limit ran out; the message reports it in whole seconds.
                return WelbevioRespuesta.NoResponde(
                    "tiempo agotado (" + (int) _tiempo.TotalSeconds + " s)");
            } catch (HttpRequestException ex) {
                // Sin red, el puerto cerrado... Se explica; nunca se revienta en la ventana.
                return WelbevioRespuesta.NoResponde(ex.Message);
            } catch (InvalidOperationException ex) {
                // Host o puerto mal escritos: «http://localhost» a secas.
                return WelbevioRespuesta.NoResponde(ex.Message);
            }
        }

        /// <summary>
        /// Sólo cuando la clave no viene vacía se envía la cabecera con ella.
        /// </summary>
        private void PonerLaClave(HttpRequestMessage peticion) {
            // TryAddWithoutValidation adds the key as given, without header-format checks.
            if (_clave.Length > 0)
                peticion.Headers.TryAddWithoutValidation("X-Welbevio-Clave", _clave);
        }
    }
}
