/*
 * Holds one drawing command of a render page as init-only values: a command type, two coordinate
 * pairs, width, alignment, style bits, colour index, fill flag, text, source, font, opacity and QR
 * content.
 */
namespace SolvaDor.Modules.Impresos.Renderers;

public sealed class LegacyRenderCommand
{
    public LegacyRenderCommandType Type { get; init; }
    public double Xmm { get; init; }
    public double Ymm { get; init; }
    public double X2mm { get; init; }
    public double Y2mm { get; init; }
    public double WidthMm { get; init; }
    public int Align { get; init; }
    public int StyleBits { get; init; }
    public int ColorIndex { get; init; }
    public bool Filled { get; init; }
    /// <summary>
    /// Text properties start empty, not null, so readers can test length without a null check
    /// unless an initializer sets null.
    /// </summary>
    public string Text { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string FontName { get; init; } = "Arial";
    public double FontSize { get; init; } = 8;
    public double Opacity { get; init; } = 100;
    public string QrContent { get; init; } = string.Empty;
}
