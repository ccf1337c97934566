/*
 * Holds the result and layout records used by the print preview and lets the user drag-pan the
 * rendered page. Pressing the left button on the page canvas records the start point and scroll
 * offset and captures the pointer. Each move then scrolls the viewer by the drag distance from
 * that start. Release or capture loss ends the pan through the shared `_isPanning` flag.
 */
namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow
{
    public sealed record ResultadoImpresionDirecta(bool Enviado, string Impresora, string Texto, string Error = "");

    private sealed record LegacyDocumentSpec(
        string DisplayName,
        string Title,
        string NumberLabel,
        string HeaderSql,
        string FallbackHeaderSql,
        string LinesSql,
        string[] HeaderKeys,
        string PartyCodeLabel,
        string[] NumberKeys);

    private sealed record AlbCliPageContext(
        System.Collections.Generic.Dictionary<string, object> Values,
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> AllLines,
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> PageLines,
        int DocumentPageIndex,
        int DocumentPageCount)
    {
        /// <summary>
        /// The page index is zero-based, so with a count of 3 only index 2 qualifies. A count of 0
        /// makes index 0 count as last.
        /// </summary>
        public bool IsLastDocumentPage => DocumentPageIndex >= DocumentPageCount - 1;
    }

    private readonly partial record struct PreviewDrawCommand(
        string Kind,
        string Text,
        double X,
        double Y,
        double X2,
        double Y2,
        double W,
        double H,
        double FontSize,
        bool Bold,
        bool AlignRight,
        int ColorIndex = 0,
        bool Filled = false,
        byte[]? ImageData = null,
        double Opacity = 100,
        double AnguloGrados = 0,
        bool AlignCenter = false);

    private void PageCanvas_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only the left button starts a pan. Other buttons leave the event unhandled.
        if (!e.GetCurrentPoint(_pageCanvas).Properties.IsLeftButtonPressed)
            return;

        _isPanning = true;
        // The position is taken relative to the scroll viewer rather than the canvas, because the
        // canvas moves under the pointer while scrolling.
        _panStartPoint = e.GetPosition(_pageScrollViewer);
        _panStartOffset = _pageScrollViewer.Offset;
        _pageCanvas.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        // Capture keeps move and release events arriving even when the pointer leaves the canvas.
        e.Pointer.Capture(_pageCanvas);
        e.Handled = true;
    }

    private void PageCanvas_OnPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (!_isPanning)
            return;

        var currentPoint = e.GetPosition(_pageScrollViewer);
        var delta = currentPoint - _panStartPoint;
        // Subtracting the drag makes the content follow the pointer. For example, a start offset
        // of 100 with a 30-pixel drag right gives 70. Offsets are clamped at zero.
        _pageScrollViewer.Offset = new Avalonia.Vector(
            System.Math.Max(0, _panStartOffset.X - delta.X),
            System.Math.Max(0, _panStartOffset.Y - delta.Y));
        e.Handled = true;
    }

    private void PageCanvas_OnPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        StopPanning(e);
    }

    private void PageCanvas_OnPointerCaptureLost(object? sender, Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        // Resets the pan state here because no release event follows a lost capture.
        _isPanning = false;
        _pageCanvas.Cursor = Avalonia.Input.Cursor.Default;
    }
}
