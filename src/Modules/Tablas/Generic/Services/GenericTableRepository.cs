/*
 * Reads and edits the rows of a table described by a GenericTableDefinition, opening a new
 * connection from the injected factory on every call. DiscoverColumnsAsync builds the column list
 * from the table's schema, merges it with any declared columns and makes sure one column is a key.
 * The other public methods take that list as input. LoadAsync selects the visible columns with an
 * optional search and filter, then keeps one row per dedup key. ExistsByKeysAsync, InsertAsync,
 * UpdateAsync and DeleteAsync build parameterized statements from the key and editable columns,
 * sending null or blank values as DBNull.
 */
using System.Data;
using System.Data.Common;
using SolvaDor.Modules.Tablas.Generic.Models;

namespace SolvaDor.Modules.Tablas.Generic.Services;

public sealed class GenericTableRepository
{
    /// <summary>
    /// Every method disposes the connection it gets, so the factory has to hand out a new one on
    /// each call.
    /// </summary>
    private readonly Func<DbConnection> _connectionFactory;
    public GenericTableRepository(Func<DbConnection> connectionFactory) => _connectionFactory = connectionFactory;

    public async Task<IReadOnlyList<GenericTableColumnDefinition>> DiscoverColumnsAsync(GenericTableDefinition definition)
    {
        // Declared columns are returned as they are only when auto-discovery is off. With
        // auto-discovery off and no columns declared, the schema is still read.
        if (!definition.AutoDiscoverColumns && definition.Columns.Count > 0) return definition.Columns;
        await using var cn = _connectionFactory();
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        // WHERE 1 = 0 returns no rows. SchemaOnly with KeyInfo asks the provider for column
        // metadata, including the key flags read below.
        cmd.CommandText = "SELECT * FROM " + Q(definition.TableName) + " WHERE 1 = 0";
        await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
        var schema = reader.GetSchemaTable();
        var result = new List<GenericTableColumnDefinition>();
        if (schema is not null)
        {
            foreach (DataRow row in schema.Rows)
            {
                var name = Convert.ToString(row["ColumnName"]) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name)) continue;
                // GetBool returns false for a schema column the provider does not supply. So a
                // provider without AllowDBNull would mark every column required.
                result.Add(GenericTableColumnDefinition.Col(name, "Tables.Fields." + name, GuessWidth(name), GetBool(row, "IsKey")) with
                {
                    IsAutoIncrement = GetBool(row, "IsAutoIncrement"),
                    IsReadOnly = GetBool(row, "IsReadOnly") || GetBool(row, "IsExpression"),
                    IsRequired = !GetBool(row, "AllowDBNull"),
                    DataTypeName = row.Table.Columns.Contains("DataTypeName") ? Convert.ToString(row["DataTypeName"]) : null
                });
            }
        }
        if (definition.Columns.Count > 0)
        {
            // ToDictionary throws if two declared columns share a name that differs only in case.
            var explicitByName = definition.Columns.ToDictionary(x => x.FieldName, StringComparer.OrdinalIgnoreCase);
            // A declared column keeps its own label, width, key and visibility and takes only
            // auto-increment, required and type from the schema. Read-only is the OR of both.
            // Declared columns missing from the schema are dropped, and the order follows the
            // schema.
            result = result.Select(c => explicitByName.TryGetValue(c.FieldName, out var e)
                ? e with { IsAutoIncrement = c.IsAutoIncrement, IsRequired = c.IsRequired, DataTypeName = c.DataTypeName, IsReadOnly = e.IsReadOnly || c.IsReadOnly }
                : c).ToList();
        }
        if (!result.Any(c => c.IsKey) && result.Count > 0)
        {
            // The first column named Id, starting with Cod or containing Codigo becomes the key.
            // For example, [Nombre, CodPais] gives CodPais. If none match, the first column is
            // used.
            var keyIndex = result.FindIndex(c => string.Equals(c.FieldName, "Id", StringComparison.OrdinalIgnoreCase) || c.FieldName.StartsWith("Cod", StringComparison.OrdinalIgnoreCase) || c.FieldName.Contains("Codigo", StringComparison.OrdinalIgnoreCase));
            if (keyIndex < 0) keyIndex = 0;
            result[keyIndex] = result[keyIndex] with { IsKey = true };
        }
        return result;
    }

    public async Task<DataTable> LoadAsync(
        GenericTableDefinition definition,
        IReadOnlyList<GenericTableColumnDefinition> columns,
        string? searchField,
        string? searchText,
        string? extraFilter)
    {
        await using var cn = _connectionFactory();
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        // Hidden columns are not selected, so they never appear in the returned DataTable.
        var visible = columns.Where(x => x.IsVisible).ToList();
        var select = string.Join(", ", visible.Select(x => Q(x.FieldName)));
        // DISTINCT removes only rows that are identical across all selected columns.
        // RemoveDuplicatedRows then collapses rows that share a dedup key.
        var sql = @"SELECT DISTINCT " + select + " FROM " + Q(definition.TableName);
        var where = new List<string>();
        // A search on a field that is not visible is ignored rather than rejected.
        if (!string.IsNullOrWhiteSpace(searchField) && !string.IsNullOrWhiteSpace(searchText) && visible.Any(x => string.Equals(x.FieldName, searchField, StringComparison.OrdinalIgnoreCase)))
        {
            where.Add(SolvaDor.Shared.Data.DbEngineHelper.ExpresionTextoTolerante(searchField) + " LIKE @search");
            // The % on both sides turns the LIKE into a contains match.
            Add(cmd, "@search", "%" + searchText + "%");
        }
        // The parentheses keep any OR inside extraFilter from binding with the search condition.
        if (!string.IsNullOrWhiteSpace(extraFilter)) where.Add("(" + extraFilter + ")");
        if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
        var keys = visible.Where(x => x.IsKey).ToList();
        // With no visible key, rows are ordered by the first visible column, which also decides
        // which duplicate survives later.
        if (keys.Count == 0) keys = visible.Take(1).ToList();
        if (keys.Count > 0) sql += " ORDER BY " + string.Join(", ", keys.Select(x => Q(x.FieldName)));
        cmd.CommandText = sql;
        var dt = new DataTable(definition.TableName);
        await using var reader = await cmd.ExecuteReaderAsync();
        dt.Load(reader);
        // PostgreSQL's reader marks the columns of a SELECT DISTINCT read-only; the rows are edited.
        foreach (DataColumn column in dt.Columns) column.ReadOnly = false;
        return RemoveDuplicatedRows(dt, definition, columns);
    }

    /// <summary>
    /// Keeps the first row for each key, in the order the query returned them. Rows whose key is
    /// empty are all kept.
    /// </summary>
    private static DataTable RemoveDuplicatedRows(DataTable source, GenericTableDefinition definition, IReadOnlyList<GenericTableColumnDefinition> columns)
    {
        var keyColumns = GetDeDupColumns(source, definition, columns);
        // With one row or none, the loaded table itself is returned, not a copy.
        if (keyColumns.Count == 0 || source.Rows.Count <= 1) return source;
        // Clone copies only the schema, so rows are added one by one through ImportRow.
        var result = source.Clone();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in source.Rows)
        {
            var key = BuildRowKey(row, keyColumns);
            // An empty key comes from a missing column or from a single key column that holds null
            // or blank. Such rows are never merged.
            if (string.IsNullOrWhiteSpace(key))
            {
                result.ImportRow(row);
                continue;
            }
            if (seen.Add(key)) result.ImportRow(row);
        }
        return result;
    }

    /// <summary>
    /// Picks the dedup columns in this order: CodPais for Paises, the visible key columns,
    /// DefaultSearchField, the first visible column starting with Cod, and finally the table's
    /// first column.
    /// </summary>
    private static IReadOnlyList<string> GetDeDupColumns(DataTable table, GenericTableDefinition definition, IReadOnlyList<GenericTableColumnDefinition> columns)
    {
        if (string.Equals(definition.TableName, "Paises", StringComparison.OrdinalIgnoreCase) && table.Columns.Contains("CodPais")) return new[] { "CodPais" };
        var keys = columns.Where(x => x.IsVisible && x.IsKey && table.Columns.Contains(x.FieldName)).Select(x => x.FieldName).ToList();
        if (keys.Count > 0) return keys;
        if (!string.IsNullOrWhiteSpace(definition.DefaultSearchField) && table.Columns.Contains(definition.DefaultSearchField)) return new[] { definition.DefaultSearchField! };
        var firstCode = columns.Where(x => x.IsVisible && table.Columns.Contains(x.FieldName)).Select(x => x.FieldName).FirstOrDefault(x => x.StartsWith("Cod", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(firstCode)) return new[] { firstCode! };
        return table.Columns.Count > 0 ? new[] { table.Columns[0].ColumnName } : Array.Empty<string>();
    }

    /// <summary>
    /// Values are joined with "|", so (" 007", "ab") becomes "7|AB".
    /// </summary>
    private static string BuildRowKey(DataRow row, IReadOnlyList<string> deDupColumns)
    {
        var parts = new List<string>();
        foreach (var column in deDupColumns)
        {
            if (!row.Table.Columns.Contains(column)) return string.Empty;
            var raw = row[column] == DBNull.Value ? string.Empty : Convert.ToString(row[column]) ?? string.Empty;
            parts.Add(NormalizeKeyValue(raw));
        }
        return string.Join("|", parts);
    }

    private static string NormalizeKeyValue(string value)
    {
        var trimmed = value.Trim();
        // A numeric text is reparsed so "007" and "7" match. Any other text is trimmed and
        // uppercased. Numbers outside the long range fall back to uppercase text.
        return long.TryParse(trimmed, out var number) ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : trimmed.ToUpperInvariant();
    }

    public async Task<bool> ExistsByKeysAsync(
        GenericTableDefinition definition,
        IReadOnlyList<GenericTableColumnDefinition> columns,
        IDictionary<string, object?> values)
    {
        // All key columns are used, hidden or not. A table with no key reports false without
        // querying.
        var keys = columns.Where(x => x.IsKey).ToList();
        if (keys.Count == 0) return false;
        await using var cn = _connectionFactory();
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + Q(definition.TableName) + " WHERE " + string.Join(" AND ", keys.Select(x => Q(x.FieldName) + " = @key_" + x.FieldName));
        // A key missing from values is bound as DBNull. Since "= NULL" is never true in SQL, the
        // count is then zero.
        foreach (var key in keys) Add(cmd, "@key_" + key.FieldName, values.TryGetValue(key.FieldName, out var v) ? NormalizeDbValue(v) : DBNull.Value);
        var scalar = await cmd.ExecuteScalarAsync();
        // Convert.ToInt32 accepts the integer type the provider returns for COUNT, whether int or
        // long.
        return Convert.ToInt32(scalar) > 0;
    }

    public async Task InsertAsync(GenericTableDefinition definition, IReadOnlyList<GenericTableColumnDefinition> columns, IDictionary<string, object?> values)
    {
        await using var cn = _connectionFactory();
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        // Hidden, read-only and auto-increment columns are left out, so the database fills them
        // itself.
        var fields = columns.Where(x => x.IsVisible && !x.IsReadOnly && !x.IsAutoIncrement).ToList();
        cmd.CommandText = $"INSERT INTO {Q(definition.TableName)} ({string.Join(", ", fields.Select(x => Q(x.FieldName)))}) VALUES ({string.Join(", ", fields.Select(x => "@" + x.FieldName))})";
        foreach (var field in fields) Add(cmd, "@" + field.FieldName, values.TryGetValue(field.FieldName, out var v) ? NormalizeDbValue(v) : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task UpdateAsync(GenericTableDefinition definition, IReadOnlyList<GenericTableColumnDefinition> columns, IDictionary<string, object?> originalKeys, IDictionary<string, object?> values)
    {
        await using var cn = _connectionFactory();
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        var keys = columns.Where(x => x.IsKey).ToList();
        // Key columns are never in SET, so this method cannot change a row's key.
        var fields = columns.Where(x => x.IsVisible && !x.IsKey && !x.IsReadOnly && !x.IsAutoIncrement).ToList();
        if (keys.Count == 0) throw new InvalidOperationException("La tabla " + definition.TableName + " no tiene clave definida.");
        // With nothing editable, no statement is sent, although the connection has already been
        // opened.
        if (fields.Count == 0) return;
        // The @new_ and @old_ prefixes keep the SET and WHERE parameters apart.
        cmd.CommandText = $"UPDATE {Q(definition.TableName)} SET {string.Join(", ", fields.Select(x => Q(x.FieldName) + " = @new_" + x.FieldName))} WHERE {string.Join(" AND ", keys.Select(x => Q(x.FieldName) + " = @old_" + x.FieldName))}";
        foreach (var field in fields) Add(cmd, "@new_" + field.FieldName, values.TryGetValue(field.FieldName, out var v) ? NormalizeDbValue(v) : DBNull.Value);
        // The row is found by originalKeys, the key values captured before editing, not by values.
        foreach (var key in keys) Add(cmd, "@old_" + key.FieldName, originalKeys.TryGetValue(key.FieldName, out var v) ? NormalizeDbValue(v) : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(GenericTableDefinition definition, IReadOnlyList<GenericTableColumnDefinition> columns, IDictionary<string, object?> keysValues)
    {
        await using var cn = _connectionFactory();
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        var keys = columns.Where(x => x.IsKey).ToList();
        if (keys.Count == 0) throw new InvalidOperationException("La tabla " + definition.TableName + " no tiene clave definida.");
        cmd.CommandText = "DELETE FROM " + Q(definition.TableName) + " WHERE " + string.Join(" AND ", keys.Select(x => Q(x.FieldName) + " = @old_" + x.FieldName));
        // Key values missing from keysValues are bound as DBNull.
        foreach (var key in keys) Add(cmd, "@old_" + key.FieldName, keysValues.TryGetValue(key.FieldName, out var v) ? NormalizeDbValue(v) : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    private static void Add(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // A null value is replaced with DBNull.Value, the form ADO.NET uses to send a database
        // NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
    /// <summary>
    /// Null and blank strings both become DBNull, so "  " is stored as NULL. Every other value
    /// passes through unchanged.
    /// </summary>
    private static object NormalizeDbValue(object? value) => value is null ? DBNull.Value : value is string s && string.IsNullOrWhiteSpace(s) ? DBNull.Value : value;
    /// <summary>
    /// Returns false when the schema column is absent or holds null. Otherwise Convert.ToBoolean
    /// decides.
    /// </summary>
    private static bool GetBool(DataRow row, string columnName) => row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value && row[columnName] is not null && Convert.ToBoolean(row[columnName]);
    private static int GuessWidth(string fieldName)
    {
        // Cod is checked first, so CodNombre gets 130. NombreCorto gets 260, Observaciones gets
        // 360 and anything else gets 150.
        if (fieldName.StartsWith("Cod", StringComparison.OrdinalIgnoreCase)) return 130;
        if (fieldName.Contains("Nombre", StringComparison.OrdinalIgnoreCase) || fieldName.Contains("Descripcion", StringComparison.OrdinalIgnoreCase)) return 260;
        if (fieldName.Contains("Observ", StringComparison.OrdinalIgnoreCase)) return 360;
        return 150;
    }
    /// <summary>
    /// Every table and column name passes through Q before it is placed in SQL text.
    /// </summary>
    private static string Q(string name) => SolvaDor.Shared.Data.DbEngineHelper.Comillas(name);
}
