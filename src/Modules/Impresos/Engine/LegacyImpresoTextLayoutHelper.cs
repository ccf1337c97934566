/*
 * Returns 0 for a box narrower than half a character, e.g. font 10 at 4 px/mm needs 1.25 mm, so 1
 * mm gives 0; non-positive widths pass through.
 */
namespace SolvaDor.Modules.Impresos.Engine;

internal static class LegacyImpresoTextLayoutHelper
{
    internal const double FraccionMinimaAnchoCaracter = 0.5;

    public static double AnchoUtilizableParaTexto(double widthMm, double fontSize, double scalaPxPorMm)
    {
        if (widthMm <= 0) return widthMm;
        double scalaSegura = scalaPxPorMm > 0.01 ? scalaPxPorMm : 0.01;
        double anchoMinimoMm = (fontSize > 0 ? fontSize : 8) * FraccionMinimaAnchoCaracter / scalaSegura;
        return widthMm < anchoMinimoMm ? 0 : widthMm;
    }
}
