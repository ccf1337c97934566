using System.Text.RegularExpressions;

namespace SolvaDor.Modules.Impresos.Engine;

/// <summary>
/// Lee los apuntes de diagnóstico que el motor de impresos deja por cada grupo
/// (<c>Grupo '…' (…): filas=…</c> o <c>Grupo '…' (…): sin SELECT/FROM</c>). Con ellos separa dos
/// casos de un impreso que sale en blanco. En el primero, un grupo no tiene ninguna consulta
/// leída. En el segundo, las consultas se han leído pero no han devuelto filas.
/// </summary>
public static class DiagnosticoDeImpresion
{
    // `Grupo 'Aparato' (Aparato): filas=1, campos=4, SQL=<...>` / `Grupo 'Cuotas' (Cuotas): filas=0, …`
    private static readonly Regex Apunte = new(
        @"Grupo '(?<grupo>[^']*)' \([^)]*\): filas=(?<filas>\d+).*?(?:SQL=(?<sql>.*))?$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Apunte de un grupo del impreso que no tiene consulta SELECT/FROM.</summary>
    private static readonly Regex SinConsulta = new(
        @"Grupo '(?<grupo>[^']*)' \([^)]*\): sin SELECT/FROM",
        RegexOptions.Compiled);

    /// <summary>Un grupo del impreso y, si se leyó su consulta, cuántas filas devolvió.</summary>
    public readonly record struct GrupoConsultado(string Nombre, int Filas, string Sql);

    /// <summary>Los apuntes del motor convertidos en lo que la pantalla puede contar.</summary>
    public static IReadOnlyList<GrupoConsultado> Leer(IEnumerable<string?> diagnosticos)
    {
        // Only lines that match the "filas=" pattern and parse as an int become groups. Blank,
        // unmatched or overflowing counts are skipped, so the result can be shorter than the
        // input.
        var leidos = new List<GrupoConsultado>();
        foreach (var linea in diagnosticos ?? Enumerable.Empty<string>())
        {
            // A null line is never matched: a null sequence counts as empty, and null or blank
            // lines are skipped here.
            if (string.IsNullOrWhiteSpace(linea)) continue;
            var match = Apunte.Match(linea);
            if (!match.Success) continue;
            if (!int.TryParse(match.Groups["filas"].Value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var filas))
                continue;
            // The SQL group is optional in the pattern. When a line has no "SQL=" its value is
            // empty, and the list later prints no query for it.
            leidos.Add(new GrupoConsultado(match.Groups["grupo"].Value, filas,
                (match.Groups["sql"].Value ?? "").Trim()));
        }
        return leidos;
    }

    /// <summary>
    /// Los grupos del impreso a los que <b>no se les ha leído ninguna consulta</b>.
    /// </summary>
    public static IReadOnlyList<string> GruposSinConsulta(IEnumerable<string?> diagnosticos)
    {
        // Runs apart from Leer, so a line saying "sin SELECT/FROM" is listed here even though it
        // never yields a GrupoConsultado. A null line is matched as empty.
        return (diagnosticos ?? Enumerable.Empty<string>())
            .Select(l => SinConsulta.Match(l ?? string.Empty))
            .Where(m => m.Success)
            .Select(m => m.Groups["grupo"].Value)
            .ToList();
    }

    /// <summary>
    /// Si el impreso ha salido en blanco, <b>por qué</b>, en una frase que de verdad oriente:
    /// <list type="bullet">
    /// <item><description>Grupos sin consulta leída → el impreso no se llega a leer; los datos pueden estar bien.</description></item>
    /// <item><description>Consultas leídas y todas con 0 filas → la base de datos no ha devuelto nada; se listan las consultas.</description></item>
    /// <item><description>Algún grupo con filas → devuelve <c>null</c>.</description></item>
    /// </list>
    /// Devuelve <c>null</c> cuando lo leído no justifica inventar un diagnóstico.
    /// </summary>
    public static string? AvisoSiNoHaTraidoNada(IEnumerable<string?> diagnosticos)
    {
        // Faltan las consultas de algún grupo del impreso.
        var sinConsulta = GruposSinConsulta(diagnosticos);
        // Missing queries are checked first. A block with no query explains the blank page even if
        // other blocks returned rows, so this wins over the row count.
        if (sinConsulta.Count > 0)
        {
            return "El impreso ha salido en blanco, y no es que falten datos: hay " +
                (sinConsulta.Count == 1
                    ? "un bloque del impreso que no tiene consulta"
                    : sinConsulta.Count + " bloques del impreso que no tienen consulta") +
                $" ({string.Join(", ", sinConsulta)}). En el fichero del impreso, el SELECT y el FROM " +
                "tienen que ir cada uno en su línea.";
        }

        var grupos = Leer(diagnosticos);
        // No readable lines means there is nothing to base a reason on. Returning null keeps the
        // screen from making one up.
        if (grupos.Count == 0) return null; // sin líneas: no se sabe

        // A single group with rows is enough to say the data came back. The blank result then lies
        // elsewhere, so no message is given.
        var haTraidoAlgo = grupos.Any(g => g.Filas > 0);
        if (haTraidoAlgo) return null; // hay datos: el vacío es de una página/agrupación, no del impreso entero

        var sb = new System.Text.StringBuilder();
        sb.Append("El impreso ha salido en blanco: la base de datos no ha devuelto ninguna línea. ");
        sb.Append("Esto es lo que se le ha preguntado:");
        foreach (var g in grupos)
        {
            sb.AppendLine();
            sb.Append("· ").Append(g.Nombre).Append(": 0 filas");
            // Each query is cut to 400 characters so one long SELECT cannot flood the message. For
            // example, 1000 characters show as the first 400 plus "…".
            if (g.Sql.Length > 0) sb.Append("  ->  ").Append(Recortar(g.Sql, 400));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The tope is a character count, not a byte count. A text exactly tope long is left whole.
    /// </summary>
    private static string Recortar(string texto, int tope)
        => texto.Length <= tope ? texto : texto[..tope] + "…";
}
