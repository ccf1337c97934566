/*
 * Distinguishes four kinds of render command: text, lines, rectangles and images.
 */
namespace SolvaDor.Modules.Impresos.Renderers;

public enum LegacyRenderCommandType { Text, Line, Rectangle, Image }
