namespace SolvaDor.Modules.Cartera.Services
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Utilidades compartidas por los cuadernos bancarios de texto: rutinas puras (sin BD ni estado) para la
    /// escritura de campos de longitud fija y sus decimales, y la depuración de cadenas retirando acentos y
    /// caracteres no admitidos.
    /// </summary>
    public static class CuadernoTextoService
    {
        /// <summary>Valor numérico de un campo de la BD que puede venir null/vacío/DBNull: Val de VB6. Usa
        /// InvariantCulture (tras cambiar «,» por «.»): 11.22 NO puede interpretarse como 1122 en una máquina es-ES.</summary>
        public static decimal MVal(object valor)
        {
            if (valor == null || valor is System.DBNull) return 0m;
            if (valor is decimal d) return d;
            if (valor is double db) return (decimal)db;
            if (valor is float f) return (decimal)f;
            if (valor is int i) return i;
            // Convert to text with invariant culture, then treat a comma as the decimal point, so
            // "11,22" reads as 11.22.
            string txt = (Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture) ?? "").Replace(",", ".").Trim();
            // Text that cannot be parsed becomes 0 instead of throwing, like a field with no
            // value.
            return decimal.TryParse(txt, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal r) ? r : 0m;
        }

        /// <summary>PadL(valor, longitud, relleno) de VB6: conserva los <c>longitud</c> últimos caracteres; si el
        /// valor es más corto, lo rellena por la izquierda con <c>relleno</c>. No equivale a String.PadLeft, que no recorta.</summary>
        public static string PadL(string valor, int longitud, char relleno)
        {
            valor = (valor ?? "").Trim();
            // Trims first, so padding applies to the trimmed length. Example: PadL("12345", 3,
            // '0') gives "345" and PadL("7", 3, '0') gives "007".
            return valor.Length >= longitud ? valor.Substring(valor.Length - longitud) : new string(relleno, longitud - valor.Length) + valor;
        }

        /// <summary>ArreglaCadena: en mayúsculas, quita acentos (Á=>A, Ä=>A, É, Í, Ó, Ú...) y sustituye por
        /// espacios los signos \ . , - _ ( ) ' " % &amp; / = º ª *.</summary>
        public static string ArreglaCadena(string cadena)
        {
            if (string.IsNullOrEmpty(cadena)) return "";
            string c = cadena.ToUpperInvariant();
            c = QuitarAcentos(c);
            // Each listed sign becomes a space, not removed, so the text keeps its length before
            // padding.
            foreach (char mal in new[] { '\\', '.', ',', '-', '_', '(', ')', '\'', '"', '%', '&', '/', '=', 'º', 'ª', '*' }) c = c.Replace(mal, ' ');
            return c;
        }

        /// <summary>ArreglaCadenaSEPA: en mayúsculas, cambia «Ñ» por «N», quita acentos y sustituye por espacios
        /// los signos \ : _ ( ) ' " % &amp; / = º ª * (mantiene «.», «,» y «-», a diferencia de <see cref="ArreglaCadena"/>).</summary>
        public static string ArreglaCadenaSepa(string cadena)
        {
            if (string.IsNullOrEmpty(cadena)) return "";
            string c = cadena.ToUpperInvariant();
            // Runs after uppercasing, so only the 'Ñ' replacement has any effect.
            c = c.Replace('Ñ', 'N').Replace('ñ', 'n');
            c = QuitarAcentos(c);
            foreach (char mal in new[] { '\\', ':', '_', '(', ')', '\'', '"', '%', '&', '/', '=', 'º', 'ª', '*' }) c = c.Replace(mal, ' ');
            return c;
        }

        /// <summary>Sustituye las acentuadas/diéresis por su vocal sin acento (la tabla común a ArreglaCadena y ArreglaCadenaSEPA).</summary>
        private static string QuitarAcentos(string c)
        {
            var acentos = new (char con, char sin)[] { ('Á', 'A'), ('É', 'E'), ('Í', 'I'), ('Ó', 'O'), ('Ú', 'U'), ('Ä', 'A'), ('Ë', 'E'), ('Ï', 'I'), ('Ö', 'O'), ('Ü', 'U'),
                                                       ('À', 'A'), ('È', 'E'), ('Ì', 'I'), ('Ò', 'O'), ('Ù', 'U') };
            var sb = new StringBuilder(c);
            // The table has only uppercase letters, so callers must uppercase first, as both
            // cleaning methods do.
            foreach (var (con, sin) in acentos) sb.Replace(con, sin);
            return sb.ToString();
        }

        /// <summary>Escribe un campo de longitud fija. Texto: depurado con <see cref="ArreglaCadena"/>, recortado o
        /// rellenado con espacios por la derecha a <c>tamano</c>. Numérico: se toma el valor absoluto (en céntimos,
        /// redondeado, si <c>conDecimales</c>); negativo → letra N + dígitos con <c>tamano-1</c> posiciones;
        /// <c>signoConEspacio</c> → espacio + dígitos con <c>tamano-1</c> posiciones; si no, dígitos rellenados con
        /// ceros a la izquierda hasta <c>tamano</c>.</summary>
        public static string EscribirValor(bool esTexto, int tamano, string valor, bool conDecimales = false, bool signoConEspacio = false)
        {
            if (valor == null) valor = "";
            if (esTexto)
            {
                string t = ArreglaCadena(valor);
                // Cleaned text longer than tamano is cut on the right; shorter text is padded with
                // spaces on the right.
                return t.Length <= tamano ? t + new string(' ', tamano - t.Length) : t.Substring(0, tamano);
            }
            decimal d = MVal(valor);
            bool neg = d < 0;
            decimal abs = Math.Abs(d);
            // Rounds in cents, half away from zero: 12.345 becomes 1235. Without decimals the
            // fraction is dropped: 12.99 becomes 12.
            string digitos = conDecimales
                ? ((long)Math.Round(abs * 100m, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)
                : ((long)abs).ToString(CultureInfo.InvariantCulture);

            // A negative value checks the sign before the width: -12.34 in 8 positions with
            // decimals gives "N0001234". Digits that do not fit lose their leftmost positions.
            if (neg) { string conSigno = PadL(digitos, tamano - 1, '0'); return "N" + conSigno; }     // la N + el resto
            // This only applies to zero or positive values, since negatives have already returned
            // with the N.
            if (signoConEspacio) { string sinSigno = PadL(digitos, tamano - 1, '0'); return " " + sinSigno; }   // espacio + el resto
            return PadL(digitos, tamano, '0');
        }
    }
}
