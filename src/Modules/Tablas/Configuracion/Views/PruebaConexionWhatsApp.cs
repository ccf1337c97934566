/*
 * Tests the WhatsApp relay settings without sending any message, and turns every outcome into text
 * for the user. Incomplete data, a rejected key, an HTTP error or a connection failure each give a
 * different sentence.
 */
using SolvaDor.Shared.SoporteWhatsApp;

namespace SolvaDor.Modules.Tablas.Configuracion.Views;

/// <summary>
/// «Probar la conexión» de la pestaña de WhatsApp: comprueba que los datos están completos y que
/// el relé contesta. No manda ningún mensaje.
/// </summary>
public static class PruebaConexionWhatsApp
{
    public static async Task<string> ProbarAsync(ConfiguracionServicioWhatsApp config)
    {
        // When Problema reports something, no request is made.
        var problema = config.Problema();
        if (problema != null) return problema;

        try
        {
            // If the relay takes more than 10 seconds, the timeout surfaces as an exception and is
            // reported by the catch.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var peticion = new HttpRequestMessage(HttpMethod.Get, config.UrlRele.Trim());
            peticion.Headers.TryAddWithoutValidation("Authorization", "Bearer " + config.ClaveRele.Trim());
            using var respuesta = await http.SendAsync(peticion).ConfigureAwait(false);
            int codigo = (int)respuesta.StatusCode;
            // 401 and 403 are checked before IsSuccessStatusCode so that a refused key gets its
            // own message.
            if (codigo == 401 || codigo == 403)
                return $"El relé contesta, pero no acepta la clave (HTTP {codigo}).";
            return respuesta.IsSuccessStatusCode
                ? $"El relé contesta (HTTP {codigo}). Los datos de Meta se comprueban al arrancar el servicio."
                : $"El relé contesta con un error (HTTP {codigo}).";
        }
        catch (Exception ex)
        {
            // Network, timeout and URL errors all come back as text and never propagate.
            return "No se ha podido conectar con el relé: " + ex.Message;
        }
    }
}
