using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolvaDor.Shared.SoporteWhatsApp;

// Las dos cosas que se le piden a un aviso que llega de Meta: que venga de
// Meta, y qué dice.
//
// Meta manda en la cabecera la firma de lo que manda, calculada con el secreto
// de la aplicación, y aquí se comprueba con eso mismo.
public static class WebhookMeta
{
    private const string PrefijoFirma = "sha256=";

    // Tipos de mensaje que no piden respuesta: una reacción o un mensaje del
    // sistema se descartan sin ruido.
    private static readonly HashSet<string> TiposQueNoPidenNada = new(StringComparer.Ordinal)
    {
        "reaction",
        "system",
    };

    // La firma de lo que viene, comprobada a tiempo constante.
    public static bool FirmaValida(byte[]? cuerpo, string? cabecera, string? secreto)
    {
        // A missing body, header or secret rejects the notice outright, so with no secret
        // configured no notice ever passes.
        if (cuerpo is null || string.IsNullOrEmpty(secreto) || string.IsNullOrEmpty(cabecera)) return false;
        if (!cabecera.StartsWith(PrefijoFirma, StringComparison.Ordinal)) return false;

        byte[] esperada;
        byte[] recibida;
        try
        {
            // Everything after "sha256=" must be hex; an odd length or a non-hex character throws
            // FormatException and the signature is rejected.
            recibida = Convert.FromHexString(cabecera[PrefijoFirma.Length..]);
        }
        catch (FormatException)
        {
            // La cabecera está, pero no trae una firma en hexadecimal.
            return false;
        }

        var clave = Encoding.UTF8.GetBytes(secreto);
        // The HMAC is computed over the raw body bytes exactly as received, so re-serialising the
        // JSON first would change them and break the match.
        esperada = HMACSHA256.HashData(clave, cuerpo);

        // SEGURIDAD: No se puede emplear la comparación de texto de los
        // iguales, porque el tiempo que tarda depende de en dónde deja de
        // coincidir. La firma se comprueba siempre tardando lo mismo.
        return CryptographicOperations.FixedTimeEquals(recibida, esperada);
    }

    // Lo que ha llegado en un aviso, desmenuzado. Solo los mensajes: los avisos
    // de estado de lo que se mandó no se leen.
    //
    // El aviso trae la línea por la que ha llegado, en metadata.
    public static IReadOnlyList<MensajeEntrante> Leer(byte[]? cuerpo)
    {
        var salida = new List<MensajeEntrante>();
        if (cuerpo is null) return salida;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(cuerpo);
        }
        catch (JsonException)
        {
            // Un aviso que no es JSON se ignora.
            return salida;
        }

        using (doc)
        {
            foreach (var entrada in Lista(doc.RootElement, "entry"))
            foreach (var cambio in Lista(entrada, "changes"))
            {
                if (!Objeto(cambio, "value", out var valor)) continue;

                // Every message in one change carries that change's phone_number_id; without
                // metadata it becomes an empty string rather than skipping the message.
                var numeroDestino = Objeto(valor, "metadata", out var metadata)
                    ? Texto(metadata, "phone_number_id")
                    : string.Empty;

                foreach (var mensaje in Lista(valor, "messages"))
                {
                    var tipo = Texto(mensaje, "type");
                    // A message with no type yields an empty string, which is not in the set, so
                    // it is kept with an empty Tipo.
                    if (TiposQueNoPidenNada.Contains(tipo)) continue;

                    var id = Texto(mensaje, "id");
                    var de = Texto(mensaje, "from");
                    // Messages missing an id or sender are dropped, since neither a reply nor
                    // deduplication could work without them.
                    if (id.Length == 0 || de.Length == 0) continue;

                    var texto = tipo == "text" && Objeto(mensaje, "text", out var txt)
                        ? Texto(txt, "body")
                        : null;

                    // NumberStyles.None rejects signs, spaces and decimals; a missing, zero or
                    // out-of-range timestamp leaves Fecha null instead of throwing.
                    var fecha = long.TryParse(Texto(mensaje, "timestamp"),
                                              NumberStyles.None,
                                              CultureInfo.InvariantCulture,
                                              out var segundos)
                                && segundos > 0 && segundos < 253402300799 // año 9999 en segundos
                        ? DateTimeOffset.FromUnixTimeSeconds(segundos)
                        : (DateTimeOffset?)null;

                    salida.Add(new MensajeEntrante(id, de, fecha, numeroDestino, tipo, texto));
                }
            }
        }

        return salida;
    }

    private static IEnumerable<JsonElement> Lista(JsonElement elemento, string nombre) =>
        elemento.ValueKind == JsonValueKind.Object
        && elemento.TryGetProperty(nombre, out var v)
        && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().ToArray()
            : Array.Empty<JsonElement>();

    private static bool Objeto(JsonElement elemento, string nombre, out JsonElement valor)
    {
        valor = default;
        return elemento.ValueKind == JsonValueKind.Object
               && elemento.TryGetProperty(nombre, out valor)
               && valor.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// Missing, non-string or null properties all read as an empty string, so callers only test
    /// Length.
    /// </summary>
    private static string Texto(JsonElement elemento, string nombre) =>
        elemento.ValueKind == JsonValueKind.Object
        && elemento.TryGetProperty(nombre, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty
            : string.Empty;
}
