using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Importacion.Normalizacion;

/// <summary>
/// La limpieza de lo que llega de una hoja de cálculo antes de guardarlo: textos, números, fechas,
/// sí/no, códigos postales, teléfonos, correos, webs y cuentas contables. Todo puro.
/// </summary>
public static class Normalizar
{
    /// <summary>Sin espacios a los lados, sin espacios duros ni saltos de línea, y sin espacios dobles.</summary>
    public static string Texto(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        var sb = new StringBuilder(texto.Length);
        bool espacio = false;
        foreach (var c in texto)
        {
            if (char.IsWhiteSpace(c) || c == '\u00A0')
            {
                espacio = sb.Length > 0;
                continue;
            }
            if (char.IsControl(c)) continue;
            if (espacio) sb.Append(' ');
            espacio = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Quita tildes, diéresis y similares (la «ñ» pasa a «n»).</summary>
    public static string SinAcentos(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Para comparar títulos y nombres: minúsculas, sin acentos, la puntuación como espacio y sin espacios dobles.</summary>
    public static string ParaComparar(string? texto)
    {
        var sb = new StringBuilder();
        foreach (var c in SinAcentos(texto).ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return Texto(sb.ToString());
    }

    private static readonly HashSet<string> Menores = new(StringComparer.OrdinalIgnoreCase)
    {
        "de", "del", "la", "las", "el", "los", "y", "e", "en", "a", "i", "o", "d", "l", "da", "do",
    };

    /// <summary>«JOSE GARCIA DE LA FUENTE» → «Jose Garcia de la Fuente». Las siglas con puntos (S.L.) se dejan.</summary>
    public static string TipoTitulo(string? texto)
    {
        var palabras = Texto(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < palabras.Length; i++)
        {
            var p = palabras[i];
            if (p.Contains('.')) { palabras[i] = p.ToUpperInvariant(); continue; }
            var minus = p.ToLower(CultureInfo.GetCultureInfo("es-ES"));
            if (i > 0 && Menores.Contains(minus)) { palabras[i] = minus; continue; }
            palabras[i] = char.ToUpper(minus[0], CultureInfo.GetCultureInfo("es-ES")) + minus[1..];
        }
        return string.Join(' ', palabras);
    }

    /// <summary>
    /// El número de una celda como texto invariante («1.234,56» → «1234.56», «001» → «1»,
    /// «(5)» → «-5»); null si no es un número. Admite € y % alrededor.
    /// </summary>
    public static string? Numero(string? texto)
    {
        var t = Texto(texto).Replace(" ", "").Replace("€", "").Replace("%", "").Replace("'", "");
        if (t.Length == 0) return null;
        bool negativo = false;
        if (t.StartsWith('(') && t.EndsWith(')')) { negativo = true; t = t[1..^1]; }
        if (t.EndsWith('-')) { negativo = true; t = t[..^1]; }
        if (t.StartsWith('-')) { negativo = !negativo; t = t[1..]; }
        else if (t.StartsWith('+')) t = t[1..];
        if (t.Length == 0 || !t.All(c => char.IsDigit(c) || c is '.' or ',')) return null;
        if (!t.Any(char.IsDigit)) return null;

        int comas = t.Count(c => c == ','), puntos = t.Count(c => c == '.');
        string entero;
        if (comas > 0 && puntos > 0)
        {
            // El último de los dos es el decimal.
            char dec = t.LastIndexOf(',') > t.LastIndexOf('.') ? ',' : '.';
            char miles = dec == ',' ? '.' : ',';
            if (t.Count(c => c == dec) > 1) return null;
            entero = t.Replace(miles.ToString(), "").Replace(dec, '.');
        }
        else if (comas > 1 || puntos > 1)
        {
            // Varios iguales: separadores de miles («1.234.567»).
            char sep = comas > 1 ? ',' : '.';
            var partes = t.Split(sep);
            if (partes.Skip(1).Any(p => p.Length != 3)) return null;
            entero = t.Replace(sep.ToString(), "");
        }
        else if (puntos == 1)
        {
            // «1.234» es mil doscientos treinta y cuatro a la española; «1.5» es uno y medio.
            var partes = t.Split('.');
            entero = partes[1].Length == 3 && partes[0].Length is >= 1 and <= 3 && partes[0] != "0" ? partes[0] + partes[1] : t;
        }
        else entero = t.Replace(',', '.');

        if (!decimal.TryParse(entero, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)) return null;
        if (negativo) d = -d;
        return (d / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
    }

    private static readonly string[] FormatosFecha =
    [
        "d/M/yyyy", "d/M/yy", "d-M-yyyy", "d-M-yy", "d.M.yyyy", "d.M.yy", "yyyy-M-d", "yyyy/M/d", "yyyyMMdd",
        "d/M/yyyy H:mm", "d/M/yyyy H:mm:ss", "yyyy-M-d H:mm:ss", "yyyy-MM-ddTHH:mm:ss",
    ];

    /// <summary>Una fecha escrita a la española, en ISO o como número de serie de Excel; null si no lo es.</summary>
    public static DateTime? Fecha(string? texto)
    {
        var t = Texto(texto);
        if (t.Length == 0) return null;
        if (DateTime.TryParseExact(t, FormatosFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f))
            return f.TimeOfDay == TimeSpan.Zero ? f : f;
        // Número de serie de Excel (días desde 1899-12-30), en un rango de fechas razonable.
        if (double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var serie) && serie is >= 10000 and <= 80000)
            return DateTime.FromOADate(Math.Floor(serie));
        if (DateTime.TryParse(t, CultureInfo.GetCultureInfo("es-ES"), DateTimeStyles.None, out f)) return f;
        return null;
    }

    /// <summary>Sí (sí, s, x, 1, verdadero, true, yes) o no (no, n, 0, falso, false); null si no es ninguno.</summary>
    public static bool? SiNo(string? texto)
    {
        var t = ParaComparar(texto);
        return t switch
        {
            "si" or "s" or "x" or "1" or "-1" or "verdadero" or "true" or "yes" or "y" or "v" => true,
            "no" or "n" or "0" or "falso" or "false" or "f" => false,
            _ => null,
        };
    }

    /// <summary>El código postal sin espacios ni puntos; en España, con el cero que Excel se come («8001» → «08001»).</summary>
    public static (string Valor, bool HaCambiado) CodigoPostal(string? texto, bool esEspana)
    {
        var original = Texto(texto);
        var v = original.Replace(" ", "").Replace(".", "").ToUpperInvariant();
        if (esEspana && v.Length == 4 && v.All(char.IsDigit)) v = "0" + v;
        return (v, v != original);
    }

    /// <summary>
    /// El teléfono con solo cifras (y el «+» del prefijo internacional). Con varios, se queda el
    /// primero y lo avisa; con menos de 9 cifras, avisa.
    /// </summary>
    public static (string Valor, string? Aviso) Telefono(string? texto)
    {
        var t = Texto(texto);
        string? aviso = null;
        var trozos = t.Split(['/', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (trozos.Length > 1)
        {
            aviso = "hay varios teléfonos: se queda el primero (" + trozos[0] + ")";
            t = trozos[0];
        }
        var sb = new StringBuilder();
        foreach (var c in t)
        {
            if (char.IsDigit(c)) sb.Append(c);
            else if (c == '+' && sb.Length == 0) sb.Append(c);
        }
        var v = sb.ToString();
        if (v.Length > 0 && v.Count(char.IsDigit) < 9) aviso ??= "«" + t + "» es un teléfono muy corto";
        return (v, aviso);
    }

    /// <summary>El correo en minúsculas y sin «mailto:»; con varios, el primero (y lo avisa); avisa si no lo parece.</summary>
    public static (string Valor, string? Aviso) Email(string? texto)
    {
        var t = Texto(texto);
        if (t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) t = t[7..];
        string? aviso = null;
        var trozos = t.Split([';', ',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (trozos.Length > 1)
        {
            aviso = "hay varios correos: se queda el primero (" + trozos[0] + ")";
            t = trozos[0];
        }
        var v = t.Trim().ToLowerInvariant();
        int arroba = v.IndexOf('@');
        if (v.Length > 0 && (arroba <= 0 || v.IndexOf('.', arroba) < 0 || v.Count(c => c == '@') > 1))
            aviso = "«" + t + "» no parece un correo electrónico";
        return (v, aviso);
    }

    /// <summary>La web sin espacios; sin «http://» delante si lo trae, como se guarda en la ficha.</summary>
    public static (string Valor, string? Aviso) Web(string? texto)
    {
        var v = Texto(texto).Replace(" ", "");
        return (v, null);
    }

    /// <summary>
    /// Una cuenta contable a su longitud: el punto se rellena con ceros («430.1» → «430000001» a 9
    /// cifras). null si no son cifras (con un punto como mucho) o si no cabe.
    /// </summary>
    public static string? CuentaContable(string? texto, int longitud)
    {
        var t = Texto(texto).Replace(" ", "");
        if (t.Length == 0) return null;
        var partes = t.Split('.');
        if (partes.Length > 2 || partes.Any(p => p.Length == 0 || !p.All(char.IsDigit))) return null;
        if (partes.Length == 1) return longitud > 0 && t.Length > longitud ? null : t;
        if (longitud <= 0) return partes[0] + partes[1];
        int ceros = longitud - partes[0].Length - partes[1].Length;
        if (ceros < 0) return null;
        return partes[0] + new string('0', ceros) + partes[1];
    }

    /// <summary>Dos códigos iguales sin mirar mayúsculas ni espacios, y los numéricos sin sus ceros de la izquierda.</summary>
    public static bool MismoCodigo(string? a, string? b)
    {
        var x = (a ?? string.Empty).Trim();
        var y = (b ?? string.Empty).Trim();
        if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return true;
        return x.Length > 0 && y.Length > 0 && x.All(char.IsDigit) && y.All(char.IsDigit)
               && x.TrimStart('0') == y.TrimStart('0');
    }

    private static readonly string[] FormasJuridicas =
    [
        "sociedad limitada", "sociedad anonima", "s l u", "s l", "s a", "s c", "s coop", "c b", "slu", "sl", "sa", "sc", "cb", "sll", "slne",
    ];

    /// <summary>El nombre para buscar duplicados: sin acentos ni puntuación, sin la forma jurídica y sin espacios.</summary>
    public static string NombreParaDuplicados(string? nombre)
    {
        var t = ParaComparar(nombre);
        foreach (var forma in FormasJuridicas)
        {
            if (t.EndsWith(" " + forma, StringComparison.Ordinal)) { t = t[..^(forma.Length + 1)]; break; }
        }
        return t.Replace(" ", "");
    }
}
