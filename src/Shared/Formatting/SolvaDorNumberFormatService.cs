/*
 * Turns decimals into text and rounds them, using per-kind decimal counts read from the context's
 * Formatos on every call, so quantity, price, total and subtotal each get their own precision.
 * Formatting always uses the fixed es-ES culture, and rounding happens only when Formatos.Redondeo
 * is set.
 */
using System.Globalization;
using SolvaDor.Shared.Context;

namespace SolvaDor.Shared.Formatting;

/// <summary>
/// Servicio central de formato numérico para SolvaDor. Los decimales y si se redondea salen de
/// la configuración de formatos del contexto.
/// </summary>
public sealed class SolvaDorNumberFormatService
{
    private readonly ISolvaDorContextService _contextService;

    /// <summary>
    /// Without arguments it takes the runtime's current context service.
    /// </summary>
    public SolvaDorNumberFormatService()
        : this(SolvaDorRuntimeContext.Current)
    {
    }

    // Cultura fija con la que se formatean los números.
    private readonly CultureInfo _culture = new("es-ES");

    public SolvaDorNumberFormatService(ISolvaDorContextService contextService)
    {
        _contextService = contextService;
    }

    /// <summary>Cantidades de las líneas del documento.</summary>
    public string FormatearCantidad(decimal value)
        => Formatear(value, _contextService.Formatos.DecimalesCantidad);

    public string FormatearPrecio(decimal value)
        => Formatear(value, _contextService.Formatos.DecimalesPrecio);

    public string FormatearTotal(decimal value)
        => Formatear(value, _contextService.Formatos.DecimalesTotal);

    public string FormatearSubTotal(decimal value)
        => Formatear(value, _contextService.Formatos.DecimalesSubTotal);

    public decimal RedondearPrecio(decimal value)
        => Redondear(value, _contextService.Formatos.DecimalesPrecio);

    public decimal RedondearCantidad(decimal value)
        => Redondear(value, _contextService.Formatos.DecimalesCantidad);

    public decimal RedondearTotal(decimal value)
        => Redondear(value, _contextService.Formatos.DecimalesTotal);

    /// <summary>
    /// Decimals are clamped to 0..8 and become optional digits with no grouping. With 2 the pattern
    /// is "0.##", so 1234.5 prints as "1234,5" and 3 prints as "3".
    /// </summary>
    private string Formatear(decimal value, int decimals)
    {
        decimals = System.Math.Clamp(decimals, 0, 8);
        var format = decimals == 0 ? "0" : "0." + new string('#', decimals);
        return value.ToString(format, _culture);
    }

    /// <summary>
    /// Returns the value untouched when rounding is off. Otherwise 2.345 with 2 decimals becomes
    /// 2.35, because midpoints go away from zero.
    /// </summary>
    private decimal Redondear(decimal value, int decimals)
    {
        if (!_contextService.Formatos.Redondeo)
            return value;

        decimals = System.Math.Clamp(decimals, 0, 8);
        return decimal.Round(value, decimals, System.MidpointRounding.AwayFromZero);
    }
}
