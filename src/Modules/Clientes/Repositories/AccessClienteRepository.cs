/*
 * Reads and writes client records in a company database whose table and column names can differ,
 * resolving the real names at run time before building SQL with numbered parameters. Each write
 * method opens its own connection from AppSession and resolves the Clientes table and its
 * case-insensitive column set. It maps each form value to the first alias that exists as a column,
 * collecting SET clauses or column names in a list that runs in step with a values list bound to
 * placeholders 1..n. Updates read the current row first, and after executing they log an
 * old-versus-new summary of changed fields to the audit log. Inserts log a creation entry, and
 * listing goes through a shared lookup repository instead of direct SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Repositories;

/// <summary>
/// Holds no per-call state apart from the lookup repository. Every method that touches the database
/// opens and disposes its own connection, so calls are independent of each other.
/// </summary>
public class AccessClienteRepository : IClienteRepository
{
    /// <summary>
    /// Used only by the listing methods (ObtenerTodos, ObtenerCamposClientes,
    /// ObtenerFilasClientes). Every other method queries through ADO.NET directly.
    /// </summary>
    private readonly GenericAccessLookupRepository _genericRepository = new GenericAccessLookupRepository();

    /// <summary>
    /// Every table and column name spliced into SQL text goes through DbEngineHelper.Comillas via
    /// this helper. Values never pass through here; they are always bound as parameters.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    public List<Cliente> ObtenerTodos()
    {
        var totalStopwatch = Stopwatch.StartNew();
        // Field metadata is fetched first because ObtenerFilasClientes needs the field list to
        // know which columns to read.
        List<LookupField> fields = ObtenerCamposClientes();
        List<LookupRow> rows = ObtenerFilasClientes(fields);
        // Each row takes the first non-blank value among the candidate names. For example, if
        // CodCliente is blank and CodigoCliente holds "4301", then Codigo becomes "4301"; if all
        // candidates are blank, it becomes "".
        var result = rows.Select(row => new Cliente
        {
            Codigo = FirstValue(row, "CodCliente", "CodigoCliente", "Cliente"),
            Nombre = FirstValue(row, "Nombre", "NombreFiscal")
        }).ToList();
        return result;
    }

    public List<LookupField> ObtenerCamposClientes()
    {
        var totalStopwatch = Stopwatch.StartNew();
        // Passes the literal name "Clientes" to the lookup repository without going through
        // ResolverTabla.
        var campos = _genericRepository.ObtenerCampos("Clientes");
        return campos;
    }

    public List<LookupRow> ObtenerFilasClientes(List<LookupField> fields)
    {
        var totalStopwatch = Stopwatch.StartNew();
        var filas = _genericRepository.ObtenerRegistros("Clientes", fields);
        return filas;
    }

    public Dictionary<string, object?> ObtenerDireccionCliente(string codCliente, string codDireccion)
    {
        var totalStopwatch = Stopwatch.StartNew();
        // The case-insensitive comparer lets callers read a field by any casing of its name,
        // whatever spelling the engine reports.
        var resultado = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Blank client or address codes return the empty dictionary without opening a connection.
        // Callers must treat an empty result as "not found".
        if (string.IsNullOrWhiteSpace(codCliente) || string.IsNullOrWhiteSpace(codDireccion))
        {
            return resultado;
        }

        // Any failure here, including ResolverCampo throwing because no alias matches, is
        // swallowed and yields the empty dictionary rather than an exception.
        try
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            string direccionesTabla = ResolverTabla(connection, "Direcciones");
            HashSet<string> campos = ObtenerCamposTabla(connection, direccionesTabla);
            // An empty column set means the table was not resolved, so the method stops before
            // querying.
            if (campos.Count == 0) return resultado;
            string campoCliente = ResolverCampo(campos, "CodCliente", "Cliente", "CodigoCliente");
            // Se obtiene el nombre real de la columna para buscarla ignorando mayúsculas/minúsculas.
            string campoDireccion = ResolverCampo(campos, "CodDireccion", "Direccion", "Dirección");
            // Postgres exige LIMIT; MS Access/SQL Server usa TOP.
            string sql = DbEngineHelper.EsPostgres
                ? $"SELECT * FROM {C(direccionesTabla)} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)} AND {C(campoDireccion)} = {DbEngineHelper.Placeholder(2)} LIMIT 1"
                : $"SELECT TOP 1 * FROM {C(direccionesTabla)} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)} AND {C(campoDireccion)} = {DbEngineHelper.Placeholder(2)}";

            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // Both keys are trimmed so stray spaces from a form field do not miss the row.
            AgregarParametro(command, 1, codCliente.Trim());
            AgregarParametro(command, 2, codDireccion.Trim());
            using DbDataReader reader = command.ExecuteReader();
            if (reader is not null && reader.Read())
            {
                // Se devuelven todos los campos de la fila.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Database nulls are stored as C# null, so callers test for null rather than
                    // DBNull. Every column of the row is copied under its real name.
                    resultado[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
            }
            return resultado;
        }
        catch (Exception)
        {
            return resultado;
        }
    }

    /// <summary>
    /// Collects the existing codes that begin with the prefix and consist only of digits, then asks
    /// DbEngineHelper.SiguienteCodigoDisponible for the next code of the configured width. With the
    /// default prefix, "43001" is kept while "43A01" and "50001" are skipped. Unlike
    /// ObtenerDireccionCliente there is no try/catch, so a missing code column throws to the
    /// caller.
    /// </summary>
    public string ObtenerSiguienteCodigoCliente(string prefijo = "43")
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        string tableName = ResolverTabla(connection, "Clientes");
        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
        string campoCodigo = ResolverCampo(campos, "CodCliente", "CodigoCliente", "Cliente");

        var codigosExistentes = new List<string>();
        using (DbCommand command = connection.CreateCommand())
        {
            command.CommandText = $"SELECT {C(campoCodigo)} FROM {C(tableName)}";
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL code reaches here as DBNull, whose ToString is empty, so the Length check
                // skips it.
                string codigo = reader[0]?.ToString()?.Trim() ?? string.Empty;
                if (codigo.Length > 0 && codigo.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase) && codigo.All(char.IsDigit))
                {
                    codigosExistentes.Add(codigo);
                }
            }
        }

        // El código ocupa el número de dígitos de las cuentas configurado para la empresa.
        int numDigitos = new SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessConfiguracionRepository().ObtenerNumeroDigitosCuentas();

        // Receives only the filtered list, the prefix and the digit count; how the next free code
        // is chosen is left to the helper.
        return DbEngineHelper.SiguienteCodigoDisponible(codigosExistentes, prefijo, numDigitos);
    }

    /// <summary>
    /// Inserta los datos de la ficha del cliente en los campos que existan en la tabla Clientes.
    /// Los valores vacíos se insertan como nulos.
    /// </summary>
    public void InsertarClienteBasico(string codCliente, string nombre, string nif, string telefono, string fax, string mail, string web, string personaContacto, string cargoContacto, string observaciones, string codDireccion, string codDireccionEnvio, string codZona, string codGrupo, string tipoTarifa, string descuentoEnLinea, string descuentoComercial, string descuentoPP, string codFormaPago, string codTipoPago, string dia1Pago, string dia2Pago, string codMoneda, string riesgo, string codRepresentante, string codAgenciaTransporte, string codIva, string contrapartida, string codCuentaBancaria, bool modolva, bool reEquivalencia, bool puntoVerde, bool albaranInverso, bool sujetoPasivo, bool comunitario, bool retencionGarantia, string porcentajeRetenGarantia, string observaciones1, string fechaBaja, string tipoNif, bool dadoDeBaja, string centroCosteDefecto = "", string mailEnvio = null)
    {
        // Por qué: el centro de coste por defecto de la ficha debe validarse como obligatorio.
        SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ExigirQueElCentroDeLaFichaValga(centroCosteDefecto);

        // Runs after the cost-centre check, so an invalid centre is reported even when the code is
        // also blank. A blank code throws before any connection is opened.
        if (string.IsNullOrWhiteSpace(codCliente))
        {
            throw new InvalidOperationException("No se puede insertar: el código del cliente está vacío.");
        }

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        string tableName = ResolverTabla(connection, "Clientes");
        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
        string campoCodigo = ResolverCampo(campos, "CodCliente", "CodigoCliente", "Cliente");
        // The duplicate check uses a separate COUNT query on the trimmed code. AddInsertText also
        // trims before storing, so both steps see the same value.
        if (ExisteCliente(connection, tableName, campoCodigo, codCliente.Trim()))
        {
            throw new InvalidOperationException($"No se puede insertar: ya existe un cliente con código '{codCliente}'.");
        }

        // Entry n of values binds to placeholder n of the VALUES list, so each AddInsert call must
        // add to both lists or to neither.
        List<string> columnas = new();
        List<object> values = new();
        // The code goes first under its resolved column name, so it always binds to placeholder 1.
        AddInsertText(campos, columnas, values, new[] { campoCodigo }, codCliente);
        AddInsertText(campos, columnas, values, new[] { "Nombre" }, nombre);
        // NombreFiscal receives the same name text as Nombre.
        AddInsertText(campos, columnas, values, new[] { "NombreFiscal" }, string.IsNullOrWhiteSpace(nombre) ? nombre : nombre);
        AddInsertText(campos, columnas, values, new[] { "NIF", "CIF" }, nif);
        AddInsertText(campos, columnas, values, new[] { "Telefono", "Teléfono" }, telefono);
        AddInsertText(campos, columnas, values, new[] { "FAX", "Fax" }, fax);
        AddInsertText(campos, columnas, values, new[] { "Mail", "eMail", "Email" }, mail);
        // A blank mailEnvio falls back to the main mail value, so both columns are filled from one
        // field when only mail is given.
        AddInsertText(campos, columnas, values, new[] { "mailEnvio" }, string.IsNullOrWhiteSpace(mailEnvio) ? mail : mailEnvio);
        AddInsertText(campos, columnas, values, new[] { "Web" }, web);
        AddInsertText(campos, columnas, values, new[] { "PersonaContacto" }, personaContacto);
        AddInsertText(campos, columnas, values, new[] { "CargoContacto" }, cargoContacto);
        AddInsertText(campos, columnas, values, new[] { "Observaciones" }, observaciones);
        AddInsertText(campos, columnas, values, new[] { "CodDireccion" }, codDireccion);
        AddInsertText(campos, columnas, values, new[] { "CodDireccionEnvio" }, codDireccionEnvio);
        AddInsertText(campos, columnas, values, new[] { "CodZona" }, codZona);
        // The default empty cost centre becomes NULL, because AddInsertText maps blank text to
        // DBNull.
        AddInsertText(campos, columnas, values, new[] { "CentroCosteDefecto" }, centroCosteDefecto);
        AddInsertText(campos, columnas, values, new[] { "CodGrupo" }, codGrupo);
        AddInsertText(campos, columnas, values, new[] { "TipoTarifa" }, tipoTarifa);
        AddInsertText(campos, columnas, values, new[] { "DescuentoEnLinea" }, descuentoEnLinea);
        AddInsertText(campos, columnas, values, new[] { "DescuentoComercial" }, descuentoComercial);
        // Numeric fields go through ParseNumberOrDbNull; for example "1.234,5" is stored as 1234.5
        // and a blank value as NULL.
        AddInsertNumber(campos, columnas, values, new[] { "DescuentoPP" }, descuentoPP);
        AddInsertText(campos, columnas, values, new[] { "CodFormaPago" }, codFormaPago);
        AddInsertText(campos, columnas, values, new[] { "CodTipoPago" }, codTipoPago);
        AddInsertNumber(campos, columnas, values, new[] { "Dia1Pago" }, dia1Pago);
        AddInsertNumber(campos, columnas, values, new[] { "Dia2Pago" }, dia2Pago);
        AddInsertText(campos, columnas, values, new[] { "CodMoneda" }, codMoneda);
        AddInsertNumber(campos, columnas, values, new[] { "Riesgo" }, riesgo);
        AddInsertText(campos, columnas, values, new[] { "CodRepresentante" }, codRepresentante);
        AddInsertText(campos, columnas, values, new[] { "CodAgenciaTransporte" }, codAgenciaTransporte);
        AddInsertText(campos, columnas, values, new[] { "CodIva" }, codIva);
        AddInsertText(campos, columnas, values, new[] { "Contrapartida" }, contrapartida);
        AddInsertText(campos, columnas, values, new[] { "CodCuentaBancaria" }, codCuentaBancaria);

        // Aliases are tried in order, and the first one present in the column set receives the
        // value.
        AddInsertBool(campos, columnas, values, new[] { "Modolva", "ModoIva" }, modolva);
        AddInsertBool(campos, columnas, values, new[] { "ReEquivalencia" }, reEquivalencia);
        AddInsertBool(campos, columnas, values, new[] { "PuntoVerde" }, puntoVerde);
        AddInsertBool(campos, columnas, values, new[] { "Albaran_Inverso", "AlbaranInverso" }, albaranInverso);
        AddInsertBool(campos, columnas, values, new[] { "SujetoPasivo" }, sujetoPasivo);
        AddInsertBool(campos, columnas, values, new[] { "Comunitario" }, comunitario);
        AddInsertBool(campos, columnas, values, new[] { "RetencionGarantia" }, retencionGarantia);
        AddInsertNumber(campos, columnas, values, new[] { "PorCientoRetenGarantia" }, porcentajeRetenGarantia);
        AddInsertText(campos, columnas, values, new[] { "Observaciones1" }, observaciones1);
        AddInsertText(campos, columnas, values, new[] { "FechaBaja" }, fechaBaja);
        AddInsertText(campos, columnas, values, new[] { "TipoNif" }, tipoNif);
        AddInsertBool(campos, columnas, values, new[] { "DadoDeBaja" }, dadoDeBaja);

        // The placeholders are generated from 1 up to the number of collected values, so they line
        // up with the values list by position.
        IEnumerable<string> parametros = Enumerable.Range(1, values.Count).Select(i => DbEngineHelper.Placeholder(i));
        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"INSERT INTO {C(tableName)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", parametros)})";
        for (int i = 0; i < values.Count; i++)
        {
            AgregarParametro(command, i + 1, values[i]);
        }

        // Any row count other than exactly one is treated as a failed insert and raised as an
        // exception.
        int filasAfectadas = command.ExecuteNonQuery();
        if (filasAfectadas != 1)
        {
            throw new InvalidOperationException($"No se ha insertado el cliente. Filas afectadas: {filasAfectadas}.");
        }

        // Audit logging runs only after a confirmed insert and is best effort: an exception there
        // is swallowed so the new client is kept.
        try
        {
            // ENTIDAD "13" = CLIENTES en VitacoraEntidad.
            new SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository()
                .RegistrarEntidad(SolvaDor.Modules.Documentos.Repositories.VitacoraAccion.Alta, "13", "Alta de Cliente " + codCliente.Trim());
        }
        catch { }
    }

    /// <summary>
    /// Writes the fiscal-identity fields of an existing client. A blank code returns silently, and
    /// the affected row count is not checked.
    /// </summary>
    public void GuardarDatosAdicionalesCliente(string codCliente, string nombreFiscal, bool personaFisica, string apellidos, string nombrePersonaFisica, string oficinaContable, string organoGestor, string unidadTramitadora)
    {
        if (string.IsNullOrWhiteSpace(codCliente)) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        string tableName = ResolverTabla(connection, "Clientes");
        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
        string campoCodigo = ResolverCampo(campos, "CodCliente", "CodigoCliente", "Cliente");
        // The snapshot must be taken before the UPDATE runs; otherwise the change summary would
        // compare the new values with themselves.
        Dictionary<string, string?> antiguos = LeerValoresAntiguos(connection, tableName, campoCodigo, codCliente);

        List<string> sets = new();
        List<object> values = new();
        AddText(campos, sets, values, new[] { "NombreFiscal" }, nombreFiscal);
        AddBool(campos, sets, values, new[] { "PersonaFisica" }, personaFisica);
        AddText(campos, sets, values, new[] { "Apellidos" }, apellidos);
        AddText(campos, sets, values, new[] { "NombrePersonaFisica" }, nombrePersonaFisica);
        AddText(campos, sets, values, new[] { "OficinaContable" }, oficinaContable);
        AddText(campos, sets, values, new[] { "OrganoGestor" }, organoGestor);
        AddText(campos, sets, values, new[] { "UnidadTramitadora" }, unidadTramitadora);
        // If none of these columns exist in this database, no statement runs and nothing is
        // logged.
        if (sets.Count == 0) return;

        using DbCommand command = connection.CreateCommand();
        // The WHERE placeholder takes the index after the SET values. For example, seven SET
        // clauses put the client code on placeholder 8.
        command.CommandText = $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(values.Count + 1)}";
        for (int i = 0; i < values.Count; i++)
            AgregarParametro(command, i + 1, values[i]);
        AgregarParametro(command, values.Count + 1, codCliente.Trim());
        command.ExecuteNonQuery();
        // Logs only when at least one field differs after normalisation.
        RegistrarModificacionClienteSiCambios(codCliente.Trim(), ConstruirDiffCliente(antiguos, sets, values));
    }

    /// <summary>
    /// Obtiene los datos de la tabla CuentasBanc para la fila que coincida con el cliente y la cuenta indicados.
    /// Se lee campo a campo con parámetros, igual que el resto de lecturas de esta clase, para no depender de la sintaxis de cada motor en strings concatenados.
    /// </summary>
    public (string Bic, string Iban, string FechaFirma) ObtenerDatosCuentaBancariaCliente(string codCliente, string codCuenta)
    {
        // Blank arguments return three empty strings, the same result as "no matching account".
        if (string.IsNullOrWhiteSpace(codCliente) || string.IsNullOrWhiteSpace(codCuenta))
            return (string.Empty, string.Empty, string.Empty);

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        string cuentasTabla = ResolverTabla(connection, "CuentasBanc");
        HashSet<string> campos = ObtenerCamposTabla(connection, cuentasTabla);
        // No columns means the CuentasBanc table was not resolved, so no query is issued.
        if (campos.Count == 0) return (string.Empty, string.Empty, string.Empty);

        // El campo real puede tener otro nombre según la base de datos: se resuelve contra la lista de columnas reales.
        string campoCliente = ResolverCampo(campos, "CodCliente", "Cliente", "CodigoCliente");
        string campoCuenta = ResolverCampo(campos, "CodCuenta", "Cuenta");
        // BIC, IBAN and FechaFirma are optional. Each is matched case-insensitively and kept in
        // the spelling found in the column set, which is also the name SafeGet reads later.
        string? campoBic = campos.FirstOrDefault(c => c.Equals("BIC", StringComparison.OrdinalIgnoreCase));
        string? campoIban = campos.FirstOrDefault(c => c.Equals("IBAN", StringComparison.OrdinalIgnoreCase));
        string? campoFechaFirma = campos.FirstOrDefault(c => c.Equals("FechaFirma", StringComparison.OrdinalIgnoreCase));

        var columnas = new List<string>();
        if (campoBic is not null) columnas.Add(C(campoBic));
        if (campoIban is not null) columnas.Add(C(campoIban));
        if (campoFechaFirma is not null) columnas.Add(C(campoFechaFirma));
        // When none of the three columns exist, the query would have an empty select list, so the
        // method returns early.
        if (columnas.Count == 0) return (string.Empty, string.Empty, string.Empty);

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT {string.Join(", ", columnas)} FROM {C(cuentasTabla)} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)} AND {C(campoCuenta)} = {DbEngineHelper.Placeholder(2)}";
        AgregarParametro(command, 1, codCliente.Trim());
        AgregarParametro(command, 2, codCuenta.Trim());
        using DbDataReader reader = command.ExecuteReader();
        // Only the first matching row is read; any further rows for the same client and account
        // are ignored.
        if (reader is null || !reader.Read()) return (string.Empty, string.Empty, string.Empty);

        // A column that is absent from the table yields an empty string without touching the
        // reader.
        string bic = campoBic is null ? string.Empty : SafeGet(reader, campoBic);
        string iban = campoIban is null ? string.Empty : SafeGet(reader, campoIban);
        string fechaFirma = campoFechaFirma is null ? string.Empty : SafeGet(reader, campoFechaFirma);
        return (bic, iban, fechaFirma);
    }

    /// <summary>Devuelve el valor de un campo como texto listo para la interfaz, o cadena vacía si es nulo/no existe.</summary>
    private static string SafeGet(DbDataReader reader, string fieldName)
    {
        // GetOrdinal throws when the name is not in the result set, and the catch turns that into
        // an empty string. Non-null values are rendered with ToString, so the text of a date
        // depends on the current culture.
        try { int o = reader.GetOrdinal(fieldName); return o >= 0 && !reader.IsDBNull(o) ? reader.GetValue(o)?.ToString() ?? string.Empty : string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Writes the "Otros" tab fields with the same snapshot, update and diff pattern as
    /// GuardarDatosAdicionalesCliente. Parameters that default to null (vacation dates, mandate
    /// reference) leave their columns untouched. Parameters with non-null defaults are always
    /// written when their column exists.
    /// </summary>
    public void GuardarOtrosDatosCliente(string codCliente, bool ivaExento, bool ivaComunitario, bool ivaExtraComunitario, bool ivaSujetoPasivo, bool puntoVerde, bool recargoEquivalencia, bool albaranInverso, bool criterioCaja, bool retencionGarantia, string porcentajeRetenGarantia, string numCopiasFactura, string numCopiasAlbaran, string numCopiasAlbaranSinValor, string numDocPresupuesto, string numDocPedido, string numDocAlbaran, string numDocFactura, string suProveedor, string horario, string seccionDefecto, string almacenDefecto, bool impresoRiesgo, bool usaIrpf = false, string porcentajeIrpf = "", bool territorioSinIva = false, bool bloquearPorRiesgo = false, bool bloqueoPreventivo = false, string fechaInicioVac = null, string fechaFinVac = null, string referenciaMandato = null)
    {
        if (string.IsNullOrWhiteSpace(codCliente)) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        string tableName = ResolverTabla(connection, "Clientes");
        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
        string campoCodigo = ResolverCampo(campos, "CodCliente", "CodigoCliente", "Cliente");

        Dictionary<string, string?> antiguos = LeerValoresAntiguos(connection, tableName, campoCodigo, codCliente);

        List<string> sets = new();
        List<object> values = new();
        AddBool(campos, sets, values, new[] { "Modolva", "ModoIva" }, ivaExento);
        AddBool(campos, sets, values, new[] { "Comunitario" }, ivaComunitario);
        AddBool(campos, sets, values, new[] { "TerritorioSinIva" }, territorioSinIva);
        // Several spellings are tried, including one with a space; the first spelling present in
        // the table receives the value.
        AddBool(campos, sets, values, new[] { "ExtraComunitario", "Extra Comunitario", "Extracomunitario", "ExtraCom" }, ivaExtraComunitario);
        AddBool(campos, sets, values, new[] { "SujetoPasivo" }, ivaSujetoPasivo);
        AddBool(campos, sets, values, new[] { "PuntoVerde" }, puntoVerde);
        AddBool(campos, sets, values, new[] { "ReEquivalencia" }, recargoEquivalencia);
        AddBool(campos, sets, values, new[] { "Albaran_Inverso", "AlbaranInverso" }, albaranInverso);
        AddBool(campos, sets, values, new[] { "CriterioCaja" }, criterioCaja);
        AddBool(campos, sets, values, new[] { "RetencionGarantia" }, retencionGarantia);
        AddBool(campos, sets, values, new[] { "ImpresoRiesgo" }, impresoRiesgo);
        AddBool(campos, sets, values, new[] { "BloquearPorRiesgo" }, bloquearPorRiesgo);
        AddBool(campos, sets, values, new[] { "BloqueoPreventivo" }, bloqueoPreventivo);
        // Null skips the column entirely, while an empty string writes NULL because AddText maps
        // blank text to DBNull.
        if (fechaInicioVac != null) AddText(campos, sets, values, new[] { "FechaInicioVac" }, fechaInicioVac);
        if (fechaFinVac != null) AddText(campos, sets, values, new[] { "FechaFinVac" }, fechaFinVac);
        // Por qué: ReferenciaMandato solo se toca si el llamador lo pasa, para no sobrescribir lo que ya hubiera en BD.
        if (referenciaMandato != null) AddText(campos, sets, values, new[] { "ReferenciaMandato" }, referenciaMandato);
        // Parsed by ParseNumberOrDbNull; a blank percentage clears the column.
        AddNumber(campos, sets, values, new[] { "PorCientoRetenGarantia" }, porcentajeRetenGarantia);

        // La pestaña "Otros" de ClientesForm también edita Nº copias de facturas y albaranes, Nº doc. pedido, Nº doc. albarán, Nº doc. factura, Su Código en Proveedor, Horario y Sección por defecto. Se guardan con los mismos nombres de campo de la tabla Clientes.
        AddNumber(campos, sets, values, new[] { "NumCopiasFra" }, numCopiasFactura);
        AddNumber(campos, sets, values, new[] { "NumCopiasAlb" }, numCopiasAlbaran);
        AddNumber(campos, sets, values, new[] { "NumCopiasAlbSV" }, numCopiasAlbaranSinValor);
        AddNumber(campos, sets, values, new[] { "NumDocPresupuesto" }, numDocPresupuesto);
        AddNumber(campos, sets, values, new[] { "NumDocPedido" }, numDocPedido);
        AddNumber(campos, sets, values, new[] { "NumDocAlbaran" }, numDocAlbaran);
        AddNumber(campos, sets, values, new[] { "NumDocFactura" }, numDocFactura);
        AddText(campos, sets, values, new[] { "SuCodProveedor" }, suProveedor);
        AddText(campos, sets, values, new[] { "Horario" }, horario);
        AddText(campos, sets, values, new[] { "SeccionDefecto" }, seccionDefecto);
        AddText(campos, sets, values, new[] { "AlmacenDefecto" }, almacenDefecto);
        // usaIrpf and porcentajeIrpf have defaults, so a caller that omits them writes false and
        // NULL to whichever IRPF columns exist.
        AddBool(campos, sets, values, new[] { "IRPF", "Irpf", "AplicarIRPF" }, usaIrpf);
        AddNumber(campos, sets, values, new[] { "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF" }, porcentajeIrpf);

        // If none of the columns exist, nothing runs and nothing is logged.
        if (sets.Count == 0) return;

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(values.Count + 1)}";
        for (int i = 0; i < values.Count; i++)
        {
            AgregarParametro(command, i + 1, values[i]);
        }
        AgregarParametro(command, values.Count + 1, codCliente.Trim());
        // The affected row count is not inspected here, so an unknown code updates nothing and
        // throws nothing. The diff is still built against the empty snapshot.
        command.ExecuteNonQuery();
        RegistrarModificacionClienteSiCambios(codCliente.Trim(), ConstruirDiffCliente(antiguos, sets, values));
    }

    /// <summary>
    /// Counts matching rows rather than reading one. Convert.ToInt32 accepts whichever integer type
    /// the engine returns for COUNT(*).
    /// </summary>
    private static bool ExisteCliente(DbConnection connection, string tableName, string campoCodigo, string codCliente)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {C(tableName)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
        AgregarParametro(command, 1, codCliente);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Updates the row found by its original code. The code column itself is never placed in the
    /// SET list, so this method cannot change a client's code.
    /// </summary>
    public void ActualizarClienteBasico(string codClienteOriginal, string nombre, string nif, string telefono, string fax, string mail,
                                      string web, string personaContacto, string cargoContacto, string observaciones,
                                      string codDireccion, string codDireccionEnvio, string codZona, string codGrupo,
                                      string tipoTarifa, string descuentoEnLinea, string descuentoComercial, string descuentoPP,
                                      string codFormaPago, string codTipoPago, string dia1Pago, string dia2Pago,
                                      string codMoneda, string riesgo, string codRepresentante, string codAgenciaTransporte,
                                      string codIva, string contrapartida, string codCuentaBancaria, bool modolva,
                                      bool reEquivalencia, bool puntoVerde, bool albaranInverso, bool sujetoPasivo,
                                      bool comunitario, bool retencionGarantia, string porcentajeRetenGarantia, string observaciones1, string fechaBaja, string tipoNif, bool dadoDeBaja, string centroCosteDefecto = "", string mailEnvio = null)
    {
        SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ExigirQueElCentroDeLaFichaValga(centroCosteDefecto);

        if (string.IsNullOrWhiteSpace(codClienteOriginal))
        {
            throw new InvalidOperationException("No se puede guardar: el código original del cliente está vacío.");
        }

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        string tableName = ResolverTabla(connection, "Clientes");
        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);
        string campoCodigo = ResolverCampo(campos, "CodCliente", "CodigoCliente", "Cliente");

        // The snapshot is keyed by the original code, the same key the WHERE clause uses.
        Dictionary<string, string?> antiguos = LeerValoresAntiguos(connection, tableName, campoCodigo, codClienteOriginal);

        List<string> sets = new();
        List<object> values = new();

        AddText(campos, sets, values, new[] { "Nombre" }, nombre);
        AddText(campos, sets, values, new[] { "NIF", "CIF" }, nif);
        AddText(campos, sets, values, new[] { "Telefono", "Teléfono" }, telefono);
        AddText(campos, sets, values, new[] { "FAX", "Fax" }, fax);
        AddText(campos, sets, values, new[] { "Mail", "eMail", "Email" }, mail);
        // Por qué: `mailEnvio` solo se toca si el llamador lo pasa, así un guardado desde otros sitios no lo deja a null por accidente.
        if (mailEnvio != null) AddText(campos, sets, values, new[] { "mailEnvio" }, mailEnvio);
        AddText(campos, sets, values, new[] { "Web" }, web);
        AddText(campos, sets, values, new[] { "PersonaContacto" }, personaContacto);
        AddText(campos, sets, values, new[] { "CargoContacto" }, cargoContacto);
        AddText(campos, sets, values, new[] { "Observaciones" }, observaciones);
        AddText(campos, sets, values, new[] { "CodDireccion" }, codDireccion);
        AddText(campos, sets, values, new[] { "CodDireccionEnvio" }, codDireccionEnvio);
        AddText(campos, sets, values, new[] { "CodZona" }, codZona);
        AddText(campos, sets, values, new[] { "CentroCosteDefecto" }, centroCosteDefecto);
        AddText(campos, sets, values, new[] { "CodGrupo" }, codGrupo);
        AddText(campos, sets, values, new[] { "TipoTarifa" }, tipoTarifa);
        AddText(campos, sets, values, new[] { "DescuentoEnLinea" }, descuentoEnLinea);
        AddText(campos, sets, values, new[] { "DescuentoComercial" }, descuentoComercial);
        AddNumber(campos, sets, values, new[] { "DescuentoPP" }, descuentoPP);
        AddText(campos, sets, values, new[] { "CodFormaPago" }, codFormaPago);
        AddText(campos, sets, values, new[] { "CodTipoPago" }, codTipoPago);
        AddNumber(campos, sets, values, new[] { "Dia1Pago" }, dia1Pago);
        AddNumber(campos, sets, values, new[] { "Dia2Pago" }, dia2Pago);
        AddText(campos, sets, values, new[] { "CodMoneda" }, codMoneda);
        AddNumber(campos, sets, values, new[] { "Riesgo" }, riesgo);
        AddText(campos, sets, values, new[] { "CodRepresentante" }, codRepresentante);
        AddText(campos, sets, values, new[] { "CodAgenciaTransporte" }, codAgenciaTransporte);
        AddText(campos, sets, values, new[] { "CodIva" }, codIva);
        AddText(campos, sets, values, new[] { "Contrapartida" }, contrapartida);
        AddText(campos, sets, values, new[] { "CodCuentaBancaria" }, codCuentaBancaria);
        AddBool(campos, sets, values, new[] { "Modolva", "ModoIva" }, modolva);
        AddBool(campos, sets, values, new[] { "ReEquivalencia" }, reEquivalencia);
        AddBool(campos, sets, values, new[] { "PuntoVerde" }, puntoVerde);
        AddBool(campos, sets, values, new[] { "Albaran_Inverso", "AlbaranInverso" }, albaranInverso);
        AddBool(campos, sets, values, new[] { "SujetoPasivo" }, sujetoPasivo);
        AddBool(campos, sets, values, new[] { "Comunitario" }, comunitario);
        AddBool(campos, sets, values, new[] { "RetencionGarantia" }, retencionGarantia);
        AddNumber(campos, sets, values, new[] { "PorCientoRetenGarantia" }, porcentajeRetenGarantia);
        AddText(campos, sets, values, new[] { "Observaciones1" }, observaciones1);
        AddText(campos, sets, values, new[] { "FechaBaja" }, fechaBaja);
        AddText(campos, sets, values, new[] { "TipoNif" }, tipoNif);
        AddBool(campos, sets, values, new[] { "DadoDeBaja" }, dadoDeBaja);

        // With no matching columns there is nothing to update, so neither the row-count checks nor
        // the log run.
        if (sets.Count == 0) return;

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(values.Count + 1)}";
        for (int i = 0; i < values.Count; i++)
        {
            AgregarParametro(command, i + 1, values[i]);
        }

        // The original code is trimmed here too, matching how it was stored by
        // InsertarClienteBasico.
        AgregarParametro(command, values.Count + 1, codClienteOriginal.Trim());

        int filasAfectadas = command.ExecuteNonQuery();
        // Zero rows means no client has the original code, for example because it was changed or
        // deleted elsewhere.
        if (filasAfectadas == 0)
        {
            throw new InvalidOperationException($"No se ha actualizado ningún cliente. No se encontró CodCliente='{codClienteOriginal}' en [{tableName}].");
        }

        // Protección añadida: un guardado normal solo debe afectar a 1 fila.
        if (filasAfectadas > 1)
        {
            throw new InvalidOperationException($"Protección activada: el guardado habría afectado {filasAfectadas} filas. Se esperaba solo 1.");
        }

        // Logging happens only after the single-row checks pass.
        RegistrarModificacionClienteSiCambios(codClienteOriginal.Trim(), ConstruirDiffCliente(antiguos, sets, values));
    }

    /// <summary>
    /// Returns the first value that is not blank, untrimmed, in the order the names are given, or
    /// "" when all candidates are blank or absent.
    /// </summary>
    private static string FirstValue(LookupRow row, params string[] fieldNames)
    {
        foreach (string fieldName in fieldNames)
        {
            string value = row.GetString(fieldName);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }

        return "";
    }

    /// <summary>
    /// Aliases are matched case-insensitively against the column set, but the alias spelling is
    /// what goes into the SQL. The placeholder number is computed from values.Count + 1 before the
    /// value is added, so SET clause n always pairs with value n. A missing column records only the
    /// first alias in CamposNoGuardados and adds nothing. A blank value becomes DBNull; any other
    /// value is trimmed.
    /// </summary>
    private static void AddText(HashSet<string> campos, List<string> sets, List<object> values, string[] aliases, string? value)
    {
        string? campo = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(campo))
        {
            // No está en la base de datos que esté usando esta empresa: se anota para saber qué campos no se han guardado.
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{C(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// Same matching and pairing as AddText, but the value passes through ParseNumberOrDbNull. It
    /// can therefore be a decimal, DBNull or the original trimmed text.
    /// </summary>
    private static void AddNumber(HashSet<string> campos, List<string> sets, List<object> values, string[] aliases, string? value)
    {
        string? campo = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{C(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(ParseNumberOrDbNull(value));
    }

    /// <summary>
    /// The bool is bound as is, and how it maps to the column type is left to the data provider.
    /// </summary>
    private static void AddBool(HashSet<string> campos, List<string> sets, List<object> values, string[] aliases, bool value)
    {
        string? campo = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{C(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(value);
    }

    /// <summary>
    /// Unlike AddText, builds a plain column list for an INSERT and skips a column already listed.
    /// The first call to claim a physical column wins, and any later value for it is dropped
    /// silently.
    /// </summary>
    private static void AddInsertText(HashSet<string> campos, List<string> columnas, List<object> values, string[] aliases, string? value)
    {
        string? campo = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }
        // Porque: distintos alias pueden resolverse al mismo campo físico; insertar dos veces la misma columna falla.
        if (columnas.Any(c => c.Equals(C(campo), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        columnas.Add(C(campo));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    private static void AddInsertNumber(HashSet<string> campos, List<string> columnas, List<object> values, string[] aliases, string? value)
    {
        string? campo = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }
        // Duplicates are detected by comparing the quoted column names without regard to case.
        if (columnas.Any(c => c.Equals(C(campo), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        columnas.Add(C(campo));
        values.Add(ParseNumberOrDbNull(value));
    }

    private static void AddInsertBool(HashSet<string> campos, List<string> columnas, List<object> values, string[] aliases, bool value)
    {
        string? campo = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }
        if (columnas.Any(c => c.Equals(C(campo), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        columnas.Add(C(campo));
        values.Add(value);
    }

    /// <summary>
    /// Treats dots as thousands separators and a comma as the decimal mark. For example, "1.234,56"
    /// becomes "1234.56" and parses to 1234.56, and "12.5" becomes "125". NumberStyles.Any also
    /// accepts signs, spaces and currency symbols. Text that still fails to parse is returned
    /// trimmed, with its original dots and commas, for the database to accept or reject.
    /// </summary>
    private static object ParseNumberOrDbNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DBNull.Value;
        string texto = value.Trim().Replace(".", "").Replace(",", ".");
        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal numero))
        {
            return numero;
        }

        // Si no es un número válido, se devuelve el texto tal cual.
        return value.Trim();
    }

    /// <summary>
    /// Returns the matching alias as written, not the database's spelling. It throws, naming every
    /// alias tried, when none exists; callers use it only for columns they cannot work without.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        string? encontrado = aliases.FirstOrDefault(alias => campos.Contains(alias));
        if (string.IsNullOrWhiteSpace(encontrado))
        {
            throw new InvalidOperationException("No se encontró ninguno de estos campos: " + string.Join(", ", aliases));
        }

        return encontrado;
    }

    /// <summary>
    /// Returns the engine's own spelling of the table when a case-insensitive match exists.
    /// Otherwise it returns the requested name unchanged, so a missing table shows up later as an
    /// empty column set or a query error.
    /// </summary>
    private static string ResolverTabla(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection).FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            ?? tableName;
    }

    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        // El HashSet ignora mayúsculas/minúsculas, así que las búsquedas por nombre funcionan con cualquier motor.
        return DbEngineHelper.ObtenerColumnasTabla(connection, tableName).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static void AgregarParametro(DbCommand command, int indice, object? value)
    {
        // Null becomes DBNull so the provider receives a database null. The parameter name is
        // built from the same index that Placeholder uses for the SQL text.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice), value ?? DBNull.Value);
    }

    /// <summary>
    /// Reads the whole current row as text for the change summary. Any failure, or a missing row,
    /// returns an empty dictionary. In that case every non-blank new value appears in the summary
    /// as changed from ''.
    /// </summary>
    private static Dictionary<string, string?> LeerValoresAntiguos(DbConnection connection, string tableName, string campoCodigo, string codigo)
    {
        var resultado = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string sql = $"SELECT * FROM {C(tableName)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            AgregarParametro(command, 1, codigo.Trim());
            using DbDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    object value = reader.GetValue(i);
                    // Values are converted with the invariant culture, so numbers use a dot as
                    // decimal mark, the form that NormalizarValorParaComparar parses.
                    resultado[name] = value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }
        catch { }
        return resultado;
    }

    private static string ExtraerNombreColumna(string clausulaSet)
    {
        // Takes everything before the first " = " of a SET clause built by AddText, AddNumber or
        // AddBool. For example, a clause beginning "[Nombre] = " yields "Nombre" once the brackets
        // are trimmed.
        int idx = clausulaSet.IndexOf(" = ", StringComparison.Ordinal);
        string columna = idx >= 0 ? clausulaSet.Substring(0, idx) : clausulaSet;
        // Strips bracket, double-quote and backtick characters from both ends, so the bare name
        // can be looked up in the snapshot dictionary.
        return columna.Trim().Trim('[', ']', '"', '`');
    }

    /// <summary>
    /// Normaliza un valor para comparar valores antiguos con nuevos sin falsos positivos por formato.
    /// Por qué: en BD los numéricos pueden llegar como "0.0000000000" o "100.0000000000" mientras el nuevo valor llega como "0"/"100". Además, los booleanos pueden venir como "True"/"False" o "-1"/"0". Sin normalizar, la diferencia de texto se contaría como modificación real en la vitácora.
    /// </summary>
    private static string NormalizarValorParaComparar(string? valor)
    {
        // Null, empty and whitespace all compare as "", so changing NULL to a blank field is not
        // reported as a change.
        if (string.IsNullOrWhiteSpace(valor)) return "";
        string v = valor.Trim();
        // Números: decimal invariante (300 == 300.0000).
        if (decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal num))
            return num.ToString(CultureInfo.InvariantCulture);
        // Booleanos: "True"/"False" o Access "-1"/"0": todos a 1/0.
        if (bool.TryParse(v, out bool b)) return b ? "1" : "0";
        if (v == "-1") return "1";
        return v;
    }

    private static string ConstruirDiffCliente(Dictionary<string, string?> valoresAntiguos, List<string> sets, List<object> values)
    {
        // Depends on sets and values being in step. Entry i of each must describe the same column,
        // which the Add helpers guarantee.
        var partes = new List<string>();
        // Por qué: cada línea lleva el valor antiguo y el nuevo de cada campo modificado.
        for (int i = 0; i < sets.Count; i++)
        {
            string col = ExtraerNombreColumna(sets[i]);
            // The snapshot dictionary ignores case, so the alias spelling from the SET clause
            // still finds the column as the engine named it.
            string? antiguo = valoresAntiguos.TryGetValue(col, out var val) ? val : null;
            object vNuevo = values[i];
            // Null and DBNull both render as "", matching how a missing old value is normalised.
            string? nuevo = vNuevo is null or DBNull ? "" : Convert.ToString(vNuevo, CultureInfo.InvariantCulture) ?? "";
            // The comparison ignores case, so a change that only alters letter case is not logged.
            // Changed fields are written as "Col: 'old' → 'new'" and joined with "; ".
            if (!string.Equals(NormalizarValorParaComparar(antiguo), NormalizarValorParaComparar(nuevo), StringComparison.OrdinalIgnoreCase))
                partes.Add($"{col}: '{antiguo}' → '{nuevo}'");
        }
        return string.Join("; ", partes);
    }

    private static void RegistrarModificacionClienteSiCambios(string codigo, string diffTexto)
    {
        // An empty summary means no field changed, so no audit entry is written.
        if (string.IsNullOrWhiteSpace(diffTexto)) return;
        // Failures while logging are swallowed, so the update that has already run is kept and no
        // error reaches the caller.
        try
        {
            // ENTIDAD "13" = CLIENTES en VitacoraEntidad.
            new SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository()
                .RegistrarEntidad(SolvaDor.Modules.Documentos.Repositories.VitacoraAccion.Modificacion, "13", "Modificación de Cliente " + codigo + ": " + diffTexto);
        }
        catch { }
    }
}
