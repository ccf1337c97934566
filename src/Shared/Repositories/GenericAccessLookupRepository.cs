/*
 * Reads lookup data from whatever table a caller names in the company database. It returns column
 * lists, row sets (optionally filtered by a key and a second typed field) and single description
 * values. Every public method opens its own connection, matches the requested table and column
 * names case-insensitively against the real schema, and builds SQL only from those real names,
 * with values passed as command parameters. Rows and fields are turned into LookupRow and
 * LookupField objects by reflection: constructors are probed, then properties or fields under
 * several possible names are filled. Failures are caught inside each public method, which then
 * returns an empty or partial result instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Shared.Repositories
{
    public class GenericAccessLookupRepository
    {
        /// <summary>
        /// Returns one LookupField per column of the table, typed "numerico" or "texto" from the
        /// engine's column metadata; a blank table name gives an empty list without opening a
        /// connection.
        /// </summary>
        public List<LookupField> ObtenerCampos(string tableName)
        {
            var result = new List<LookupField>();

            // Whitespace or null is rejected here, so no connection is opened for it.
            if (string.IsNullOrWhiteSpace(tableName))
                return result;

            try
            {
                using var connection = CrearConexion();
                connection.Open();

                // Throws InvalidOperationException for an unknown table, which the catch below
                // turns into a logged note and an empty list.
                var tablaReal = ResolverTablaPermitida(connection, tableName);

                // Tipo de cada columna (numérica o no), para que los buscadores sepan si un campo es
                // numérico.
                var columnas = DbEngineHelper.ObtenerColumnasConTipo(connection, tablaReal);

                // The ordinal follows the enumeration order of the column dictionary: for columns
                // Codigo, Nombre the fields get ordinals 0 and 1.
                var indice = 0;
                foreach (var nombreColumna in columnas.Keys)
                {
                    // CrearLookupField can throw if LookupField cannot be built; the catch then
                    // returns only the fields added before that column.
                    result.Add(CrearLookupField(nombreColumna, columnas[nombreColumna].EsNumerico ? "numerico" : "texto", indice));
                    indice++;
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; the caller still receives the list, which may be empty
                // or partly filled.
                TrazaTiempos.Nota("lookup", "ERROR leyendo los campos de la tabla «" + tableName + "»: " + DbEngineHelper.ExtraerDetalleError(ex));
            }

            return result;
        }

        /// <summary>
        /// Runs two separate connections in turn: one for ObtenerCampos to list the columns, then
        /// one for the read itself, so every column of the table is selected.
        /// </summary>
        public List<LookupRow> ObtenerRegistros(string tableName)
        {
            var fields = ObtenerCampos(tableName);
            return ObtenerRegistros(tableName, fields);
        }

        /// <summary>
        /// Reads every row of the table, selecting only those requested fields that really exist;
        /// the first selected column sets the sort order.
        /// </summary>
        public List<LookupRow> ObtenerRegistros(string tableName, List<LookupField> fields)
        {
            var result = new List<LookupRow>();

            if (string.IsNullOrWhiteSpace(tableName))
                return result;

            try
            {
                using var connection = CrearConexion();
                connection.Open();

                var tablaReal = ResolverTablaPermitida(connection, tableName);
                // Field names are pulled from the LookupField objects by reflection; fields with
                // no readable name are skipped.
                var requestedFields = ExtraerNombresCampos(fields);

                // Unknown names are dropped and the table's own spelling is used, so requesting
                // "codigo" against a column "Codigo" selects "Codigo".
                var camposReales = ResolverCamposExistentes(connection, tablaReal, requestedFields);

                // When none of the requested names exist, or none were given, every column of the
                // table is read instead of failing.
                if (camposReales.Count == 0)
                {
                    camposReales = ObtenerNombresCampos(connection, tablaReal);
                }

                // "*" only remains when the table reports no columns at all; in that case there is
                // no ORDER BY either.
                var fieldsClause = camposReales.Count == 0
                    ? "*"
                    : string.Join(", ", camposReales.Select(DbEngineHelper.Comillas));

                // Sorting always uses the first resolved column, which is the first valid
                // requested field, or the table's first column in the fallback.
                var orderClause = camposReales.Count > 0
                    ? " ORDER BY " + DbEngineHelper.Comillas(camposReales[0])
                    : string.Empty;

                var sql = "SELECT " + fieldsClause + " FROM " + DbEngineHelper.Comillas(tablaReal) + orderClause;

                using var command = connection.CreateCommand();
                command.CommandText = sql;

                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // The row dictionary ignores case, so callers can read "NOMBRE" or "nombre";
                    // if two result columns share a name ignoring case, the later one wins.
                    var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // Database nulls become C# null rather than DBNull.Value, which keeps
                        // later ToString calls safe.
                        values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }

                    result.Add(CrearLookupRow(values));
                }
            }
            catch (Exception ex)
            {
                // As in ObtenerCampos, the failure is logged and the rows read before it are still
                // returned.
                TrazaTiempos.Nota("lookup", "ERROR leyendo la tabla «" + tableName + "»: la ventana se va a quedar EN BLANCO aunque la tabla tenga filas. " + DbEngineHelper.ExtraerDetalleError(ex));
            }

            return result;
        }

        /// <summary>
        /// A null sequence becomes an empty list, which the List overload treats as "read every
        /// column".
        /// </summary>
        public List<LookupRow> ObtenerRegistros(string tableName, IEnumerable<LookupField> fields)
        {
            return ObtenerRegistros(tableName, fields != null ? fields.ToList() : new List<LookupField>());
        }

        /// <summary>
        /// Key-only filter: delegates to the full overload with no second filter.
        /// </summary>
        public List<LookupRow> ObtenerRegistros(
            string tableName,
            List<LookupField> fields,
            IEnumerable<string> posiblesCamposClave,
            string valorClave)
        {
            return ObtenerRegistros(tableName, fields, posiblesCamposClave, valorClave, null, null);
        }

        /// <summary>
        /// Igual que la anterior pero, además del filtro por la "clave", acepta un segundo filtro
        /// OPCIONAL por otro campo. Ese filtro se construye con <see cref="DbEngineHelper.ComparacionPorTipo"/>,
        /// que tiene en cuenta el tipo real de la columna; si el valor no encaja con ese tipo, el
        /// segundo filtro no se aplica.
        /// </summary>
        public List<LookupRow> ObtenerRegistros(
            string tableName,
            List<LookupField> fields,
            IEnumerable<string> posiblesCamposClave,
            string valorClave,
            IEnumerable<string> posiblesCamposNumero,
            string valorNumero)
        {
            // A blank key value drops all filtering, including the second one, and reads the whole
            // table.
            if (string.IsNullOrWhiteSpace(valorClave))
                return ObtenerRegistros(tableName, fields);

            var result = new List<LookupRow>();

            if (string.IsNullOrWhiteSpace(tableName))
                return result;

            try
            {
                // The connection is disposed when this block ends, even on error.
                using (DbConnection connection = CrearConexion())
                {
                    connection.Open();

                    string tablaReal = ResolverTablaPermitida(connection, tableName);

                    List<string> requestedFields = ExtraerNombresCampos(fields);
                    // Field resolution and fallback work as in the unfiltered overload, so the key
                    // candidates below are matched only against the selected columns.
                    List<string> camposReales = ResolverCamposExistentes(connection, tablaReal, requestedFields);

                    if (camposReales.Count == 0)
                    {
                        camposReales = ObtenerNombresCampos(connection, tablaReal);
                    }

                    // Candidates are tried in the caller's order, not the table's: with candidates
                    // ["Cod", "Codigo"] and a table holding only Codigo, the second one wins. If
                    // no candidate exists the key filter is left out and rows are not filtered by
                    // key. A null candidate list makes Select throw, and the catch below returns
                    // an empty list.
                    string? campoClaveReal = posiblesCamposClave.Select((string @alias) =>
                        camposReales.FirstOrDefault((string real) => real.Equals(@alias, StringComparison.OrdinalIgnoreCase))).FirstOrDefault((string? real) => real is not null);

                    string fieldsClause = camposReales.Count == 0
                        ? "*"
                        : string.Join(", ", camposReales.Select(DbEngineHelper.Comillas));

                    List<string> whereParts = new List<string>();
                    List<object?> parametros = new List<object?>();

                    if (campoClaveReal is not null)
                    {
                        // The key, when present, always takes marker number 1, because parametros
                        // is still empty at this point.
                        string paramName = DbEngineHelper.Placeholder(parametros.Count + 1);
                        whereParts.Add(DbEngineHelper.Comillas(campoClaveReal) + " = " + paramName);
                        // The key is compared after trimming, so " 12 " matches a cell holding
                        // "12".
                        parametros.Add(valorClave.Trim());
                    }

                    // Segundo filtro OPCIONAL: solo si se pide un valor y alguno de los campos
                    // candidatos existe en la tabla.
                    string? campoNumeroReal = posiblesCamposNumero is null || string.IsNullOrWhiteSpace(valorNumero)
                        ? null
                        : posiblesCamposNumero.FirstOrDefault((string @alias) =>
                            camposReales.Any((string real) => real.Equals(@alias, StringComparison.OrdinalIgnoreCase)));

                    if (campoNumeroReal is not null)
                    {
                        // El nombre REAL que tiene el candidato dentro de la tabla.
                        string filtroReal = camposReales.First(
                            (string real) => real.Equals(campoNumeroReal, StringComparison.OrdinalIgnoreCase));

                        // Comparación según el tipo real del campo; si el valor no encaja, no se aplica.
                        var parametrosNumero = new List<object?>();
                        // Its marker number continues after the key: with a key filter the second
                        // comparison uses marker 2, without one it uses marker 1. Its parameters
                        // go into a separate list so nothing is added unless the value fits the
                        // column type.
                        string comparacionNumero = DbEngineHelper.ComparacionPorTipo(
                            connection, tablaReal, filtroReal, valorNumero.Trim(),
                            parametrosNumero, DbEngineHelper.Placeholder(parametros.Count + 1),
                            out bool valorAptoNumero);
                        // When the value does not fit the column type, this filter is skipped
                        // rather than making the query fail or return nothing.
                        if (valorAptoNumero)
                        {
                            // Si la columna admite nulos, las filas con el campo a Null también se devuelven.
                            whereParts.Add(DbEngineHelper.ColumnaAdmiteNulos(connection, tablaReal, filtroReal)
                                ? "(" + comparacionNumero + " OR " + DbEngineHelper.Comillas(filtroReal) + " IS NULL)"
                                : comparacionNumero);
                            // Appending only after building the text keeps parameter positions in
                            // line with the marker numbers already written into the clause.
                            parametros.AddRange(parametrosNumero);
                        }
                    }

                    // Filters are joined with AND: a row must match the key and, when present, the
                    // second field.
                    string whereClause = whereParts.Count == 0
                        ? string.Empty
                        : " WHERE " + string.Join(" AND ", whereParts);

                    // Sorting uses the first selected column, as in the unfiltered read.
                    string orderClause = camposReales.Count > 0
                        ? " ORDER BY " + DbEngineHelper.Comillas(camposReales[0])
                        : string.Empty;

                    string sql = "SELECT " + fieldsClause + " FROM " + DbEngineHelper.Comillas(tablaReal) + whereClause + orderClause;

                    using DbCommand command = connection.CreateCommand();
                    // SQL text contains only names resolved against the schema; the typed values
                    // arrive as parameters.
                    command.CommandText = sql;

                    // Los parámetros se añaden en el mismo orden que sus marcadores.
                    for (int i = 0; i < parametros.Count; i++)
                    {
                        // Names come from NombreParametro(i + 1), the same number given to
                        // Placeholder when the clause was built, so parameter 1 pairs with marker
                        // 1, parameter 2 with marker 2.
                        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), parametros[i]);
                    }

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                // Database nulls become C# null here as well.
                                values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }

                            result.Add(CrearLookupRow(values));
                        }
                    }
                }
                // Any exception, including an unknown table or a null candidate list, falls
                // through to the empty catch, and the rows collected before it are returned.
                return result;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Same as ObtenerRegistrosFiltrados: the key field is given exactly rather than as a list
        /// of candidates.
        /// </summary>
        public List<LookupRow> ObtenerRegistros(string tableName, string keyField, string keyValue)
        {
            return ObtenerRegistrosFiltrados(tableName, keyField, keyValue);
        }

        /// <summary>
        /// Lee todas las filas de una tabla cuyo campo clave coincide con el valor indicado.
        /// </summary>
        /// <remarks>
        /// Se busca en dos pasos: primero el valor exacto (recortado), y solo si no aparece nada se
        /// reintenta recortando también la CELDA — véase <see cref="DbEngineHelper.ExpresionTextoTolerante"/>.
        /// </remarks>
        public List<LookupRow> ObtenerRegistrosFiltrados(string tableName, string keyField, string keyValue)
        {
            // All three arguments are required; if any is blank the result is empty and no
            // connection is opened.
            var result = new List<LookupRow>();

            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(keyField) || string.IsNullOrWhiteSpace(keyValue))
                return result;

            try
            {
                using var connection = CrearConexion();
                connection.Open();

                var tablaReal = ResolverTablaPermitida(connection, tableName);
                // Unlike the candidate-based overload, an unknown key field throws, and the catch
                // turns that into an empty result.
                var campoClaveReal = ResolverCampoPermitido(connection, tablaReal, keyField);

                var sql = $"SELECT * FROM {DbEngineHelper.Comillas(tablaReal)} WHERE {DbEngineHelper.Comillas(campoClaveReal)} = {DbEngineHelper.Placeholder(1)}";

                // Si no sale nada con el valor tal cual, se reintenta recortando también la celda.
                LeerFilas(connection, sql, keyValue, result);
                // The second query runs only when the exact match returned no rows, so rows found
                // by the exact query are never repeated. Both queries fill the same list.
                if (result.Count == 0)
                {
                    var sqlTolerante = $"SELECT * FROM {DbEngineHelper.Comillas(tablaReal)} " +
                        $"WHERE {DbEngineHelper.ExpresionTextoTolerante(campoClaveReal)} = {DbEngineHelper.Placeholder(1)}";
                    // The tolerant query reuses the same marker number 1 and the same trimmed
                    // value, because LeerFilas adds the parameter on every call.
                    LeerFilas(connection, sqlTolerante, keyValue, result);
                }
            }
            catch (Exception)
            {
                // Si falla, se devuelve la lista vacía.
            }

            return result;
        }

        /// <summary>
        /// Ejecuta la consulta y vuelca las filas en <paramref name="result"/>.
        /// </summary>
        private void LeerFilas(DbConnection connection, string sql, string keyValue, List<LookupRow> result)
        {
            // A new command is built per call, so the exact and the tolerant query in
            // ObtenerRegistrosFiltrados each get their own parameter.
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // The single parameter is always number 1, so the SQL passed in must use exactly one
            // marker, Placeholder(1).
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), keyValue.Trim());

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Database nulls become C# null; the dictionary ignores case like the other
                    // readers.
                    values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                result.Add(CrearLookupRow(values));
            }
        }

        /// <summary>
        /// Same as ObtenerDescripcionPorCodigo with a string key.
        /// </summary>
        public string ObtenerDescripcion(
            string tableName,
            string keyField,
            string keyValue,
            string descriptionField)
        {
            return ObtenerDescripcionPorCodigo(tableName, keyField, keyValue, descriptionField);
        }

        /// <summary>
        /// A null key becomes an empty string, which the string overload answers with an empty
        /// description; other values use their ToString text, for example the integer 7 is looked
        /// up as "7".
        /// </summary>
        public string ObtenerDescripcionPorCodigo(
            string tableName,
            string keyField,
            object? keyValue,
            string descriptionField)
        {
            return ObtenerDescripcionPorCodigo(
                tableName,
                keyField,
                keyValue?.ToString() ?? string.Empty,
                descriptionField);
        }

        public string ObtenerDescripcionPorCodigo(
            string tableName,
            string keyField,
            string keyValue,
            string descriptionField)
        {
            // Any blank argument gives an empty description without touching the database.
            if (string.IsNullOrWhiteSpace(tableName) ||
                string.IsNullOrWhiteSpace(keyField) ||
                string.IsNullOrWhiteSpace(descriptionField) ||
                string.IsNullOrWhiteSpace(keyValue))
            {
                return string.Empty;
            }

            try
            {
                using var connection = CrearConexion();
                connection.Open();

                var tablaReal = ResolverTablaPermitida(connection, tableName);
                // An unknown key field throws here, and the outer catch returns an empty string.
                var campoClaveReal = ResolverCampoPermitido(connection, tablaReal, keyField);
                // The description column is resolved leniently: the caller's name first, then a
                // fixed list of usual names, so a wrong description name can still find a
                // "Descripcion" or "Nombre" column.
                var campoDescripcionReal = ResolverCampoDescripcionTolerante(connection, tablaReal, descriptionField);

                // An empty name means none of the candidates exist in the table; the lookup stops
                // with an empty result.
                if (campoDescripcionReal.Length == 0)
                {
                    return string.Empty;
                }

                // PostgreSQL no acepta la sintaxis "TOP 1 ..." de Jet/ADO: ahí el límite va al final.
                bool esPostgres = DbEngineHelper.EsPostgres;
                // Only one of prefix and suffix is ever non-empty, so the same template serves
                // both engines.
                string prefijo = esPostgres ? "" : "TOP 1 ";
                string sufijo = esPostgres ? " LIMIT 1" : "";

                // PRIMERO se busca el código tal como se teclea (recortado): es la comparación normal.
                var sqlDirecta =
                    $"SELECT {prefijo}{DbEngineHelper.Comillas(campoDescripcionReal)} " +
                    $"FROM {DbEngineHelper.Comillas(tablaReal)} " +
                    $"WHERE {DbEngineHelper.Comillas(campoClaveReal)} = {DbEngineHelper.Placeholder(1)}{sufijo}";

                using (var commandDirecto = connection.CreateCommand())
                {
                    commandDirecto.CommandText = sqlDirecta;
                    DbEngineHelper.AgregarParametro(commandDirecto, DbEngineHelper.NombreParametro(1), keyValue.Trim());

                    // ExecuteScalar yields the first column of the first matching row, or null
                    // when no row matches.
                    object? valorDirecto = commandDirecto.ExecuteScalar();
                    // A match whose description is null does not count as found, so the tolerant
                    // query is still run.
                    if (valorDirecto != null && valorDirecto != DBNull.Value)
                    {
                        return valorDirecto.ToString() ?? string.Empty;
                    }
                }

                // Si no aparece, puede ser un tema de ESPACIOS de relleno en la columna: se reintenta
                // recortando los espacios de la columna (tratando el nulo como texto vacío) y comparando
                // con el valor recortado, con la sintaxis propia de cada motor.
                string textoClave = "TRIM(COALESCE(CAST(" + DbEngineHelper.Comillas(campoClaveReal) + " AS TEXT), ''))";

                // The non-PostgreSQL branch expresses the same trimmed, null-as-empty comparison
                // with Trim, CStr, IIf and IsNull.
                var sqlTolerante = esPostgres
                    ? $"SELECT {prefijo}{DbEngineHelper.Comillas(campoDescripcionReal)} " +
                      $"FROM {DbEngineHelper.Comillas(tablaReal)} " +
                      $"WHERE {textoClave} = {DbEngineHelper.Placeholder(1)}{sufijo}"
                    : $"SELECT {prefijo}{DbEngineHelper.Comillas(campoDescripcionReal)} " +
                      $"FROM {DbEngineHelper.Comillas(tablaReal)} " +
                      $"WHERE Trim(CStr(IIf(IsNull({DbEngineHelper.Comillas(campoClaveReal)}), '', {DbEngineHelper.Comillas(campoClaveReal)}))) = {DbEngineHelper.Placeholder(1)}";

                using var command = connection.CreateCommand();
                command.CommandText = sqlTolerante;
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), keyValue.Trim());

                object? value = command.ExecuteScalar();
                // Null and DBNull both give an empty string, as does a missing row.
                return value == null || value == DBNull.Value ? string.Empty : value.ToString() ?? string.Empty;
            }
            catch (Exception)
            {
                // Any failure, including a missing table or key field, gives an empty string
                // rather than an exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a LookupField without knowing its shape: a constructor is tried with (name,
        /// dataType, ordinal), and then the values are written to whichever of the listed member
        /// names exist.
        /// </summary>
        private static LookupField CrearLookupField(string name, string dataType, int ordinal)
        {
            // The argument order matters: a one-parameter constructor that takes a string receives
            // the column name.
            var field = CrearInstanciaFlexible(typeof(LookupField), name, dataType, ordinal) as LookupField;

            if (field is null)
            {
                // Thrown when the created object is not a LookupField; ObtenerCampos catches it
                // and logs it.
                throw new InvalidOperationException("No se pudo crear LookupField. Revisa el constructor de SolvaDor.Shared.Models.LookupField.");
            }

            // Each call stops at the first listed name that can be assigned, so only one member
            // per group is set; the name fills both an identifier and a display member.
            SetMemberIfExists(field, name, "Name", "Nombre", "FieldName", "Campo", "ColumnName", "Codigo", "Key");
            SetMemberIfExists(field, name, "DisplayName", "Titulo", "Label", "Header", "Caption");
            SetMemberIfExists(field, dataType, "DataType", "Tipo", "Type", "DbType");
            SetMemberIfExists(field, ordinal, "Ordinal", "Orden", "Index", "Indice");

            return field;
        }

        /// <summary>
        /// Builds a LookupRow from a column-to-value dictionary, first through a dictionary-taking
        /// constructor, then through the generic constructor search.
        /// </summary>
        private static LookupRow CrearLookupRow(Dictionary<string, object?> values)
        {
            var row = CrearLookupRowDesdeDiccionarioPreferente(values)
                      ?? CrearInstanciaFlexible(typeof(LookupRow), values);

            if (row is not LookupRow lookupRow)
            {
                throw new InvalidOperationException("No se pudo crear LookupRow. Revisa el constructor de SolvaDor.Shared.Models.LookupRow.");
            }

            // Two copies are prepared: one with the raw values and one where each value is
            // replaced by its text, null becoming "".
            var valuesObject = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
            var valuesString = values.ToDictionary(
                p => p.Key,
                p => (object?)(p.Value?.ToString() ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);

            // Both passes target the same member names; where the string-valued pass succeeds it
            // replaces the dictionary set by the object pass.
            SetMemberIfExists(lookupRow, valuesObject, "Values", "Campos", "Fields", "Data", "Row", "Items", "Valores", "Columns");
            SetMemberIfExists(lookupRow, valuesString, "Values", "Campos", "Fields", "Data", "Row", "Items", "Valores", "Columns");
            // If the member already holds a dictionary, its entries are filled in place: first raw
            // values, then text values, which overwrite the same keys.
            FillDictionaryMemberIfExists(lookupRow, valuesObject, "Values", "Campos", "Fields", "Data", "Row", "Items", "Valores", "Columns");
            FillDictionaryMemberIfExists(lookupRow, valuesString, "Values", "Campos", "Fields", "Data", "Row", "Items", "Valores", "Columns");

            // Each column is also written to a member with the same name, ignoring case; columns
            // without such a member, or whose value cannot be converted, are skipped silently.
            foreach (var pair in values)
            {
                SetSpecificMemberIfExists(lookupRow, pair.Key, pair.Value);
            }

            return lookupRow;
        }

        /// <summary>
        /// Looks only at one-parameter constructors and returns null when none of them accepts a
        /// dictionary, letting the caller fall back.
        /// </summary>
        private static object? CrearLookupRowDesdeDiccionarioPreferente(Dictionary<string, object?> values)
        {
            var type = typeof(LookupRow);

            var valuesObject = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
            // Unlike the copy in CrearLookupRow, this one is typed with string values, so it
            // matches constructors that need string values.
            var valuesString = values.ToDictionary(
                p => p.Key,
                p => p.Value?.ToString() ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);

            foreach (var ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var parameters = ctor.GetParameters();
                if (parameters.Length != 1)
                    continue;

                var parameterType = parameters[0].ParameterType;

                try
                {
                    // The raw-value dictionary is preferred; the string dictionary is tried only
                    // if the parameter cannot take it.
                    if (parameterType.IsAssignableFrom(valuesObject.GetType()))
                    {
                        return ctor.Invoke(new object[] { valuesObject });
                    }

                    if (parameterType.IsAssignableFrom(valuesString.GetType()))
                    {
                        return ctor.Invoke(new object[] { valuesString });
                    }

                    // Any other IDictionary parameter gets the raw values; if the types still do
                    // not fit, Invoke throws and the next constructor is tried.
                    if (typeof(IDictionary).IsAssignableFrom(parameterType))
                    {
                        return ctor.Invoke(new object[] { valuesObject });
                    }
                }
                catch
                {
                    // Probamos el siguiente constructor
                }
            }

            return null;
        }

        /// <summary>
        /// Tries constructors in the order reflection returns them and uses the first that can be
        /// invoked with the given arguments.
        /// </summary>
        private static object? CrearInstanciaFlexible(Type type, params object?[] preferredArgs)
        {
            foreach (var ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var parameters = ctor.GetParameters();

                try
                {
                    // A parameterless constructor is taken as soon as it is reached, even if a
                    // better-matching one comes later in the order.
                    if (parameters.Length == 0)
                    {
                        return ctor.Invoke(Array.Empty<object?>());
                    }

                    // Single-parameter case without conversion: for LookupRow the only argument is
                    // the values dictionary.
                    if (parameters.Length == 1 && preferredArgs.Length >= 1)
                    {
                        var value = preferredArgs[0];
                        if (value is not null && parameters[0].ParameterType.IsAssignableFrom(value.GetType()))
                        {
                            return ctor.Invoke(new[] { value });
                        }
                    }

                    // Arguments are matched by position, and extra arguments are ignored: with
                    // (name, "texto", 3) a constructor taking (string, string) receives the name
                    // and "texto".
                    if (parameters.Length <= preferredArgs.Length)
                    {
                        var convertedArgs = new object?[parameters.Length];
                        var ok = true;

                        for (var i = 0; i < parameters.Length; i++)
                        {
                            var arg = preferredArgs[i];
                            if (arg is null)
                            {
                                convertedArgs[i] = null;
                                continue;
                            }

                            // Nullable parameters are converted to their underlying type, so 3 can
                            // fill an int? parameter.
                            var parameterType = Nullable.GetUnderlyingType(parameters[i].ParameterType) ?? parameters[i].ParameterType;

                            if (parameterType.IsAssignableFrom(arg.GetType()))
                            {
                                convertedArgs[i] = arg;
                            }
                            else
                            {
                                // Convert.ChangeType throws for an impossible conversion, such as
                                // "texto" into an int, and the catch moves on to the next
                                // constructor.
                                convertedArgs[i] = Convert.ChangeType(arg, parameterType);
                            }
                        }

                        if (ok)
                        {
                            return ctor.Invoke(convertedArgs);
                        }
                    }
                }
                catch
                {
                    // Probamos el siguiente constructor
                }
            }

            // With no usable constructor, creation falls back to the parameterless one, which may
            // be non-public.
            return Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// Tries the names in order and stops after the first one that is actually assigned.
        /// </summary>
        private static void SetMemberIfExists(object target, object value, params string[] names)
        {
            foreach (var name in names)
            {
                if (SetSpecificMemberIfExists(target, name, value))
                    return;
            }
        }

        /// <summary>
        /// Looks up the name ignoring case among public and non-public instance members, preferring
        /// a writable property and then a field; returns whether a value was stored.
        /// </summary>
        private static bool SetSpecificMemberIfExists(object target, string name, object? value)
        {
            var type = target.GetType();

            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
            if (property is not null && property.CanWrite)
            {
                try
                {
                    // Conversion or assignment errors are caught so the field with the same name
                    // can still be tried.
                    var converted = ConvertForTarget(value, property.PropertyType);
                    property.SetValue(target, converted);
                    return true;
                }
                catch
                {
                    // Seguimos probando con campo
                }
            }

            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
            if (field is not null)
            {
                try
                {
                    var converted = ConvertForTarget(value, field.FieldType);
                    field.SetValue(target, converted);
                    return true;
                }
                catch
                {
                    // Seguimos sin asignar este miembro
                }
            }

            // False lets SetMemberIfExists move on to its next candidate name.
            return false;
        }

        /// <summary>
        /// Copies entries into a dictionary the target already holds, rather than replacing it, and
        /// stops after the first member found holding one.
        /// </summary>
        private static void FillDictionaryMemberIfExists(object target, Dictionary<string, object?> values, params string[] names)
        {
            var type = target.GetType();

            foreach (var name in names)
            {
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                object? propertyValue = null;

                // A missing property gives null here, and a getter that throws is ignored, so the
                // field with the same name is checked next.
                try { propertyValue = property?.GetValue(target); } catch { }

                if (propertyValue is IDictionary dict)
                {
                    foreach (var kv in values)
                    {
                        // The indexer adds or overwrites each key, so repeated calls leave the
                        // last values written.
                        dict[kv.Key] = kv.Value;
                    }

                    return;
                }

                var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                object? fieldValue = null;

                try { fieldValue = field?.GetValue(target); } catch { }

                if (fieldValue is IDictionary dict2)
                {
                    foreach (var kv in values)
                    {
                        dict2[kv.Key] = kv.Value;
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Turns a value into something assignable to the target type; the callers catch any
        /// exception it throws.
        /// </summary>
        private static object? ConvertForTarget(object? value, Type targetType)
        {
            if (value is null)
                return null;

            var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (underlying.IsAssignableFrom(value.GetType()))
                return value;

            // Any value can fill a string member through its text, for example an integer 42
            // becomes "42".
            if (underlying == typeof(string))
                return value.ToString() ?? string.Empty;

            // A dictionary is passed through unchanged for any IDictionary target; if the concrete
            // types differ, the later SetValue throws and is caught.
            if (typeof(IDictionary).IsAssignableFrom(underlying) && value is IDictionary)
                return value;

            // Handles conversions between IConvertible types such as int to long or a numeric
            // string to decimal; other cases throw.
            return Convert.ChangeType(value, underlying);
        }

        /// <summary>
        /// Reads each LookupField's name by reflection, using the same name list that
        /// CrearLookupField writes to.
        /// </summary>
        private static List<string> ExtraerNombresCampos(IEnumerable<LookupField>? fields)
        {
            var result = new List<string>();

            if (fields is null)
                return result;

            foreach (var field in fields)
            {
                // Blank names are left out, so a field object with no readable name does not
                // produce a column.
                var name = GetMemberString(field, "Name", "Nombre", "FieldName", "Campo", "ColumnName", "Codigo", "Key");

                if (!string.IsNullOrWhiteSpace(name))
                {
                    result.Add(name);
                }
            }

            return result;
        }

        /// <summary>
        /// For each name the property is checked before the field; the first non-blank text found
        /// is returned, otherwise an empty string.
        /// </summary>
        private static string GetMemberString(object target, params string[] names)
        {
            var type = target.GetType();

            foreach (var name in names)
            {
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                object? propertyValue = null;

                try { propertyValue = property?.GetValue(target); } catch { }

                if (propertyValue is not null && !string.IsNullOrWhiteSpace(propertyValue.ToString()))
                {
                    return propertyValue.ToString() ?? string.Empty;
                }

                var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                object? fieldValue = null;

                try { fieldValue = field?.GetValue(target); } catch { }

                if (fieldValue is not null && !string.IsNullOrWhiteSpace(fieldValue.ToString()))
                {
                    return fieldValue.ToString() ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps the requested order, uses the table's own spelling and drops unknown names and
        /// case-insensitive duplicates: ["codigo", "X", "CODIGO", "nombre"] against columns Codigo
        /// and Nombre gives ["Codigo", "Nombre"].
        /// </summary>
        private static List<string> ResolverCamposExistentes(DbConnection connection, string tableName, List<string>? requestedFields)
        {
            var result = new List<string>();

            if (requestedFields is null || requestedFields.Count == 0)
                return result;

            // The schema is read once per call and shared by every requested name.
            var camposExistentes = ObtenerCamposSet(connection, tableName);

            foreach (var field in requestedFields)
            {
                var match = camposExistentes.FirstOrDefault(x => x.Equals(field, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match))
                {
                    result.Add(match);
                }
            }

            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<string> ObtenerNombresCampos(DbConnection connection, string tableName)
        {
            // Nombres reales de las columnas tal como los devuelve el motor.
            return DbEngineHelper.ObtenerColumnasTabla(connection, tableName).Keys.ToList();
        }

        private static HashSet<string> ObtenerCamposSet(DbConnection connection, string tableName)
        {
            // The case-insensitive set keeps the engine's spelling, which the callers return as
            // the real name.
            return ObtenerNombresCampos(connection, tableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the table name with the database's own spelling, or throws, so only names that
        /// exist ever reach the SQL text.
        /// </summary>
        private static string ResolverTablaPermitida(DbConnection connection, string tableName)
        {
            var tables = DbEngineHelper.ObtenerNombresTablas(connection);

            var match = tables.FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
                return match;

            throw new InvalidOperationException($"La tabla '{tableName}' no existe en la base de datos.");
        }

        private static string ResolverCampoDescripcionTolerante(DbConnection connection, string tablaReal, string descriptionField)
        {
            // The caller's field comes first; the fixed names are tried only if it does not exist.
            var posibles = new[]
            {
                descriptionField,
                "Descripcion",
                "Descripción",
                "Nombre",
                "Titulo",
                "Título",
                "Texto"
            };

            foreach (var candidate in posibles)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                try
                {
                    // The first candidate that exists wins; a missing one throws
                    // InvalidOperationException, which is caught to try the next name.
                    return ResolverCampoPermitido(connection, tablaReal, candidate);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same rule as for tables: the column must exist, ignoring case, and its real spelling is
        /// returned; otherwise InvalidOperationException is thrown.
        /// </summary>
        private static string ResolverCampoPermitido(DbConnection connection, string tableName, string fieldName)
        {
            var camposExistentes = ObtenerCamposSet(connection, tableName);

            var match = camposExistentes.FirstOrDefault(c => c.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
                return match;

            throw new InvalidOperationException($"El campo '{fieldName}' no existe en la tabla '{tableName}'.");
        }

        /// <summary>
        /// Each public method gets a new connection here and disposes it when it finishes; no
        /// connection is kept in this object.
        /// </summary>
        private static DbConnection CrearConexion()
        {
            return AppSession.CrearConexionEmpresa();
        }
    }
}
