using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// Interpretar lo que devuelve Access: sí/no, fechas, enteros y texto, venga la casilla tipada o
    /// como texto.
    /// </summary>
    public static class ValoresDeAccess
    {
        // Access deja las fechas vacías en el día cero, 30/12/1899.
        private static readonly DateTime DiaCeroDeAccess = new DateTime(1899, 12, 30);

        /// <summary>
        /// Formas en las que queda claro qué es día y qué es mes.
        /// </summary>
        private static readonly string[] FormasQueNoSonAmbiguas =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fff", "yyyy/MM/dd", "yyyyMMdd"
        };

        /// <summary>
        /// Sí/no leído de la fila. «0» y lo que empieza por «F» o «N» son no; <c>null</c> y en blanco son sí.
        /// </summary>
        public static bool SiONo(object v)
        {
            // A missing value is read as yes, not no.
            if (v == null || v is DBNull) return true;
            // Una casilla Sí/No puede llegar ya como bool.
            if (v is bool b) return b;
            var t = (v.ToString() ?? "").Trim();
            if (t.Length == 0) return true;
            if (t == "0") return false;
            // Access stores yes as -1; 1 is also accepted.
            if (t == "-1" || t == "1") return true;
            // Any other text is yes unless it starts with F or N, so "Sí", "Yes" or "abc" all give
            // true.
            return !(t.StartsWith("F", StringComparison.OrdinalIgnoreCase) || t.StartsWith("N", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lo que el usuario ha TECLEADO en una casilla booleana ⇒ <c>null</c> si no es legible.
        /// En blanco ⇒ <c>false</c>.
        /// </summary>
        public static bool? SiONoTecleado(string? tecleado)
        {
            // Lowering with the invariant culture keeps "Sí" as "sí", so the accented and plain
            // spellings both match.
            switch ((tecleado ?? "").Trim().ToLowerInvariant())
            {
                // A blank entry is a definite no here, unlike SiONo, where blank means yes.
                case "false": case "falso": case "no": case "0": case "n": case "":
                    return false;
                case "-1": case "sí": case "si": case "true": case "verdadero": case "yes": case "1": case "s": case "x": case "y":
                    return true;
                default:
                    return null;
            }
        }

        /// <summary>Fecha de una casilla de Access o <c>null</c> si está vacía, en blanco o no se entiende.</summary>
        public static DateTime? Fecha(object? v)
        {
            var t = FechaYHora(v);
            // The time of day is dropped, so two values from the same day compare equal.
            return t.HasValue ? t.Value.Date : null;
        }

        /// <summary>
        /// Lo mismo conservando la hora.
        /// </summary>
        public static DateTime? FechaYHora(object? v)
        {
            if (v == null || v is DBNull) return null;
            // A typed value that falls on the Access day zero or on DateTime.MinValue is treated
            // as empty too.
            if (v is DateTime d0)
                return EstaVacia(d0) ? (DateTime?)null : d0;

            var t = (v.ToString() ?? "").Trim();
            if (t.Length == 0) return null;

            // Primero las formas que no son ambiguas, sin pasar por el regional.
            if (DateTime.TryParseExact(t, FormasQueNoSonAmbiguas, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exacta))
                return EstaVacia(exacta) ? (DateTime?)null : exacta;

            // Only text that matches none of the fixed forms is left to the regional settings to
            // decide day and month.
            if (DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out var local))
                return EstaVacia(local) ? (DateTime?)null : local;

            return null;
        }

        /// <summary>
        /// Only the date part is compared, so day zero carrying any time of day still counts as
        /// empty.
        /// </summary>
        private static bool EstaVacia(DateTime d) => d.Date == DateTime.MinValue.Date || d.Date == DiaCeroDeAccess;

        /// <summary>Entero de una casilla de Access, 0 si no se entiende.</summary>
        public static int Entero(object? v)
        {
            if (v == null || v is DBNull) return 0;
            // Text that is not a number, or a value outside the int range, makes Convert throw,
            // and that becomes 0.
            try { return System.Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        /// <summary>Texto de una casilla de Access, vacío si viene en blanco.</summary>
        public static string Texto(object? v) => v == null || v is DBNull ? "" : (v.ToString() ?? "").Trim();

        #region Sobre las filas tal como las entrega el lector (Dictionary)

        /// <summary>Lo mismo sobre una fila ya leída: <c>SiONo(fila, "campo")</c>.</summary>
        public static bool SiONo(Dictionary<string, object?> fila, string campo) => SiONo(DeLaFila(fila, campo));
        public static DateTime? Fecha(Dictionary<string, object?> fila, string campo) => Fecha(DeLaFila(fila, campo));
        public static DateTime? FechaYHora(Dictionary<string, object?> fila, string campo) => FechaYHora(DeLaFila(fila, campo));
        public static int Entero(Dictionary<string, object?> fila, string campo) => Entero(DeLaFila(fila, campo));
        public static string Texto(Dictionary<string, object?> fila, string campo) => Texto(DeLaFila(fila, campo));

        /// <summary>
        /// A null row or a missing field gives null, so each reader returns its own empty value.
        /// </summary>
        private static object? DeLaFila(Dictionary<string, object?> fila, string campo)
            => fila != null && fila.TryGetValue(campo, out var v) ? v : null;
        #endregion
    }
}
