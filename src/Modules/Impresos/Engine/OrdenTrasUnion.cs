/*
 * For PostgreSQL queries with a UNION outside parentheses, strips the table qualifier from each
 * ORDER BY term, since such an ORDER BY may only name output columns; e.g. "v.Fecha DESC,
 * [c].Numero" becomes "Fecha DESC, Numero".
 */
using System.Text.RegularExpressions;

namespace SolvaDor.Modules.Impresos.Engine;

public static class OrdenTrasUnion
{
    public static string Ajustar(string sql, string orden, bool esPostgres)
    {
        if (!esPostgres || string.IsNullOrWhiteSpace(orden) || string.IsNullOrWhiteSpace(sql)) return orden ?? "";
        if (PalabraClaveDeLaConsulta.Posicion(sql, "UNION") < 0) return orden;

        return string.Join(", ",
            orden.Split(',').Select(parte => Regex.Replace(parte.Trim(),
                @"^(?:""[^""]+""|\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_]*)\.", string.Empty)));
    }
}
