/*
 * Stateless rules for the Welbevio client: whether a server URL is usable, how the request timeout
 * is clamped and stored, which action QueHacer picks, how ComoEsta reports server health, and how
 * result cells are shown on screen or copied to Excel as tab-separated text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolvaDor.Shared.Welbevio
{
    public static class ReglasWelbevio
    {
        /// <summary>
        /// Tiempo maximo de una peticion, en segundos.
        /// </summary>
        public const int SegundosPorDefecto = 90;
        public const int SegundosMinimos = 10;
        public const int SegundosMaximos = 600;

        /// <summary>
        /// Las filas de la tabla que se ven.
        /// </summary>
        public const int FilasVisibles = 12;

        /// <summary>
        /// Only absolute http or https addresses count; blank or relative text and other schemes
        /// such as ftp return false.
        /// </summary>
        public static bool EstaConfigurada(string? url)
        {
            string s = (url ?? "").Trim();
            return Uri.TryCreate(s, UriKind.Absolute, out Uri? u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        public static string LaDireccion(string url, string punto)
            => (url ?? "").Trim().TrimEnd('/')
               + "/" + (punto ?? "").Trim().TrimStart('/');

        /// <summary>
        /// Zero or negative means unset and gives 90; anything else is clamped, so 5 becomes 10 and
        /// 1000 becomes 600.
        /// </summary>
        public static int ElTiempoMaximo(int guardado)
            => guardado <= 0
                ? SegundosPorDefecto
                : Math.Clamp(guardado, SegundosMinimos, SegundosMaximos);

        public static int LoQueSeGuardaDelTiempo(string? escrito)
        {
            string s = (escrito ?? "").Trim();
            if (s.Length == 0) return 0;
            if (!int.TryParse(s, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int n) || n <= 0)
            {
                return 0;
            }

            int ajustado = ElTiempoMaximo(n);
            // The default is stored as 0, so an unset value and an explicit 90 read back the same;
            // "5" stores 10, while "abc" or "-3" store 0.
            return ajustado == SegundosPorDefecto ? 0 : ajustado;
        }

        /// <summary>
        /// Checks run in order: with no valid URL, or when an action was already taken, the result
        /// is Nada. A company not on Postgres gets DecirQueSoloPostgres only when the answer was
        /// NoEntendida. On Postgres, NoEntendida leads to PreguntarYa, and anything else, null
        /// included, leads to OfrecerElBoton.
        /// </summary>
        public static QueHacerConWelbevio QueHacer(
            WelbevioPuedeIntentarlo? dice,
            bool huboAccion,
            string? url,
            bool empresaEnPostgres)
        {
            if (!EstaConfigurada(url)) return QueHacerConWelbevio.Nada;

            if (huboAccion) return QueHacerConWelbevio.Nada;

            if (!empresaEnPostgres)
            {
                if (dice != WelbevioPuedeIntentarlo.NoEntendida) return QueHacerConWelbevio.Nada;
                return QueHacerConWelbevio.DecirQueSoloPostgres;
            }

            if (dice != WelbevioPuedeIntentarlo.NoEntendida) return QueHacerConWelbevio.OfrecerElBoton;

            return QueHacerConWelbevio.PreguntarYa;
        }

        public static ComoEstaWelbevio ComoEsta(
            SaludWelbevio? salud,
            string? empresa,
            bool empresaEnPostgres)
        {
            if (salud == null || !salud.Vivo) return ComoEstaWelbevio.NoResponde;
            if (!empresaEnPostgres) return ComoEstaWelbevio.EmpresaEnAccess;

            string e = (empresa ?? "").Trim();
            // The company name is trimmed and matched against the server's list ignoring case; a
            // blank name never matches.
            if (e.Length <= 0 || !salud.Empresas.Any(x =>
                    string.Equals((x ?? "").Trim(), e, StringComparison.OrdinalIgnoreCase)))
            {
                return ComoEstaWelbevio.SinEstaEmpresa;
            }

            return ComoEstaWelbevio.ConEstaEmpresa;
        }

        // ------------------------------------------------------------
        // Las celdas para mirar y para pegar
        // ------------------------------------------------------------

        public static string ComoSeVe(object? celda, CultureInfo? cultura = null)
        {
            // Whole decimals lose their fraction, so 5.00 gives "5", while other decimals get two
            // places with group separators; dates use the culture's short pattern.
            CultureInfo c = cultura ?? CultureInfo.CurrentCulture;
            return celda switch
            {
                null => "",

                decimal d when d == decimal.Truncate(d) => d.ToString("0", c),
                decimal d => d.ToString("N2", c),

                DateTime t => t.ToString("d", c),

                bool b => b ? "sí" : "no",

                _ => Convert.ToString(celda, c) ?? "",
            };
        }

        /// <summary>
        /// Las celdas para pegar en excel.
        /// </summary>
        public static string ParaExcel(TablaWelbevio? tabla, CultureInfo? cultura = null)
        {
            if (tabla == null) return "";

            CultureInfo c = cultura ?? CultureInfo.CurrentCulture;
            var s = new StringBuilder();

            // The header and free-text cells pass through L, so tabs or line breaks inside them
            // cannot split the grid; rows are joined by CRLF, with no trailing break.
            s.Append(string.Join("\t", tabla.Cabecera.Select(L)));

            foreach (IReadOnlyList<object?> fila in tabla.Filas)
            {
                s.Append("\r\n");

                // Unlike ComoSeVe, decimals keep every significant digit without group separators,
                // and booleans become 1 or 0, so each cell is plain number text.
                s.Append(string.Join("\t", fila.Select(v => v switch
                {
                    null => "",
                    decimal d => d.ToString("0.############################", c),
                    DateTime t => t.ToString("d", c),
                    bool b => b ? "1" : "0",
                    _ => L(Convert.ToString(v, c) ?? ""),
                })));
            }

            return s.ToString();
        }

        private static string L(string s)
            => s.Replace('\t', ' ').Replace("\r", " ").Replace('\n', ' ');

        /// <summary>
        /// Cuantas filas no se pintan
        /// </summary>
        public static int LasQueNoSeVen(TablaWelbevio? tabla)
            => tabla == null ? 0 : Math.Max(0, tabla.Filas.Count - FilasVisibles);

        /// <summary>
        /// Every confidence other than Alta, Desconocida included, gets the mark.
        /// </summary>
        public static bool LlevaMarca(ConfianzaWelbevio c) => c != ConfianzaWelbevio.Alta;

        public static string LosSegundos(long ms, CultureInfo? cultura = null)
        {
            // Negative times count as zero; 1234 ms gives 1.2, with one decimal and the culture's
            // decimal separator.
            decimal s = Math.Max(0, ms) / 1000m;
            return s.ToString("0.0", cultura ?? CultureInfo.CurrentCulture);
        }
    }
}
