/*
 * Describes one render page by number and size, with a mutable, ordered list that callers fill
 * with commands.
 */
namespace SolvaDor.Modules.Impresos.Renderers;

public sealed class LegacyRenderPage
{
    public int PageNumber { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public List<LegacyRenderCommand> Commands { get; } = [];
}
