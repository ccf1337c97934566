/*
 * Holds number formats stored as step sizes, plus rounding and surcharge flags, read from the
 * Configuracion row, with decimal counts derived on every read.
 */
namespace SolvaDor.Shared.Context;

public sealed class FormatosEmpresaContext
{
    public decimal FormatoTotal { get; init; } = 0.01m;
    public decimal FormatoSubTotal { get; init; } = 0.01m;
    public decimal FormatoPrecio { get; init; } = 0.01m;
    public decimal FormatoCantidad { get; init; } = 0.1m;
    public bool Redondeo { get; init; } = true;
    public bool RecargoEquivalencia { get; init; }
    public int RetencionGarantia { get; init; }

    public int DecimalesTotal => CalcularDecimales(FormatoTotal, 2);
    public int DecimalesSubTotal => CalcularDecimales(FormatoSubTotal, 2);
    public int DecimalesPrecio => CalcularDecimales(FormatoPrecio, 2);
    public int DecimalesCantidad => CalcularDecimales(FormatoCantidad, 1);

    /// <summary>
    /// Multiplies the step by ten until it reaches 1, counting the multiplications, with a cap of
    /// 8. For example, 0.01 gives 2, 0.1 gives 1, 0.005 gives 3 and any step of 1 or more gives 0.
    /// Zero or negative steps return the fallback.
    /// </summary>
    private static int CalcularDecimales(decimal formato, int fallback)
    {
        if (formato <= 0)
        {
            return fallback;
        }

        var decimales = 0;
        while (formato < 1 && decimales < 8)
        {
            formato *= 10;
            decimales++;
        }

        return decimales;
    }
}
