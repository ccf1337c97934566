/*
 * Decides whether a print template for an issued invoice may be used in official mode, and builds
 * the Spanish error text when it may not. Problema is the entry point. It first checks for a QR
 * bound to UrlQrVerifactu. When one exists, ProblemasDelQr judges its size, position, caption and
 * phrase. Last, it checks that the official number is printed, either directly or through an
 * Evalua formula. Elementos and QrsDelDocumento walk only each group's header and footer. Font
 * checks compare against LetraDeLosDatos, the most frequent data font size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Engine;

/// <summary>
/// Comprueba que un impreso de factura emitida lleva lo que exige VERI*FACTU antes de usarlo en
/// modo oficial: el QR tributario del documento, con su rótulo encima y la frase debajo, y el
/// número oficial de la factura.
/// </summary>
public static class ComprobadorImpresoFactura
{
    /// <summary>Campo del documento que lleva la URL del QR tributario.</summary>
    public const string CampoQr = "UrlQrVerifactu";

    /// <summary>Número con el que Hacienda y el cliente identifican la factura.</summary>
    public const string CampoNumeroOficial = "NumSerieFactura";

    /// <summary>
    /// These bounds apply to the code itself, as returned by
    /// LegacyQrBitmapGenerator.LadoDelCodigoMm, not to the element; the error message adds 4 mm to
    /// each bound to give the element's size.
    /// </summary>
    public const double LadoMinimoDelCodigoMm = 30.0;
    public const double LadoMaximoDelCodigoMm = 40.0;

    /// <summary>
    /// The caption and both phrases are compared after whitespace is collapsed by Normalizar, and
    /// case is ignored.
    /// </summary>
    public const string RotuloQr = "QR tributario:";
    public const string FraseCorta = "VERI*FACTU";
    public const string FraseLarga = "Factura verificable en la sede electrónica de la AEAT";

    public const double DistanciaMaximaAlQrMm = 8.0;

    /// <summary>Solo los impresos cuyo nombre empieza por "FacCli" son facturas emitidas.</summary>
    public static bool EsFacturaEmitida(string nombreFichero)
        => Path.GetFileNameWithoutExtension(nombreFichero ?? string.Empty)
               .Trim()
               .StartsWith("FacCli", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A QR counts only if it has a non-blank GroupName and its field, after the last dot, is
    /// UrlQrVerifactu; for example "FacCli.UrlQrVerifactu" matches.
    /// </summary>
    public static bool LlevaQrTributario(LegacyImpresoDefinition definicion)
        => Elementos(definicion).OfType<LegacyQrElement>()
            .Any(q => !string.IsNullOrWhiteSpace(q.GroupName) &&
                      UltimaParte(q.FieldOrText).Equals(CampoQr, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as a data field naming NumSerieFactura,
    /// or else an Evalua field whose formula is shown to yield the official number.
    /// </summary>
    public static bool ImprimeNumeroOficial(LegacyImpresoDefinition definicion)
        => Elementos(definicion).OfType<LegacyTextField>()
            .Any(t => (t.Kind == LegacyFieldKind.Dades || t.Kind == LegacyFieldKind.BlocDades) &&
                      UltimaParte(t.FieldOrText).Equals(CampoNumeroOficial, StringComparison.OrdinalIgnoreCase) ||
                      (t.Kind == LegacyFieldKind.Evalua && LaFormulaSacaElNumeroOficial(t.FieldOrText)));

    /// <summary>
    /// The two values differ, so the evaluated result shows which field reached the output.
    /// </summary>
    private const string NumeroOficialDePrueba = "OFICIAL-COMPROBADOR-2026-000001";
    private const string NumeroInternoDePrueba = "987654";

    private static bool LaFormulaSacaElNumeroOficial(string formula)
    {
        // A formula that never names NumSerieFactura cannot print it, so it is rejected without
        // being evaluated.
        if (string.IsNullOrWhiteSpace(formula) ||
            !formula.Contains(CampoNumeroOficial, StringComparison.OrdinalIgnoreCase))
            return false;

        // Se evalúa la fórmula con un número oficial y uno interno de prueba y se mira si el
        // resultado lleva el oficial.
        var r = LegacyFormulaEvaluator.Evaluar(formula,
            (_, campo) => UltimaParte(campo).Equals(CampoNumeroOficial, StringComparison.OrdinalIgnoreCase)
                ? NumeroOficialDePrueba
                : UltimaParte(campo).Equals("NumFactura", StringComparison.OrdinalIgnoreCase)
                    ? NumeroInternoDePrueba : string.Empty,
            _ => null);
        // Any other field resolves to an empty string. A formula that prints NumFactura yields
        // "987654" and fails, while one that adds a prefix to NumSerieFactura still contains the
        // sentinel and passes.
        return r.EsCorrecto &&
               (Convert.ToString(r.Valor, CultureInfo.InvariantCulture) ?? "").Contains(
                   NumeroOficialDePrueba, StringComparison.Ordinal);
    }

    /// <summary>
    /// Texto para el recuadro de error, o null si el documento es libre de imprimirse en este modo.
    /// Solo entra en vigor en modo oficial con una factura emitida.
    /// </summary>
    public static string? Problema(string nombreFichero, LegacyImpresoDefinition definicion,
        bool modoOficial, bool documentoEsFacturaEmitida = false)
    {
        if (!modoOficial) return null;
        // A true documentoEsFacturaEmitida forces the check whatever the file name is.
        if (!documentoEsFacturaEmitida && !EsFacturaEmitida(nombreFichero)) return null;

        // Placement problems are only gathered when a QR exists, so a missing QR yields one line
        // instead of many.
        var faltan = new List<string>();
        if (!LlevaQrTributario(definicion))
            faltan.Add("• El código QR de VERI*FACTU. Es obligatorio en toda factura emitida, y tiene " +
                       "que salir del propio documento (campo " + CampoQr + "), no de un texto fijo.");
        else
            faltan.AddRange(ProblemasDelQr(definicion));
        if (!ImprimeNumeroOficial(definicion))
            faltan.Add("• El número oficial de la factura (" + CampoNumeroOficial + "). Este impreso " +
                       "saca el contador interno del programa, que NO es el número que consta en Hacienda.");

        // Null means printing is allowed.
        if (faltan.Count == 0) return null;
        // Only the file name is shown, without its folder.
        string nombre = Path.GetFileName(nombreFichero ?? "").Trim();
        return "El impreso \"" + nombre + "\" no se puede usar para una factura, porque:" + Environment.NewLine +
               Environment.NewLine + string.Join(Environment.NewLine, faltan) + Environment.NewLine +
               Environment.NewLine +
               "Las facturas de este programa son de VERI*FACTU, así que una factura impresa así no cumple. " +
               "Usa FacCliDiv, FacCliModerno, FacCliModernoA5 o, para el TPV, ticket, que están al día." +
               Environment.NewLine + Environment.NewLine +
               "Si este impreso es tuyo y lo necesitas, cópiale el rótulo «" + RotuloQr + "», el QR, " +
               "la frase VERI*FACTU y el número desde cualquiera de esos con el Generador de Impresos.";
    }

    /// <summary>
    /// Problemas de colocación y tamaño del QR. Se prueba cada QR del documento y vale el primero
    /// que cumple sin ningún problema; si ninguno cumple se devuelven los del primero.
    /// </summary>
    public static IReadOnlyList<string> ProblemasDelQr(LegacyImpresoDefinition definicion)
    {
        // The list is materialised so the iterator runs once.
        var qrs = QrsDelDocumento(definicion).ToList();
        if (qrs.Count == 0) return Array.Empty<string>();

        double letraDeLosDatos = LetraDeLosDatos(definicion);
        List<string>? errores = null;
        foreach (var (grupo, bloque, esCabecera, qr) in qrs)
        {
            var pt = ProblemasDeEsteQr(grupo, bloque, esCabecera, qr, letraDeLosDatos);
            // The first QR with no problems makes the whole document pass.
            if (pt.Count == 0) return Array.Empty<string>();
            // The ??= operator keeps the first QR's errors, and later QRs cannot overwrite them.
            errores ??= pt;
        }
        return errores ?? new List<string>();
    }

    private static List<string> ProblemasDeEsteQr(LegacyGroup grupo, LegacyBlock bloque,
        bool esCabecera, LegacyQrElement qr, double letraDeLosDatos)
    {
        // Uses a decimal comma and at most one decimal, so 34.5 becomes "34,5" and 30.0 becomes
        // "30".
        static string pt(double v) => v.ToString("0.#", CultureInfo.GetCultureInfo("es-ES"));
        var faltan = new List<string>();
        double codigo = LegacyQrBitmapGenerator.LadoDelCodigoMm(qr.LadoMm);
        // The 0.001 tolerance absorbs floating-point error, so a code of exactly 30 or 40 mm
        // passes.
        if (codigo < LadoMinimoDelCodigoMm - 0.001 || codigo > LadoMaximoDelCodigoMm + 0.001)
            faltan.Add("• El QR mide " + pt(qr.LadoMm) + " mm con su margen blanco, y el código queda en " +
                       pt(codigo) + " mm. La AEAT lo pide entre " + pt(LadoMinimoDelCodigoMm) + " y " +
                       pt(LadoMaximoDelCodigoMm) + " mm, así que el elemento tiene que medir entre " +
                       pt(LadoMinimoDelCodigoMm + 4) + " y " + pt(LadoMaximoDelCodigoMm + 4) + " mm.");
        // The check rejects footers and also headers of a Cos group.
        if (!esCabecera || grupo.Type == LegacyGroupType.Cos)
            faltan.Add("• El QR está en un pie o en las líneas. La AEAT lo quiere al principio de la " +
                       "factura, arriba: tiene que ir en una cabecera.");

        // Y grows downward here: arriba is the smaller Y and abajo is Ymm plus the side.
        double izquierda = qr.Xmm, derecha = qr.Xmm + qr.LadoMm, arriba = qr.Ymm, abajo = qr.Ymm + qr.LadoMm;
        // Only plain Text fields in the QR's own block that overlap it horizontally are candidates
        // for the caption and the phrase.
        var enLaFranja = bloque.Elements.OfType<LegacyTextField>()
            .Where(t => t.Kind == LegacyFieldKind.Text && SeSolapanEnHorizontal(t, izquierda, derecha))
            .ToList();
        // The caption must start above the QR top and no more than 8 mm above it; with a QR at
        // Y=50 that means Y in [42, 50).
        var rotulo = enLaFranja.FirstOrDefault(t => Normalizar(t.FieldOrText).Equals(
            Normalizar(RotuloQr), StringComparison.OrdinalIgnoreCase) && t.Ymm < arriba && t.Ymm >= arriba - 8.0);
        if (rotulo == null)
            faltan.Add("• El rótulo «" + RotuloQr + "» justo encima del QR, en el mismo bloque. La " +
                       "especificación de la AEAT dice que tiene que ir siempre delante del código.");
        else if (rotulo.FontSize < letraDeLosDatos)
            faltan.Add("• El rótulo «" + RotuloQr + "» va a " + pt(rotulo.FontSize) + " puntos y los " +
                       "datos de la factura a " + pt(letraDeLosDatos) + ". Tiene que ir a " +
                       pt(letraDeLosDatos) + " o más.");

        // The window runs from 1 mm above the QR bottom to 8 mm below it, and fields are sorted
        // into reading order so that a phrase split across fields can be rejoined. With Y=50 and a
        // side of 36, the window is [85, 94].
        var debajo = enLaFranja.Where(t => t.Ymm >= abajo - 1.0 && t.Ymm <= abajo + 8.0)
            .OrderBy(t => t.Ymm).ThenBy(t => t.Xmm).ToList();
        string textoDebajo = Normalizar(string.Join(" ", debajo.Select(t => t.FieldOrText)));
        // The short phrase must be one whole field, but the long phrase may span several fields
        // joined in reading order.
        bool laFrase = debajo.Any(t => Normalizar(t.FieldOrText).Equals(FraseCorta, StringComparison.OrdinalIgnoreCase));
        bool laFraseLarga = textoDebajo.Contains(Normalizar(FraseLarga), StringComparison.OrdinalIgnoreCase);
        if (!laFrase && !laFraseLarga)
            faltan.Add("• La frase «" + FraseCorta + "» (o «" + FraseLarga + "», con la tilde) justo " +
                       "debajo del QR, en el mismo bloque. La pide el art. 20 de la Orden HAC/1177/2024.");
        else
        {
            // For the long phrase every field below counts, so the font check takes the smallest
            // of them; for the short phrase only its first matching field counts.
            var textosDeLaFrase = !laFrase
                ? debajo
                : debajo.Where(t => Normalizar(t.FieldOrText).Equals(FraseCorta, StringComparison.OrdinalIgnoreCase))
                    .Take(1).ToList();
            // Min cannot see an empty list here, because either phrase match implies at least one
            // field below the QR.
            double letraDeLaFrase = textosDeLaFrase.Min(t => t.FontSize);
            if (letraDeLaFrase < letraDeLosDatos)
                faltan.Add("• La frase de debajo del QR va a " + pt(letraDeLaFrase) + " puntos y los " +
                           "datos de la factura a " + pt(letraDeLosDatos) + ". Tiene que ir a " +
                           pt(letraDeLosDatos) + " o más.");
            // Only checks that each phrase field's condition mentions UrlQrVerifactu somewhere,
            // not its exact form.
            if (textosDeLaFrase.Any(t => !t.ConditionExpression.Contains(CampoQr, StringComparison.OrdinalIgnoreCase)))
                faltan.Add("• La frase de debajo del QR sale siempre. Tiene que salir solo cuando la " +
                           "factura tiene QR (condición «" + grupo.Name + "." + CampoQr + "<>»): en una " +
                           "factura que no es de VERI*FACTU sería falsa.");
        }
        return faltan;
    }

    /// <summary>
    /// Returns the most frequent data-field font size, rounded to 0.1, with ties going to the
    /// larger size; for sizes 9, 9, 10, 10 and 8 the result is 10.
    /// </summary>
    public static double LetraDeLosDatos(LegacyImpresoDefinition definicion)
    {
        var letras = Elementos(definicion).OfType<LegacyTextField>()
            .Where(t => t.Kind is LegacyFieldKind.Dades or LegacyFieldKind.BlocDades
                or LegacyFieldKind.Totals or LegacyFieldKind.Comptador or LegacyFieldKind.Evalua)
            .Select(t => Math.Round(t.FontSize, 1))
            .ToList();
        // With no data fields the result is 0, so a non-negative caption or phrase size never
        // fails a font check.
        if (letras.Count == 0) return 0;
        return letras.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
    }

    /// <summary>QR del campo tributario en cabeceras y pies, por grupo.</summary>
    private static IEnumerable<(LegacyGroup grupo, LegacyBlock bloque, bool esCabecera, LegacyQrElement qr)> QrsDelDocumento(
        LegacyImpresoDefinition d)
    {
        // Uses the same QR filter as LlevaQrTributario, so ProblemasDelQr finds a QR whenever that
        // method returns true. Header blocks are flagged true and footer blocks false.
        foreach (var g in d.Groups)
            foreach (var (b, cabecera) in new (LegacyBlock? b, bool c)[] { (g.Header, true), (g.Footer, false) })
            {
                if (b == null) continue;
                foreach (var q in b.Elements.OfType<LegacyQrElement>())
                    if (!string.IsNullOrWhiteSpace(q.GroupName) &&
                        UltimaParte(q.FieldOrText).Equals(CampoQr, StringComparison.OrdinalIgnoreCase))
                        yield return (g, b, cabecera, q);
            }
    }

    private static bool SeSolapanEnHorizontal(LegacyTextField t, double izquierda, double derecha)
    {
        // Without a set width, the width is estimated as length × font size × 0.2 mm, with a
        // minimum of 1 mm; for example, "QR tributario:" at 10 pt gives 28 mm.
        double ancho = t.WidthMm > 0 ? t.WidthMm : Math.Max(1, (t.FieldOrText?.Length ?? 0) * t.FontSize * 0.2);
        // Edges that only touch still count as overlapping.
        return t.Xmm <= derecha && t.Xmm + ancho >= izquierda;
    }

    /// <summary>
    /// Splitting with no separators splits on any whitespace, so runs of spaces, tabs or line
    /// breaks collapse to single spaces and the ends are trimmed.
    /// </summary>
    private static string Normalizar(string texto)
        => string.Join(" ", (texto ?? string.Empty).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A null definition yields no elements, so the checks report items as missing instead of
    /// throwing.
    /// </summary>
    private static IEnumerable<LegacyElement> Elementos(LegacyImpresoDefinition? d)
    {
        if (d == null) yield break;
        foreach (var g in d.Groups)
            foreach (var b in new[] { g.Header, g.Footer })
                if (b != null)
                    foreach (var e in b.Elements) yield return e;
    }

    /// <summary>Lo que hay después del último punto, como "NumFactura" en "FacCli.NumFactura".</summary>
    private static string UltimaParte(string campo)
    {
        string t = (campo ?? string.Empty).Trim();
        int punto = t.LastIndexOf('.');
        // When there is no dot or the dot comes last, the trimmed text is returned whole; for
        // example, "FacCli." stays "FacCli.".
        return punto < 0 || punto >= t.Length - 1 ? t : t.Substring(punto + 1);
    }
}
