/*
 * Reads and writes customer addresses in a Direcciones table whose exact table and column
 * spellings are found at run time. Reads go through a generic lookup repository, are filtered and
 * sorted in memory and mapped to DireccionCliente, and each mapped address is then filled in from
 * the postal code and province tables. Inserts and updates open their own connection, resolve the
 * real table name, column set and column lengths, validate, and build parameterized SQL only for
 * columns the table has. Placeholder numbers follow the order in which values are collected.
 * Database errors become Spanish messages chosen by words found in the driver's message.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Repositories;

public class AccessDireccionClienteRepository : IDireccionClienteRepository
{
    /// <summary>
    /// Lookup reader used by the read methods; inserts, updates and postal lookups open their own
    /// connections through AppSession.
    /// </summary>
    private readonly GenericAccessLookupRepository _genericRepository = new();

    /// <summary>
    /// The column list is loaded first and passed to the row query. Every resulting row is mapped,
    /// and mapping also runs the postal and province lookups.
    /// </summary>
    public List<DireccionCliente> ObtenerPorCliente(string codCliente)
    {
        var fields = ObtenerCamposDirecciones();
        return ObtenerFilasPorCliente(codCliente, fields)
            .Select(Map)
            .ToList();
    }

    public List<DireccionCliente> ObtenerTodas()
    {
        var fields = ObtenerCamposDirecciones();
        return ObtenerTodasLasFilas(fields)
            .Select(Map)
            .ToList();
    }

    public List<LookupField> ObtenerCamposDirecciones()
    {
        return _genericRepository.ObtenerCampos("Direcciones");
    }

    /// <summary>
    /// Reads every address row and sorts it in memory, first by CodCliente and then by
    /// CodDireccion, using the values LookupRow returns.
    /// </summary>
    public List<LookupRow> ObtenerTodasLasFilas(List<LookupField> fields)
    {
        return _genericRepository.ObtenerRegistros("Direcciones", fields)
            .OrderBy(row => row.GetString("CodCliente"))
            .ThenBy(row => row.GetString("CodDireccion"))
            .ToList();
    }

    /// <summary>
    /// The customer filter runs in memory after all rows are fetched and ignores case, so 'c001'
    /// matches a row stored as 'C001'; the matches are then ordered by address code.
    /// </summary>
    public List<LookupRow> ObtenerFilasPorCliente(string codCliente, List<LookupField> fields)
    {
        return _genericRepository.ObtenerRegistros("Direcciones", fields)
            .Where(row => string.Equals(row.GetString("CodCliente"), codCliente, StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.GetString("CodDireccion"))
            .ToList();
    }

    /// <summary>
    /// Each call opens a fresh connection and reads the table's schema before writing, so table or
    /// column casing that differs from the literals used here still resolves.
    /// </summary>
    public void InsertarDireccion(DireccionCliente direccion)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // The table name is resolved first because the column set and the lengths are queried by
        // that resolved name.
        var tableName = ResolverTabla(connection, "Direcciones");
        var campos = ObtenerCamposTabla(connection, tableName);
        var maxLengths = ObtenerLongitudesCampos(connection, tableName);

        // Validation comes before key resolution and the duplicate check, so empty keys or
        // overlong values throw before any query reads the rows.
        ValidarDireccionParaGuardar(direccion, campos, maxLengths, esAlta: true);

        // Both key columns must exist; ResolverCampo throws otherwise, so the insert never runs
        // without them.
        var campoCliente = ResolverCampo(campos, "CodCliente");
        var campoDireccion = ResolverCampo(campos, "CodDireccion");

        // The check compares trimmed codes through the engine's tolerant text expression, and the
        // insert stores the codes trimmed. A duplicate that still reaches the database fails as a
        // DbException and is translated in the catch below.
        if (ExisteDireccion(connection, tableName, campoCliente, campoDireccion, direccion.CodCliente, direccion.CodDireccion))
        {
            throw new InvalidOperationException(
                $"No se puede dar de alta. Ya existe una dirección para el cliente '{direccion.CodCliente}' con código '{direccion.CodDireccion}'.");
        }

        // The three lists grow together: the value at index i is bound to placeholder i+1, which
        // AddInsertText writes into parameters at the same moment.
        var columns = new List<string>();
        var parameters = new List<string>();
        var values = new List<object?>();

        AddInsertText(campos, columns, parameters, values, "CodCliente", direccion.CodCliente);
        AddInsertText(campos, columns, parameters, values, "CodDireccion", direccion.CodDireccion);
        AddInsertText(campos, columns, parameters, values, "Destinatario", direccion.Destinatario);
        AddInsertText(campos, columns, parameters, values, "Direccion", direccion.Direccion);
        AddInsertText(campos, columns, parameters, values, "CodPais", direccion.CodPais);
        AddInsertText(campos, columns, parameters, values, "CodPostal", direccion.CodPostal);
        AddInsertText(campos, columns, parameters, values, "CodProvincia", direccion.CodProvincia);
        AddInsertText(campos, columns, parameters, values, "Telefono", direccion.Telefono);
        // The table column is E-Mail while the model property is Email. Columns the table lacks
        // are left out of the INSERT without error.
        AddInsertText(campos, columns, parameters, values, "E-Mail", direccion.Email);
        AddInsertText(campos, columns, parameters, values, "Observaciones", direccion.Observaciones);
        AddInsertText(campos, columns, parameters, values, "Observaciones1", direccion.Observaciones1);
        AddInsertText(campos, columns, parameters, values, "Observaciones2", direccion.Observaciones2);
        AddInsertText(campos, columns, parameters, values, "Observaciones3", direccion.Observaciones3);

        if (columns.Count == 0)
        {
            throw new InvalidOperationException("No hay campos para insertar la dirección.");
        }

        var sql =
            $"INSERT INTO {C(tableName)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", parameters)})";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        // Parameters are added in the order the placeholders were numbered; blank values already
        // became DBNull.Value in AddInsertText.
        for (var i = 0; i < values.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i] ?? DBNull.Value);
        }

        try
        {
            command.ExecuteNonQuery();
        }
        catch (DbException ex)
        {
            // The driver's exception is kept as the inner exception, and the message is replaced
            // by readable Spanish text.
            throw new InvalidOperationException(TraducirErrorBaseDatos(ex, "insertar", direccion), ex);
        }
    }

    /// <summary>
    /// Vacía (en memoria) cualquier campo de la dirección que supere el tamaño máximo definido
    /// en la tabla. Se utiliza antes del alta automática para que no falle por longitud ni por
    /// "registro relacionado" cuando un valor no cabe en el campo. No modifica la tabla; solo
    /// ajusta el valor que se va a guardar.
    /// </summary>
    public DireccionCliente SanearLongitudesParaAltaAutomatica(DireccionCliente direccion)
    {
        // Only column lengths are read here. The key codes, e-mail and observation fields are not
        // adjusted, so they can still fail validation on insert.
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Direcciones");
        var maxLengths = ObtenerLongitudesCampos(connection, tableName);

        // Example: with Destinatario limited to 30, a 35-character name becomes an empty string,
        // which AddInsertText would store as DBNull if the address is later inserted; a name that
        // fits comes back unchanged, surrounding spaces included.
        direccion.Destinatario = Recortar(direccion.Destinatario, maxLengths, "Destinatario");
        direccion.Direccion = Recortar(direccion.Direccion, maxLengths, "Direccion");
        direccion.CodPais = Recortar(direccion.CodPais, maxLengths, "CodPais");
        direccion.CodPostal = Recortar(direccion.CodPostal, maxLengths, "CodPostal");
        direccion.CodProvincia = Recortar(direccion.CodProvincia, maxLengths, "CodProvincia");
        direccion.Telefono = Recortar(direccion.Telefono, maxLengths, "Telefono");

        return direccion;
    }

    /// <summary>
    /// Returns the value untouched when it is null or empty, when the column has no known length or
    /// a length of zero or less, or when its trimmed length fits. It never shortens a value; it
    /// only blanks it.
    /// </summary>
    private static string? Recortar(string? valor, Dictionary<string, int> maxLengths, string campo)
    {
        if (string.IsNullOrEmpty(valor))
        {
            return valor;
        }

        if (!maxLengths.TryGetValue(campo, out var max) || max <= 0)
        {
            return valor;
        }

        // Length is measured after trimming, as in ValidateLength and in the trim done when
        // saving, so '  AB  ' fits a length of 2.
        if (valor.Trim().Length <= max)
        {
            return valor;
        }

        return string.Empty;
    }

    public void ActualizarDireccion(string codClienteOriginal, string codDireccionOriginal, DireccionCliente direccion)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Direcciones");
        var campos = ObtenerCamposTabla(connection, tableName);
        var maxLengths = ObtenerLongitudesCampos(connection, tableName);
        // Both key codes are validated and SET, so a changed code is saved. The row is found by
        // its original keys.
        ValidarDireccionParaGuardar(direccion, campos, maxLengths, esAlta: false);
        // The key columns are resolved only for the WHERE clause; their new values are already
        // included through AddSetText.
        var campoCliente = ResolverCampo(campos, "CodCliente");
        var campoDireccion = ResolverCampo(campos, "CodDireccion");

        var sets = new List<string>();
        var values = new List<object?>();

        AddSetText(campos, sets, values, "CodCliente", direccion.CodCliente);
        AddSetText(campos, sets, values, "CodDireccion", direccion.CodDireccion);
        AddSetText(campos, sets, values, "Destinatario", direccion.Destinatario);
        AddSetText(campos, sets, values, "Direccion", direccion.Direccion);
        AddSetText(campos, sets, values, "CodPais", direccion.CodPais);
        AddSetText(campos, sets, values, "CodPostal", direccion.CodPostal);
        AddSetText(campos, sets, values, "CodProvincia", direccion.CodProvincia);
        AddSetText(campos, sets, values, "Telefono", direccion.Telefono);
        AddSetText(campos, sets, values, "E-Mail", direccion.Email);
        AddSetText(campos, sets, values, "Observaciones", direccion.Observaciones);
        AddSetText(campos, sets, values, "Observaciones1", direccion.Observaciones1);
        AddSetText(campos, sets, values, "Observaciones2", direccion.Observaciones2);
        AddSetText(campos, sets, values, "Observaciones3", direccion.Observaciones3);

        // With no mappable columns the method returns without running an update or raising an
        // error.
        if (sets.Count == 0)
        {
            return;
        }

        // The WHERE placeholders follow the SET ones. With all 13 columns present, SET uses 1 to
        // 13, and the original client and address codes bind to 14 and 15.
        var indexCliente = values.Count + 1;
        var indexDireccion = values.Count + 2;

        // Unlike ExisteDireccion, the WHERE compares the plain columns, without the tolerant text
        // expression, and the original codes are bound without trimming.
        var sql =
            $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(indexCliente)} AND {C(campoDireccion)} = {DbEngineHelper.Placeholder(indexDireccion)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        for (var i = 0; i < values.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i] ?? DBNull.Value);
        }

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indexCliente), codClienteOriginal);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indexDireccion), codDireccionOriginal);

        int afectadas;
        try
        {
            afectadas = command.ExecuteNonQuery();
        }
        catch (DbException ex)
        {
            throw new InvalidOperationException(TraducirErrorBaseDatos(ex, "actualizar", direccion), ex);
        }

        // Zero rows means the original keys matched nothing. More than one row is also reported as
        // an error, because the two codes are expected to identify a single row.
        if (afectadas == 0)
        {
            throw new InvalidOperationException(
                $"No se ha actualizado ninguna dirección. Cliente='{codClienteOriginal}', Dirección='{codDireccionOriginal}'.");
        }

        if (afectadas > 1)
        {
            throw new InvalidOperationException(
                $"Protección activada: la actualización habría afectado {afectadas} direcciones. Se esperaba solo 1.");
        }
    }

    /// <summary>
    /// Fills in postal data on the given object and returns the same instance. Lookup failures are
    /// swallowed, so the address may come back unchanged.
    /// </summary>
    public DireccionCliente CompletarDatosPostales(DireccionCliente direccion)
    {
        if (direccion == null)
            throw new ArgumentNullException(nameof(direccion));

        ResolverCodigoPostalYProvincia(direccion);
        return direccion;
    }

    private DireccionCliente Map(LookupRow row)
    {
        // FirstValue tries each name in order and takes the first non-blank value. So Email comes
        // from E-Mail, then Email, then Mail, and Direccion also accepts the accented spelling.
        var direccion = new DireccionCliente
        {
            CodCliente = FirstValue(row, "CodCliente"),
            CodDireccion = FirstValue(row, "CodDireccion"),
            Destinatario = FirstValue(row, "Destinatario"),
            Direccion = FirstValue(row, "Direccion", "Dirección"),
            CodPais = FirstValue(row, "CodPais"),
            CodPostal = FirstValue(row, "CodPostal"),
            CodProvincia = FirstValue(row, "CodProvincia"),
            Telefono = FirstValue(row, "Telefono"),
            Email = FirstValue(row, "E-Mail", "Email", "Mail"),
            Observaciones = FirstValue(row, "Observaciones"),
            Observaciones1 = FirstValue(row, "Observaciones1"),
            Observaciones2 = FirstValue(row, "Observaciones2"),
            Observaciones3 = FirstValue(row, "Observaciones3")
        };

        // This enrichment runs for every mapped row and opens a connection each time.
        ResolverCodigoPostalYProvincia(direccion);
        return direccion;
    }

    /// <summary>
    /// Postal data is resolved before the province description, so a CodProvincia taken from the
    /// postal code table also gets its description.
    /// </summary>
    private void ResolverCodigoPostalYProvincia(DireccionCliente direccion)
    {
        // Any failure, from opening the connection to a missing table or column, is swallowed. The
        // address then stays as mapped, possibly with its postal fields only partly filled.
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            if (!string.IsNullOrWhiteSpace(direccion.CodPostal))
            {
                ResolverDatosCodigoPostal(connection, direccion);
            }

            if (!string.IsNullOrWhiteSpace(direccion.CodProvincia))
            {
                ResolverDescripcionProvincia(connection, direccion);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A CodPostal column is required, and ResolverCampo throws if it is absent; the caller
    /// swallows that. City, province and country columns are optional, and with none of them there
    /// is nothing to fill.
    /// </summary>
    private static void ResolverDatosCodigoPostal(DbConnection connection, DireccionCliente direccion)
    {
        var tableName = ResolverTabla(connection, "CodigosPostales");
        var campos = ObtenerCamposTabla(connection, tableName);
        var campoPostal = ResolverCampo(campos, "CodPostal");
        var campoPais = campos.FirstOrDefault(c => c.Equals("CodPais", StringComparison.OrdinalIgnoreCase));
        var campoCiudad = campos.FirstOrDefault(c => c.Equals("Ciudad", StringComparison.OrdinalIgnoreCase));
        var campoProvincia = campos.FirstOrDefault(c => c.Equals("CodProvincia", StringComparison.OrdinalIgnoreCase));

        if (campoCiudad == null && campoProvincia == null && campoPais == null)
        {
            return;
        }

        // The select list keeps the order Ciudad, CodProvincia, CodPais and skips missing columns.
        var selectSegments = new[] { campoCiudad, campoProvincia, campoPais }.Where(c => !string.IsNullOrWhiteSpace(c));
        var select = string.Join(", ", selectSegments.Select(c => C(c!)));

        // An exact comparison is tried first. Only when it finds nothing is the query repeated
        // with the engine's tolerant text expression on the postal code column.
        var normalExact = LeerFilasDelCodigoPostal(connection, tableName, select, campoPostal, direccion.CodPostal.Trim(), tolerante: false);
        var filas = normalExact;

        if (filas.Count == 0)
        {
            filas = LeerFilasDelCodigoPostal(connection, tableName, select, campoPostal, direccion.CodPostal.Trim(), tolerante: true);
        }

        if (filas.Count == 0)
        {
            return;
        }

        // Built with the same filter as the select list, so its indexes are the reader's column
        // positions. Example: a table with only Ciudad and CodPais gives indexCiudad 0,
        // indexProvincia -1 and indexPais 1.
        var seleccionadas = new[] { campoCiudad, campoProvincia, campoPais }.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();

        int indexCiudad = campoCiudad != null ? seleccionadas.IndexOf(campoCiudad) : -1;
        int indexProvincia = campoProvincia != null ? seleccionadas.IndexOf(campoProvincia) : -1;
        int indexPais = campoPais != null ? seleccionadas.IndexOf(campoPais) : -1;

        string[]? fila = null;
        // Candidates are tried in order: the given country, then its ES/ESP alternative, then
        // the fallback. With a country on the address the fallback is "", which only takes rows
        // without a country, never another country's; without one it is null, which takes the
        // first row.
        foreach (var countryCandidate in GetCountryCandidates(direccion.CodPais))
        {
            // With no country candidate, or no country column, the first row wins. Otherwise the
            // row's trimmed country must equal the candidate, ignoring case; a row whose country
            // was NULL reads as '' and so matches the '' fallback.
            fila = countryCandidate == null || indexPais < 0
                ? filas[0]
                : filas.FirstOrDefault(f => f[indexPais].Equals(countryCandidate.Trim(), StringComparison.OrdinalIgnoreCase));
            if (fila != null)
            {
                break;
            }
        }

        if (fila == null)
        {
            return;
        }

        // Only non-blank cells overwrite the address, so empty cells keep the mapped values.
        // CodPais is replaced too: for an address with ES matched through the ESP candidate,
        // CodPais becomes ESP.
        if (indexCiudad >= 0 && !string.IsNullOrWhiteSpace(fila[indexCiudad]))
        {
            direccion.Poblacion = fila[indexCiudad];
        }

        if (indexProvincia >= 0 && !string.IsNullOrWhiteSpace(fila[indexProvincia]))
        {
            direccion.CodProvincia = fila[indexProvincia];
        }

        if (indexPais >= 0 && !string.IsNullOrWhiteSpace(fila[indexPais]))
        {
            direccion.CodPais = fila[indexPais];
        }
    }

    /// <summary>
    /// Returns every matching row, not just the first, so the caller can choose by country. Each
    /// cell is converted with the invariant culture and trimmed, and NULL becomes ''.
    /// </summary>
    private static List<string[]> LeerFilasDelCodigoPostal(DbConnection connection, string tableName, string select, string campoPostal, string codPostal, bool tolerante)
    {
        string condicion = tolerante
            ? DbEngineHelper.ExpresionTextoTolerante(campoPostal)
            : C(campoPostal);

        // The postal code is bound as a parameter; only identifiers and the tolerant expression go
        // into the SQL text.
        var sql = $"SELECT {select} FROM {C(tableName)} WHERE {condicion} = {DbEngineHelper.Placeholder(1)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codPostal);

        var lista = new List<string[]>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var fila = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                fila[i] = reader.IsDBNull(i) ? "" : (Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim();
            }

            lista.Add(fila);
        }

        return lista;
    }

    /// <summary>
    /// Yields at most three values and always ends with a fallback: "" for a given country, so
    /// rows of another country are never taken; empty input yields only null.
    /// </summary>
    private static IEnumerable<string?> GetCountryCandidates(string? codPais)
    {
        // Example: ' es ' yields 'es', 'ESP', ''; 'FR' yields 'FR', ''; null or blank yields only
        // null.
        var trimmed = (codPais ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            yield return trimmed;
            if (trimmed.Equals("ES", StringComparison.OrdinalIgnoreCase))
            {
                yield return "ESP";
            }
            else if (trimmed.Equals("ESP", StringComparison.OrdinalIgnoreCase))
            {
                yield return "ES";
            }
        }

        yield return trimmed.Length > 0 ? "" : null;
    }

    /// <summary>
    /// Requires a CodProvincia column and one name column, tried in the order Provincia, Nombre,
    /// Descripcion, Descripción. A missing one throws, and the caller swallows it.
    /// </summary>
    private static void ResolverDescripcionProvincia(DbConnection connection, DireccionCliente direccion)
    {
        var tableName = ResolverTabla(connection, "Provincias");
        var campos = ObtenerCamposTabla(connection, tableName);
        var campoCodigo = ResolverCampo(campos, "CodProvincia");
        var campoPais = campos.FirstOrDefault(c => c.Equals("CodPais", StringComparison.OrdinalIgnoreCase));
        var campoNombre = ResolverCampo(campos, "Provincia", "Nombre", "Descripcion", "Descripción");

        var whereParts = new List<string>
        {
            DbEngineHelper.ExpresionTextoTolerante(campoCodigo) + " = " + DbEngineHelper.Placeholder(1)
        };

        // The country filter is used only when the address has a country and the table has a
        // CodPais column. Parameter 2 is bound under the same condition, so placeholders and
        // parameters stay aligned. No ES/ESP alternative is tried here.
        var filtrarPorPais = !string.IsNullOrWhiteSpace(direccion.CodPais) && !string.IsNullOrWhiteSpace(campoPais);
        if (filtrarPorPais)
        {
            whereParts.Add(DbEngineHelper.ExpresionTextoTolerante(campoPais!) + " = " + DbEngineHelper.Placeholder(2));
        }

        // The row limit depends on the engine: LIMIT 1 for PostgreSQL, TOP 1 otherwise.
        var sql = DbEngineHelper.EsPostgres
            ? $"SELECT {C(campoNombre)} FROM {C(tableName)} WHERE {string.Join(" AND ", whereParts)} LIMIT 1"
            : $"SELECT TOP 1 {C(campoNombre)} FROM {C(tableName)} WHERE {string.Join(" AND ", whereParts)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), direccion.CodProvincia.Trim());
        if (filtrarPorPais)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), direccion.CodPais.Trim());
        }

        var valor = command.ExecuteScalar();
        // No row, a NULL name or a blank name leaves Provincia as it was.
        if (valor == null || valor == DBNull.Value)
        {
            return;
        }

        var texto = valor.ToString() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(texto))
        {
            direccion.Provincia = texto;
        }
    }

    private static string GetReaderString(DbDataReader reader, string fieldName)
    {
        try
        {
            var ordinal = reader.GetOrdinal(fieldName);
            if (ordinal < 0 || reader.IsDBNull(ordinal))
            {
                return string.Empty;
            }

            return reader.GetValue(ordinal)?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Both key codes must be non-blank, on insert and on update alike; then each mapped value is
    /// checked against its column length.
    /// </summary>
    private static void ValidarDireccionParaGuardar(DireccionCliente direccion, HashSet<string> campos, Dictionary<string, int> maxLengths, bool esAlta)
    {
        if (string.IsNullOrWhiteSpace(direccion.CodCliente))
        {
            throw new InvalidOperationException("No se puede guardar la dirección: el cliente está vacío.");
        }

        if (string.IsNullOrWhiteSpace(direccion.CodDireccion))
        {
            throw new InvalidOperationException("No se puede guardar la dirección: el código de dirección está vacío.");
        }

        ValidateLength(campos, maxLengths, "CodCliente", direccion.CodCliente);
        ValidateLength(campos, maxLengths, "CodDireccion", direccion.CodDireccion);
        ValidateLength(campos, maxLengths, "Destinatario", direccion.Destinatario);
        ValidateLength(campos, maxLengths, "Direccion", direccion.Direccion);
        ValidateLength(campos, maxLengths, "CodPais", direccion.CodPais);
        ValidateLength(campos, maxLengths, "CodPostal", direccion.CodPostal);
        ValidateLength(campos, maxLengths, "CodProvincia", direccion.CodProvincia);
        ValidateLength(campos, maxLengths, "Telefono", direccion.Telefono);
        ValidateLength(campos, maxLengths, "E-Mail", direccion.Email);
        ValidateLength(campos, maxLengths, "Observaciones", direccion.Observaciones);
        ValidateLength(campos, maxLengths, "Observaciones1", direccion.Observaciones1);
        ValidateLength(campos, maxLengths, "Observaciones2", direccion.Observaciones2);
        ValidateLength(campos, maxLengths, "Observaciones3", direccion.Observaciones3);
    }

    /// <summary>
    /// Skipped when the table lacks the column, when the value is null or empty, or when the column
    /// has no positive known length. Example: with a maximum of 10, a value that trims to 12
    /// characters throws and reports 10 and 12.
    /// </summary>
    private static void ValidateLength(HashSet<string> campos, Dictionary<string, int> maxLengths, string campo, string? value)
    {
        if (!campos.Contains(campo) || string.IsNullOrEmpty(value))
        {
            return;
        }

        if (!maxLengths.TryGetValue(campo, out var max) || max <= 0)
        {
            return;
        }

        if (value!.Trim().Length > max)
        {
            throw new InvalidOperationException(
                $"El campo '{campo}' es demasiado largo. Máximo permitido: {max} caracteres. Valor actual: {value.Trim().Length} caracteres.");
        }
    }

    /// <summary>
    /// Both keys are compared through the engine's tolerant text expression against trimmed codes.
    /// A null or DBNull count is treated as not found.
    /// </summary>
    private static bool ExisteDireccion(DbConnection connection, string tableName, string campoCliente, string campoDireccion, string codCliente, string codDireccion)
    {
        var sql =
            $"SELECT COUNT(*) FROM {C(tableName)} WHERE {DbEngineHelper.ExpresionTextoTolerante(campoCliente)} = {DbEngineHelper.Placeholder(1)} AND {DbEngineHelper.ExpresionTextoTolerante(campoDireccion)} = {DbEngineHelper.Placeholder(2)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codCliente.Trim());
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codDireccion.Trim());

        var scalar = command.ExecuteScalar();
        return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Classifies the lowercased driver message by substrings in a fixed order: duplicate key, then
    /// length, then referential integrity, else the raw message is quoted. The first group that
    /// matches wins, so a message with words from two groups gets the earlier text.
    /// </summary>
    private static string TraducirErrorBaseDatos(DbException ex, string accion, DireccionCliente direccion)
    {
        var raw = ex.Message ?? string.Empty;
        var message = raw.ToLowerInvariant();

        if (message.Contains("duplicate") || message.Contains("duplic") || message.Contains("3022") || message.Contains("unique") || message.Contains("índice") || message.Contains("indice"))
        {
            return $"No se puede {accion} la dirección. Ya existe una dirección para el cliente '{direccion.CodCliente}' con código '{direccion.CodDireccion}'.";
        }

        if (message.Contains("truncate") || message.Contains("too long") || message.Contains("demasiado largo") || message.Contains("field is too small") || message.Contains("campo es demasiado pequeño"))
        {
            return $"No se puede {accion} la dirección porque algún campo supera el tamaño permitido por la tabla.";
        }

        if (message.Contains("related record") || message.Contains("registro relacionado") || message.Contains("referential") || message.Contains("integridad referencial") || message.Contains("foreign key") || message.Contains("violates foreign key"))
        {
            return $"No se puede {accion} la dirección porque algún país, provincia o código postal relacionado no existe.";
        }

        return $"No se puede {accion} la dirección. La base de datos ha devuelto: {raw}";
    }

    /// <summary>
    /// Returns the first non-blank value among the given column names, or '' when none has one.
    /// </summary>
    private static string FirstValue(LookupRow row, params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            var value = row.GetString(fieldName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// The placeholder number is taken before the value is added, so SET entries and values stay
    /// paired. Blank values become DBNull and others are trimmed. Columns missing from the table
    /// are skipped without error.
    /// </summary>
    private static void AddSetText(HashSet<string> campos, List<string> sets, List<object?> values, string campo, string value)
    {
        if (!campos.Contains(campo))
        {
            return;
        }

        sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// Pairs like AddSetText: the column, its placeholder numbered values.Count + 1, and its value
    /// are appended together, which keeps the three lists aligned.
    /// </summary>
    private static void AddInsertText(
        HashSet<string> campos,
        List<string> columns,
        List<string> parameters,
        List<object?> values,
        string campo,
        string value)
    {
        if (!campos.Contains(campo))
        {
            return;
        }

        columns.Add(C(campo));
        parameters.Add(DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// The set ignores case, but the alias comes back in the spelling given here, not the table's.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        var resolved = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(resolved))
        {
            throw new InvalidOperationException("No se encontró ninguno de estos campos: " + string.Join(", ", aliases));
        }

        return resolved;
    }

    /// <summary>
    /// Every table and column name put into SQL text passes through this engine-specific quoting.
    /// </summary>
    private static string C(string identificador)
    {
        return DbEngineHelper.Comillas(identificador);
    }

    /// <summary>
    /// Returns the engine's own spelling of a match that ignores case, or the requested name
    /// unchanged when nothing matches.
    /// </summary>
    private static string ResolverTabla(DbConnection connection, string tableName)
    {
        var tables = DbEngineHelper.ObtenerNombresTablas(connection);
        return tables.FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? tableName;
    }

    /// <summary>
    /// Column names from the engine's column map, held in a set that ignores case, so 'codcliente'
    /// matches 'CodCliente'.
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        var columns = DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
        return columns.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The same column map, whose values are used as maximum lengths. Callers ignore missing
    /// entries and values of zero or less.
    /// </summary>
    private static Dictionary<string, int> ObtenerLongitudesCampos(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
    }
}
