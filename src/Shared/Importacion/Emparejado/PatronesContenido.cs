/*
 * Classifies spreadsheet cell text by content (number, postal code, phone, email, web, tax ID,
 * IBAN, street) and splits cells that combine address, postal code and town. Each check trims its
 * input first. The tax ID and IBAN checks defer to ValidadorNif and ValidadorIban. Both splitters
 * match a generated regex and then re-check the postal code with EsCodigoPostal; the combined-cell
 * predicates only test whether a splitter returned a value.
 */
using System.Text.RegularExpressions;
using SolvaDor.Shared.Importacion.Normalizacion;

namespace SolvaDor.Shared.Importacion.Emparejado;

public static partial class PatronesContenido
{
    /// <summary>
    /// Float style does not allow thousands separators, so "1,5" fails the invariant parse but
    /// passes the es-ES one, where the comma is the decimal mark.
    /// </summary>
    public static bool EsNumero(string v)
        => double.TryParse(v.Trim(), System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out _)
        || double.TryParse(v.Trim(), System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.GetCultureInfo("es-ES"), out _);

    public static bool EsCodigoPostal(string v)
    {
        var t = v.Trim();
        // Five digits count only if the first two are 01–52: "08001" gives 8 and passes, "60000"
        // fails.
        if (t.Length == 5 && t.All(char.IsDigit))
        {
            int prov = int.Parse(t[..2]);
            return prov is >= 1 and <= 52;
        }
        // Four-digit values from 1000 to 9999 are also accepted, e.g. "8001".
        if (t.Length == 4 && t.All(char.IsDigit))
            return t[0] != '0' && int.Parse(t[..1]) >= 1 && int.Parse(t) >= 1000;
        return false;
    }

    public static bool EsTelefono(string v)
    {
        var t = v.Trim();
        // Fewer than 9 characters or any letter rules the cell out before the digits are examined.
        if (t.Length < 9 || t.Any(char.IsLetter)) return false;

        // Only the first number in a list is judged: in "600111222 / 933444555" only "600111222"
        // is checked.
        var trozo = t.Split(new[] { '/', ';', ',' })[0];
        string solo = new string(trozo.Where(char.IsDigit).ToArray());
        // "+34 600 111 222" yields the digits "34600111222"; cutting 2 leaves "600111222". Any
        // other '+' prefix only needs 8–15 digits.
        if (trozo.TrimStart().StartsWith("+34") || solo.StartsWith("0034"))
            solo = solo[(solo.StartsWith("0034") ? 4 : 2)..];
        else if (trozo.TrimStart().StartsWith('+'))
            return solo.Length is >= 8 and <= 15;

        // A national number needs 9 digits starting with 6, 7, 8 or 9, and only digits, spaces,
        // brackets, '+', '-' or '.' in the piece.
        return solo.Length == 9 && "6789".Contains(solo[0])
            && trozo.All(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-' or '.');
    }

    public static bool EsEmail(string v) => RegexEmail().IsMatch(v.Trim());

    public static bool EsWeb(string v)
    {
        var t = v.Trim().ToLowerInvariant();
        // '@' or a space means an email or free text, never a web address.
        if (t.Contains('@') || t.Contains(' ')) return false;
        return t.StartsWith("http://") || t.StartsWith("https://") || t.StartsWith("www.")
            || RegexDominio().IsMatch(t);
    }

    public static bool EsNif(string v)
    {
        var t = v.Trim();
        // More than one space disqualifies the value, so a single separator such as "B 12345678"
        // still reaches the validator.
        if (t.Length is < 8 or > 12 || (t.Contains(' ') && t.Count(c => c == ' ') > 1)) return false;
        var r = ValidadorNif.Validar(t);
        return r.Valido && r.Tipo is TipoDocumentoFiscal.Nif or TipoDocumentoFiscal.Cif
            or TipoDocumentoFiscal.Nie or TipoDocumentoFiscal.ReusCateau;
    }

    public static bool EsIban(string v)
    {
        // Only letters and digits are counted, so grouped IBANs such as "ES91 2100 …" are measured
        // without their spaces.
        int len = new string(v.Where(char.IsLetterOrDigit).ToArray()).Length;
        return len is >= 15 and <= 34 && ValidadorIban.Validar(v) is { Valido: true, Valor.Length: > 0 };
    }

    /// CP + población en un trozo: "08001 Barcelona".
    public static (string Codigo, string Poblacion)? SepararCodigoPostalYPoblacion(string v)
    {
        var m = RegexCpPoblacion().Match(v.Trim());
        if (!m.Success) return null;
        string cp = m.Groups["cp"].Value;
        // "08001 Barcelona" gives ("08001", "Barcelona"); the town may not start with a digit or
        // comma.
        if (!EsCodigoPostal(cp) || cp.Length != 5) return null;
        return (cp, m.Groups["pob"].Value.Trim());
    }

    /// Dirección + CP + población en un trozo: "C/ Mayor 1 08001 Barcelona".
    public static (string Direccion, string CodigoPostal, string Poblacion)? SepararDireccionCompleta(string v)
    {
        // The lazy address group takes the shortest prefix that still leaves postal code and town:
        // "C/ Mayor 1 08001 Barcelona" splits into "C/ Mayor 1", "08001", "Barcelona".
        var m = RegexDireccionCompleta().Match(v.Trim());
        if (!m.Success) return null;
        string cp = m.Groups["cp"].Value;
        if (!EsCodigoPostal(cp)) return null;
        // "(ES Barcelona)" es tan habitual en listados fiscales como "08001 Barcelona".
        string poblacion = m.Groups["pob"].Value.Trim().TrimEnd(')').Trim();
        // Separators left before the postal code, as in "C/ Mayor 1, 08001", are cut from the
        // address.
        string dir = m.Groups["dir"].Value.Trim().TrimEnd(',', '-').Trim();
        return (dir, cp, poblacion);
    }

    /// <summary>Una celda con el CP y la población juntos.</summary>
    public static bool EsCodigoPostalYPoblacion(string v) => SepararCodigoPostalYPoblacion(v) is not null;

    /// <summary>Una celda con la dirección, el CP y la población juntos.</summary>
    public static bool EsDireccionCompleta(string v) => SepararDireccionCompleta(v) is not null;

    /// <summary>
    /// The street abbreviation must be followed by whitespace, so "Calle Mayor" matches but
    /// "Callejón" does not.
    /// </summary>
    public static bool PareceCalle(string v) => RegexCalle().IsMatch(v.Trim());

    [GeneratedRegex(@"^[^@\s;,]+@[^@\s;,]+\.[a-z]{2,}$", RegexOptions.IgnoreCase)]
    private static partial Regex RegexEmail();

    /// <summary>
    /// Only the listed top-level domains count, with an optional path; EsWeb lowercases first, as
    /// the pattern has no IgnoreCase.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9-]+(\.[a-z0-9-]+)*\.(com|es|cat|net|org|eu|info|biz|gal|eus|fr|de|it|pt|io)(/.*)?$")]
    private static partial Regex RegexDominio();

    [GeneratedRegex(@"^(?<cp>\d{5})\s*[-,]?\s*(?<pob>[^\d,][^,]*)$")]
    private static partial Regex RegexCpPoblacion();

    [GeneratedRegex(@"^(?<dir>.+?)[\s,\-]+(?<cp>\d{5})\s*[-,]?\s*\(?(?<pob>[^\d,()][^,]*?)\)?$")]
    private static partial Regex RegexDireccionCompleta();

    [GeneratedRegex(@"^(c/|c\.|calle|carrer|cl\.?|avda\.?|av\.?|avenida|avinguda|rbla\.?|rambla|ctra\.?|carretera|pl\.?|pza\.?|plaza|plaça|pg\.?|passeig|paseo|ps\.?|pol\.?|poligono|polígon|camino|camí|cami|ronda|via|vía|travessera|urb\.?)\s", RegexOptions.IgnoreCase)]
    private static partial Regex RegexCalle();
}
