/*
 * Builds a one-page design preview from an impreso definition. The elements of each group's header
 * and footer become render commands that carry placeholder text instead of data. Headers stack
 * downward from the top margin through a running cursor. Each footer is placed from the page
 * bottom alone, so the cursor does not affect footers. AddBlock translates the elements and
 * PreviewText supplies the placeholder strings.
 */
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Renderers;

namespace SolvaDor.Modules.Impresos.Engine;

public sealed class LegacyImpresoLayoutService
{
    public LegacyRenderPage BuildDesignPreview(LegacyImpresoDefinition definition)
    {
        var page = new LegacyRenderPage { PageNumber = 1, WidthMm = definition.PageWidthMm, HeightMm = definition.PageHeightMm };
        double cursorY = definition.MarginYMm;
        foreach (var group in definition.Groups)
        {
            AddBlock(page, group.Header, cursorY, definition.MarginXMm, group.Name);
            cursorY += group.Header.HeightMm;
            // After a Cos header the cursor is raised to at least 90 mm, so any later header
            // starts no higher; e.g. margin 10 and header height 30 give 40, which becomes 90.
            if (group.Type == LegacyGroupType.Cos && cursorY < 90)
            {
                cursorY = 90;
            }
            // The footer top is page height minus footer height minus the reserved strip; e.g. 297
            // − 20 − 10 = 277.
            AddBlock(page, group.Footer, page.HeightMm - group.Footer.HeightMm - definition.ReservedFooterMm, definition.MarginXMm, group.Name);
        }
        return page;
    }

    private static void AddBlock(LegacyRenderPage page, LegacyBlock block, double yBase, double xBase, string groupName)
    {
        foreach (var element in block.Elements)
        {
            // Element coordinates are relative to the block, so each gets xBase and yBase added;
            // element types not matched here produce no command.
            switch (element)
            {
                case LegacyTextField text:
                    page.Commands.Add(new LegacyRenderCommand
                    {
                        Type = LegacyRenderCommandType.Text,
                        Text = PreviewText(text, groupName),
                        Xmm = xBase + text.Xmm,
                        Ymm = yBase + text.Ymm,
                        FontName = text.FontName,
                        FontSize = text.FontSize,
                        StyleBits = text.StyleBits
                    });
                    break;
                // A negative Y2mm is measured up from the page bottom rather than from the block,
                // e.g. −10 on a 297 mm page ends at 287. Caja graphics become rectangles and every
                // other kind becomes a line.
                case LegacyGraphicElement graphic:
                    page.Commands.Add(new LegacyRenderCommand
                    {
                        Type = graphic.GraphicKind == LegacyGraphicKind.Caja
                            ? LegacyRenderCommandType.Rectangle
                            : LegacyRenderCommandType.Line,
                        Xmm = xBase + graphic.Xmm,
                        Ymm = yBase + graphic.Ymm,
                        X2mm = xBase + graphic.X2mm,
                        Y2mm = graphic.Y2mm < 0 ? page.HeightMm + graphic.Y2mm : yBase + graphic.Y2mm,
                        ColorIndex = graphic.ColorIndex
                    });
                    break;
                // The image path expression is passed on as Source without being evaluated here.
                case LegacyImageElement image:
                    page.Commands.Add(new LegacyRenderCommand
                    {
                        Type = LegacyRenderCommandType.Image,
                        Source = image.ImagePathExpression,
                        Xmm = xBase + image.Xmm,
                        Ymm = yBase + image.Ymm,
                        X2mm = xBase + image.X2mm,
                        Y2mm = yBase + image.Y2mm
                    });
                    break;
            }
        }
    }

    /// <summary>
    /// Static text shows literally, functions as {name}, and data fields as {Group.Field}. A field
    /// uses its own group when it has one and the enclosing group otherwise; e.g. field Total with
    /// no group inside group Factura shows {Factura.Total}.
    /// </summary>
    private static string PreviewText(LegacyTextField text, string groupName)
    {
        if (text.Kind == LegacyFieldKind.Static) return text.FieldOrText;
        if (text.Kind == LegacyFieldKind.Funcion) return "{" + text.FieldOrText + "}";
        return string.IsNullOrWhiteSpace(text.GroupName) ? "{" + groupName + "." + text.FieldOrText + "}" : "{" + text.GroupName + "." + text.FieldOrText + "}";
    }
}
