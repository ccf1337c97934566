using System.Text.RegularExpressions;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// La forma del número de IVA (NIF-IVA) de cada Estado miembro, sin el prefijo del país,
/// como la publica el censo VIES. Solo se comprueba la forma, no que exista.
/// </summary>
public static class EstructuraNifIva
{
    private static readonly Dictionary<string, (Regex Forma, string Descripcion)> Reglas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AT"] = (new Regex(@"^U\d{8}$"), "U seguida de 8 cifras"),
        ["BE"] = (new Regex(@"^[01]\d{9}$"), "10 cifras, empezando por 0 o 1"),
        ["BG"] = (new Regex(@"^\d{9,10}$"), "9 o 10 cifras"),
        ["CY"] = (new Regex(@"^\d{8}[A-Z]$"), "8 cifras y una letra"),
        ["CZ"] = (new Regex(@"^\d{8,10}$"), "de 8 a 10 cifras"),
        ["DE"] = (new Regex(@"^\d{9}$"), "9 cifras"),
        ["DK"] = (new Regex(@"^\d{8}$"), "8 cifras"),
        ["EE"] = (new Regex(@"^\d{9}$"), "9 cifras"),
        ["EL"] = (new Regex(@"^\d{9}$"), "9 cifras"),
        ["ES"] = (new Regex(@"^[A-Z0-9]\d{7}[A-Z0-9]$"), "9 caracteres"),
        ["FI"] = (new Regex(@"^\d{8}$"), "8 cifras"),
        ["FR"] = (new Regex(@"^[A-Z0-9]{2}\d{9}$"), "2 caracteres y 9 cifras"),
        ["HR"] = (new Regex(@"^\d{11}$"), "11 cifras"),
        ["HU"] = (new Regex(@"^\d{8}$"), "8 cifras"),
        ["IE"] = (new Regex(@"^(\d{7}[A-W][A-I]?|\d[A-Z+*]\d{5}[A-W])$"), "7 cifras y una o dos letras"),
        ["IT"] = (new Regex(@"^\d{11}$"), "11 cifras"),
        ["LT"] = (new Regex(@"^(\d{9}|\d{12})$"), "9 o 12 cifras"),
        ["LU"] = (new Regex(@"^\d{8}$"), "8 cifras"),
        ["LV"] = (new Regex(@"^\d{11}$"), "11 cifras"),
        ["MT"] = (new Regex(@"^\d{8}$"), "8 cifras"),
        ["NL"] = (new Regex(@"^\d{9}B\d{2}$"), "9 cifras, B y 2 cifras"),
        ["PL"] = (new Regex(@"^\d{10}$"), "10 cifras"),
        ["PT"] = (new Regex(@"^\d{9}$"), "9 cifras"),
        ["RO"] = (new Regex(@"^\d{2,10}$"), "de 2 a 10 cifras"),
        ["SE"] = (new Regex(@"^\d{10}01$"), "12 cifras acabadas en 01"),
        ["SI"] = (new Regex(@"^\d{8}$"), "8 cifras"),
        ["SK"] = (new Regex(@"^\d{10}$"), "10 cifras"),
        ["XI"] = (new Regex(@"^(\d{9}|\d{12}|GD\d{3}|HA\d{3})$"), "9 o 12 cifras"),
    };

    /// <summary>El prefijo de IVA del país: Grecia es EL, no GR.</summary>
    public static string CodigoParaNifIva(string? codigoPais)
    {
        var c = (codigoPais ?? "").Trim().ToUpperInvariant();
        return c == "GR" ? "EL" : c;
    }

    public static bool HayReglaPara(object? codigo)
        => Reglas.ContainsKey(Convert.ToString(codigo) ?? "");

    /// <summary>El número sin prefijo, espacios ni guiones.</summary>
    private static string SinPrefijo(string codigo, string? nif)
    {
        var n = new string((nif ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (codigo.Length == 2 && n.StartsWith(codigo, StringComparison.Ordinal)) n = n[2..];
        else if (codigo == "EL" && n.StartsWith("GR", StringComparison.Ordinal)) n = n[2..];
        return n;
    }

    /// <summary>El NIF-IVA con el prefijo del país delante (una sola vez).</summary>
    public static string ConPrefijo(object? codigoPais, object? nif)
    {
        var codigo = CodigoParaNifIva(Convert.ToString(codigoPais));
        var numero = SinPrefijo(codigo, Convert.ToString(nif));
        return codigo + numero;
    }

    /// <summary>Qué falla en la forma del número; null si está bien o si no hay regla para el país.</summary>
    public static string? Comprobar(string? codigoPais, string? nif)
    {
        var codigo = CodigoParaNifIva(codigoPais);
        if (!Reglas.TryGetValue(codigo, out var regla)) return null;
        var numero = SinPrefijo(codigo, nif);
        if (numero.Length == 0) return "está vacío";
        return regla.Forma.IsMatch(numero) ? null : $"en {codigo} son {regla.Descripcion}";
    }

    /// <summary>
    /// El Reino Unido (GB) dejó de ser comunitario el 1/1/2021; Irlanda del Norte (XI) sigue
    /// para las entregas de bienes. Null si no hay problema.
    /// </summary>
    public static string? ComprobarBrexit(string? codigoPais, DateTime fechaExpedicion)
    {
        var c = (codigoPais ?? "").Trim().ToUpperInvariant();
        if ((c == "GB" || c == "UK") && fechaExpedicion.Date >= new DateTime(2021, 1, 1))
            return "desde el 1 de enero de 2021 no es un país comunitario (solo Irlanda del Norte, con el prefijo XI, para bienes)";
        return null;
    }
}
