/*
 * Produces the diagnostic text and the fallback page drawing for the legacy print-form preview.
 * Page counting and drawing first try the Access runtime through TryEnsureAccessRuntimePage, which
 * executes the definition once and keeps the resulting pages, status and attempt flag in shared
 * fields. When the runtime yields no commands, or the file name selects the AlbCliDiv or
 * AlbCliCorto classic layouts, pages are instead derived from the definition's elements. Those
 * elements are found by trying lists of alternative property names, walked depth-first and drawn
 * as lines, rectangles, images or text shifted by the page's vertical offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using ZXing;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Renderers;
using SolvaDor.Shared.Context;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow
{
    /// <summary>
    /// Builds the multi-line report shown next to the preview. It calls TryEnsureAccessRuntimePage
    /// before reading _accessRuntimeStatus, so the first call may run the runtime, and the status
    /// printed afterwards reflects that attempt.
    /// </summary>
    private string BuildInfoText(int pageCount)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Impreso legacy - vista previa piloto v60");
        sb.AppendLine(new string('=', 39));
        sb.AppendLine();
        sb.AppendLine("Archivo:");
        sb.AppendLine(_path);
        sb.AppendLine();
        sb.AppendLine($"Número : {_numero}");
        sb.AppendLine($"Sección: {_seccion}");
        sb.AppendLine($"Cliente: {_codCliente}");
        sb.AppendLine($"Líneas : {GetLineas().Count}");
        sb.AppendLine($"Páginas: {pageCount}");
        // The page index is zero-based, so index 0 of 3 pages prints "1/3".
        sb.AppendLine($"Página actual: {_currentPageIndex + 1}/{pageCount}");
        sb.AppendLine($"Papel  : {GetPaperDescription()}");
        sb.AppendLine($"DOCUM  : {_paper.DocumRaw}");
        sb.AppendLine($"Papel VB6: {_paper.PaperCode}");
        sb.AppendLine($"Orient.: {_paper.OrientationText}");
        sb.AppendLine($"Escala : {_scale:0.##} px/mm base");
        sb.AppendLine($"Zoom   : {_zoomFactor:P0}");
        sb.AppendLine($"Escala efectiva: {GetRenderScale():0.##} px/mm");
        sb.AppendLine($"Margen izq: {650d:0} px");
        sb.AppendLine($"Margen der: {650d:0} px");
        sb.AppendLine($"Canvas    : {_pageCanvas.Width:0} x {_pageCanvas.Height:0} px");
        sb.AppendLine($"Offset    : {_pageScrollViewer.Offset.X:0}, {_pageScrollViewer.Offset.Y:0}");

        // En el modo runtime se muestra su vista previa real; sólo se cae al layout codificado a mano cuando
        // el runtime no ha producido nada.
        var useAccessRuntime = TryEnsureAccessRuntimePage();
        // The checks run in priority order. AlbCliCorto wins over AlbCliDiv, and both win over the
        // runtime, which reports false for those names anyway. The runtime wins over the classic
        // template, which is chosen when GetDocumentSpec returns a spec. The generic element
        // renderer comes last. For example, "AlbCliCortoA5" gets the first label.
        var rendererName = UsaLayoutClasicoAlbCliCorto()
            ? "AlbCliCorto clásico A5/H con corte por alto"
            : UsaLayoutClasicoAlbCliDiv()
            ? "AlbCliDiv clásico"
            : useAccessRuntime
            ? "Access runtime v15.6 (ExecutionService + AccessImpresoDataProvider)"
            : UsaLayoutClasicoAlbCli()
            ? "Plantilla clásica genérica (respaldo -- el motor bueno no ha podido generar esta página)"
            : "Genérico por elementos del TXT";
        sb.AppendLine($"Render : {rendererName}");

        if (!string.IsNullOrWhiteSpace(_albCliStatus))
        {
            sb.AppendLine("Documento: " + _albCliStatus);
        }

        if (!string.IsNullOrWhiteSpace(_accessRuntimeStatus))
        {
            sb.AppendLine($"Runtime: {_accessRuntimeStatus}");
        }

        // When the runtime is not used, the diagnostics appear here. When it is used, they are
        // printed under the per-group heading further down instead, so they never appear twice.
        if (!useAccessRuntime && AccessImpresoDataProvider.LastDiagnostics.Count > 0)
        {
            sb.AppendLine("Diagnóstico Access:");
            foreach (var d in AccessImpresoDataProvider.LastDiagnostics)
            {
                sb.AppendLine("- " + d);
            }
        }

        sb.AppendLine($"Impreso: {Path.GetFileName(_path)}");
        sb.AppendLine($"Líneas por página piloto: {_linesPerPage}");
        if (UsaLayoutClasicoAlbCliCorto())
        {
            sb.AppendLine($"Líneas por página A5 corto: {CalcularLineasPorPaginaAlbCliCorto()}");
        }
        sb.AppendLine();

        if (useAccessRuntime)
        {
            sb.AppendLine("Valores principales: omitidos en runtime Access para evitar mezclar el documento actual con el listado.");
            // The command total is summed across every runtime page, not only the current one.
            sb.AppendLine($"Comandos Access runtime: {_accessRuntimePages.Sum(p => p.Commands.Count)}");
            sb.AppendLine();
            sb.AppendLine("Diagnóstico Access por grupos:");
            foreach (var d in AccessImpresoDataProvider.LastDiagnostics)
            {
                sb.AppendLine("- " + d);
            }
        }
        else
        {
            sb.AppendLine("Valores principales:");
            // These fixed keys are looked up through Val and printed one per line, in this order.
            foreach (var key in new[] { "NumAlbaran", "Fecha", "NombreFiscal", "CodCliente", "ImpBruto", "Descuentos", "BaseImponible", "IVA", "TOTAL" })
            {
                sb.AppendLine($"  {key} = {Val(key)}");
            }
        }

        return sb.ToString();
    }

    private bool UsaLayoutClasicoAlbCli()
    {
        return GetDocumentSpec() is not null;
    }

    private bool UsaLayoutClasicoAlbCliDiv()
    {
        // Only the file name without extension is tested. A null result becomes empty, which
        // matches neither prefix.
        var name = Path.GetFileNameWithoutExtension(_path) ?? string.Empty;
        // The match is case-insensitive. For example, "AlbCliDiv2" matches, but "AlbCliDivCL" and
        // "AlbCliDivTC" do not, because of the excluded suffixes.
        return name.StartsWith("AlbCliDiv", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith("CL", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith("TC", StringComparison.OrdinalIgnoreCase);
    }

    private bool UsaLayoutClasicoAlbCliCorto()
    {
        var name = Path.GetFileNameWithoutExtension(_path) ?? string.Empty;
        // The Contains test already covers the StartsWith case, so "AlbCliCorto" anywhere in the
        // name selects this layout.
        return name.StartsWith("AlbCliCorto", StringComparison.OrdinalIgnoreCase)
            || name.Contains("AlbCliCorto", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the runtime's page count when it produced commands, with at least 1. Otherwise it
    /// finds the lowest vertical extent of any element and divides it by the page height.
    /// </summary>
    private int GetGenericPageCount()
    {
        // El runtime Access produce varias páginas físicas; se respeta su paginación. El cálculo por posición Y
        // queda como respaldo si el runtime no actúa.
        if (TryEnsureAccessRuntimePage())
        {
            return Math.Max(1, _accessRuntimePages.Count);
        }

        var maxY = 0.0;
        foreach (var raw in EnumerarElementosLegacy())
        {
            // Each coordinate is taken from the first usable candidate property, with NaN passed
            // as the fallback so missing values stay detectable.
            var y = TryGetDouble(raw, double.NaN, "Y", "PosY", "YMm", "YMM", "Top", "TopMm", "TopMM");
            var y2 = TryGetDouble(raw, double.NaN, "Y2", "YF", "Yf", "Bottom", "BottomMm", "BottomMM", "EndY", "FinalY");
            var h = TryGetDouble(raw, double.NaN, "Height", "HeightMm", "Alto", "Altura", "H");

            if (double.IsNaN(y))
            {
                y = 0;
            }

            // A bottom edge is derived from top plus height only when no explicit bottom was
            // given.
            if (!double.IsNaN(h) && double.IsNaN(y2))
            {
                y2 = y + h;
            }

            // The horizontal values are zero placeholders, because only the vertical extent feeds
            // the page count.
            var x = 0.0;
            var x2 = 0.0;
            var w = 0.0;
            NormalizeCoordinates(ref x, ref y, ref x2, ref y2, ref w, ref h);
            // When an element still has no bottom edge, its top edge counts as its extent.
            maxY = Math.Max(maxY, double.IsNaN(y2) ? y : y2);
        }

        // For example, with a 297 mm page, a maxY of 400 gives ceil(1.35) = 2 pages. A maxY of
        // 297, zero or negative gives 1 page.
        return maxY <= _pageHeightMm ? 1 : Math.Max(1, (int)Math.Ceiling(maxY / _pageHeightMm));
    }

    /// <summary>
    /// Lets the runtime draw the page when it can. Otherwise it draws a header and then every
    /// element of the whole definition, relying on DrawGenericElement to skip those outside this
    /// page's vertical band.
    /// </summary>
    private void DrawGenericLegacyPage(int pageIndex, int pageCount)
    {
        if (TryDrawAccessRuntimePage(pageIndex, pageCount))
        {
            return;
        }

        // For example, page index 2 with a 297 mm page height shifts every element up by 594 mm.
        var offsetY = pageIndex * _pageHeightMm;

        AddText("Impreso: " + Path.GetFileName(_path), 6, 4, 7, true, Brushes.DarkSlateGray);
        AddText($"Página {pageIndex + 1}/{pageCount}", 178, 4, 7, true, Brushes.DarkSlateGray);

        var rendered = 0;
        foreach (var raw in EnumerarElementosLegacy())
        {
            if (DrawGenericElement(raw, offsetY))
            {
                rendered++;
            }
        }

        // The count only includes elements that were actually drawn, so a page whose band holds
        // nothing shows this warning.
        if (rendered == 0)
        {
            AddText("No se han localizado elementos renderizables en esta página del impreso.", 10, 20, 8, true, Brushes.DarkRed);
        }
    }

    /// <summary>
    /// Runs the Access execution service at most once per window and then answers from the cached
    /// pages. It returns true only when at least one cached page has commands.
    /// </summary>
    private bool TryEnsureAccessRuntimePage()
    {
        // AlbCliDiv y AlbCliCorto usan su propia plantilla clásica; el runtime Access no interviene.
        if (UsaLayoutClasicoAlbCliDiv() || UsaLayoutClasicoAlbCliCorto())
        {
            // These layouts never touch the runtime, so no execution or status is produced for
            // them.
            return false;
        }

        if (_accessRuntimeAttempted)
        {
            return _accessRuntimePages.Count > 0 && _accessRuntimePages.Any(p => p.Commands.Count > 0);
        }

        // The flag is set before the try block, so a thrown exception or an empty result is not
        // retried on later calls.
        _accessRuntimeAttempted = true;

        try
        {
            if (_definition is not LegacyImpresoDefinition impreso)
            {
                _accessRuntimeStatus = "La definición no es LegacyImpresoDefinition.";
                return false;
            }

            // LastDiagnostics is static, so it is cleared first to hold only this execution's
            // messages.
            AccessImpresoDataProvider.ClearDiagnostics();

            // An injected data provider takes precedence, and a new AccessImpresoDataProvider is
            // created only when none was supplied.
            var provider = _proveedorDeDatos ?? new AccessImpresoDataProvider();

            // Decimales de cantidad desde Opciones; 2 por defecto.
            var decimalesCantidad = 2;
            try { decimalesCantidad = SolvaDorRuntimeContext.Current.Formatos.DecimalesCantidad; }
            catch (Exception) { /* sin Opciones cargadas queda el 2 de siempre */ }

            var execution = new LegacyImpresoExecutionService(provider, decimalesCantidad);
            // Executes the legacy definition against the current _values and returns the physical
            // pages with their render commands.
            var pages = execution.ExecutePages(impreso, _values);

            RecogerAvisoDeDatos();

            // Zero pages, or pages that are all empty, count as failure. In that case the previous
            // page cache is left as it was.
            if (pages.Count == 0 || pages.Sum(p => p.Commands.Count) <= 0)
            {
                _accessRuntimeStatus = "Access runtime ejecutado, pero no ha generado comandos.";
                return false;
            }

            _accessRuntimePages = pages.ToList();
            _accessRuntimePage = _accessRuntimePages.FirstOrDefault();
            _accessRuntimeStatus = $"Access runtime OK. Páginas: {_accessRuntimePages.Count}. Comandos: {_accessRuntimePages.Sum(p => p.Commands.Count)}";
            return true;
        }
        catch (Exception ex)
        {
            // The exception is reduced to its message in the status text, and the method reports
            // no runtime.
            _accessRuntimeStatus = "Access runtime ERROR: " + ex.Message;
            return false;
        }
    }

    // true cuando el PROPIO impreso dibuja su número de página (un campo de función 'Pagina'); así no añadimos un "Página N/M"
    // duplicado. Lo miramos en la definición del TXT y se queda en caché (cuesta repasar muchos campos y el panel lo pide para
    // cada página).
    private bool ElImpresoYaNumeraSusPaginas()
    {
        if (_impresoYaNumera.HasValue)
        {
            return _impresoYaNumera.Value;
        }

        // The cache is set to false before scanning, so a failing scan still caches a negative
        // answer.
        _impresoYaNumera = false;

        try
        {
            if (_definition is LegacyImpresoDefinition impreso)
            {
                // Only header and footer elements of each group are inspected. It looks for a
                // function text field whose text is "Pagina", compared case-insensitively.
                _impresoYaNumera = impreso.Groups
                    .SelectMany(g => g.Header.Elements.Concat(g.Footer.Elements))
                    .OfType<LegacyTextField>()
                    .Any(f => f.Kind == LegacyFieldKind.Funcion
                        && string.Equals(f.FieldOrText, "Pagina", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch
        {
            _impresoYaNumera = false;
        }

        return _impresoYaNumera.Value;
    }

    /// <summary>
    /// Draws one cached runtime page and returns false only when there is no usable runtime output.
    /// The pageCount argument is not used for the label. The number of runtime pages is used
    /// instead.
    /// </summary>
    private bool TryDrawAccessRuntimePage(int pageIndex, int pageCount)
    {
        if (!TryEnsureAccessRuntimePage() || _accessRuntimePages.Count == 0)
        {
            return false;
        }

        // Out-of-range indexes are clamped. For example, -1 draws the first page, and 5 with three
        // pages draws the third.
        if (pageIndex < 0)
        {
            pageIndex = 0;
        }

        if (pageIndex >= _accessRuntimePages.Count)
        {
            pageIndex = _accessRuntimePages.Count - 1;
        }

        var page = _accessRuntimePages[pageIndex];

        // Los comandos del runtime se dibujan tal cual. El "Página N/M" propio sólo se añade si el impreso no numera
        // ya sus páginas, y se alinea con el texto más bajo de la franja del pie.
        var footerY = _pageHeightMm - 6d;
        // The footer band runs from 20 mm to 2 mm above the page bottom. On a 297 mm page,
        // non-blank texts with Y from 277 to 295 qualify and the largest Y is taken. Without any,
        // the label stays at 291 mm.
        var paginaLineY = page.Commands
            .Where(c => c.Type == LegacyRenderCommandType.Text && !string.IsNullOrWhiteSpace(c.Text) && c.Ymm >= _pageHeightMm - 20d && c.Ymm <= _pageHeightMm - 2d)
            .Select(c => c.Ymm)
            .DefaultIfEmpty(double.NaN)
            .Max();

        if (!double.IsNaN(paginaLineY))
        {
            footerY = paginaLineY;
        }

        if (!ElImpresoYaNumeraSusPaginas())
        {
            // The label's x is the page width minus 43 mm, but never less than 120 mm. For
            // example, a 210 mm page gives 167 mm, and a 148 mm page gives 120 mm.
            AddText($"Página {pageIndex + 1}/{_accessRuntimePages.Count}", Math.Max(120d, _pageWidthMm - 43d), footerY, 7, true, Brushes.DarkSlateGray);
        }

        foreach (var cmd in page.Commands)
        {
            switch (cmd.Type)
            {
                case LegacyRenderCommandType.Text:
                    AddRuntimeText(cmd);
                    break;

                case LegacyRenderCommandType.Line:
                    AddLine(cmd.Xmm, cmd.Ymm, cmd.X2mm, cmd.Y2mm, cmd.ColorIndex);
                    break;

                case LegacyRenderCommandType.Rectangle:
                    // Corners are normalised with Min and Abs, so commands with reversed
                    // coordinates still draw a positive-size rectangle.
                    AddRect(Math.Min(cmd.Xmm, cmd.X2mm), Math.Min(cmd.Ymm, cmd.Y2mm), Math.Abs(cmd.X2mm - cmd.Xmm), Math.Abs(cmd.Y2mm - cmd.Ymm), cmd.ColorIndex, cmd.Filled);
                    break;

                case LegacyRenderCommandType.Image:
                    // QR content takes precedence and is drawn as a square sized by the command's
                    // width. Otherwise the image source is drawn with its own width, height and
                    // opacity.
                    var imgDrawn = !string.IsNullOrWhiteSpace(cmd.QrContent)
                        ? AddQrImage(cmd.QrContent!, cmd.Xmm, cmd.Ymm, Math.Abs(cmd.X2mm - cmd.Xmm))
                        : AddImage(cmd.Source, cmd.Xmm, cmd.Ymm, Math.Abs(cmd.X2mm - cmd.Xmm), Math.Abs(cmd.Y2mm - cmd.Ymm), cmd.Opacity);

                    // When drawing fails, a dark grey frame is shown with the file name, or "QR",
                    // as a visible placeholder.
                    if (!imgDrawn)
                    {
                        AddRect(cmd.Xmm, cmd.Ymm, Math.Abs(cmd.X2mm - cmd.Xmm), Math.Abs(cmd.Y2mm - cmd.Ymm), Brushes.DarkGray);
                        AddText(string.IsNullOrWhiteSpace(cmd.QrContent) ? Path.GetFileName(cmd.Source) : "QR", cmd.Xmm + 1, cmd.Ymm + 4, 4.5, false, Brushes.DarkSlateGray);
                    }

                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// Lazily yields every element of the definition. It goes group by group and block by block,
    /// each element followed by its descendants, skipping nulls and groups or blocks without a
    /// recognised list. The sequence is recomputed every time it is enumerated.
    /// </summary>
    private IEnumerable<object> EnumerarElementosLegacy()
    {
        var groups = GetEnumerableProperty(_definition, "Groups", "Grupos");
        if (groups is null)
        {
            yield break;
        }

        foreach (var group in groups)
        {
            if (group is null)
            {
                continue;
            }

            // The block names are tried in header, body, footer order. A group exposing several of
            // these properties contributes the elements of each one.
            foreach (var blockName in new[] { "Header", "Cabecera", "Capsalera", "Body", "Cos", "Detail", "Detalle", "Block", "Bloc", "Footer", "Pie", "Peu" })
            {
                var block = GetPropertyValue(group, blockName);
                if (block is null)
                {
                    continue;
                }

                var elements = GetEnumerableProperty(block, "Elements", "Elementos", "Items", "Fields", "Campos", "Controls", "Controles");
                if (elements is null)
                {
                    continue;
                }

                foreach (var element in elements)
                {
                    if (element is null)
                    {
                        continue;
                    }

                    foreach (var element2 in EnumerarElementoYHijos(element))
                    {
                        yield return element2;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Yields the element first and then recurses into whichever child list property it exposes,
    /// giving a depth-first, parent-before-child order.
    /// </summary>
    private IEnumerable<object> EnumerarElementoYHijos(object element)
    {
        yield return element;

        var children = GetEnumerableProperty(element, "Elements", "Children", "Items", "SubElements", "Campos", "Fields");
        if (children is null)
        {
            yield break;
        }

        foreach (var child in children)
        {
            if (child is null)
            {
                continue;
            }

            foreach (var child2 in EnumerarElementoYHijos(child))
            {
                yield return child2;
            }
        }
    }

    /// <summary>
    /// Draws one element in page coordinates and returns whether anything was drawn. Lines and
    /// rectangles need both end coordinates and take priority, then images, then text.
    /// </summary>
    private bool DrawGenericElement(object element, double pageOffsetY)
    {
        var typeText = ToText(GetPropertyValue(element, "Type", "Tipo", "Kind", "ElementType", "FieldType"));
        var nameText = ToText(GetPropertyValue(element, "Name", "Nombre", "Nom", "Id", "ID", "FieldName", "CampId", "Camp_Id"));
        var valueText = ToText(GetPropertyValue(element, "Text", "Texto", "Caption", "Literal", "Value", "Valor", "Formula", "Expression", "Expr", "Sql", "SelectSql"));

        // When no text-like property has content, the element's name is drawn in its place.
        if (string.IsNullOrWhiteSpace(valueText))
        {
            valueText = nameText;
        }

        var x = TryGetDouble(element, double.NaN, "X", "PosX", "XMm", "XMM", "Left", "LeftMm", "LeftMM");
        var y = TryGetDouble(element, double.NaN, "Y", "PosY", "YMm", "YMM", "Top", "TopMm", "TopMM");
        var x2 = TryGetDouble(element, double.NaN, "X2", "XF", "Xf", "Right", "RightMm", "RightMM", "EndX", "FinalX");
        var y2 = TryGetDouble(element, double.NaN, "Y2", "YF", "Yf", "Bottom", "BottomMm", "BottomMM", "EndY", "FinalY");
        var width = TryGetDouble(element, double.NaN, "Width", "WidthMm", "Ancho", "Amplada", "W");
        var height = TryGetDouble(element, double.NaN, "Height", "HeightMm", "Alto", "Altura", "H");
        var fontSize = TryGetDouble(element, 7.0, "FontSize", "Size", "Tamanyo", "Tamano", "TextSize");
        var alignedRight = false;
        var alignedCenter = false;

        if (element is LegacyTextField legacyText)
        {
            // Izquierda and AlPunto both set alignedRight, which treats x as the right edge of the
            // text block.
            alignedRight = legacyText.Align is LegacyTextAlign.Izquierda or LegacyTextAlign.AlPunto;
            alignedCenter = legacyText.Align == LegacyTextAlign.Centrado;

            if (double.IsNaN(width) && legacyText.WidthMm > 0)
            {
                width = legacyText.WidthMm;
            }

            if (string.IsNullOrWhiteSpace(valueText))
            {
                valueText = legacyText.FieldOrText;
            }

            // The field's own size is used only when the property lookup produced a non-positive
            // size.
            if (fontSize <= 0)
            {
                fontSize = legacyText.FontSize;
            }
        }

        if (double.IsNaN(x))
        {
            x = 0;
        }

        if (double.IsNaN(y))
        {
            y = 0;
        }

        // Width and height fill in the far corner only when no explicit end coordinate exists.
        if (!double.IsNaN(width) && double.IsNaN(x2))
        {
            x2 = x + width;
        }

        if (!double.IsNaN(height) && double.IsNaN(y2))
        {
            y2 = y + height;
        }

        NormalizeCoordinates(ref x, ref y, ref x2, ref y2, ref width, ref height);

        // Converts to page-relative millimetres. For example, y 620 on page offset 594 becomes 26.
        var yPage = y - pageOffsetY;
        var yBottom = double.IsNaN(y2) ? yPage : y2 - pageOffsetY;

        // Skips elements ending above this page or starting below it. An element crossing a page
        // boundary passes on both pages.
        if (yBottom < 0 || yPage > _pageHeightMm)
        {
            return false;
        }

        var visible = TryGetBool(element, true, "Visible", "IsVisible");
        if (!visible)
        {
            return false;
        }

        // Elements are classified by substrings in their type, name or value text, so a name or
        // text containing "linea" is also drawn as a line.
        var isLine = ContainsAny(typeText, "line", "linia", "linea") || ContainsAny(nameText, "line", "linia", "linea") || ContainsAny(valueText, "line", "linia", "linea");
        var isRect = ContainsAny(typeText, "rect", "cuadro", "quadre", "box") || ContainsAny(nameText, "cuadro", "quadre", "box") || ContainsAny(valueText, "cuadro", "quadre", "box");
        var isImageCandidate = ContainsAny(typeText, "bitmap", "image", "bmp", "graf") || valueText.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || nameText.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase);

        if ((isLine || isRect) && !double.IsNaN(x2) && !double.IsNaN(y2))
        {
            if (isRect)
            {
                // The size is clamped to at least 2 mm per side, so degenerate boxes stay visible.
                AddRect(x, yPage, Math.Max(2, x2 - x), Math.Max(2, y2 - y), Brushes.Gray);
            }
            else
            {
                AddLine(x, yPage, x2, yBottom);
            }

            return true;
        }

        if (isImageCandidate)
        {
            // Size comes from end coordinates, then from width or height, then from defaults of 35
            // x 18 mm. It is drawn with at least 4 mm per side.
            var w = !double.IsNaN(x2) ? x2 - x : (!double.IsNaN(width) ? width : 35.0);
            var h = !double.IsNaN(y2) ? y2 - y : (!double.IsNaN(height) ? height : 18.0);
            var source = !string.IsNullOrWhiteSpace(valueText) ? valueText : nameText;

            if (!AddImage(source, x, yPage, Math.Max(4, w), Math.Max(4, h)))
            {
                AddRect(x, yPage, Math.Max(4, w), Math.Max(4, h), Brushes.DarkGray);
                AddText(Path.GetFileName(source), x + 1, yPage + 4, 4.5, false, Brushes.DarkSlateGray);
            }

            return true;
        }

        var printableText = ResolveGenericPrintableText(valueText, nameText);
        if (string.IsNullOrWhiteSpace(printableText))
        {
            return false;
        }

        // Long texts are cut to 120 characters plus "...".
        if (printableText.Length > 120)
        {
            printableText = printableText[..120] + "...";
        }

        var bold = TryGetBool(element, false, "Bold", "Negrita", "FontBold");
        // The font size is clamped to the range 4.5 to 13.
        var safeSize = Math.Max(4.5, Math.Min(13.0, fontSize));
        // Without a width, the block is estimated as length × size × 0.34. For example, 10
        // characters at size 7 give 23.8 mm, with a 4 mm minimum.
        var blockWidth = !double.IsNaN(width) && width > 0 ? width : Math.Max(4.0, printableText.Length * safeSize * 0.34);

        if (alignedRight)
        {
            // Right-aligned text ends at x, and centred text is centred on x.
            AddText(printableText, x - blockWidth, yPage, safeSize, bold, null, true, blockWidth);
        }
        else if (alignedCenter)
        {
            AddText(printableText, x - (blockWidth / 2.0), yPage, safeSize, bold, null, false, blockWidth);
        }
        else
        {
            AddText(printableText, x, yPage, safeSize, bold);
        }

        return true;
    }
}
