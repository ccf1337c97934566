/*
 * Resolves the text a layout field should print and draws text, lines, rectangles, rounded boxes,
 * images and QR codes for a page preview. Field text comes from Val, which looks in
 * _pageValuesOverride before _values, and row data comes from GetLineas. Every drawing method
 * checks _captureOnly first: when it is set, the method appends a PreviewDrawCommand with raw
 * millimetre values to _captureCommands; otherwise it multiplies those values by GetRenderScale
 * and adds an Avalonia control to _pageCanvas. _modoBorrador removes fills from rectangles and
 * boxes and makes AddImage skip drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.IO.Compression;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Skia;
using Avalonia.VisualTree;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Services;
using SolvaDor.Modules.Impresos.Renderers;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Data;
using SkiaSharp;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow : Window
{
    /// <summary>
    /// Shape names produce no text, so boxes and lines are not printed as labels. Otherwise the
    /// leading '@' or '=' and surrounding brackets are stripped to form a lookup key, tried as
    /// written and with spaces removed. For example "[Total Neto]" looks up "Total Neto" and then
    /// "TotalNeto". If neither has a non-blank value, the trimmed original text (brackets included)
    /// is returned, not the stripped key.
    /// </summary>
    private string ResolveGenericPrintableText(string text, string name)
    {
        string raw = (text ?? string.Empty).Trim();
        string nm = (name ?? string.Empty).Trim();

        // A blank text falls back to the element name, so a field with only a name can still
        // resolve a value.
        if (string.IsNullOrWhiteSpace(raw))
            raw = nm;

        if (IsInternalShapeName(raw) || IsInternalShapeName(nm))
            return string.Empty;

        string key = raw.TrimStart('@', '=').Trim('[', ']').Trim();

        if (!string.IsNullOrWhiteSpace(key))
        {
            string resolved = Val(key, key.Replace(" ", ""));
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;
        }

        return raw;
    }

    /// <summary>
    /// The match ignores case, so names such as "CUADRO1", "linea2" or "LineH" all count as shapes.
    /// A blank value returns false, so an empty name never suppresses text.
    /// </summary>
    private static bool IsInternalShapeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.StartsWith("Cuadro", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("Linea", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("Line", StringComparison.OrdinalIgnoreCase)
            || value.Equals("lineaH", StringComparison.OrdinalIgnoreCase)
            || value.Equals("lineaV", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names are tried in order against public instance properties, ignoring case. The first name
    /// that matches a property decides the result: if its getter throws, null is returned and later
    /// names are not tried. Null also means no name matched.
    /// </summary>
    private static object GetPropertyValue(object obj, params string[] names)
    {
        foreach (var name in names)
        {
            var prop = obj.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (prop != null)
            {
                try
                {
                    return prop.GetValue(obj);
                }
                catch
                {
                    return null;
                }
            }
        }

        return null;
    }

    private static IEnumerable GetEnumerableProperty(object obj, params string[] names)
    {
        // Any value that is not IEnumerable comes back as null. A string property is IEnumerable,
        // so it is returned as a sequence of characters.
        return GetPropertyValue(obj, names) as IEnumerable;
    }

    /// <summary>
    /// Reads a numeric property of unknown type. Invariant parsing is tried before current-culture
    /// parsing, so "1.5" parses as 1.5 even under a comma-decimal culture. Invariant parsing allows
    /// no thousands separator, so a string like "1,5" falls through to current-culture parsing.
    /// </summary>
    private static double TryGetDouble(object obj, double fallback, params string[] names)
    {
        object raw = GetPropertyValue(obj, names);

        if (raw == null)
            return fallback;

        if (raw is double d)
            return d;

        if (raw is float f)
            return f;

        if (raw is int i)
            return i;

        if (raw is long l)
            return l;

        if (raw is decimal m)
            return (double)m;

        // Types not matched above, such as short, byte or string, reach this point as invariant
        // text, so a short 12 becomes "12" and parses as 12.
        string txt = Convert.ToString(raw, CultureInfo.InvariantCulture);

        if (double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            return parsed;

        if (double.TryParse(txt, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
            return parsed;

        return fallback;
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case. Integer text is tried next,
    /// where any non-zero value means true: "-1" gives true and "0" gives false. Text such as "yes"
    /// returns the fallback.
    /// </summary>
    private static bool TryGetBool(object obj, bool fallback, params string[] names)
    {
        object raw = GetPropertyValue(obj, names);

        if (raw == null)
            return fallback;

        if (raw is bool b)
            return b;

        string txt = Convert.ToString(raw, CultureInfo.InvariantCulture);

        if (bool.TryParse(txt, out bool parsedBool))
            return parsedBool;

        if (int.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out int parsedInt))
            return parsedInt != 0;

        return fallback;
    }

    /// <summary>
    /// The six values are rescaled only when the largest non-NaN one exceeds 400. Above 3000 every
    /// value is divided by 40, otherwise by 10. For example, a width of 2100 makes the divisor 10,
    /// so the width becomes 210. If all six are NaN the maximum is 0 and nothing changes. x and y
    /// are divided without a NaN check because NaN divided by anything stays NaN.
    /// </summary>
    private static void NormalizeCoordinates(ref double x, ref double y, ref double x2, ref double y2, ref double width, ref double height)
    {
        double maxValue = new[] { x, y, x2, y2, width, height }
            .Where(v => !double.IsNaN(v))
            .DefaultIfEmpty(0)
            .Max();

        if (maxValue <= 400)
            return;

        double divider = maxValue > 3000 ? 40.0 : 10.0;

        x /= divider;
        y /= divider;

        if (!double.IsNaN(x2)) x2 /= divider;
        if (!double.IsNaN(y2)) y2 /= divider;
        if (!double.IsNaN(width)) width /= divider;
        if (!double.IsNaN(height)) height /= divider;
    }

    private static string ToText(object value)
    {
        // A null value gives an empty string. Numbers use the current culture's decimal separator.
        return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// value must not be null. An empty needle matches any value, and an empty needle list returns
    /// false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (value.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private List<Dictionary<string, object>> GetLineas()
    {
        // A non-null override wins even when it is empty, so page-specific rows fully replace the
        // shared "__Lineas" entry.
        if (_pageLinesOverride != null)
            return _pageLinesOverride;

        var lineas = new List<Dictionary<string, object>>();

        if (!_values.TryGetValue("__Lineas", out object raw) || raw == null)
            return lineas;

        // Strings are excluded because a string is IEnumerable and would otherwise be read as rows
        // of characters.
        if (raw is IEnumerable en && !(raw is string))
        {
            foreach (var item in en)
            {
                if (item == null)
                    continue;

                // An existing Dictionary<string, object> is added as-is and keeps its own key
                // comparer, so lookups on it may be case-sensitive. Copied rows built below ignore
                // case instead.
                if (item is Dictionary<string, object> dict)
                {
                    lineas.Add(dict);
                    continue;
                }

                // Keys are copied into a case-insensitive dictionary, so keys that differ only in
                // case collapse and the last one wins. A null key is skipped, and a key whose
                // ToString returns null becomes the empty key.
                if (item is IDictionary idict)
                {
                    var nd = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                    foreach (var k in idict.Keys)
                    {
                        if (k != null)
                            nd[k.ToString() ?? string.Empty] = idict[k];
                    }

                    lineas.Add(nd);
                    continue;
                }

                // Any other object is flattened into its readable, non-indexed public properties.
                // A getter that throws is skipped, and an object with no readable property adds no
                // row.
                var props = item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var ad = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                foreach (var p in props)
                {
                    if (!p.CanRead || p.GetIndexParameters().Length != 0)
                        continue;

                    try
                    {
                        ad[p.Name] = p.GetValue(item);
                    }
                    catch
                    {
                    }
                }

                if (ad.Count > 0)
                    lineas.Add(ad);
            }
        }

        return lineas;
    }

    /// <summary>
    /// The first key that is present with a non-null value wins, even if it converts to an empty
    /// string. Val behaves differently because it skips blank values.
    /// </summary>
    private string GetLineVal(Dictionary<string, object> linea, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (linea.TryGetValue(key, out object raw) && raw != null)
                return Convert.ToString(raw, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        return string.Empty;
    }

    private string Val(params string[] keys)
    {
        return Val(keys, string.Empty);
    }

    /// <summary>
    /// The override is searched for all keys before _values is searched, so any non-blank override
    /// value beats every base value regardless of key order. With keys A and B, an override where A
    /// is "" and B is "y", and a base where A is "x", the result is "y". Blank values are skipped
    /// in both sources.
    /// </summary>
    private string Val(string[] keys, string fallback)
    {
        if (_pageValuesOverride != null)
        {
            foreach (var key in keys)
            {
                if (_pageValuesOverride.TryGetValue(key, out object rawOverride) && rawOverride != null)
                {
                    string valueOverride = Convert.ToString(rawOverride, CultureInfo.CurrentCulture) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(valueOverride))
                        return valueOverride;
                }
            }
        }

        foreach (var key in keys)
        {

            if (_values.TryGetValue(key, out object raw) && raw != null)
            {
                string value = Convert.ToString(raw, CultureInfo.CurrentCulture) ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }

        return fallback;
    }

    private string Val(string key, string key2, string key3 = "", string fallback = "")
    {
        // Blank keys are dropped, so the default empty key3 is never looked up.
        return Val(new[] { key, key2, key3 }.Where(k => !string.IsNullOrWhiteSpace(k)).ToArray(), fallback);
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture, and the '/' in the output format is replaced by
    /// that culture's date separator. Text that does not parse keeps everything before its first
    /// space, so a value with a trailing time part loses the time.
    /// </summary>
    private static string FechaCorta(string value)
    {
        if (DateTime.TryParse(value, out DateTime dt))
            return dt.ToString("dd/MM/yyyy");

        int idx = value.IndexOf(' ');

        if (idx > 0)
            return value.Substring(0, idx);

        return value;
    }

    /// <summary>
    /// The current culture is tried first and the invariant culture only when that parse fails, so
    /// text that is valid in both cultures takes the current-culture meaning. Unparseable text
    /// gives 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal d))
            return d;

        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            return d;

        return 0m;
    }

    private static string FormatNum(string value, int decimals = 2, bool blankIfZero = false)
    {
        decimal d = ParseDecimal(value);

        // Text that parses to zero is formatted only when it is literally "0", "0,00" or "0.00".
        // Other zero-valued or unparseable text, such as "0.000" or "abc", is returned unchanged
        // and ignores blankIfZero. A non-zero value like 1234.5 becomes grouped text with two
        // decimals in the current culture.
        if (d != 0m || value.Trim() == "0" || value.Trim() == "0,00" || value.Trim() == "0.00")
        {
            if (blankIfZero && d == 0m)
                return string.Empty;

            return d.ToString("N" + decimals, CultureInfo.CurrentCulture);
        }

        return value;
    }

    private bool AddImage(string source, double xMm, double yMm, double widthMm, double heightMm, double opacityPercent = 100d)
    {
        // In draft mode the image counts as drawn without being loaded.
        if (_modoBorrador)
            return true;

        // An unresolved or missing file returns false, so the caller can react to a missing asset.
        string path = ResolveLegacyAssetPath(source);

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        // Opacity is taken as a percentage, for example 150 becomes 100 and then 1.0 on the Image
        // control.
        double safeOpacity = Math.Clamp(opacityPercent, 0.0, 100.0);

        if (_captureOnly)
        {
            try
            {
                // The file is decoded and re-encoded through Bitmap.Save, so the capture command
                // carries the image bytes instead of a path.
                byte[] bytes = File.ReadAllBytes(path);
                using var ms = new MemoryStream(bytes);
                using var bmp = new Bitmap(ms);
                using var pngStream = new MemoryStream();
                bmp.Save(pngStream);

                _captureCommands.Add(new PreviewDrawCommand(
                    "Image",
                    string.Empty,
                    xMm,
                    yMm,
                    0,
                    0,
                    widthMm,
                    heightMm,
                    0,
                    false,
                    false,
                    0,
                    false,
                    pngStream.ToArray(),
                    safeOpacity));
            }
            catch (Exception)
            {
                // If decoding fails during capture, an unfilled Rect with the same bounds is
                // recorded in the image's place and the method still returns true.
                _captureCommands.Add(new PreviewDrawCommand(
                    "Rect",
                    string.Empty,
                    xMm,
                    yMm,
                    0,
                    0,
                    widthMm,
                    heightMm,
                    0,
                    false,
                    false,
                    0,
                    false,
                    null,
                    100d));
            }

            return true;
        }

        // On screen any load failure returns false and adds nothing to the canvas.
        try
        {

            double renderScale = GetRenderScale();

            byte[] bytes = File.ReadAllBytes(path);
            using var ms = new MemoryStream(bytes);

            var img = new Image
            {
                Source = new Bitmap(ms),
                Width = widthMm * renderScale,
                Height = heightMm * renderScale,
                Stretch = Stretch.Fill,
                Opacity = safeOpacity / 100.0
            };

            Canvas.SetLeft(img, xMm * renderScale);
            Canvas.SetTop(img, yMm * renderScale);

            _pageCanvas.Children.Add(img);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike AddImage, this has no draft-mode check, so QR codes are drawn in draft mode too.
    /// Blank content or any exception returns false. The code is drawn as a square with side
    /// ladoMm.
    /// </summary>
    private bool AddQrImage(string contenido, double xMm, double yMm, double ladoMm)
    {
        if (string.IsNullOrWhiteSpace(contenido))
            return false;

        try
        {
            var bitmap = LegacyQrBitmapGenerator.Generar(contenido, ladoMm);

            if (_captureOnly)
            {
                using var pngStream = new MemoryStream();
                bitmap.Save(pngStream);

                _captureCommands.Add(new PreviewDrawCommand(
                    "Image",
                    string.Empty,
                    xMm,
                    yMm,
                    0,
                    0,
                    ladoMm,
                    ladoMm,
                    0,
                    false,
                    false,
                    0,
                    false,
                    pngStream.ToArray()));

                return true;
            }

            double renderScale = GetRenderScale();

            var img = new Image
            {
                Source = bitmap,
                Width = ladoMm * renderScale,
                Height = ladoMm * renderScale,
                Stretch = Stretch.Fill
            };

            Canvas.SetLeft(img, xMm * renderScale);
            Canvas.SetTop(img, yMm * renderScale);

            _pageCanvas.Children.Add(img);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Surrounding quotes are removed first. A rooted path is returned only if it exists, with no
    /// fallback search by file name. A relative name is tried against a fixed list of folders: the
    /// folder of _path, the active company's listings folder, WELBEVIO_Listados and Listados under
    /// the current and base directories, Listados three and four levels above the base directory,
    /// and Samples/Legacy. Except under Samples/Legacy, each folder is tried with the full relative
    /// text and then with the bare file name. The first existing file wins, and null means none
    /// exists.
    /// </summary>
    private string ResolveLegacyAssetPath(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return null;

        string t = source.Trim().Trim('"', '\'');

        if (string.IsNullOrWhiteSpace(t))
            return null;

        if (System.IO.Path.IsPathRooted(t))
            return System.IO.File.Exists(t) ? t : null;

        // When the company lookup returns null, the normal folder search still runs.
        if (AnagramaDeLaEmpresa.EsElAnagrama(t))
        {
            var propio = AnagramaDeLaEmpresa.PropioDeLaEmpresaActiva();
            if (propio != null)
                return propio;
        }

        string nombre = System.IO.Path.GetFileName(t);
        string imporginalDir = System.IO.Path.GetDirectoryName(_path);
        string baseDir = AppContext.BaseDirectory;
        string curDir = Directory.GetCurrentDirectory();
        string repoRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", ".."));
        string repoRootLevel5 = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));

        var candidates = new[]
        {
            imporginalDir == null ? string.Empty : System.IO.Path.Combine(imporginalDir, t),
            imporginalDir == null ? string.Empty : System.IO.Path.Combine(imporginalDir, nombre),
            AppSession.HasCompany ? System.IO.Path.Combine(AppSession.RutaListadosEmpresa, t) : string.Empty,
            AppSession.HasCompany ? System.IO.Path.Combine(AppSession.RutaListadosEmpresa, nombre) : string.Empty,
            System.IO.Path.Combine(curDir, "WELBEVIO_Listados", t),
            System.IO.Path.Combine(curDir, "WELBEVIO_Listados", nombre),
            System.IO.Path.Combine(baseDir, "WELBEVIO_Listados", t),
            System.IO.Path.Combine(baseDir, "WELBEVIO_Listados", nombre),
            System.IO.Path.Combine(curDir, "Listados", t),
            System.IO.Path.Combine(curDir, "Listados", nombre),
            System.IO.Path.Combine(baseDir, "Listados", t),
            System.IO.Path.Combine(baseDir, "Listados", nombre),
            System.IO.Path.Combine(repoRoot, "Listados", t),
            System.IO.Path.Combine(repoRoot, "Listados", nombre),
            System.IO.Path.Combine(repoRootLevel5, "Listados", t),
            System.IO.Path.Combine(repoRootLevel5, "Listados", nombre),
            System.IO.Path.Combine(curDir, "Samples", "Legacy", t),
            System.IO.Path.Combine(baseDir, "Samples", "Legacy", t),
            System.IO.Path.Combine(repoRoot, "Samples", "Legacy", t),
            System.IO.Path.Combine(repoRootLevel5, "Samples", "Legacy", t)
        };

        // Empty candidates from a missing _path folder or no active company are skipped.
        // GetFullPath collapses the ".." segments before the existence check.
        return candidates
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(System.IO.Path.GetFullPath)
            .FirstOrDefault(System.IO.File.Exists);
    }

    private void AddRuntimeText(LegacyRenderCommand cmd)
    {
        // The font size is clamped to the range 4.5 to 24, so 30 becomes 24 and 3 becomes 4.5.
        double fontSize = Math.Max(4.5, Math.Min(24, cmd.FontSize));

        // The style bits combine, so 9 means bold and underline. Align 1 means right, 2 means
        // centre, and any other value means left.
        bool bold = (cmd.StyleBits & 8) != 0;
        bool italic = (cmd.StyleBits & 4) != 0;
        bool strike = (cmd.StyleBits & 2) != 0;
        bool underline = (cmd.StyleBits & 1) != 0;

        bool alignRight = cmd.Align == 1;
        bool alignCenter = cmd.Align == 2;

        double widthMm = cmd.WidthMm;
        double xMm = cmd.Xmm;

        widthMm = LegacyImpresoTextLayoutHelper.AnchoUtilizableParaTexto(widthMm, fontSize, _scale);

        // Right-aligned text with no usable width gets an 18 mm box that ends at the original x.
        // For example, x 100 gives a box from 82 to 100.
        if (alignRight && widthMm <= 0)
        {
            widthMm = 18;
            xMm -= widthMm;
        }

        AddText(
            NormalizeLegacyPreviewText(cmd.Text),
            xMm,
            cmd.Ymm,
            fontSize,
            bold,
            null,
            alignRight,
            widthMm,
            italic,
            underline,
            strike,
            alignCenter,
            cmd.FontName,
            cmd.ColorIndex);
    }

    /// <summary>
    /// Repairs text whose UTF-8 bytes were read as Latin-1, so "Ã³" becomes "ó". Only text
    /// containing Ã, Â or the replacement character is touched. The strict UTF-8 decoder throws on
    /// invalid byte sequences, so text that was not mis-decoded keeps its original form through the
    /// catch. A blank result also keeps the original text.
    /// </summary>
    private static string NormalizeLegacyPreviewText(string text)
    {
        string value = text ?? string.Empty;
        if (value.Length == 0)
            return string.Empty;

        if (value.Contains('Ã') || value.Contains('Â') || value.Contains('�'))
        {
            try
            {
                byte[] bytes = Encoding.Latin1.GetBytes(value);
                string utf8 = new UTF8Encoding(false, true).GetString(bytes);
                if (!string.IsNullOrWhiteSpace(utf8))
                    return utf8.Replace("�", string.Empty);
            }
            catch
            {
                // Si el texto viene ya corregido o mezclado, se deja tal cual.
            }
        }

        return value;
    }

    /// <summary>
    /// The capture command records the text, position, width, size, bold flag, alignment flags and
    /// colour index. Italic, underline, strike, font name and an explicit brush are not carried
    /// into it.
    /// </summary>
    private void AddText(string text, double xMm, double yMm, double fontSize, bool bold = false, IBrush color = null,
        bool alignRight = false, double widthMm = 0, bool italic = false, bool underline = false, bool strike = false, bool alignCenter = false, string fontName = "Arial", int colorIndex = 0)
    {
        if (_captureOnly)
        {
            _captureCommands.Add(new PreviewDrawCommand(
                "Text",
                text ?? string.Empty,
                xMm,
                yMm,
                0,
                0,
                widthMm,
                0,
                fontSize,
                bold,
                alignRight,
                colorIndex,
                false,
                null,
                100d,
                0,
                alignCenter));

            return;
        }

        // Positions use _scale times _zoomFactor, but the font size below is multiplied by
        // _zoomFactor only.
        double renderScale = GetRenderScale();

        var tb = new TextBlock
        {
            Text = text ?? string.Empty,
            FontSize = fontSize * _zoomFactor,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(fontName) ? "Arial" : fontName),
            Foreground = color ?? (colorIndex == 0 ? Brushes.Black : ResolveColorBrush(colorIndex))
        };

        // Underline takes precedence, so text that has both underline and strike shows only the
        // underline.
        if (underline)
            tb.TextDecorations = TextDecorations.Underline;
        else if (strike)
            tb.TextDecorations = TextDecorations.Strikethrough;

        // With a width the text stays on one line and is cut with an ellipsis. Right alignment
        // only takes effect in this branch.
        if (widthMm > 0)
        {
            tb.Width = widthMm * renderScale;
            tb.TextWrapping = TextWrapping.NoWrap;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;

            if (alignRight)
                tb.TextAlignment = TextAlignment.Right;
            else if (alignCenter)
                tb.TextAlignment = TextAlignment.Center;
            else
                tb.TextAlignment = TextAlignment.Left;
        }
        else if (alignCenter)
        {
            tb.TextAlignment = TextAlignment.Center;
        }

        Canvas.SetLeft(tb, xMm * renderScale);
        Canvas.SetTop(tb, yMm * renderScale);

        _pageCanvas.Children.Add(tb);
    }

    /// <summary>
    /// Indexes 1 to 9 map to fixed colours. Any other index, including 0 and negative values, gives
    /// black. A new brush is created on each call.
    /// </summary>
    private static IBrush ResolveColorBrush(int colorIndex)
    {
        return colorIndex switch
        {
            1 => new SolidColorBrush(Color.Parse("#6B7280")),
            2 => new SolidColorBrush(Color.Parse("#2563EB")),
            3 => new SolidColorBrush(Color.Parse("#16A34A")),
            4 => new SolidColorBrush(Color.Parse("#DC2626")),
            5 => new SolidColorBrush(Color.Parse("#D97706")),
            6 => new SolidColorBrush(Color.Parse("#7C3AED")),
            7 => new SolidColorBrush(Color.Parse("#1E3A8A")),
            8 => new SolidColorBrush(Color.Parse("#CA8A04")),
            9 => new SolidColorBrush(Color.Parse("#334155")),
            _ => Brushes.Black
        };
    }

    /// <summary>
    /// Gives a 16% opacity tint of the palette colour for filled shapes. Index 0, or a base brush
    /// that is not a SolidColorBrush, gives transparent.
    /// </summary>
    private static IBrush ResolveColorBrushLight(int colorIndex)
    {
        if (colorIndex == 0)
            return Brushes.Transparent;

        var baseBrush = ResolveColorBrush(colorIndex) as SolidColorBrush;
        if (baseBrush == null)
            return Brushes.Transparent;

        return new SolidColorBrush(baseBrush.Color, 0.16);
    }
    /// <summary>
    /// The capture command stores the second point in the x2/y2 slots and keeps only
    /// colorIndexForExport. A brush passed without a matching index therefore exports as index 0.
    /// On screen the stroke stays 1 unit wide at every zoom.
    /// </summary>
    private void AddLine(double x1Mm, double y1Mm, double x2Mm, double y2Mm, IBrush stroke = null, int colorIndexForExport = 0)
    {
        if (_captureOnly)
        {
            _captureCommands.Add(new PreviewDrawCommand(
                "Line",
                string.Empty,
                x1Mm,
                y1Mm,
                x2Mm,
                y2Mm,
                0,
                0,
                0,
                false,
                false,
                colorIndexForExport,
                false,
                null,
                100d));

            return;
        }

        double renderScale = GetRenderScale();

        var l = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(x1Mm * renderScale, y1Mm * renderScale),
            EndPoint = new Point(x2Mm * renderScale, y2Mm * renderScale),
            Stroke = stroke ?? Brushes.Black,
            StrokeThickness = 1
        };

        _pageCanvas.Children.Add(l);
    }

    /// <summary>
    /// Keeps the on-screen brush and the exported colour index in step.
    /// </summary>
    private void AddLine(double x1Mm, double y1Mm, double x2Mm, double y2Mm, int colorIndex)
    {
        AddLine(x1Mm, y1Mm, x2Mm, y2Mm, ResolveColorBrush(colorIndex), colorIndex);
    }

    private void AddRect(double xMm, double yMm, double widthMm, double heightMm, IBrush stroke, double thick = 0.25, IBrush fill = null, int colorIndexForExport = 0, bool filledForExport = false)
    {
        // Draft mode removes the fill for both the capture path and the screen path.
        if (_modoBorrador)
        {
            fill = null;
            filledForExport = false;
        }

        // The capture command ignores the stroke brush and thickness, keeping only the colour
        // index and the filled flag.
        if (_captureOnly)
        {
            _captureCommands.Add(new PreviewDrawCommand(
                "Rect",
                string.Empty,
                xMm,
                yMm,
                0,
                0,
                widthMm,
                heightMm,
                0,
                false,
                false,
                colorIndexForExport,
                filledForExport,
                null,
                100d));

            return;
        }

        double renderScale = GetRenderScale();

        // The stroke brush is used as given, with no black default. The thickness is converted
        // from millimetres with a floor of 1, so 0.25 at a render scale of 4 gives exactly 1.
        var r = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = widthMm * renderScale,
            Height = heightMm * renderScale,
            Stroke = stroke,
            StrokeThickness = Math.Max(1, thick * renderScale),
            Fill = fill ?? Brushes.Transparent
        };

        Canvas.SetLeft(r, xMm * renderScale);
        Canvas.SetTop(r, yMm * renderScale);

        _pageCanvas.Children.Add(r);
    }

    /// <summary>
    /// A filled rectangle uses the light tint of the same index as its stroke colour.
    /// </summary>
    private void AddRect(double xMm, double yMm, double widthMm, double heightMm, int colorIndex, bool filled, double thick = 0.25)
    {
        AddRect(
            xMm,
            yMm,
            widthMm,
            heightMm,
            ResolveColorBrush(colorIndex),
            thick,
            filled ? ResolveColorBrushLight(colorIndex) : null,
            colorIndex,
            filled);
    }

    private void AddRoundBox(double xMm, double yMm, double widthMm, double heightMm, IBrush stroke = null, IBrush fill = null, int colorIndexForExport = 0, bool filledForExport = false) 
    {
        if (_modoBorrador)
        {
            fill = null;
            filledForExport = false;
        }

        // The box is captured as a plain "Rect", so the rounded corners exist only on screen.
        if (_captureOnly)
        {
            _captureCommands.Add(new PreviewDrawCommand(
                "Rect",
                string.Empty,
                xMm,
                yMm,
                0,
                0,
                widthMm,
                heightMm,
                0,
                false,
                false,
                colorIndexForExport,
                filledForExport,
                null,
                100d));

            return;
        }

        double renderScale = GetRenderScale();

        // Unlike AddRect, the stroke defaults to black and is a fixed 1 unit wide. The corner
        // radius is 2 mm scaled with the page.
        var r = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = widthMm * renderScale,
            Height = heightMm * renderScale,
            Stroke = stroke ?? Brushes.Black,
            StrokeThickness = 1,
            RadiusX = 2 * renderScale,
            RadiusY = 2 * renderScale,
            Fill = fill ?? Brushes.Transparent
        };

        Canvas.SetLeft(r, xMm * renderScale);
        Canvas.SetTop(r, yMm * renderScale);

        _pageCanvas.Children.Add(r);
    }

    private void AddRoundBox(double xMm, double yMm, double widthMm, double heightMm, int colorIndex, bool filled)
    {
        AddRoundBox(
            xMm,
            yMm,
            widthMm,
            heightMm,
            ResolveColorBrush(colorIndex),
            filled ? ResolveColorBrushLight(colorIndex) : null,
            colorIndex,
            filled);
    }
    /// <summary>
    /// Converts millimetres to canvas units for every on-screen element. For example, _scale 4 and
    /// _zoomFactor 1.5 give 6, so 10 mm becomes 60.
    /// </summary>
    private double GetRenderScale()
    {
        return _scale * _zoomFactor;
    }
}
