/*
 * Inserts or updates one row in a table of the company database, keyed by a single field, from a
 * map of field name to text value. GuardarRegistro checks its arguments, opens a connection, and
 * resolves the table name against the real tables. It reads the real columns with their types,
 * validates the values, counts the rows that hold the key, and then calls ActualizarRegistro or
 * InsertarRegistro. Only map entries that match a real column are written; a blank value becomes
 * NULL and any other value is trimmed. A DbException raised while writing is rewrapped as an
 * InvalidOperationException whose message gives a probable cause and lists the data sent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Data;

namespace SolvaDor.Shared.Repositories
{
    /// <summary>
    /// Guarda filas en la base de la empresa: si ya existe el registro con ese campo clave se actualiza,
    /// y si no, se inserta.
    ///
    /// Solo se escriben los campos que la tabla tiene de verdad; los demás del Diccionario se ignoran.
    /// Antes de escribir se validan longitudes de texto y valores numéricos, y si la base rechaza
    /// el guardado se explica el motivo probable con los datos enviados.
    /// </summary>
    public class GenericAccessEditRepository
    {
        public void GuardarRegistro(
            string tableName,
            string keyField,
            Dictionary<string, string> values)
        {
            // Missing arguments are rejected before any connection is opened.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new InvalidOperationException("No se ha indicado la tabla.");
            }

            if (string.IsNullOrWhiteSpace(keyField))
            {
                throw new InvalidOperationException("No se ha indicado el campo clave.");
            }

            // The key must be present in the map under keyField, as the map's own comparer finds
            // it, and must not be blank, because it drives both the existence check and the
            // UPDATE's WHERE.
            if (!values.TryGetValue(keyField, out string? keyValue) || string.IsNullOrWhiteSpace(keyValue))
            {
                throw new InvalidOperationException(
                    $"El campo clave '{keyField}' está vacío.");
            }

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            // From here on, the name as the database spells it is used in every SQL statement and
            // message.
            string tableNameResolved = ResolverTabla(connection, tableName);

            // Campos y tipos reales de la tabla.
            Dictionary<string, DbEngineHelper.ColumnaInfo> columnasConTipo =
                DbEngineHelper.ObtenerColumnasConTipo(connection, tableNameResolved);

            // Matching is case-insensitive, so a map key "codigo" counts as the real column
            // "Codigo".
            HashSet<string> camposReales = columnasConTipo.Keys
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!camposReales.Contains(keyField))
                throw new InvalidOperationException(
                    $"La tabla '{tableNameResolved}' no contiene el campo clave '{keyField}'.");

            // Validation throws before any write, so a row with an oversized text or a non-numeric
            // number never reaches the database.
            ValidarValores(tableNameResolved, keyField, values, columnasConTipo);

            // This existence check sits outside the try block, so a DbException raised by the
            // count itself is not rewrapped.
            bool existe = ExisteRegistro(connection, tableNameResolved, keyField, keyValue);

            try
            {
                if (existe)
                    ActualizarRegistro(connection, tableNameResolved, keyField, keyValue, values, camposReales);
                else
                    InsertarRegistro(connection, tableNameResolved, values, camposReales);
            }
            catch (DbException ex)
            {
                // The original DbException is kept as the inner exception, while the message is
                // built for the user.
                throw new InvalidOperationException(
                    CrearMensajeAmigable(ex, tableNameResolved, keyField, keyValue, existe, values, columnasConTipo),
                    ex);
            }
        }

        // ------------------------------------------------------------------
        // Validación preventiva
        // ------------------------------------------------------------------

        private static void ValidarValores(
            string tableName,
            string keyField,
            Dictionary<string, string> values,
            Dictionary<string, DbEngineHelper.ColumnaInfo> columnas)
        {
            var problemas = new List<string>();

            foreach (KeyValuePair<string, string> item in values)
            {
                // Entries with no matching column are skipped here, just as they are ignored when
                // the row is written.
                if (!columnas.TryGetValue(item.Key, out DbEngineHelper.ColumnaInfo columna))
                    continue;

                string valorTexto = item.Value ?? "";

                // Example: with MaxLength 50 and a 60-character value, the message shows the
                // maximum, the length sent and the value.
                if (columna.EsTexto && columna.MaxLength > 0 && valorTexto.Length > columna.MaxLength)
                {
                    problemas.Add(
                        $"El campo [{item.Key}] es demasiado pequeño. " +
                        $"Tamaño máximo: {columna.MaxLength}. Longitud enviada: {valorTexto.Length}. Valor: '{valorTexto}'.");
                }

                // A blank numeric value is allowed because it is written as NULL. A non-blank one
                // must parse as a decimal under the current culture.
                if (columna.EsNumerico && !string.IsNullOrWhiteSpace(valorTexto) &&
                    !decimal.TryParse(valorTexto, out decimal _))
                {
                    problemas.Add($"El campo [{item.Key}] es numérico, pero se intenta guardar el valor '{valorTexto}'.");
                }
            }

            if (problemas.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"No se puede guardar el registro en [{tableName}].");
                sb.AppendLine();
                sb.AppendLine("Motivo:");
                foreach (string problema in problemas)
                    sb.AppendLine("- " + problema);

                sb.AppendLine();
                // GetValueOrDefault only shields the message from a missing key; keyField was
                // already confirmed present at the start.
                sb.AppendLine($"Campo clave: [{keyField}] = '{values.GetValueOrDefault(keyField, "")}'");
                throw new InvalidOperationException(sb.ToString());
            }
        }

        // ------------------------------------------------------------------
        // SQL
        // ------------------------------------------------------------------

        private static bool ExisteRegistro(
            DbConnection connection,
            string tableName,
            string keyField,
            string keyValue)
        {
            // The key value always travels as a parameter; only the quoted table and field names
            // are placed into the SQL text.
            string sql = $"SELECT COUNT(*) FROM {DbEngineHelper.Comillas(tableName)} WHERE {DbEngineHelper.Comillas(keyField)} = {DbEngineHelper.Placeholder(1)}";

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), keyValue);

            // Any count above zero counts as existing, so with duplicate keys the UPDATE below
            // changes every matching row.
            int count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0;
        }

        private static void InsertarRegistro(
            DbConnection connection,
            string tableName,
            Dictionary<string, string> values,
            HashSet<string> campos)
        {
            var nombresSql = new List<string>();
            var parametros = new List<string>();
            var valoresParametros = new List<object>();

            foreach (KeyValuePair<string, string> item in values)
            {
                if (!campos.Contains(item.Key)) continue;

                nombresSql.Add(DbEngineHelper.Comillas(item.Key));
                // Placeholders are numbered from the count of values already added, not from the
                // loop position, so the numbering stays dense. For example, with entries A, X (no
                // such column) and B, A gets 1 and B gets 2.
                parametros.Add(DbEngineHelper.Placeholder(valoresParametros.Count + 1));
                // A blank or whitespace-only value becomes DBNull; any other value is stored
                // trimmed.
                valoresParametros.Add(string.IsNullOrWhiteSpace(item.Value) ? (object)DBNull.Value : item.Value.Trim());
            }

            // When no map entry matches a real column, there is no INSERT to build.
            if (nombresSql.Count == 0)
            {
                throw new InvalidOperationException("No hay campos para insertar.");
            }

            string sql = $"INSERT INTO {DbEngineHelper.Comillas(tableName)} ({string.Join(", ", nombresSql)}) VALUES ({string.Join(", ", parametros)})";

            using var command = connection.CreateCommand();
            command.CommandText = sql;

            for (int i = 0; i < valoresParametros.Count; i++)
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), valoresParametros[i]);

            command.ExecuteNonQuery();
        }

        private static void ActualizarRegistro(
            DbConnection connection,
            string tableName,
            string keyField,
            string keyValue,
            Dictionary<string, string> values,
            HashSet<string> campos)
        {
            var asignaciones = new List<string>();
            var valoresParametros = new List<object>();

            foreach (KeyValuePair<string, string> item in values)
            {
                // The key is left out of SET, compared without regard to case, so an update never
                // changes the row's key.
                if (item.Key.Equals(keyField, StringComparison.OrdinalIgnoreCase)) continue;
                if (!campos.Contains(item.Key)) continue;

                asignaciones.Add($"{DbEngineHelper.Comillas(item.Key)} = {DbEngineHelper.Placeholder(valoresParametros.Count + 1)}");
                valoresParametros.Add(string.IsNullOrWhiteSpace(item.Value) ? (object)DBNull.Value : item.Value.Trim());
            }

            // If the key was the only real field sent, the method returns without touching the
            // database.
            if (asignaciones.Count == 0)
            {
                return;
            }

            // The key parameter comes after the SET values. For example, with two assignments the
            // WHERE uses placeholder 3.
            int keyIndex = valoresParametros.Count + 1;
            string sql = $"UPDATE {DbEngineHelper.Comillas(tableName)} SET {string.Join(", ", asignaciones)} WHERE {DbEngineHelper.Comillas(keyField)} = {DbEngineHelper.Placeholder(keyIndex)}";

            using var command = connection.CreateCommand();
            command.CommandText = sql;

            for (int i = 0; i < valoresParametros.Count; i++)
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), valoresParametros[i]);

            // The key is bound as given and not trimmed, unlike the SET values.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(keyIndex), keyValue);

            command.ExecuteNonQuery();
        }

        private static string CrearMensajeAmigable(
            DbException ex,
            string tableName,
            string keyField,
            string keyValue,
            bool wasUpdate,
            Dictionary<string, string> values,
            Dictionary<string, DbEngineHelper.ColumnaInfo> columnas)
        {
            string raw = ex.Message;
            var sb = new StringBuilder();

            sb.AppendLine($"No se ha podido guardar el registro en [{tableName}].");
            sb.AppendLine();

            // This branch is tested first, so any message containing one of these words, even just
            // "key" or "clave", gets the duplicate-code explanation.
            if (raw.Contains("duplic", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("índice", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("indice", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("index", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("clave", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("key", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Motivo probable:");
                sb.AppendLine($"- Ya existe un registro con [{keyField}] = '{keyValue}'.");
                sb.AppendLine();
                sb.AppendLine("Solución:");
                sb.AppendLine("- Usa otro código, o selecciona el registro existente para modificarlo.");
            }
            else if (raw.Contains("demasiado pequeño", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("too small", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("field is too small", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("too long", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Motivo probable:");
                sb.AppendLine("- Algún campo tiene más texto del permitido.");
                sb.AppendLine();
                sb.AppendLine("Campos candidatos:");

                // Only text fields whose value is longer than the column allows are listed, using
                // the same rule as ValidarValores.
                foreach (KeyValuePair<string, string> item in values)
                {
                    if (columnas.TryGetValue(item.Key, out DbEngineHelper.ColumnaInfo columna))
                    {
                        string valor = item.Value ?? "";
                        if (columna.EsTexto && columna.MaxLength > 0 && valor.Length > columna.MaxLength)
                        {
                            sb.AppendLine($"- [{item.Key}] máximo {columna.MaxLength}, enviado {valor.Length}: '{valor}'");
                        }
                    }
                }
            }
            else
            {
                // If no known pattern matches, the database's own message is shown unchanged.
                sb.AppendLine("Motivo devuelto por la base de datos:");
                sb.AppendLine("- " + raw);
            }

            sb.AppendLine();
            sb.AppendLine("Datos enviados:");

            // Every entry sent is listed, including those with no matching column, which were
            // never written.
            foreach (KeyValuePair<string, string> item in values)
            {
                sb.AppendLine($"- [{item.Key}] = '{item.Value}'");
            }

            return sb.ToString();
        }

        private static string ResolverTabla(DbConnection connection, string tableName)
        {
            // If no real table matches, the given name is used as-is, and any error shows up in
            // the column read or the SQL that follows.
            return DbEngineHelper.ObtenerNombresTablas(connection)
                .FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                   ?? tableName;
        }
    }
}
