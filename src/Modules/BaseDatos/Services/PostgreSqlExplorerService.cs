/*
 * Gives the Base de datos tab direct access to a PostgreSQL server: listing databases, listing a
 * schema's tables, reading column metadata and rows as text, and saving a single edited cell. Each
 * method validates its options first and opens its own connection, so no connection state is
 * shared between calls. Reads render every value as a string, with NULL shown as the "<NULL>"
 * token. UpdateCellAsync relies on the column list from GetColumnsAsync and on a PgDataRow holding
 * current and original values in that same column order. It builds an UPDATE keyed on the primary
 * key and refuses protected tables.
 */
using System.Data;
using Npgsql;

namespace SolvaDor.Modules.BaseDatos.Services;

/// <summary>
/// Acceso directo a PostgreSQL para la pestaña Base de datos.
/// No usa PanelMantenimientoService: es administración privilegiada del servidor,
/// no una tabla funcional de DorneMex.
/// </summary>
public sealed class PostgreSqlExplorerService
{
    /// <summary>
    /// Tablas que NO se pueden modificar desde el explorador, aunque PostgreSQL lo
    /// permita: facturación de venta y control de VERI*FACTU (registros oficiales,
    /// series, sustituciones y configuración).
    /// Quedan solo de consulta; el programa es el único que escribe en ellas.
    /// </summary>
    public static readonly IReadOnlySet<string> TablasProtegidas = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        // Facturación de venta: una factura emitida no se reescribe.
        "VenFacturas", "VenAlba", "VenAlbaLin",

        // Control de facturación y VERI*FACTU.
        "RegistrosOficiales", "SeriesFacturacion", "FacturasSustituidas",
        "Sustituciones", "Configuracion", "ConfiguracionVerifactu",
    };

    /// <summary>
    /// A null name becomes empty and surrounding spaces are trimmed; the set ignores case, so "
    /// venfacturas " counts as protected.
    /// </summary>
    public static bool EsTablaProtegida(string table)
        => TablasProtegidas.Contains((table ?? "").Trim());

    /// <summary>
    /// The name is inserted exactly as passed, without trimming.
    /// </summary>
    public static string MotivoTablaProtegida(string table)
        => "La tabla " + table + " es de la facturación de venta o de VERI*FACTU y no se puede cambiar desde el explorador: " +
           "una factura emitida no se modifica (se corrige con una rectificativa), y los registros de la AEAT y sus contadores " +
           "solo los escribe el programa. Se puede mirar, pero no editar.";

    /// <summary>
    /// pg_database is shared by the whole server, so opening any one database is enough; candidates
    /// are tried in turn and the first that opens supplies the list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListDatabasesAsync(PostgreSqlServerOptions o, CancellationToken ct)
    {
        o.Validate();

        // Blank entries are dropped and exact duplicates removed, so if PreferredDatabase and
        // Username are both "postgres", that database is tried once, right after the preferred
        // one.
        var candidatos = new[]
        {
            o.PreferredDatabase,
            "postgres",
            o.Username,
            "template1",
        }
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct(StringComparer.Ordinal)
        .ToArray();

        // Holds the most recent failure so it can be attached as the inner exception if no
        // candidate works.
        Exception? ultimoError = null;

        foreach (var database in candidatos)
        {
            try
            {
                await using var cn = new NpgsqlConnection(o.ConnectionString(database));
                await cn.OpenAsync(ct);

                // Hides template databases, databases that refuse connections, and those the
                // current user lacks CONNECT on.
                await using var cmd = new NpgsqlCommand(
                    """
                    SELECT datname
                    FROM pg_database
                    WHERE datistemplate = false
                      AND datallowconn = true
                      AND has_database_privilege(current_user, datname, 'CONNECT')
                    ORDER BY datname;
                    """,
                    cn);

                var result = new List<string>();

                await using (var r = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await r.ReadAsync(ct))
                        result.Add(r.GetString(0));
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once instead of moving on to the next candidate.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing database or rejected login, moves on to the
                // next candidate.
                ultimoError = ex;
            }
        }

        // Reached only when every candidate failed; if the candidate list was empty, the inner
        // exception is null.
        throw new InvalidOperationException(
            "No se ha podido abrir ninguna base del servidor para obtener la lista de bases de datos.",
            ultimoError);
    }

    /// <summary>
    /// Returns only ordinary tables (BASE TABLE) of o.Schema, so views are left out; the schema
    /// goes in as a parameter.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListTablesAsync(PostgreSqlExplorerOptions o, CancellationToken ct)
    {
        o.Validate();

        await using var cn = new NpgsqlConnection(o.ConnectionString);
        await cn.OpenAsync(ct);

        await using var cmd = new NpgsqlCommand(
            """
            SELECT table_name
            FROM information_schema.tables
            WHERE table_schema = @schema
              AND table_type = 'BASE TABLE'
            ORDER BY table_name;
            """,
            cn);

        cmd.Parameters.AddWithValue("schema", o.Schema);

        var result = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);

        while (await r.ReadAsync(ct))
            result.Add(r.GetString(0));

        return result;
    }

    /// <summary>
    /// Joins information_schema with pg_catalog to obtain format_type's full type text, such as
    /// "character varying(50)", and primary-key membership. Ordinary and partitioned tables are
    /// matched, while system and dropped columns are excluded. The table name is compared exactly,
    /// so its case matters.
    /// </summary>
    public async Task<IReadOnlyList<PgColumnInfo>> GetColumnsAsync(
        PostgreSqlExplorerOptions o,
        string table,
        CancellationToken ct)
    {
        o.Validate();

        await using var cn = new NpgsqlConnection(o.ConnectionString);
        await cn.OpenAsync(ct);

        await using var cmd = new NpgsqlCommand(
            """
            SELECT
                c.ordinal_position,
                c.column_name,
                pg_catalog.format_type(a.atttypid, a.atttypmod) AS display_type,
                c.is_nullable,
                c.is_identity,
                CASE WHEN EXISTS (
                    SELECT 1
                    FROM pg_catalog.pg_constraint con
                    WHERE con.conrelid = cls.oid
                      AND con.contype = 'p'
                      AND a.attnum = ANY(con.conkey)
                ) THEN 'YES' ELSE 'NO' END AS is_primary_key,
                c.is_generated,
                COALESCE(c.column_default, '')
            FROM information_schema.columns c
            JOIN pg_catalog.pg_namespace ns
              ON ns.nspname = c.table_schema
            JOIN pg_catalog.pg_class cls
              ON cls.relnamespace = ns.oid
             AND cls.relname = c.table_name
             AND cls.relkind IN ('r', 'p')
            JOIN pg_catalog.pg_attribute a
              ON a.attrelid = cls.oid
             AND a.attname = c.column_name
             AND a.attnum > 0
             AND NOT a.attisdropped
            WHERE c.table_schema = @schema
              AND c.table_name = @table
            ORDER BY c.ordinal_position;
            """,
            cn);

        cmd.Parameters.AddWithValue("schema", o.Schema);
        cmd.Parameters.AddWithValue("table", table);

        var result = new List<PgColumnInfo>();
        await using var r = await cmd.ExecuteReaderAsync(ct);

        while (await r.ReadAsync(ct))
        {
            // Fields are read by position, so reordering the SELECT needs the same change here;
            // COALESCE keeps the default column from returning DBNull.
            result.Add(new PgColumnInfo(
                r.GetInt32(0),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.GetString(5),
                r.GetString(6),
                r.GetString(7)));
        }

        return result;
    }

    /// <summary>
    /// totalRows is the full COUNT(*) even when the rows are cut off; a maxRows of zero or less
    /// means no limit.
    /// </summary>
    public async Task<PgTableData> GetDataAsync(
        PostgreSqlExplorerOptions o,
        string table,
        int maxRows,
        CancellationToken ct)
    {
        o.Validate();
        if (maxRows < 0) maxRows = 0;

        await using var cn = new NpgsqlConnection(o.ConnectionString);
        await cn.OpenAsync(ct);

        long totalRows;

        // Schema and table names cannot be parameters, so they are quoted with Q and placed in the
        // SQL text.
        await using (var countCmd = new NpgsqlCommand(
            $"SELECT COUNT(*) FROM {Q(o.Schema)}.{Q(table)}",
            cn))
        {
            var value = await countCmd.ExecuteScalarAsync(ct);
            totalRows = Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        var sql = $"SELECT * FROM {Q(o.Schema)}.{Q(table)}";
        if (maxRows > 0)
            sql += " LIMIT @limit";

        // A timeout of 0 lets reads of large tables run without a time limit.
        await using var cmd = new NpgsqlCommand(sql, cn) { CommandTimeout = 0 };

        if (maxRows > 0)
            cmd.Parameters.AddWithValue("limit", maxRows);

        await using var r = await cmd.ExecuteReaderAsync(ct);

        // Column names come from the reader in SELECT * order, not from GetColumnsAsync.
        var columns = Enumerable.Range(0, r.FieldCount)
            .Select(r.GetName)
            .ToArray();

        var rows = new List<PgDataRow>();

        while (await r.ReadAsync(ct))
        {
            var values = new string[r.FieldCount];

            for (int i = 0; i < r.FieldCount; i++)
                values[i] = r.IsDBNull(i) ? "<NULL>" : FormatValue(r.GetValue(i));

            rows.Add(new PgDataRow(values));
        }

        return new PgTableData(columns, rows, totalRows);
    }

    public async Task UpdateCellAsync(
        PostgreSqlExplorerOptions o,
        string table,
        IReadOnlyList<PgColumnInfo> columns,
        PgDataRow row,
        int columnIndex,
        CancellationToken ct)
    {
        o.Validate();

        // columns and row.Values must share one index order, since the same columnIndex is used
        // for both.
        if (columnIndex < 0 || columnIndex >= columns.Count)
            throw new ArgumentOutOfRangeException(nameof(columnIndex));

        // Tablas protegidas: se pueden consultar, pero no modificar desde aquí.
        if (EsTablaProtegida(table))
            throw new InvalidOperationException(MotivoTablaProtegida(table));

        var targetColumn = columns[columnIndex];

        // The protected-table and editability checks run before the change check, so even an
        // unchanged cell on a protected table throws.
        if (!targetColumn.CanEdit)
            throw new InvalidOperationException($"La columna {targetColumn.Name} no se puede editar desde el explorador.");

        // Keeps each key column together with its position in the row so its original value can be
        // looked up.
        var primaryKeys = columns
            .Select((c, i) => (Column: c, Index: i))
            .Where(x => x.Column.IsPrimaryKey)
            .ToArray();

        if (primaryKeys.Length == 0)
            throw new InvalidOperationException("La tabla no tiene clave primaria. Se mantiene en solo lectura para evitar actualizar varias filas por accidente.");

        // An unchanged cell returns without opening a connection.
        if (!row.HasChanged(columnIndex))
            return;

        var newValue = row.Values[columnIndex] ?? "";

        // The text is sent as a parameter and cast to the column's displayed type, e.g. "42"
        // becomes CAST(@newValue AS integer).
        var setExpression = IsNullToken(newValue)
            ? $"{Q(targetColumn.Name)} = NULL"
            : $"{Q(targetColumn.Name)} = CAST(@newValue AS {targetColumn.Type})";

        var whereParts = new List<string>();

        for (int i = 0; i < primaryKeys.Length; i++)
        {
            var pk = primaryKeys[i];
            var original = row.GetOriginalValue(pk.Index);

            // A NULL original key is matched with IS NULL and no parameter; others use IS NOT
            // DISTINCT FROM against the cast original value.
            if (IsNullToken(original))
                whereParts.Add($"{Q(pk.Column.Name)} IS NULL");
            else
                whereParts.Add($"{Q(pk.Column.Name)} IS NOT DISTINCT FROM CAST(@pk{i} AS {pk.Column.Type})");
        }

        // Example: editing Nombre in table Clientes with key Id gives UPDATE "public"."Clientes"
        // SET "Nombre" = CAST(@newValue AS character varying(50)) WHERE "Id" IS NOT DISTINCT FROM
        // CAST(@pk0 AS integer).
        var sql =
            $"UPDATE {Q(o.Schema)}.{Q(table)} SET {setExpression} WHERE {string.Join(" AND ", whereParts)}";

        await using var cn = new NpgsqlConnection(o.ConnectionString);
        await cn.OpenAsync(ct);

        await using var cmd = new NpgsqlCommand(sql, cn) { CommandTimeout = 30 };

        // Con <NULL> la columna queda a NULL de verdad, no con el texto "<NULL>".
        if (!IsNullToken(newValue))
            cmd.Parameters.AddWithValue("newValue", newValue);

        // Parameter names reuse index i from the WHERE loop so @pk0, @pk1 line up; NULL keys are
        // skipped because their WHERE part has no parameter.
        for (int i = 0; i < primaryKeys.Length; i++)
        {
            var pk = primaryKeys[i];
            var original = row.GetOriginalValue(pk.Index);

            if (!IsNullToken(original))
                cmd.Parameters.AddWithValue($"pk{i}", original);
        }

        int affected = await cmd.ExecuteNonQueryAsync(ct);

        // Exactly one row must change; zero means the row is gone or its key changed since it was
        // loaded.
        if (affected != 1)
            throw new InvalidOperationException(
                affected == 0
                    ? "No se pudo guardar: la fila ya no existe o su clave primaria cambió en PostgreSQL. Recarga la tabla."
                    : $"Seguridad: el UPDATE afectó a {affected} filas; se esperaba exactamente 1.");

        // Called only after the one-row update succeeds; on any exception this method does not
        // call it.
        row.Accept(columnIndex);
    }

    /// <summary>
    /// Ignores surrounding spaces and case, so " &lt;null&gt; " also counts; value must not be
    /// null.
    /// </summary>
    private static bool IsNullToken(string value)
        => string.Equals(value.Trim(), "<NULL>", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// bytea shows as \x hex capped at 256 bytes: a 300-byte value shows its first 256 bytes
    /// followed by "… (300 bytes)".
    /// </summary>
    private static string FormatValue(object value)
    {
        if (value is byte[] bytes)
            return bytes.Length <= 256
                ? "\\x" + Convert.ToHexString(bytes)
                : "\\x" + Convert.ToHexString(bytes.AsSpan(0, 256)) + "… (" + bytes.Length + " bytes)";

        // Fecha y hora en formato invariante.
        if (value is DateTime dt)
            return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

        // Includes the offset, e.g. "+01:00", after the milliseconds.
        if (value is DateTimeOffset dto)
            return dto.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture);

        // Arrays de PostgreSQL (text[], integer[]): "{1, 2, 3}", no un System.String[].
        if (value is Array array)
            return "{" + string.Join(", ", array.Cast<object?>().Select(x => x is null ? "NULL" : FormatValue(x))) + "}";

        // Invariant culture keeps numbers like decimals with a '.' separator whatever the
        // machine's locale.
        if (value is IFormattable formattable)
            return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? "";

        return value.ToString() ?? "";
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any inside, so my"tab becomes "my""tab"; quoted
    /// names also keep their exact case.
    /// </summary>
    private static string Q(string n)
        => "\"" + n.Replace("\"", "\"\"") + "\"";
}
