/*
 * Builds one SVG document as a string from a page whose size and command coordinates are in
 * millimetres. The viewBox repeats the width and height, so one user unit equals one millimetre.
 * Each command becomes one element in list order on top of a white background, so later commands
 * paint over earlier ones. Numbers are written in invariant culture with at most three decimals,
 * and all text is HTML-encoded.
 */
using System.Text;

namespace SolvaDor.Modules.Impresos.Renderers;

public sealed class SvgLegacyImpresoRenderer
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public string Render(LegacyRenderPage page)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Mm(page.WidthMm)}mm\" height=\"{Mm(page.HeightMm)}mm\" viewBox=\"0 0 {Mm(page.WidthMm)} {Mm(page.HeightMm)}\">" );
        sb.AppendLine("<rect x=\"0\" y=\"0\" width=\"100%\" height=\"100%\" fill=\"white\"/>");
        foreach (var cmd in page.Commands)
        {
            // A command type without a case here adds nothing to the output.
            switch (cmd.Type)
            {
                case LegacyRenderCommandType.Text:
                    // Points are 1/72 inch, about 0.352778 mm, so 12 pt becomes 4.233 user units.
                    var fontMm = FontPtToMm(cmd.FontSize);
                    sb.AppendLine($"<text x=\"{Mm(cmd.Xmm)}\" y=\"{Mm(cmd.Ymm)}\" font-family=\"{Esc(cmd.FontName)}\" font-size=\"{Mm(fontMm)}\" fill=\"black\">{Esc(cmd.Text)}</text>");
                    break;
                case LegacyRenderCommandType.Line:
                    sb.AppendLine($"<line x1=\"{Mm(cmd.Xmm)}\" y1=\"{Mm(cmd.Ymm)}\" x2=\"{Mm(cmd.X2mm)}\" y2=\"{Mm(cmd.Y2mm)}\" stroke=\"black\" stroke-width=\"0.2\"/>");
                    break;
                case LegacyRenderCommandType.Rectangle:
                    // Taking the minimum corner and absolute sizes accepts either diagonal:
                    // (30,40)-(10,20) gives x=10, y=20, width 20, height 20.
                    var x = Math.Min(cmd.Xmm, cmd.X2mm);
                    var y = Math.Min(cmd.Ymm, cmd.Y2mm);
                    var w = Math.Abs(cmd.X2mm - cmd.Xmm);
                    var h = Math.Abs(cmd.Y2mm - cmd.Ymm);
                    sb.AppendLine($"<rect x=\"{Mm(x)}\" y=\"{Mm(y)}\" width=\"{Mm(w)}\" height=\"{Mm(h)}\" fill=\"none\" stroke=\"black\" stroke-width=\"0.2\"/>");
                    break;
                case LegacyRenderCommandType.Image:
                    // Images are shown only as a dashed grey box anchored at the first corner,
                    // with the source label placed 2 mm right and 5 mm down from it.
                    sb.AppendLine($"<rect x=\"{Mm(cmd.Xmm)}\" y=\"{Mm(cmd.Ymm)}\" width=\"{Mm(Math.Abs(cmd.X2mm-cmd.Xmm))}\" height=\"{Mm(Math.Abs(cmd.Y2mm-cmd.Ymm))}\" fill=\"#f3f3f3\" stroke=\"#888\" stroke-dasharray=\"1,1\"/>");
                    sb.AppendLine($"<text x=\"{Mm(cmd.Xmm + 2)}\" y=\"{Mm(cmd.Ymm + 5)}\" font-size=\"3\" fill=\"#666\">{Esc(cmd.Source)}</text>");
                    break;
            }
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    private static double FontPtToMm(double pt) => pt * 0.352778;
    /// <summary>
    /// "0.###" rounds to three decimals and drops trailing zeros: 4.2333 gives "4.233" and 10.0
    /// gives "10". Invariant culture keeps a dot as the separator in every locale.
    /// </summary>
    private static string Mm(double value) => value.ToString("0.###", Inv);
    /// <summary>
    /// Null becomes an empty string, and markup characters such as &lt; and &amp; are encoded.
    /// </summary>
    private static string Esc(string? value) => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
}
