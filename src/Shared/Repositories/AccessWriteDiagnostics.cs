/*
 * Checks a row's values against the real column types of a table before writing, and builds
 * detailed error texts when the database rejects a write. ValidarAntesDeGuardar reads each
 * column's type and size once, checks each field/value pair in order, collects every problem, and
 * then throws a single InvalidOperationException that lists all of them plus every value sent.
 * CrearMensajeErrorDetallado does not throw; it returns a report of the failed SQL and its
 * positional parameters. Both methods expect fieldNames and values to be parallel lists that match
 * by index.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using SolvaDor.Shared.Data;

namespace SolvaDor.Shared.Repositories
{
    /// <summary>
    /// Diagnóstico de guardado.
    ///
    /// Sirve para que, si Access rechaza el INSERT o el UPDATE, no salga únicamente:
    ///
    ///     Error al guardar en TablaX: The size or format of this field is incorrect
    ///
    /// sino un mensaje indicando:
    /// - tabla;
    /// - campo;
    /// - valor;
    /// - tamaño máximo de Access;
    /// - tipo detectado;
    /// - motivo probable del error.
    /// </summary>
    public static class AccessWriteDiagnostics
    {
        public static void ValidarAntesDeGuardar(
            DbConnection connection,
            string tableName,
            IReadOnlyList<string> fieldNames,
            IReadOnlyList<object> values,
            string operationName)
        {
            // The two lists are matched by index, so a length mismatch would put values next to
            // the wrong field names; it is rejected before any lookup.
            if (fieldNames.Count != values.Count)
            {
                throw new InvalidOperationException(
                    $"Diagnóstico de guardado: fieldNames.Count ({fieldNames.Count}) no coincide con values.Count ({values.Count}).");
            }

            // Column names, types and maximum lengths are read once per call and reused for every
            // field below.
            Dictionary<string, DbEngineHelper.ColumnaInfo> columnas =
                DbEngineHelper.ObtenerColumnasConTipo(connection, tableName);

            var problemas = new List<string>();

            for (int i = 0; i < fieldNames.Count; i++)
            {
                // Names can arrive quoted, as "[Nombre]", so they are trimmed first and the
                // brackets are removed; this lets them match the plain column names in the
                // dictionary.
                string fieldName = LimpiarNombreCampo(fieldNames[i]);
                object value = values[i];

                // A field the table lacks is reported and its type checks are skipped, but the
                // loop goes on so that all problems come out together.
                if (!columnas.TryGetValue(fieldName, out DbEngineHelper.ColumnaInfo columna))
                {
                    problemas.Add(
                        $"Campo no encontrado en {DbEngineHelper.Comillas(tableName)}: {DbEngineHelper.Comillas(fieldName)}. " +
                        $"Valor='{MostrarValor(value)}'.");
                    continue;
                }

                // Null and DBNull pass every type check; nullability is left for the database to
                // enforce.
                if (value == null || value == DBNull.Value)
                    continue;

                // Length is measured on the invariant-culture text. For example, with MaxLength
                // 10, "ABCDEFGHIJKL" has length 12 and is reported.
                string texto = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

                if (columna.EsTexto && columna.MaxLength > 0 && texto.Length > columna.MaxLength)
                {
                    problemas.Add(
                        $"{DbEngineHelper.Comillas(fieldName)} es demasiado pequeño. " +
                        $"Tamaño máximo={columna.MaxLength}, longitud enviada={texto.Length}, valor='{texto}'.");
                }

                // The checks are independent, so one value can add more than one problem if the
                // column reports more than one kind.
                if (columna.EsNumerico && !EsNumeroValido(value))
                {
                    problemas.Add(
                        $"{DbEngineHelper.Comillas(fieldName)} es numérico pero se intenta guardar " +
                        $"'{MostrarValor(value)}'.");
                }

                if (columna.EsBooleano && !EsBooleanValido(value))
                {
                    problemas.Add(
                        $"{DbEngineHelper.Comillas(fieldName)} es Sí/No pero se intenta guardar " +
                        $"'{MostrarValor(value)}'.");
                }

                if (columna.EsFechaHora && !EsFechaValida(value))
                {
                    problemas.Add(
                        $"{DbEngineHelper.Comillas(fieldName)} es Fecha/Hora pero se intenta guardar " +
                        $"'{MostrarValor(value)}'.");
                }
            }

            // Nothing is thrown until every field has been checked, so one message lists all the
            // faults at once.
            if (problemas.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"No se puede guardar. Operación: {operationName}");
                sb.AppendLine($"Tabla: {tableName}");
                sb.AppendLine();
                sb.AppendLine("Campos con problema:");
                foreach (string problema in problemas)
                    sb.AppendLine("- " + problema);

                sb.AppendLine();
                sb.AppendLine("Valores enviados:");
                // Indexes are two-digit and zero-based (00, 01, …), and the unchecked values are
                // listed too, so the message shows the whole row as it was sent.
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    sb.AppendLine(
                        $"{i:00}. {DbEngineHelper.Comillas(LimpiarNombreCampo(fieldNames[i]))} = '{MostrarValor(values[i])}'");
                }

                throw new InvalidOperationException(sb.ToString());
            }
        }

        public static string CrearMensajeErrorDetallado(
            Exception exception,
            string tableName,
            IReadOnlyList<string> fieldNames,
            IReadOnlyList<object> values,
            string sql)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("La base de datos ha devuelto un error al guardar.");
            sb.AppendLine($"Tabla: {tableName}");
            // The database text goes through ExtraerDetalleError rather than exception.Message
            // directly.
            sb.AppendLine($"Mensaje original: {DbEngineHelper.ExtraerDetalleError(exception)}");
            sb.AppendLine();
            sb.AppendLine("SQL:");
            sb.AppendLine(sql);
            sb.AppendLine();
            sb.AppendLine("Parámetros enviados en orden:");

            // The list is printed in the same order as the parameters were bound, because the
            // placeholders are positional and the order is what ties each value to its column.
            for (int i = 0; i < fieldNames.Count; i++)
            {
                sb.AppendLine(
                    $"{i:00}. {DbEngineHelper.Comillas(LimpiarNombreCampo(fieldNames[i]))} = '{MostrarValor(values[i])}'");
            }

            sb.AppendLine();
            sb.AppendLine("Nota: los parámetros son posicionales. El orden de la lista debe coincidir con el orden de los signos ? del SQL.");

            return sb.ToString();
        }

        private static string LimpiarNombreCampo(string value)
        {
            // Whitespace is trimmed before the brackets, so " [Precio] " becomes "Precio".
            return value.Trim().Trim('[', ']');
        }

        private static string MostrarValor(object value)
        {
            // Null and DBNull display as <NULL>, which keeps them apart from an empty string,
            // shown as ''.
            if (value == null || value == DBNull.Value)
                return "<NULL>";

            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        private static bool EsNumeroValido(object value)
        {
            // The common numeric CLR types are accepted without any parsing; any other value is
            // judged by its text.
            if (value is byte || value is short || value is int || value is long ||
                value is float || value is double || value is decimal)
            {
                return true;
            }

            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // The text is accepted if it parses in either the invariant culture or the current
            // culture, so both decimal separators are tolerated. A value like "abc" fails both.
            return decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out _) ||
                   decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.CurrentCulture, out _);
        }

        private static bool EsBooleanValido(object value)
        {
            if (value is bool)
                return true;

            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
            // Besides bool, only "true" or "false" in any case and "0", "1" or "-1" are accepted
            // after trimming; "Sí", for example, is rejected.
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("0") ||
                   text.Equals("1") ||
                   text.Equals("-1");
        }

        private static bool EsFechaValida(object value)
        {
            if (value is DateTime)
                return true;

            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
            // The current culture is tried first and then the invariant one, so a date counts as
            // valid if either culture can read it.
            return DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out _) ||
                   DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _);
        }
    }
}
