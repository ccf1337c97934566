using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolvaDor.Shared.Licencias;

/// <summary>
/// El texto firmado con el servidor: un JSON con los datos, la firma de ese JSON y el identificador de la clave que
/// firmó; todo en Base64 de URL, con un prefijo. Es lo que el taller pega, y lo que el programa comprueba contra las
/// claves públicas que lleva dentro, sin preguntar a nadie.
/// La firma es ECDSA con SHA-256 sobre el JSON, en claro (r más s), no en DER.
/// </summary>
public static class TextoFirmado
{
    /// <summary>Versión del formato: si algún día cambia, las versiones viejas lo verán como inválido, no como auténtico.</summary>
    private const string Prefijo = "WELBEVIO1";

    /// <summary>
    /// Comprueba la firma y, si es justa, te da los datos.
    /// </summary>
    public static bool TryVerificar(
        string texto,
        IReadOnlyDictionary<string, string> clavesPublicas,
        out JsonElement datos,
        out string motivo)
    {
        datos = default;
        motivo = "";
        if (string.IsNullOrWhiteSpace(texto))
        {
            motivo = "Texto vacío.";
            return false;
        }

        // The text must split into exactly three dot-separated parts: the format prefix, the
        // payload and the signature. Any other count is rejected before decoding.
        var partes = texto.Trim().Split('.');
        if (partes.Length != 3 || partes[0] != Prefijo)
        {
            motivo = "No es un texto de licencia de dornemex360.";
            return false;
        }

        byte[] payload, firma;
        try
        {
            payload = DesdeBase64Url(partes[1]);
            firma = DesdeBase64Url(partes[2]);
        }
        catch (FormatException)
        {
            motivo = "El texto está incompleto o mal copiado.";
            return false;
        }

        JsonElement raiz;
        try
        {
            // Clone gives an element that no longer depends on the parsed document, so it can be
            // returned through the out parameter.
            raiz = JsonDocument.Parse(payload).RootElement.Clone();
        }
        catch (JsonException)
        {
            motivo = "El texto está incompleto o mal copiado.";
            return false;
        }

        // A missing or non-string "kid" is treated as empty, and the key lookup decides what
        // happens next.
        var kid = raiz.TryGetProperty("kid", out var kidProp) && kidProp.ValueKind == JsonValueKind.String
            ? kidProp.GetString()!
            : "";
        if (!clavesPublicas.TryGetValue(kid, out var clavePublicaPem))
        {
            motivo = $"Esta licencia está firmada con una clave («{kid}») que esta versión del programa no conoce. Actualiza el programa.";
            return false;
        }

        try
        {
            // The signature is checked over the payload bytes exactly as received, not over
            // re-serialised JSON. Reformatting the JSON would break verification.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clavePublicaPem), out _);
            // VerifyData expects the fixed-length r‖s signature format by default, which matches
            // the format this class documents.
            if (!ecdsa.VerifyData(payload, firma, HashAlgorithmName.SHA256))
            {
                motivo = "La firma no es válida: el texto se ha modificado o no es auténtico.";
                return false;
            }
        }
        catch (CryptographicException)
        {
            motivo = "La firma no es válida.";
            return false;
        }

        datos = raiz;
        return true;
    }

    /// <summary>Una licencia: un texto firmado cuyos datos son los de una licencia; si no, no lo es.</summary>
    public static bool TryLeerLicencia(
        string texto,
        IReadOnlyDictionary<string, string> claves,
        out DatosLicencia? licencia,
        out string motivo)
    {
        licencia = null;
        if (!TryVerificar(texto, claves, out var j, out motivo))
        {
            return false;
        }
        // Licences and activations are signed with the same keys. The "tipo" field is the only
        // thing that stops one being read as the other.
        var tipo = Cadena(j, "tipo");
        if (tipo != "completa" && tipo != "demo")
        {
            motivo = "No es una licencia.";
            return false;
        }

        var licenciaDatos = new DatosLicencia(
            Cadena(j, "kid"),
            Cadena(j, "id"),
            tipo,
            Cadena(j, "titular"),
            Cadena(j, "nif"),
            j.TryGetProperty("puestos", out var puestos) && puestos.TryGetInt32(out var n) ? n : 0,
            Fecha(j, "actualizaciones_hasta"),
            Fecha(j, "caduca"),
            Cadena(j, "distribuidor"),
            Momento(j, "emitida"));

        // A licence must have an id and at least one seat. A demo also needs an expiry date, and a
        // full licence needs an updates-until date.
        if (licenciaDatos.Id.Length == 0 || licenciaDatos.Puestos < 1
            || (licenciaDatos.EsDemo ? !licenciaDatos.Caduca.HasValue : !licenciaDatos.ActualizacionesHasta.HasValue))
        {
            licencia = null;
            motivo = "La licencia está incompleta.";
            return false;
        }
        licencia = licenciaDatos;
        return true;
    }

    /// <summary>Una activación: un texto firmado cuyos datos son los de una activación; si no, no lo es.</summary>
    public static bool TryLeerActivacion(
        string texto,
        IReadOnlyDictionary<string, string> claves,
        out DatosActivacion? activacion,
        out string motivo)
    {
        activacion = null;
        if (!TryVerificar(texto, claves, out var j, out motivo))
        {
            return false;
        }
        var validaHasta = Fecha(j, "valida_hasta");
        // An activation without a parseable "valida_hasta" is rejected, so ValidaHasta is always
        // set.
        if (Cadena(j, "tipo") != "activacion" || !validaHasta.HasValue)
        {
            motivo = "No es una activación.";
            return false;
        }
        activacion = new DatosActivacion(
            Cadena(j, "kid"),
            Cadena(j, "licencia"),
            Cadena(j, "huella"),
            Cadena(j, "equipo"),
            validaHasta.Value,
            Momento(j, "emitida"));
        return true;
    }

    private static string Cadena(JsonElement j, string nombre) =>
        j.TryGetProperty(nombre, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted. Anything else, or a missing field, gives null.
    /// </summary>
    private static DateOnly? Fecha(JsonElement j, string nombre) =>
        DateOnly.TryParseExact(Cadena(j, nombre), "yyyy-MM-dd", out var f) ? f : null;

    /// <summary>
    /// A missing or unparseable timestamp becomes DateTimeOffset.MinValue instead of failing the
    /// read.
    /// </summary>
    private static DateTimeOffset Momento(JsonElement j, string nombre) =>
        DateTimeOffset.TryParse(Cadena(j, nombre), out var m) ? m : DateTimeOffset.MinValue;

    /// <summary>El Base64 de URL, sin los signos que ese Base64 lleva y que no viajan bien.</summary>
    public static byte[] DesdeBase64Url(string s)
    {
        // Padding is restored from the length. For example, "YWI" (3 chars) becomes "YWI=". A
        // length with remainder 1 can never be valid Base64, so it throws FormatException, which
        // the caller reports as a badly copied text.
        var texto = s.Replace('-', '+').Replace('_', '/') switch
        {
            var a when a.Length % 4 == 2 => a + "==",
            var a when a.Length % 4 == 3 => a + "=",
            var a when a.Length % 4 == 0 => a,
            _ => throw new FormatException()
        };
        return Convert.FromBase64String(texto);
    }
}
