/*
 * Wraps each known identifier of a query in double quotes for PostgreSQL or brackets for Access,
 * using the spelling from nombresReales. Literals are masked by TraductorSqlLegacy before the
 * replacement and restored after it.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Data;

/// <summary>
/// Pone las comillas (Postgres) o los corchetes (Access) a los identificadores sueltos de una consulta.
/// </summary>
public static class ResolutorIdentificadoresSql
{
    public static string Resolver(string sql, IEnumerable<string> nombresReales, bool esPostgres)
    {
        if (string.IsNullOrWhiteSpace(sql) || nombresReales == null)
        {
            return sql;
        }

        var nombres = nombresReales.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (nombres.Count == 0)
        {
            return sql;
        }

        var protegido = TraductorSqlLegacy.EnmascararLiterales(sql, out var huecos);
        foreach (var nombre in nombres)
        {
            var entrecomillado = esPostgres
                ? "\"" + nombre + "\""
                : "[" + nombre + "]";
            // The lookarounds skip names already quoted or bracketed and names inside longer
            // words, so "Fecha" is left alone in "FechaAlta". Dollar signs are doubled so they
            // stay literal.
            protegido = System.Text.RegularExpressions.Regex.Replace(
                protegido,
                @"(?<![\[\""\w])" + System.Text.RegularExpressions.Regex.Escape(nombre) + @"(?![\]\""\w])",
                entrecomillado.Replace("$", "$$"),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return TraductorSqlLegacy.DesenmascararLiterales(protegido, huecos);
    }
}
