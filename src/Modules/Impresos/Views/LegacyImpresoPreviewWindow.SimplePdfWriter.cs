/*
 * Builds a complete PDF file in memory from pages of preview draw commands given in millimetres
 * with a top-left origin, converting them to PDF points with a bottom-left origin. Write first
 * collects the distinct image payloads by hash, decodes each PNG into raw RGB plus an optional
 * alpha mask, and emits image and transparency objects. It then adds catalog, page tree and font
 * objects, and a page and content stream per page, whose drawing operators BuildContent generates.
 * Finally it serializes every object with its byte offset into the cross-reference table. Object
 * numbers are assigned by a running counter whose sequence must match the order objects enter the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow : Window
{
    private readonly partial record struct PreviewDrawCommand;

    private static class SimplePdfWriter
    {
        /// <summary>
        /// Points per millimetre: 72 points per inch divided by 25.4 millimetres per inch, about
        /// 2.835.
        /// </summary>
        private const double PtPerMm = 72.0 / 25.4;

        public static byte[] Write(double widthMm, double heightMm, IReadOnlyList<List<PreviewDrawCommand>> pages)
        {
            // Images are deduplicated by content hash, so the same picture drawn on many pages is
            // embedded once and shared through the page resources.
            var imagenesDistintas = new List<(string Hash, byte[] Data)>();
            var hashesVistos = new HashSet<string>();
            foreach (var cmds in pages)
            {
                foreach (var cmd in cmds)
                {
                    if (cmd.Kind != "Image" || cmd.ImageData == null || cmd.ImageData.Length == 0) continue;
                    var hash = ComputeHash(cmd.ImageData);
                    if (hashesVistos.Add(hash)) imagenesDistintas.Add((hash, cmd.ImageData));
                }
            }

            // Object bodies without their "n 0 obj" wrapper; the object number of each entry is
            // its list index plus one once the three leading objects are inserted.
            var objs = new List<byte[]>();
            // Numbers 1 to 3 are reserved for the catalog, page tree and font, which are inserted
            // at the front later; idPageFirst then serves as the next free number for every other
            // object.
            int idCatalog = 1, idPages = 2, idFontF1 = 3, idPageFirst = 4;
            var idImagenPorHash = new Dictionary<string, int>();
            var nombreRecursoPorHash = new Dictionary<string, string>();
            int contadorIm = 0;

            foreach (var (hash, data) in imagenesDistintas)
            {
                // A payload that is not a PNG the decoder accepts is skipped without taking an
                // object number, so it gets no resource name and BuildContent never draws it.
                var decoded = DecodePng(data);
                if (decoded == null) continue;

                var rgbComprimido = DeflateRaw(decoded.Rgb);
                int idSMask = 0;
                if (decoded.Alpha != null)
                {
                    var alphaComprimido = DeflateRaw(decoded.Alpha);
                    // The mask takes its number before the image that references it, and both are
                    // added in that same order, keeping list position and object number aligned.
                    idSMask = idPageFirst++;
                    objs.Add(Concat(Ascii($"<< /Type /XObject /Subtype /Image /Width {decoded.Width} /Height {decoded.Height} " +
                                          $"/ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length {alphaComprimido.Length} >>\nstream\n"),
                                    alphaComprimido, Ascii("\nendstream")));
                }

                // The /SMask entry makes the separate gray image the per-pixel alpha of the RGB
                // image.
                string refSMask = idSMask > 0 ? $" /SMask {idSMask} 0 R" : string.Empty;
                int idImagen = idPageFirst++;
                objs.Add(Concat(Ascii($"<< /Type /XObject /Subtype /Image /Width {decoded.Width} /Height {decoded.Height} " +
                                      $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode{refSMask} /Length {rgbComprimido.Length} >>\nstream\n"),
                                rgbComprimido, Ascii("\nendstream")));
                idImagenPorHash[hash] = idImagen;
                // Resource names run Im0, Im1 and so on in insertion order and are the names
                // BuildContent writes before Do.
                nombreRecursoPorHash[hash] = "Im" + contadorIm++;
            }

            // Grupos de transparencia: un ExtGState por cada valor distinto de opacidad < 100
            // que aparezca en alguna imagen de las páginas.
            var opacidadesDistintas = new SortedSet<int>();
            foreach (var cmds in pages)
            {
                foreach (var cmd in cmds)
                {
                    if (cmd.Kind != "Image" || cmd.ImageData == null || cmd.ImageData.Length == 0) continue;
                    // Opacity is read as a percentage, rounded and clamped to 0..100, exactly as
                    // BuildContent does, so both look up the same key; 100 needs no graphics
                    // state.
                    int pct = Math.Clamp((int)Math.Round(cmd.Opacity), 0, 100);
                    if (pct < 100) opacidadesDistintas.Add(pct);
                }
            }

            var idExtGStatePorOpacidad = new Dictionary<int, int>();
            var nombreExtGStatePorOpacidad = new Dictionary<int, string>();
            int contadorGS = 0;
            // The sorted set gives a stable order, so GS0 is always the lowest opacity present;
            // for example values 30 and 75 become GS0 with /ca 0.3 and GS1 with /ca 0.75.
            foreach (var pct in opacidadesDistintas)
            {
                double alpha = pct / 100.0;
                int idGState = idPageFirst++;
                idExtGStatePorOpacidad[pct] = idGState;
                objs.Add(Ascii($"<< /Type /ExtGState /ca {Fmt(alpha)} /CA {Fmt(alpha)} >>"));
                nombreExtGStatePorOpacidad[pct] = "GS" + contadorGS++;
            }

            var pageIds = new List<int>();
            var contentIds = new List<int>();
            // Page and content numbers are reserved in pairs before their objects exist; the page
            // loop below adds them in the same page-then-content order.
            foreach (var _ in pages)
            {
                pageIds.Add(idPageFirst++);
                contentIds.Add(idPageFirst++);
            }

            // Insertar en bloque el catálogo y Pages al principio (y la fuente) manteniendo el orden de indices
            objs.Insert(0, Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            // Kids lists the page objects by number, e.g. "7 0 R 9 0 R" for two pages after one
            // masked image and one opacity state.
            string kids = string.Join(" ", pageIds.Select(id => id + " 0 R"));
            objs.Insert(0, Ascii($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>"));
            // Inserting at index 0 three times in font, pages, catalog order leaves catalog,
            // pages, font as objects 1, 2 and 3.
            objs.Insert(0, Ascii($"<< /Type /Catalog /Pages {idPages} 0 R >>"));

            // Every page receives the same resource dictionaries listing all images and opacity
            // states, whether or not that page uses them.
            string xobjectsDict = nombreRecursoPorHash.Count == 0 ? string.Empty
                : " /XObject << " + string.Join(" ", nombreRecursoPorHash.Select(kv => $"/{kv.Value} {idImagenPorHash[kv.Key]} 0 R")) + " >>";
            string gstateDict = nombreExtGStatePorOpacidad.Count == 0 ? string.Empty
                : " /ExtGState << " + string.Join(" ", nombreExtGStatePorOpacidad.Select(kv => $"/{kv.Value} {idExtGStatePorOpacidad[kv.Key]} 0 R")) + " >>";

            double pageWidthPt = widthMm * PtPerMm;
            double pageHeightPt = heightMm * PtPerMm;

            for (int i = 0; i < pages.Count; i++)
            {
                // Content text is encoded as Latin-1 so single-byte characters such as accented
                // letters reach the WinAnsi-encoded Helvetica font as one byte each.
                var content = Latin1(BuildContent(pages[i], pageHeightPt, nombreRecursoPorHash, nombreExtGStatePorOpacidad));
                objs.Add(Ascii($"<< /Type /Page /Parent {idPages} 0 R /MediaBox [0 0 {Fmt(pageWidthPt)} {Fmt(pageHeightPt)}] " +
                               $"/Resources << /Font << /F1 {idFontF1} 0 R >>{xobjectsDict}{gstateDict} >> /Contents {contentIds[i]} 0 R >>"));
                // /Length must be the byte count of the encoded stream, which is why it is taken
                // from the byte array rather than the string.
                objs.Add(Concat(Ascii($"<< /Length {content.Length} >>\nstream\n"), content, Ascii("\nendstream")));
            }

            using var ms = new MemoryStream();
            WriteAscii(ms, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            // A placeholder at index 0 stands for object 0, so offsets[n] is the byte position of
            // object n.
            var offsets = new List<long> { 0 };
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(ms.Position);
                WriteAscii(ms, $"{i + 1} 0 obj\n");
                ms.Write(objs[i], 0, objs[i].Length);
                WriteAscii(ms, "\nendobj\n");
            }
            // The xref offset is recorded before writing the table so startxref can point at the
            // "xref" keyword.
            long xref = ms.Position;
            // The table covers object 0, the required free entry with generation 65535, plus one
            // entry per object.
            WriteAscii(ms, $"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            // Each in-use entry is a 10-digit zero-padded offset and generation 00000, giving the
            // fixed line width readers expect.
            for (int i = 1; i < offsets.Count; i++) WriteAscii(ms, offsets[i].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
            WriteAscii(ms, $"trailer\n<< /Size {objs.Count + 1} /Root {idCatalog} 0 R >>\nstartxref\n{xref}\n%%EOF");
            return ms.ToArray();
        }

        /// <summary>
        /// Maps a palette index to RGB components in 0..1 for the rg and RG operators; any index
        /// outside 1..9, including 0, gives black.
        /// </summary>
        private static (double R, double G, double B) ResolveColorRgb01(int colorIndex)
        {
            return colorIndex switch
            {
                1 => (0x6B / 255.0, 0x72 / 255.0, 0x80 / 255.0),
                2 => (0x25 / 255.0, 0x63 / 255.0, 0xEB / 255.0),
                3 => (0x16 / 255.0, 0xA3 / 255.0, 0x4A / 255.0),
                4 => (0xDC / 255.0, 0x26 / 255.0, 0x26 / 255.0),
                5 => (0xD9 / 255.0, 0x77 / 255.0, 0x06 / 255.0),
                6 => (0x7C / 255.0, 0x3A / 255.0, 0xED / 255.0),
                7 => (0x1E / 255.0, 0x3A / 255.0, 0x8A / 255.0),
                8 => (0xCA / 255.0, 0x8A / 255.0, 0x04 / 255.0),
                9 => (0x33 / 255.0, 0x41 / 255.0, 0x55 / 255.0),
                _ => (0.0, 0.0, 0.0),
            };
        }
        /// <summary>
        /// Produces the operator text for one page. Input coordinates are millimetres from the
        /// top-left and are flipped against pageHeightPt; image names and opacity states come from
        /// the dictionaries Write built, and commands of an unknown Kind are ignored.
        /// </summary>
        private static string BuildContent(IEnumerable<PreviewDrawCommand> commands, double pageHeightPt, Dictionary<string, string> nombreRecursoPorHash, Dictionary<int, string> nombreExtGStatePorOpacidad)
        {
            var sb = new StringBuilder();
            // Starts with black stroke and fill and a 0.6 pt line width. Colours set outside q...Q
            // persist to later commands, so Text, Line and Rect each set their colour first.
            sb.AppendLine("0 0 0 RG 0 0 0 rg 0.6 w");
            foreach (var cmd in commands)
            {
                if (cmd.Kind == "Image")
                {
                    if (cmd.ImageData is null || cmd.ImageData.Length == 0) continue;
                    var hash = ComputeHash(cmd.ImageData);
                    // The hash is recomputed with the same function as in Write; an image that
                    // failed to decode has no name and is skipped.
                    if (!nombreRecursoPorHash.TryGetValue(hash, out var nombreRecurso)) continue;
                    double anchoPt = cmd.W * PtPerMm;
                    double altoPt = cmd.H * PtPerMm;
                    double xPt = cmd.X * PtPerMm;
                    // The bottom edge is used because PDF y grows upward: on a 297 mm page, Y 10
                    // and H 20 give 267 mm, about 756.85 pt.
                    double yPt = pageHeightPt - (cmd.Y + cmd.H) * PtPerMm;
                    int opacidadPct = Math.Clamp((int)Math.Round(cmd.Opacity), 0, 100);
                    // The graphics state is applied only when one was created for this exact
                    // percentage.
                    string gstateOp = opacidadPct < 100 && nombreExtGStatePorOpacidad.TryGetValue(opacidadPct, out var gsName)
                        ? "/" + gsName + " gs "
                        : string.Empty;
                    // The cm matrix scales the unit-square image to the target width and height
                    // and moves it to (x, y); q...Q keeps the scale and opacity from reaching
                    // later commands.
                    sb.Append("q ").Append(gstateOp).Append(Fmt(anchoPt)).Append(" 0 0 ").Append(Fmt(altoPt))
                      .Append(' ').Append(Fmt(xPt)).Append(' ').Append(Fmt(yPt))
                      .Append(" cm /").Append(nombreRecurso).AppendLine(" Do Q");
                }
                else if (cmd.Kind == "MarcaDeAgua")
                {
                    // Texto rotado en torno a (X,Y).
                    double anguloRad = cmd.AnguloGrados * Math.PI / 180.0;
                    // The text matrix [cos sin -sin cos x y] rotates the glyphs about the anchor
                    // point.
                    double cos = Math.Cos(anguloRad);
                    double sin = Math.Sin(anguloRad);
                    double xPt = cmd.X * PtPerMm;
                    double yPt = pageHeightPt - (cmd.Y * PtPerMm);
                    string safeMarca = NormalizeText(cmd.Text);
                    // The watermark uses its own fixed fill colour inside q...Q so the page colour
                    // state afterwards is unchanged.
                    sb.Append("q 0.910 0.627 0.627 rg BT /F1 ").Append(Fmt(cmd.FontSize)).Append(" Tf ")
                      .Append(Fmt(cos)).Append(' ').Append(Fmt(sin)).Append(' ').Append(Fmt(-sin)).Append(' ').Append(Fmt(cos)).Append(' ')
                      .Append(Fmt(xPt)).Append(' ').Append(Fmt(yPt)).Append(" Tm (").Append(Escape(safeMarca)).AppendLine(") Tj ET Q");
                }
                else if (cmd.Kind == "Text")
                {
                    var (rr, gg, bb) = ResolveColorRgb01(cmd.ColorIndex);
                    sb.Append(Fmt(rr)).Append(' ').Append(Fmt(gg)).Append(' ').Append(Fmt(bb)).AppendLine(" rg");
                    // Font size is 92% of the requested size, clamped to 3.5..22 pt; a size of 10
                    // becomes 9.2.
                    double size = Math.Max(3.5, Math.Min(22.0, cmd.FontSize * 0.92));
                    string safe = NormalizeText(cmd.Text);
                    double textX = cmd.X * PtPerMm;
                    // Alignment needs a positive zone width; otherwise the text starts at X.
                    // Widths are estimates, so alignment is approximate.
                    if (cmd.AlignRight && cmd.W > 0d)
                    {
                        double estContenidoPt = EstimateTextWidthPt(safe, size);
                        textX = (cmd.X + cmd.W) * PtPerMm - estContenidoPt;
                    }
                    else if (cmd.AlignCenter && cmd.W > 0d)
                    {
                        double estContenidoPt = EstimateTextWidthPt(safe, size);
                        double anchoZonaPt = cmd.W * PtPerMm;
                        // Centring never moves the text left of X, even when the estimated width
                        // exceeds the zone.
                        textX = cmd.X * PtPerMm + Math.Max(0d, (anchoZonaPt - estContenidoPt) / 2.0);
                    }
                    // Y is the top of the text box, so the baseline drops by 0.82 of the size: on
                    // a 297 mm page, Y 20 and size 9.2 give 841.89 - 56.69 - 7.54 ≈ 777.65 pt.
                    double y = pageHeightPt - cmd.Y * PtPerMm - size * 0.82;
                    sb.Append("BT /F1 ").Append(Fmt(size)).Append(" Tf ")
                      .Append(Fmt(textX)).Append(' ').Append(Fmt(y)).Append(" Td (")
                      .Append(Escape(safe)).AppendLine(") Tj ET");
                }
                else if (cmd.Kind == "Line")
                {
                    var (lr, lg, lb) = ResolveColorRgb01(cmd.ColorIndex);
                    sb.Append(Fmt(lr)).Append(' ').Append(Fmt(lg)).Append(' ').Append(Fmt(lb)).AppendLine(" RG");
                    // The segment goes from (X, Y) to (X2, Y2), both flipped, and is stroked in
                    // the command's colour.
                    sb.Append(Fmt(cmd.X * PtPerMm)).Append(' ').Append(Fmt(pageHeightPt - cmd.Y * PtPerMm)).Append(" m ")
                      .Append(Fmt(cmd.X2 * PtPerMm)).Append(' ').Append(Fmt(pageHeightPt - cmd.Y2 * PtPerMm)).AppendLine(" l S");
                }
                else if (cmd.Kind == "Rect")
                {
                    double x = cmd.X * PtPerMm;
                    // As with images, the rectangle's origin is its bottom-left corner in PDF
                    // space.
                    double y = pageHeightPt - (cmd.Y + cmd.H) * PtPerMm;
                    double w = cmd.W * PtPerMm;
                    double h = cmd.H * PtPerMm;
                    var (br0, bg0, bb0) = ResolveColorRgb01(cmd.ColorIndex);
                    if (cmd.Filled)
                    {
                        // The fill is the border colour mixed 84% toward white; a 0 component
                        // becomes 0.84 and a 1 stays 1.
                        double fr = br0 + (1 - br0) * 0.84;
                        double fg = bg0 + (1 - bg0) * 0.84;
                        double fb = bb0 + (1 - bb0) * 0.84;
                        sb.Append(Fmt(fr)).Append(' ').Append(Fmt(fg)).Append(' ').Append(Fmt(fb)).AppendLine(" rg");
                        sb.Append(Fmt(x)).Append(' ').Append(Fmt(y)).Append(' ').Append(Fmt(w)).Append(' ').Append(Fmt(h)).AppendLine(" re f");
                    }
                    // The border is always stroked, after the fill, so it stays visible on top of
                    // it.
                    sb.Append(Fmt(br0)).Append(' ').Append(Fmt(bg0)).Append(' ').Append(Fmt(bb0)).AppendLine(" RG");
                    sb.Append(Fmt(x)).Append(' ').Append(Fmt(y)).Append(' ').Append(Fmt(w)).Append(' ').Append(Fmt(h)).AppendLine(" re S");
                }
            }
            return sb.ToString();
        }

        private static string NormalizeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Replaces characters that Latin-1 cannot encode with plain equivalents before the
            // content is encoded; null or empty text yields an empty string.
            return s.Replace("€", "EUR").Replace("–", "-").Replace("—", "-").Replace("…", "...").Replace("•", "-");
        }

        /// <summary>
        /// Approximates Helvetica width as a sum of per-character fractions of the font size.
        /// Example: "Il 10" at 10 pt is 0.25 + 0.25 + 0.28 + 0.52 + 0.52 = 1.82, giving 18.2 pt.
        /// </summary>
        private static double EstimateTextWidthPt(string? text, double fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0d;
            double ancho = 0d;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    ancho += 0.28;
                    continue;
                }
                // Narrow punctuation and thin letters count a quarter em; wide capitals, including
                // accented ones, count 0.82.
                if (".,:;|'!iIl".Contains(c)) ancho += 0.25;
                else if ("MWÁÀÂÄÑÓÒÔÖÚÙÛÜ".Contains(c)) ancho += 0.82;
                else if (char.IsDigit(c)) ancho += 0.52;
                else ancho += 0.5;
            }
            return ancho * fontSize;
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for parentheses are not doubled
        /// again.
        /// </summary>
        private static string Escape(string? s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        /// <summary>
        /// Invariant culture guarantees a dot decimal separator, with up to three decimals and no
        /// trailing zeros.
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
        private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);
        private static void WriteAscii(Stream s, string text) { var data = Ascii(text); s.Write(data, 0, data.Length); }
        /// <summary>
        /// Joins the byte arrays in argument order, used to wrap stream data between its dictionary
        /// and endstream.
        /// </summary>
        private static byte[] Concat(params byte[][] arrays)
        {
            using var ms = new MemoryStream();
            foreach (var arr in arrays) ms.Write(arr, 0, arr.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// SHA-256 of the bytes as an uppercase hex string, the key shared by Write and
        /// BuildContent.
        /// </summary>
        private static string ComputeHash(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));

        /// <summary>
        /// Compresses with zlib framing, header and checksum included, which is the format the
        /// FlateDecode filter reads.
        /// </summary>
        private static byte[] DeflateRaw(byte[] raw)
        {
            using var ms = new MemoryStream();
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw, 0, raw.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Undoes zlib compression; PNG image data uses the same framing.
        /// </summary>
        private static byte[] InflateRaw(byte[] zlibData)
        {
            using var src = new MemoryStream(zlibData);
            using var z = new ZLibStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            z.CopyTo(dst);
            return dst.ToArray();
        }

        /// <summary>
        /// Decoded image: Rgb holds three bytes per pixel row by row; Alpha holds one byte per
        /// pixel or stays null for images without an alpha channel.
        /// </summary>
        private sealed class DecodedPdfImage
        {
            public int Width;
            public int Height;
            public byte[] Alpha;
            public byte[] Rgb = Array.Empty<byte>();
        }

        /// <summary>
        /// Decodes a PNG into RGB and optional alpha, returning null for anything it does not
        /// handle: a bad signature, truncated chunks, interlacing, bit depths other than 8, unknown
        /// colour types or filters, bad palette indexes, or any exception.
        /// </summary>
        private static DecodedPdfImage? DecodePng(byte[] data)
        {
            try
            {
                byte[] firma = { 137, 80, 78, 71, 13, 10, 26, 10 };
                if (data.Length < 8) return null;
                // The first eight bytes must equal the fixed signature exactly.
                for (int i = 0; i < 8; i++) if (data[i] != firma[i]) return null;

                int p = 8;
                int width = 0, height = 0, tipoColor = 0;
                int bitDepth = 0, interlace = 0;
                byte[]? paleta = null;
                using var idat = new MemoryStream();

                // Chunks are a big-endian length, a four-letter type, the data and a four-byte
                // trailer; IDAT chunks are concatenated because the compressed image may span
                // several.
                while (p + 8 <= data.Length)
                {
                    int len = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                    string type = Encoding.ASCII.GetString(data, p + 4, 4);
                    int dataStart = p + 8;
                    // A length running past the end of the buffer rejects the file instead of
                    // reading out of range.
                    if (dataStart + len > data.Length) return null;

                    if (type == "IHDR")
                    {
                        width = (data[dataStart] << 24) | (data[dataStart + 1] << 16) | (data[dataStart + 2] << 8) | data[dataStart + 3];
                        height = (data[dataStart + 4] << 24) | (data[dataStart + 5] << 16) | (data[dataStart + 6] << 8) | data[dataStart + 7];
                        bitDepth = data[dataStart + 8];
                        tipoColor = data[dataStart + 9];
                        interlace = data[dataStart + 12];
                    }
                    else if (type == "PLTE")
                    {
                        paleta = new byte[len];
                        Array.Copy(data, dataStart, paleta, 0, len);
                    }
                    else if (type == "IDAT")
                    {
                        idat.Write(data, dataStart, len);
                    }
                    else if (type == "IEND")
                    {
                        break;
                    }
                    // The four bytes after the data are skipped without being checked.
                    p = dataStart + len + 4;
                }

                if (width <= 0 || height <= 0) return null;
                if (interlace != 0) return null;
                if (bitDepth != 8) return null;

                // Bytes per pixel at 8 bits: gray 1, RGB 3, palette index 1, gray+alpha 2, RGBA 4.
                int bytesPorPixel = tipoColor switch
                {
                    0 => 1,
                    2 => 3,
                    3 => 1,
                    4 => 2,
                    6 => 4,
                    _ => -1
                };
                if (bytesPorPixel < 0) return null;

                var compresso = idat.ToArray();
                var compresoEnRaw = InflateRaw(compresso);

                int longitudFila = width * bytesPorPixel;
                // Each row carries one filter-type byte before its pixels; the product is computed
                // as long so large dimensions cannot overflow the check.
                if (compresoEnRaw.Length < (longitudFila + 1L) * height) return null;

                var imagenSinFiltros = new byte[longitudFila * height];
                // The previous row starts as zeros, which is how the filters treat the row above
                // the first.
                byte[] filaAnterior = new byte[longitudFila];
                int s = 0;
                for (int f = 0; f < height; f++)
                {
                    byte filterType = compresoEnRaw[s++];
                    byte[] filaActual = new byte[longitudFila];
                    Array.Copy(compresoEnRaw, s, filaActual, 0, longitudFila);
                    s += longitudFila;

                    // Rows are reconstructed in place and then become the previous row, since each
                    // filter predicts from already-reconstructed bytes.
                    if (!DesfiltrarFila(filterType, filaActual, filaAnterior, bytesPorPixel)) return null;
                    Array.Copy(filaActual, 0, imagenSinFiltros, f * longitudFila, longitudFila);
                    filaAnterior = filaActual;
                }

                var resultado = new DecodedPdfImage { Width = width, Height = height };
                var rgb = new byte[width * height * 3];
                // Only gray+alpha and RGBA produce a mask; palette and opaque images get none.
                byte[]? alpha = (tipoColor == 4 || tipoColor == 6) ? new byte[width * height] : null;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Source and destination offsets differ because source pixels are
                        // bytesPorPixel wide and destination pixels always three.
                        int inicioPixel = y * longitudFila + x * bytesPorPixel;
                        int inicioDestino = (y * width + x) * 3;
                        switch (tipoColor)
                        {
                            case 0:
                                byte gris = imagenSinFiltros[inicioPixel];
                                rgb[inicioDestino] = gris; rgb[inicioDestino + 1] = gris; rgb[inicioDestino + 2] = gris;
                                break;
                            case 2:
                                rgb[inicioDestino] = imagenSinFiltros[inicioPixel];
                                rgb[inicioDestino + 1] = imagenSinFiltros[inicioPixel + 1];
                                rgb[inicioDestino + 2] = imagenSinFiltros[inicioPixel + 2];
                                break;
                            case 3:
                                if (paleta is null) return null;
                                int indice = imagenSinFiltros[inicioPixel];
                                // An index whose RGB triple would run past the palette rejects the
                                // whole image.
                                if (indice * 3 + 2 >= paleta.Length) return null;
                                rgb[inicioDestino] = paleta[indice * 3];
                                rgb[inicioDestino + 1] = paleta[indice * 3 + 1];
                                rgb[inicioDestino + 2] = paleta[indice * 3 + 2];
                                break;
                            case 4:
                                byte graya = imagenSinFiltros[inicioPixel];
                                rgb[inicioDestino] = graya; rgb[inicioDestino + 1] = graya; rgb[inicioDestino + 2] = graya;
                                if (alpha != null) alpha[y * width + x] = imagenSinFiltros[inicioPixel + 1];
                                break;
                            case 6:
                                rgb[inicioDestino] = imagenSinFiltros[inicioPixel];
                                rgb[inicioDestino + 1] = imagenSinFiltros[inicioPixel + 1];
                                rgb[inicioDestino + 2] = imagenSinFiltros[inicioPixel + 2];
                                if (alpha != null) alpha[y * width + x] = imagenSinFiltros[inicioPixel + 3];
                                break;
                        }
                    }
                }

                resultado.Rgb = rgb;
                resultado.Alpha = alpha;
                return resultado;
            }
            catch (Exception)
            {
                // Any exception, such as a malformed zlib stream, is reported as an undecodable
                // image.
                return null;
            }
        }

        /// <summary>
        /// Reverses one PNG row filter in place: a is the reconstructed byte bpp positions left, b
        /// the byte above, c the one above-left, with 0 past the left edge. Returns false for a
        /// filter type outside 0..4.
        /// </summary>
        private static bool DesfiltrarFila(byte tipoFiltro, byte[] actual, byte[] anterior, int bpp)
        {
            int len = actual.Length;
            for (int i = 0; i < len; i++)
            {
                int a = i >= bpp ? actual[i - bpp] : 0;
                int b = anterior[i];
                int c = i >= bpp ? anterior[i - bpp] : 0;
                int valor;
                switch (tipoFiltro)
                {
                    case 0: valor = actual[i]; break;
                    case 1: valor = actual[i] + a; break;
                    case 2: valor = actual[i] + b; break;
                    // Average uses integer division, matching the floor of (a + b) / 2.
                    case 3: valor = actual[i] + ((a + b) / 2); break;
                    case 4: valor = actual[i] + PaethPredictor(a, b, c); break;
                    default: return false;
                }
                // Sums wrap modulo 256; for example 200 + 100 stores 44.
                actual[i] = (byte)(valor & 0xFF);
            }
            return true;
        }

        /// <summary>
        /// Paeth predictor: picks whichever of a, b or c is closest to a + b - c, breaking ties in
        /// the order a, b, c.
        /// </summary>
        private static int PaethPredictor(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            if (pb <= pc) return b;
            return c;
        }
    }
    private sealed partial class PaperInfo
    {
        public int RawThirdValue { get; init; }
        /// <summary>
        /// Any orientation other than "H", compared case-insensitively, is reported as vertical.
        /// </summary>
        public string OrientationText => Orientation.Equals("H", StringComparison.OrdinalIgnoreCase) ? "horizontal" : "vertical";
        /// <summary>
        /// Reads the first non-blank line after the first [DOCUM] section header and hands it to
        /// FromDocumRaw; a missing file, a missing section or an empty section leaves the default
        /// "V,9,0".
        /// </summary>
        public static PaperInfo FromLegacyFile(string path)
        {
            var raw = "V,9,0";
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Header lines are matched after trimming and without regard to case.
                    if (!lines[i].Trim().Equals("[DOCUM]", StringComparison.OrdinalIgnoreCase)) continue;
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        var line = lines[j].Trim();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Reaching the next section header ends the search with the default still
                        // in place.
                        if (line.StartsWith("[", StringComparison.Ordinal)) break;
                        raw = line;
                        break;
                    }
                    break;
                }
            }
            return FromDocumRaw(raw);
        }
    }
}
