/*
 * Places a notice block in the gap above the body box, a graphic whose Id is CuadroCos.
 * ArranqueDelCuerpo finds the top of that box. EncimaDelCuerpo scans upward from there for a 4.5
 * mm band that no header element on the left of the page occupies. MargenLateralDeLaMencionMm
 * gives the block's left offset.
 */
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Engine;

public static class PosicionMencionLegal
{
    public const string NombreDelCuadroDelCuerpo = "CuadroCos";

    public const double SangriaDeLaMencionMm = 8;

    public const double MargenIzquierdoMaximoMm = 60;

    public const double AltoDelBloqueMm = 4.5;

    public const double AltoDeUnTextoMm = 3.5;

    public const double MargenDeAireMm = 0.5;

    public const double SeparacionDelCuerpoMm = 4;

    public const double BusquedaHaciaArribaMm = 20;

    public const double FraccionDeAnchoQueOcupa = 0.62;

    public static double MargenLateralDeLaMencionMm(LegacyImpresoDefinition? definicion)
    {
        double margen = definicion?.MarginXMm ?? 0;
        // A NaN, negative or over-60 margin is treated as 0; e.g. 10 gives 18 and 75 gives 8.
        if (double.IsNaN(margen) || margen < 0 || margen > MargenIzquierdoMaximoMm) margen = 0;
        return margen + SangriaDeLaMencionMm;
    }

    public static double? EncimaDelCuerpo(LegacyImpresoDefinition? definicion)
    {
        double? arranque = ArranqueDelCuerpo(definicion);
        if (arranque is not { } yArranque || definicion is null) return null;

        double anchoMaximo = definicion.PageWidthMm * FraccionDeAnchoQueOcupa;
        var ocupadas = new List<(double Arriba, double Abajo)>();
        foreach (LegacyGroup grupo in definicion.Groups)
        {
            if (grupo.Header is null) continue;
            foreach (LegacyElement elemento in grupo.Header.Elements)
            {
                // Graphics do not block the band, and only elements that start within the left 62%
                // of the page width count. QR codes occupy their side and other elements a fixed
                // 3.5 mm.
                if (elemento is LegacyGraphicElement) continue;
                if (elemento.Xmm > anchoMaximo) continue;

                double altoOcupado = elemento is LegacyQrElement qr ? qr.LadoMm : AltoDeUnTextoMm;
                ocupadas.Add((elemento.Ymm, elemento.Ymm + altoOcupado));
            }
        }

        // Tries 1 mm steps upward, starting 4 mm plus the block height above the body and going at
        // most 20 mm up; e.g. a body at 100 tries 91.5, 90.5 and so on down to 80.5.
        for (double y = yArranque - SeparacionDelCuerpoMm - AltoDelBloqueMm;
             y >= yArranque - BusquedaHaciaArribaMm;
             y -= 1)
        {
            // The scan stops before the block would come within 4 mm of the page top. Bands that
            // would end within 4 mm of the page bottom are skipped.
            if (y < SeparacionDelCuerpoMm) break;
            if (y + AltoDelBloqueMm > definicion.PageHeightMm - SeparacionDelCuerpoMm) continue;
            if (EstaLibre(y, ocupadas)) return y;
        }

        return null;
    }

    private static bool EstaLibre(double y, List<(double Arriba, double Abajo)> ocupadas)
    {
        double abajo = y + AltoDelBloqueMm;
        foreach ((double arriba, double inferior) in ocupadas)
        {
            // The band is free when it ends at least 0.5 mm above, or starts at least 0.5 mm
            // below, each occupied range.
            if (abajo <= arriba - MargenDeAireMm || y >= inferior + MargenDeAireMm) continue;
            return false;
        }
        return true;
    }

    public static double? ArranqueDelCuerpo(LegacyImpresoDefinition? definicion)
    {
        if (definicion is null) return null;

        double? masAlto = null;
        foreach (LegacyGroup grupo in definicion.Groups)
        {
            foreach (LegacyBlock? bloque in new[] { grupo.Header, grupo.Footer })
            {
                if (bloque is null) continue;
                foreach (LegacyElement elemento in bloque.Elements)
                {
                    if (elemento is not LegacyGraphicElement caja
                        || !string.Equals(caja.Id, NombreDelCuadroDelCuerpo, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A negative Y2mm is measured from the page bottom, so then only Ymm gives the
                    // top; otherwise the smaller Y is the top, and the highest box across all
                    // groups wins.
                    double arriba = caja.Y2mm >= 0 ? Math.Min(caja.Ymm, caja.Y2mm) : caja.Ymm;
                    masAlto = masAlto is null ? arriba : Math.Min(masAlto.Value, arriba);
                }
            }
        }
        return masAlto;
    }
}
