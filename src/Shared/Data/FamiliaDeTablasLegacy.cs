using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolvaDor.Shared.Data;

/// <summary>
/// Familias de tablas que, según la base, existen con uno u otro nombre (por ejemplo, una por
/// año). Cambia en la consulta el nombre que no existe por el de la familia que sí existe.
/// </summary>
public static class FamiliaDeTablasLegacy
{
    /// <summary>
    /// The order inside each family sets the preference: when several names exist, the first one
    /// listed is used.
    /// </summary>
    private static readonly string[][] Familias = new[]
    {
        new[] { "SubCuentas08", "SubCuentas90", "SubCuentas" },
        new[] { "Cuentas08",    "Cuentas90",    "Cuentas"    },
        new[] { "Direcciones",  "Direccion"                  },
        new[] { "CuentasBanc",  "Domiciliacion"              },
    };

    /// <summary>
    /// ¿Menciona la consulta alguna tabla de estas familias?
    /// </summary>
    public static bool PuedeHacerFalta(string sql)
        => !string.IsNullOrWhiteSpace(sql)
           && Familias.SelectMany(f => f).Any(n => MencionaLaTabla(sql, n));

    /// <summary>
    /// Devuelve el «sql» con cada nombre que no existe sustituido por la tabla de su familia que
    /// de verdad existe en esta base. Si no existe ninguna de la familia, lo deja tal cual.
    /// </summary>
    public static string Aplicar(string sql, IEnumerable<string> tablasDeLaBase)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return sql ?? string.Empty;
        }
        var existentes = new List<string>(tablasDeLaBase ?? Enumerable.Empty<string>());
        if (existentes.Count == 0)
        {
            return sql;
        }

        var resultado = sql;
        foreach (var familia in Familias)
        {
            foreach (var nombre in familia)
            {
                // Names that already exist, or that no FROM/JOIN mentions, are left alone, so a
                // correct query is never rewritten.
                if (!MencionaLaTabla(resultado, nombre) || Existe(existentes, nombre, out _))
                {
                    continue;
                }
                var real = familia
                    .Select(h => Existe(existentes, h, out var r) ? r : null)
                    .FirstOrDefault(x => x != null);
                if (real == null)
                {
                    continue;
                }

                // Rewrites the table after FROM or JOIN, allowing the opening parentheses that
                // Access puts around nested joins.
                resultado = Regex.Replace(
                    resultado,
                    @"(\b(?:FROM|JOIN)\s*\(*\s*)" + Regex.Escape(nombre) + @"\b",
                    "$1" + real.Replace("$", "$$"),
                    RegexOptions.IgnoreCase);

                // Also rewrites qualified column references such as "Cuentas90.Campo"; the
                // lookbehind skips names that are part of a longer word or come after another dot.
                resultado = Regex.Replace(
                    resultado,
                    @"(?<![\w.])" + Regex.Escape(nombre) + @"(?=\s*\.)",
                    real.Replace("$", "$$"),
                    RegexOptions.IgnoreCase);
            }
        }
        return resultado;
    }

    private static bool MencionaLaTabla(string sql, string nombre)
        => Regex.IsMatch(
            sql,
            @"\b(?:FROM|JOIN)\s*\(*\s*" + Regex.Escape(nombre) + @"\b",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the spelling stored in the base, so the replacement keeps the database's own casing.
    /// </summary>
    private static bool Existe(IEnumerable<string> tablas, string nombre, out string real)
    {
        foreach (var candidata in tablas)
        {
            if (string.Equals(candidata, nombre, System.StringComparison.OrdinalIgnoreCase))
            {
                real = candidata;
                return true;
            }
        }
        real = string.Empty;
        return false;
    }
}
