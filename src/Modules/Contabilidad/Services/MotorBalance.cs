/*
 * Computes the amount of each balance-sheet line from account balances and per-line formula
 * strings. Calcular walks the lines in order and evaluates each formula with CalcularOperaciones.
 * It stores each result under the line's trimmed code so that later lines can reference it. Each
 * signed term in a formula is either an earlier line's result or the sum of accounts whose key
 * starts with that term. When a term is digits followed by D or H, the sum keeps only positive or
 * only negative balances.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;

namespace SolvaDor.Modules.Contabilidad.Services
{
    public static class MotorBalance
    {
        /// <summary>
        /// A term is a sign followed by letters, digits or '#'. Characters outside this pattern are
        /// not matched and contribute nothing.
        /// </summary>
        private static readonly Regex TerminoRegex = new(@"([+-])([A-Za-z0-9#]+)", RegexOptions.Compiled);
        /// <summary>
        /// Matches digits followed by a single D or H in either case. D selects positive balances
        /// and H selects negative ones.
        /// </summary>
        private static readonly Regex PrefijoConLadoRegex = new(@"^(\d+)([DH])$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Calcula el importe de cada línea del balance en orden. Devuelve la lista
        /// de importes en el mismo orden que las líneas. Un código que coincide con
        /// una línea ya calculada toma el resultado de esa línea.
        /// </summary>
        public static List<decimal> Calcular(IReadOnlyList<LineaBalance> lineas, IReadOnlyDictionary<string, decimal> saldosPorCuenta)
        {
            // The lookup ignores case, so a term "a1" finds a line coded "A1". Only earlier lines
            // are present, so a reference to a later line falls through to a prefix sum over
            // accounts.
            var resultadosPorLinea = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var importes = new List<decimal>(lineas.Count);

            foreach (var linea in lineas)
            {
                decimal importe = CalcularOperaciones(linea.Operaciones, saldosPorCuenta, resultadosPorLinea);
                importes.Add(importe);
                // A line without a code still gets an amount but cannot be referenced. A repeated
                // code overwrites the earlier result for the lines that follow.
                if (!string.IsNullOrWhiteSpace(linea.CodLinea))
                    resultadosPorLinea[linea.CodLinea.Trim()] = importe;
            }

            return importes;
        }

        public static decimal CalcularOperaciones(string? operaciones, IReadOnlyDictionary<string, decimal> saldosPorCuenta,
            IReadOnlyDictionary<string, decimal> resultadosPorLinea)
        {
            if (string.IsNullOrWhiteSpace(operaciones)) return 0;
            // Any formula containing '/' evaluates to zero.
            if (operaciones.Contains('/')) return 0;

            // For example, "@ 57 - 4300H" becomes "57-4300H" here and then "+57-4300H" below.
            string expr = operaciones.Replace(" ", "").TrimStart('@');
            if (expr.Length == 0) return 0;
            // A leading '+' lets the first term match the sign group.
            if (expr[0] != '+' && expr[0] != '-') expr = "+" + expr;

            decimal total = 0;
            bool encontro = false;
            foreach (Match m in TerminoRegex.Matches(expr))
            {
                encontro = true;
                var signo = m.Groups[1].Value;
                // A trailing '#' is dropped, so "57#" is looked up as "57". A term made only of
                // '#' is skipped.
                var cod = m.Groups[2].Value.TrimEnd('#');
                if (string.IsNullOrWhiteSpace(cod)) continue;

                decimal valor;
                // A line result wins over an account prefix written the same way.
                if (resultadosPorLinea.TryGetValue(cod, out decimal subRes))
                {
                    valor = subRes;
                }
                else
                {
                    var con = PrefijoConLadoRegex.Match(cod);
                    valor = con.Success
                        ? SumarPrefijoPorLado(saldosPorCuenta, con.Groups[1].Value, char.ToUpperInvariant(con.Groups[2].Value[0]) == 'D')
                        : SumarPrefijo(saldosPorCuenta, cod);
                }
                total += signo == "-" ? -valor : valor;
            }
            return encontro ? total : 0;
        }

        public static decimal SumarPrefijo(IReadOnlyDictionary<string, decimal> saldosPorCuenta, string prefijo)
        {
            string p = prefijo.Trim();
            return saldosPorCuenta
                .Where(kv => kv.Key.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                .Sum(kv => kv.Value);
        }

        /// <summary>
        /// Zero balances are excluded on both sides, and the sum keeps its sign. With balances
        /// 4300=100 and 4301=-40, "430D" gives 100 and "430H" gives -40.
        /// </summary>
        public static decimal SumarPrefijoPorLado(IReadOnlyDictionary<string, decimal> saldosPorCuenta, string prefijo, bool deudor)
        {
            string p = prefijo.Trim();
            return saldosPorCuenta
                .Where(kv => kv.Key.StartsWith(p, StringComparison.OrdinalIgnoreCase) && (deudor ? kv.Value > 0 : kv.Value < 0))
                .Sum(kv => kv.Value);
        }
    }
}
