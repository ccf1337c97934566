/*
 * Reads and writes the tax-form settings and the history of generated declarations in the company
 * database, and reads the sales and purchase invoices and the cash paid per customer or supplier.
 * The class holds no state: each public method opens and disposes its own connection from
 * AppSession, creating the settings or history table first when it needs one. Queries go through
 * Ejecutar, which returns every row as a case-insensitive dictionary of column name to value.
 * First, FirstDate, FirstDecimal and FirstBool then turn those values into typed fields, trying
 * several alternative column names in order. SQL is written with `?` marks and Access-style TOP,
 * and is adapted to the active engine through DbEngineHelper.NumerarPlaceholders and ConTope.
 */
using System.Data;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Repositories;

/// <summary>
/// Has no fields. Tables and columns of the invoice and receipt tables are looked up in the schema
/// on every call, so a database lacking optional columns still returns data rather than failing.
/// </summary>
public sealed class AccessModelosHaciendaRepository
{
    /// <summary>
    /// The settings table is used as a single row: CargarConfiguracion reads only the first row,
    /// and GuardarConfiguracion inserts only when the table is empty.
    /// </summary>
    private const string TablaConfig = "ModelosHaciendaConfig";
    private const string TablaHistorial = "ModelosHaciendaDeclaraciones";

    // Nombres de tablas y campos entre las comillas del motor correspondiente, para que sirvan
    // tanto si la base es Access (`[...]`) como PostgreSQL (`"..."`).
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    // Limita el número de filas de una consulta. Access usa TOP N al principio; PostgreSQL, LIMIT N
    // al final.
    private static string ConTope(string sqlConTopN, int n)
        => DbEngineHelper.EsPostgres
            ? sqlConTopN.Replace($"SELECT TOP {n} ", "SELECT ") + $" LIMIT {n}"
            : sqlConTopN;

    /// <summary>
    /// Creates the settings table if it is missing, then maps its first row. Null or absent columns
    /// come back as "" (and false for EmpresaSinActividad), because First returns "" when no alias
    /// has a value.
    /// </summary>
    public ModelosHaciendaConfiguracion CargarConfiguracion()
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablaConfig(connection);

        // With Access the text stays "SELECT TOP 1 * FROM [ModelosHaciendaConfig]"; with
        // PostgreSQL ConTope turns it into `SELECT * FROM "ModelosHaciendaConfig" LIMIT 1`.
        var rows = Ejecutar(connection, ConTope($"SELECT TOP 1 * FROM {C(TablaConfig)}", 1), []);
        var config = new ModelosHaciendaConfiguracion();
        // An empty table yields a configuration with the class's default values, so callers always
        // receive an object.
        if (rows.Count == 0)
        {
            return config;
        }

        var row = rows[0];
        config.PersonaContacto = First(row, "PersonaContacto");
        config.TelefonoContacto = First(row, "TelefonoContacto");
        config.NifRepresentante = First(row, "NifRepresentante");
        config.SeccionDesde = First(row, "SeccionDesde");
        config.SeccionHasta = First(row, "SeccionHasta");
        config.CodigoClienteTiques = First(row, "CodigoClienteTiques");
        config.CodigoProveedorTiques = First(row, "CodigoProveedorTiques");
        config.EmpresaSinActividad = FirstBool(row, "EmpresaSinActividad");
        config.RutaExportacion = First(row, "RutaExportacion");
        return config;
    }

    /// <summary>
    /// Works as an upsert of the single settings row. The UPDATE carries no WHERE, so it writes
    /// every row, which is the single row kept by inserting only into an empty table.
    /// </summary>
    public void GuardarConfiguracion(ModelosHaciendaConfiguracion config)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablaConfig(connection);
        // Existence is checked by reading at most one Id; any row counts, whatever its values.
        var exists = Ejecutar(connection, ConTope($"SELECT TOP 1 {C("Id")} FROM {C(TablaConfig)}", 1), []).Count > 0;
        var sql = exists
            ? $"UPDATE {C(TablaConfig)} SET {C("PersonaContacto")}=?, {C("TelefonoContacto")}=?, {C("NifRepresentante")}=?, {C("SeccionDesde")}=?, {C("SeccionHasta")}=?, {C("CodigoClienteTiques")}=?, {C("CodigoProveedorTiques")}=?, {C("EmpresaSinActividad")}=?, {C("RutaExportacion")}=?"
            : $"INSERT INTO {C(TablaConfig)} ({C("PersonaContacto")}, {C("TelefonoContacto")}, {C("NifRepresentante")}, {C("SeccionDesde")}, {C("SeccionHasta")}, {C("CodigoClienteTiques")}, {C("CodigoProveedorTiques")}, {C("EmpresaSinActividad")}, {C("RutaExportacion")}) VALUES (?,?,?,?,?,?,?,?,?)";
        using var command = connection.CreateCommand();
        // Parameters are bound by position 1 to 9. That order must follow the `?` marks, and both
        // the UPDATE and the INSERT list the columns in the same order, so one set of bindings
        // serves either statement.
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        // Null strings are stored as "" rather than NULL, so a reload through First gives the same
        // empty text either way.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), config.PersonaContacto ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), config.TelefonoContacto ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(3), config.NifRepresentante ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(4), config.SeccionDesde ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(5), config.SeccionHasta ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(6), config.CodigoClienteTiques ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(7), config.CodigoProveedorTiques ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(8), config.EmpresaSinActividad);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(9), config.RutaExportacion ?? "");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the settings table only when the schema lists no table with that name, compared
    /// case-insensitively. An existing table is never altered, so a new column must be added to
    /// both DDL texts and to the read and write lists by hand.
    /// </summary>
    private static void AsegurarTablaConfig(System.Data.Common.DbConnection connection)
    {
        if (ExisteTabla(connection, TablaConfig))
        {
            return;
        }

        // Both statements define the same columns with the types of each engine (SERIAL/COUNTER
        // for the key, BOOLEAN/YESNO for the flag), keeping the same text lengths.
        var sql = DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"ModelosHaciendaConfig\" (\r\n                \"Id\" SERIAL PRIMARY KEY,\r\n                \"PersonaContacto\" VARCHAR(40),\r\n                \"TelefonoContacto\" VARCHAR(20),\r\n                \"NifRepresentante\" VARCHAR(20),\r\n                \"SeccionDesde\" VARCHAR(10),\r\n                \"SeccionHasta\" VARCHAR(10),\r\n                \"CodigoClienteTiques\" VARCHAR(20),\r\n                \"CodigoProveedorTiques\" VARCHAR(20),\r\n                \"EmpresaSinActividad\" BOOLEAN,\r\n                \"RutaExportacion\" VARCHAR(255)\r\n            )"
            : "CREATE TABLE [ModelosHaciendaConfig] (\r\n                [Id] COUNTER PRIMARY KEY,\r\n                [PersonaContacto] TEXT(40),\r\n                [TelefonoContacto] TEXT(20),\r\n                [NifRepresentante] TEXT(20),\r\n                [SeccionDesde] TEXT(10),\r\n                [SeccionHasta] TEXT(10),\r\n                [CodigoClienteTiques] TEXT(20),\r\n                [CodigoProveedorTiques] TEXT(20),\r\n                [EmpresaSinActividad] YESNO,\r\n                [RutaExportacion] TEXT(255)\r\n            )";
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
        // Reached only right after the CREATE has run. CatalogoDeLaBaseDatos is told to forget
        // this database, keyed by its connection string.
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    /// <summary>
    /// A null or blank modelo returns the whole history; otherwise only rows whose Modelo equals
    /// it. The newest generation date comes first in both cases.
    /// </summary>
    public List<DeclaracionGenerada> ObtenerHistorial(string? modelo = null)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablaHistorial(connection);

        var sql = $"SELECT * FROM {C(TablaHistorial)}";
        List<object?> parameters = [];
        if (!string.IsNullOrWhiteSpace(modelo))
        {
            sql += $" WHERE {C("Modelo")} = ?";
            parameters.Add(modelo);
        }
        sql += $" ORDER BY {C("FechaGeneracion")} DESC";
        // Id and NumRegistros pass through FirstDecimal and a cast to int, so a missing value
        // becomes 0. A missing or unparsable FechaGeneracion is replaced by the time of reading.
        return Ejecutar(connection, sql, parameters).Select(fila => new DeclaracionGenerada
        {
            Id = (int)FirstDecimal(fila, "Id"),
            Modelo = First(fila, "Modelo"),
            Ejercicio = First(fila, "Ejercicio"),
            Periodo = First(fila, "Periodo"),
            Tipo = First(fila, "Tipo"),
            NumeroDeclaracion = First(fila, "NumeroDeclaracion"),
            NumeroComplementaSustituye = First(fila, "NumeroComplementaSustituye"),
            FechaGeneracion = FirstDate(fila, "FechaGeneracion") ?? DateTime.Now,
            NumRegistros = (int)FirstDecimal(fila, "NumRegistros"),
            ImporteTotal = FirstDecimal(fila, "ImporteTotal"),
            RutaFichero = First(fila, "RutaFichero")
        }).ToList();
    }

    /// <summary>
    /// Each call inserts a new row, so saving the same declaration twice stores it twice. Id is not
    /// written: the database assigns it through SERIAL or COUNTER.
    /// </summary>
    public void GuardarDeclaracion(DeclaracionGenerada declaracion)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablaHistorial(connection);
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders($"INSERT INTO {C(TablaHistorial)} ({C("Modelo")}, {C("Ejercicio")}, {C("Periodo")}, {C("Tipo")}, {C("NumeroDeclaracion")}, {C("NumeroComplementaSustituye")}, {C("FechaGeneracion")}, {C("NumRegistros")}, {C("ImporteTotal")}, {C("RutaFichero")}) VALUES (?,?,?,?,?,?,?,?,?,?)");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), declaracion.Modelo);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), declaracion.Ejercicio);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(3), declaracion.Periodo);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(4), declaracion.Tipo);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(5), declaracion.NumeroDeclaracion);
        // Only NumeroComplementaSustituye and RutaFichero are coalesced to ""; the other texts are
        // passed as they are.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(6), declaracion.NumeroComplementaSustituye ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(7), declaracion.FechaGeneracion);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(8), declaracion.NumRegistros);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(9), declaracion.ImporteTotal);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(10), declaracion.RutaFichero ?? "");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the row with this Id. The affected-row count is ignored, so an unknown Id removes
    /// nothing and raises no error.
    /// </summary>
    public void EliminarDeclaracion(int id)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablaHistorial(connection);
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders($"DELETE FROM {C(TablaHistorial)} WHERE {C("Id")} = ?");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same pattern as AsegurarTablaConfig. Modelo, Ejercicio and Periodo are limited to 5, 4 and 4
    /// characters in the DDL below.
    /// </summary>
    private static void AsegurarTablaHistorial(System.Data.Common.DbConnection connection)
    {
        if (ExisteTabla(connection, TablaHistorial))
        {
            return;
        }

        var sql = DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"ModelosHaciendaDeclaraciones\" (\r\n                \"Id\" SERIAL PRIMARY KEY,\r\n                \"Modelo\" VARCHAR(5),\r\n                \"Ejercicio\" VARCHAR(4),\r\n                \"Periodo\" VARCHAR(4),\r\n                \"Tipo\" VARCHAR(20),\r\n                \"NumeroDeclaracion\" VARCHAR(20),\r\n                \"NumeroComplementaSustituye\" VARCHAR(20),\r\n                \"FechaGeneracion\" TIMESTAMP,\r\n                \"NumRegistros\" INTEGER,\r\n                \"ImporteTotal\" NUMERIC(18,2),\r\n                \"RutaFichero\" VARCHAR(255)\r\n            )"
            : "CREATE TABLE [ModelosHaciendaDeclaraciones] (\r\n                [Id] COUNTER PRIMARY KEY,\r\n                [Modelo] TEXT(5),\r\n                [Ejercicio] TEXT(4),\r\n                [Periodo] TEXT(4),\r\n                [Tipo] TEXT(20),\r\n                [NumeroDeclaracion] TEXT(20),\r\n                [NumeroComplementaSustituye] TEXT(20),\r\n                [FechaGeneracion] DATETIME,\r\n                [NumRegistros] LONG,\r\n                [ImporteTotal] CURRENCY,\r\n                [RutaFichero] TEXT(255)\r\n            )";
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    /// <summary>
    /// For sales, invoices whose NumSerieFactura appears among the replaced tickets are dropped.
    /// </summary>
    public List<FacturaFiscal> ObtenerFacturasVenta(DateTime fechaDesde, DateTime fechaHasta, string seccionDesde, string seccionHasta)
    {
        return ObtenerFacturas("VenFacturas", "CodCliente", fechaDesde, fechaHasta, seccionDesde, seccionHasta,
            dejarFueraLosTicketsSustituidos: true);
    }

    /// <summary>
    /// Purchases go through the same reader with no ticket exclusion.
    /// </summary>
    public List<FacturaFiscal> ObtenerFacturasCompra(DateTime fechaDesde, DateTime fechaHasta, string seccionDesde, string seccionHasta)
    {
        return ObtenerFacturas("ComFacturas", "CodProveedor", fechaDesde, fechaHasta, seccionDesde, seccionHasta,
            dejarFueraLosTicketsSustituidos: false);
    }

    /// <summary>
    /// Returns an empty list when the table or its column list cannot be found. Every filter is
    /// optional and depends on which columns the table actually has.
    /// </summary>
    private static List<FacturaFiscal> ObtenerFacturas(string tabla, string campoTercero, DateTime fechaDesde, DateTime fechaHasta, string seccionDesde, string seccionHasta, bool dejarFueraLosTicketsSustituidos = false)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var table = ResolverTabla(connection, tabla);
        if (string.IsNullOrEmpty(table))
        {
            return [];
        }
        var fields = ObtenerCampos(connection, table);
        if (fields.Count == 0)
        {
            return [];
        }
        // The fallback name is built by replacing the first three characters: "CodCliente"[3..] is
        // "Cliente", giving "CodigoCliente"; for "CodProveedor" it gives "CodigoProveedor". If
        // neither column exists, ResolverCampo throws.
        var codigoTercero = ResolverCampo(fields, campoTercero, "Codigo" + campoTercero[3..]);
        // FechaFactura is preferred over Fecha. When neither exists, no date filter is added and
        // invoices of every date are returned.
        var campoFecha = ResolverCampoOpcional(fields, "FechaFactura", "Fecha");
        var campoSeccion = ResolverCampoOpcional(fields, "Seccion", "Sección");
        var filtros = new List<string>();
        var parameters = new List<object?>();
        // Both bounds are truncated to midnight and are inclusive, and they are added in the same
        // order as their `?` marks.
        if (campoFecha != null)
        {
            filtros.Add($"{C(campoFecha)} >= ?");
            parameters.Add(fechaDesde.Date);
            filtros.Add($"{C(campoFecha)} <= ?");
            parameters.Add(fechaHasta.Date);
        }
        // Sections are compared as trimmed text, and a blank bound leaves that side open. With
        // desde "02" and hasta "", only `Seccion >= '02'` is applied. If the table has no section
        // column, both bounds are ignored.
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccionDesde))
        {
            filtros.Add($"{C(campoSeccion)} >= ?");
            parameters.Add(seccionDesde.Trim());
        }
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccionHasta))
        {
            filtros.Add($"{C(campoSeccion)} <= ?");
            parameters.Add(seccionHasta.Trim());
        }
        var sql = $"SELECT * FROM {C(table)}";
        if (filtros.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", filtros);
        }
        var rows = Ejecutar(connection, sql, parameters);

        // Las facturas simplificadas ampliadas de una venta registrada como «Ticket (sustituye)» no
        // se reportan en los modelos 303/390: son el documento de trabajo del que sale el apunte de
        // ventas, y el programa ya declara ese asiento. Si se reportaran también, el importe
        // aparecería dos veces.
        var ticketsDeclarados = dejarFueraLosTicketsSustituidos
            ? new AccessSustitucionesRepository().NumerosDeTicketsSustituidos()
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Rows with an empty NumSerieFactura are never excluded. For purchases the set is always
        // empty, so the check is skipped entirely.
        var resultado = new List<FacturaFiscal>(rows.Count);
        foreach (var row in rows)
        {
            if (ticketsDeclarados.Count > 0)
            {
                var serie = First(row, "NumSerieFactura");
                if (serie.Length > 0 && ticketsDeclarados.Contains(serie))
                {
                    continue;
                }
            }
            // Each field takes the first listed alias that has a non-null value. A row with
            // NFactura 123 and no NumFactura gives NumFactura "123". Absent columns give "", 0 or
            // false, and Fecha falls back to fechaDesde. Iva1, RE1 hold percentages, while TIva1,
            // TRE1 hold the amounts.
            resultado.Add(new FacturaFiscal
            {
                CodTercero = First(row, codigoTercero),
                NombreFiscal = First(row, "NombreFiscal", "NombreCliente", "NombreProveedor", "RazonSocial"),
                Nif = First(row, "NIF", "CIF"),
                TipoNif = First(row, "TipoNif"),
                NumFactura = First(row, "NumFactura", "NFactura", "NOrden"),
                Seccion = First(row, "Seccion", "Sección"),
                Fecha = FirstDate(row, "FechaFactura", "Fecha") ?? fechaDesde,
                CodigoPostal = First(row, "CodigoPostal", "CodPostal"),
                CodProvincia = First(row, "Provincia", "CodProvincia"),
                CodPais = First(row, "Pais", "CodPais"),
                Rectificativa = FirstBool(row, "Rectificativa"),
                ClaveRectificativa = First(row, "ClaveRectificativa"),
                IvaNoDeducible = ReglasIvaNoDeducible.NoDeduce(First(row, "IvaNoDeducible")),
                Comunitario = FirstBool(row, "Comunitario", "IntraComunitario", "Intracomunitario"),
                ExtraComunitario = FirstBool(row, "ExtraComunitario"),
                SujetoPasivo = FirstBool(row, "SujetoPasivo"),
                CodFormaPago = First(row, "CodFormaPago"),
                BaseImponible1 = FirstDecimal(row, "BaseImponible1"),
                PorcIva1 = FirstDecimal(row, "Iva1"),
                CuotaIva1 = FirstDecimal(row, "TIva1"),
                PorcRe1 = FirstDecimal(row, "RE1"),
                CuotaRe1 = FirstDecimal(row, "TRE1"),
                BaseImponible2 = FirstDecimal(row, "BaseImponible2"),
                PorcIva2 = FirstDecimal(row, "Iva2"),
                CuotaIva2 = FirstDecimal(row, "TIva2"),
                PorcRe2 = FirstDecimal(row, "RE2"),
                CuotaRe2 = FirstDecimal(row, "TRE2"),
                BaseImponible3 = FirstDecimal(row, "BaseImponible3"),
                PorcIva3 = FirstDecimal(row, "Iva3"),
                CuotaIva3 = FirstDecimal(row, "TIva3"),
                PorcRe3 = FirstDecimal(row, "RE3"),
                CuotaRe3 = FirstDecimal(row, "TRE3"),
                Total = FirstDecimal(row, "Total"),
                TotalIrpf = FirstDecimal(row, "TIRPF", "TotalIRPF"),
                TipoOperacion347 = First(row, "TipoOperacion347")
            });
        }
        return resultado;
    }

    /// <summary>
    /// Builds a map from customer or supplier code to cash amount. It returns an empty map when a
    /// table or a header date or entry column is missing. A missing column in Apuntes, or a missing
    /// third-party code column, makes ResolverCampo throw instead.
    /// </summary>
    public Dictionary<string, decimal> ObtenerEfectivoPorTercero(bool esCliente, DateTime fechaDesde, DateTime fechaHasta)
    {
        var resultado = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // Receipts are read from VenRecibos for customers and from ComRecibos for suppliers.
        var tablaCabecera = ResolverTabla(connection, esCliente ? "VenRecibos" : "ComRecibos");
        var tablaApuntes = ResolverTabla(connection, "Apuntes");
        if (string.IsNullOrEmpty(tablaCabecera) || string.IsNullOrEmpty(tablaApuntes))
        {
            return resultado;
        }
        var camposCabecera = ObtenerCampos(connection, tablaCabecera);
        var camposApuntes = ObtenerCampos(connection, tablaApuntes);
        if (camposCabecera.Count == 0 || camposApuntes.Count == 0)
        {
            return resultado;
        }

        var tercero = ResolverCampo(camposCabecera, esCliente ? "CodCliente" : "CodProveedor");
        var fechaCabecera = ResolverCampoOpcional(camposCabecera, "FechaAsiento");
        var asiento = ResolverCampoOpcional(camposCabecera, "Asiento");
        if (fechaCabecera == null || asiento == null)
        {
            return resultado;
        }
        var cuenta = ResolverCampo(camposApuntes, "CodCuenta");
        var importeDebe = ResolverCampo(camposApuntes, "CantidadD");
        var importeHaber = ResolverCampo(camposApuntes, "CantidadH");
        var fechaApunte = ResolverCampo(camposApuntes, "FechaAsiento");
        var asientoApunte = ResolverCampo(camposApuntes, "Asiento");

        // El efectivo sale de los apuntes de caja (cuentas 570...) que cuelgan de los recibos.
        var sql = $@"
            SELECT r.{C(tercero)} AS Tercero, SUM(a.{C(importeDebe)} + a.{C(importeHaber)}) AS Efectivo
            FROM {C(tablaCabecera)} r INNER JOIN {C(tablaApuntes)} a
                ON r.{C(fechaCabecera)} = a.{C(fechaApunte)} AND r.{C(asiento)} = a.{C(asientoApunte)}
            WHERE a.{C(cuenta)} >= '570' AND a.{C(cuenta)} < '571'
                AND r.{C(fechaCabecera)} >= ? AND r.{C(fechaCabecera)} <= ?
            GROUP BY r.{C(tercero)}";
        // The SQL joins each receipt to the entries with the same date and entry number. It keeps
        // accounts whose code falls textually in ['570','571'): "5700001" is kept, "571" and "57"
        // are not. It sums debit plus credit, so an entry of 100 on either side adds 100. The two
        // dates fill the two `?` marks in order.
        List<object?> parametros = [fechaDesde.Date, fechaHasta.Date];

        // Rows whose code is empty or blank are skipped. Because the map is case-insensitive, a
        // later group whose code differs only in case replaces the earlier amount.
        foreach (var row in Ejecutar(connection, sql, parametros))
        {
            var codigo = First(row, "Tercero");
            if (!string.IsNullOrWhiteSpace(codigo))
            {
                resultado[codigo] = FirstDecimal(row, "Efectivo");
            }
        }
        return resultado;
    }

    /// <summary>
    /// Reads the table list from the schema on each call and matches the name ignoring case.
    /// </summary>
    private static bool ExisteTabla(System.Data.Common.DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection)
            .Any(name => string.Equals(name, tableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the name as the schema stores it, so later quoting uses the table's real spelling.
    /// Returns "" when no table matches, which callers test for.
    /// </summary>
    private static string ResolverTabla(System.Data.Common.DbConnection connection, string nombre)
        => DbEngineHelper.ObtenerNombresTablas(connection).FirstOrDefault(n => n.Equals(nombre, StringComparison.OrdinalIgnoreCase)) ?? "";

    /// <summary>
    /// Column names are kept in a case-insensitive set, so an alias such as "nif" finds a column
    /// "NIF".
    /// </summary>
    private static HashSet<string> ObtenerCampos(System.Data.Common.DbConnection connection, string table)
        => new(DbEngineHelper.ObtenerColumnasTabla(connection, table).Keys, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first alias present in the set. When none is present, it throws an
    /// InvalidOperationException that lists every alias tried.
    /// </summary>
    private static string ResolverCampo(HashSet<string> fields, params string[] aliases)
    {
        var resultado = ResolverCampoOpcional(fields, aliases);
        if (resultado == null)
        {
            throw new InvalidOperationException("No se encontró campo: " + string.Join(", ", aliases));
        }
        return resultado;
    }

    /// <summary>
    /// Returns the alias text as the caller wrote it, trying the aliases in order. Returns null
    /// when none is present.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> fields, params string[] aliases)
    {
        return aliases.FirstOrDefault(alias => fields.Contains(alias));
    }

    /// <summary>
    /// Binds the parameters as 1..n in list order, sending null as DBNull. It reads every row into
    /// memory, storing DBNull columns as null. Keys ignore case, and a repeated column name keeps
    /// the last value.
    /// </summary>
    private static List<Dictionary<string, object?>> Ejecutar(System.Data.Common.DbConnection connection, string sql, List<object?> parameters)
    {
        var resultado = new List<Dictionary<string, object?>>();
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        var contador = 1;
        foreach (var parameter in parameters)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(contador++), parameter ?? DBNull.Value);
        }
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            resultado.Add(row);
        }
        return resultado;
    }

    /// <summary>
    /// Stops at the first alias that has a non-null value and returns its ToString text. Numbers
    /// and dates are therefore rendered in the current culture. Returns "" when no alias has a
    /// value.
    /// </summary>
    private static string First(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value != null)
            {
                return value.ToString() ?? "";
            }
        }
        return "";
    }

    /// <summary>
    /// A DateTime value is returned directly; any other value is parsed as text. An alias whose
    /// text does not parse is skipped and the next alias is tried, unlike First, which stops at the
    /// first non-null value.
    /// </summary>
    private static DateTime? FirstDate(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value != null)
            {
                if (value is DateTime date)
                {
                    return date;
                }
                if (DateTime.TryParse(value.ToString(), out var parsed))
                {
                    return parsed;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The current culture is tried first because First formats numbers with it; with a
    /// comma-decimal culture, 12.5 becomes "12,5" and parses back to 12.5. Invariant culture is
    /// tried next. Returns 0 when the column is missing or the text does not parse.
    /// </summary>
    private static decimal FirstDecimal(Dictionary<string, object?> row, params string[] names)
    {
        var text = First(row, names);
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var value))
        {
            return value;
        }
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return value;
        }
        return 0m;
    }

    /// <summary>
    /// bool.TryParse accepts "True" and "False" in any case. After that, "1", "-1", "Sí" and "Si"
    /// count as true. Anything else, including a missing column, is false.
    /// </summary>
    private static bool FirstBool(Dictionary<string, object?> row, params string[] names)
    {
        var text = First(row, names);
        if (bool.TryParse(text, out var value))
        {
            return value;
        }
        return text == "1" || text == "-1" || text.Equals("Sí", StringComparison.OrdinalIgnoreCase) ||
               text.Equals("Si", StringComparison.OrdinalIgnoreCase) || text.Equals("True", StringComparison.OrdinalIgnoreCase);
    }
}
