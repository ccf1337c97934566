/*
 * Holds the in-memory model of a legacy report layout. Groups carry SQL fragments, conditions,
 * orders and a header and footer block. Blocks hold elements positioned in millimetres, and
 * subclasses cover text, graphics, images and QR codes. Enums give names to numeric codes, and
 * several aliases share one value. ListadoTreeNode forms a tree of report files, and
 * LegacyParseConvert turns raw text tokens into numbers and flags, falling back to a default.
 */
namespace SolvaDor.Modules.Impresos.Models;

public sealed class LegacyGroup
{
    public string Name { get; set; } = string.Empty;
    public LegacyGroupType Type { get; set; }
    public string SelectSql { get; set; } = string.Empty;
    public string FromSql { get; set; } = string.Empty;
    public string GroupBySql { get; set; } = string.Empty;
    public List<LegacyCondition> Conditions { get; } = new();
    public List<LegacyOrder> Orders { get; } = new();
    /// <summary>
    /// Each group starts with its own Header and Footer blocks, named CAPSALERA and PEU, so neither
    /// is null unless the setter is given null.
    /// </summary>
    public LegacyBlock Header { get; set; } = new() { Name = "CAPSALERA" };
    public LegacyBlock Footer { get; set; } = new() { Name = "PEU" };
    public bool ResetPageNumber { get; set; }
    /// <summary>
    /// Joins the non-blank fragments with single spaces in select, from, group-by order. With
    /// SelectSql "SELECT A", FromSql "FROM T" and a blank GroupBySql, the result is "SELECT A FROM
    /// T". When all three are blank it returns an empty string, and Conditions and Orders are not
    /// included.
    /// </summary>
    public string ComposeSql() =>
        string.Join(" ", new[] { SelectSql, FromSql, GroupBySql }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

public sealed class LegacyBlock
{
    public string Name { get; set; } = string.Empty;
    public double RetrocesoAvancePrevioMm { get; set; }
    public double HeightMm { get; set; }
    public bool NoCabeSalta { get; set; }
    public LegacyPageJump PageJump { get; set; }
    public bool GeneraAvance { get; set; }
    public bool PrintAll { get; set; }
    public LegacyBlockPosition Position { get; set; }
    public int NumColumnasCos { get; set; }
    public int EspacioColumnasCos { get; set; }
    public int NumCamposCos { get; set; }
    /// <summary>
    /// Elements is get-only and starts empty, so callers add to this list rather than replacing it.
    /// </summary>
    public List<LegacyElement> Elements { get; } = new();
}

public abstract class LegacyElement
{
    public string Id { get; set; } = string.Empty;
    public LegacyFieldKind Kind { get; set; }
    public double Xmm { get; set; }
    public double Ymm { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> RawTokens { get; set; } = Array.Empty<string>();
}

public sealed class LegacyTextField : LegacyElement
{
    public string GroupName { get; set; } = string.Empty;
    public string FieldOrText { get; set; } = string.Empty;
    public double WidthMm { get; set; }
    /// <summary>
    /// Text fields start with Arial at size 8 until something sets other values.
    /// </summary>
    public string FontName { get; set; } = "Arial";
    public double FontSize { get; set; } = 8;
    public LegacyTextAlign Align { get; set; }
    public int StyleBits { get; set; }
    public string Format { get; set; } = string.Empty;
    public bool IsColumnar { get; set; }
    public int ColorIndex { get; set; }
    public string ConditionExpression { get; set; } = string.Empty;
}

public sealed class LegacyGraphicElement : LegacyElement
{
    public double X2mm { get; set; }
    public double Y2mm { get; set; }
    public LegacyGraphicKind GraphicKind { get; set; }
    public int ColorIndex { get; set; }
    public bool Filled { get; set; }
}

public sealed class LegacyImageElement : LegacyElement
{
    public double X2mm { get; set; }
    public double Y2mm { get; set; }
    public string ImagePathExpression { get; set; } = string.Empty;
    public double Opacity { get; set; } = 100;
}

public sealed class LegacyQrElement : LegacyElement
{
    public string GroupName { get; set; } = string.Empty;
    public string FieldOrText { get; set; } = string.Empty;
    /// <summary>
    /// A QR element starts with a side of 35 mm.
    /// </summary>
    public double LadoMm { get; set; } = 35;
}

public sealed class LegacyCondition
{
    public int Type { get; set; }
    public string Field { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int DataType { get; set; }
    public int MaxLength { get; set; }
    public string SourceGroup { get; set; } = string.Empty;
    public string SourceField { get; set; } = string.Empty;
    // Posició legacy: a pàgina de paràmetres senzilla => Inicial/Final son texts o valors oberts.
    // A selector de valors => SourceGroup/SourceField descriueixen l'origen.
    public string InitialValue { get; set; } = string.Empty;
    public string FinalValue { get; set; } = string.Empty;
    /// <summary>
    /// RangoDesde and RangoHasta switch on Type. With Type 2 they return SourceGroup and
    /// SourceField, otherwise InitialValue and FinalValue. So with Type 2 and SourceGroup "G",
    /// RangoDesde is "G" whatever InitialValue holds.
    /// </summary>
    public string RangoDesde => Type == 2 ? SourceGroup : InitialValue;
    public string RangoHasta => Type == 2 ? SourceField : FinalValue;
}

public sealed class LegacyOrder
{
    public int Mode { get; set; }
    public string OrderBy { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class LegacyCalculation
{
    public string Name { get; set; } = string.Empty;            // SOMA_LINIES_FACTURA
    public string SourceGroup { get; set; } = string.Empty;     // GRUP_LINIES_FACTURA
    public string Field { get; set; } = string.Empty;           // TOTAL
    public string ResetGroup { get; set; } = string.Empty;      // reinicia si canvia de valor
}

// Códigos del primer número de cada línea de [CAMPS]; los nombres en castellano y catalán son
// el mismo código. TextFix/Dades y Formula/BlocDades llevan el grupo en la segunda columna.
public enum LegacyFieldKind
{
    /// <summary>
    /// -1 lies outside the 0–14 range the other members use, so no non-negative code maps onto it.
    /// </summary>
    Desconegut = -1,
    Text = 0, Static = 0, Constante = 0, CampoTexto = 0,
    Dades = 1, TextFix = 1,
    BlocDades = 2, Formula = 2,
    Funcion = 3,
    Calcul = 4,
    Evalua = 5,
    Totals = 6,
    Comptador = 7,
    Graphic = 8, Linea = 8,
    Rectangulo = 9,
    Ovalo = 10,
    Image = 11, BitMap = 11,
    CampOle = 12,
    Grafico = 13,
    Qr = 14, CodigoQR = 14
}
/// <summary>
/// Because Frame, Rectangle and Caja share 1, calling ToString on that value may return any of the
/// three names, so compare values rather than names.
/// </summary>
public enum LegacyGraphicKind { Line = 0, Frame = 1, Rectangle = 1, Caja = 1, Cross = 2 }
// 1 (Izquierda) y 3 (AlPunto) se ajustan por la derecha; 2 centra.
public enum LegacyTextAlign { Left = 0, Right = 1, Izquierda = 1, Center = 2, Centrado = 2, AlPunto = 3 }
// Tipo de grupo: 0 cabecera, 1 grupo de datos con varias filas, 2 bloque de datos de una fila, 3 líneas (Cos).
public enum LegacyGroupType { Root = 0, Capcalera = 0, Cabecera = 0, Normal = 1, Group = 2, BlocDades = 2, Cos = 3 }
/// <summary>
/// These members have no explicit values, so they number 0–5 in declaration order, and reordering
/// them changes what any cast integer means.
/// </summary>
public enum LegacyPageJump { Center, Top, Bottom, Right, Left, Continue }
public enum LegacyBlockPosition { Absolute, Relative, Fin }

public sealed class ListadoTreeNode
{
    /// <summary>
    /// Title and FileName are init-only, so a node's identity is fixed once it is built, while
    /// Children can still grow.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public System.Collections.ObjectModel.ObservableCollection<ListadoTreeNode> Children { get; } = new();
    /// <summary>
    /// A node whose FileName is null, empty or whitespace counts as a category and is not
    /// selectable. ToString returns Title so bound controls show it.
    /// </summary>
    public bool IsCategory => string.IsNullOrWhiteSpace(FileName);
    public bool IsSelectable => !IsCategory;
    public override string ToString() => Title;
}

internal static class LegacyParseConvert
{
    /// <summary>
    /// Trims the input, then parses it with NumberStyles.Any under the invariant culture. Blank or
    /// unparsable input returns fallback, so " 12 " gives 12 and "abc" gives 0.
    /// </summary>
    public static int Int(string value, int fallback = 0) =>
        int.TryParse(Clean(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback;

    public static double Double(string value, double fallback = 0)
    {
        // Commas become dots first so "2,5" yields 2.5. A string that holds both commas and dots,
        // such as "1,234.5", becomes "1.234.5", which fails to parse and returns fallback.
        var s = Clean(value).Replace(',', '.');
        return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback;
    }

    public static bool Bool(string value)
    {
        // Strips whitespace and surrounding '#' characters, so "#TRUE#" is true. Only "true",
        // "verdadero" or "1" in any letter case count as true, and blank or null input gives
        // false.
        var clean = Clean(value).Trim('#').Trim();
        return string.Equals(clean, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(clean, "verdadero", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(clean, "1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps null to an empty string before trimming, which lets every converter above accept null
    /// input.
    /// </summary>
    public static string Clean(string? value) => value?.Trim() ?? string.Empty;
}
