using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace SolvaDor.Shared.Importacion.Informe;

/// <summary>
/// Escribe una hoja de cálculo .xlsx sencilla (una hoja, la primera fila de títulos en negrita),
/// sin librerías: el formato es un ZIP con unos pocos XML. Las celdas van como texto salvo las que
/// la función <c>numerica</c> diga que son números.
/// </summary>
public static class EscritorXlsx
{
    /// <summary>Una celda numérica: el valor y si se enseña sin decimales.</summary>
    public readonly record struct CeldaNumerica(decimal Valor, bool SinDecimales);

    /// <summary>
    /// Para los informes: los importes con formato español («1.234,56», «-3,5», «12 %» no) pasan a
    /// números con dos decimales; lo demás se queda como texto.
    /// </summary>
    public static Func<int, string, CeldaNumerica?> ElDineroDeUnInforme { get; } = (_, texto) =>
    {
        var t = (texto ?? string.Empty).Trim();
        if (t.Length == 0 || !t.Any(char.IsDigit) || t.Any(c => char.IsLetter(c) || c is '%' or '/' or ':')) return null;
        return decimal.TryParse(t.Replace("€", "").Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("es-ES"), out var d)
            ? new CeldaNumerica(d, false)
            : null;
    };

    public static void Escribir(string ruta, string nombreHoja, IReadOnlyList<string> titulos,
        IEnumerable<IReadOnlyList<string>> filas, Func<int, string, CeldaNumerica?>? numerica)
    {
        var hoja = new StringBuilder();
        hoja.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
            .Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        int numeroFila = 1;
        EscribirFila(hoja, numeroFila++, titulos ?? Array.Empty<string>(), null, estilo: 1);
        foreach (var fila in filas ?? Enumerable.Empty<IReadOnlyList<string>>())
            EscribirFila(hoja, numeroFila++, fila ?? Array.Empty<string>(), numerica, estilo: 0);
        hoja.Append("</sheetData></worksheet>");

        var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        using var flujo = new FileStream(ruta, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(flujo, ZipArchiveMode.Create);
        Poner(zip, "[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
            "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
            "</Types>");
        Poner(zip, "_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
            "</Relationships>");
        Poner(zip, "xl/workbook.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            "<sheets><sheet name=\"" + Xml(NombreDeHoja(nombreHoja)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Poner(zip, "xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
            "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
            "</Relationships>");
        Poner(zip, "xl/styles.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"4\">" +
            "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"3\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "</cellXfs></styleSheet>");
        Poner(zip, "xl/worksheets/sheet1.xml", hoja.ToString());
    }

    private static void EscribirFila(StringBuilder hoja, int numeroFila, IReadOnlyList<string> celdas,
        Func<int, string, CeldaNumerica?>? numerica, int estilo)
    {
        hoja.Append("<row r=\"").Append(numeroFila).Append("\">");
        for (int c = 0; c < celdas.Count; c++)
        {
            var texto = celdas[c] ?? string.Empty;
            var referencia = Lectura.HojaCalculo.LetraColumna(c) + numeroFila.ToString(CultureInfo.InvariantCulture);
            if (numerica?.Invoke(c, texto) is { } numero)
            {
                hoja.Append("<c r=\"").Append(referencia).Append("\" s=\"").Append(numero.SinDecimales ? 3 : 2).Append("\"><v>")
                    .Append(numero.Valor.ToString(CultureInfo.InvariantCulture)).Append("</v></c>");
                continue;
            }
            if (texto.Length == 0) continue;
            hoja.Append("<c r=\"").Append(referencia).Append("\" t=\"inlineStr\"")
                .Append(estilo > 0 ? " s=\"" + estilo + "\"" : string.Empty)
                .Append("><is><t xml:space=\"preserve\">").Append(Xml(texto)).Append("</t></is></c>");
        }
        hoja.Append("</row>");
    }

    private static void Poner(ZipArchive zip, string nombre, string contenido)
    {
        var entrada = zip.CreateEntry(nombre, CompressionLevel.Optimal);
        using var escritor = new StreamWriter(entrada.Open(), new UTF8Encoding(false));
        escritor.Write(contenido);
    }

    private static string NombreDeHoja(string nombre)
    {
        var limpio = new string((nombre ?? "Hoja1").Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        if (limpio.Length == 0) limpio = "Hoja1";
        return limpio.Length > 31 ? limpio[..31] : limpio;
    }

    private static string Xml(string texto) =>
        SecurityElement.Escape(new string(texto.Where(c => c == '\t' || c == '\n' || c == '\r' || c >= ' ').ToArray())) ?? string.Empty;
}
