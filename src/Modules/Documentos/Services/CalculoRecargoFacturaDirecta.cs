using System.Globalization;

namespace SolvaDor.Modules.Documentos.Services;

/// <summary>
/// Cálculo del recargo de equivalencia de una factura directa: el porcentaje que corresponde según el
/// tercero y el tipo de IVA, la cuota redondeada a céntimo y el total de la factura.
/// </summary>
public static class CalculoRecargoFacturaDirecta
{
    /// <summary>
    /// El porcentaje de recargo: cero si el tercero no está en recargo de equivalencia; si lo está, el
    /// recargo del tipo de IVA cuando es mayor que cero y no pasa de 100, y cero en otro caso.
    /// </summary>
    public static decimal Porcentaje(bool terceroEnRecargo, string? recargoDelTipoDeIva)
    {
        if (!terceroEnRecargo)
        {
            return 0m;
        }

        // An unreadable percentage gives 0, which is the same as having no surcharge.
        decimal porcentaje = AImporte(recargoDelTipoDeIva);
        // Values of 0 or below and values above 100 give no surcharge instead of an error. 100 is
        // still accepted.
        return porcentaje > 0m && porcentaje <= 100m ? porcentaje : 0m;
    }

    /// <summary>La cuota del recargo de una base: 0 si no hay porcentaje (sin recargo), redondeada a céntimo.</summary>
    public static decimal Cuota(decimal baseImponible, decimal porcentaje)
    {
        if (porcentaje == 0m)
        {
            return 0m;
        }

        // Rounding is away from zero, so the midpoint goes up: base 33.33 at 5.2 % is 1.73316,
        // which gives 1.73.
        return Math.Round(baseImponible * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// El total a cobrar: bases + IVA + recargo − retención, redondeado a céntimo.
    /// </summary>
    public static decimal Total(decimal baseTotal, decimal ivaTotal, decimal recargoTotal, decimal retencionIrpf)
    {
        // Only the final sum is rounded. The parts are expected to be already rounded to the cent,
        // so that the total matches their sum exactly.
        return Math.Round(baseTotal + ivaTotal + recargoTotal - retencionIrpf, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Lee un % escrito con o sin «%» y con coma o punto decimal; 0 si no es un número.</summary>
    private static decimal AImporte(string? recargoDelTipoDeIva)
    {
        // Same reading as in the IRPF calculation: the % sign is removed, a comma or a point is
        // the decimal separator, and text that is not a number gives 0.
        return decimal.TryParse((recargoDelTipoDeIva ?? "").Trim().Replace("%", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal porcentaje) ? porcentaje : 0m;
    }
}
