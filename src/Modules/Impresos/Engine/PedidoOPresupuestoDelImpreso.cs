/*
 * Works out whether a print shows Pedido or Presupuesto rows and builds the WHERE filter on the
 * Pedido column of VenPrev or ComPrev. QueSaca chooses the class from the document type and falls
 * back to the print's category. Clausula then gives a filter only when the main table is one of
 * those two and neither the print's SQL nor its conditions already test Pedido. TablaDelFrom finds
 * which of the two tables an unaliased FROM uses.
 */
using System.Text.RegularExpressions;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Engine;

public static class PedidoOPresupuestoDelImpreso
{
    public const string Columna = "Pedido";

    public enum Clase
    {
        NoSeSabe = 0,
        Presupuesto,
        Pedido
    }

    /// <summary>
    /// Types 1 and 11 map to Presupuesto and types 2 and 12 to Pedido; any other value stays
    /// undecided.
    /// </summary>
    public static Clase DelDocumento(int tipoDocLegacy) =>
        tipoDocLegacy switch
        {
            1 or 11 => Clase.Presupuesto,
            2 or 12 => Clase.Pedido,
            _ => Clase.NoSeSabe
        };

    public static Clase DelImpreso(string? categoria)
    {
        string limpia = (categoria ?? string.Empty).Trim();
        // Singular and plural category names are accepted in any case.
        if (limpia.Equals(Columna, StringComparison.OrdinalIgnoreCase)
            || limpia.Equals("Pedidos", StringComparison.OrdinalIgnoreCase))
            return Clase.Pedido;

        if (limpia.Equals("Presupuesto", StringComparison.OrdinalIgnoreCase)
            || limpia.Equals("Presupuestos", StringComparison.OrdinalIgnoreCase))
            return Clase.Presupuesto;

        return Clase.NoSeSabe;
    }

    public static Clase QueSaca(int? tipoDocLegacy, string? categoriaDelImpreso)
    {
        Clase delDocumento = tipoDocLegacy is int tipo ? DelDocumento(tipo) : Clase.NoSeSabe;
        return delDocumento != Clase.NoSeSabe ? delDocumento : DelImpreso(categoriaDelImpreso);
    }

    public static bool EsTablaDePresupuestosYPedidos(string? tabla)
    {
        string sola = (tabla ?? string.Empty).Trim().Trim('[', ']');
        return sola.Equals("VenPrev", StringComparison.OrdinalIgnoreCase)
            || sola.Equals("ComPrev", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lookbehind rejects names preceded by a word character or a dot, so "dbo.VenPrev" or
    /// "XVenPrev" do not match; brackets are optional.
    /// </summary>
    private static readonly Regex TablaEnElFrom = new(
        @"(?<![\w.])\[?(VenPrev|ComPrev)\]?(?!\w)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? TablaDelFrom(string? fromSql)
    {
        string sql = fromSql ?? string.Empty;
        var tablas = TablaEnElFrom.Matches(sql)
            .Select(m => m.Groups[1].Value.Equals("VenPrev", StringComparison.OrdinalIgnoreCase)
                ? "VenPrev" : "ComPrev")
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Exactly one of the two tables must appear. Repeats of the same name collapse into one,
        // but both names together give null.
        if (tablas.Count != 1) return null;

        string tabla = tablas[0];
        const string PalabrasReservadas =
            "LEFT|RIGHT|INNER|OUTER|FULL|CROSS|JOIN|ON|WHERE|ORDER|GROUP|HAVING|UNION";

        // Detects an alias such as "VenPrev v" or "VenPrev AS v". It skips the keywords that can
        // follow the table, as in "VenPrev WHERE" or "VenPrev LEFT JOIN". An aliased table returns
        // null.
        bool yaTieneAlias = Regex.IsMatch(sql,
            $@"(?<![\w.])\[?{tabla}\]?\s+(?:AS\s+)?(?!(?:{PalabrasReservadas})\b)[A-Za-z_]\w*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return yaTieneAlias ? null : tabla;
    }

    /// <summary>
    /// Matches Pedido, optionally bracketed and qualified, when followed by =, &lt;&gt;, IS or IN,
    /// or when preceded by NOT.
    /// </summary>
    private static readonly Regex ComparaPedido = new(
        @"(?<![\w.])(?:\[?\w+\]?\.)?\[?Pedido\]?\s*(?:=|<>|\bIS\b|\bIN\b)|\bNOT\s+(?:\[?\w+\]?\.)?\[?Pedido\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool ElImpresoYaLoDecide(string? sqlDelImpreso, IEnumerable<LegacyCondition> condiciones)
    {
        if (ComparaPedido.IsMatch(sqlDelImpreso ?? string.Empty)) return true;

        // A condition also counts when its field, stripped of table and brackets, is just Pedido.
        return (condiciones ?? Enumerable.Empty<LegacyCondition>()).Any(c =>
            ComparaPedido.IsMatch(c.Field ?? string.Empty)
            || string.Equals(SinTabla(c.Field), Columna, StringComparison.OrdinalIgnoreCase));
    }

    private static string SinTabla(string? campo)
    {
        string limpio = (campo ?? string.Empty).Trim();
        int punto = limpio.LastIndexOf('.');
        return (punto >= 0 ? limpio[(punto + 1)..] : limpio).Trim('[', ']', ' ');
    }

    public static string? Clausula(Clase clase, string? tablaPrincipal, string? sqlDelImpreso,
        IEnumerable<LegacyCondition> condiciones)
    {
        if (clase == Clase.NoSeSabe || !EsTablaDePresupuestosYPedidos(tablaPrincipal)) return null;
        if (ElImpresoYaLoDecide(sqlDelImpreso, condiciones)) return null;

        // E.g. "[VenPrev]" gives "VenPrev.Pedido = True" for Pedido, and the Presupuesto filter
        // also takes rows whose flag is NULL.
        string columna = $"{tablaPrincipal!.Trim().Trim('[', ']')}.{Columna}";
        return clase == Clase.Pedido
            ? $"{columna} = True"
            : $"({columna} = False OR {columna} IS NULL)";
    }
}
