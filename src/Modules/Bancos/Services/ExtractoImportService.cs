using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SolvaDor.Modules.Bancos.Models;

namespace SolvaDor.Modules.Bancos.Services;

/// <summary>
/// Lee un extracto bancario (XLSX o CSV) y lo convierte en filas tipadas.
///
/// Detecta dinámicamente las columnas por nombre de cabecera para tolerar
/// pequeños cambios entre bancos o versiones del extracto.
/// </summary>
public static class ExtractoImportService
{
    // Nombres de cabecera habituales en extractos bancarios
    private static readonly string[] TerminosFecha      = ["fecha", "date", "fechaoperacion", "fechavalor", "fecha operacion", "fecha valor"];
    private static readonly string[] TerminosConcepto   = ["concepto", "descripcion", "descripción", "detalle", "movimiento", "description", "narrative", "texto"];
    private static readonly string[] TerminosImporte    = ["importe", "amount", "cantidad", "valor"];
    private static readonly string[] TerminosDebe       = ["debe", "cargo", "salida", "debit"];
    private static readonly string[] TerminosHaber      = ["haber", "abono", "entrada", "credit"];
    private static readonly string[] TerminosSaldo      = ["saldo", "balance"];
    private static readonly string[] TerminosReferencia = ["referencia", "reference", "concepto2", "concepto adicional", "id operacion", "id operación"];

    // Los extractos que no vienen en UTF-8 se leen en Windows-1252, que en .NET solo está
    // disponible con el proveedor de páginas de código registrado.
    static ExtractoImportService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    // -----------------------------------------------------------------------
    // Punto de entrada principal
    // -----------------------------------------------------------------------

    /// <summary>
    /// Lee el archivo y devuelve las cabeceras y las filas de datos.
    /// Detecta el separador automáticamente para CSV (;, , o tabulador).
    /// </summary>
    public static ExtractoLeido LeerArchivo(string rutaArchivo)
    {
        var extension = Path.GetExtension(rutaArchivo).ToLowerInvariant();
        // Any extension other than .xlsx, including none, is read as CSV text.
        return extension == ".xlsx" ? LeerXlsx(rutaArchivo) : LeerCsv(rutaArchivo);
    }

    // -----------------------------------------------------------------------
    // Lectura CSV
    // -----------------------------------------------------------------------

    public static ExtractoLeido LeerCsv(string rutaArchivo)
    {
        string texto = DecodificarTexto(File.ReadAllBytes(rutaArchivo));
        var filas = ParsearCsv(texto);
        if (filas.Count == 0) return new ExtractoLeido();

        return new ExtractoLeido
        {
            Cabeceras = filas[0].Select(h => h.Trim()).ToList(),
            Filas = filas.Skip(1).Where(fila => fila.Any(v => !string.IsNullOrWhiteSpace(v))).ToList(),
        };
    }

    /// <summary>
    /// Decodifica el buffer de un CSV como UTF-8. Si aparecen caracteres de
    /// reemplazo (U+FFFD), el archivo no era UTF-8 válido y se intenta de nuevo
    /// con Windows-1252; si esa codificación no está disponible se devuelve
    /// el texto UTF-8 tal cual.
    /// </summary>
    private static string DecodificarTexto(byte[] bytes)
    {
        // Invalid bytes are decoded to U+FFFD instead of throwing. That lets one check decide
        // whether the buffer was UTF-8.
        string textoUtf8 = new UTF8Encoding(false, false).GetString(bytes);
        if (!textoUtf8.Contains('\uFFFD'))
            return textoUtf8;

        // Code page 1252 comes from the provider registered in the static constructor;
        // ArgumentException is still caught in case it is not available.
        try
        {
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
        catch (ArgumentException)
        {
            return textoUtf8;
        }
    }

    /// <summary>
    /// Parsea texto CSV con soporte para comillas RFC 4180: campos entre comillas,
    /// comillas dobles dentro del campo ("") y separadores escapados.
    /// El delimitador se detecta a partir de la primera línea del documento.
    /// </summary>
    internal static List<string[]> ParsearCsv(string texto)
    {
        var resultado = new List<string[]>();
        if (string.IsNullOrEmpty(texto)) return resultado;

        // Detectar separador: el carácter más frecuente entre ; , o tabulador
        var primeraLinea = texto.Split('\n').FirstOrDefault() ?? string.Empty;
        // The most frequent of semicolon, comma and tab in the first line wins. On a tie or with
        // none present, the order of this array decides, so semicolon is the default.
        var separador = new[] { ';', ',', '\t' }
            .OrderByDescending(d => primeraLinea.Count(c => c == d))
            .First();

        var fila = new List<string>();
        var campo = new StringBuilder();
        bool enComillas = false;
        int i = 0;
        int len = texto.Length;

        while (i < len)
        {
            char c = texto[i];

            // Inside quotes, separators and line breaks are kept as field text. Only a quote
            // changes state here.
            if (enComillas)
            {
                if (c == '"')
                {
                    // Two quotes in a row are one literal quote and do not close the field, so
                    // `"a""b"` reads as `a"b`.
                    if (i + 1 < len && texto[i + 1] == '"')
                    {
                        // Comilla doble escapada -> literal
                        campo.Append('"');
                        i += 2;
                    }
                    else
                    {
                        // Cierre de comillas
                        enComillas = false;
                        i++;
                    }
                }
                else
                {
                    campo.Append(c);
                    i++;
                }
            }
            else
            {
                // A quote opens quoted mode anywhere in an unquoted field. It is dropped, and the
                // text before it stays in the same field.
                if (c == '"')
                {
                    enComillas = true;
                    i++;
                }
                else if (c == separador)
                {
                    fila.Add(campo.ToString());
                    campo.Clear();
                    i++;
                }
                else if (c == '\r')
                {
                    // Skipping every bare CR means CRLF and LF files split rows the same way. A
                    // lone CR never ends a row.
                    i++; // se ignora; si era CRLF, el siguiente char es '\n'
                }
                else if (c == '\n')
                {
                    // A row is closed only on LF outside quotes, so an empty line yields a row
                    // with one empty field. Callers filter such rows out.
                    fila.Add(campo.ToString());
                    campo.Clear();
                    resultado.Add(fila.ToArray());
                    fila = new List<string>();
                    i++;
                }
                else
                {
                    campo.Append(c);
                    i++;
                }
            }
        }

        // Última celda/línea si el archivo no termina en salto de línea
        if (campo.Length > 0 || fila.Count > 0)
        {
            fila.Add(campo.ToString());
            resultado.Add(fila.ToArray());
        }

        return resultado;
    }

    // -----------------------------------------------------------------------
    // Lectura XLSX
    //
    // Implementación mínima del subconjunto de OOXML que usan los extractos:
    // una hoja, valores inline o shared strings (`t="s"` apunta a
    // xl/sharedStrings.xml), celdas referenciadas por letras de columna.
    // -----------------------------------------------------------------------

    public static ExtractoLeido LeerXlsx(string rutaArchivo)
    {
        using var zip = ZipFile.OpenRead(rutaArchivo);
        var sharedStrings = LeerSharedStrings(zip);

        // Hojas XML por defecto: empezamos por sheet1.xml y, en su ausencia,
        // tomamos la primera hoja disponible en xl/worksheets/.
        var hojaEntry = zip.GetEntry("xl/worksheets/sheet1.xml")
                        ?? zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                                                          && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        if (hojaEntry is null) return new ExtractoLeido();

        XDocument hoja;
        using (var stream = hojaEntry.Open())
            hoja = XDocument.Load(stream);

        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var filasXml = hoja.Root?.Element(ns + "sheetData")?.Elements(ns + "row")
                        ?? Enumerable.Empty<XElement>();

        // Cada fila como diccionario { índice de columna => valor }
        // tras aplicar shared strings.
        var resultado = new List<Dictionary<int, string>>();
        int maxColumna = 0;

        foreach (var fila in filasXml)
        {
            var celdas = new Dictionary<int, string>();
            foreach (var celda in fila.Elements(ns + "c"))
            {
                // A cell without an "r" attribute maps to column 0 and overwrites whatever was
                // stored there for that row.
                int columna = ReferenciaColumnaAIndice(celda.Attribute("r")?.Value ?? string.Empty);
                var tipoTipografico = celda.Attribute("t")?.Value ?? string.Empty;
                string celdaValor = ObtenerValorCelda(celda, ns, tipoTipografico, sharedStrings);
                celdas[columna] = celdaValor;
                // The widest row sets the width of every row, so all arrays end up the same
                // length.
                if (columna > maxColumna) maxColumna = columna;
            }
            resultado.Add(celdas);
        }

        // Convertimos cada fila disperso en un array completo de columnas 0..max,
        // rellenando con string.Empty donde el XML omite celdas (filas dispersas).
        var filas = resultado
            .Select(celdas => Enumerable.Range(0, maxColumna + 1)
                .Select(c => celdas.TryGetValue(c, out var v) ? v : string.Empty)
                .ToArray())
            .Where(fila => fila.Any(v => !string.IsNullOrWhiteSpace(v)))
            .ToList();

        if (filas.Count == 0) return new ExtractoLeido();

        return new ExtractoLeido
        {
            Cabeceras = filas[0].Select(h => h.Trim()).ToList(),
            Filas = filas.Skip(1).ToList(),
        };
    }

    private static List<string> LeerSharedStrings(ZipArchive zip)
    {
        var lista = new List<string>();
        var ss = zip.GetEntry("xl/sharedStrings.xml");
        if (ss is null) return lista;

        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var stream = ss.Open();
        var doc = XDocument.Load(stream);
        foreach (var si in doc.Root?.Elements(ns + "si") ?? Enumerable.Empty<XElement>())
        {
            // Las cadenas pueden estar fragmentadas en varios nodos `t` por estilos
            // inline (negrita parcial, etc.). Concatenamos todos los fragmentos.
            string valor = string.Concat(si.Descendants(ns + "t").Select(t => t.Value));
            lista.Add(valor);
        }
        return lista;
    }

    private static string ObtenerValorCelda(XElement celdaXml, XNamespace ns, string tipo, List<string> sharedStrings)
    {
        // Inline strings keep their text in t elements rather than in v, so v must not be read for
        // them.
        if (tipo == "inlineStr")
            return string.Concat(celdaXml.Descendants(ns + "t").Select(t => t.Value));

        var valor = celdaXml.Element(ns + "v")?.Value ?? string.Empty;

        if (tipo == "s")
        {
            // A shared-string index that is non-numeric or out of range gives an empty cell
            // instead of an exception.
            if (int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx)
                && idx >= 0 && idx < sharedStrings.Count)
                return sharedStrings[idx];
            return string.Empty;
        }

        // Sin tipo (es decir, t="n" o ausente): el valor `<v>` es un número o
        // una fecha serie. El llamador se encarga de convertir si procede.
        return valor;
    }

    /// <summary>
    /// Convierte una referencia tipo 'A1'..'ZZ9' en su índice 0-based de columna.
    /// </summary>
    private static int ReferenciaColumnaAIndice(string referenciaCelda)
    {
        int valor = 0;
        foreach (char c in referenciaCelda)
        {
            // Reading stops at the first digit, so "AB12" gives 1*26+2 = 28, then 27 after the
            // shift to 0-based. "A1" gives 0.
            if (!char.IsLetter(c)) break;
            valor = valor * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }
        // Las refs vacías devuelven 0.
        return Math.Max(0, valor - 1);
    }

    // -----------------------------------------------------------------------
    // Detección de columnas
    // -----------------------------------------------------------------------

    /// <summary>
    /// Convierte un número serie de Excel/XLSX a fecha.
    /// Excel usa el 30/12/1899 como día 0 (bug deliberado manteniendo compat. con Lotus 1-2-3).
    /// </summary>
    public static DateTime? ConvertirNumeroSerieAFecha(double numeroSerie)
    {
        // 2958465 is taken as the upper bound of valid serials, and zero or negative values give
        // null. Fractional parts carry the time of day through AddDays.
        if (numeroSerie <= 0 || numeroSerie > 2958465) return null;
        try { return new DateTime(1899, 12, 30).AddDays(numeroSerie); }
        catch { return null; }
    }

    /// <summary>Detecta automáticamente qué columna es cada campo según las cabeceras.</summary>
    public static MapeoColumnas AutoDetectarColumnas(IReadOnlyList<string> cabeceras)
    {
        var normalizadas = cabeceras.Select(Normalizar).ToList();

        // Matching is by substring on normalized text, and the first header that matches any term
        // wins. Order matters: "fecha valor" is caught by "fecha".
        // Se salta la cabecera que contiene un término excluido: "fecha valor" no es el importe ("valor").
        int Buscar(string[] terminos, string[]? excluir = null) =>
            normalizadas.FindIndex(h => terminos.Any(t => h.Contains(Normalizar(t), StringComparison.Ordinal))
                && !(excluir ?? []).Any(t => h.Contains(Normalizar(t), StringComparison.Ordinal)));

        var mapeo = new MapeoColumnas
        {
            ColFecha      = Buscar(TerminosFecha),
            ColConcepto   = Buscar(TerminosConcepto),
            ColImporte    = Buscar(TerminosImporte, TerminosFecha),
            ColSaldo      = Buscar(TerminosSaldo),
            ColReferencia = Buscar(TerminosReferencia),
        };

        // Si no encontramos columna Importe pero hay Debe/Haber, ajustamos
        if (mapeo.ColImporte < 0)
        {
            int debe  = Buscar(TerminosDebe);
            int haber = Buscar(TerminosHaber);
            // Both Debe and Haber must be found. With only one of them, ColImporte stays -1 and
            // every amount becomes 0.
            if (debe >= 0 && haber >= 0)
            {
                mapeo.ColImporte      = debe;
                mapeo.ColImporteHaber = haber;
            }
        }

        return mapeo;
    }

    /// <summary>Pasa a minúsculas y quita tildes y diacríticos para comparar cabeceras.</summary>
    private static string Normalizar(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;

        var descompuesto = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // FormD followed by dropping non-spacing marks removes accents, so "Descripción" compares
        // equal to "descripcion".
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    // -----------------------------------------------------------------------
    // Conversión de filas a MovimientoBancario
    // -----------------------------------------------------------------------

    /// <summary>
    /// Convierte las filas de un extracto en objetos <see cref="MovimientoBancario"/>
    /// usando el mapeo de columnas indicado.
    /// </summary>
    public static List<MovimientoBancario> ConvertirFilas(
        ExtractoLeido extracto,
        MapeoColumnas mapeo,
        string codCuentaBanco)
    {
        var movimientos = new List<MovimientoBancario>();

        foreach (var fila in extracto.Filas)
        {
            string Get(int col) => col < 0 || col >= fila.Length ? string.Empty : fila[col];

            var fecha = ParsearFecha(Get(mapeo.ColFecha));
            // Rows whose date cannot be read are skipped silently. This also drops totals or
            // footer rows that have no date.
            if (fecha is null) continue;

            decimal importe;
            // Debe and Haber are both parsed as positive values. For example, Debe "100,00" with
            // an empty Haber gives -100, and Haber 50 gives +50.
            if (mapeo.ColImporteHaber >= 0)
            {
                // Columnas Debe/Haber separadas: Importe = Haber - Debe
                decimal debe  = ParsearImporte(Get(mapeo.ColImporte));
                decimal haber = ParsearImporte(Get(mapeo.ColImporteHaber));
                importe = haber - debe;
            }
            else
            {
                importe = ParsearImporte(Get(mapeo.ColImporte));
            }

            string concepto   = Get(mapeo.ColConcepto).Trim();
            string referencia = Get(mapeo.ColReferencia).Trim();
            // An empty balance cell stays null rather than 0, so "no balance" is kept apart from a
            // zero balance.
            decimal? saldo    = mapeo.ColSaldo >= 0 && !string.IsNullOrWhiteSpace(Get(mapeo.ColSaldo))
                ? ParsearImporte(Get(mapeo.ColSaldo))
                : (decimal?)null;

            movimientos.Add(new MovimientoBancario
            {
                CodCuentaBanco  = codCuentaBanco,
                FechaMov        = fecha.Value,
                Concepto        = concepto,
                Importe         = importe,
                Saldo           = saldo,
                Referencia      = referencia,
                FechaImportacion = DateTime.Today,
                HashLinea       = CalcularHash(codCuentaBanco, fecha.Value, concepto, importe, referencia),
            });
        }

        return movimientos;
    }

    // -----------------------------------------------------------------------
    // Parsers auxiliares
    // -----------------------------------------------------------------------

    private static DateTime? ParsearFecha(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        texto = texto.Trim();

        // Número de serie Excel (importado con valor numérico crudo)
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var serie)
            && serie > 20000 && serie < 60000)
        {
            var fechaSerie = ConvertirNumeroSerieAFecha(serie);
            if (fechaSerie.HasValue) return fechaSerie;
        }

        // TryParseExact tries these formats in order, so day-first wins when both readings fit.
        // For example, 03/04/2024 becomes 3 April.
        string[] formatos =
        [
            "dd/MM/yyyy", "d/M/yyyy",
            "yyyy-MM-dd", "dd-MM-yyyy",
            "MM/dd/yyyy", "dd.MM.yyyy",
        ];

        if (DateTime.TryParseExact(texto, formatos,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var exacto))
            return exacto;

        // The current culture is tried before the invariant culture, so the result of this
        // fallback depends on the machine's regional settings.
        if (DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var cultura))
            return cultura;

        if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv))
            return inv;

        return null;
    }

    /// <summary>
    /// Convierte un texto como "1.234,56", "-1234,56" o "1234.56" a decimal.
    /// </summary>
    public static decimal ParsearImporte(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0m;

        // Eliminar espacios y símbolo de moneda habituales
        var limpio = texto.Trim()
            .Replace("€", "").Replace("$", "").Replace(" ", "").Trim();

        // Paréntesis = negativo en contabilidad (1.234,56)
        bool negativo = limpio.StartsWith("(", StringComparison.Ordinal)
                        && limpio.EndsWith(")", StringComparison.Ordinal);
        if (negativo) limpio = limpio[1..^1];

        // Detectar si el último separador es coma (decimal) o punto (decimal)
        int posComa = limpio.LastIndexOf(',');
        int posPunto = limpio.LastIndexOf('.');

        // "1.234,56" -> punto separador de MILES, coma decimal
        //   (también válido en CSVs de exportación EN-US "1,234.56" -> coma de miles).
        if (posComa > posPunto)
            limpio = limpio.Replace(".", string.Empty).Replace(',', '.');
        else if (posPunto > posComa)
            limpio = limpio.Replace(",", string.Empty);

        // Text that cannot be parsed returns 0 instead of throwing, so an unreadable amount is
        // indistinguishable from a real zero.
        if (!decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out var resultado))
            return 0m;

        // Abs keeps "(-5)" negative instead of flipping it to positive.
        return negativo ? -Math.Abs(resultado) : resultado;
    }

    public static string CalcularHash(
        string codCuentaBanco, DateTime fecha, string concepto, decimal importe, string referencia)
    {
        // Fields are trimmed and upper-cased, and the amount is fixed to two decimals. As a
        // result, "ref1" and " REF1" and 10 and 10.00 all give the same hash.
        var raw = $"{codCuentaBanco.Trim().ToUpperInvariant()}|{fecha:yyyy-MM-dd}|{concepto.Trim().ToUpperInvariant()}|{importe.ToString("F2", CultureInfo.InvariantCulture)}|{referencia.Trim().ToUpperInvariant()}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Only the first 32 hex characters are kept, which is 128 bits of the SHA-256 digest. Any
        // change to this format changes every stored hash.
        return Convert.ToHexString(bytes)[..32];
    }

    // -----------------------------------------------------------------------
    // Tipos públicos
    // -----------------------------------------------------------------------

    public sealed class ExtractoLeido
    {
        public List<string>   Cabeceras { get; set; } = [];
        public List<string[]> Filas     { get; set; } = [];
    }

    /// <summary>
    /// Índices de columna 0-based. -1 si la columna no existe en el archivo.
    /// </summary>
    public sealed class MapeoColumnas
    {
        public int ColFecha      { get; set; } = -1;
        public int ColConcepto   { get; set; } = -1;
        public int ColImporte    { get; set; } = -1; // importe firmado, o columna Debe si hay Debe+Haber
        public int ColSaldo      { get; set; } = -1;
        public int ColReferencia { get; set; } = -1;
        public int ColImporteHaber { get; set; } = -1; // si hay Debe+Haber separados
    }
}
