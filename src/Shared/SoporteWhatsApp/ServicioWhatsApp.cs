using SolvaDor.Shared.Config;

namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Motor sin SQL propio, para que lo que ataque la base de datos sea el motor de
/// soporte de siempre y no uno nuevo que solo lo probaría el que pregunta por
/// WhatsApp.
/// </summary>
public sealed class ServicioWhatsApp
{
    /// <summary>
    /// Pasado el cual ya no se responde: Meta da 24 horas, pero se acaba antes y
    /// así un retraso de la cola no manda un mensaje caducado.
    /// </summary>
    public static readonly TimeSpan VentanaDeRespuesta = TimeSpan.FromHours(23);

    /// <summary>
    /// Mensajes en una hora de un mismo número a partir de los cuales ya no se le
    /// contesta. Al llegar al tope se le avisa una vez; los siguientes solo se apuntan.
    /// </summary>
    public const int MaximoMensajesPorHora = 30;

    /// <summary>
    /// Meta rejects longer text, so ContestarAsync cuts every reply to this many characters before
    /// sending.
    /// </summary>
    public const int MaximoCaracteresRespuesta = 4096;

    /// <summary>Tres intentos antes de dar la respuesta por perdida.</summary>
    private const int IntentosDeEnvio = 3;
    /// <summary>
    /// Two waits at most: with three attempts, a reply given up on has cost about four seconds of
    /// waiting.
    /// </summary>
    private static readonly TimeSpan EsperaEntreIntentos = TimeSpan.FromSeconds(2);

    // Lo que se escribe en Soporte_Log: lo miran los que llevan soporte, no el que
    // pregunta por WhatsApp.
    public const string ResultadoCaducado = "Caducado";
    /// <summary>
    /// Written when the sender is over the hourly cap; those messages count towards the same cap on
    /// the next check.
    /// </summary>
    public const string ResultadoSilenciado = "Silenciado";
    /// <summary>
    /// Logged with no message id and no text, only the phone number, so it cannot mark any incoming
    /// message as already handled.
    /// </summary>
    public const string ResultadoRespuestaFallida = "RespuestaFallida";

    private readonly IReleWhatsApp _rele;
    private readonly IMetaWhatsApp _meta;
    private readonly IDatosServicioWhatsApp _datos;
    private readonly MotorSoporteWhatsApp _motor;
    /// <summary>
    /// Sending the document is left to the caller; a false result or an exception is traced, and
    /// the engine is then told whether it went out.
    /// </summary>
    private readonly Func<ReenvioDocumento, Task<ResultadoEnvioDocumento>> _enviarDocumento;
    private readonly string _secreto;
    private readonly string _phoneNumberId;
    /// <summary>
    /// Takes a key and a default text; without a translator the default text is returned unchanged.
    /// </summary>
    private readonly Func<string, string, string> _t;
    private readonly Action<string> _traza;
    /// <summary>
    /// The clock can be injected, so the reply window and the hourly cap can be checked against a
    /// fixed time.
    /// </summary>
    private readonly Func<DateTime> _ahora;
    private readonly Func<TimeSpan, CancellationToken, Task> _esperar;

    public ServicioWhatsApp(
        IReleWhatsApp rele,
        IMetaWhatsApp meta,
        IDatosServicioWhatsApp datos,
        MotorSoporteWhatsApp motor,
        Func<ReenvioDocumento, Task<ResultadoEnvioDocumento>> enviarDocumento,
        string secreto,
        string phoneNumberId,
        Func<string, string, string>? traducir = null,
        Action<string>? traza = null,
        Func<DateTime>? ahora = null,
        Func<TimeSpan, CancellationToken, Task>? esperar = null)
    {
        _rele = rele;
        _meta = meta;
        _datos = datos;
        _motor = motor;
        _enviarDocumento = enviarDocumento;
        _secreto = secreto;
        // Trimmed once here because every incoming destination number is trimmed and then compared
        // ordinally, so stray spaces in the setting would reject every message.
        _phoneNumberId = phoneNumberId.Trim();
        _t = traducir ?? ((_, porDefecto) => porDefecto);
        _traza = traza ?? (_ => { });
        _ahora = ahora ?? (() => DateTime.Now);
        _esperar = esperar ?? ((tiempo, cancelar) => Task.Delay(tiempo, cancelar));
    }

    /// <summary>
    /// Recoge lo que el relé tenga pendiente, lo atiende y lo borra del relé.
    /// De uno en uno: si uno falla, él y los que van detrás se quedan en el relé
    /// para el siguiente ciclo.
    /// </summary>
    public async Task<ResumenCiclo> CicloAsync(CancellationToken cancelar = default)
    {
        // Deliveries are confirmed only after they are handled, so the relay still holds any
        // delivery that is cut short or fails.
        var entregas = await _rele.RecogerAsync(cancelar);
        var hechos = new List<string>();
        var atendidos = 0;
        var firmasMalas = 0;
        var fallo = false;

        foreach (var entrega in entregas)
        {
            // Antes de leerlo siquiera: lo que no viene firmado por Meta no se
            // toca, ni para mirar qué pregunta.
            if (!WebhookMeta.FirmaValida(entrega.Cuerpo, entrega.Firma, _secreto))
            {
                firmasMalas++;
                _traza("Firma que no cuadra: no se atiende. Si son todos, revisa el secreto de la aplicación de Meta.");
                // A bad signature is not added to the confirmed list, so that delivery stays in
                // the relay and is checked again on every cycle.
                continue;
            }

            try
            {
                // One delivery can hold several messages; if one throws, none of them is
                // confirmed, and those already answered are caught by YaAtendido when the delivery
                // is retried.
                foreach (var mensaje in WebhookMeta.Leer(entrega.Cuerpo))
                {
                    if (await AtenderMensajeAsync(mensaje, cancelar)) atendidos++;
                }
                hechos.Add(entrega.Id);
            }
            catch (OperationCanceledException)
            {
                // Cortado a la mitad: no se confirma nada y todo se queda para el
                // siguiente giro.
                throw;
            }
            catch (Exception e)
            {
                fallo = true;
                // Se queda en el relé y se vuelve a intentar en el siguiente ciclo.
                _traza($"No se puede atender ahora, queda en cola: {e.GetType().Name}: {e.Message}");
                // Stops the whole loop so that later deliveries keep their order behind the one
                // that failed.
                break;
            }
        }

        // Confirmed in one call, and only deliveries that were fully handled; a cancel before this
        // point confirms none of them.
        if (hechos.Count > 0) await _rele.ConfirmarAsync(hechos, cancelar);

        return new ResumenCiclo(entregas.Count, atendidos, hechos.Count, firmasMalas, fallo);
    }

    /// <returns>Si le contestó a alguien.</returns>
    private async Task<bool> AtenderMensajeAsync(MensajeEntrante mensaje, CancellationToken cancelar)
    {
        // Messages sent to another number of the same Meta app are skipped without logging and
        // count as not answered.
        if (!string.Equals(mensaje.NumeroDestino.Trim(), _phoneNumberId, StringComparison.Ordinal))
            return false;

        // Un mensaje ya atendido no se atiende dos veces.
        if (_datos.YaAtendido(mensaje.Id)) return false;

        var ahora = _ahora();
        var telefono = mensaje.De.Trim();

        // Sin fecha o pasada la ventana de respuesta ya no se contesta.
        if (mensaje.Fecha is null || EsAntiguo(mensaje.Fecha.Value, ahora))
        {
            Apuntar(telefono, mensaje, ResultadoCaducado);
            return false;
        }

        // Los mensajes de ese número en la última hora.
        var mensajesEnLaHora = _datos.ContarMensajesDesde(telefono, null, ahora.AddHours(-1));
        if (mensajesEnLaHora >= MaximoMensajesPorHora)
        {
            // Solo se le avisa una vez, al llegar justo al tope; los siguientes
            // se apuntan y ya.
            Apuntar(telefono, mensaje, ResultadoSilenciado);
            if (mensajesEnLaHora == MaximoMensajesPorHora)
                await ContestarAsync(telefono,
                    _t("SoporteWhatsApp.Resp.DemasiadosMensajes",
                        "Has enviado muchos mensajes seguidos. Espera un rato y vuelve a intentarlo."),
                    cancelar);
            return false;
        }

        // Al que ya se le dijo en el último día que no tiene acceso no se le
        // vuelve a contestar lo mismo.
        var yaLeDijimosQueNo =
            _datos.ContarMensajesDesde(telefono, ResultadoSoporte.SinAcceso.ToString(), ahora.AddDays(-1)) > 0;

        var respuesta = _motor.Atender(telefono, mensaje.Texto ?? string.Empty, mensaje.Id);

        if (respuesta.Resultado == ResultadoSoporte.SinAcceso && yaLeDijimosQueNo)
            return true;

        // El documento lo envía el equipo; después se confirma si ha salido o no.
        if (respuesta.Reenvio is { } reenvio)
        {
            var enviado = false;
            try
            {
                var envio = await _enviarDocumento(reenvio);
                enviado = envio.Enviado;
                if (!enviado) _traza($"No se ha enviado un documento: {envio.Motivo}");
            }
            catch (Exception e)
            {
                _traza($"No se ha enviado un documento: {e.GetType().Name}: {e.Message}");
            }
            // The text sent is always the engine's answer after the confirmation, never the first
            // one, so it can say whether the document left.
            respuesta = _motor.ConfirmarReenvio(telefono, reenvio, enviado);
        }

        await ContestarAsync(telefono, respuesta.Texto, cancelar);
        return true;
    }

    private static bool EsAntiguo(DateTimeOffset fecha, DateTime ahora)
        => new DateTimeOffset(ahora).ToUniversalTime() - fecha.ToUniversalTime() > VentanaDeRespuesta;

    /// <summary>
    /// Al libro de consultas, con la misma pinta que las demás: el histórico
    /// no se parte en dos según por dónde entró la pregunta.
    /// </summary>
    private void Apuntar(string telefono, MensajeEntrante mensaje, string resultado) => _datos.Registrar(new RegistroSoporte(
        _ahora(),
        Recortar(telefono, 20),
        CodCliente: string.Empty, CodContacto: string.Empty,
        Recortar(mensaje.Texto?.Trim() ?? string.Empty, 255),
        Intencion: string.Empty,
        resultado,
        string.Empty, string.Empty,
        Origen: "WhatsApp",
        IdMensaje: Recortar(mensaje.Id, 128)));

    /// <summary>Contesta lo que ha quedado, y si Meta no acepta sigue probando antes de darlo por perdido.</summary>
    private async Task ContestarAsync(string telefono, string texto, CancellationToken cancelar)
    {
        // Meta rechaza más de 4096: se recorta antes de mandarlo, para que el que
        // pregunta reciba al menos una parte y no nada.
        var respuesta = texto.Length <= MaximoCaracteresRespuesta
            ? texto
            : texto[..MaximoCaracteresRespuesta];

        // The loop has no condition; it ends only by return after a success, by giving up, or by
        // throwing on cancellation.
        for (var intento = 1; ; intento++)
        {
            try
            {
                await _meta.EnviarTextoAsync(telefono, respuesta, cancelar);
                return;
            }
            catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
            {
                // Only a cancellation of our own token is passed on; a timeout from the client is
                // retried like any other error.
                throw;
            }
            catch (Exception e)
            {
                // Reintentar no sirve cuando el problema es del mensaje, no de la red.
                var noSirve = e is ErrorEnvioMeta { Reintentable: false };
                // With three attempts, the first and second failures wait and retry, and the third
                // gives up.
                if (noSirve || intento >= IntentosDeEnvio)
                {
                    _traza($"Meta no ha aceptado una respuesta: {e.Message}");
                    // Lo mínimo que queda en el histórico, para que el que vigila
                    // se entere de que no se pudo contestar.
                    try
                    {
                        _datos.Registrar(new RegistroSoporte(_ahora(), Recortar(telefono, 20),
                            string.Empty, string.Empty, string.Empty, string.Empty,
                            ResultadoRespuestaFallida,
                            string.Empty, string.Empty, "WhatsApp", ""));
                    }
                    catch (Exception registro)
                    {
                        _traza($"Tampoco se ha podido apuntar: {registro.Message}");
                    }
                    // Failure is not thrown, so the message still counts as answered and its
                    // delivery is confirmed.
                    return;
                }

                // Cancelling during the wait throws out of ContestarAsync and the whole cycle.
                await _esperar(EsperaEntreIntentos, cancelar);
            }
        }
    }

    /// <summary>
    /// Cuts by UTF-16 units, so it can split a surrogate pair such as an emoji.
    /// </summary>
    private static string Recortar(string texto, int maximo) => texto.Length <= maximo ? texto : texto[..maximo];
}
