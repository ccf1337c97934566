// La marca de agua que lleva el PDF de una factura: «ANULADA» si está anulada ante la AEAT,
// «SUSTITUIDA» si se ha sustituido, y un aviso de prueba si se generó contra el entorno de pruebas.
//
// El ángulo, el tamaño de la letra y la posición no se ponen a ojo: salen de una sola cuenta
// sobre las medidas de la caja, para que la marca vaya siempre por la diagonal y quepa entera.

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>La dirección de la diagonal, sus medidas y dónde va su centro, ya hechos.</summary>
    /// <remarks>
    /// Aquí sólo hay números ya calculados, así que no depende de ninguna librería de dibujo y se
    /// puede probar solo. Todo en <b>milímetros</b>; la conversión a puntos es un
    /// multiplicar/dividir.
    /// </remarks>
    public sealed class TrazadoMarcaDeAgua
    {
        /// <summary>La palabra, tal cual se dibuja.</summary>
        public string Texto { get; init; } = "";

        /// <summary>
        /// Ángulo de la diagonal medido hacia ARRIBA y hacia la derecha (grados, 0..90).
        /// </summary>
        public double AnguloGrados { get; init; }

        /// <summary>Tamaño de la letra (mm).</summary>
        public double TamanoFuenteMm { get; init; }

        /// <summary>Lo que ocupa el texto a lo largo de la diagonal (mm).</summary>
        public double AnchoTextoMm { get; init; }

        /// <summary>Lo que mide una MAYÚSCULA (mm).</summary>
        public double AltoMayusculaMm { get; init; }

        /// <summary>Posición de la LÍNEA BASE del texto, en milímetros contados desde la esquina sup-izquierda de la caja.</summary>
        public double BaseXMm { get; init; }
        public double BaseYMm { get; init; }

        /// <summary>El centro de la caja, que es el de la diagonal (mm).</summary>
        public double CentroXMm { get; init; }
        public double CentroYMm { get; init; }

        /// <summary>El tamaño de la letra en puntos (72 por pulgada).</summary>
        public double TamanoFuentePuntos => TamanoFuenteMm * 72 / 25.4;

        /// <summary>Lo que ocupa el texto de largo, en puntos — la misma conversión.</summary>
        public double AnchoTextoPuntos => AnchoTextoMm * 72 / 25.4;
    }

    public static class MarcaDeAguaDocumento
    {
        /// <summary>El texto exacto que lleva el sello de una factura anulada ante la AEAT.</summary>
        public const string TextoAnulada = "ANULADA";

        /// <summary>El de una factura sustituida.</summary>
        public const string TextoSustituida = "SUSTITUIDA";

        /// <summary>
        /// La marca que lleva todo PDF que se genera hablándole a la AEAT del entorno de PRUEBAS
        /// (ver <see cref="EsUrlDePruebas"/>): esos documentos no tienen validez fiscal.
        /// </summary>
        public const string TextoPrueba = "DOCUMENTO DE PRUEBA - SIN VALIDEZ FISCAL";

        /// <summary>Parte de la diagonal que ocupa el texto: deja un margen en los extremos.</summary>
        private const double ParteQueSeUsa = 0.94;

        /// <summary>Lo que mide una mayúscula respecto al cuerpo de la letra.</summary>
        private const double AltoMayusculaPorCuerpo = 0.716;

        /// <summary>Si la dirección del QR es la del entorno de pruebas de la AEAT.</summary>
        public static bool EsUrlDePruebas(string urlQr)
        {
            // The prefix must match exactly after trimming, letter case aside; a test URL without
            // the https scheme or with another host is not detected.
            return (urlQr ?? "").Trim().StartsWith("https://prewww2.aeat.es/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>El texto de la marca; en el entorno de pruebas, siempre el aviso de prueba.</summary>
        public static string TextoDeLaMarca(SituacionFacturaEnAeat? situacion, bool sustituida, bool entornoPruebas)
        {
            // The test notice always wins, even over ANULADA, so a test PDF can never pass for a
            // real cancelled invoice.
            if (entornoPruebas)
                return TextoPrueba;
            return TextoDeLaMarca(situacion, sustituida);
        }

        public static MarcaDocumento Decidir(SituacionFacturaEnAeat? situacion)
        {
            return Decidir(situacion, false);
        }

        /// <summary>La anulación ante la AEAT manda sobre la sustitución.</summary>
        public static MarcaDocumento Decidir(SituacionFacturaEnAeat? situacion, bool sustituida)
        {
            // A null situation means nothing is known at the AEAT, so only the sustituida flag can
            // produce a mark.
            if (situacion != null && situacion.AnulacionEnAeat)
                return MarcaDocumento.Anulada;
            return sustituida ? MarcaDocumento.Sustituida : MarcaDocumento.Ninguna;
        }

        public static string Texto(MarcaDocumento marca)
        {
            // Ninguna maps to an empty string, which makes Trazar return null, so no watermark is
            // drawn.
            return marca switch
            {
                MarcaDocumento.Anulada => TextoAnulada,
                MarcaDocumento.Sustituida => TextoSustituida,
                _ => ""
            };
        }

        public static string TextoDeLaMarca(SituacionFacturaEnAeat? situacion)
        {
            return Texto(Decidir(situacion));
        }

        public static string TextoDeLaMarca(SituacionFacturaEnAeat? situacion, bool sustituida)
        {
            return Texto(Decidir(situacion, sustituida));
        }

        /// <summary>
        /// Lo que ocupa el texto, en emes (anchos de letra respecto al cuerpo). Sin distinguir
        /// mayúsculas de minúsculas; lo que no está en la tabla cuenta 0,7.
        /// </summary>
        public static double AnchoEnEmes(string texto)
        {
            // Widths are a fixed per-letter table and not measured from the actual font, so any
            // font with different proportions can overflow or fall short of the diagonal.
            if (string.IsNullOrEmpty(texto))
                return 0;

            double total = 0;
            foreach (char letra in texto)
            {
                // Lowercase letters are measured as capitals, which overestimates mixed text, so
                // it stays inside the box.
                total += char.ToUpperInvariant(letra) switch
                {
                    'I' => 0.278,
                    'J' => 0.556,
                    'L' => 0.611,
                    'B' or 'E' or 'F' or 'K' or 'P' or 'R' or 'S' or 'T' or 'V' or 'X' or 'Y' or 'Z' => 0.667,
                    'A' or 'C' or 'D' or 'G' or 'H' or 'N' or 'O' or 'Q' or 'U' => 0.722,
                    'W' => 0.944,
                    'M' => 0.833,
                    ' ' => 0.278,
                    _ => 0.7
                };
            }
            return total;
        }

        /// <summary>
        /// Coloca el texto por la diagonal de una caja de <paramref name="anchoMm"/> x
        /// <paramref name="altoMm"/>, lo más grande que quepa. Sin texto o sin caja, null.
        /// </summary>
        public static TrazadoMarcaDeAgua? Trazar(string texto, double anchoMm, double altoMm)
        {
            string t = (texto ?? "").Trim();
            if (t.Length == 0)
                return null;
            if (anchoMm <= 0 || altoMm <= 0)
                return null;

            // With a non-empty trimmed string this is always positive, because every character is
            // worth at least 0.278. The check guards the division that follows.
            double emes = AnchoEnEmes(t);
            if (emes <= 0)
                return null;

            // The angle comes from the box itself. For a 210 x 297 box, atan2(297, 210) is about
            // 54.7°, which is exactly the corner-to-corner diagonal.
            double angulo = Math.Atan2(altoMm, anchoMm);
            double grados = angulo * 180 / Math.PI;
            double cos = Math.Cos(angulo);
            double sin = Math.Sin(angulo);

            // Alto de la mayúscula por cada milímetro de texto a lo largo.
            double altoPorLargo = AltoMayusculaPorCuerpo / emes;

            // El texto girado no puede pasar ni del ancho ni del alto de la caja.
            double largoPorAncho = anchoMm / (cos + altoPorLargo * sin);
            double largoPorAlto = altoMm / (sin + altoPorLargo * cos);
            // The smaller limit is the one that fits both ways, and the 0.94 factor leaves about
            // 3% free at each end.
            double largo = Math.Min(largoPorAncho, largoPorAlto) * ParteQueSeUsa;

            // Dividing by the width in ems gives the body size. With "ANULADA" (4.943 em) and a
            // length of 150 mm, that is about 30.3 mm.
            double fuente = largo / emes;
            double altoMayuscula = fuente * AltoMayusculaPorCuerpo;

            double centroX = anchoMm / 2;
            double centroY = altoMm / 2;
            // The baseline starts half the length back along the diagonal and is shifted half a
            // capital height across it, so the middle of the capitals lands on the centre. Y grows
            // downwards, so going up the diagonal means subtracting from Y, which is why the start
            // point gets + sin·largo/2.
            double baseX = centroX - cos * largo / 2 + sin * altoMayuscula / 2;
            double baseY = centroY + sin * largo / 2 + cos * altoMayuscula / 2;

            return new TrazadoMarcaDeAgua
            {
                Texto = t,
                AnguloGrados = grados,
                TamanoFuenteMm = fuente,
                AnchoTextoMm = largo,
                AltoMayusculaMm = altoMayuscula,
                BaseXMm = baseX,
                BaseYMm = baseY,
                CentroXMm = centroX,
                CentroYMm = centroY
            };
        }
    }
}
