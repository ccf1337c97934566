using System;
using System.Linq;

namespace SolvaDor.Shared.SoporteWhatsApp;

// Con qué se conecta el proceso con WhatsApp: por qué relé va, la clave de ese
// relé, y los permisos de la tienda en Meta.
//
// SecretoMeta es el de la aplicación de Meta, no el del número: con él se
// comprueba que los avisos vienen de Meta.
public sealed record ConfiguracionServicioWhatsApp(
    bool Activo,
    string UrlRele,
    string ClaveRele,
    string PhoneNumberId,
    string TokenMeta,
    string SecretoMeta)
{
    // Lo que falta para poder arrancar, o null si no falta nada.
    public string? Problema()
    {
        // Checks run in a fixed order and only the first problem found is returned, so fixing one
        // setting may reveal the next.
        if (string.IsNullOrWhiteSpace(UrlRele))
            return "Falta la dirección del relé.";

        // The trimmed text is what gets parsed, so surrounding spaces in the setting are tolerated
        // here.
        if (!Uri.TryCreate(UrlRele.Trim(), UriKind.Absolute, out var dirección))
            return "La dirección del relé no es válida.";

        // SEGURIDAD: El relé va por https. http solo se admite para hablar con
        // la propia máquina.
        if (dirección.Scheme != Uri.UriSchemeHttps
            && !(dirección.Scheme == Uri.UriSchemeHttp && dirección.IsLoopback))
            return "La dirección del relé tiene que empezar por https://.";

        if (string.IsNullOrWhiteSpace(ClaveRele))
            return "Falta la clave del relé.";

        // The id must be ASCII digits only after trimming; Unicode digits from other scripts fail
        // char.IsAsciiDigit.
        if (string.IsNullOrWhiteSpace(PhoneNumberId) || !PhoneNumberId.Trim().All(char.IsAsciiDigit))
            return "Falta el identificador del número de Meta, o no es un número.";

        if (string.IsNullOrWhiteSpace(TokenMeta))
            return "Falta el token de Meta.";

        if (string.IsNullOrWhiteSpace(SecretoMeta))
            return "Falta el secreto de la aplicación de Meta.";

        return null;
    }
}
