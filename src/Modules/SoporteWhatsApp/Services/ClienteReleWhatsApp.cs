using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SolvaDor.Shared.SoporteWhatsApp;

namespace SolvaDor.Modules.SoporteWhatsApp.Services;

/// <summary>
/// El cliente del relé que guarda los webhooks de Meta para la empresa, en la dirección y con la
/// clave de su configuración (<c>WhatsAppReleUrl</c>, <c>WhatsAppReleClave</c>):
/// <c>GET {url}/recoger</c> devuelve lo pendiente (el cuerpo tal como lo mandó Meta, en base64, y
/// su firma <c>X-Hub-Signature-256</c>) y <c>POST {url}/confirmar</c> borra lo ya atendido. La clave
/// va como <c>Authorization: Bearer</c>.
/// </summary>
public sealed class ClienteReleWhatsApp : IReleWhatsApp
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly string _clave;

    public ClienteReleWhatsApp(HttpClient http, string url, string clave)
    {
        _http = http;
        _base = new Uri(url.Trim().TrimEnd('/') + "/");
        _clave = (clave ?? string.Empty).Trim();
    }

    private sealed record EntregaJson(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("cuerpo")] string Cuerpo,
        [property: JsonPropertyName("firma")] string Firma);

    private sealed record ConfirmacionJson([property: JsonPropertyName("ids")] List<string> Ids);

    public async Task<IReadOnlyList<EntregaRele>> RecogerAsync(CancellationToken cancelar)
    {
        using var peticion = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "recoger"));
        peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _clave);
        using var respuesta = await _http.SendAsync(peticion, cancelar);
        if (!respuesta.IsSuccessStatusCode)
            throw new HttpRequestException($"El relé contesta {(int)respuesta.StatusCode} {respuesta.ReasonPhrase}.");
        var entregas = await respuesta.Content.ReadFromJsonAsync<List<EntregaJson>>(cancelar) ?? new List<EntregaJson>();
        return entregas
            .Where(e => e is not null && !string.IsNullOrEmpty(e.Id))
            .Select(e => new EntregaRele(e.Id, Convert.FromBase64String(e.Cuerpo ?? string.Empty), e.Firma ?? string.Empty))
            .ToList();
    }

    public async Task ConfirmarAsync(List<string> ids, CancellationToken cancelar)
    {
        using var peticion = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "confirmar"))
        {
            Content = JsonContent.Create(new ConfirmacionJson(ids)),
        };
        peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _clave);
        using var respuesta = await _http.SendAsync(peticion, cancelar);
        if (!respuesta.IsSuccessStatusCode)
            throw new HttpRequestException($"El relé no acepta la confirmación: {(int)respuesta.StatusCode} {respuesta.ReasonPhrase}.");
    }
}
