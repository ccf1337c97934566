/*
 * Turns a stored page-setup line into paper dimensions for the legacy print preview. FromDocumRaw
 * splits the comma-separated line and treats two leading numbers as a custom size in millimetres.
 * Otherwise it reads an orientation, a paper code and a third integer, looks the code up in
 * GetPaperDefinition, and swaps width and height for landscape. The property initializers describe
 * the fallback page, portrait A4 at 210 x 297 mm. A custom-size result keeps these defaults for
 * its orientation and code.
 */
using System;
using System.Globalization;

using Avalonia.Controls;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow : Window
{
    private sealed partial class PaperInfo
    {
        /// <summary>
        /// Parsing only ever stores "H" or "V" here; any other first field becomes "V".
        /// </summary>
        public string Orientation { get; init; } = "V";

        public int PaperCode { get; init; } = 9;

        public string DocumRaw { get; init; } = "V,9,0";

        public string DisplayName { get; init; } = "A4";

        public double WidthMm { get; init; } = 210d;

        public double HeightMm { get; init; } = 297d;

        private static PaperInfo FromDocumRaw(string raw)
        {
            // Split keeps empty entries, so even an empty string yields one part and parts.Length
            // is never zero here. An empty line ends up as portrait A4.
            var parts = raw.Split(',', StringSplitOptions.None);

            // Como en LegacyImpresoDefinition: sin "H" ni "V" delante, la línea da el ancho y el alto en mm (el ticket: "80,297,0").
            if (parts.Length > 1 && double.TryParse(parts[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var anchoMm)
                && double.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var altoMm))
            {
                // A non-positive size falls back to A4 for that axis alone, so "0,0" gives 210 x
                // 297 mm. Orientation and PaperCode keep their defaults in this branch.
                return new PaperInfo { DocumRaw = raw, DisplayName = "Papel propio", WidthMm = anchoMm > 0 ? anchoMm : 210d, HeightMm = altoMm > 0 ? altoMm : 297d };
            }

            // Surrounding quotes and spaces are removed before upper-casing, so a quoted lowercase
            // h is read as H.
            var orientation = parts.Length != 0
                ? parts[0].Trim().Trim('"').Trim().ToUpperInvariant()
                : "V";
            if (orientation != "H" && orientation != "V")
            {
                orientation = "V";
            }

            var paperCode = 9;
            if (parts.Length > 1)
            {
                // A failed parse sets paperCode to 0, which the next check turns back into 9 (A4),
                // so "V,abc" gives portrait A4.
                int.TryParse(parts[1].Trim().Trim('"').Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out paperCode);
            }
            if (paperCode == 0)
            {
                paperCode = 9;
            }

            var thirdValue = 0;
            if (parts.Length > 2)
            {
                // The third field is trimmed but not unquoted; if it does not parse it stays 0.
                int.TryParse(parts[2].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out thirdValue);
            }

            // Example: "H,8,0" gets A3 at 297 x 420, and the swap below makes it 420 x 297 mm.
            var (name, widthMm, heightMm) = GetPaperDefinition(paperCode);
            if (orientation == "H")
            {
                (widthMm, heightMm) = (heightMm, widthMm);
            }

            return new PaperInfo
            {
                Orientation = orientation,
                PaperCode = paperCode,
                RawThirdValue = thirdValue,
                DocumRaw = raw,
                DisplayName = name,
                WidthMm = widthMm,
                HeightMm = heightMm
            };
        }

        /// <summary>
        /// Maps a paper code to a display name and a portrait size in whole millimetres. Unlisted
        /// codes, including 24 to 26, get a generic name carrying the code and the A4 size.
        /// </summary>
        private static (string Name, double WidthMm, double HeightMm) GetPaperDefinition(int code)
        {
            (string Name, int WidthMm, int HeightMm) definition = code switch
            {
                1 => ("Carta", 216, 279),
                2 => ("Carta pequeña", 216, 279),
                3 => ("Tabloide", 279, 432),
                4 => ("Doble carta", 432, 280),
                5 => ("Oficio", 216, 356),
                6 => ("Estamento", 140, 216),
                7 => ("Ejecutivo", 190, 254),
                8 => ("A3", 297, 420),
                9 => ("A4", 210, 297),
                10 => ("A4 pequeño", 210, 297),
                11 => ("A5", 148, 210),
                12 => ("B4", 250, 354),
                13 => ("B5", 182, 257),
                14 => ("Folio", 216, 330),
                15 => ("Cuarto", 215, 275),
                16 => ("10x14", 254, 356),
                17 => ("11x17", 279, 431),
                18 => ("Nota", 216, 279),
                19 => ("Sobre Nº 9", 98, 225),
                20 => ("Sobre Nº 10", 105, 241),
                21 => ("Sobre Nº 11", 114, 264),
                22 => ("Sobre Nº 12", 114, 279),
                23 => ("Sobre Nº 14", 127, 292),
                27 => ("Sobre DL", 110, 220),
                28 => ("Sobre C5", 162, 229),
                29 => ("Sobre C3", 324, 458),
                30 => ("Sobre C4", 229, 324),
                31 => ("Sobre C6", 114, 162),
                32 => ("Sobre C65", 114, 229),
                33 => ("Sobre B4", 250, 353),
                34 => ("Sobre B5", 176, 250),
                35 => ("Sobre B6", 176, 125),
                36 => ("Sobre Italia", 110, 230),
                37 => ("Sobre monarca", 98, 190),
                38 => ("Sobre personal", 92, 165),
                39 => ("Continuo USA estándar", 310, 280),
                40 => ("Continuo alemán estándar", 216, 305),
                41 => ("Continuo alemán oficio", 216, 330),
                256 => ("Definido por usuario", 210, 297),
                _ => ($"Papel VB6 {code}", 210, 297)
            };

            // The integer sizes widen to double in the returned tuple.
            return (definition.Name, definition.WidthMm, definition.HeightMm);
        }
    }
}
