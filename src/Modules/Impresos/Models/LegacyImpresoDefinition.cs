/*
 * Holds the settings read from one legacy print-layout file: header texts, paper and margin
 * values, label layout, groups and calculations. The page size is derived rather than stored. When
 * PaperModeRaw is "H" or "V", PaperHeightOrSize is rounded to a size code and looked up in
 * LegacyPaperSizes, with the pair swapped for "H". Otherwise the explicit width and height are
 * used.
 */
namespace SolvaDor.Modules.Impresos.Models;

public sealed class LegacyImpresoDefinition
{
    public string Version { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string PaperModeRaw { get; set; } = string.Empty;
    public double PaperWidthMm { get; set; }
    public double PaperHeightOrSize { get; set; }
    public double ReservedFooterMm { get; set; }
    public double MarginXMm { get; set; }
    public double MarginYMm { get; set; }
    public int EtiquetasLineas { get; set; }
    public int EtiquetasPorPagina { get; set; }
    public List<LegacyGroup> Groups { get; } = new();
    public List<LegacyCalculation> Calculations { get; } = new();

    public bool IsLandscape => string.Equals(PaperModeRaw, "H", StringComparison.OrdinalIgnoreCase);
    public bool IsPortrait => string.Equals(PaperModeRaw, "V", StringComparison.OrdinalIgnoreCase);

    public double PageWidthMm => ResolvePageSize().Width;
    public double PageHeightMm => ResolvePageSize().Height;

    private (double Width, double Height) ResolvePageSize()
    {
        // The mode check comes first, so for "H" or "V" the width and height values are ignored
        // and only the rounded size code counts.
        if (IsLandscape || IsPortrait)
        {
            var (a, b) = LegacyPaperSizes.Resolve((int)Math.Round(PaperHeightOrSize));
            return IsLandscape ? (b, a) : (a, b);
        }
        // Non-positive values fall back independently: width 100 and height 0 resolve to (100,
        // 297), and both zero give (210, 297).
        var w = PaperWidthMm > 0 ? PaperWidthMm : 210;
        var h = PaperHeightOrSize > 0 ? PaperHeightOrSize : 297;
        return (w, h);
    }
}
