/*
 * Reads, creates, updates and deletes a client's bank accounts in a table found by name at run
 * time, where the owner, account and address columns may each go by several aliases. Each public
 * method opens its own company connection, resolves the real table name and its column set, then
 * builds parameterized SQL from only the columns that exist. Listing copies every column into a
 * LookupRow, adds fixed keys for owner, account, address and signing date, and then runs extra
 * lookups on the same connection to add bank, country and city descriptions. Saves check required
 * codes and column lengths first, and turn database errors into readable messages.
 */
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;
using System.Data.Common;
using System.Globalization;

namespace SolvaDor.Modules.Clientes.Repositories;

public class AccessCuentaBancariaClienteRepository
{
    /// <summary>
    /// Candidate names for the owner column, tried in this order; the first one the table has is
    /// used for reads, filters and inserts.
    /// </summary>
    private static readonly string[] AliasPropietario =
    {
        "CodCliente",
        "Cliente",
        "CodigoCliente"
    };

    /// <summary>
    /// Shared by FormatearFecha and ParsearFecha, so a date shown in a listing can be parsed back
    /// when the account is saved.
    /// </summary>
    private static readonly string[] FormatosFechaAceptados =
    {
        "dd/MM/yyyy",
        "d/M/yyyy",
        "yyyyMMdd",
        "yyyy-MM-dd"
    };

    /// <summary>
    /// Used only to get the field list of the CuentasBanc lookup.
    /// </summary>
    private readonly GenericAccessLookupRepository _genericRepository = new();

    /// <summary>
    /// The field list is fetched and handed on, and each row returned is mapped through Map, so the
    /// account objects get the normalized keys that ObtenerFilasPorPropietario adds.
    /// </summary>
    public List<CuentaBancariaCliente> ObtenerPorPropietario(string codPropietario)
    {
        var fields = ObtenerCamposCuentas();

        return ObtenerFilasPorPropietario(codPropietario, fields)
            .Select(Map)
            .ToList();
    }

    public List<LookupField> ObtenerCamposCuentas()
    {
        return _genericRepository.ObtenerCampos("CuentasBanc");
    }

    /// <summary>
    /// Throws if the table has none of the owner aliases; the order column is optional, and without
    /// it rows come back in whatever order the engine returns them.
    /// </summary>
    public List<LookupRow> ObtenerFilasPorPropietario(string codPropietario, List<LookupField> fields)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "CuentasBanc");
        var campos = ObtenerCamposTabla(connection, tableName);
        var campoPropietario = ResolverCampo(campos, AliasPropietario);
        var campoOrden = ResolverCampoOpcional(campos, "CodCuenta", "Cuenta");

        var rows = new List<LookupRow>();

        // Only the owner value is bound as a parameter; the table and column names come from the
        // table's own schema and are quoted by C.
        string sql = $"SELECT * FROM {C(tableName)} WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(1)}";

        if (campoOrden != null)
        {
            sql += " ORDER BY " + C(campoOrden);
        }

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        // The owner code is trimmed and null becomes an empty string, so a null argument matches
        // only rows with an empty owner.
        DbEngineHelper.AgregarParametro(
            command,
            DbEngineHelper.NombreParametro(1),
            (codPropietario ?? "").Trim());

        using var reader = command.ExecuteReader();

        if (reader == null)
            return rows;

        while (reader.Read())
        {
            // The case-insensitive map lets FormatearFecha find FechaFirma whatever case the
            // column name has.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < reader.FieldCount; i++)
            {
                values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            var row = new LookupRow();

            foreach (var pair in values)
            {
                row.Values[pair.Key] = pair.Value;
            }

            // Whatever alias the owner column has, the row also gets a CodCliente key, so code
            // that reads rows does not have to know the table's real column name.
            row.Values["CodCliente"] = row.GetString(campoPropietario);

            if (campoOrden != null)
            {
                row.Values["CodCuenta"] = row.GetString(campoOrden);
            }

            // Gives a single Direccion key, taken from whichever spelling is filled in, unaccented
            // first.
            row.Values["Direccion"] = FirstNonEmpty(row, "Direccion", "Dirección");

            // Replaces the raw date value with dd/MM/yyyy text, or with the raw text when it can't
            // be parsed, so callers see one format.
            var fecha = FormatearFecha(values, "FechaFirma");
            row.Values["FechaFirma"] = fecha;

            rows.Add(row);
        }

        // The reader is closed before the description lookups, so those extra commands don't run
        // while a reader is still open on this connection.
        reader.Close();

        foreach (var row in rows)
        {
            EnriquecerDescripciones(connection, row);
        }

        return rows;
    }

    /// <summary>
    /// Makes up to four single-value queries per row, and only for codes that aren't blank. Each
    /// query goes through ResolverDescripcion, so a missing table, column or match leaves the
    /// description as an empty string.
    /// </summary>
    private void EnriquecerDescripciones(DbConnection connection, LookupRow row)
    {
        var codEntidad = row.GetString("CodEntidad");

        if (!string.IsNullOrWhiteSpace(codEntidad))
        {
            row.Values["NombreEntidad"] =
                ResolverDescripcion(connection, "Bancos", "CodEntidad", codEntidad, "Nombre");
        }

        var bic = row.GetString("BIC");

        if (!string.IsNullOrWhiteSpace(bic))
        {
            row.Values["NombreBanco"] =
                ResolverDescripcion(connection, "BancosIBAN", "BIC", bic, "Nombre");
        }

        var codPais = row.GetString("CodPais");

        if (!string.IsNullOrWhiteSpace(codPais))
        {
            row.Values["Pais"] =
                ResolverDescripcion(connection, "Paises", "CodPais", codPais, "Pais");
        }

        var codPostal = row.GetString("CodPostal");

        if (!string.IsNullOrWhiteSpace(codPostal))
        {
            row.Values["Ciudad"] =
                ResolverDescripcion(connection, "CodigosPostales", "CodPostal", codPostal, "Ciudad");
        }
    }

    /// <summary>
    /// Returns the description column of the first row whose key matches the trimmed value. It
    /// returns an empty string when either column is missing, when no row matches, when the value
    /// is NULL, or when the database throws a DbException.
    /// </summary>
    private static string ResolverDescripcion(
        DbConnection connection,
        string table,
        string keyField,
        string keyValue,
        string descField)
    {
        try
        {
            var tableName = ResolverTabla(connection, table);
            var campos = ObtenerCamposTabla(connection, tableName);

            var campoClave = ResolverCampoOpcional(campos, keyField);
            var campoDesc = ResolverCampoOpcional(campos, descField);

            if (campoClave == null || campoDesc == null)
                return "";

            using var command = connection.CreateCommand();
            // PostgreSQL takes LIMIT 1, and every other engine gets the TOP 1 form.
            command.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {C(campoDesc)} FROM {C(tableName)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)} LIMIT 1"
                : $"SELECT TOP 1 {C(campoDesc)} FROM {C(tableName)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)}";

            DbEngineHelper.AgregarParametro(
                command,
                DbEngineHelper.NombreParametro(1),
                keyValue.Trim());

            var value = command.ExecuteScalar();

            return value == null || value == DBNull.Value
                ? ""
                : value.ToString() ?? "";
        }
        catch (DbException)
        {
            return "";
        }
    }

    /// <summary>
    /// BancosIBAN is searched first and Bancos second; a blank code, no match in either table, or a
    /// database error all give an empty string.
    /// </summary>
    public string ObtenerBicDesdeCodEntidad(string codEntidad)
    {
        if (string.IsNullOrWhiteSpace(codEntidad))
            return "";

        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            var biggBanksIban = BuscarCampoPorEntidad(
                connection,
                "BancosIBAN",
                "CodEntidad",
                codEntidad,
                "BIC");

            if (!string.IsNullOrWhiteSpace(biggBanksIban))
                return biggBanksIban;

            var banks = BuscarCampoPorEntidad(
                connection,
                "Bancos",
                "CodEntidad",
                codEntidad,
                "BIC");

            return banks ?? "";
        }
        catch (DbException)
        {
            return "";
        }
    }

    /// <summary>
    /// Works like ResolverDescripcion but returns null instead of an empty string, so the caller
    /// can tell "not found" apart from a real value when it falls back to another table.
    /// </summary>
    private static string? BuscarCampoPorEntidad(
        DbConnection connection,
        string table,
        string keyField,
        string keyValue,
        string valueField)
    {
        try
        {
            var tableName = ResolverTabla(connection, table);
            var campos = ObtenerCamposTabla(connection, tableName);

            var campoClave = ResolverCampoOpcional(campos, keyField);
            var campoValue = ResolverCampoOpcional(campos, valueField);

            if (campoClave == null || campoValue == null)
                return null;

            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {C(campoValue)} FROM {C(tableName)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)} LIMIT 1"
                : $"SELECT TOP 1 {C(campoValue)} FROM {C(tableName)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)}";

            DbEngineHelper.AgregarParametro(
                command,
                DbEngineHelper.NombreParametro(1),
                keyValue.Trim());

            var value = command.ExecuteScalar();

            return value == null || value == DBNull.Value
                ? null
                : value.ToString();
        }
        catch (DbException)
        {
            return null;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: validate, resolve the key columns (throwing if either is
    /// missing), check for an existing account with the same key, then build the INSERT. This way a
    /// duplicate gets a clear message before the database is reached.
    /// </summary>
    public void InsertarCuenta(CuentaBancariaCliente cuenta)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "CuentasBanc");
        var campos = ObtenerCamposTabla(connection, tableName);
        var maxLengths = ObtenerLongitudesCampos(connection, tableName);

        // Throws when the owner or account code is blank, or when a value is longer than its
        // column.
        ValidarCuentaParaGuardar(cuenta, campos, maxLengths);

        var campoPropietario = ResolverCampo(campos, AliasPropietario);
        var campoCuenta = ResolverCampo(campos, "CodCuenta", "Cuenta");

        if (ExisteCuenta(connection, tableName, campoPropietario, campoCuenta, cuenta.CodCliente, cuenta.CodCuenta))
        {
            throw new InvalidOperationException(
                $"No se puede dar de alta. Ya existe una cuenta bancaria para '{cuenta.CodCliente}' con código '{cuenta.CodCuenta}'.");
        }

        var columns = new List<string>();
        var values = new List<object>();

        // Each AddInsert call adds to columns and values in step, so the nth column always goes
        // with placeholder n.
        AddInsertText(campos, columns, values, AliasPropietario, cuenta.CodCliente);
        AddInsertText(campos, columns, values, new[] { "CodCuenta", "Cuenta" }, cuenta.CodCuenta);
        AddInsertText(campos, columns, values, new[] { "CodEntidad" }, cuenta.CodEntidad);
        AddInsertText(campos, columns, values, new[] { "CodOficina" }, cuenta.CodOficina);
        AddInsertText(campos, columns, values, new[] { "NumCuenta" }, cuenta.NumCuenta);
        AddInsertText(campos, columns, values, new[] { "DC" }, cuenta.DC);
        AddInsertText(campos, columns, values, new[] { "Direccion", "Dirección" }, cuenta.Direccion);
        AddInsertText(campos, columns, values, new[] { "CodPais" }, cuenta.CodPais);
        AddInsertText(campos, columns, values, new[] { "CodPostal" }, cuenta.CodPostal);
        AddInsertText(campos, columns, values, new[] { "BIC" }, cuenta.BIC);
        AddInsertText(campos, columns, values, new[] { "IBAN" }, cuenta.IBAN);
        AddInsertText(campos, columns, values, new[] { "Sufijo" }, cuenta.Sufijo);
        // An unparsable or empty signing date is stored as NULL rather than rejected.
        AddInsertFecha(campos, columns, values, "FechaFirma", cuenta.FechaFirma);

        if (columns.Count == 0)
            throw new InvalidOperationException("No hay campos para insertar la cuenta bancaria.");

        // For example, three columns give placeholders 1, 2 and 3, in the engine's own syntax.
        var placeholders = Enumerable.Range(1, values.Count).Select(DbEngineHelper.Placeholder).ToList();

        var sql =
            $"INSERT INTO {C(tableName)} ({string.Join(", ", columns)}) " +
            $"VALUES ({string.Join(", ", placeholders)})";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        AgregarParametros(command, values);

        try
        {
            command.ExecuteNonQuery();
        }
        catch (DbException ex)
        {
            // The raw error is kept as the inner exception, and the message is matched against
            // known duplicate, length and foreign-key wording.
            throw new InvalidOperationException(TraducirErrorBaseDatos(ex, "insertar", cuenta), ex);
        }
    }

    /// <summary>
    /// The record is located by the original owner and account codes; the owner and account columns
    /// are not in the SET list, so this method can't change an account's key.
    /// </summary>
    public void ActualizarCuenta(
        string codPropietarioOriginal,
        string codCuentaOriginal,
        CuentaBancariaCliente cuenta)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "CuentasBanc");
        var campos = ObtenerCamposTabla(connection, tableName);
        var maxLengths = ObtenerLongitudesCampos(connection, tableName);

        ValidarCuentaParaGuardar(cuenta, campos, maxLengths);

        var campoPropietario = ResolverCampo(campos, AliasPropietario);
        var campoCuenta = ResolverCampo(campos, "CodCuenta", "Cuenta");

        var sets = new List<string>();
        var values = new List<object>();

        // Each AddSet call numbers its placeholder from the current count of values, so the SET
        // placeholders run 1..n in the order added.
        AddSetText(campos, sets, values, new[] { "CodEntidad" }, cuenta.CodEntidad);
        AddSetText(campos, sets, values, new[] { "CodOficina" }, cuenta.CodOficina);
        AddSetText(campos, sets, values, new[] { "NumCuenta" }, cuenta.NumCuenta);
        AddSetText(campos, sets, values, new[] { "DC" }, cuenta.DC);
        AddSetText(campos, sets, values, new[] { "Direccion", "Dirección" }, cuenta.Direccion);
        AddSetText(campos, sets, values, new[] { "CodPais" }, cuenta.CodPais);
        AddSetText(campos, sets, values, new[] { "CodPostal" }, cuenta.CodPostal);
        AddSetText(campos, sets, values, new[] { "BIC" }, cuenta.BIC);
        AddSetText(campos, sets, values, new[] { "IBAN" }, cuenta.IBAN);
        AddSetText(campos, sets, values, new[] { "Sufijo" }, cuenta.Sufijo);
        AddSetFecha(campos, sets, values, "FechaFirma", cuenta.FechaFirma);

        // When the table has none of the editable columns, nothing is run and no error is raised.
        if (sets.Count == 0)
            return;

        // The WHERE parameters follow the SET ones. With all 11 optional columns present, the SET
        // uses 1 to 11 and the WHERE uses 12 and 13.
        var paramWherePropietario = values.Count + 1;
        var paramWhereCuenta = values.Count + 2;

        var sql =
            $"UPDATE {C(tableName)} " +
            $"SET {string.Join(", ", sets)} " +
            $"WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(paramWherePropietario)} " +
            $"AND {C(campoCuenta)} = {DbEngineHelper.Placeholder(paramWhereCuenta)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        AgregarParametros(command, values);

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(paramWherePropietario), codPropietarioOriginal);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(paramWhereCuenta), codCuentaOriginal);

        int rows;

        try
        {
            rows = command.ExecuteNonQuery();
        }
        catch (DbException ex)
        {
            throw new InvalidOperationException(TraducirErrorBaseDatos(ex, "actualizar", cuenta), ex);
        }

        // Zero affected rows means the original key matched nothing, so it is reported as an error
        // instead of being treated as success.
        if (rows == 0)
        {
            throw new InvalidOperationException(
                $"No se ha actualizado ninguna cuenta bancaria. Propietario='{codPropietarioOriginal}', Cuenta='{codCuentaOriginal}'.");
        }
    }

    /// <summary>
    /// Null codes are bound as empty strings; the affected-row count isn't checked, so deleting an
    /// account that doesn't exist raises no error.
    /// </summary>
    public void EliminarCuenta(string codPropietario, string codCuenta)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "CuentasBanc");
        var campos = ObtenerCamposTabla(connection, tableName);
        var campoPropietario = ResolverCampo(campos, AliasPropietario);
        var campoCuenta = ResolverCampo(campos, "CodCuenta", "Cuenta");

        var sql =
            $"DELETE FROM {C(tableName)} " +
            $"WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(1)} " +
            $"AND {C(campoCuenta)} = {DbEngineHelper.Placeholder(2)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codPropietario ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codCuenta ?? "");

        try
        {
            command.ExecuteNonQuery();
        }
        catch (DbException ex)
        {
            throw new InvalidOperationException("No se puede eliminar la cuenta bancaria. La base de datos ha devuelto: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Finds the largest account code for the owner that parses as an integer and adds one.
    /// Non-numeric codes are skipped. Codes "1", "3" and "A7" give "4", and an owner with no
    /// accounts gets "1".
    /// </summary>
    public string SiguienteCodCuenta(string codPropietario)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "CuentasBanc");
        var campos = ObtenerCamposTabla(connection, tableName);
        var campoPropietario = ResolverCampo(campos, AliasPropietario);
        var campoCuenta = ResolverCampo(campos, "CodCuenta", "Cuenta");

        var sql =
            $"SELECT {C(campoCuenta)} FROM {C(tableName)} " +
            $"WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(1)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codPropietario ?? "");

        using var reader = command.ExecuteReader();

        var max = 0;

        while (reader != null && reader.Read())
        {
            var text = reader[0]?.ToString() ?? "";

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > max)
                max = value;
        }

        return (max + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Relies on the keys that ObtenerFilasPorPropietario added: FechaFirma is already dd/MM/yyyy
    /// text, and for each alias list the first non-blank value wins.
    /// </summary>
    private CuentaBancariaCliente Map(LookupRow row)
    {
        return new CuentaBancariaCliente
        {
            CodCliente = FirstValue(row, AliasPropietario),
            CodCuenta = FirstValue(row, "CodCuenta", "Cuenta"),
            CodEntidad = FirstValue(row, "CodEntidad"),
            CodOficina = FirstValue(row, "CodOficina"),
            NumCuenta = FirstValue(row, "NumCuenta"),
            DC = FirstValue(row, "DC"),
            Direccion = FirstValue(row, "Direccion", "Dirección"),
            CodPais = FirstValue(row, "CodPais"),
            CodPostal = FirstValue(row, "CodPostal"),
            BIC = FirstValue(row, "BIC"),
            IBAN = FirstValue(row, "IBAN"),
            Sufijo = FirstValue(row, "Sufijo"),
            FechaFirma = row.GetString("FechaFirma")
        };
    }

    /// <summary>
    /// A key whose value is blank or whitespace counts as missing, so the next name is tried; when
    /// all are blank the result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(LookupRow row, params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            var value = row.GetString(fieldName);

            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    private static string FirstValue(LookupRow row, params string[] fieldNames)
    {
        return FirstNonEmpty(row, fieldNames);
    }

    /// <summary>
    /// A DateTime is formatted directly. Text is tried first against the accepted exact formats and
    /// then with a general invariant parse. Text that fits neither comes back trimmed but
    /// unchanged, so an odd value still shows.
    /// </summary>
    private static string FormatearFecha(Dictionary<string, object?> values, string campo)
    {
        var key = values.Keys.FirstOrDefault(k => k.Equals(campo, StringComparison.OrdinalIgnoreCase));

        if (key == null)
            return "";

        var value = values[key];

        if (value == null || value is DBNull)
            return "";

        if (value is DateTime dateTime)
            return dateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        var text = value.ToString()?.Trim() ?? "";

        if (DateTime.TryParseExact(
                text,
                FormatosFechaAceptados,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return parsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return parsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        return text;
    }

    /// <summary>
    /// The two key codes are checked for blank values; the other fields are checked only for
    /// length, and only where the table has that column and a known size.
    /// </summary>
    private static void ValidarCuentaParaGuardar(
        CuentaBancariaCliente cuenta,
        HashSet<string> campos,
        Dictionary<string, int> maxLengths)
    {
        if (string.IsNullOrWhiteSpace(cuenta.CodCliente))
            throw new InvalidOperationException("No se puede guardar la cuenta bancaria: el propietario (Cliente/Proveedor) está vacío.");

        if (string.IsNullOrWhiteSpace(cuenta.CodCuenta))
            throw new InvalidOperationException("No se puede guardar la cuenta bancaria: el código de cuenta está vacío.");

        ValidateLength(campos, maxLengths, "CodEntidad", cuenta.CodEntidad);
        ValidateLength(campos, maxLengths, "CodOficina", cuenta.CodOficina);
        ValidateLength(campos, maxLengths, "NumCuenta", cuenta.NumCuenta);
        ValidateLength(campos, maxLengths, "DC", cuenta.DC);
        ValidateLength(campos, maxLengths, "Direccion", cuenta.Direccion);
        ValidateLength(campos, maxLengths, "CodPais", cuenta.CodPais);
        ValidateLength(campos, maxLengths, "CodPostal", cuenta.CodPostal);
        ValidateLength(campos, maxLengths, "BIC", cuenta.BIC);
        ValidateLength(campos, maxLengths, "IBAN", cuenta.IBAN);
        ValidateLength(campos, maxLengths, "Sufijo", cuenta.Sufijo);
    }

    /// <summary>
    /// Skips the check when the column isn't in the table, the value is empty, or the recorded
    /// length is missing or not positive. It compares the trimmed length because saves store
    /// trimmed text. A 12-character value against a limit of 10 throws and reports both numbers.
    /// </summary>
    private static void ValidateLength(
        HashSet<string> campos,
        Dictionary<string, int> maxLengths,
        string campo,
        string value)
    {
        if (!campos.Contains(campo) || string.IsNullOrEmpty(value))
            return;

        if (!maxLengths.TryGetValue(campo, out var max) || max <= 0)
            return;

        if (value.Trim().Length > max)
        {
            throw new InvalidOperationException(
                $"El campo '{campo}' es demasiado largo. Máximo permitido: {max} caracteres. Valor actual: {value.Trim().Length} caracteres.");
        }
    }

    /// <summary>
    /// Counts matching rows instead of fetching them; a NULL or missing count is treated as "no
    /// account".
    /// </summary>
    private static bool ExisteCuenta(
        DbConnection connection,
        string tableName,
        string campoPropietario,
        string campoCuenta,
        string codPropietario,
        string codCuenta)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT COUNT(*) FROM {C(tableName)} " +
            $"WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(1)} " +
            $"AND {C(campoCuenta)} = {DbEngineHelper.Placeholder(2)}";

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codPropietario);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codCuenta);

        var value = command.ExecuteScalar();

        return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Lowercases the message and checks three keyword groups in order: duplicate key, value too
    /// long, then referential integrity. The first group that matches picks the message. Any other
    /// error returns the database text after a generic prefix.
    /// </summary>
    private static string TraducirErrorBaseDatos(
        DbException ex,
        string accion,
        CuentaBancariaCliente cuenta)
    {
        var message = ex.Message ?? "";
        var lower = message.ToLowerInvariant();

        if (lower.Contains("duplicate") ||
            lower.Contains("duplic") ||
            lower.Contains("3022") ||
            lower.Contains("unique") ||
            lower.Contains("índice") ||
            lower.Contains("indice"))
        {
            return
                $"No se puede {accion} la cuenta bancaria. " +
                $"Ya existe una cuenta para '{cuenta.CodCliente}' con código '{cuenta.CodCuenta}'.";
        }

        if (lower.Contains("truncate") ||
            lower.Contains("too long") ||
            lower.Contains("demasiado largo") ||
            lower.Contains("field is too small") ||
            lower.Contains("campo es demasiado pequeño"))
        {
            return
                $"No se puede {accion} la cuenta bancaria porque algún campo supera el tamaño permitido por la tabla.";
        }

        if (lower.Contains("related record") ||
            lower.Contains("registro relacionado") ||
            lower.Contains("referential") ||
            lower.Contains("integridad referencial") ||
            lower.Contains("foreign key") ||
            lower.Contains("violates foreign key"))
        {
            return
                $"No se puede {accion} la cuenta bancaria porque algún país o código postal relacionado no existe.";
        }

        return "No se puede " + accion + " la cuenta bancaria. La base de datos ha devuelto: " + message;
    }

    /// <summary>
    /// Adds nothing when the table has none of the aliases, so the same code works with tables that
    /// lack optional columns. A blank value is stored as NULL, and any other value is trimmed.
    /// </summary>
    private static void AddInsertText(
        HashSet<string> campos,
        List<string> columns,
        List<object> values,
        string[] aliases,
        string value)
    {
        var campo = ResolverCampoOpcional(campos, aliases);

        if (campo == null)
            return;

        columns.Add(C(campo));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    private static void AddSetText(
        HashSet<string> campos,
        List<string> sets,
        List<object> values,
        string[] aliases,
        string value)
    {
        var campo = ResolverCampoOpcional(campos, aliases);

        if (campo == null)
            return;

        // The placeholder number is taken before the value is added, so it equals that value's
        // position in the list.
        sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// Looks up only this exact column name, with no aliases; when the column exists it is always
    /// written, as NULL if the text doesn't parse.
    /// </summary>
    private static void AddInsertFecha(
        HashSet<string> campos,
        List<string> columns,
        List<object> values,
        string campo,
        string fechaTexto)
    {
        if (!campos.Contains(campo))
            return;

        columns.Add(C(campo));
        values.Add(ParsearFecha(fechaTexto) ?? (object)DBNull.Value);
    }

    private static void AddSetFecha(
        HashSet<string> campos,
        List<string> sets,
        List<object> values,
        string campo,
        string fechaTexto)
    {
        if (!campos.Contains(campo))
            return;

        sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(ParsearFecha(fechaTexto) ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Returns null for blank text and for text that fits neither the accepted formats nor the
    /// invariant general parse; callers then store NULL.
    /// </summary>
    private static DateTime? ParsearFecha(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        if (DateTime.TryParseExact(
                texto.Trim(),
                FormatosFechaAceptados,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return parsed;
        }

        return DateTime.TryParse(texto.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The error lists every alias that was tried, so a schema with none of them is easy to spot.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        var campo = ResolverCampoOpcional(campos, aliases);

        if (campo == null)
            throw new InvalidOperationException("No se encontró ninguno de estos campos: " + string.Join(", ", aliases));

        return campo;
    }

    /// <summary>
    /// Returns the alias as spelled in the list, not the table's own spelling; the match still
    /// works because the column set compares names without regard to case.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
    {
        return aliases.FirstOrDefault(campos.Contains);
    }

    /// <summary>
    /// Every table and column name placed into the SQL in this class is quoted through here for the
    /// current engine.
    /// </summary>
    private static string C(string identificador)
    {
        return DbEngineHelper.Comillas(identificador);
    }

    /// <summary>
    /// Binds the values in list order to parameters 1..n, matching the placeholders made by the
    /// AddInsert and AddSet helpers.
    /// </summary>
    private static void AgregarParametros(DbCommand command, List<object> valores)
    {
        for (var i = 0; i < valores.Count; i++)
        {
            DbEngineHelper.AgregarParametro(
                command,
                DbEngineHelper.NombreParametro(i + 1),
                valores[i]);
        }
    }

    /// <summary>
    /// Returns the table's stored spelling when a name matches without regard to case; otherwise
    /// the requested name is used as given.
    /// </summary>
    private static string ResolverTabla(DbConnection connection, string tableName)
    {
        var tables = DbEngineHelper.ObtenerNombresTablas(connection);

        return tables.FirstOrDefault(name =>
                   name.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ??
               tableName;
    }

    /// <summary>
    /// The set ignores case, so alias checks such as CodCliente match whatever case the schema
    /// uses.
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerColumnasTabla(connection, tableName).Keys
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The same column map read by ObtenerCamposTabla, used here as column name to maximum length
    /// for ValidateLength.
    /// </summary>
    private static Dictionary<string, int> ObtenerLongitudesCampos(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
    }
}
