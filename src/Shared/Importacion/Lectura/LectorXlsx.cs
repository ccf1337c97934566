using System.IO.Compression;
using System.Text;
using System.Xml;

namespace SolvaDor.Shared.Importacion.Lectura;

/// <summary>
/// Lee un .xlsx (SpreadsheetML) sin depender del ACE ni de Excel instalado.
///
/// Lo que interpreta:
///  - xl/workbook.xml + rels: lista de hojas, su orden y el epoch de fechas (base 1904).
///  - xl/sharedStrings.xml: cadenas compartidas (concatenando los trozos con formato).
///  - xl/styles.xml: qué estilos son fechas, para formatear el serial como fecha.
///  - xl/worksheets/sheetN.xml: celdas, en los cuatro tipos: shared string, número,
///    booleano e inline string. Lo demás (fórmulas) se lee como valor cacheado.
///
/// Decisiones:
///  - Cuentan como fecha los formatos incorporados 14-22 y 45-47 y los de usuario cuyo
///    código lleva letras de fecha u hora fuera de comillas y corchetes.
///  - Los seriales de fecha que no caben en el calendario salen como número.
///  - Los enteros por debajo de 10^15 salen sin decimales ni exponente; el resto, con 15
///    cifras significativas.
///  - Solo se guardan las celdas con texto; las filas vacías del final se quitan.
/// </summary>
public static class LectorXlsx
{
    public static LibroCalculo Leer(string ruta)
    {
        // se abre compartido: Excel puede tener el fichero abierto, y `AbrirCompartido`
        // convierte los fallos de acceso en ErrorLecturaException
        using var flujo = AbrirCompartido(ruta);
        // The stream from the overload below is left open so this using can dispose it.
        return Leer(flujo);
    }

    /// <summary>Lector sobre un flujo ya abierto; el flujo no se cierra.</summary>
    public static LibroCalculo Leer(Stream flujo)
    {
        ZipArchive zip;
        try
        {
            // leaveOpen keeps the caller's stream alive after the archive is disposed.
            zip = new ZipArchive(flujo, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException e)
        {
            // un .xlsx protegido con contraseña o cifrado no es un ZIP en claro (llega como
            // flujo OLE cifrado)
            throw new ErrorLecturaException("El fichero no es un .xlsx válido. Si está protegido con contraseña, quítasela en Excel y vuelve a guardarlo; si es un .xls antiguo, guárdalo como .xlsx.", e);
        }

        using (zip)
        {
            var cadenas = LeerCadenasCompartidas(zip);
            // Shared strings and date styles are read before the sheets, because every cell lookup
            // depends on them.
            var estilosFecha = LeerEstilosDeFecha(zip);
            (bool fecha1904, var hojas) = LeerLibro(zip);

            var resultado = new List<HojaCalculo>();
            foreach ((string nombre, string destino) in hojas)
            {
                ZipArchiveEntry? entrada = Buscar(zip, destino);
                // A sheet whose part is missing from the archive is skipped rather than failing
                // the whole workbook.
                if (entrada is null) continue;

                resultado.Add(new HojaCalculo(nombre, LeerHoja(entrada, cadenas, estilosFecha, fecha1904)));
            }

            // An empty sheet still counts here; this only fires when no sheet part was found at
            // all.
            if (resultado.Count == 0)
                throw new ErrorLecturaException("El libro no tiene ninguna hoja con datos.");

            return new LibroCalculo(resultado);
        }
    }

    // ----------------------------------------------------------------------------------
    // Libro: hojas y convenio de fechas
    // ----------------------------------------------------------------------------------

    private static (bool Fecha1904, List<(string Nombre, string Destino)> Hojas) LeerLibro(ZipArchive zip)
    {
        ZipArchiveEntry libro = Buscar(zip, "xl/workbook.xml")
            ?? throw new ErrorLecturaException("El fichero no es un libro de Excel (falta xl/workbook.xml).");

        var rels = new Dictionary<string, string>();
        ZipArchiveEntry? entradaRels = Buscar(zip, "xl/_rels/workbook.xml.rels");
        if (entradaRels is not null)
        {
            using var origen = entradaRels.Open();
            using var xr = CrearLector(origen);
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "Relationship")
                {
                    string? id = xr.GetAttribute("Id");
                    string? objetivo = xr.GetAttribute("Target");
                    if (id is not null && objetivo is not null)
                        rels[id] = objetivo.StartsWith('/')
                            ? objetivo.TrimStart('/')
                            : "xl/" + objetivo;
                }
            }
        }

        bool fecha1904 = false;
        var hojas = new List<(string, string)>();

        using (var origen = libro.Open())
        using (var xr = CrearLector(origen))
        {
            while (xr.Read())
            {
                if (xr.NodeType != XmlNodeType.Element) continue;

                if (xr.LocalName == "workbookPr")
                {
                    string? d = xr.GetAttribute("date1904");
                    // Both "1" and "true" in any case switch the workbook to the 1904 date base.
                    fecha1904 = d == "1" || string.Equals(d, "true", StringComparison.OrdinalIgnoreCase);
                }
                else if (xr.LocalName == "sheet")
                {
                    // The fallback name is numbered by position, so the third unnamed sheet
                    // becomes Hoja3.
                    string nombre = xr.GetAttribute("name") ?? $"Hoja{hojas.Count + 1}";
                    // el atributo `r:id` va con prefijo de espacio de nombres: se busca por su nombre local;
                    // sin él se recurre a `sheet{N}.xml`
                    string? idRelacion = AtributoPorNombreLocal(xr, "id");

                    string destino = idRelacion is not null && rels.TryGetValue(idRelacion, out string? resuelto)
                        ? resuelto
                        : $"xl/worksheets/sheet{hojas.Count + 1}.xml";

                    hojas.Add((nombre, NormalizarRuta(destino)));
                }
            }
        }

        return (fecha1904, hojas);
    }

    // ----------------------------------------------------------------------------------
    // Cadenas compartidas
    // ----------------------------------------------------------------------------------

    private static List<string> LeerCadenasCompartidas(ZipArchive zip)
    {
        var cadenas = new List<string>();
        ZipArchiveEntry? entrada = Buscar(zip, "xl/sharedStrings.xml");
        if (entrada is null) return cadenas;

        using var origen = entrada.Open();
        using var xr = CrearLector(origen);
        while (xr.Read())
        {
            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "si")
                cadenas.Add(LeerTextoEnriquecido(xr));
        }
        return cadenas;
    }

    /// <summary>Un «si» o «is» puede llevar varios «t» (texto con formato) y los que cuelgan
    /// de «rPh» son el ruby del asiático y no forman parte del valor de la celda.</summary>
    private static string LeerTextoEnriquecido(XmlReader xr)
    {
        if (xr.IsEmptyElement) return string.Empty;

        var acumulador = new StringBuilder();
        int profundidad = xr.Depth;
        // Read past the start tag. The loop then stops on the matching end tag, at the same depth,
        // and leaves the reader there.
        xr.Read();
        while (!xr.EOF && !(xr.NodeType == XmlNodeType.EndElement && xr.Depth == profundidad))
        {
            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "rPh")
                xr.Skip();
            else if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "t")
                acumulador.Append(xr.ReadElementContentAsString());
            else
                xr.Read();
        }
        return acumulador.ToString();
    }

    // ----------------------------------------------------------------------------------
    // Estilos: qué índices contienen una fecha
    // ----------------------------------------------------------------------------------

    private static HashSet<int> LeerEstilosDeFecha(ZipArchive zip)
    {
        var estilos = new HashSet<int>();
        ZipArchiveEntry? entrada = Buscar(zip, "xl/styles.xml");
        if (entrada is null) return estilos;

        var formatosDeUsuario = new Dictionary<int, string>();
        var xfs = new List<int>();                              // numFmtId de cada cellXf, en orden

        using (var origen = entrada.Open())
        using (var xr = CrearLector(origen))
        {
            // The "xf" elements under cellStyleXfs also exist but do not count. Only the ones
            // inside cellXfs line up with a cell's "s" index.
            bool dentroDeCellXfs = false;
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.Element)
                {
                    if (xr.LocalName == "numFmt" && int.TryParse(xr.GetAttribute("numFmtId"), out int id))
                        formatosDeUsuario[id] = xr.GetAttribute("formatCode") ?? string.Empty;
                    else if (xr.LocalName == "cellXfs")
                        dentroDeCellXfs = !xr.IsEmptyElement;
                    else if (dentroDeCellXfs && xr.LocalName == "xf")
                        xfs.Add(int.TryParse(xr.GetAttribute("numFmtId"), out int flag) ? flag : 0);
                }
                else if (xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "cellXfs")
                    dentroDeCellXfs = false;
            }
        }

        for (int i = 0; i < xfs.Count; i++)
        {
            // 14-22 y 45-47 son formatos incorporados de fecha y hora; los de usuario cuentan
            // si su código tiene letras de fecha u hora
            int codigo = xfs[i];
            bool fija = codigo is >= 14 and <= 22 or >= 45 and <= 47;
            // Style i is a date when its format is one of the built-in ranges, or a user format
            // whose code passes CodigoEsFecha.
            if (fija || (formatosDeUsuario.TryGetValue(codigo, out string? formato) && CodigoEsFecha(formato)))
                estilos.Add(i);
        }
        return estilos;
    }

    /// <summary>¿El código tiene letras de fecha u hora? Se saltan los literales entre
    /// comillas y lo que va entre corchetes (colores, condiciones, duraciones).</summary>
    internal static bool CodigoEsFecha(string codigo)
    {
        bool enCadena = false, enCorchete = false;
        foreach (char c in codigo)
        {
            if (c == '"') { enCadena = !enCadena; continue; }
            if (enCadena) continue;
            if (c == '[') { enCorchete = true; continue; }
            if (c == ']') { enCorchete = false; continue; }
            // Outside quotes and brackets, "h:mm" or "dd/mm" is enough to count as a date. Letters
            // inside "[Red]" or quoted literals are ignored.
            if (!enCorchete && "dmyhsDMYHS".Contains(c)) return true;
        }
        return false;
    }

    // ----------------------------------------------------------------------------------
    // Hoja
    // ----------------------------------------------------------------------------------

    // las hojas se recorren por etiquetas en vez de XmlDocument: una hoja con 100.000
    // filas no cabe cómoda en memoria como DOM
    private static List<string[]> LeerHoja(
        ZipArchiveEntry entrada, List<string> cadenas, HashSet<int> estilosFecha, bool fecha1904)
    {
        // SortedDictionary allows <row> gaps and out-of-order r attributes. Missing rows are
        // padded in as empty ones later.
        var filas = new SortedDictionary<int, Dictionary<int, string>>();
        int filaActual = -1;

        using (var origen = entrada.Open())
        using (var xr = CrearLector(origen))
        {
            while (xr.Read())
            {
                if (xr.NodeType != XmlNodeType.Element) continue;

                if (xr.LocalName == "row")
                {
                    // r es optativo: sin él, la fila sigue a la anterior
                    filaActual = int.TryParse(xr.GetAttribute("r"), out int r) ? r - 1 : filaActual + 1;
                    if (!filas.ContainsKey(filaActual))
                        filas[filaActual] = new Dictionary<int, string>();
                }
                else if (xr.LocalName == "c")
                {
                    // A <c> that appears before any <row> is placed in row 0.
                    if (filaActual < 0) filaActual = 0;
                    if (!filas.TryGetValue(filaActual, out Dictionary<int, string>? celdas))
                        filas[filaActual] = celdas = new Dictionary<int, string>();

                    string? referencia = xr.GetAttribute("r");
                    int columna = referencia is not null
                        ? ColumnaDeReferencia(referencia)
                        : (celdas.Count == 0 ? 0 : celdas.Keys.Max() + 1);

                    // la fila de la referencia de celda («A1») manda sobre el contador de <row>
                    if (referencia is not null)
                    {
                        int fila = FilaDeReferencia(referencia);
                        // If the cell reference has no digits, FilaDeReferencia returns -1 and the
                        // current row is kept.
                        if (fila >= 0 && fila != filaActual)
                        {
                            filaActual = fila;
                            if (!filas.TryGetValue(filaActual, out celdas))
                                filas[filaActual] = celdas = new Dictionary<int, string>();
                        }
                    }

                    string tipo = xr.GetAttribute("t") ?? "n";
                    // A missing or unparseable s is style 0. That is a date only if cellXfs entry
                    // 0 is one.
                    int estilo = int.TryParse(xr.GetAttribute("s"), out int s) ? s : 0;

                    string? valor = null, inline = null;
                    if (!xr.IsEmptyElement)
                    {
                        int profundidad = xr.Depth;
                        xr.Read();
                        while (!xr.EOF && !(xr.NodeType == XmlNodeType.EndElement && xr.Depth == profundidad))
                        {
                            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "v")
                                valor = xr.ReadElementContentAsString();
                            else if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "is")
                            {
                                inline = LeerTextoEnriquecido(xr);   // consume el elemento
                                // `LeerTextoEnriquecido` deja el lector sobre la etiqueta de cierre: se avanza
                                xr.Read();
                            }
                            else if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "f")
                                xr.Skip();
                            else
                                xr.Read();
                        }
                    }

                    // texto de la celda según su tipo; las que quedan vacías no se guardan
                    string texto = tipo switch
                    {
                        "s" => int.TryParse(valor, out int i) && i >= 0 && i < cadenas.Count ? cadenas[i] : string.Empty,
                        "inlineStr" => inline ?? valor ?? string.Empty,     // casi nunca lleva <v>: usa <t>
                        "str" => valor ?? string.Empty,
                        "b" => valor == "1" ? "Sí" : valor == "0" ? "No" : string.Empty,
                        "e" => string.Empty,                                 // error de fórmula (#N/A, #DIV/0!…)
                        "d" => valor ?? string.Empty,                        // t="d": fecha ISO tal cual
                        _ => FormatearNumero(valor, estilosFecha.Contains(estilo), fecha1904)
                    };

                    if (texto.Length > 0)
                        celdas[columna] = texto;
                }
            }
        }

        if (filas.Count == 0) return new List<string[]>();

        int ultimaFila = filas.Keys.Max();
        // The width is the highest column used in any row, plus one. Every row is padded to that
        // width, so all arrays come out the same length.
        int ancho = filas.Values.Where(f => f.Count > 0).Select(f => f.Keys.Max() + 1).DefaultIfEmpty(0).Max();

        var resultado = new List<string[]>(ultimaFila + 1);
        for (int i = 0; i <= ultimaFila; i++)
        {
            var fila = new string[ancho];
            Array.Fill(fila, string.Empty);
            if (filas.TryGetValue(i, out Dictionary<int, string>? celdas))
                foreach ((int c, string v) in celdas)
                    if (c < ancho) fila[c] = v;
            resultado.Add(fila);
        }

        // Only trailing empty rows are trimmed; empty rows between data rows are kept so row
        // positions stay intact.
        while (resultado.Count > 0 && HojaCalculo.FilaVacia(resultado[^1]))
            resultado.RemoveAt(resultado.Count - 1);
        return resultado;
    }

    /// <summary>
    /// Valor numérico de una celda → texto: fecha si el estilo lo es y el serial cabe en el
    /// calendario; si no, el número.
    /// </summary>
    internal static string FormatearNumero(string? valor, bool esFecha, bool fecha1904)
    {
        if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
        if (!double.TryParse(valor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double numero))
            return valor;

        // 2958466 is one past the last serial that FromOADate accepts (31/12/9999). Serials of 0
        // or below are shown as numbers.
        if (esFecha && numero is > 0 and < 2958466)
        {
            try
            {
                // A 1904-based serial is shifted by 1462 days to reach the 1900 base. Example:
                // serial 0 under 1904 becomes 1462, which is 01/01/1904.
                var fecha = DateTime.FromOADate(fecha1904 ? numero + 1462 : numero);
                return fecha.TimeOfDay == TimeSpan.Zero
                    ? fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    : fecha.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (ArgumentException) { /* serial absurdo: se ve como número */ }
        }

        // enteros por debajo de 10^15: sin decimales ni exponente; el resto, con 15 cifras significativas
        if (Math.Abs(numero) < 1e15 && numero == Math.Floor(numero))
            return ((long)numero).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // G15 avoids float noise such as 0.1+0.2 printing as 0.30000000000000004.
        return SinAmbiguedad(numero.ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
    }

    // con exactamente tres decimales, «1.234» se leería como un millar con punto de miles:
    // se escribe con coma decimal («1,234»)
    internal static string SinAmbiguedad(string numero)
    {
        int separador = numero.IndexOf('.');
        // Only numbers with exactly three decimals are touched. "1.5" and "1.2345" come back
        // unchanged.
        if (separador <= 0 || numero.Length - separador - 1 != 3) return numero;

        string entero = numero[..separador].TrimStart('-');
        // A whole part of "0" is kept, so "0.125" stays as it is; no thousands reading can arise
        // there. Exponent forms fail the digit checks.
        if (entero.Length is > 3 or 0 || entero == "0" || !entero.All(char.IsDigit)) return numero;
        if (!numero[(separador + 1)..].All(char.IsDigit)) return numero;

        return numero.Replace('.', ',');
    }

    /// <summary>«AB12» → 27 (base 0).</summary>
    internal static int ColumnaDeReferencia(string referencia)
    {
        int columna = 0;
        foreach (char c in referencia)
        {
            if (c is >= 'A' and <= 'Z') columna = columna * 26 + (c - 'A' + 1);
            else if (c is >= 'a' and <= 'z') columna = columna * 26 + (c - 'a' + 1);
            else break;
        }
        // The letters are read as bijective base 26. Example: "AB" = 1*26 + 2 = 28, minus one
        // gives 27. A reference with no letters gives -1.
        return columna - 1;
    }

    private static int FilaDeReferencia(string referencia)
    {
        int i = 0;
        while (i < referencia.Length && char.IsLetter(referencia[i])) i++;
        // "B7" gives 6, zero-based. A reference with no digits gives -1.
        return int.TryParse(referencia.AsSpan(i), out int fila) ? fila - 1 : -1;
    }

    /// <summary>Lector endurecido: sin DTD (XXE / billion laughs) y sin resolver entidades.</summary>
    private static XmlReader CrearLector(Stream flujo) => XmlReader.Create(flujo, new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = false,
        CloseInput = true,
    });

    // primer atributo con prefijo y ese nombre local (p. ej. `r:id`), sea cual sea su espacio de nombres
    private static string? AtributoPorNombreLocal(XmlReader xr, string nombreLocal)
    {
        if (!xr.HasAttributes) return null;
        for (int i = 0; i < xr.AttributeCount; i++)
        {
            xr.MoveToAttribute(i);
            // Requiring a prefix skips unprefixed attributes that share the local name.
            if (xr.LocalName == nombreLocal && xr.Prefix.Length > 0)
            {
                string valor = xr.Value;
                // MoveToElement puts the reader back on the element so the caller's Read keeps
                // walking the elements.
                xr.MoveToElement();
                return valor;
            }
        }
        xr.MoveToElement();
        return null;
    }

    private static ZipArchiveEntry? Buscar(ZipArchive zip, string ruta)
    {
        string buscada = NormalizarRuta(ruta);
        // Entries are compared after normalising both sides and ignoring case, so
        // "xl\\Workbook.xml" matches "xl/workbook.xml". The first match wins.
        return zip.Entries.FirstOrDefault(e => string.Equals(NormalizarRuta(e.FullName), buscada, StringComparison.OrdinalIgnoreCase));
    }

    // abre en solo lectura aunque otro programa (Excel) tenga el fichero abierto
    internal static FileStream AbrirCompartido(string ruta)
    {
        try
        {
            // Sharing Write and Delete lets the open succeed while another process holds the file
            // for writing.
            return new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ErrorLecturaException($"No se puede abrir el fichero: {e.Message}", e);
        }
    }

    private static string NormalizarRuta(string ruta)
    {
        var partes = new List<string>();
        foreach (string trozo in ruta.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (trozo == ".") continue;
            // A ".." at the root is dropped instead of leaving the archive, so "../../x"
            // normalises to "x".
            if (trozo == "..") { if (partes.Count > 0) partes.RemoveAt(partes.Count - 1); continue; }
            partes.Add(trozo);
        }
        return string.Join('/', partes);
    }
}
