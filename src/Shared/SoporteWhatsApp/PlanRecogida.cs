using System;

namespace SolvaDor.Shared.SoporteWhatsApp;

// Con qué frecuencia hay que ir al relé a recoger los mensajes.
public static class PlanRecogida
{
    // Mientras hay conversación se mira a menudo.
    public static readonly TimeSpan EnConversacion = TimeSpan.FromSeconds(5);

    // Sin conversación se mira con menos frecuencia.
    public static readonly TimeSpan EnSilencio = TimeSpan.FromSeconds(30);

    // Tras un fallo del relé se vuelve a preguntar al cabo de un minuto.
    public static readonly TimeSpan TrasUnFallo = TimeSpan.FromSeconds(60);

    // Cuánto dura la conversación desde el último mensaje.
    public static readonly TimeSpan DuracionConversacion = TimeSpan.FromMinutes(2);

    public static TimeSpan Espera(DateTime? ultimoMensaje, DateTime ahora, bool fallo)
    {
        // A failure overrides any conversation in progress, so a failing relay is asked once a
        // minute even mid-conversation.
        if (fallo) return TrasUnFallo;

        // Example: last message at 10:00:00 and now 10:01:59 gives 5 seconds; at exactly 10:02:00
        // the strict comparison gives 30 seconds. A future ultimoMensaje also counts as
        // conversation.
        return ultimoMensaje.HasValue && ahora - ultimoMensaje.Value < DuracionConversacion
            ? EnConversacion
            : EnSilencio;
    }
}
