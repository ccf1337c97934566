/*
 * Reads and writes client and supplier receipts in the company database, with SQL that runs on
 * both Access and PostgreSQL. The esCliente flag picks the receipt table, the third-party table
 * and the third-party key column. Each call that reaches the database opens its own connection
 * from AppSession and resolves the real table name first. User values go in as numbered parameters
 * whose placeholders come from DbEngineHelper. Updates and deletes find a row by Seccion,
 * NumFactura, NumRecibo and the third-party code. BuscarReciboDirecto leaves its error or a
 * diagnostic text in two properties that keep their value until its next call. The multi-statement
 * writes (splitting a receipt, inserting a factura's receipts) run in one transaction and roll
 * back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data.Common;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Modules.Cartera.Models;

namespace SolvaDor.Modules.Cartera.Repositories;

/// <summary>Repositorio de efectos (recibos). Soporta Access y PostgreSQL.</summary>
public sealed class AccessReciboRepository
{
    /// <summary>
    /// Quotes an identifier for the current engine through DbEngineHelper.Comillas; the table and
    /// column names in the SQL below go through it.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);
    /// <summary>
    /// true selects VenRecibos, Clientes and CodCliente, false selects ComRecibos, Proveedores and
    /// CodProveedor. These three helpers must stay in step, because the queries join the receipt
    /// table to the third-party table on the same column name on both sides.
    /// </summary>
    private static string Tabla(bool esCliente) => esCliente ? "VenRecibos" : "ComRecibos";
    private static string TablaTercero(bool esCliente) => esCliente ? "Clientes" : "Proveedores";
    private static string CampoTercero(bool esCliente) => esCliente ? "CodCliente" : "CodProveedor";

    /// <summary>Resuelve el nombre real de la tabla (ej. Recibos o recibos segun el motor).</summary>
    private static string ResolverTabla(DbConnection cn, string nombre)
    {
        // Returns the name as the catalogue spells it, matched without case, so the quoted
        // identifier fits engines where quoting makes names case-sensitive, such as PostgreSQL. If
        // nothing matches, the requested name comes back unchanged.
        foreach (var n in DbEngineHelper.ObtenerNombresTablas(cn))
            if (n.Equals(nombre, StringComparison.OrdinalIgnoreCase)) return n;
        return nombre;
    }

    private static bool ExisteTabla(DbConnection cn, string nombre)
    {
        // Uses the same case-insensitive scan as ResolverTabla, as a guard. It lets read methods
        // return an empty or default result instead of querying a table that is not there.
        foreach (var n in DbEngineHelper.ObtenerNombresTablas(cn))
            if (n.Equals(nombre, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool CamposDisponibles(DbConnection cn, string tabla, params string[] campos)
    {
        // True only when every requested column exists in the table, compared without case; with
        // no column names given it returns true.
        var actuales = new HashSet<string>(DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var campo in campos)
            if (!actuales.Contains(campo)) return false;
        return true;
    }

    /// <summary>
    /// Builds one SELECT from the non-empty fields of filtro, with the conditions joined by AND.
    /// Results come ordered by the chosen date, then factura number, then receipt number. A missing
    /// receipts table gives an empty list.
    /// </summary>
    public List<ReciboDocumento> Buscar(bool esCliente, EfectosFiltro filtro)
    {
        var result = new List<ReciboDocumento>();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var tablaTipo = Tabla(esCliente);
        if (!ExisteTabla(cn, tablaTipo)) return result;

        var tabla = ResolverTabla(cn, tablaTipo);
        var tablaT = ResolverTabla(cn, TablaTercero(esCliente));
        var campoT = CampoTercero(esCliente);

        var where = new List<string>();
        var parametros = new List<object>();

        // Each filter adds its condition and its value together, and the placeholder is numbered
        // parametros.Count + 1 before the add, so placeholder n always matches list position n-1.
        // Example: with CodTercero and FechaDesde set and Seccion empty, they get placeholders 1
        // and 2 with no gap.
        if (!string.IsNullOrWhiteSpace(filtro.CodTercero))
        {
            where.Add("R." + C(campoT) + " = " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.CodTercero.Trim());
        }
        if (!string.IsNullOrWhiteSpace(filtro.Seccion))
        {
            where.Add("R." + C("Seccion") + " = " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.Seccion.Trim());
        }
        // PorFechaVencimiento switches both the date-range column and the first ORDER BY column
        // between due date and issue date.
        var campoFecha = filtro.PorFechaVencimiento ? "FechaVencimiento" : "FechaEmision";
        if (filtro.FechaDesde.HasValue)
        {
            where.Add("R." + C(campoFecha) + " >= " + DbEngineHelper.Placeholder(parametros.Count + 1));
            // Only the date part is sent, so each bound is midnight of that day.
            parametros.Add(filtro.FechaDesde.Value.Date);
        }
        if (filtro.FechaHasta.HasValue)
        {
            where.Add("R." + C(campoFecha) + " <= " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.FechaHasta.Value.Date);
        }
        if (filtro.SoloManuales.HasValue)
        {
            where.Add("R." + C("Manual") + " = " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.SoloManuales.Value);
        }
        if (!string.IsNullOrWhiteSpace(filtro.CodPago))
        {
            where.Add("R." + C("CodPago") + " = " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.CodPago.Trim());
        }
        if (!string.IsNullOrWhiteSpace(filtro.CodMoneda))
        {
            where.Add("R." + C("CodMoneda") + " = " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.CodMoneda.Trim());
        }
        // Both factura bounds are inclusive and compare the trimmed input against the column with
        // the column's own comparison rules.
        if (!string.IsNullOrWhiteSpace(filtro.NumFacturaDesde))
        {
            where.Add("R." + C("NumFactura") + " >= " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.NumFacturaDesde.Trim());
        }
        if (!string.IsNullOrWhiteSpace(filtro.NumFacturaHasta))
        {
            where.Add("R." + C("NumFactura") + " <= " + DbEngineHelper.Placeholder(parametros.Count + 1));
            parametros.Add(filtro.NumFacturaHasta.Trim());
        }
        // EstadoCobroPago 0 keeps only receipts that are not contabilizado and 1 keeps only
        // contabilizado ones; any other value adds no condition. EstadoImpresion works the same
        // way on Emitido.
        if (filtro.EstadoCobroPago == 0) where.Add("R." + C("Contabilizado") + " = False");
        else if (filtro.EstadoCobroPago == 1) where.Add("R." + C("Contabilizado") + " = True");
        if (filtro.EstadoImpresion == 0) where.Add("R." + C("Emitido") + " = False");
        else if (filtro.EstadoImpresion == 1) where.Add("R." + C("Emitido") + " = True");

        // El nombre del tercero: NombreFiscal si está informado; si no, el Nombre.
        var expNombre = DbEngineHelper.EsPostgres
            ? $"CASE WHEN T.{C("NombreFiscal")} IS NOT NULL AND T.{C("NombreFiscal")} <> '' THEN T.{C("NombreFiscal")} ELSE T.{C("Nombre")} END"
            : $"IIF(T.{C("NombreFiscal")} IS NOT NULL AND T.{C("NombreFiscal")} <> '', T.{C("NombreFiscal")}, T.{C("Nombre")})";

        // The LEFT JOIN keeps receipts whose third party is missing from Clientes or Proveedores;
        // their NombreF and NifTercero come back null, and Leer turns them into empty strings. R.*
        // brings every receipt column, and Leer picks them by name.
        var sql = $@"SELECT {expNombre} AS {C("NombreF")},
                                R.*, T.{C("NIF")} AS {C("NifTercero")}
                         FROM {C(tabla)} AS R LEFT JOIN {C(tablaT)} AS T ON R.{C(campoT)} = T.{C(campoT)}";
        // With no active filter the query returns the whole table.
        if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
        sql += $" ORDER BY R.{C(campoFecha)}, R.{C("NumFactura")}, R.{C("NumRecibo")}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // Values are bound in list order under the name for the same number, so SQL placeholders
        // and parameter names line up; null values are sent as DBNull.Value.
        for (int i = 0; i < parametros.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parametros[i] ?? DBNull.Value);

        // A DbException while executing or reading stops the loop without propagating. The rows
        // read so far, often none, are returned.
        try
        {
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) result.Add(Leer(rd, campoT));
        }
        catch (DbException) { /* tabla Recibos sin datos o sin esquema: lista vacia */ }
        return result;
    }

    /// <summary>
    /// Recibos por factura: para un cliente/proveedor concreto, los recibos NO contabilizados que correspondan a alguna de las facturas indicadas (sección+nº de factura).
    /// Si no encuentra nada sin que haya fallado la consulta, deja un texto de diagnóstico en UltimoDiagnosticoReciboDirecto.
    /// </summary>
    public List<ReciboDocumento> BuscarReciboDirecto(bool esCliente, string codTercero, IReadOnlyList<(string Seccion, string NumFactura)> facturas)
    {
        // An empty factura list returns before the connection or the two status properties are
        // touched, so they still hold the previous call's values. The same happens when the
        // receipts table does not exist.
        var result = new List<ReciboDocumento>();
        if (facturas.Count == 0) return result;

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var tablaTipo = Tabla(esCliente);
        if (!ExisteTabla(cn, tablaTipo))
        {
            return result;
        }

        var tabla = ResolverTabla(cn, tablaTipo);
        var tablaT = ResolverTabla(cn, TablaTercero(esCliente));
        var campoT = CampoTercero(esCliente);

        var where = new List<string>();
        var parametros = new List<object>();

        where.Add("R." + C(campoT) + " = " + DbEngineHelper.Placeholder(parametros.Count + 1));
        // The third-party code is always parameter 1, so the factura conditions start at
        // placeholder 2.
        parametros.Add(codTercero.Trim());

        // Compara sección y nº de factura como texto: CStr en Access, CAST(... AS TEXT) en PostgreSQL.
        static string CastTexto(string expresion) => DbEngineHelper.EsPostgres
            ? "CAST(" + expresion + " AS TEXT)"
            : "CStr(" + expresion + ")";

        // Builds one OR group with an entry for each requested factura. A factura without a
        // section matches its number in any section; one with a section must match both number and
        // section. The trimmed input is compared against the column converted to text.
        var condFacturas = new List<string>();
        foreach (var f in facturas)
        {
            if (string.IsNullOrWhiteSpace(f.Seccion))
            {
                condFacturas.Add($"({CastTexto("R." + C("NumFactura"))} = {DbEngineHelper.Placeholder(parametros.Count + 1)})");
                parametros.Add(f.NumFactura.Trim());
            }
            else
            {
                // Count + 1 and Count + 2 are both computed before either value is added, and the
                // values are then added in that order, NumFactura before Seccion. Example: with
                // the tercero at 1, a first factura with a section uses 2 and 3, and a next one
                // without a section uses 4.
                condFacturas.Add($"({CastTexto("R." + C("NumFactura"))} = {DbEngineHelper.Placeholder(parametros.Count + 1)} AND {CastTexto("R." + C("Seccion"))} = {DbEngineHelper.Placeholder(parametros.Count + 2)})");
                parametros.Add(f.NumFactura.Trim());
                parametros.Add(f.Seccion.Trim());
            }
        }
        where.Add("(" + string.Join(" OR ", condFacturas) + ")");
        where.Add("R." + C("Contabilizado") + " = False");

        var expNombre = DbEngineHelper.EsPostgres
            ? $"CASE WHEN T.{C("NombreFiscal")} IS NOT NULL AND T.{C("NombreFiscal")} <> '' THEN T.{C("NombreFiscal")} ELSE T.{C("Nombre")} END"
            : $"IIF(T.{C("NombreFiscal")} IS NOT NULL AND T.{C("NombreFiscal")} <> '', T.{C("NombreFiscal")}, T.{C("Nombre")})";

        // Unlike in Buscar, the WHERE here is never empty: the tercero condition, the factura OR
        // group and the not-contabilizado condition are always present.
        var sql = $@"SELECT {expNombre} AS {C("NombreF")},
                                R.*, T.{C("NIF")} AS {C("NifTercero")}
                         FROM {C(tabla)} AS R LEFT JOIN {C(tablaT)} AS T ON R.{C(campoT)} = T.{C(campoT)}
                         WHERE " + string.Join(" AND ", where) + $" ORDER BY R.{C("NumFactura")}, R.{C("NumRecibo")}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < parametros.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parametros[i] ?? DBNull.Value);

        // The error property is cleared just before the query runs and set from the DbException
        // message if executing or reading fails; rows read before the failure stay in the result.
        UltimoErrorReciboDirecto = null;
        try
        {
            // The reader lives only inside this try block, so it is disposed before
            // ConstruirDiagnostico runs another command on the same open connection.
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) result.Add(Leer(rd, campoT));
        }
        catch (DbException ex) { UltimoErrorReciboDirecto = ex.Message; }

        // Si no se ha encontrado nada y la consulta no ha fallado, se explica por qué.
        UltimoDiagnosticoReciboDirecto = result.Count == 0 && UltimoErrorReciboDirecto is null
            ? ConstruirDiagnostico(cn, tabla, campoT, codTercero, facturas)
            : null;

        return result;
    }

    /// <summary>Error de la última llamada a BuscarReciboDirecto, si la consulta falló en lugar de no encontrar nada (null si fue bien).</summary>
    public string? UltimoErrorReciboDirecto { get; private set; }

    /// <summary>
    /// Texto diagnóstico cuando BuscarReciboDirecto no encuentra nada y la consulta no ha fallado: indica si las facturas pedidas tienen recibo en la tabla
    /// y lista los recibos que existen para ese cliente/proveedor (máx. 25), para poder ver por qué no coinciden.
    /// </summary>
    public string? UltimoDiagnosticoReciboDirecto { get; private set; }

    /// <summary>
    /// Builds the text shown when BuscarReciboDirecto finds nothing. One query lists up to 25
    /// receipts of the third party in whatever order the engine returns them, and the requested
    /// facturas are then matched against those rows in memory. If that query fails, the text
    /// carries its error message instead of the rows, and no verdict lines are written.
    /// </summary>
    private static string ConstruirDiagnostico(DbConnection cn, string tablaR, string campoTercero, string codTercero, IReadOnlyList<(string Seccion, string NumFactura)> facturas)
    {
        var texto = new StringBuilder();
        var filas = new List<(string NumFactura, string Seccion, bool Contabilizado, decimal NumRecibo, decimal Importe)>();
        string? errorConsulta = null;
        try
        {
            // Access limits rows with TOP before the column list and PostgreSQL with LIMIT at the
            // end; each engine gets its own form and an empty string for the other.
            var top = DbEngineHelper.EsPostgres ? "" : "TOP 25 ";
            var limit = DbEngineHelper.EsPostgres ? " LIMIT 25" : "";
            var sqlFilas = $"SELECT {top}{C("NumFactura")}, {C("Seccion")}, {C("Contabilizado")}, {C("NumRecibo")}, {C("Importe")} FROM {C(tablaR)}" +
                           $" WHERE {C(campoTercero)} = {DbEngineHelper.Placeholder(1)}{limit}";
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sqlFilas;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero.Trim());
            using var rd = cmd.ExecuteReader();
            // Rows are read through the tolerant Get helpers, so a null or absent column becomes
            // an empty string, false or 0.
            while (rd.Read())
                filas.Add((GetString(rd, "NumFactura"), GetString(rd, "Seccion"), GetBool(rd, "Contabilizado"), GetDecimal(rd, "NumRecibo"), GetDecimal(rd, "Importe")));
        }
        catch (DbException ex)
        {
            errorConsulta = ex.Message;
        }

        if (errorConsulta is null)
        {
            // A row matches a requested factura when the trimmed numbers are equal, ignoring case.
            // If the request has a section, the trimmed sections must be equal too. This mirrors
            // the section rule of the OR group in BuscarReciboDirecto.
            bool Coincide((string Seccion, string NumFactura) f, (string NumFactura, string Seccion, bool Contabilizado, decimal NumRecibo, decimal Importe) fi)
                => string.Equals(fi.NumFactura.Trim(), f.NumFactura.Trim(), StringComparison.OrdinalIgnoreCase)
                   && (string.IsNullOrWhiteSpace(f.Seccion) || string.Equals(fi.Seccion.Trim(), f.Seccion.Trim(), StringComparison.OrdinalIgnoreCase));

            // algunoContabilizado is true when any requested factura has at least one matching
            // fetched row, whatever that row's Contabilizado value; alguiSinRecibo is true when
            // any requested factura has none. With several facturas both can be true at once. Only
            // the fetched rows, at most 25, are considered, so a factura whose receipts lie beyond
            // them counts as having none.
            bool algunoContabilizado = facturas.Any(f => filas.Any(fi => Coincide(f, fi)));
            bool alguiSinRecibo = facturas.Any(f => !filas.Any(fi => Coincide(f, fi)));

            if (algunoContabilizado)
                texto.AppendLine("Ya existe recibo para esta factura, pero está contabilizado (cobrado) — no queda nada pendiente de cobrar desde aquí.");
            if (alguiSinRecibo)
                texto.AppendLine("Esta factura no tiene ningún recibo generado en el sistema (tabla Recibos) — no hay nada que cobrar desde aquí para ella.");
            // The blank line separates the verdict from the raw listing below and is written only
            // when the query succeeded.
            texto.AppendLine();
        }

        texto.AppendLine("DIAGNÓSTICO — copia y pega este texto completo:");
        // The requested values are echoed untrimmed inside quotes, so stray spaces can be compared
        // by eye with the stored values listed below.
        texto.AppendLine($"Buscado: " + string.Join("; ", facturas.Select(f => $"NumFactura='{f.NumFactura}' Seccion='{f.Seccion}'")));
        texto.AppendLine($"Cliente/Proveedor usado en la búsqueda: '{codTercero.Trim()}' (campo [{campoTercero}] de la tabla [{tablaR}])");

        if (errorConsulta is not null)
        {
            texto.AppendLine($"(No se ha podido ni siquiera hacer esta consulta de diagnóstico: {errorConsulta})");
        }
        else
        {
            texto.AppendLine("Recibos que existen de verdad en la tabla para este cliente/proveedor (máx. 25):");
            // An empty listing means the third party has no receipt at all in the table, which is
            // worded apart from the verdict about the specific facturas.
            if (filas.Count == 0)
                texto.AppendLine("  (ninguno — no hay NINGÚN recibo en la tabla para este cliente/proveedor, sea cual sea la factura)");
            else
                foreach (var fi in filas)
                    texto.AppendLine($"  - NumFactura='{fi.NumFactura}' Seccion='{fi.Seccion}' Contabilizado={fi.Contabilizado} NumRecibo={fi.NumRecibo} Importe={fi.Importe}");
        }
        return texto.ToString();
    }

    /// <summary>
    /// Maps the current row to a ReciboDocumento by column name. A column absent from the result
    /// set just gives the helper's default, so the same mapping serves R.* on either engine.
    /// NumRecibo is truncated from decimal to int, and a Cambio read as 0 (null included) becomes
    /// 1.
    /// </summary>
    private static ReciboDocumento Leer(DbDataReader rd, string campoTercero) => new()
    {
        CodTercero = GetString(rd, campoTercero),
        NombreF = GetString(rd, "NombreF"),
        Nif = GetString(rd, "NifTercero"),
        Seccion = GetString(rd, "Seccion"),
        NumFactura = GetString(rd, "NumFactura"),
        NumRecibo = (int)GetDecimal(rd, "NumRecibo"),
        Importe = GetDecimal(rd, "Importe"),
        FechaEmision = GetDate(rd, "FechaEmision"),
        FechaVencimiento = GetDate(rd, "FechaVencimiento"),
        FechaValor = GetDate(rd, "FechaValor"),
        Emitido = GetBool(rd, "Emitido"),
        Contabilizado = GetBool(rd, "Contabilizado"),
        Manual = GetBool(rd, "Manual"),
        CodPago = GetString(rd, "CodPago"),
        CodMoneda = GetString(rd, "CodMoneda"),
        Cambio = GetDecimal(rd, "Cambio") == 0 ? 1 : GetDecimal(rd, "Cambio"),
        CodEntidad = GetString(rd, "CodEntidad"),
        Domicializacion = GetString(rd, "Domicializacion"),
        FechaAsiento = GetDate(rd, "FechaAsiento"),
        Asiento = GetNullableInt(rd, "Asiento"),
        Base1 = GetDecimal(rd, "Base1"),
        Base2 = GetDecimal(rd, "Base2"),
        Base3 = GetDecimal(rd, "Base3"),
        Iva1 = GetDecimal(rd, "Iva1"),
        Iva2 = GetDecimal(rd, "Iva2"),
        Iva3 = GetDecimal(rd, "Iva3"),
        TipoIva1 = GetDecimal(rd, "TipoIva1"),
        TipoIva2 = GetDecimal(rd, "TipoIva2"),
        TipoIva3 = GetDecimal(rd, "TipoIva3"),
    };

    /// <summary>
    /// Rewrites the editable fields of one receipt. The row is found by the original key, so the
    /// new values may change Seccion, NumFactura or NumRecibo themselves; the tercero code is not
    /// among the updated columns. If no row matches the original key, nothing changes and no error
    /// is raised.
    /// </summary>
    public void GuardarModificacion(bool esCliente, ReciboDocumento original, ReciboDocumento nuevo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        // Placeholders 1 to 6 and 11 to 15 feed the SET list, and 7 to 10 the WHERE. The
        // parameters below are added in numeric order from 1 to 15, each under the name for its
        // number.
        var sql = $@"UPDATE {C(tabla)} SET {C("FechaVencimiento")}={DbEngineHelper.Placeholder(1)}, {C("Emitido")}={DbEngineHelper.Placeholder(2)}, {C("Contabilizado")}={DbEngineHelper.Placeholder(3)}, {C("CodPago")}={DbEngineHelper.Placeholder(4)}, {C("NumFactura")}={DbEngineHelper.Placeholder(5)}, {C("Importe")}={DbEngineHelper.Placeholder(6)}, {C("Seccion")}={DbEngineHelper.Placeholder(11)}, {C("NumRecibo")}={DbEngineHelper.Placeholder(12)}, {C("FechaEmision")}={DbEngineHelper.Placeholder(13)}, {C("CodMoneda")}={DbEngineHelper.Placeholder(14)}, {C("Domicializacion")}={DbEngineHelper.Placeholder(15)}
                         WHERE {C("Seccion")}={DbEngineHelper.Placeholder(7)} AND {C("NumFactura")}={DbEngineHelper.Placeholder(8)} AND {C("NumRecibo")}={DbEngineHelper.Placeholder(9)} AND {C(CampoTercero(esCliente))}={DbEngineHelper.Placeholder(10)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // Nullable dates and texts are sent as DBNull.Value when null; the booleans and the amount
        // always carry a value.
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), (object?)nuevo.FechaVencimiento ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), nuevo.Emitido);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), nuevo.Contabilizado);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), (object?)nuevo.CodPago ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), (object?)nuevo.NumFactura ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), nuevo.Importe);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), original.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), original.NumFactura);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(9), original.NumRecibo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(10), original.CodTercero);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(11), nuevo.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(12), nuevo.NumRecibo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(13), (object?)nuevo.FechaEmision ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(14), (object?)nuevo.CodMoneda ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(15), (object?)nuevo.Domicializacion ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Marca un recibo como emitido —y solo eso, nada de contabilizado/asiento—.</summary>
    public void MarcarEmitido(bool esCliente, ReciboDocumento recibo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        // Only Emitido changes, and the row is found by the same four-part key; an unmatched key
        // updates nothing.
        var sql = $@"UPDATE {C(tabla)} SET {C("Emitido")}=True
                         WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)} AND {C("NumFactura")}={DbEngineHelper.Placeholder(2)} AND {C("NumRecibo")}={DbEngineHelper.Placeholder(3)} AND {C(CampoTercero(esCliente))}={DbEngineHelper.Placeholder(4)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), recibo.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), recibo.NumFactura);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), recibo.NumRecibo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), recibo.CodTercero);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Borra un recibo. Si está contabilizado hay que deshacer antes su asiento desde Efectos (DesmarcarContabilizado).</summary>
    public void Borrar(bool esCliente, ReciboDocumento recibo)
    {
        // The check reads the Contabilizado flag of the object passed in, not the stored row, and
        // runs before any connection is opened.
        if (recibo.Contabilizado)
            throw new InvalidOperationException("Este recibo está contabilizado: primero hay que deshacer su asiento desde Efectos, si no la contabilidad se quedaría con un apunte sin recibo.");

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        // Deletes only rows that have this exact section, factura, receipt number and tercero.
        var sql = $@"DELETE FROM {C(tabla)}
                              WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)}
                                AND {C("NumFactura")}={DbEngineHelper.Placeholder(2)}
                                AND {C("NumRecibo")}={DbEngineHelper.Placeholder(3)}
                                AND {C(CampoTercero(esCliente))}={DbEngineHelper.Placeholder(4)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), recibo.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), recibo.NumFactura);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), recibo.NumRecibo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), recibo.CodTercero);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Proposes a receipt number in two steps. First it takes one more than the highest NumRecibo
    /// for the section and third party. Then, while that number is already used for the same
    /// section and factura, it adds one. Example: a maximum of 3 gives 4; if 4 exists for that
    /// factura, 5 is checked next. A missing table gives 1.
    /// </summary>
    public int SiguienteNumeroDeRecibo(bool esCliente, string seccion, string codTercero, string numFactura)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tablaTipo = Tabla(esCliente);
        if (!ExisteTabla(cn, tablaTipo)) return 1;

        var tabla = ResolverTabla(cn, tablaTipo);
        var campoTercero = CampoTercero(esCliente);
        // The maximum is limited to rows with Manual = true only when the table has a Manual
        // column; otherwise every row of the section and tercero counts.
        var tieneManual = CamposDisponibles(cn, tabla, "Manual");

        int proximo;
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = $@"SELECT MAX({C("NumRecibo")}) FROM {C(tabla)}
                                  WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)}
                                    AND {C(campoTercero)}={DbEngineHelper.Placeholder(2)}" +
                              (tieneManual ? $" AND {C("Manual")}={DbEngineHelper.Placeholder(3)}" : "");
            // A null section or tercero is searched as an empty string rather than as NULL.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), seccion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), codTercero ?? "");
            if (tieneManual) DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), true);
            var m = cmd.ExecuteScalar();
            // With no matching rows MAX yields NULL, and numbering starts at 1.
            proximo = m == null || m is DBNull ? 1 : Convert.ToInt32(m, CultureInfo.InvariantCulture) + 1;
        }

        // Salta los números ya usados para la misma clave Sección+Nº factura+Nº recibo.
        for (int intento = 0; intento < 1000; intento++)
        {
            // This collision check leaves out the tercero, unlike the MAX above, so a number used
            // by any receipt of the same section and factura is skipped. After 1000 taken numbers
            // the loop stops and returns the next one without checking it.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $@"SELECT COUNT(*) FROM {C(tabla)}
                                  WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)}
                                    AND {C("NumFactura")}={DbEngineHelper.Placeholder(2)}
                                    AND {C("NumRecibo")}={DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), seccion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numFactura ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), proximo);
            var cnt = cmd.ExecuteScalar();
            // A count of 0, or no value, means the number is free for this factura, and it is
            // returned at once.
            if (cnt == null || cnt is DBNull || Convert.ToInt32(cnt, CultureInfo.InvariantCulture) == 0) return proximo;
            proximo++;
        }
        return proximo;
    }

    /// <summary>
    /// Checks the same three-part key as the loop in SiguienteNumeroDeRecibo, without the tercero.
    /// A missing table reports false, and a null section or factura is compared as an empty string.
    /// </summary>
    public bool ExisteRecibo(bool esCliente, string seccion, string numFactura, int numRecibo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tablaTipo = Tabla(esCliente);
        if (!ExisteTabla(cn, tablaTipo)) return false;
        var tabla = ResolverTabla(cn, tablaTipo);
        var sql = $@"SELECT COUNT(*) FROM {C(tabla)}
                              WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)}
                                AND {C("NumFactura")}={DbEngineHelper.Placeholder(2)}
                                AND {C("NumRecibo")}={DbEngineHelper.Placeholder(3)}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), seccion ?? "");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numFactura ?? "");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), numRecibo);
        var cnt = cmd.ExecuteScalar();
        return cnt is not null && cnt is not DBNull &&
               Convert.ToInt32(cnt, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Marca el recibo como contabilizado (asiento generado) y actualiza su fecha valor (por defecto, la del asiento).</summary>
    public void MarcarContabilizado(bool esCliente, ReciboDocumento recibo, DateTime fechaAsiento, int numeroAsiento, DateTime? fechaValor = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        // One statement sets the flag, the entry date and number, and FechaValor, storing only the
        // date part of each date. Example: with fechaValor null and fechaAsiento at 10:30 on some
        // day, FechaAsiento and FechaValor both become that day at midnight.
        var sql = $@"UPDATE {C(tabla)} SET {C("Contabilizado")}=True, {C("FechaAsiento")}={DbEngineHelper.Placeholder(1)}, {C("Asiento")}={DbEngineHelper.Placeholder(2)}, {C("FechaValor")}={DbEngineHelper.Placeholder(3)}
                         WHERE {C("Seccion")}={DbEngineHelper.Placeholder(4)} AND {C("NumFactura")}={DbEngineHelper.Placeholder(5)} AND {C("NumRecibo")}={DbEngineHelper.Placeholder(6)} AND {C(CampoTercero(esCliente))}={DbEngineHelper.Placeholder(7)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fechaAsiento.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numeroAsiento);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (fechaValor ?? fechaAsiento).Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), recibo.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), recibo.NumFactura);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), recibo.NumRecibo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), recibo.CodTercero);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Los recibos que comparten un mismo asiento (misma fecha y número de asiento).
    /// La sección del asiento se filtra ignorando mayúsculas y espacios (se normaliza en C#, no en la BD).
    /// </summary>
    public List<ReciboDocumento> RecibosDelAsiento(bool esCliente, DateTime fechaAsiento, int numeroAsiento, string seccion)
    {
        var result = new List<ReciboDocumento>();
        // The section given is normalised once through ReglasAsientoDeRecibos.SeccionNormalizada.
        // Each row's section is normalised the same way and compared without case, so rows of
        // other sections with the same date and entry number are skipped.
        var seccionNorm = ReglasAsientoDeRecibos.SeccionNormalizada(seccion);
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        var campoTercero = CampoTercero(esCliente);
        // Only the key columns are read. The returned objects carry these plus the entry date and
        // number passed in, with Contabilizado set to true; no other field is filled from the row.
        var sql = $@"SELECT {C("Seccion")}, {C("NumFactura")}, {C("NumRecibo")}, {C(campoTercero)}
                               FROM {C(tabla)}
                              WHERE {C("FechaAsiento")}={DbEngineHelper.Placeholder(1)}
                                AND {C("Asiento")}={DbEngineHelper.Placeholder(2)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // The date is sent without its time, matching how MarcarContabilizado stores FechaAsiento.
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fechaAsiento.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numeroAsiento);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var sec = GetString(rd, "Seccion");
            if (!string.Equals(ReglasAsientoDeRecibos.SeccionNormalizada(sec), seccionNorm, StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(new ReciboDocumento
            {
                Seccion = sec,
                NumFactura = GetString(rd, "NumFactura"),
                NumRecibo = (int)GetDecimal(rd, "NumRecibo"),
                CodTercero = GetString(rd, campoTercero),
                FechaAsiento = fechaAsiento,
                Asiento = numeroAsiento,
                Contabilizado = true,
            });
        }
        return result;
    }

    /// <summary>Deshace la contabilizacion de un recibo: lo desmarca y quita su fecha de asiento, numero y entidad.</summary>
    public void DesmarcarContabilizado(bool esCliente, ReciboDocumento recibo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        // Clears the flag, FechaAsiento, Asiento and CodEntidad together; FechaValor keeps the
        // value MarcarContabilizado wrote.
        var sql = $@"UPDATE {C(tabla)} SET {C("Contabilizado")}=False, {C("FechaAsiento")}=NULL, {C("Asiento")}=NULL, {C("CodEntidad")}=NULL
                         WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)} AND {C("NumFactura")}={DbEngineHelper.Placeholder(2)} AND {C("NumRecibo")}={DbEngineHelper.Placeholder(3)} AND {C(CampoTercero(esCliente))}={DbEngineHelper.Placeholder(4)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), recibo.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), recibo.NumFactura);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), recibo.NumRecibo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), recibo.CodTercero);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fracciona un recibo: reduce el original al importe parcial y crea un recibo nuevo por el resto.
    /// </summary>
    public void Fraccionar(bool esCliente, ReciboDocumento original, decimal importeParcial)
    {
        // Splits one receipt in a single transaction. The original row is cut down to
        // importeParcial with proportional bases and IVA, and a new row for the rest is inserted
        // under the next receipt number for that section, factura and tercero. Any failure rolls
        // back both steps.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var tabla = ResolverTabla(cn, Tabla(esCliente));
            var campoTercero = CampoTercero(esCliente);

            // Reparte las bases e IVA del original entre las dos partes en proporción al importe.
            decimal ratio = original.Importe == 0 ? 0 : importeParcial / original.Importe;
            // Example: Importe 100 and importeParcial 40 give ratio 0.4 and importeResto 60. Base1
            // 82.64 becomes 33.06 on the original (82.64 × 0.4 = 33.056, rounded to two decimals)
            // and 49.58 on the new receipt. An original Importe of 0 gives ratio 0, so the
            // original keeps no base or IVA and the new row takes all of it.
            decimal importeResto = original.Importe - importeParcial;

            // Only the partial side is rounded. The remainder is the original minus the rounded
            // part, so the two rows add up exactly to the original base and IVA.
            decimal b1 = Math.Round(original.Base1 * ratio, 2), b2 = Math.Round(original.Base2 * ratio, 2), b3 = Math.Round(original.Base3 * ratio, 2);
            decimal i1 = Math.Round(original.Iva1 * ratio, 2), i2 = Math.Round(original.Iva2 * ratio, 2), i3 = Math.Round(original.Iva3 * ratio, 2);

            // 1) Reducir el original a la parte parcial.
            using (var cmd = cn.CreateCommand())
            {
                // Each command is attached to tx, so the update, the MAX lookup and the insert
                // commit or roll back together.
                cmd.Transaction = tx;
                cmd.CommandText = $@"UPDATE {C(tabla)} SET {C("Importe")}={DbEngineHelper.Placeholder(1)}, {C("Base1")}={DbEngineHelper.Placeholder(2)}, {C("Base2")}={DbEngineHelper.Placeholder(3)}, {C("Base3")}={DbEngineHelper.Placeholder(4)}, {C("Iva1")}={DbEngineHelper.Placeholder(5)}, {C("Iva2")}={DbEngineHelper.Placeholder(6)}, {C("Iva3")}={DbEngineHelper.Placeholder(7)}
                   WHERE {C("Seccion")}={DbEngineHelper.Placeholder(8)} AND {C("NumFactura")}={DbEngineHelper.Placeholder(9)} AND {C("NumRecibo")}={DbEngineHelper.Placeholder(10)} AND {C(campoTercero)}={DbEngineHelper.Placeholder(11)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), importeParcial);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), b1);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), b2);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), b3);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), i1);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), i2);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), i3);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), original.Seccion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(9), original.NumFactura);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(10), original.NumRecibo);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(11), original.CodTercero);
                cmd.ExecuteNonQuery();
            }

            // 2) Crear el recibo nuevo: mismo número de factura y tercero, siguiente nº de recibo disponible.
            int siguienteRecibo;
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The MAX runs after the update inside the same transaction. The update does not
                // change NumRecibo, so the result is the highest number used for this section,
                // factura and tercero; receipts 1 and 2 give 3. With NULL, the original number
                // plus one is used.
                cmd.CommandText = $@"SELECT MAX({C("NumRecibo")}) FROM {C(tabla)} WHERE {C("Seccion")}={DbEngineHelper.Placeholder(1)} AND {C("NumFactura")}={DbEngineHelper.Placeholder(2)} AND {C(campoTercero)}={DbEngineHelper.Placeholder(3)}";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), original.Seccion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), original.NumFactura);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), original.CodTercero);
                var m = cmd.ExecuteScalar();
                siguienteRecibo = m == null || m is DBNull ? original.NumRecibo + 1 : Convert.ToInt32(m, CultureInfo.InvariantCulture) + 1;
            }

            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The new row copies dates, payment code, currency and exchange rate from the
                // original and starts with Emitido, Contabilizado and Manual all false.
                // Placeholders 1 to 19 follow the column list in order.
                cmd.CommandText = $@"INSERT INTO {C(tabla)} ({C(campoTercero)}, {C("Seccion")}, {C("NumFactura")}, {C("NumRecibo")}, {C("Importe")}, {C("FechaEmision")}, {C("FechaVencimiento")},
                                           {C("CodPago")}, {C("CodMoneda")}, {C("Cambio")}, {C("Emitido")}, {C("Contabilizado")}, {C("Manual")}, {C("Base1")}, {C("Base2")}, {C("Base3")}, {C("Iva1")}, {C("Iva2")}, {C("Iva3")})
                   VALUES ({string.Join(",", Enumerable.Range(1, 19).Select(DbEngineHelper.Placeholder))})";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), original.CodTercero);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), original.Seccion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), original.NumFactura);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), siguienteRecibo);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), importeResto);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), (object?)original.FechaEmision ?? DBNull.Value);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), (object?)original.FechaVencimiento ?? DBNull.Value);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), (object?)original.CodPago ?? DBNull.Value);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(9), (object?)original.CodMoneda ?? DBNull.Value);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(10), original.Cambio);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(11), false);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(12), false);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(13), false);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(14), original.Base1 - b1);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(15), original.Base2 - b2);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(16), original.Base3 - b3);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(17), original.Iva1 - i1);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(18), original.Iva2 - i2);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(19), original.Iva3 - i3);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch
        {
            // A failure in Rollback is swallowed, so the exception rethrown is the one that
            // stopped the transaction.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>Inserta en la tabla de recibos los recibos generados de una factura.</summary>
    public void InsertarRecibosFactura(bool esCliente, IReadOnlyList<ReciboDocumento> recibos, bool manual = false)
    {
        // An empty list returns before a connection is opened.
        if (recibos.Count == 0) return;

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = ResolverTabla(cn, Tabla(esCliente));
        var campoTercero = CampoTercero(esCliente);
        // Representative and commission columns are handled only for client receipts, and only
        // when the table has both CodRepresentante and TComision.
        var tieneCamposComEsp = esCliente && CamposDisponibles(cn, tabla, "CodRepresentante", "TComision");

        // Amplía la columna de texto de cada campo hasta el valor más largo que hay que insertar, para que el INSERT no falle por "demasiado pequeño".
        void AmpliarCampo(string campo, Func<ReciboDocumento, string?> dato)
        {
            // Example: codes of lengths 3 and 7 plus one null ask for 7; when every value is null
            // or empty, nothing is requested. All of this runs on the connection before the
            // transaction below is opened.
            int necesita = recibos.Max(x => (dato(x) ?? "").Length);
            if (necesita > 0) DbEngineHelper.AsegurarLongitudCampoTexto(cn, tabla, campo, necesita);
        }
        AmpliarCampo(campoTercero, x => x.CodTercero);
        AmpliarCampo("Seccion", x => x.Seccion);
        AmpliarCampo("NumFactura", x => x.NumFactura);
        AmpliarCampo("CodPago", x => x.CodPago);
        AmpliarCampo("CodMoneda", x => x.CodMoneda);
        AmpliarCampo("Domicializacion", x => x.Domicializacion);
        if (tieneCamposComEsp)
        {
            AmpliarCampo("CodRepresentante", x => x.CodRepresentante);
        }

        // Longitud máxima de cada columna de texto de la tabla, para explicar qué valor no cabe si el INSERT falla.
        var maxLen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // This is read after the widening above, so the lengths include any column just
            // enlarged. If the lookup throws, the dictionary stays empty or partial and the
            // inserts go ahead anyway.
            foreach (var kv in DbEngineHelper.ObtenerColumnasConTipo(cn, tabla))
                if (kv.Value.EsTexto && kv.Value.MaxLength > 0) maxLen[kv.Key] = kv.Value.MaxLength;
        }
        catch { }

        // All receipts of the factura are inserted in one transaction, so if any insert fails none
        // of them is kept.
        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var r in recibos)
            {
                // Columnas fijas del recibo; las de representante y comisión solo si la tabla las tiene.
                var cols = new List<string>
                {
                    C(campoTercero), C("Seccion"), C("NumFactura"), C("NumRecibo"), C("Importe"), C("FechaEmision"), C("FechaVencimiento"),
                    C("CodPago"), C("CodMoneda"), C("Cambio"), C("Emitido"), C("Contabilizado"), C("Manual"), C("Domicializacion"),
                    C("Base1"), C("Base2"), C("Base3"), C("Iva1"), C("Iva2"), C("Iva3"), C("TipoIva1"), C("TipoIva2"), C("TipoIva3")
                };
                // valores must keep the order and count of cols, because placeholder n takes
                // valores[n-1]. A Cambio of 0 is stored as 1, Emitido and Contabilizado start
                // false, and Manual comes from the method argument.
                var valores = new List<object?>
                {
                    r.CodTercero, r.Seccion, r.NumFactura, r.NumRecibo, r.Importe,
                    (object?)r.FechaEmision ?? DBNull.Value, (object?)r.FechaVencimiento ?? DBNull.Value,
                    (object?)r.CodPago ?? DBNull.Value, (object?)r.CodMoneda ?? DBNull.Value,
                    r.Cambio == 0 ? 1 : r.Cambio, false, false, manual, (object?)r.Domicializacion ?? DBNull.Value,
                    r.Base1, r.Base2, r.Base3, r.Iva1, r.Iva2, r.Iva3, r.TipoIva1, r.TipoIva2, r.TipoIva3
                };

                // Adding to both lists at the same point keeps columns and values aligned.
                if (tieneCamposComEsp)
                {
                    cols.Add(C("CodRepresentante"));
                    cols.Add(C("TComision"));
                    valores.Add((object?)r.CodRepresentante ?? DBNull.Value);
                    valores.Add(r.TComision);
                }

                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $@"INSERT INTO {C(tabla)} ({string.Join(", ", cols)})
                       VALUES ({string.Join(",", Enumerable.Range(1, cols.Count).Select(DbEngineHelper.Placeholder))})";
                for (int i = 0; i < valores.Count; i++)
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i] ?? DBNull.Value);
                try { cmd.ExecuteNonQuery(); }
                catch (Exception ex) when (DbEngineHelper.EsErrorDeCampoDemasiadoPequeno(ex))
                {
                    // Identifica exactamente qué valor no cabe ni siquiera ampliando la columna.
                    var nombres = cols.Select(x => x.Trim().Trim('[', ']', '"', '`')).ToList();
                    // The column names are stripped of the quoting characters C may add, so they
                    // can be looked up in maxLen. An empty explanation lets the original exception
                    // propagate unchanged; otherwise it is wrapped with the explanation appended.
                    // Either way the outer catch rolls the transaction back.
                    var diag = DiagnosticoCampos.ExplicarCampoDemasiadoPequeno(tabla, nombres, valores, maxLen);
                    if (diag.Length == 0) throw;
                    throw new InvalidOperationException(ex.Message + " " + diag, ex);
                }
            }
            tx.Commit();
        }
        catch
        {
            // As in Fraccionar, a failing Rollback is ignored so the original exception is the one
            // rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Scans the reader's columns by name, ignoring case. The Get helpers call it on every read, so
    /// a column the query did not return is treated as empty instead of throwing.
    /// </summary>
    private static bool TieneCampo(DbDataReader rd, string nombre)
    {
        for (int i = 0; i < rd.FieldCount; i++) if (rd.GetName(i).Equals(nombre, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// An absent column and DBNull both give an empty string.
    /// </summary>
    private static string GetString(DbDataReader rd, string campo) => TieneCampo(rd, campo) ? Convert.ToString(rd[campo], CultureInfo.InvariantCulture) ?? "" : "";
    private static decimal GetDecimal(DbDataReader rd, string campo)
    {
        // An absent column, DBNull or a value that cannot be converted all give 0, so callers
        // cannot tell a missing amount from a zero one.
        if (!TieneCampo(rd, campo)) return 0;
        var v = rd[campo];
        if (v is DBNull) return 0;
        try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return 0; }
    }
    /// <summary>
    /// Same pattern as GetDecimal: an absent, null or unconvertible value reads as false.
    /// </summary>
    private static bool GetBool(DbDataReader rd, string campo)
    {
        if (!TieneCampo(rd, campo)) return false;
        var v = rd[campo];
        if (v is DBNull) return false;
        try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { return false; }
    }
    /// <summary>
    /// An absent, null or unconvertible date reads as null.
    /// </summary>
    private static DateTime? GetDate(DbDataReader rd, string campo)
    {
        if (!TieneCampo(rd, campo)) return null;
        var v = rd[campo];
        if (v is DBNull) return null;
        try { return Convert.ToDateTime(v, CultureInfo.InvariantCulture); } catch { return null; }
    }
    /// <summary>
    /// Used for Asiento, so a receipt without an entry number reads as null rather than 0; a failed
    /// conversion also gives null.
    /// </summary>
    private static int? GetNullableInt(DbDataReader rd, string campo)
    {
        if (!TieneCampo(rd, campo)) return null;
        var v = rd[campo];
        if (v is DBNull) return null;
        try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return null; }
    }
}
