/*
 * Places a notice under the body of a page, 12 mm below the lowest line or box near the body's
 * lower limit, and keeps its 4 mm height on the page.
 */
using SolvaDor.Modules.Impresos.Renderers;

namespace SolvaDor.Modules.Impresos.Engine;

public static class PosicionSumaYSigue
{
    public const double SeparacionMm = 12;

    public const double MargenDeBusquedaMm = 30;

    public const double AltoAvisoMm = 4;

    public static bool Cabe(double limiteInferiorMm, double altoPaginaMm, double separacionMm = SeparacionMm)
        => limiteInferiorMm + separacionMm + AltoAvisoMm <= altoPaginaMm;

    public static double Calcular(
        IEnumerable<LegacyRenderCommand>? comandos,
        double limiteInferiorMm,
        double altoPaginaMm,
        double separacionMm = SeparacionMm)
    {
        // E.g. a limit of 200 with a rectangle ending at 215 gives 227, which a 230 mm page clamps
        // to 226.
        double fondoDelCuerpo = FondoDelCuerpo(comandos, limiteInferiorMm);
        double y = fondoDelCuerpo + separacionMm;

        double ultimoSitioUtil = altoPaginaMm - AltoAvisoMm;
        if (y > ultimoSitioUtil) y = ultimoSitioUtil;
        return y;
    }

    public static double FondoDelCuerpo(IEnumerable<LegacyRenderCommand>? comandos, double limiteInferiorMm)
    {
        double fondo = limiteInferiorMm;
        if (comandos is null) return fondo;

        double minimo = limiteInferiorMm - MargenDeBusquedaMm;
        double maximo = limiteInferiorMm + MargenDeBusquedaMm;

        foreach (LegacyRenderCommand comando in comandos)
        {
            if (comando is null) continue;
            if (comando.Type != LegacyRenderCommandType.Line
                && comando.Type != LegacyRenderCommandType.Rectangle) continue;

            // Only lines and rectangles that end within 30 mm either side of the limit count, and
            // the result is never less than the limit.
            double abajo = Math.Max(comando.Ymm, comando.Y2mm);
            if (abajo < minimo || abajo > maximo) continue;
            if (abajo > fondo) fondo = abajo;
        }
        return fondo;
    }
}
