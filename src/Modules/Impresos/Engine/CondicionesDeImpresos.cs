using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Engine;

/// <summary>
/// Condición de rango (tipo 2): un campo entre un valor desde y uno hasta, traducida a cláusula SQL.
/// Los valores numéricos se escriben como número y los demás como texto entre comillas.
/// </summary>
public static class CondicionDeRangoFijo
{
    /// <param name="condicion">Condicion del grupo ya traducida.</param>
    public static bool Aplica(LegacyCondition? condicion)
        => condicion != null
            && condicion.Type == 2
            && !string.IsNullOrWhiteSpace(condicion.Field)
            && (!string.IsNullOrWhiteSpace(condicion.RangoDesde) ||
                !string.IsNullOrWhiteSpace(condicion.RangoHasta));

    public static string? ClausulaSql(LegacyCondition? condicion)
    {
        if (!Aplica(condicion)) return null;
        string campo = condicion!.Field.Trim();
        string desde = (condicion.RangoDesde ?? string.Empty).Trim();
        string hasta = (condicion.RangoHasta ?? string.Empty).Trim();

        if (EsNumerico(condicion, desde, hasta, out double nDesde, out double nHasta))
        {
            if (desde.Length == 0) return campo + " <= " + Numero(nHasta);
            if (hasta.Length == 0) return campo + " >= " + Numero(nDesde);
            // Equal bounds become a single equality, e.g. 5 to 5 gives "campo = 5".
            if (nDesde.Equals(nHasta)) return campo + " = " + Numero(nDesde);
            // Reversed bounds are swapped, so 10 to 5 gives "(campo >= 5 AND campo <= 10)". Text
            // bounds are not swapped, and a reversed text range matches nothing.
            if (nDesde > nHasta) { (nDesde, nHasta) = (nHasta, nDesde); }
            return "(" + campo + " >= " + Numero(nDesde) + " AND " + campo + " <= " + Numero(nHasta) + ")";
        }

        if (desde.Length == 0) return campo + " <= " + Texto(hasta);
        if (hasta.Length == 0) return campo + " >= " + Texto(desde);
        if (string.Equals(desde, hasta, StringComparison.Ordinal)) return campo + " = " + Texto(desde);
        return "(" + campo + " >= " + Texto(desde) + " AND " + campo + " <= " + Texto(hasta) + ")";
    }

    private static bool EsNumerico(LegacyCondition c, string desde, string hasta, out double nDesde, out double nHasta)
    {
        nDesde = nHasta = 0;
        // DataType 1 always forces text, so even "5" is quoted as '5'.
        if (c.DataType == 1) return false;
        bool hayDesde = desde.Length > 0;
        bool hayHasta = hasta.Length > 0;
        // An empty bound counts as parsed, but at least one bound must be present; a single text
        // bound makes the whole range text.
        bool okDesde = !hayDesde || double.TryParse(desde.Replace(',', '.'), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out nDesde);
        bool okHasta = !hayHasta || double.TryParse(hasta.Replace(',', '.'), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out nHasta);
        return okDesde && okHasta && (hayDesde || hayHasta);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in SQL, and up to ten decimals are
    /// kept without trailing zeros, e.g. 2.50 becomes 2.5.
    /// </summary>
    private static string Numero(double valor) => valor.ToString("0.##########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Single quotes are doubled so a value such as O'Brien stays inside the literal.
    /// </summary>
    private static string Texto(string valor) => "'" + valor.Replace("'", "''") + "'";
}

/// <summary>
/// Condición fija del impreso (tipo 4): una expresión SQL escrita en el impreso que se mete entre
/// paréntesis tal cual. Sin expresión no se aplica nada.
/// </summary>
public static class CondicionFijaDelImpreso
{
    public const int Tipo = 4;

    public static bool Aplica(LegacyCondition? condicion)
        => condicion != null && condicion.Type == Tipo && !string.IsNullOrWhiteSpace(condicion.Field);

    /// <summary>
    /// The expression is inserted unchanged and wrapped in parentheses, so its own OR cannot escape
    /// when it is joined with AND.
    /// </summary>
    public static string? ClausulaSql(LegacyCondition? condicion)
        => Aplica(condicion) ? "(" + condicion!.Field.Trim() + ")" : null;
}

/// <summary>
/// Clasifica consultas SQL según lean las facturas de venta, agreguen filas o lleguen por los
/// albaranes.
/// </summary>
public static class ConsultaQueSumaVentas
{
    /// <summary>La consulta lee la tabla VenFacturas en un FROM o un JOIN.</summary>
    public static bool LeeFacturasDeVenta(string? sql)
        => !string.IsNullOrWhiteSpace(sql)
           && Regex.IsMatch(sql!, @"\b(FROM|JOIN)\s*\(*\s*\[?VenFacturas\]?\b", RegexOptions.IgnoreCase);

    /// <summary>Agrega filas: totaliza importes sin enseñar cada factura suelta.</summary>
    public static bool Agrega(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return false;
        // Palabras completas, no subcadenas: un nombre de campo que contenga COUNT no cuenta.
        if (Regex.IsMatch(sql!, @"\bGROUP\s+BY\b", RegexOptions.IgnoreCase)) return true;
        // A call must be followed by an opening parenthesis, so a column named SUM alone does not
        // count.
        return Regex.IsMatch(sql!, @"\b(SUM|COUNT|AVG)\s*\(", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Brackets and opening parentheses are accepted before the table name, as in "FROM
    /// ([VenAlba]".
    /// </summary>
    public static bool LlegaPorElAlbaran(string? sql)
        => !string.IsNullOrWhiteSpace(sql)
           && Regex.IsMatch(sql!, @"\b(?:FROM|JOIN)\s*\(*\s*\[?VenAlba\]?\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// La consulta agrega facturas de venta sin pasar por la tabla de albaranes.
    /// </summary>
    public static bool HayQueDejarFueraLosSustituidos(string? sql)
        => LeeFacturasDeVenta(sql) && Agrega(sql) && !LlegaPorElAlbaran(sql);
}
