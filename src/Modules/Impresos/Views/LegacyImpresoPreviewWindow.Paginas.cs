/*
 * Builds the side panel of the print preview and draws the current page onto a canvas.
 * RenderPreview clamps the page index, clears the canvas and draws the page in a fixed order:
 * frame, watermark, type-specific layout, then the rectificative mention. It finishes by
 * refreshing the page, paper, zoom and details texts. GetPageCount and DrawLegacyPreviewByType
 * test the layouts in the same order, so the page count matches what is drawn. Classic ALBCLI
 * pages are built once into _albCliPageCache, and each page's values and lines are exposed through
 * override fields only while that page is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Impresos.Views;

/// <summary>
/// Vista previa grafica de impresos: dibuja las paginas y permite zoom/navegacion.
/// </summary>
public sealed partial class LegacyImpresoPreviewWindow : Window
{
    /// <summary>
    /// Stacks an optional client card, the action heading, the five caller-supplied buttons in the
    /// given order and a collapsible details box, all inside a bordered ScrollViewer.
    /// </summary>
    private Control ConstruirPanelAcciones(Button pdf, Button print, Button imprimirDirecta, Button correo, Button csv)
    {
        var panel = new StackPanel { Margin = new Thickness(14) };

        // The card is built only when a non-blank code is resolved; otherwise the panel starts
        // directly with the action heading.
        var codCliente = ResolverCodClienteEfectivo();
        if (!string.IsNullOrWhiteSpace(codCliente))
        {
            string? nombreCliente = null;
            // Any failure while reading the client summary is swallowed, so the card still
            // appears, showing only the code without a name line.
            try
            {
                var repo = new SolvaDor.Modules.Correo.Repositories.AccessDestinatariosClienteRepository();
                nombreCliente = repo.ObtenerFichaResumen(codCliente)?.Nombre;
            }
            catch { }

            var clientePanel = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = LanguageService.T("Impresos.Preview.Panel.Cliente", "Cliente"),
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138))
                    },
                    new TextBlock
                    {
                        Text = codCliente,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138))
                    }
                }
            };
            // The name line is added only when the lookup returned a non-blank name.
            if (!string.IsNullOrWhiteSpace(nombreCliente))
            {
                clientePanel.Children.Add(new TextBlock
                {
                    Text = nombreCliente,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 0, 0, 14),
                Child = clientePanel
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Impresos.Preview.Panel.Acciones", "Acciones"),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            Margin = new Thickness(0, 0, 0, 10)
        });
        panel.Children.Add(pdf);
        panel.Children.Add(print);
        panel.Children.Add(imprimirDirecta);
        panel.Children.Add(correo);
        panel.Children.Add(csv);

        // Detalles técnicos plegables, disponibles para diagnóstico.
        var verDetalles = LanguageService.T("Impresos.Preview.Panel.VerDetalles", "Ver detalles técnicos ▶");
        var ocultarDetalles = LanguageService.T("Impresos.Preview.Panel.OcultarDetalles", "Ocultar detalles técnicos ▼");
        // The toggle button and the bordered box share one state: each click flips the box's
        // visibility and swaps the label between the two localized texts.
        var detallesToggle = new Button
        {
            Content = verDetalles,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            FontSize = 11,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 18, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // Hidden at start with a fixed height of 320, so long _infoText content scrolls inside the
        // box instead of stretching the panel.
        var detallesScroll = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(6),
            IsVisible = false,
            Height = 320,
            Child = new ScrollViewer { Content = _infoText }
        };
        detallesToggle.Click += (_, _) =>
        {
            detallesScroll.IsVisible = !detallesScroll.IsVisible;
            detallesToggle.Content = detallesScroll.IsVisible ? ocultarDetalles : verDetalles;
        };
        panel.Children.Add(detallesToggle);
        panel.Children.Add(detallesScroll);

        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Child = new ScrollViewer { Content = panel }
        };

        return border;
    }

    /// <summary>
    /// Creates a full-width, left-aligned action button; Color.Parse throws if colorFondo is not a
    /// parseable color string, so callers must pass valid values.
    /// </summary>
    private static Button CrearBotonAccion(string texto, string colorFondo)
    {
        return new Button
        {
            Content = texto,
            Background = new SolidColorBrush(Color.Parse(colorFondo)),
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 11),
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
    }

    private string ResolverCodClienteEfectivo()
    {
        // Combines _codCliente with the value found under the CodCliente, Cliente, CodProveedor or
        // Proveedor parameter, so supplier keys can also fill the client card.
        return FirstNonEmpty(_codCliente, GetValueFromParameters("CodCliente", "Cliente", "CodProveedor", "Proveedor"));
    }

    private void RenderPreview()
    {
        // Canvas size is updated before anything is drawn, so the shapes added below use the
        // current dimensions.
        UpdateCanvasSize();

        var pageCount = GetPageCount();
        // The index is clamped against the freshly computed count; for example, index 5 with 3
        // pages becomes 2.
        if (_currentPageIndex < 0)
            _currentPageIndex = 0;
        if (_currentPageIndex >= pageCount)
            _currentPageIndex = pageCount - 1;

        // Every render adds new children, so the old ones are removed first; otherwise pages would
        // stack on top of each other.
        _pageCanvas.Children.Clear();
        DibujarPaginaCompleta(_currentPageIndex, pageCount);

        _pageInfoText.Text = $"Página {_currentPageIndex + 1}/{pageCount}";
        _paperInfoText.Text = "Papel: " + GetPaperDescription();
        // P0 shows the factor as a whole percentage; for example, 1.5 is shown as 150%.
        _zoomInfoText.Text = $"Zoom: {_zoomFactor:P0}";
        _infoText.Text = BuildInfoText(pageCount);
    }

    private int GetPageCount()
    {
        // Both short and divided ALBCLI layouts paginate lines from GetLineas. For example, 25
        // lines at 10 per page gives ceil(2.5) = 3 pages, and no lines still gives 1 page.
        if (UsaLayoutClasicoAlbCliCorto() || UsaLayoutClasicoAlbCliDiv())
        {
            var total = GetLineas().Count;
            if (total <= 0) return 1;
            var perPage = UsaLayoutClasicoAlbCliCorto() ? CalcularLineasPorPaginaAlbCliCorto() : _linesPerPage;
            // perPage is floored at 1 so the division can never be by zero.
            return Math.Max(1, (int)Math.Ceiling(total / (double)Math.Max(1, perPage)));
        }

        var genericPages = GetGenericPageCount();
        // The Access runtime check comes before the classic ALBCLI check, in the same order as
        // DrawLegacyPreviewByType, so a runtime page keeps the generic count.
        if (TryEnsureAccessRuntimePage())
            return genericPages;

        if (UsaLayoutClasicoAlbCli())
            return Math.Max(1, GetAlbCliPages().Count);

        return genericPages;
    }

    private string GetPaperDescription()
    {
        // N0 rounds the millimetres to whole numbers, giving for example "(210 x 297 mm)".
        return $"{_paper.DisplayName} {_paper.OrientationText} ({_pageWidthMm:N0} x {_pageHeightMm:N0} mm)";
    }

    private static int CalcularLineasPorPagina(PaperInfo paper)
    {
        // Height minus 95 mm, floored at 80, is divided by 7 and then clamped. For example, 297 mm
        // gives 202 / 7 = 28, clamped to 18; 148 mm is raised to 80, giving 11. Because of the
        // floor at 80, results always fall between 11 and 18.
        var n = (int)Math.Floor(Math.Max(80, paper.HeightMm - 95) / 7.0);
        return Math.Max(6, Math.Min(18, n));
    }

    private static double CalcularEscalaVistaPrevia(PaperInfo paper)
    {
        var alto = 3.25;
        // Wider paper gets a smaller scale. For example, a 297 mm wide landscape sheet gets 2.55,
        // 260 mm gets 2.85 and a 210 mm portrait sheet gets 3.25.
        if (paper.WidthMm >= 290) return 2.55;
        if (paper.WidthMm >= 250) return 2.85;
        return alto;
    }

    private void DibujarPaginaCompleta(int pageIndex, int pageCount)
    {
        // Canvas children are drawn in the order they are added, so the frame and watermark go
        // first and end up under the layout, and the mention goes last, on top.
        DrawPageFrame();
        DrawLegacyPreviewByType(pageIndex, pageCount);
        DibujarMencionRectificativa();
    }

    /// <summary>
    /// Dibuja la mencion rectificativa/rectificada: titulares opcionales a la altura
    /// indicada por MencionYmm y textos pequenos al pie de la pagina.
    /// </summary>
    private void DibujarMencionRectificativa()
    {
        var mencion = LeerValorDeTexto("MencionRectificativa");
        var rectificada = LeerValorDeTexto("MencionRectificada");
        // Returns without drawing anything when both texts are empty after trimming.
        if (mencion.Length == 0 && rectificada.Length == 0) return;

        var textoTitulares = new List<(string Titular, string Texto)>();
        if (mencion.Length > 0)
            textoTitulares.Add((LeerValorDeTexto("MencionRectificativaTitular"), mencion));
        if (rectificada.Length > 0)
            textoTitulares.Add((LeerValorDeTexto("MencionRectificadaTitular"), rectificada));
        var margenLateral = MargenLateralDeLaMencionMm();
        // The available width is the page width minus the side margin and 8 mm, never less than 20
        // mm.
        var anchoMencion = Math.Max(20, _pageWidthMm - margenLateral - 8);

        var anclaYMm = LeerMencionYmm();
        if (anclaYMm is { } yManual)
        {
            // The i-th headline is placed 5 mm above the previous one, and never above 4 mm. An
            // empty headline is skipped but still uses its slot, so the second headline keeps its
            // 5 mm offset.
            for (var i = 0; i < textoTitulares.Count; i++)
            {
                var titular = textoTitulares[i].Titular;
                if (titular.Length == 0) continue;
                AddText(titular, margenLateral,
                    Math.Max(4, yManual - i * 5),
                    11, true, Brushes.Black, false, anchoMencion);
            }
        }

        // Texto muy pequeno, fijo en los bajos de la pagina.
        for (var i = 0; i < textoTitulares.Count; i++)
        {
            // Footer lines are stacked upwards from 6 mm above the bottom edge. With two entries,
            // the first goes at height minus 8.6 mm and the second at height minus 6 mm, so the
            // first sits above the second.
            double yMm = 6 + (textoTitulares.Count - 1 - i) * 2.6;
            AddText(textoTitulares[i].Texto, margenLateral,
                Math.Max(4, _pageHeightMm - yMm),
                6, true, Brushes.Black, false, anchoMencion);
        }
    }

    private double MargenLateralDeLaMencionMm()
        => SolvaDor.Modules.Impresos.Engine.PosicionMencionLegal.MargenLateralDeLaMencionMm(_definition as SolvaDor.Modules.Impresos.Models.LegacyImpresoDefinition);

    /// <summary>
    /// Altura en mm de los titulares de la mencion; null si no se indica o no es numerica.
    /// </summary>
    private double? LeerMencionYmm()
    {
        // Parsed with the invariant culture and NumberStyles.Any, so a dot is the decimal
        // separator; "12.5" gives 12.5, while a comma is read as a group separator.
        var texto = LeerValorDeTexto("MencionYmm");
        if (texto.Length == 0) return null;
        return double.TryParse(texto, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    private string LeerValorDeTexto(string clave)
    {
        // A missing dictionary, a missing key or a null value all give an empty string; any other
        // value is converted with the invariant culture and trimmed.
        if (_values == null) return "";
        if (!_values.TryGetValue(clave, out var v) || v == null) return "";
        return (Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
    }

    private void DrawPageFrame()
    {
        // Outlines the whole page with a 0.25-thick rectangle, then draws the watermark, so both
        // end up under the content drawn afterwards.
        AddRect(0, 0, _pageWidthMm, _pageHeightMm, Brushes.Black, 0.25);
        DibujarMarcaDeAgua();
    }

    /// <summary>
    /// Marca de agua del documento, rotada alrededor de su centro.
    /// </summary>
    private void DibujarMarcaDeAgua()
    {
        var texto = LeerMarcaDeAgua();
        if (texto.Length == 0)
            return;

        // A null trace means nothing is drawn, even when the text is not empty.
        var traza = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.MarcaDeAguaDocumento
            .Trazar(texto, _pageWidthMm, _pageHeightMm);
        if (traza is null)
            return;

        // Captura: en mm, en el espacio de página, un único comando.
        if (_captureOnly)
        {
            // In capture mode the watermark is recorded as one command in page millimetres, with
            // its font size in points and its angle. Nothing is added to the canvas.
            _captureCommands!.Add(new PreviewDrawCommand("MarcaDeAgua", texto,
                traza.BaseXMm, traza.BaseYMm, 0, 0, 0, 0, traza.TamanoFuentePuntos,
                false, false, 0, false, null, 100d, traza.AnguloGrados));
            return;
        }

        // Millimetre measures are multiplied by the render scale to get canvas units. The width
        // gets 6% extra and the height is 1.25 times the font size, so the non-wrapping text fits
        // inside its fixed box.
        var renderScale = GetRenderScale();
        var fontPx = traza.TamanoFuenteMm * renderScale;
        var ancho = traza.AnchoTextoMm * renderScale * 1.06;
        var alto = fontPx * 1.25;

        // Un TextBlock con la cadena entera, rotado alrededor de su centro.
        var watermark = new TextBlock
        {
            Text = texto,
            FontSize = fontPx,
            FontWeight = FontWeight.Regular,
            FontFamily = new FontFamily("Arial"),
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xA0, 0xA0)),
            Width = ancho,
            Height = alto,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            RenderTransform = new Avalonia.Media.RotateTransform(-traza.AnguloGrados)
        };
        // RenderTransform rotates about the control's centre by default, so the box is positioned
        // by subtracting half its size from the traced centre; the text then turns about that
        // point.
        Canvas.SetLeft(watermark, traza.CentroXMm * renderScale - (ancho / 2.0));
        Canvas.SetTop(watermark, traza.CentroYMm * renderScale - (alto / 2.0));
        _pageCanvas.Children.Add(watermark);
    }

    /// <summary>
    /// Texto de la marca de agua tomado de la clave MarcaDeAgua de los valores.
    /// </summary>
    private string LeerMarcaDeAgua()
    {
        // Same reading rules as LeerValorDeTexto: a missing dictionary, key or null value gives an
        // empty string, otherwise the value is converted with the invariant culture and trimmed.
        if (_values == null) return "";
        if (!_values.TryGetValue("MarcaDeAgua", out var v) || v == null) return "";
        return (Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
    }

    private void DrawLegacyPreviewByType(int pageIndex, int pageCount)
    {
        // Checks run from the most specific layout to the generic one and must stay in the same
        // order as in GetPageCount, or the counter and the drawn page would disagree.
        if (UsaLayoutClasicoAlbCliCorto())
        {
            DrawClassicAlbCliCorto(pageIndex, pageCount);
            return;
        }
        if (UsaLayoutClasicoAlbCliDiv())
        {
            DrawClassicAlbCliDiv(pageIndex, pageCount);
            return;
        }
        if (TryEnsureAccessRuntimePage())
        {
            DrawGenericLegacyPage(pageIndex, pageCount);
            return;
        }
        if (UsaLayoutClasicoAlbCli())
        {
            DrawClassicAlbCli(pageIndex, pageCount);
            return;
        }

        DrawGenericLegacyPage(pageIndex, pageCount);
    }

    private void DrawClassicAlbCli(int pageIndex, int pageCount)
    {
        var paginasClasicas = GetAlbCliPages();
        // When no page was built, a not-found message with the file name is shown, followed by
        // _albCliStatus if it is set; that status may carry the error message from GetAlbCliPages.
        if (paginasClasicas.Count == 0)
        {
            DrawPageFrame();
            var file = Path.GetFileName(_path);
            AddText($"No se han encontrado documentos para \"{file}\".", 10, 20, 8, true, Brushes.DarkRed);
            if (!string.IsNullOrWhiteSpace(_albCliStatus))
                AddText(_albCliStatus, 10, 28, 6, false, Brushes.DarkSlateGray);
            return;
        }
        // Clamps the index to the cached list, because the list and the requested index may differ
        // in length.
        if (pageIndex < 0) pageIndex = 0;
        if (pageIndex >= paginasClasicas.Count) pageIndex = paginasClasicas.Count - 1;

        var ctx = paginasClasicas[pageIndex];
        // While this page is drawn, the overrides supply this page's values and lines; the finally
        // block clears them even on the early return or on an exception.
        _pageValuesOverride = ctx.Values;
        _pageLinesOverride = ctx.PageLines;
        try
        {
            DrawRepeatedHeader(ctx.DocumentPageIndex, ctx.DocumentPageCount);
            DrawLinesTable(ctx.PageLines);

            // Only a document's last page gets the final totals; every other page gets a running
            // subtotal instead.
            if (ctx.IsLastDocumentPage)
            {
                DrawFinalTotals();
                return;
            }
            DrawSumaYSigueAlbCli(ctx);
        }
        finally
        {
            _pageValuesOverride = null;
            _pageLinesOverride = null;
        }
    }

    /// <summary>
    /// Suma y sigue de ALBCLI: acumula las líneas del documento hasta el final
    /// de la página actual.
    /// </summary>
    private void DrawSumaYSigueAlbCli(AlbCliPageContext ctx)
    {
        var total = 0m;
        var limiteLineas = Math.Min(ctx.AllLines.Count, (ctx.DocumentPageIndex + 1) * Math.Max(1, _linesPerPage));
        foreach (var linea in ctx.AllLines.Take(limiteLineas))
            total += ParseDecimal(GetLineVal(linea, "Total", "TotalLinea", "Importe", "ImporteLinea"));
        // The boxes and texts use fixed millimetre positions, not positions derived from
        // _pageHeightMm.
        AddRoundBox(5, 252, 199, 14);
        AddText("Suma y sigue", 150, 256, 9, true, null);
        AddText(FormatNum(total.ToString(System.Globalization.CultureInfo.CurrentCulture), 2), 188, 256, 9, true, null, true, 16);
        AddRoundBox(5, 270, 199, 9);
        AddText("Continúa en la página siguiente...", 8, 274, 7, true, null);
    }

    /// <summary>
    /// Calcula una sola vez las páginas de todos los documentos (cabeceras, líneas
    /// y paginación) y las guarda en caché.
    /// </summary>
    private List<AlbCliPageContext> GetAlbCliPages()
    {
        // The first result is kept for good, whether it is empty or partial after an error, so
        // later calls return the same list without reading again.
        if (_albCliPageCache != null)
            return _albCliPageCache;

        var pages = new List<AlbCliPageContext>();
        try
        {
            var specXmlDoc = GetDocumentSpec();
            if (specXmlDoc == null) return pages;

            var headers = LoadDocumentHeaders(specXmlDoc);
            var linesPerPage = Math.Max(1, _linesPerPage);
            // The counter counts headers, not pages, so the loop stops at the 251st document
            // whatever its page count.
            const int maxPages = 250;
            var documentsRead = 0;

            foreach (var header in headers)
            {
                documentsRead++;
                if (documentsRead > maxPages)
                    break;

                var lines = LoadDocumentLines(specXmlDoc, header);

                // ALBCLI: la cabecera del documento expone el acumulado total (total bruto)
                decimal acumTotal = 0m;
                // The line totals are added up and the sum is written into the header under three
                // keys, so the header's fields can show the document's gross total.
                foreach(var ln in lines)
                {
                    acumTotal += ParseDecimal(GetLineVal(ln, "Total", "TotalLinea", "Importe", "ImporteLinea"));
                }
                SetValue(header, "TotalBrut", acumTotal);
                SetValue(header, "TOTAL", acumTotal);
                SetValue(header, "ImpBruto", acumTotal);

                // A document with no lines still gets one empty page. For example, 25 lines at 10
                // per page gives 3 pages holding 10, 10 and 5 lines.
                var headerPageCount = Math.Max(1, (int)Math.Ceiling(lines.Count / (double)linesPerPage));

                for (var headerPageIndex = 0; headerPageIndex < headerPageCount; headerPageIndex++)
                {
                    var pageLines = lines.Skip(headerPageIndex * linesPerPage).Take(linesPerPage).ToList();
                    // Each page context gets the full line list as well as its own slice, which
                    // DrawSumaYSigueAlbCli needs for its running subtotal.
                    pages.Add(new AlbCliPageContext(header, lines, pageLines, headerPageIndex, headerPageCount));
                }
            }

            _albCliStatus = $"{specXmlDoc.DisplayName}: cabeceras={headers.Count}, páginas generadas={pages.Count}";
        }
        catch (Exception ex)
        {
            // On an exception the pages built so far are kept and cached, and the message is
            // stored for DrawClassicAlbCli to show.
            _albCliStatus = "Documento ERROR: " + ex.Message;
        }

        _albCliPageCache = pages;
        return _albCliPageCache;
    }
}
