using System.Text;

namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Decide quién escribe por WhatsApp a partir de los contactos, sin E/S ni APIs externas aquí.
/// </summary>
public static class ReglasAccesoWhatsApp
{
    // ------------------------------------------------------------------------
    // Normalización del número entrante.
    // ------------------------------------------------------------------------
    private const string PrefijoEspana = "34";
    private const int LongitudMinimaInternacional = 8;
    private const int LongitudMaximaInternacional = 15;

    /// <summary>Reduce un número entrante al formato único usado para comparar con las fichas.</summary>
    /// <returns>Solo dígitos, con prefijo país; o <c>null</c> si no parece un teléfono utilizable.</returns>
    public static string? NormalizarEntrante(string? numero)
    {
        if (string.IsNullOrWhiteSpace(numero)) return null;
        var sd = numero.Trim();
        if (sd.StartsWith('+')) sd = sd[1..];
        // Unlike stored numbers, incoming ones accept no separators at all, so "+34 612..." is
        // rejected here.
        if (!sd.All(EsCifra)) return null;                 // separadores o letras: no es un teléfono entero
        // A leading zero means a national trunk prefix, so the number is rejected instead of being
        // guessed; incoming numbers are expected to already carry the country code.
        if (sd.StartsWith('0')) return null;               // prefijo de larga distancia nacional, no internacional
        if (!LongitudInternacionalValida(sd)) return null;
        return sd;
    }

    /// <summary>Números de teléfono que contiene un campo de la ficha.</summary>
    /// <remarks>
    /// Un campo puede traer varios números separados por "/", ";" o ",". Cada trozo se acepta con prefijo ("+34..."),
    /// con salida internacional ("0034..."), como nacional español de nueve cifras o con el "34" por delante y sin signo.
    /// </remarks>
    public static IReadOnlyList<string> NormalizarDeFicha(string? campo)
    {
        if (string.IsNullOrWhiteSpace(campo)) return [];
        var list = new List<string>();
        foreach (var trozo in campo.Split('/', ';', ','))
        {
            var numero = NormalizarTrozoDeFicha(trozo);
            // Duplicates across pieces are dropped while keeping first-seen order, so
            // "612345678/+34612345678" yields one entry.
            if (numero is not null && !list.Contains(numero)) list.Add(numero);
        }
        return list;
    }

    private static string? NormalizarTrozoDeFicha(string trozo)
    {
        var sd = trozo.Trim();
        if (sd.Length == 0) return null;
        var conPrefijo = sd.StartsWith('+');
        if (conPrefijo) sd = sd[1..];

        // Espacios, paréntesis, guiones y puntos son separadores habituales escritos a mano y se ignoran.
        // Cualquier otro carácter invalida el trozo entero; no se intenta rescatar la parte sana.
        var sb = new StringBuilder(sd.Length);
        foreach (var c in sd)
        {
            if (EsCifra(c)) { sb.Append(c); continue; }
            if (c is ' ' or '(' or ')' or '-' or '.') continue;
            return null;
        }
        var sd2 = sb.ToString();

        if (conPrefijo)
        {
            // After "+" the digits must already include the country code, so a leading zero or a
            // length outside 8..15 is rejected.
            if (sd2.StartsWith('0') || !LongitudInternacionalValida(sd2)) return null;
            return sd2;
        }
        // Only reached without a leading "+"; "0034 612 345 678" becomes "34612345678", the same
        // form the incoming side produces from "+34612345678".
        if (sd2.StartsWith("00", StringComparison.Ordinal))
        {
            var sinSalida = sd2[2..];                      // salida internacional "00" delante del prefijo país
            if (sinSalida.StartsWith('0') || !LongitudInternacionalValida(sinSalida)) return null;
            return sinSalida;
        }

        // Nacionales españoles:
        //  - 9 cifras que empiezan por 6..9: se les antepone el prefijo de España.
        //  - 11 cifras que arrancan por "34" seguidas de 6..9: ya llevan el prefijo sin signo.
        if (sd2.Length == 9 && EmpiezaComoEspanol(sd2[0])) return PrefijoEspana + sd2;
        // An 11-digit value starting with "34" is taken as already prefixed only when the digit
        // after it is 6..9; "34612345678" stays as is, while a national number that merely begins
        // with 34 is 9 digits and is caught by the rule above.
        if (sd2.Length == 11 && sd2.StartsWith(PrefijoEspana, StringComparison.Ordinal) && EmpiezaComoEspanol(sd2[2])) return sd2;
        return null;
    }

    private static bool EmpiezaComoEspanol(char c) => c is '6' or '7' or '8' or '9';

    /// <summary>A qué correo se manda el PDF: el del contacto y, si éste no tiene uno válido, el de envío del cliente o el suyo de siempre.</summary>
    public static string? CorreoDestino(ContactoWhatsApp contacto, string? mailEnvioCliente, string? mailCliente)
    {
        // Order sets priority: the contact's own address, then the customer's sending address,
        // then the customer's general one; an empty or invalid field falls through to the next.
        foreach (var campo in new[] { contacto.Email, mailEnvioCliente, mailCliente })
        {
            var correo = PrimerCorreoValido(campo);
            if (correo is not null) return correo;
        }
        return null;
    }

    /// <summary>Lo que se puede decir de una dirección en la conversación sin mostrarla entera.</summary>
    public static string OcultarCorreo(string correo)
    {
        var arroba = correo.IndexOf('@');
        return arroba <= 0 ? "***" : correo[..Math.Min(2, arroba)] + "***" + correo[arroba..];
    }

    /// <summary>El primer correo de un campo de la ficha que de verdad parece una dirección.</summary>
    private static string? PrimerCorreoValido(string? campo)
    {
        if (string.IsNullOrWhiteSpace(campo)) return null;
        return campo
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .FirstOrDefault(EsCorreoValido);
    }

    /// <summary>Un correo y solo uno: una arroba y el punto detrás de ella.</summary>
    private static bool EsCorreoValido(string correo)
    {
        var arroba = correo.IndexOf('@');
        // Rejects a leading "@", more than one "@" and any whitespace, so a field holding two
        // addresses with a space between is not taken as one.
        if (arroba <= 0 || arroba != correo.LastIndexOf('@') || correo.Any(char.IsWhiteSpace)) return false;
        var punto = correo.LastIndexOf('.');
        return punto > arroba + 1 && punto < correo.Length - 1;
    }

    /// <summary>El nombre con el que el PDF se baja en el cliente.</summary>
    /// <remarks>
    /// Solo conserva letras y cifras ASCII, guiones y subrayados del número visible; si no queda nada, "sin_numero".
    /// </remarks>
    public static string NombreFicheroPdf(string numeroVisible)
    {
        var sb = new StringBuilder();
        foreach (var c in numeroVisible)
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_') sb.Append(c);
        // Filtering to ASCII letters, digits, "-" and "_" keeps path separators and dots out of
        // the name; "A/2024.1" becomes "Documento_A20241.pdf".
        return "Documento_" + (sb.Length == 0 ? "sin_numero" : sb.ToString()) + ".pdf";
    }

    /// <summary>Si el contacto, activo y de un cliente activo, tiene acceso por WhatsApp desde el número dado.</summary>
    public static bool TieneAcceso(ContactoWhatsApp contacto, string numeroNormalizado) =>
        contacto.AccesoWhatsApp
        && !contacto.DadoDeBaja
        && !contacto.ClienteDeBaja
        && !string.IsNullOrWhiteSpace(contacto.CodCliente)
        && (NormalizarDeFicha(contacto.Movil).Contains(numeroNormalizado)
            || NormalizarDeFicha(contacto.Telefono).Contains(numeroNormalizado));

    /// <summary>Contacto, de su cliente, identificado por su número, o <see cref="ResultadoIdentificacion.SinAcceso"/>.</summary>
    /// <remarks>
    /// Varios contactos con acceso del MISMO cliente no son ambigüedad: se contesta como a ese cliente.
    /// </remarks>
    public static Identificacion Identificar(
        string? numeroEntrante, IEnumerable<ContactoWhatsApp> contactos)
    {
        var numero = NormalizarEntrante(numeroEntrante);
        if (numero is null) return new(ResultadoIdentificacion.SinAcceso, []);

        var acceso = contactos.Where(c => TieneAcceso(c, numero)).ToList();
        if (acceso.Count == 0) return new(ResultadoIdentificacion.SinAcceso, []);

        // Grouping is by trimmed customer code, ignoring case, and keeps only the first contact of
        // each customer, so "C01" and " c01 " count as one customer and Reconocido carries a
        // single contact.
        var porCliente = acceso
            .GroupBy(c => c.CodCliente.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Two or more distinct customers sharing the number give Ambiguo, with one representative
        // contact per customer in input order.
        return new(porCliente.Count == 1
            ? ResultadoIdentificacion.Reconocido
            : ResultadoIdentificacion.Ambiguo, porCliente);
    }

    /// <summary>Números del contacto normalizados y sin repetidos, Móvil el primero.</summary>
    public static IReadOnlyList<string> TelefonosDeContacto(ContactoWhatsApp contacto) =>
        NormalizarDeFicha(contacto.Movil).Concat(NormalizarDeFicha(contacto.Telefono)).Distinct().ToList();

    /// <summary>Hay algún número utilizable en alguno de los dos campos.</summary>
    public static bool TieneTelefonoUtilizable(string? telefono, string? movil) =>
        NormalizarDeFicha(movil).Count > 0 || NormalizarDeFicha(telefono).Count > 0;

    // -- utilidades de cifras ---------
    private static bool EsCifra(char c) => c >= '0' && c <= '9';

    private static bool LongitudInternacionalValida(string numero)
    {
        var longitud = numero.Length;
        return longitud >= LongitudMinimaInternacional && longitud <= LongitudMaximaInternacional;
    }

}
