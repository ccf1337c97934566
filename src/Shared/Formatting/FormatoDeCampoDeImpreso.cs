using System;
using System.Globalization;

namespace SolvaDor.Shared.Formatting;

/// <summary>
/// Decide el formato con el que se pinta el valor de una ranura de la plantilla de impresión.
///
/// Sólo se trata la ranura de la cantidad: se le aplica el patrón según los decimales
/// configurados. Cualquier otra ranura devuelve null para que quien llame siga con su
/// formato habitual.
/// </summary>
public static class FormatoDeCampoDeImpreso
{
    /// <summary>Nombre de la ranura de la cantidad de la línea.</summary>
    public const string RanuraCantidad = "Cantidad";

    /// <summary>Devuelve true si la ranura es justo la de la cantidad de la línea.</summary>
    public static bool EsLaRanuraDeCantidad(string ranura)
        => string.Equals((ranura ?? string.Empty).Trim(), RanuraCantidad, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Patrón de formato para la ranura de la cantidad con los decimales indicados
    /// (entre 0 y 8); null si la ranura es otra.
    /// </summary>
    public static string PatronPara(string ranura, int decimalesCantidad)
    {
        // Any other slot returns null so the caller keeps its own format.
        if (!EsLaRanuraDeCantidad(ranura))
            return null;

        // Decimals are limited to 0–8; with 3 the pattern is "#,##0.###", so 1234.5 prints as
        // "1.234,5" in es-ES and trailing zeros are dropped.
        var decimales = Math.Clamp(decimalesCantidad, 0, 8);
        return decimales == 0 ? "#,##0" : "#,##0." + new string('#', decimales);
    }

    /// <summary>
    /// Devuelve el valor ya formateado en texto si la ranura es la de la cantidad y el valor
    /// es numérico; null si no, para que quien llame siga con lo suyo.
    /// </summary>
    public static string FormatearSiEsCantidad(object valor, string ranura, int decimalesCantidad, CultureInfo cultura = null)
    {
        var patron = PatronPara(ranura, decimalesCantidad);
        if (patron == null)
            return null;

        var culturaFinal = cultura ?? CultureInfo.CurrentCulture;

        // Only these numeric types are formatted; strings or other types return null even on the
        // quantity slot.
        return valor switch
        {
            decimal d => d.ToString(patron, culturaFinal),
            double d => d.ToString(patron, culturaFinal),
            float f => f.ToString(patron, culturaFinal),
            int i => i.ToString(patron, culturaFinal),
            long l => l.ToString(patron, culturaFinal),
            _ => null
        };
    }

    /// <summary>
    /// Ranuras de importes que este código todavía no formatea.
    /// </summary>
    public static readonly string[] RanurasQueNoSeTocanTodavia = { "Total", "SubTotal", "Precio" };
}
