/*
 * Builds, without touching the database, a plan that proposes a two-letter country code for each
 * country it is given. The CodHacienda value wins when it already has the right shape. Otherwise
 * the code looks up the accent-stripped name in a fixed table, and if neither gives an answer the
 * entry stays unresolved with an empty proposal. Once every entry exists, two passes mark
 * proposals that are repeated or that match another country's current code. Aplicables and
 * SePuedeAplicar then filter the finished plan through SeAplica.
 */
using System.Globalization;

namespace SolvaDor.Modules.Tablas.Configuracion.Services
{
    /// <summary>
    /// El plan para pasar los países a su código ISO-3166 alpha-2: de la ficha (CodHacienda) o,
    /// si no lo tiene, deducido del nombre. No toca la base de datos.
    /// </summary>
    public static class MigracionCodigoPais
    {
        /// <summary>Nombres en castellano de los países más habituales, sin tildes y en mayúsculas.</summary>
        private static readonly Dictionary<string, string> PorNombre = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ESPANA"] = "ES", ["PORTUGAL"] = "PT", ["FRANCIA"] = "FR", ["ALEMANIA"] = "DE", ["ITALIA"] = "IT",
            ["REINO UNIDO"] = "GB", ["IRLANDA"] = "IE", ["BELGICA"] = "BE", ["HOLANDA"] = "NL", ["PAISES BAJOS"] = "NL",
            ["LUXEMBURGO"] = "LU", ["AUSTRIA"] = "AT", ["SUIZA"] = "CH", ["ANDORRA"] = "AD", ["GRECIA"] = "GR",
            ["DINAMARCA"] = "DK", ["SUECIA"] = "SE", ["NORUEGA"] = "NO", ["FINLANDIA"] = "FI", ["POLONIA"] = "PL",
            ["REPUBLICA CHECA"] = "CZ", ["CHEQUIA"] = "CZ", ["ESLOVAQUIA"] = "SK", ["HUNGRIA"] = "HU", ["RUMANIA"] = "RO",
            ["BULGARIA"] = "BG", ["CROACIA"] = "HR", ["ESLOVENIA"] = "SI", ["ESTONIA"] = "EE", ["LETONIA"] = "LV",
            ["LITUANIA"] = "LT", ["MALTA"] = "MT", ["CHIPRE"] = "CY", ["MARRUECOS"] = "MA", ["ARGELIA"] = "DZ",
            ["ESTADOS UNIDOS"] = "US", ["CANADA"] = "CA", ["MEXICO"] = "MX", ["ARGENTINA"] = "AR", ["BRASIL"] = "BR",
            ["CHILE"] = "CL", ["COLOMBIA"] = "CO", ["PERU"] = "PE", ["VENEZUELA"] = "VE", ["URUGUAY"] = "UY",
            ["CHINA"] = "CN", ["JAPON"] = "JP", ["INDIA"] = "IN", ["RUSIA"] = "RU", ["TURQUIA"] = "TR",
        };

        /// <summary>
        /// Strips accents and uppercases so that names match the table's keys; for example "España
        /// " becomes "ESPANA".
        /// </summary>
        private static string SinTildes(string texto)
        {
            // FormD splits "Ñ" into "N" plus a combining mark, so dropping the marks keeps the
            // base letter; null input becomes "".
            var normal = (texto ?? "").Trim().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            // Only NonSpacingMark characters are dropped, so spaces and letters stay and "Reino
            // Unido" still matches "REINO UNIDO".
            foreach (char c in normal)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant();
        }

        /// <summary>
        /// Checks the shape only: exactly two ASCII letters A–Z. "ES" passes, while "ESP", "E1" and
        /// "" fail; any pair of letters such as "ZZ" also passes.
        /// </summary>
        private static bool EsCodigoIso(string codigo)
            => codigo.Length == 2 && codigo.All(c => c >= 'A' && c <= 'Z');

        public static List<PropuestaCodigoPais> ConstruirPlan(IEnumerable<(string codPais, string pais, string codHacienda)> paises)
        {
            // A null input is treated as an empty sequence, which yields an empty plan.
            var lista = (paises ?? Enumerable.Empty<(string, string, string)>()).ToList();
            var plan = new List<PropuestaCodigoPais>();
            foreach (var (codPais, pais, codHacienda) in lista)
            {
                // Trimmed and uppercased before the check, so " es" counts as "ES".
                var hacienda = (codHacienda ?? "").Trim().ToUpperInvariant();
                // Stays SinResolver with an empty proposal when neither source works; an empty
                // proposal is left out of both the duplicate and the collision passes.
                OrigenCodigoPais origen = OrigenCodigoPais.SinResolver;
                string propuesto = "";
                // CodHacienda takes precedence, so the name is consulted only when the code is not
                // two letters.
                if (EsCodigoIso(hacienda))
                {
                    origen = OrigenCodigoPais.Ficha;
                    propuesto = hacienda;
                }
                else if (PorNombre.TryGetValue(SinTildes(pais), out var deducido))
                {
                    origen = OrigenCodigoPais.DeducidoDelNombre;
                    propuesto = deducido;
                }
                // Every input produces one entry, resolved or not, and the texts are stored
                // trimmed; CodHacienda keeps its original case.
                plan.Add(new PropuestaCodigoPais
                {
                    Origen = origen,
                    CodigoActual = (codPais ?? "").Trim(),
                    Nombre = (pais ?? "").Trim(),
                    CodHacienda = (codHacienda ?? "").Trim(),
                    CodigoPropuesto = propuesto,
                });
            }

            // Dos países con la misma propuesta: ninguno de los dos se aplica.
            foreach (var grupo in plan.Where(p => p.CodigoPropuesto.Length > 0)
                         .GroupBy(p => p.CodigoPropuesto, StringComparer.OrdinalIgnoreCase)
                         .Where(g => g.Count() > 1))
                foreach (var p in grupo) p.Duplicado = true;

            // La propuesta es el código que ya tiene OTRO país del catálogo.
            foreach (var p in plan.Where(p => p.CodigoPropuesto.Length > 0))
                p.Choca = plan.Any(o => !ReferenceEquals(o, p)
                    && string.Equals(o.CodigoActual, p.CodigoPropuesto, StringComparison.OrdinalIgnoreCase));
            // Duplicado and Choca are only set after every entry exists, because both compare each
            // entry against the whole plan.
            return plan;
        }

        /// <summary>
        /// A null plan gives an empty list.
        /// </summary>
        public static List<PropuestaCodigoPais> Aplicables(IEnumerable<PropuestaCodigoPais> plan)
            => (plan ?? Enumerable.Empty<PropuestaCodigoPais>()).Where(p => p.SeAplica).ToList();

        /// <summary>
        /// True when at least one entry passes SeAplica.
        /// </summary>
        public static bool SePuedeAplicar(IEnumerable<PropuestaCodigoPais> plan) => Aplicables(plan).Count > 0;
    }
}
