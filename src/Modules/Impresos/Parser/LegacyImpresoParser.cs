/*
 * Turns the text of a legacy print-layout file into a LegacyImpresoDefinition. The input is
 * decoded, split into lines and re-joined where a line ends in "_", then stored in _lines with
 * _index as a cursor that every reader advances. ParseInternal reads the header, paper and margin
 * lines, then walks the sections. [GRUP] is handed to ParseGroup, which hands [CAPSALERA] and
 * [PEU] to ParseBlock, which turns each [CAMPS] line into an element via ParseElement. Because all
 * methods share one cursor, they must read in file order, and one instance can parse only one
 * input at a time.
 */
using System.Text;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Parser;

public sealed class LegacyImpresoParser
{
    /// <summary>
    /// Logical lines of the current input; both this list and _index are overwritten by each public
    /// parse call.
    /// </summary>
    private readonly List<string> _lines = new();
    private int _index;

    public LegacyImpresoDefinition ParseFile(string path)
    {
        _lines.Clear();
        // Decoding comes first, then continuation joining, and the cursor is reset so parsing
        // starts at the first logical line.
        _lines.AddRange(ReadLogicalLines(ReadAllLinesSmart(path)));
        _index = 0;
        return ParseInternal(Path.GetFileName(path));
    }

    public LegacyImpresoDefinition ParseText(string text, string name = "impreso")
    {
        _lines.Clear();
        // CRLF and lone CR are turned into LF before splitting, matching the file path, so both
        // entry points yield the same line list.
        _lines.AddRange(ReadLogicalLines(text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')));
        _index = 0;
        return ParseInternal(name);
    }

    // Los ficheros antiguos .oUt pueden venir en latin-1/Windows-1252.
    // Intentamos UTF-8 estricto y, si falla, lo leemos como ISO-8859-1.
    // De esta forma los acentos y la ñ aparecen correctamente.
    private static string[] ReadAllLinesSmart(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            // With throwOnInvalidBytes, any invalid UTF-8 sequence makes GetString throw, which
            // sends the read into the Latin-1 branch.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            var text = utf8.GetString(bytes);
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
        catch
        {
            // Latin-1 maps every byte value to a character, so this decode succeeds for any file
            // content.
            var latin1 = Encoding.Latin1.GetString(bytes);
            return latin1.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }

    // En el RecOfert.OUt los labels largos usan continuación mediante "_" al final.
    // Ejemplo: ;"Texto largo ... ?Im_
    //          porte que representa ..."?;...
    // También se detecta dentro de líneas CAMPS. Lo unimos antes de parsear.
    private static IEnumerable<string> ReadLogicalLines(IEnumerable<string> rawLines)
    {
        // Holds the text gathered so far while a continuation chain is open; null means no chain
        // is open.
        string? pending = null;
        foreach (var raw in rawLines)
        {
            var line = raw ?? string.Empty;
            pending = pending is null ? line : pending + line;
            var trimmed = pending.TrimEnd();
            // Trailing whitespace after the "_" is ignored, but whitespace before it is kept: "Im_
            // " followed by "porte" becomes "Importe". Any line whose trimmed end is "_" is
            // joined, in any section.
            if (trimmed.EndsWith("_", StringComparison.Ordinal))
            {
                pending = trimmed[..^1];
                continue;
            }

            yield return pending;
            pending = null;
        }
        // A last line ending in "_" has nothing to join with, so its gathered text is still
        // emitted without the underscore.
        if (pending is not null)
            yield return pending;
    }

    private LegacyImpresoDefinition ParseInternal(string name)
    {
        var definition = new LegacyImpresoDefinition();

        // The first content line carries version, category and description; with fewer than three
        // tokens all three stay empty.
        var header = LegacyCsvLineParser.Parse(NextContentLine());
        if (header.Count >= 3)
        {
            definition.Version = header[0];
            definition.Categoria = header[1];
            definition.Descripcion = header[2];
        }

        // Throws FormatException unless the next section marker is [DOCUM], compared without
        // regard to case.
        ExpectSection("[DOCUM]");
        var paper = LegacyCsvLineParser.Parse(NextContentLine());
        if (paper.Count >= 3)
        {
            // The first token feeds both PaperModeRaw and PaperWidthMm; the definition later
            // decides from the mode whether it is a letter code or a width.
            definition.PaperModeRaw = paper[0];
            definition.PaperWidthMm = LegacyParseConvert.Double(paper[0], 0);
            definition.PaperHeightOrSize = LegacyParseConvert.Double(paper[1], 0);
            definition.ReservedFooterMm = LegacyParseConvert.Double(paper[2], 0);
        }

        // All four margin and label values are set only when the line has at least four tokens;
        // otherwise they stay 0.
        var margins = LegacyCsvLineParser.Parse(NextContentLine());
        if (margins.Count >= 4)
        {
            definition.MarginXMm = LegacyParseConvert.Double(margins[0], 0);
            definition.MarginYMm = LegacyParseConvert.Double(margins[1], 0);
            definition.EtiquetasLineas = LegacyParseConvert.Int(margins[2], 0);
            definition.EtiquetasPorPagina = LegacyParseConvert.Int(margins[3], 0);
        }

        // An unrecognised marker is consumed and skipped. Its content lines are then read one by
        // one as markers that match nothing, so they are skipped as well. The loop ends at
        // [FIDOCUM] or when the lines run out.
        while (!EndOfFile)
        {
            var section = NextSection();
            if (section.Name.Equals("[FIDOCUM]", StringComparison.OrdinalIgnoreCase))
                break;
            if (section.Name.Equals("[GRUP]", StringComparison.OrdinalIgnoreCase))
                definition.Groups.Add(ParseGroup());
            else if (section.Name.Equals("[CALCULS]", StringComparison.OrdinalIgnoreCase))
            {
                // The count after the marker is only an upper bound. Reading stops early at the
                // next "[" line, so "[CALCULS] 3" followed by two lines and "[GRUP]" reads two
                // calculations. Lines with fewer than four tokens are dropped.
                for (var i = 0; i < section.Count; i++)
                {
                    if (NextRealLineLooksLikeSectionMarker()) break;
                    var c = LegacyCsvLineParser.Parse(NextContentLine());
                    if (c.Count >= 4)
                        definition.Calculations.Add(new LegacyCalculation { Name = c[0], SourceGroup = c[1], Field = c[2], ResetGroup = c[3] });
                }
            }
        }

        return definition;
    }

    private LegacyGroup ParseGroup()
    {
        // Type, name and page-number reset come from the head line, and all three are set only
        // when it has at least three tokens.
        var head = LegacyCsvLineParser.Parse(NextContentLine());
        var group = new LegacyGroup();
        if (head.Count >= 3)
        {
            group.Type = (LegacyGroupType)LegacyParseConvert.Int(head[0], 0);
            group.Name = head[1];
            group.ResetPageNumber = LegacyParseConvert.Bool(head[2]);
        }

        // The three SQL lines are read by position. A blank or comment line here is skipped rather
        // than taken as empty, so the next content line is consumed instead.
        group.SelectSql = NextContentLine();
        group.FromSql = NextContentLine();
        group.GroupBySql = NextContentLine();

        // Sub-sections are read until [FIGRUP]. A repeated [CAPSALERA] or [PEU] replaces the
        // earlier block.
        while (!EndOfFile)
        {
            var section = NextSection();
            if (section.Name.Equals("[FIGRUP]", StringComparison.OrdinalIgnoreCase))
                break;

            if (section.Name.Equals("[CONDICIONS]", StringComparison.OrdinalIgnoreCase))
            {
                for (var i = 0; i < section.Count; i++)
                {
                    if (NextRealLineLooksLikeSectionMarker()) break;
                    group.Conditions.Add(ParseCondition(NextContentLine()));
                }
            }
            else if (section.Name.Equals("[ORDENACIONS]", StringComparison.OrdinalIgnoreCase))
            {
                for (var i = 0; i < section.Count; i++)
                {
                    if (NextRealLineLooksLikeSectionMarker()) break;
                    group.Orders.Add(ParseOrder(NextContentLine()));
                }
            }
            else if (section.Name.Equals("[CAPSALERA]", StringComparison.OrdinalIgnoreCase))
            {
                group.Header = ParseBlock("CAPSALERA", group.Name);
            }
            else if (section.Name.Equals("[PEU]", StringComparison.OrdinalIgnoreCase))
            {
                group.Footer = ParseBlock("PEU", group.Name);
            }
        }

        return group;
    }

    private LegacyBlock ParseBlock(string blockName, string groupName)
    {
        // Head tokens 0 to 6 set the basic layout, and only a head with at least ten tokens also
        // sets the columnar values in tokens 7 to 9; with seven to nine tokens those stay 0.
        var head = LegacyCsvLineParser.Parse(NextContentLine());
        var block = new LegacyBlock { Name = blockName };
        if (head.Count >= 7)
        {
            block.RetrocesoAvancePrevioMm = LegacyParseConvert.Double(head[0], 0);
            block.HeightMm = LegacyParseConvert.Double(head[1], 0);
            block.NoCabeSalta = LegacyParseConvert.Bool(head[2]);
            block.PageJump = (LegacyPageJump)LegacyParseConvert.Int(head[3], 0);
            block.GeneraAvance = LegacyParseConvert.Bool(head[4]);
            block.PrintAll = LegacyParseConvert.Bool(head[5]);
            block.Position = (LegacyBlockPosition)LegacyParseConvert.Int(head[6], 0);
        }
        if (head.Count >= 10)
        {
            block.NumColumnasCos = LegacyParseConvert.Int(head[7], 0);
            block.EspacioColumnasCos = LegacyParseConvert.Int(head[8], 0);
            block.NumCamposCos = LegacyParseConvert.Int(head[9], 0);
        }

        while (!EndOfFile)
        {
            var section = NextSection();
            // Either closing marker ends the block, whichever block is open.
            if (section.Name.Equals("[FICAP]", StringComparison.OrdinalIgnoreCase) ||
                section.Name.Equals("[FIPEU]", StringComparison.OrdinalIgnoreCase))
                break;

            if (section.Name.Equals("[CAMPS]", StringComparison.OrdinalIgnoreCase))
            {
                // A positive column count marks every text field of this block as columnar.
                var columnar = block.NumColumnasCos > 0;
                for (var i = 0; i < section.Count; i++)
                {
                    if (NextRealLineLooksLikeSectionMarker()) break;
                    var raw = NextContentLine();
                    var parsed = ParseElement(raw, columnar);
                    if (parsed is not null)
                        block.Elements.Add(parsed);
                }
            }
        }

        return block;
    }

    /// <summary>
    /// Tokens are positional and optional; each field is set only if its token exists, so a short
    /// line leaves the trailing fields at their defaults.
    /// </summary>
    private static LegacyCondition ParseCondition(string line)
    {
        var c = LegacyCsvLineParser.Parse(line);
        var result = new LegacyCondition();
        if (c.Count > 0) result.Field = c[0];
        if (c.Count > 1) result.Label = c[1];
        if (c.Count > 2) result.Type = LegacyParseConvert.Int(c[2], 0);
        if (c.Count > 3) result.DataType = LegacyParseConvert.Int(c[3], 0);
        if (c.Count > 4) result.SourceGroup = c[4];
        if (c.Count > 5) result.SourceField = c[5];
        if (c.Count > 6) result.InitialValue = c[6];
        if (c.Count > 7) result.FinalValue = c[7];
        if (c.Count > 8) result.MaxLength = LegacyParseConvert.Int(c[8], 0);
        return result;
    }

    private static LegacyOrder ParseOrder(string line)
    {
        var c = LegacyCsvLineParser.Parse(line);
        // ElementAtOrDefault yields null past the end, so missing tokens become an empty string or
        // 0.
        return new LegacyOrder
        {
            OrderBy = c.ElementAtOrDefault(0) ?? string.Empty,
            Description = c.ElementAtOrDefault(1) ?? string.Empty,
            Mode = LegacyParseConvert.Int(c.ElementAtOrDefault(2), 0)
        };
    }

    private static LegacyElement? ParseElement(string line, bool columnar)
    {
        var c = LegacyCsvLineParser.Parse(line);
        if (c.Count == 0) return null;

        // The first token selects the element kind. A token that does not parse, or parses to a
        // number the enum does not define, becomes Desconegut and is read as a text field.
        var firstNumeric = LegacyParseConvert.Int(c[0], (int)LegacyFieldKind.Desconegut);
        var kind = Enum.IsDefined(typeof(LegacyFieldKind), firstNumeric) ? (LegacyFieldKind)firstNumeric : LegacyFieldKind.Desconegut;

        if (kind == LegacyFieldKind.Linea)
        {
            // Line and shape elements use tokens 1 to 8: id, two corner points, graphic kind,
            // colour and fill flag.
            return new LegacyGraphicElement
            {
                Kind = kind,
                Id = c.ElementAtOrDefault(1) ?? string.Empty,
                Xmm = LegacyParseConvert.Double(c.ElementAtOrDefault(2), 0),
                Ymm = LegacyParseConvert.Double(c.ElementAtOrDefault(3), 0),
                X2mm = LegacyParseConvert.Double(c.ElementAtOrDefault(4), 0),
                Y2mm = LegacyParseConvert.Double(c.ElementAtOrDefault(5), 0),
                GraphicKind = (LegacyGraphicKind)LegacyParseConvert.Int(c.ElementAtOrDefault(6), 0),
                ColorIndex = LegacyParseConvert.Int(c.ElementAtOrDefault(7), 0),
                Filled = LegacyParseConvert.Bool(c.ElementAtOrDefault(8)),
                RawTokens = c
            };
        }

        if (kind == LegacyFieldKind.Grafico)
        {
            // Token 1 serves as both Id and GroupName, and the colour defaults to 2 when missing.
            return new LegacyChartElement
            {
                Kind = kind,
                Id = c.ElementAtOrDefault(1) ?? string.Empty,
                GroupName = c.ElementAtOrDefault(1) ?? string.Empty,
                ValueField = c.ElementAtOrDefault(2) ?? string.Empty,
                LabelField = c.ElementAtOrDefault(3) ?? string.Empty,
                Xmm = LegacyParseConvert.Double(c.ElementAtOrDefault(4), 0),
                Ymm = LegacyParseConvert.Double(c.ElementAtOrDefault(5), 0),
                X2mm = LegacyParseConvert.Double(c.ElementAtOrDefault(6), 0),
                Y2mm = LegacyParseConvert.Double(c.ElementAtOrDefault(7), 0),
                ColorIndex = LegacyParseConvert.Int(c.ElementAtOrDefault(8), 2),
                MaxBarras = LegacyParseConvert.Int(c.ElementAtOrDefault(9), 0),
                RawTokens = c
            };
        }

        if (kind == LegacyFieldKind.CodigoQR)
        {
            // The Id comes from the field or text token 2, and the side length defaults to 35 mm.
            return new LegacyQrElement
            {
                Kind = kind,
                Id = c.ElementAtOrDefault(2) ?? string.Empty,
                GroupName = c.ElementAtOrDefault(1) ?? string.Empty,
                FieldOrText = c.ElementAtOrDefault(2) ?? string.Empty,
                Xmm = LegacyParseConvert.Double(c.ElementAtOrDefault(3), 0),
                Ymm = LegacyParseConvert.Double(c.ElementAtOrDefault(4), 0),
                LadoMm = LegacyParseConvert.Double(c.ElementAtOrDefault(5), 35),
                RawTokens = c
            };
        }

        if (kind == LegacyFieldKind.BitMap || kind == LegacyFieldKind.CampOle)
        {
            // The image path expression in token 1 doubles as the Id, and the opacity defaults to
            // 100.
            return new LegacyImageElement
            {
                Kind = kind,
                Id = c.ElementAtOrDefault(1) ?? string.Empty,
                ImagePathExpression = c.ElementAtOrDefault(1) ?? string.Empty,
                Xmm = LegacyParseConvert.Double(c.ElementAtOrDefault(2), 0),
                Ymm = LegacyParseConvert.Double(c.ElementAtOrDefault(3), 0),
                X2mm = LegacyParseConvert.Double(c.ElementAtOrDefault(4), 0),
                Y2mm = LegacyParseConvert.Double(c.ElementAtOrDefault(5), 0),
                Opacity = LegacyParseConvert.Double(c.ElementAtOrDefault(6), 100),
                RawTokens = c
            };
        }

        // For TextFix, Formula, Calcul and Evalua, token 1 is a group name and every later column
        // shifts right by one. For example, X is token 3 for a Calcul line but token 2 for other
        // text kinds.
        var offset = kind is LegacyFieldKind.TextFix or LegacyFieldKind.Formula or LegacyFieldKind.Calcul or LegacyFieldKind.Evalua ? 1 : 0;
        // RawTokens keeps the full token list, so columns beyond those mapped here stay available.
        // FontName defaults to Arial and FontSize defaults to 8.
        var element = new LegacyTextField
        {
            Kind = kind,
            RawTokens = c,
            IsColumnar = columnar,
            GroupName = offset == 1 ? c.ElementAtOrDefault(1) ?? string.Empty : string.Empty,
            FieldOrText = c.ElementAtOrDefault(1 + offset) ?? string.Empty,
            Id = c.ElementAtOrDefault(1 + offset) ?? string.Empty,
            Xmm = LegacyParseConvert.Double(c.ElementAtOrDefault(2 + offset), 0),
            Ymm = LegacyParseConvert.Double(c.ElementAtOrDefault(3 + offset), 0),
            FontName = c.ElementAtOrDefault(4 + offset) ?? "Arial",
            FontSize = LegacyParseConvert.Double(c.ElementAtOrDefault(5 + offset), 8),
            WidthMm = LegacyParseConvert.Double(c.ElementAtOrDefault(6 + offset), 0),
            Align = (LegacyTextAlign)LegacyParseConvert.Int(c.ElementAtOrDefault(7 + offset), 0),
            StyleBits = ConvertBinaryStyle(c.ElementAtOrDefault(8 + offset)),
            Format = c.ElementAtOrDefault(9 + offset) ?? string.Empty,
            ConditionExpression = c.ElementAtOrDefault(10 + offset) ?? string.Empty,
            ColorIndex = LegacyParseConvert.Int(c.ElementAtOrDefault(11 + offset), 0)
        };
        return element;
    }

    private static int ConvertBinaryStyle(string? value)
    {
        var s = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // A value made only of 0 and 1 is read as binary with the most significant digit first, so
        // "101" gives 5 and "10" gives 2. Anything else, such as "12", is parsed as an ordinary
        // integer.
        if (s.All(ch => ch is '0' or '1'))
        {
            var acc = 0;
            foreach (var ch in s)
                acc = (acc * 2) + (ch == '1' ? 1 : 0);
            return acc;
        }
        return LegacyParseConvert.Int(s, 0);
    }

    private SectionInfo NextSection()
    {
        // At end of input this parses an empty line, giving an empty name that matches no section.
        var line = NextContentLine();
        return SectionInfo.Parse(line);
    }

    private void ExpectSection(string expected)
    {
        var section = NextSection();
        if (!section.Name.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Se esperaba {expected} y se ha encontrado {section.RawLine}");
    }

    private string NextContentLine()
    {
        // Blank lines and lines starting with ";" are skipped. Returned lines are trimmed, and
        // when the lines run out the result is an empty string with the cursor left at the end.
        while (_index < _lines.Count)
        {
            var line = _lines[_index++].Trim();
            if (!string.IsNullOrWhiteSpace(line) &&
                !line.StartsWith(";", StringComparison.Ordinal))
                return line;
        }
        return string.Empty;
    }

    private bool NextRealLineLooksLikeSectionMarker()
    {
        // Peeks on a copy of the cursor, skipping blank and comment lines the same way
        // NextContentLine does, without consuming anything.
        var i = _index;
        while (i < _lines.Count)
        {
            var trimmed = _lines[i].Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) { i++; continue; }
            if (trimmed.StartsWith(";", StringComparison.Ordinal)) { i++; continue; }
            return trimmed.StartsWith("[", StringComparison.Ordinal);
        }
        // Reports true at end of input, so counted loops stop instead of reading empty lines.
        return true;
    }

    private bool EndOfFile => _index >= _lines.Count;

    private readonly record struct SectionInfo(string Name, int Count, string RawLine)
    {
        public static SectionInfo Parse(string line)
        {
            var trimmed = line.Trim();
            var name = trimmed;
            var count = 0;
            // The name is the text up to the first "]", and an optional signed integer after it is
            // the count. For example, "[camps] 12 x" gives ("[CAMPS]", 12). A line without "]"
            // keeps the whole line as its name with count 0.
            var idx = trimmed.IndexOf(']');
            if (idx >= 0)
            {
                name = trimmed[..(idx + 1)].Trim();
                var rest = trimmed[(idx + 1)..].Trim();
                var m = System.Text.RegularExpressions.Regex.Match(rest, @"^-?\d+");
                // A negative count makes the counted loops run zero times. Digits too large for
                // int make int.Parse throw OverflowException.
                if (m.Success) count = int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return new SectionInfo(name.ToUpperInvariant(), count, line);
        }
    }
}
