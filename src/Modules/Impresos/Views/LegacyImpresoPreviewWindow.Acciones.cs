/*
 * Handles the preview window's viewing actions and its outputs. Zoom, fit, centring and
 * drag-panning all work by changing `_zoomFactor`, calling `RenderPreview` and then setting the
 * scroll viewer's offset, measured from the fixed content point (650, 24). CSV export writes
 * either the document's line rows or its loose values. PDF save, print, mail and direct print all
 * start from `BuildPdfBytes`, which has each page redrawn in capture mode and passes the collected
 * draw commands to `SimplePdfWriter`. Status and error messages are put at the top of `_infoText`,
 * so the newest message is shown first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Articulos.Views;
using SolvaDor.Modules.Clientes;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Impresos.Services;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Modules.Proveedores.Views;
using SolvaDor.Modules.Tablas.Secciones.Repositories;
using SolvaDor.Modules.Tablas.Secciones.Views;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow : Window
{
    private void ApplyZoom(double value)
    {
        // The anchor is the viewport centre, kept at least (1, 1), so toolbar zooms keep the
        // middle of the view in place.
        var anchor = new Point(Math.Max(1, _pageScrollViewer.Bounds.Width / 2), Math.Max(1, _pageScrollViewer.Bounds.Height / 2));
        ApplyZoomAt(value, anchor);
    }

    /// <summary>
    /// Zooms while keeping the content point under the anchor in the same place on screen. Example
    /// going from zoom 1 to 2 with an offset X of 700 and an anchor X of 100: contentX is 700 + 100
    /// - 650 = 150, which becomes 300 after scaling, so the new offset is 650 + 300 - 100 = 850.
    /// </summary>
    private void ApplyZoomAt(double value, Point anchorInScrollViewer)
    {
        var oldZoom = _zoomFactor;
        // The zoom is clamped to the range 0.25 to 4.00, so a request for 5 gives 4. A change of
        // less than 0.0001 returns early, which skips a redraw and leaves the offset untouched.
        var newZoom = Math.Max(0.25, Math.Min(4.00, value));
        if (Math.Abs(newZoom - oldZoom) < 0.0001)
        {
            return;
        }

        // The anchor's content position must be read before `RenderPreview` runs, because
        // rendering changes the canvas size and can move the current offset.
        var previousOffset = _pageScrollViewer.Offset;
        var zoomRatio = newZoom / oldZoom;
        var contentX = previousOffset.X + anchorInScrollViewer.X - 650;
        var contentY = previousOffset.Y + anchorInScrollViewer.Y - 24;

        _zoomFactor = newZoom;
        RenderPreview();

        var adjustedX = 650 + (contentX * zoomRatio) - anchorInScrollViewer.X;
        var adjustedY = 24 + (contentY * zoomRatio) - anchorInScrollViewer.Y;
        // The new offset is clamped at 0, because a point near the content's top-left corner can
        // give a negative result.
        _pageScrollViewer.Offset = new Vector(Math.Max(0, adjustedX), Math.Max(0, adjustedY));
    }

    private void UpdateCanvasSize()
    {
        // The canvas size is the page size in millimetres times the current render scale, which
        // sets the area the scroll viewer can scroll over.
        var scaleFactor = GetRenderScale();
        _pageCanvas.Width = _pageWidthMm * scaleFactor;
        _pageCanvas.Height = _pageHeightMm * scaleFactor;
    }

    private void WheelZoomHandler(object? sender, PointerWheelEventArgs e)
    {
        // A purely horizontal wheel or touchpad move is left to the scroll viewer.
        if (e.Delta.Y == 0)
        {
            return;
        }

        // Holding Control picks the other step constant. Wheel up zooms in and wheel down zooms
        // out, around the pointer position.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? WheelZoomStepWithControl : WheelZoomStep;
        var anchor = e.GetPosition(_pageScrollViewer);
        ApplyZoomAt(_zoomFactor + (e.Delta.Y > 0 ? step : -step), anchor);
        // Marking the event as handled stops the scroll viewer from also scrolling the content
        // with the same wheel movement.
        e.Handled = true;
    }

    private void ConfigureMouseNavigation()
    {
        _pageCanvas.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(_pageCanvas).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _isPanning = true;
            // The start point is taken relative to the scroll viewer, not the canvas. The canvas
            // moves as the offset changes, so measuring against it would shift the delta while
            // dragging.
            _panStartPoint = e.GetPosition(_pageScrollViewer);
            _panStartOffset = _pageScrollViewer.Offset;
            _pageCanvas.Cursor = new Cursor(StandardCursorType.Hand);
            // Capturing the pointer keeps move and release events arriving on the canvas even when
            // the pointer leaves it during a drag.
            e.Pointer.Capture(_pageCanvas);
            e.Handled = true;
        };

        _pageCanvas.PointerMoved += (_, e) =>
        {
            if (!_isPanning)
            {
                return;
            }

            var current = e.GetPosition(_pageScrollViewer);
            var delta = current - _panStartPoint;
            // The offset is the offset at the start of the drag minus the pointer's travel, so the
            // page follows the hand. Each axis is clamped at 0.
            _pageScrollViewer.Offset = new Vector(
                Math.Max(0, _panStartOffset.X - delta.X),
                Math.Max(0, _panStartOffset.Y - delta.Y));
            e.Handled = true;
        };

        _pageCanvas.PointerReleased += (_, e) => StopPanning(e);
        // If capture is lost in any other way, the panning state and cursor are reset here.
        // Capture is not released again because it is already gone.
        _pageCanvas.PointerCaptureLost += (_, __) =>
        {
            _isPanning = false;
            _pageCanvas.Cursor = null;
        };

        // The final `true` registers the handler for events that are already handled too, so wheel
        // zoom still works after the scroll viewer has consumed the wheel event.
        _pageScrollViewer.AddHandler(PointerWheelChangedEvent, WheelZoomHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    private void StopPanning(PointerEventArgs e)
    {
        // A release with no drag in progress, such as a right-button release, leaves capture and
        // the event untouched.
        if (!_isPanning)
        {
            return;
        }

        _isPanning = false;
        _pageCanvas.Cursor = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Sets the offset so the page sits in the middle of whatever space is left over. Example with
    /// a viewport 1000 wide and a page 600 wide: X is 650 - (400 / 2) = 450. When the page does not
    /// fit, X is 626 and Y is 0.
    /// </summary>
    private void CenterPageInViewport()
    {
        var scaleFactor = GetRenderScale();
        var pageWidthPx = _pageWidthMm * scaleFactor;
        var pageHeightPx = _pageHeightMm * scaleFactor;
        var viewportWidth = Math.Max(1, _pageScrollViewer.Bounds.Width);
        var viewportHeight = Math.Max(1, _pageScrollViewer.Bounds.Height);

        var targetX = pageWidthPx < viewportWidth
            ? Math.Max(0, 650 - ((viewportWidth - pageWidthPx) / 2))
            : Math.Max(0, 650 - 24);
        // Y only goes above 0 when the spare height is under 48. For example, a viewport 800 high
        // and a page 780 high give 24 - 10 = 14.
        var targetY = pageHeightPx < viewportHeight
            ? Math.Max(0, 24 - ((viewportHeight - pageHeightPx) / 2))
            : 0;

        _pageScrollViewer.Offset = new Vector(targetX, targetY);
    }

    private void ScrollToAbsoluteLeft()
    {
        _pageScrollViewer.Offset = new Vector(0, _pageScrollViewer.Offset.Y);
    }

    private void ScrollToPageOrigin()
    {
        _pageScrollViewer.Offset = new Vector(Math.Max(0, 650 - 24), 0);
    }

    private void FitWidth()
    {
        // 72 pixels of the viewport are held back, and the available width is never less than 200.
        // The page width uses `_scale`, not `GetRenderScale`.
        var availableWidth = Math.Max(200, _pageScrollViewer.Bounds.Width - 72);
        var targetWidth = Math.Max(1, _pageWidthMm * _scale);
        // Example with a viewport 872 wide and a page width times `_scale` of 840: 800 / 840 gives
        // a zoom of about 0.95. The result is clamped to the range 0.25 to 4.00.
        _zoomFactor = Math.Max(0.25, Math.Min(4.00, availableWidth / targetWidth));
        RenderPreview();
        CenterPageInViewport();
    }

    private void FitPage()
    {
        var availableWidth = Math.Max(200, _pageScrollViewer.Bounds.Width - 72);
        var availableHeight = Math.Max(200, _pageScrollViewer.Bounds.Height - 72);
        var targetWidth = Math.Max(1, _pageWidthMm * _scale);
        var targetHeight = Math.Max(1, _pageHeightMm * _scale);
        var widthZoom = availableWidth / targetWidth;
        var heightZoom = availableHeight / targetHeight;
        // The smaller of the two ratios is used, so the whole page fits both across and down.
        _zoomFactor = Math.Max(0.25, Math.Min(4.00, Math.Min(widthZoom, heightZoom)));
        RenderPreview();
        CenterPageInViewport();
    }

    private async void ExportCsvClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The suggested file name is the definition's file name plus a timestamp, so repeated
            // exports do not suggest the same name.
            var defaultName = Path.GetFileNameWithoutExtension(_path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Guardar CSV",
                SuggestedFileName = defaultName,
                FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } }
            });
            // The picker returns null when the user cancels, and then nothing is written.
            if (file is null)
            {
                return;
            }

            await using var stream = await file.OpenWriteAsync();
            await EscribirCsvAsync(stream);
        }
        catch (Exception ex)
        {
            _infoText.Text = "Error exportando CSV: " + ex.Message + Environment.NewLine + Environment.NewLine + _infoText.Text;
        }
    }

    /// <summary>
    /// El CSV de lo que enseña el visor. Un listado no trae __Lineas: sus filas son las de su grupo
    /// de líneas (Cos), leídas como las lee el motor al pintarlo.
    /// </summary>
    public async Task EscribirCsvAsync(Stream stream)
    {
        // The encoding writes a UTF-8 byte order mark. Disposing the writer also closes the stream
        // the caller passed in.
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        var lines = GetLineas();
        // When the values hold no `__Lineas` entry and the definition has a Cos group, its rows
        // are read through the data provider. If no provider is set, a new Access provider is
        // used, and it gets an empty, case-insensitive dictionary as its last argument.
        if (!_values.ContainsKey("__Lineas") && _definition is LegacyImpresoDefinition impreso
            && impreso.Groups.FirstOrDefault(g => g.Type == LegacyGroupType.Cos) is { } cos)
            lines = (_proveedorDeDatos ?? new SolvaDor.Modules.Impresos.Data.AccessImpresoDataProvider())
                .GetRows(impreso, cos, _values, new Dictionary<string, IReadOnlyDictionary<string, object?>>(StringComparer.OrdinalIgnoreCase))
                .Select(f => f.ToDictionary(c => c.Key, c => c.Value!, StringComparer.OrdinalIgnoreCase)).ToList();
        if (lines.Count > 0)
        {
            // The header is the union of the keys of all rows, compared without regard to case and
            // kept in first-seen order. A row that lacks a column gets an empty cell.
            var headers = lines.SelectMany(d => d.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            await writer.WriteLineAsync(string.Join(";", headers.Select(CsvEscape)));
            foreach (var line in lines)
            {
                // Values are formatted in the current culture and separated by semicolons. Null
                // values become empty text.
                var row = headers.Select(h => line.TryGetValue(h, out var v) ? Convert.ToString(v, CultureInfo.CurrentCulture) ?? string.Empty : string.Empty);
                await writer.WriteLineAsync(string.Join(";", row.Select(CsvEscape)));
            }
        }
        else
        {
            // With no rows, the export falls back to a two-column list of field and value, sorted
            // by key.
            await writer.WriteLineAsync("Campo;Valor");
            foreach (var x in _values.OrderBy(k => k.Key))
            {
                // Collection values are skipped because they would not fit in a single cell.
                // Strings are let through even though they are enumerable.
                if (x.Value is IEnumerable && x.Value is not string) continue;
                await writer.WriteLineAsync(CsvEscape(x.Key) + ";" + CsvEscape(Convert.ToString(x.Value, CultureInfo.CurrentCulture) ?? string.Empty));
            }
        }
    }

    private async void ExportPdfClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var defaultName = Path.GetFileNameWithoutExtension(_path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf";
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Guardar PDF",
                SuggestedFileName = defaultName,
                FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
            });
            if (file is null)
            {
                return;
            }

            // The saved PDF always contains a single copy. The copy count is only used when
            // printing.
            var pdf = BuildPdfBytes();
            await using (var stream = await file.OpenWriteAsync())
            {
                await stream.WriteAsync(pdf);
            }

            var localPath = file.TryGetLocalPath();
            // Only a picked location that has a local path can be opened with the system's PDF
            // application, using the shell.
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
                _infoText.Text = "PDF guardado y abierto: " + localPath + Environment.NewLine + Environment.NewLine + _infoText.Text;
            }
            else
            {
                _infoText.Text = "PDF guardado. No se ha podido abrir automáticamente (la ubicación elegida no tiene una ruta local en este equipo)." + Environment.NewLine + Environment.NewLine + _infoText.Text;
            }
        }
        catch (Exception ex)
        {
            _infoText.Text = "Error generando PDF: " + ex.Message + Environment.NewLine + Environment.NewLine + _infoText.Text;
        }
    }

    private async void PrintClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The PDF holds all the requested copies, one after another, and is opened from a
            // temporary file so the user can print it from the PDF viewer.
            var copias = ResolverNumeroCopias();
            var pdf = BuildPdfBytes(copias);
            var temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(_path) + "_print_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf");
            await File.WriteAllBytesAsync(temp, pdf);
            Process.Start(new ProcessStartInfo(temp) { UseShellExecute = true });
            var sufijoCopias = copias > 1 ? $" ({copias} copias del documento incluidas en el PDF)" : string.Empty;
            _infoText.Text = "PDF temporal abierto. Imprime desde el visor de PDF" + sufijoCopias + ": " + temp + Environment.NewLine + Environment.NewLine + _infoText.Text;
        }
        catch (Exception ex)
        {
            _infoText.Text = "Error preparando impresión: " + ex.Message + Environment.NewLine + Environment.NewLine + _infoText.Text;
        }
    }

    /// <summary>
    /// Guarda el PDF del documento en un temporal y abre la ventana de envío de correo
    /// con él como adjunto, el asunto sugerido y el cliente del documento.
    /// </summary>
    private async void EnviarCorreoClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var pdf = BuildPdfBytes();
            var temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(_path) + "_correo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf");
            await File.WriteAllBytesAsync(temp, pdf);

            // A blank customer code is passed on as null, so the mail window gets no customer
            // rather than an empty one.
            var codCliente = ResolverCodClienteEfectivo();
            var asuntoDoc = ComponerAsuntoAutomatico();

            var ventana = new SolvaDor.Modules.Correo.Views.EnviarCorreoWindow(
                new SolvaDor.Modules.Correo.Models.EnviarCorreoContexto
                {
                    CodCliente = string.IsNullOrWhiteSpace(codCliente) ? null : codCliente,
                    RutaAdjuntoInicial = temp,
                    AsuntoInicial = asuntoDoc,
                });
            ventana.Show();
        }
        catch (Exception ex)
        {
            _infoText.Text = "Error preparando el correo: " + ex.Message + Environment.NewLine + Environment.NewLine + _infoText.Text;
        }
    }

    private string ComponerAsuntoAutomatico()
    {
        var empresa = SolvaDor.Shared.Services.AppSession.CurrentCompany?.NombreEmpresa?.Trim() ?? string.Empty;
        var tipoDocumento = Val("TipoDocumento");
        // The number kept in `_numero` is tried first, then the value keys in the order listed.
        var numero = FirstNonEmpty(_numero, Val(new[] { "Numero", "NumeroDocumento", "EtqNumero", "EtqNumeroConcatenado" }, string.Empty));
        var fechaBruta = Val(new[] { "FechaAlbaran", "Fecha", "FechaDocumento", "EtqFecha" }, string.Empty);
        var fechaAmigable = string.IsNullOrWhiteSpace(fechaBruta) ? string.Empty : FechaCorta(fechaBruta);

        // The type and number joined by a space are tried first, so with a type of "Albarán" and a
        // number of "123" the text is "Albarán 123".
        var tipoNumero = FirstNonEmpty((tipoDocumento + " " + numero).Trim(), tipoDocumento, numero);
        var componentes = new List<string>();
        if (!string.IsNullOrWhiteSpace(empresa)) componentes.Add(empresa);
        if (!string.IsNullOrWhiteSpace(tipoNumero)) componentes.Add(tipoNumero);
        if (!string.IsNullOrWhiteSpace(fechaAmigable)) componentes.Add(fechaAmigable);
        // When there is no company, type, number or date, the subject falls back to `_numero`,
        // then the section, then the definition's file name.
        if (componentes.Count == 0)
        {
            return FirstNonEmpty(_numero, _seccion, Path.GetFileNameWithoutExtension(_path));
        }
        // Parts are joined by " - ", for example "Empresa - Albarán 123" followed by the short
        // date.
        return string.Join(" - ", componentes);
    }

    private void ImprimirDirectaClick(object? sender, RoutedEventArgs e)
    {
        var resultado = ImprimirDirecta();
        // The result text is put in the status panel whether or not the print succeeded.
        _infoText.Text = resultado.Texto + Environment.NewLine + Environment.NewLine + _infoText.Text;
    }

    /// <summary>
    /// Genera un único PDF con todas las copias y lo envía a la impresora asignada sin
    /// mostrar ningún diálogo. <paramref name="enviar"/> sustituye al envío por defecto.
    /// No cierra la ventana.
    /// </summary>
    public ResultadoImpresionDirecta ImprimirDirecta(Func<string, string, ResultadoImpresionDirecta>? enviar = null)
    {
        // Works without awaiting anything. Any exception while building or writing the PDF is
        // returned as a failed result with an empty printer name, instead of being thrown.
        try
        {
            var copias = ResolverNumeroCopias();
            var pdf = BuildPdfBytes(copias);
            var temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(_path) + "_directa_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf");
            File.WriteAllBytes(temp, pdf);

            // The send function receives the path of the temporary PDF and the resolved printer
            // name. An empty name means the system default printer.
            var resultadoEnvio = (enviar ?? ImprimirPdfDirectamente)(temp, ResolverImpresoraAsignada());
            if (copias <= 1)
            {
                return resultadoEnvio;
            }

            // The result is a record, so `with` copies it and adds the copy count to the text only
            // when there is more than one copy.
            return resultadoEnvio with { Texto = resultadoEnvio.Texto + $" ({copias} copias)" };
        }
        catch (Exception ex)
        {
            return new ResultadoImpresionDirecta(false, string.Empty, "Error en impresión directa: " + ex.Message, ex.Message);
        }
    }

    private int ResolverNumeroCopias()
    {
        // The parse uses the invariant culture. A failed parse leaves 0, so missing text, "0",
        // "-2" or "2.5" all give one copy, while "3" gives three.
        _ = int.TryParse(Val("NumCopias"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var copias);
        return copias > 1 ? copias : 1;
    }

    /// <summary>
    /// The printer is resolved in order: the listing's print options, then the `Dispositivo` value,
    /// then the entry in the section's document list whose name matches the definition's file name
    /// without regard to case. An empty string means the default printer.
    /// </summary>
    private string ResolverImpresoraAsignada()
    {
        var preferida = OpcionesDeImpresionDelListado.Impresora(_values);
        if (preferida.Length > 0) return preferida;

        var desdeDatos = Val("Dispositivo");
        if (!string.IsNullOrWhiteSpace(desdeDatos)) return desdeDatos.Trim();
        if (string.IsNullOrWhiteSpace(_seccion)) return string.Empty;
        try
        {
            var nombreFichero = Path.GetFileName(_path);
            var documentos = new AccessSeccionesRepository().ObtenerDocumentos(_seccion);
            return documentos.FirstOrDefault(d => string.Equals(d.Documento, nombreFichero, StringComparison.OrdinalIgnoreCase))?.Dispositivo ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Envía el PDF a la impresora sin mostrar nada: en Windows con el verbo "print"
    /// (o "printto" con la impresora indicada); en el resto de sistemas con <c>lp</c>.
    /// </summary>
    private static ResultadoImpresionDirecta ImprimirPdfDirectamente(string rutaPdf, string impresora)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var info = new ProcessStartInfo(rutaPdf)
                {
                    UseShellExecute = true,
                    Verb = string.IsNullOrWhiteSpace(impresora) ? "print" : "printto"
                };
                if (!string.IsNullOrWhiteSpace(impresora))
                {
                    // The printer name is quoted so that a name with spaces reaches the `printto`
                    // verb as a single argument.
                    info.Arguments = "\"" + impresora + "\"";
                }
                Process.Start(info);
                return new ResultadoImpresionDirecta(
                    true,
                    impresora,
                    string.IsNullOrWhiteSpace(impresora)
                        ? "Enviado a la impresora predeterminada del sistema."
                        : "Enviado a la impresora \"" + impresora + "\".",
                    string.Empty);
            }

            // Shell execute is off, so `lp` runs directly and `ArgumentList` passes the printer
            // and path without any quoting problems.
            var info2 = new ProcessStartInfo("lp")
            {
                UseShellExecute = false
            };
            if (!string.IsNullOrWhiteSpace(impresora))
            {
                info2.ArgumentList.Add("-d");
                info2.ArgumentList.Add(impresora);
            }
            info2.ArgumentList.Add(rutaPdf);
            using var proceso = Process.Start(info2);
            // A non-zero exit code becomes a failed result through the catch below. If `lp` has
            // not exited within 10 000 ms, or no process was returned, the send is reported as
            // done.
            if (proceso is not null && proceso.WaitForExit(10_000) && proceso.ExitCode != 0)
            {
                throw new InvalidOperationException("lp: " + proceso.ExitCode.ToString(CultureInfo.InvariantCulture));
            }
            return new ResultadoImpresionDirecta(
                true,
                impresora,
                string.IsNullOrWhiteSpace(impresora)
                    ? "Enviado a la impresora predeterminada (comando lp)."
                    : "Enviado a la impresora \"" + impresora + "\" (comando lp).",
                string.Empty);
        }
        catch (Exception ex)
        {
            return new ResultadoImpresionDirecta(
                false,
                impresora,
                "No se ha podido imprimir directamente (" + ex.Message + "). Usa el botón \"Imprimir\" como alternativa.",
                ex.Message);
        }
    }

    private List<PreviewDrawCommand> BuildCommandsForPage(int pageIndex, int pageCount)
    {
        // Page drawing is sent into a fresh command list while capture mode is on. The earlier
        // flag and list are restored in the finally block, so an exception or a nested call cannot
        // leave the window capturing.
        var oldCaptureOnly = _captureOnly;
        var oldCaptureCommands = _captureCommands;
        _captureOnly = true;
        _captureCommands = new List<PreviewDrawCommand>();
        try
        {
            DibujarPaginaCompleta(pageIndex, pageCount);
            // A copy of the commands collected during the draw is returned, so it stays valid
            // after the list is swapped back.
            return _captureCommands.ToList();
        }
        finally
        {
            _captureOnly = oldCaptureOnly;
            _captureCommands = oldCaptureCommands;
        }
    }

    /// <summary>
    /// PDF de un diseño de maqueta a partir de sus hojas ya dibujadas: cada dibujo se
    /// convierte en una orden de dibujo y se escribe con <see cref="SimplePdfWriter"/>.
    /// </summary>
    internal static byte[] PdfDeUnaMaqueta(
        double anchoMm,
        double altoMm,
        IReadOnlyList<List<SolvaDor.Shared.Informes.DibujoDeInforme>> hojas)
    {
        // Each drawing maps field by field to a draw command. The letter size is divided by 0.92,
        // the two flags are set to false and the last argument is null.
        var paginas = hojas.Select(h => h.Select(d => new PreviewDrawCommand(
                d.Que, d.Texto, d.X, d.Y, d.X2, d.Y2, d.W, d.H, d.Letra / 0.92,
                false, false, d.Color, d.Relleno, null))
            .ToList()).ToList();
        return SimplePdfWriter.Write(anchoMm, altoMm, paginas);
    }

    /// <summary>PDF del documento, sin guardarlo ni abrirlo.</summary>
    internal byte[] GenerarPdfSinAbrir() => BuildPdfBytes();

    /// <summary>Asunto sugerido para el correo del documento.</summary>
    internal string AsuntoParaCorreo => ComponerAsuntoAutomatico();

    /// <summary>PDF de la hoja: las copias son páginas EXTRA del MISMO documento, jamás impresos.</summary>
    private byte[] BuildPdfBytes(int copias = 1)
    {
        var pageCount = GetPageCount();
        var pages = new List<List<PreviewDrawCommand>>();
        // Every page is drawn once, in capture mode, whatever page is currently shown.
        for (int i = 0; i < pageCount; i++) pages.Add(BuildCommandsForPage(i, pageCount));

        if (copias <= 1) return SimplePdfWriter.Write(_pageWidthMm, _pageHeightMm, pages);
        var paginasConCopias = new List<List<PreviewDrawCommand>>(pages.Count * copias);
        // Copies repeat the whole page sequence, reusing the same command lists. Two pages with
        // three copies give six PDF pages in the order 1, 2, 1, 2, 1, 2.
        for (int copia = 0; copia < copias; copia++) paginasConCopias.AddRange(pages);
        return SimplePdfWriter.Write(_pageWidthMm, _pageHeightMm, paginasConCopias);
    }

    private static string CsvEscape(string? value)
    {
        value ??= string.Empty;
        // Line breaks become spaces so that each record stays on one line of the file.
        value = value.Replace("\r", " ").Replace("\n", " ");
        // Only a semicolon or a double quote triggers quoting, and inner quotes are doubled. For
        // example, a"b;c becomes "a""b;c".
        if (value.Contains(';') || value.Contains('"'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private void PreviousPageClick(object sender, RoutedEventArgs e) { if (_currentPageIndex > 0) { _currentPageIndex--; RenderPreview(); } }
    /// <summary>
    /// Previous and Next stay inside the page range. First and Last jump straight to the ends.
    /// </summary>
    private void NextPageClick(object sender, RoutedEventArgs e) { if (_currentPageIndex < GetPageCount() - 1) { _currentPageIndex++; RenderPreview(); } }
    private void FirstPageClick(object sender, RoutedEventArgs e) { _currentPageIndex = 0; RenderPreview(); }
    private void LastPageClick(object sender, RoutedEventArgs e) { _currentPageIndex = GetPageCount() - 1; RenderPreview(); }
    /// <summary>
    /// The toolbar zoom steps are 0.1, applied around the centre of the viewport and clamped in
    /// `ApplyZoomAt`.
    /// </summary>
    private void ZoomOutClick(object sender, RoutedEventArgs e) => ApplyZoom(_zoomFactor - 0.1);
    private void ZoomResetClick(object sender, RoutedEventArgs e) => ApplyZoom(1.0);
    private void ZoomInClick(object sender, RoutedEventArgs e) => ApplyZoom(_zoomFactor + 0.1);
    private void FitWidthClick(object sender, RoutedEventArgs e) => FitWidth();
    private void FitPageClick(object sender, RoutedEventArgs e) => FitPage();
    private void ScrollLeftClick(object sender, RoutedEventArgs e) => ScrollToAbsoluteLeft();
    private void ScrollOriginClick(object sender, RoutedEventArgs e) => ScrollToPageOrigin();
}
