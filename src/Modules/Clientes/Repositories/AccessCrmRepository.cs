/*
 * Reads and writes CRM incidence rows in the company database, plus the type and state lookup
 * tables, building SQL only for the columns each table actually has. Every public call opens its
 * own connection from AppSession, reads the table's column set with ObtenerCampos, and resolves
 * real column names with ResolverCampo. Values go in as numbered parameters whose list order must
 * match the Placeholder numbers in the SQL text. Updates and deletes find a row not by IdActividad
 * but by client, type, creator, date, time and subject, taken from the Original* values when those
 * are set. Hora is stored as text, or on Postgres possibly in a date/time column combined with
 * Fecha.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Repositories;

/// <summary>
/// Holds no instance state; each public method opens and disposes its own company connection, reads
/// the schema of the table it touches and issues all of its commands on that one connection.
/// </summary>
public class AccessCrmRepository
{
    private const string TablaIncidencias = "Incidencias";

    /// <summary>
    /// Returns one client's incidences newest first, with type and state descriptions filled in. A
    /// blank codCliente returns an empty list before any connection is opened. The code is trimmed
    /// before matching, so ' C01 ' finds rows stored as 'C01'.
    /// </summary>
    public List<CrmIncidencia> ObtenerIncidenciasCliente(string codCliente)
    {
        List<CrmIncidencia> resultados = new();
        if (string.IsNullOrWhiteSpace(codCliente)) return resultados;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // The column set drives MapIncidencia: columns absent from the table come back as empty
        // strings, 0, false or null instead of failing.
        HashSet<string> fields = ObtenerCampos(connection, TablaIncidencias);
        string sql = $@"
SELECT *
FROM {C(TablaIncidencias)}
WHERE {C("CodCliente")} = {DbEngineHelper.Placeholder(1)}
ORDER BY {C("Fecha")} DESC, {C("Hora")} DESC";

        // The reader lives in this inner block so it is disposed before the description lookups
        // below send further commands on the same connection.
        using (DbCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            AgregarParametro(command, 1, codCliente.Trim());
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                resultados.Add(MapIncidencia(reader, fields));
            }
        }
        // Each item costs two extra lookup queries, one for type and one for state. MarcarOriginal
        // is called last on each loaded item; AddWhereClave later builds the row key from the
        // Original* values whenever they are not blank.
        foreach (CrmIncidencia item in resultados)
        {
            RellenarDescripciones(connection, item);
            item.MarcarOriginal();
        }
        return resultados;
    }

    /// <summary>
    /// Reads every incidence of every client with no ORDER BY. TipoDescripcion and
    /// EstadoDescripcion are not filled here. An empty column set returns an empty list without
    /// running the query.
    /// </summary>
    public List<CrmIncidencia> ObtenerTodasLasIncidencias()
    {
        List<CrmIncidencia> resultados = new();

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        HashSet<string> fields = ObtenerCampos(connection, TablaIncidencias);
        if (fields.Count == 0) return resultados;

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {C(TablaIncidencias)}";
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            CrmIncidencia item = MapIncidencia(reader, fields);
            item.MarcarOriginal();
            resultados.Add(item);
        }
        return resultados;
    }

    /// <summary>
    /// Filters run in memory, one after another, over the client's already loaded list. Each
    /// non-null argument narrows the result further, and string arguments are trimmed and compared
    /// case-insensitively.
    /// </summary>
    public List<CrmIncidencia> ObtenerIncidenciasFiltradas(
        string? codCliente,
        DateTime? desde,
        DateTime? hasta,
        string? tipo,
        string? estado,
        bool? cerrado)
    {
        List<CrmIncidencia> resultados = ObtenerIncidenciasCliente(codCliente);

        // An incidence with no Fecha counts as MinValue here, so any desde filter drops it; under
        // hasta it counts as MaxValue and is dropped too. Both sides are reduced to Date, so desde
        // = day 10 keeps a Fecha of day 10 whatever its time.
        if (desde.HasValue)
            resultados = resultados.Where(i => (i.Fecha ?? DateTime.MinValue).Date >= desde.Value.Date).ToList();

        if (hasta.HasValue)
            resultados = resultados.Where(i => (i.Fecha ?? DateTime.MaxValue).Date <= hasta.Value.Date).ToList();

        if (!string.IsNullOrWhiteSpace(tipo))
            resultados = resultados.Where(i => string.Equals(i.Tipo, tipo.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

        if (!string.IsNullOrWhiteSpace(estado))
            resultados = resultados.Where(i => string.Equals(i.Estado, estado.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

        // Closed state comes from the Extra column of the Estados lookup. ObtenerEstados already
        // drops codes that repeat case-insensitively, so ToDictionary with the same comparer never
        // meets a duplicate key. A state code missing from the lookup counts as open, so cerrado =
        // false also keeps incidences whose state is unknown.
        if (cerrado.HasValue)
        {
            Dictionary<string, string> estados = ObtenerEstados()
                .ToDictionary(e => e.Codigo, e => e.Extra, StringComparer.OrdinalIgnoreCase);
            resultados = resultados.Where(i => EstadoCerrado(i.Estado, estados) == cerrado.Value).ToList();
        }

        return resultados;
    }

    /// <summary>
    /// The public save never numbers an existing row; only AsegurarIdActividad passes darNumero =
    /// true. New rows still get a number inside Insertar.
    /// </summary>
    public void Guardar(CrmIncidencia item)
    {
        Guardar(item, darNumero: false);
    }

    /// <summary>
    /// Upsert: if a row matches the item's key it is updated, otherwise a new row is inserted. A
    /// null item is ignored.
    /// </summary>
    private void Guardar(CrmIncidencia item, bool darNumero)
    {
        if (item == null) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        HashSet<string> fields = ObtenerCampos(connection, TablaIncidencias);

        // Existence is decided by the key fields, which prefer the Original* values. An edit of
        // Asunto therefore still finds the row stored under the old subject.
        if (Existe(connection, fields, item))
            Actualizar(connection, fields, item, darNumero);
        else
            Insertar(connection, fields, item);

        item.MarcarOriginal();
    }

    /// <summary>
    /// Deletes every row that matches the item's key, so two identical incidences are removed
    /// together. If the table has none of the key columns, the condition list stays empty and the
    /// method returns without issuing a DELETE that has no WHERE.
    /// </summary>
    public void Eliminar(CrmIncidencia item)
    {
        if (item == null) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        HashSet<string> fields = ObtenerCampos(connection, TablaIncidencias);

        List<string> where = new();
        List<object> pars = new();
        AddWhereClave(connection, where, pars, fields, item, usarOriginal: true);
        if (where.Count == 0) return;

        string sql = $"DELETE FROM {C(TablaIncidencias)} WHERE {string.Join(" AND ", where)}";
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        AgregarParametros(command, pars);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each lookup tries its column names in order and uses the first that exists. A type table
    /// with a 'Cod' column but no 'Tipo' or 'Codigo' column still works.
    /// </summary>
    public List<CrmLookupItem> ObtenerTipos()
        => ObtenerLookup("IncidenciaTipo", new[] { "Tipo", "Codigo", "Cod" }, new[] { "Descripcion", "Nombre" });

    /// <summary>
    /// States also read the Cerrado column as Extra, and ObtenerIncidenciasFiltradas turns that
    /// into an open/closed flag.
    /// </summary>
    public List<CrmLookupItem> ObtenerEstados()
        => ObtenerLookup("Estados", new[] { "Estado", "Codigo", "Cod" }, new[] { "Descripcion", "Nombre" }, new[] { "Cerrado" });

    /// <summary>
    /// Types have no extra column: the empty extraField makes GuardarLookup skip it.
    /// </summary>
    public void GuardarTipo(CrmLookupItem item)
        => GuardarLookup("IncidenciaTipo", "Tipo", "Descripcion", string.Empty, item);

    /// <summary>
    /// A null item becomes an empty code, which EliminarLookup ignores.
    /// </summary>
    public void EliminarTipo(CrmLookupItem item)
        => EliminarLookup("IncidenciaTipo", "Tipo", item?.Codigo ?? string.Empty);

    public void GuardarEstado(CrmLookupItem item)
        => GuardarLookup("Estados", "Estado", "Descripcion", "Cerrado", item);

    public void EliminarEstado(CrmLookupItem item)
        => EliminarLookup("Estados", "Estado", item?.Codigo ?? string.Empty);

    /// <summary>
    /// Upserts one lookup row by its code. It counts the rows that have the code, then either
    /// updates the description and extra columns or inserts a new row. A null item, a blank code or
    /// a table with none of the code column names does nothing.
    /// </summary>
    private static void GuardarLookup(string tabla, string codeField, string descField, string extraField, CrmLookupItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Codigo)) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        HashSet<string> fields = ObtenerCampos(connection, tabla);
        string campoCodigo = ResolverCampo(fields, codeField, "Codigo", "Cod");
        string campoDescripcion = ResolverCampo(fields, descField, "Descripcion", "Nombre");
        string campoExtra = string.IsNullOrWhiteSpace(extraField) ? string.Empty : ResolverCampo(fields, extraField);
        if (string.IsNullOrWhiteSpace(campoCodigo)) return;
        // A yes/no extra column (Estados.Cerrado) takes the text as a flag, read like EstadoCerrado reads it.
        object valorExtra = !string.IsNullOrWhiteSpace(campoExtra)
            && DbEngineHelper.ObtenerColumnasConTipo(connection, tabla).TryGetValue(campoExtra, out DbEngineHelper.ColumnaInfo? infoExtra) && infoExtra.EsBooleano
            ? EstadoCerrado(item.Codigo, new Dictionary<string, string> { [item.Codigo] = item.Extra ?? string.Empty })
            : item.Extra;

        using DbCommand findCommand = connection.CreateCommand();
        findCommand.CommandText = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
        AgregarParametro(findCommand, 1, item.Codigo);
        // A null scalar counts as zero, which sends the call to the insert branch.
        int existe = Convert.ToInt32(findCommand.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);

        // For an existing code, only the columns the table has are updated. Placeholders are
        // numbered from pars.Count + 1, so the code parameter added last takes the next number:
        // with a description and an extra column the statement is SET p1, p2 WHERE code = p3.
        if (existe > 0)
        {
            List<string> sets = new();
            List<object> pars = new();
            if (!string.IsNullOrWhiteSpace(campoDescripcion))
            {
                sets.Add($"{C(campoDescripcion)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
                pars.Add(item.Descripcion);
            }
            if (!string.IsNullOrWhiteSpace(campoExtra))
            {
                sets.Add($"{C(campoExtra)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
                pars.Add(valorExtra);
            }
            // If the table has only a code column there is nothing to update, and the existing row
            // is left as it is.
            if (sets.Count == 0) return;

            string filtro = DbEngineHelper.Placeholder(pars.Count + 1);
            pars.Add(item.Codigo);
            using DbCommand updateCommand = connection.CreateCommand();
            updateCommand.CommandText = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(campoCodigo)} = {filtro}";
            AgregarParametros(updateCommand, pars);
            updateCommand.ExecuteNonQuery();
            return;
        }

        // On insert the code is always the first column and parameter. Optional columns are
        // appended to both lists in the same order, so placeholder i lines up with value i.
        List<string> columnas = new() { C(campoCodigo) };
        List<object> valores = new() { item.Codigo };
        if (!string.IsNullOrWhiteSpace(campoDescripcion))
        {
            columnas.Add(C(campoDescripcion));
            valores.Add(item.Descripcion);
        }
        if (!string.IsNullOrWhiteSpace(campoExtra))
        {
            columnas.Add(C(campoExtra));
            valores.Add(valorExtra);
        }
        List<string> placeholders = Enumerable.Range(1, valores.Count)
            .Select(DbEngineHelper.Placeholder)
            .ToList();
        using DbCommand insertCommand = connection.CreateCommand();
        insertCommand.CommandText = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", placeholders)})";
        AgregarParametros(insertCommand, valores);
        insertCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes all rows with the given code. A blank code, or a table without a recognised code
    /// column, leaves the table untouched.
    /// </summary>
    private static void EliminarLookup(string tabla, string codeField, string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        HashSet<string> fields = ObtenerCampos(connection, tabla);
        string campoCodigo = ResolverCampo(fields, codeField, "Codigo", "Cod");
        if (string.IsNullOrWhiteSpace(campoCodigo)) return;

        using DbCommand deleteCommand = connection.CreateCommand();
        deleteCommand.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
        AgregarParametro(deleteCommand, 1, codigo);
        deleteCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// "Avisos activos": incidencias con Tipo = "A" (aviso), Estado = "A" (activo)
    /// y, si llevan hora, cuya hora ya pasó; sin hora vale desde el día de su fecha.
    /// Solo los que no tienen Realiza o cuyo Realiza o Crea es el usuario.
    /// </summary>
    public List<CrmIncidencia> ObtenerAvisosActivos(string codCliente, string usuario)
    {
        // Loads the client's incidences through the same query as the list view, then filters in
        // memory, so a blank codCliente yields no avisos.
        List<CrmIncidencia> incidencias = ObtenerIncidenciasCliente(codCliente);
        // The clock is read once so every incidence is compared against the same instant.
        DateTime now = DateTime.Now;
        return incidencias
            .Where(i => string.Equals(i.Tipo, "A", StringComparison.OrdinalIgnoreCase))
            .Where(i => string.Equals(i.Estado, "A", StringComparison.OrdinalIgnoreCase))
            .Where(i => string.IsNullOrWhiteSpace(i.Realiza)
                        || string.Equals(i.Realiza, usuario, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(i.Crea, usuario, StringComparison.OrdinalIgnoreCase))
            .Where(i => DebeMostrarAviso(i, now))
            .ToList();
    }

    /// <summary>
    /// Decides whether an aviso is due. With now = day 10 at 14:00, a Fecha of day 11 is hidden,
    /// and day 10 with no Hora is shown. Day 10 with Hora '15:30' stays hidden until 15:30, and an
    /// unparseable Hora shows from the start of its day. An incidence with no Fecha is shown.
    /// </summary>
    private static bool DebeMostrarAviso(CrmIncidencia i, DateTime now)
    {
        if (!i.Fecha.HasValue) return true;
        DateTime fecha = i.Fecha.Value.Date;
        if (fecha > now.Date) return false;
        // The check above already guarantees fecha <= now.Date, so a blank hora always yields true
        // here.
        if (string.IsNullOrWhiteSpace(i.Hora)) return fecha <= now.Date;
        // TryParse without a culture argument uses the current culture; values such as '9:05' or
        // '09:05:00' parse.
        if (TimeSpan.TryParse(i.Hora, out TimeSpan hora))
            return fecha.Add(hora) <= now;
        return fecha <= now.Date;
    }

    /// <summary>
    /// Reads a state's Extra text as a flag. '1', '-1', 'S', 'SI' and 'True' (letters in any case)
    /// mean closed. Anything else means open, including an empty Extra or a state code that is not
    /// in the dictionary.
    /// </summary>
    private static bool EstadoCerrado(string? estado, Dictionary<string, string> estados)
    {
        if (!estados.TryGetValue(estado ?? string.Empty, out string? extra)) return false;
        return extra == "1" || extra == "-1" ||
               extra.Equals("S", StringComparison.OrdinalIgnoreCase) ||
               extra.Equals("SI", StringComparison.OrdinalIgnoreCase) ||
               extra.Equals("True", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a CrmIncidencia from the current reader row. Only columns present in fields are read.
    /// Dates lose their time part, Hora is kept as text, and numbers or flags that cannot be read
    /// become 0 or false.
    /// </summary>
    private static CrmIncidencia MapIncidencia(IDataRecord row, HashSet<string> fields)
        => new CrmIncidencia
        {
            CodCliente = GetString(row, fields, "CodCliente"),
            Tipo = GetString(row, fields, "Tipo"),
            Crea = GetString(row, fields, "Crea"),
            Fecha = GetDate(row, fields, "Fecha"),
            Hora = GetHora(row, fields, "Hora"),
            Duracion = GetString(row, fields, "Duracion"),
            Estado = GetString(row, fields, "Estado"),
            Asunto = GetString(row, fields, "Asunto"),
            Contacto = GetString(row, fields, "Contacto"),
            Tel = GetString(row, fields, "Tel"),
            Realiza = GetString(row, fields, "Realiza"),
            Pass = GetString(row, fields, "Pass"),
            Observaciones = GetString(row, fields, "Observaciones"),
            IdOportunidad = GetInt(row, fields, "IdOportunidad"),
            IdActividad = GetInt(row, fields, "IdActividad"),
            FechaVencimiento = GetDate(row, fields, "FechaVencimiento"),
            Completada = GetBool(row, fields, "Completada"),
            FechaCompletada = GetDate(row, fields, "FechaCompletada"),
            Prioridad = ReglasPipeline.PrioridadNormalizada(GetInt(row, fields, "Prioridad")),
        };

    /// <summary>
    /// Looks up both descriptions on the caller's open connection. Either one comes back empty when
    /// the code is blank, when the lookup table lacks the columns, or when no row matches.
    /// </summary>
    private void RellenarDescripciones(DbConnection connection, CrmIncidencia item)
    {
        item.TipoDescripcion = ObtenerDescripcionLookup(connection, "IncidenciaTipo", "Tipo", item.Tipo, "Descripcion");
        item.EstadoDescripcion = ObtenerDescripcionLookup(connection, "Estados", "Estado", item.Estado, "Descripcion");
    }

    private static string ObtenerDescripcionLookup(
        DbConnection connection,
        string tabla,
        string keyField,
        string keyValue,
        string descField)
    {
        if (string.IsNullOrWhiteSpace(keyValue)) return string.Empty;

        // A database error while reading the lookup yields an empty description, so one failing
        // lookup does not stop the whole list from loading.
        try
        {
            HashSet<string> fields = ObtenerCampos(connection, tabla);
            string campoKey = ResolverCampo(fields, keyField, "Codigo", "Cod");
            string campoDesc = ResolverCampo(fields, descField, "Descripcion", "Nombre");
            if (string.IsNullOrWhiteSpace(campoKey) || string.IsNullOrWhiteSpace(campoDesc)) return string.Empty;

            using DbCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT {C(campoDesc)} FROM {C(tabla)} WHERE {C(campoKey)} = {DbEngineHelper.Placeholder(1)}";
            AgregarParametro(command, 1, keyValue);
            object? result = command.ExecuteScalar();
            // Both null and DBNull give an empty string; any other value is converted to text and
            // trimmed.
            return result == null || result == DBNull.Value ? string.Empty : result.ToString()?.Trim() ?? string.Empty;
        }
        catch (DbException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Mayor IdActividad ya usado + 1.
    /// </summary>
    private static int SiguienteIdActividad(DbConnection connection)
    {
        using DbCommand command = connection.CreateCommand();
        // With no rows, or only NULL ids, MAX returns NULL and the next number is 1. With a
        // largest id of 41, it is 42.
        command.CommandText = $"SELECT MAX({C("IdActividad")}) FROM {C(TablaIncidencias)}";
        object? result = command.ExecuteScalar();
        int max = result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
        return max + 1;
    }

    /// <summary>
    /// Cuántas incidencias hay con exactamente los datos de la clave guardada de `item`
    /// (cliente, tipo, crea, fecha, hora y asunto).
    /// </summary>
    private static int ContarConLaClave(DbConnection connection, HashSet<string> fields, CrmIncidencia item)
    {
        // Uses the same key as Existe and Eliminar. An empty key reports zero matches rather than
        // counting the whole table.
        List<string> where = new();
        List<object> pars = new();
        AddWhereClave(connection, where, pars, fields, item, usarOriginal: true);
        if (where.Count == 0) return 0;

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {C(TablaIncidencias)} WHERE {string.Join(" AND ", where)}";
        AgregarParametros(command, pars);
        return Convert.ToInt32(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the item's IdActividad, assigning one if it has none. A positive id is returned
    /// without touching the database, and a table with no IdActividad column gives 0. Otherwise the
    /// row is rewritten with all current values plus a fresh number. Actualizar throws
    /// InvalidOperationException when the stored key matches zero rows or several.
    /// </summary>
    public int AsegurarIdActividad(CrmIncidencia item)
    {
        if (item.IdActividad > 0) return item.IdActividad;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        HashSet<string> fields = ObtenerCampos(connection, TablaIncidencias);
        if (!fields.Contains("IdActividad")) return 0;

        Actualizar(connection, fields, item, darNumero: true);
        item.MarcarOriginal();
        return item.IdActividad;
    }

    /// <summary>
    /// True when at least one row matches the key. A table lacking all the key columns counts as no
    /// match, which makes Guardar insert.
    /// </summary>
    private static bool Existe(DbConnection connection, HashSet<string> fields, CrmIncidencia item)
    {
        List<string> where = new();
        List<object> pars = new();
        AddWhereClave(connection, where, pars, fields, item, usarOriginal: true);
        if (where.Count == 0) return false;

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {C(TablaIncidencias)} WHERE {string.Join(" AND ", where)}";
        AgregarParametros(command, pars);
        object? result = command.ExecuteScalar();
        return result != null && result != DBNull.Value && Convert.ToInt32(result, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Inserts each listed field the table has, in a fixed order, with one parameter per column. A
    /// missing Fecha is stored as today and a blank text as NULL.
    /// </summary>
    private static void Insertar(DbConnection connection, HashSet<string> fields, CrmIncidencia i)
    {
        List<string> cols = new();
        List<object> pars = new();

        AddSet(cols, pars, fields, "CodCliente", i.CodCliente);
        AddSet(cols, pars, fields, "Tipo", i.Tipo);
        AddSet(cols, pars, fields, "Crea", i.Crea);
        AddSet(cols, pars, fields, "Fecha", i.Fecha ?? DateTime.Today);
        AddSet(cols, pars, fields, "Hora", ValorHoraParaGuardar(connection, fields, i.Fecha, i.Hora));
        AddSet(cols, pars, fields, "Duracion", i.Duracion);
        AddSet(cols, pars, fields, "Estado", i.Estado);
        AddSet(cols, pars, fields, "Asunto", i.Asunto);
        AddSet(cols, pars, fields, "Contacto", i.Contacto);
        AddSet(cols, pars, fields, "Tel", i.Tel);
        AddSet(cols, pars, fields, "Realiza", i.Realiza);
        AddSet(cols, pars, fields, "Pass", i.Pass);
        AddSet(cols, pars, fields, "Observaciones", i.Observaciones);
        AddSet(cols, pars, fields, "IdOportunidad", i.IdOportunidad);
        // A new row without an id gets MAX(IdActividad) + 1. The number is written back to the
        // item so the caller sees it.
        if (fields.Contains("IdActividad") && i.IdActividad == 0)
            i.IdActividad = SiguienteIdActividad(connection);
        AddSet(cols, pars, fields, "IdActividad", i.IdActividad);
        // Absent optional dates are sent as DBNull; the cast to object lets the nullable DateTime
        // and DBNull share one expression.
        AddSet(cols, pars, fields, "FechaVencimiento", i.FechaVencimiento ?? (object)DBNull.Value);
        AddSet(cols, pars, fields, "Completada", i.Completada);
        AddSet(cols, pars, fields, "FechaCompletada", i.FechaCompletada ?? (object)DBNull.Value);
        AddSet(cols, pars, fields, "Prioridad", ReglasPipeline.PrioridadNormalizada(i.Prioridad));

        // Placeholders 1..N are generated after all columns are collected, matching the names
        // AgregarParametros gives to pars in the same order.
        List<string> ph = Enumerable.Range(1, pars.Count).Select(DbEngineHelper.Placeholder).ToList();
        string sql = $"INSERT INTO {C(TablaIncidencias)} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", ph)})";
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        AgregarParametros(command, pars);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rewrites the row found by the item's key with its current values. CodCliente is not in the
    /// SET list, so an update never moves an incidence to another client.
    /// </summary>
    private static void Actualizar(DbConnection connection, HashSet<string> fields, CrmIncidencia i, bool darNumero)
    {
        List<string> sets = new();
        List<object> pars = new();

        AddUpdate(sets, pars, fields, "Tipo", i.Tipo);
        AddUpdate(sets, pars, fields, "Crea", i.Crea);
        AddUpdate(sets, pars, fields, "Fecha", i.Fecha ?? DateTime.Today);
        AddUpdate(sets, pars, fields, "Hora", ValorHoraParaGuardar(connection, fields, i.Fecha, i.Hora));
        AddUpdate(sets, pars, fields, "Duracion", i.Duracion);
        AddUpdate(sets, pars, fields, "Estado", i.Estado);
        AddUpdate(sets, pars, fields, "Asunto", i.Asunto);
        AddUpdate(sets, pars, fields, "Contacto", i.Contacto);
        AddUpdate(sets, pars, fields, "Tel", i.Tel);
        AddUpdate(sets, pars, fields, "Realiza", i.Realiza);
        AddUpdate(sets, pars, fields, "Pass", i.Pass);
        AddUpdate(sets, pars, fields, "Observaciones", i.Observaciones);
        AddUpdate(sets, pars, fields, "IdOportunidad", i.IdOportunidad);
        AddUpdate(sets, pars, fields, "FechaVencimiento", i.FechaVencimiento ?? (object)DBNull.Value);
        AddUpdate(sets, pars, fields, "Completada", i.Completada);
        AddUpdate(sets, pars, fields, "FechaCompletada", i.FechaCompletada ?? (object)DBNull.Value);
        AddUpdate(sets, pars, fields, "Prioridad", ReglasPipeline.PrioridadNormalizada(i.Prioridad));

        // Numbering is requested only through AsegurarIdActividad. Before a number is taken, the
        // stored key must match exactly one row. Zero matches means the row was changed or
        // removed, and two or more would make the UPDATE stamp the same id on all of them.
        if (darNumero && fields.Contains("IdActividad") && i.IdActividad == 0)
        {
            int coincidencias = ContarConLaClave(connection, fields, i);
            if (coincidencias != 1)
            {
                throw new InvalidOperationException(coincidencias == 0
                    ? "No se encuentra esta actividad para darle su número: quizá la ha cambiado otro puesto. Vuelve a abrir la oportunidad."
                    : $"Hay {coincidencias} actividades exactamente iguales (mismo cliente, tipo, fecha, hora y asunto) y no se puede saber cuál es esta. Cambia el asunto de una de ellas y vuelve a intentarlo.");
            }
            i.IdActividad = SiguienteIdActividad(connection);
        }
        // IdActividad is written even when darNumero is false, carrying the item's current value.
        AddUpdate(sets, pars, fields, "IdActividad", i.IdActividad);

        // The key parameters go into the same pars list after the SET values, so their
        // placeholders continue the numbering. With all 18 SET columns present, the first key
        // parameter is placeholder 19.
        List<string> where = new();
        AddWhereClave(connection, where, pars, fields, i, usarOriginal: true);
        string sql = $"UPDATE {C(TablaIncidencias)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}";
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        AgregarParametros(command, pars);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends the row key conditions. With usarOriginal, each key value comes from its Original*
    /// property unless that is blank (or null, for Fecha), in which case the current value is used.
    /// Every caller here passes true.
    /// </summary>
    private static void AddWhereClave(
        DbConnection connection,
        List<string> where,
        List<object> pars,
        HashSet<string> fields,
        CrmIncidencia i,
        bool usarOriginal)
    {
        string codCliente = usarOriginal && !string.IsNullOrWhiteSpace(i.OriginalCodCliente) ? i.OriginalCodCliente : i.CodCliente;
        string tipo = usarOriginal && !string.IsNullOrWhiteSpace(i.OriginalTipo) ? i.OriginalTipo : i.Tipo;
        DateTime? fecha = usarOriginal && i.OriginalFecha.HasValue ? i.OriginalFecha : i.Fecha;
        string hora = usarOriginal && !string.IsNullOrWhiteSpace(i.OriginalHora) ? i.OriginalHora : i.Hora;
        string asunto = usarOriginal && !string.IsNullOrWhiteSpace(i.OriginalAsunto) ? i.OriginalAsunto : i.Asunto;
        string crea = usarOriginal && !string.IsNullOrWhiteSpace(i.OriginalCrea) ? i.OriginalCrea : i.Crea;

        AddWhere(where, pars, fields, "CodCliente", codCliente);
        AddWhere(where, pars, fields, "Tipo", tipo);
        AddWhere(where, pars, fields, "Crea", crea);
        // A missing Fecha matches today, the same default that Insertar and Actualizar store.
        AddWhere(where, pars, fields, "Fecha", fecha ?? DateTime.Today);
        AddWhereHora(connection, where, pars, fields, hora);
        AddWhere(where, pars, fields, "Asunto", asunto);
    }

    /// <summary>
    /// Reads a code/description/extra lookup table. Column names are resolved from candidate lists
    /// and aliased to Codigo, Descripcion and Extra, so the reader uses fixed names whatever the
    /// real columns are called. Missing description or extra columns give empty strings, and a
    /// table without any code column gives an empty list.
    /// </summary>
    private static List<CrmLookupItem> ObtenerLookup(
        string tabla,
        string[] codigoCampos,
        string[] descripcionCampos,
        string[] extraCampos = null)
    {
        List<CrmLookupItem> resultados = new();

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        HashSet<string> fields = ObtenerCampos(connection, tabla);
        string campoCodigo = ResolverCampo(fields, codigoCampos);
        string campoDescripcion = ResolverCampo(fields, descripcionCampos);
        string campoExtra = extraCampos == null ? string.Empty : ResolverCampo(fields, extraCampos);
        if (string.IsNullOrWhiteSpace(campoCodigo)) return resultados;

        string columnas;
        if (!string.IsNullOrWhiteSpace(campoDescripcion))
        {
            columnas =
                $"{C(campoCodigo)} AS Codigo, {C(campoDescripcion)} AS Descripcion" +
                (string.IsNullOrWhiteSpace(campoExtra) ? "" : $", {C(campoExtra)} AS Extra");
        }
        else
        {
            columnas =
                $"{C(campoCodigo)} AS Codigo" +
                (string.IsNullOrWhiteSpace(campoExtra) ? "" : $", {C(campoExtra)} AS Extra");
        }

        string sql = $"SELECT {columnas} FROM {C(tabla)} ORDER BY {C(campoCodigo)}";
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // DBNull converts to an empty string, so NULL codes become blank and are dropped
            // below.
            resultados.Add(new CrmLookupItem
            {
                Codigo = reader["Codigo"]?.ToString()?.Trim() ?? string.Empty,
                Descripcion = campoDescripcion == string.Empty ? string.Empty : reader["Descripcion"]?.ToString()?.Trim() ?? string.Empty,
                Extra = campoExtra == string.Empty ? string.Empty : reader["Extra"]?.ToString()?.Trim() ?? string.Empty
            });
        }

        // Rows with blank codes are dropped. Codes that differ only in case collapse to the first
        // row read, which is the first in ORDER BY code order, so 'a' and 'A' keep whichever the
        // engine sorts first.
        return resultados
            .Where(r => !string.IsNullOrWhiteSpace(r.Codigo))
            .GroupBy(r => r.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Adds one INSERT column and its value if the table has the field, using the table's own
    /// spelling of the name. A skipped field adds to neither list, which keeps cols and pars
    /// aligned.
    /// </summary>
    private static void AddSet(List<string> cols, List<object> pars, HashSet<string> fields, string field, object value)
    {
        string campo = ResolverCampo(fields, field);
        if (string.IsNullOrWhiteSpace(campo)) return;
        cols.Add(C(campo));
        pars.Add(NormalizarValor(value));
    }

    /// <summary>
    /// Adds one 'column = placeholder' pair, numbering the placeholder after the values already in
    /// pars.
    /// </summary>
    private static void AddUpdate(List<string> sets, List<object> pars, HashSet<string> fields, string field, object value)
    {
        string campo = ResolverCampo(fields, field);
        if (string.IsNullOrWhiteSpace(campo)) return;
        sets.Add($"{C(campo)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
        pars.Add(NormalizarValor(value));
    }

    /// <summary>
    /// Adds one key condition. A field the table lacks adds no condition, so the match becomes
    /// wider instead of failing.
    /// </summary>
    private static void AddWhere(List<string> where, List<object> pars, HashSet<string> fields, string field, object value)
    {
        string campo = ResolverCampo(fields, field);
        if (string.IsNullOrWhiteSpace(campo)) return;
        object valor = NormalizarValor(value);
        // Un valor en blanco se guarda como NULL, y "= NULL" no casa con nada.
        if (valor is DBNull) { where.Add($"({C(campo)} IS NULL OR {C(campo)} = '')"); return; }
        where.Add($"{C(campo)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
        pars.Add(valor);
    }

    /// <summary>
    /// Adds the Hora key condition by comparing the stored time as text. A value that parses as a
    /// time is normalised first, so '9:05' becomes '09:05:00'. A value that does not parse is
    /// compared as trimmed text.
    /// </summary>
    private static void AddWhereHora(DbConnection connection, List<string> where, List<object> pars, HashSet<string> fields, string value)
    {
        string campo = ResolverCampo(fields, "Hora");
        if (string.IsNullOrWhiteSpace(campo)) return;

        // Postgres date/time columns are formatted with TO_CHAR; other columns go through
        // DbEngineHelper.ExpresionTextoTolerante. The blank test below uses this expression on
        // every engine.
        string expresion = EsColumnaFechaHora(connection, campo)
            ? $"TO_CHAR({C(campo)}, 'HH24:MI:SS')"
            : DbEngineHelper.ExpresionTextoTolerante(campo);

        // A blank hora is matched against NULL or an empty text expression with no parameter, so pars
        // and the placeholder numbering do not advance.
        if (string.IsNullOrWhiteSpace(value))
        {
            where.Add($"({C(campo)} IS NULL OR {expresion} = '')");
            return;
        }

        string valorNormalizado = value.Trim();
        if (TimeSpan.TryParse(valorNormalizado, CultureInfo.InvariantCulture, out TimeSpan hora))
            valorNormalizado = hora.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        // On engines other than Postgres, the comparison side is replaced by the Format function
        // with 'hh:nn:ss', where nn stands for minutes in that pattern.
        if (!DbEngineHelper.EsPostgres) expresion = $"Format({C(campo)}, 'hh:nn:ss')";
        where.Add($"{expresion} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
        pars.Add(valorNormalizado);
    }

    /// <summary>
    /// True only on Postgres, and only when DbEngineHelper reports the Incidencias column as a
    /// date/time type.
    /// </summary>
    private static bool EsColumnaFechaHora(DbConnection connection, string campoReal)
    {
        if (!DbEngineHelper.EsPostgres) return false;
        return DbEngineHelper.ObtenerColumnasConTipo(connection, TablaIncidencias)
            .TryGetValue(campoReal, out DbEngineHelper.ColumnaInfo? info) && info.EsFechaHora;
    }

    /// <summary>
    /// Builds the value written to Hora. Blank gives null, which NormalizarValor turns into NULL.
    /// For a text column, or on a non-Postgres engine, the trimmed text is stored. For a Postgres
    /// date/time column, a parseable time is added to Fecha's day (today if none): day 10 with
    /// '10:30' stores day 10 at 10:30:00. Unparseable text is passed through unchanged.
    /// </summary>
    private static object? ValorHoraParaGuardar(
        DbConnection connection,
        HashSet<string> fields,
        DateTime? fecha,
        string? horaTexto)
    {
        if (string.IsNullOrWhiteSpace(horaTexto)) return null;
        string valor = horaTexto.Trim();
        string campo = ResolverCampo(fields, "Hora");
        if (string.IsNullOrWhiteSpace(campo) || !EsColumnaFechaHora(connection, campo)) return valor;
        DateTime fechaBase = (fecha ?? DateTime.Today).Date;
        if (!TimeSpan.TryParse(valor, CultureInfo.InvariantCulture, out TimeSpan hora)) return valor;
        return fechaBase.Add(hora);
    }

    /// <summary>
    /// Prepares values for use as parameters. Null and blank strings become DBNull, other strings
    /// are trimmed, and DateTimeOffset keeps only its DateTime part, dropping the offset. Anything
    /// else is passed as is.
    /// </summary>
    private static object NormalizarValor(object value)
    {
        if (value == null) return DBNull.Value;
        if (value is string s) return string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();
        if (value is DateTimeOffset dtoff) return dtoff.DateTime;
        return value;
    }

    /// <summary>
    /// Adds a single parameter with a normalised value, named from the same index that Placeholder
    /// received.
    /// </summary>
    private static void AgregarParametro(DbCommand command, int indice, object valor)
    {
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice), NormalizarValor(valor));
    }

    /// <summary>
    /// Adds the values unchanged, naming them 1..N in list order. Callers must build the SQL
    /// placeholders in that same order.
    /// </summary>
    private static void AgregarParametros(DbCommand command, List<object> valores)
    {
        for (int i = 0; i < valores.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        }
    }

    /// <summary>
    /// Quotes an identifier the way DbEngineHelper does for the current engine.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Returns the table's column names as a case-insensitive set, so 'fecha' and 'Fecha' count as
    /// the same column.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerColumnasTabla(connection, tableName)
            .Keys
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Returns the table's own spelling of the first candidate present, checking candidates in
    /// order, or an empty string. With fields {'COD', 'Nombre'} and candidates 'Tipo', 'Codigo',
    /// 'Cod', the result is 'COD'.
    /// </summary>
    private static string ResolverCampo(HashSet<string> fields, params string[] candidates)
    {
        foreach (string candidate in candidates)
        {
            string campo = fields.FirstOrDefault(x => string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(campo)) return campo;
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads a column as trimmed text. A missing column or a NULL value gives an empty string.
    /// </summary>
    private static string GetString(IDataRecord row, HashSet<string> fields, params string[] names)
    {
        string campo = ResolverCampo(fields, names);
        if (string.IsNullOrWhiteSpace(campo)) return string.Empty;
        object value = row[campo];
        return value == null || value is DBNull ? string.Empty : value.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Parses the text with the invariant culture and NumberStyles.Any. Blank or unparseable text
    /// gives 0, so a NULL IdActividad reads as 0.
    /// </summary>
    private static int GetInt(IDataRecord row, HashSet<string> fields, params string[] names)
    {
        return int.TryParse(GetString(row, fields, names), NumberStyles.Any, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Native booleans are used as they are; any other value is judged by ReglasPipeline.EsSi on
    /// its text. A missing column or NULL gives false.
    /// </summary>
    private static bool GetBool(IDataRecord row, HashSet<string> fields, params string[] names)
    {
        string campo = ResolverCampo(fields, names);
        if (string.IsNullOrWhiteSpace(campo)) return false;

        object value = row[campo];
        if (value == null || value is DBNull) return false;
        if (value is bool boolValue) return boolValue;

        return ReglasPipeline.EsSi(value.ToString());
    }

    /// <summary>
    /// Keeps only the date part. Text values are parsed with the current culture and give null when
    /// parsing fails.
    /// </summary>
    private static DateTime? GetDate(IDataRecord row, HashSet<string> fields, params string[] names)
    {
        string campo = ResolverCampo(fields, names);
        if (string.IsNullOrWhiteSpace(campo)) return null;

        object value = row[campo];
        if (value == null || value is DBNull) return null;
        if (value is DateTime dt) return dt.Date;
        return DateTime.TryParse(value.ToString(), out DateTime parsed) ? parsed.Date : null;
    }

    /// <summary>
    /// Date/time values, such as those from a timestamp column, are formatted with 'HH:mm:ss'. Any
    /// other value is returned as trimmed text, and a missing column or NULL gives an empty string.
    /// </summary>
    private static string GetHora(IDataRecord row, HashSet<string> fields, params string[] names)
    {
        string campo = ResolverCampo(fields, names);
        if (string.IsNullOrWhiteSpace(campo)) return string.Empty;

        object value = row[campo];
        if (value == null || value is DBNull) return string.Empty;
        if (value is DateTime dt) return dt.ToString("HH:mm:ss");
        return value.ToString()?.Trim() ?? string.Empty;
    }
}
