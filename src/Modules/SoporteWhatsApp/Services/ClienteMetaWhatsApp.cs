using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SolvaDor.Shared.SoporteWhatsApp;

namespace SolvaDor.Modules.SoporteWhatsApp.Services;

/// <summary>
/// El envío de las respuestas por la API de WhatsApp Cloud de Meta:
/// <c>POST {dirección}/{phone-number-id}/messages</c> con el token de la empresa. Un rechazo por
/// el mensaje (4xx salvo 429) no se reintenta; lo de la red o del servidor (429, 5xx), sí.
/// </summary>
public sealed class ClienteMetaWhatsApp : IMetaWhatsApp
{
    /// <summary>La API Graph de Meta, en la versión con la que se escribió este envío.</summary>
    public const string DireccionDeMeta = "https://graph.facebook.com/v21.0";

    /// <summary>Variable de entorno con otra dirección para la API (un relé o un entorno de pruebas).</summary>
    public const string VariableDireccion = "DORNEMEX_META_URL";

    private readonly HttpClient _http;
    private readonly string _phoneNumberId;
    private readonly string _token;
    private readonly string _direccion;

    public ClienteMetaWhatsApp(HttpClient http, string phoneNumberId, string token, string? direccion)
    {
        _http = http;
        _phoneNumberId = (phoneNumberId ?? string.Empty).Trim();
        _token = (token ?? string.Empty).Trim();
        _direccion = (string.IsNullOrWhiteSpace(direccion) ? DireccionEfectiva() : direccion).Trim().TrimEnd('/');
    }

    /// <summary>La dirección de la API: la de la variable de entorno si está puesta; si no, la de Meta.</summary>
    public static string DireccionEfectiva()
    {
        var otra = Environment.GetEnvironmentVariable(VariableDireccion);
        return string.IsNullOrWhiteSpace(otra) ? DireccionDeMeta : otra.Trim();
    }

    public async Task EnviarTextoAsync(string telefono, string texto, CancellationToken cancelar)
    {
        var cuerpo = new Dictionary<string, object>
        {
            ["messaging_product"] = "whatsapp",
            ["recipient_type"] = "individual",
            ["to"] = telefono,
            ["type"] = "text",
            ["text"] = new Dictionary<string, object> { ["preview_url"] = false, ["body"] = texto },
        };
        using var peticion = new HttpRequestMessage(HttpMethod.Post, $"{_direccion}/{Uri.EscapeDataString(_phoneNumberId)}/messages")
        {
            Content = JsonContent.Create(cuerpo),
        };
        peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var respuesta = await _http.SendAsync(peticion, cancelar);
        if (respuesta.IsSuccessStatusCode) return;

        var detalle = await respuesta.Content.ReadAsStringAsync(cancelar);
        var codigo = (int)respuesta.StatusCode;
        bool reintentable = respuesta.StatusCode == HttpStatusCode.TooManyRequests || codigo >= 500;
        throw new ErrorEnvioMeta($"Meta contesta {codigo}: {Recortar(detalle, 300)}", reintentable);
    }

    private static string Recortar(string texto, int maximo) =>
        texto.Length <= maximo ? texto : texto[..maximo];
}
