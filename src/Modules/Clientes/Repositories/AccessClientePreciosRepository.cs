/*
 * Reads and writes special client or group prices in the company database's Tarifas table, where
 * column names can vary, so each operation first reads the table's real column set and resolves
 * every logical field against a list of accepted names. Reads filter by the client/group code or
 * by article code and turn each row into a ClientePrecioEspecial through tolerant converters that
 * fall back to empty, null or false. Saving validates the price, copies the family or subfamily
 * code into CodArticulo for family prices, then counts rows matching the key and either updates or
 * inserts. Every statement is parameterised with numbered placeholders whose order must match the
 * order in which values are added.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Repositories;

public class AccessClientePreciosRepository
{
    // Tabla real en el SQL Server importado, creada desde Access.
    private const string TablaTarifas = "Tarifas";

    /// <summary>
    /// Quotes a table or column name through DbEngineHelper.Comillas so that names resolved from
    /// the schema can be placed directly in the SQL text.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Returns the client's own rows and, when incluirGrupo is true, the group's rows as well, in a
    /// single query. Blank codes are dropped, so with both codes blank the result is an empty list
    /// and no connection is opened.
    /// </summary>
    public List<ClientePrecioEspecial> ObtenerPreciosCliente(string codCliente, string codGrupo, bool incluirGrupo)
    {
        var codigos = new List<string>();

        if (!string.IsNullOrWhiteSpace(codCliente))
            codigos.Add(codCliente.Trim());

        if (incluirGrupo && !string.IsNullOrWhiteSpace(codGrupo))
            codigos.Add(codGrupo.Trim());

        return ObtenerPreciosPorCodigos(codigos, codCliente, codGrupo);
    }

    /// <summary>
    /// Tarifas exclusivas de un grupo/tipo de cliente, sin mezclar tarifas de clientes individuales.
    /// Se usa al recalcular precios desde Roll / subsanar tipo, para no heredar precios especiales
    /// antiguos de un cliente concreto al cambiar su TipoCliente.
    /// </summary>
    public List<ClientePrecioEspecial> ObtenerPreciosSoloGrupo(string codGrupo)
    {
        var codigos = new List<string>();

        if (!string.IsNullOrWhiteSpace(codGrupo))
            codigos.Add(codGrupo.Trim());

        // An empty client code is passed so that MapTarifa marks every row whose code matches
        // codGrupo with Origen "Grupo".
        return ObtenerPreciosPorCodigos(codigos, string.Empty, codGrupo);
    }

    /// <summary>
    /// GuardarPrecio, Guardar, UpsertPrecio, ActualizarPrecio and InsertarOActualizar all delegate
    /// to GuardarTarifa with no other logic.
    /// </summary>
    public void GuardarPrecio(ClientePrecioEspecial precio)
    {
        GuardarTarifa(precio);
    }

    public void Guardar(ClientePrecioEspecial precio)
    {
        GuardarTarifa(precio);
    }

    public void UpsertPrecio(ClientePrecioEspecial precio)
    {
        GuardarTarifa(precio);
    }

    public void ActualizarPrecio(ClientePrecioEspecial precio)
    {
        GuardarTarifa(precio);
    }

    public void InsertarOActualizar(ClientePrecioEspecial precio)
    {
        GuardarTarifa(precio);
    }

    /// <summary>
    /// Guarda o actualiza una tarifa usando la tabla real «Tarifas».
    /// CodCliGru = Cliente o CodTipo; ArtOFamilia = true cuando la línea se aplica por Familia/Subfamilia.
    /// </summary>
    public void GuardarTarifa(ClientePrecioEspecial precio)
    {
        // A null price is ignored rather than rejected, while a blank CodCliGru raises an error.
        if (precio is null)
            return;

        if (string.IsNullOrWhiteSpace(precio.CodCliGru))
            throw new InvalidOperationException("Indica un Cliente o Grupo antes de guardar la tarifa.");

        // A price counts as a family price if ArtOFamilia is set or either family code is filled.
        // For example, ArtOFamilia true with both family codes blank fails the next check.
        var esFamilia = EsTarifaFamilia(precio);
        if (esFamilia && string.IsNullOrWhiteSpace(precio.CodFamilia) && string.IsNullOrWhiteSpace(precio.CodSubFamilia))
            throw new InvalidOperationException("Selecciona una Familia o Subfamilia antes de guardar la tarifa.");

        if (!esFamilia && string.IsNullOrWhiteSpace(precio.CodArticulo))
            throw new InvalidOperationException("Selecciona un Artículo antes de guardar la tarifa.");

        // Normalising before the lookup means that ExisteTarifa, UPDATE and INSERT all see the
        // same CodArticulo value.
        NormalizarClaveTarifa(precio);

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        // The column set is read once here and shared by the lookup and the write. Any logical
        // field with no matching column is left out of the statement.
        var fields = ObtenerCampos(connection, TablaTarifas);

        // Check-then-write: COUNT(*) on the key decides between UPDATE and INSERT, using two
        // separate commands on the same open connection.
        if (ExisteTarifa(connection, fields, precio))
            ActualizarTarifa(connection, fields, precio);
        else
            InsertarTarifa(connection, fields, precio);
    }

    /// <summary>
    /// Compatibilidad con el Catálogo de precios: búsqueda global de tarifas por CodArticulo.
    /// En la tabla Tarifas también incluye filas de familia/subfamilia cuando CodArticulo guarda la clave elegida.
    /// </summary>
    public List<ClientePrecioEspecial> ObtenerPreciosPorArticulo(string codArticulo)
    {
        var resultado = new List<ClientePrecioEspecial>();

        if (string.IsNullOrWhiteSpace(codArticulo))
            return resultado;

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var campos = ObtenerCampos(connection, TablaTarifas);
        // Without a recognisable article column no query is possible, so the result is empty
        // rather than an error.
        var campoClave = ResolverCampo(campos, "CodArticulo", "CodigoArticulo", "Articulo");
        if (string.IsNullOrWhiteSpace(campoClave))
            return resultado;

        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {C(TablaTarifas)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)}";
        AgregarParametro(command, 1, codArticulo.Trim());

        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                resultado.Add(MapTarifa(reader, campos, string.Empty, string.Empty));
        }

        // Names are looked up only after the reader's using block has closed it, because these
        // extra queries run on the same connection.
        foreach (var pe in resultado)
            pe.NombreCliGru = ResolverNombreCliGru(connection, pe.CodCliGru);

        return resultado;
    }

    /// <summary>
    /// Resolves a display name by trying Clientes first and then TipoCliente. A code present in
    /// both tables therefore gets the client's name. Any failure in either step is swallowed and
    /// the result falls back to an empty string.
    /// </summary>
    private static string ResolverNombreCliGru(DbConnection connection, string codCliGru)
    {
        if (string.IsNullOrWhiteSpace(codCliGru))
            return string.Empty;

        try
        {
            var camposClientes = ObtenerCampos(connection, "Clientes");
            var campoCodigo = ResolverCampo(camposClientes, "CodCliente", "Codigo");
            var campoNombre = ResolverCampo(camposClientes, "Nombre", "RazonSocial");
            // Both a code column and a name column must exist. Otherwise this step is skipped and
            // the group table is tried.
            if (!string.IsNullOrWhiteSpace(campoCodigo) && !string.IsNullOrWhiteSpace(campoNombre))
            {
                using var comandoCliente = connection.CreateCommand();
                comandoCliente.CommandText = $"SELECT {C(campoNombre)} FROM {C("Clientes")} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
                AgregarParametro(comandoCliente, 1, codCliGru);
                var resultadoCliente = comandoCliente.ExecuteScalar();
                // A missing row gives null and a NULL column gives DBNull; both fall through to
                // the next lookup.
                if (resultadoCliente is not null and not DBNull)
                    return Convert.ToString(resultadoCliente, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
        catch
        {
            // Si no existe la tabla Clientes o falla la consulta, continuamos con TipoCliente.
        }

        try
        {
            var camposGrupos = ObtenerCampos(connection, "TipoCliente");
            var campoCodigo = ResolverCampo(camposGrupos, "CodTipo", "CodGrupo", "Codigo");
            var campoNombre = ResolverCampo(camposGrupos, "Descripcion", "Nombre");
            if (!string.IsNullOrWhiteSpace(campoCodigo) && !string.IsNullOrWhiteSpace(campoNombre))
            {
                using var comandoGrupo = connection.CreateCommand();
                comandoGrupo.CommandText = $"SELECT {C(campoNombre)} FROM {C("TipoCliente")} WHERE {C(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
                AgregarParametro(comandoGrupo, 1, codCliGru);
                var resultadoGrupo = comandoGrupo.ExecuteScalar();
                if (resultadoGrupo is not null and not DBNull)
                    return Convert.ToString(resultadoGrupo, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
        catch
        {
            // La tabla TipoCliente puede no existir en bases antiguas; la tarifa sigue mostrándose por código.
        }

        return string.Empty;
    }

    private List<ClientePrecioEspecial> ObtenerPreciosPorCodigos(List<string> codigos, string codCliente, string codGrupo)
    {
        var resultado = new List<ClientePrecioEspecial>();
        // Blank codes are removed, the rest are trimmed, and duplicates are removed ignoring case.
        // For example, [" C01", "c01", ""] becomes ["C01"], so the same code never gets two
        // parameters.
        codigos = [.. codigos
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        if (codigos.Count == 0)
            return resultado;

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        var campos = ObtenerCampos(connection, TablaTarifas);
        // Candidates are tried in order, so CodCliGru is preferred over CodCliente, CodGrupo and
        // ClienteGrupo when several of these columns exist.
        var campoCliGru = ResolverCampo(campos, "CodCliGru", "CodCliente", "CodGrupo", "ClienteGrupo");
        if (string.IsNullOrWhiteSpace(campoCliGru))
            return resultado;

        // Builds one equality per code, numbered from 1 in list order. For example, two codes give
        // "col = placeholder(1) OR col = placeholder(2)", and the loop below adds the parameters
        // in that same order.
        var filtroCodigos = string.Join(" OR ", codigos.Select((_, i) => C(campoCliGru) + " = " + DbEngineHelper.Placeholder(i + 1)));

        using var command = connection.CreateCommand();
        // Ordering by the client/group column keeps each code's rows together in the result.
        command.CommandText = $"SELECT * FROM {C(TablaTarifas)} WHERE {filtroCodigos} ORDER BY {C(campoCliGru)}";
        for (var i = 0; i < codigos.Count; i++)
            AgregarParametro(command, i + 1, codigos[i]);

        using var reader = command.ExecuteReader();
        while (reader.Read())
            resultado.Add(MapTarifa(reader, campos, codCliente, codGrupo));

        return resultado;
    }

    /// <summary>
    /// The alias lists here repeat those in Alternativas, so a column name added there must also be
    /// added here for reads to find it.
    /// </summary>
    private static ClientePrecioEspecial MapTarifa(System.Data.IDataRecord row, HashSet<string> fields, string codCliente, string codGrupo)
    {
        var precio = new ClientePrecioEspecial
        {
            CodCliGru = GetString(row, fields, "CodCliGru", "CodCliente", "CodGrupo", "ClienteGrupo"),
            CodArticulo = GetString(row, fields, "CodArticulo", "CodigoArticulo", "Articulo"),
            DescripcionArticulo = GetString(row, fields, "DescripcionArticulo", "Descripcion", "DescArticulo"),
            CodMoneda = GetString(row, fields, "CodMoneda", "Moneda"),
            FormulaCalculo = GetString(row, fields, "FormulaCalculo", "Formula"),
            CodFamilia = GetString(row, fields, "CodFamilia", "Familia"),
            CodSubFamilia = GetString(row, fields, "CodSubFamilia", "CodSubFamil", "SubFamilia"),
            Precio = GetDecimal(row, fields, "Precio"),
            Comision = GetDecimal(row, fields, "Comision"),
            DtoLinea = GetDecimal(row, fields, "DtoLinea", "DtoEnLinea", "Dto"),
            FechaUltModif = GetDate(row, fields, "FechaUltModif", "FechaModif", "FechaModificacion"),
            ArtOFamilia = GetBool(row, fields, "ArtOFamilia", "ArticuloOFamilia")
        };

        // A row is a group row only when its code equals codGrupo and differs from codCliente,
        // ignoring case. For example, with client "C01", group "G1" and a row code "g1", Origen is
        // "Grupo"; if client and group were both "G1", the row would stay "Cliente".
        var esGrupo = !string.IsNullOrWhiteSpace(codGrupo)
            && string.Equals(precio.CodCliGru, codGrupo, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(precio.CodCliGru, codCliente, StringComparison.OrdinalIgnoreCase);

        // Origen and Tipo are set through reflection, so the mapping still works if the model
        // lacks these properties or they are read-only.
        SetIfWritable(precio, "Origen", esGrupo ? "Grupo" : "Cliente");
        // Uses the same test as EsTarifaFamilia, so a row read back is classed the same way it was
        // saved.
        var esTarifaFamilia = !string.IsNullOrWhiteSpace(precio.CodFamilia) || !string.IsNullOrWhiteSpace(precio.CodSubFamilia) || precio.ArtOFamilia;
        SetIfWritable(precio, "Tipo", esTarifaFamilia ? "Familia/Subfamilia" : "Artículo");

        return precio;
    }

    /// <summary>
    /// Builds the column list and the parameter list side by side. Columns that cannot be resolved
    /// are skipped along with their value, so the placeholders 1..n always line up with the
    /// columns.
    /// </summary>
    private static void InsertarTarifa(DbConnection connection, HashSet<string> fields, ClientePrecioEspecial p)
    {
        var cols = new List<string>();
        var pars = new List<object?>();
        var esFamilia = EsTarifaFamilia(p);

        AddInsertSet(cols, pars, fields, "CodCliGru", Requerido(p.CodCliGru));
        // Family prices store the subfamily, family or article code in CodArticulo, in that order
        // of preference; article prices store the trimmed article code.
        AddInsertSet(cols, pars, fields, "CodArticulo", esFamilia ? CodigoArticuloParaFamilia(p) : Requerido(p.CodArticulo));
        AddInsertSet(cols, pars, fields, "Precio", p.Precio);
        AddInsertSet(cols, pars, fields, "CodMoneda", Opcional(p.CodMoneda));
        AddInsertSet(cols, pars, fields, "FormulaCalculo", Opcional(p.FormulaCalculo));
        AddInsertSet(cols, pars, fields, "Comision", p.Comision);
        AddInsertSet(cols, pars, fields, "DtoLinea", p.DtoLinea);
        // For article prices the family columns are written as NULL. For family prices, a blank
        // CodFamilia becomes an empty string, which AgregarParametro turns into NULL.
        AddInsertSet(cols, pars, fields, "CodFamilia", esFamilia ? Requerido(p.CodFamilia) : null);
        AddInsertSet(cols, pars, fields, "CodSubFamilia", esFamilia ? Opcional(p.CodSubFamilia) : null);
        AddInsertSet(cols, pars, fields, "ArtOFamilia", esFamilia);
        // The model's date is kept when present; otherwise today's date is stored.
        AddInsertSet(cols, pars, fields, "FechaUltModif", p.FechaUltModif ?? DateTime.Today);

        var valores = string.Join(", ", Enumerable.Range(1, pars.Count).Select(i => DbEngineHelper.Placeholder(i)));
        using var command = connection.CreateCommand();
        command.CommandText = $"INSERT INTO {C(TablaTarifas)} ({string.Join(", ", cols)}) VALUES ({valores})";
        for (var i = 0; i < pars.Count; i++)
            AgregarParametro(command, i + 1, pars[i]);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// SET parameters are numbered first, and AddWhereClave continues on the same pars list. In the
    /// command text the key placeholders therefore follow the SET values, and the single loop below
    /// binds both.
    /// </summary>
    private static void ActualizarTarifa(DbConnection connection, HashSet<string> fields, ClientePrecioEspecial p)
    {
        var sets = new List<string>();
        var pars = new List<object?>();
        var esFamilia = EsTarifaFamilia(p);

        // CodCliGru / CodArticulo no se cambian cuando ya existe la tarifa: son la clave.
        AddUpdateSet(sets, pars, fields, "CodArticulo", esFamilia ? CodigoArticuloParaFamilia(p) : Requerido(p.CodArticulo));
        AddUpdateSet(sets, pars, fields, "Precio", p.Precio);
        AddUpdateSet(sets, pars, fields, "CodMoneda", Opcional(p.CodMoneda));
        AddUpdateSet(sets, pars, fields, "FormulaCalculo", Opcional(p.FormulaCalculo));
        AddUpdateSet(sets, pars, fields, "Comision", p.Comision);
        AddUpdateSet(sets, pars, fields, "DtoLinea", p.DtoLinea);
        AddUpdateSet(sets, pars, fields, "CodFamilia", esFamilia ? Requerido(p.CodFamilia) : null);
        AddUpdateSet(sets, pars, fields, "CodSubFamilia", esFamilia ? Opcional(p.CodSubFamilia) : null);
        AddUpdateSet(sets, pars, fields, "ArtOFamilia", esFamilia);
        // The modification date is always set to today on update, ignoring FechaUltModif on the
        // model.
        AddUpdateSet(sets, pars, fields, "FechaUltModif", DateTime.Today);

        // If no writable column resolves, nothing is sent.
        if (sets.Count == 0)
            return;

        var where = new List<string>();
        // Must run after every AddUpdateSet call, because its placeholder numbers depend on
        // pars.Count at this point.
        AddWhereClave(where, pars, fields, p);

        using var command = connection.CreateCommand();
        command.CommandText = $"UPDATE {C(TablaTarifas)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}";
        for (var i = 0; i < pars.Count; i++)
            AgregarParametro(command, i + 1, pars[i]);

        command.ExecuteNonQuery();
    }

    private static bool ExisteTarifa(DbConnection connection, HashSet<string> fields, ClientePrecioEspecial p)
    {
        var where = new List<string>();
        var pars = new List<object?>();
        AddWhereClave(where, pars, fields, p);
        // With no key column found, the price is treated as new and GuardarTarifa inserts it.
        if (where.Count == 0)
            return false;

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM " + C(TablaTarifas) + " WHERE " + string.Join(" AND ", where);
        for (var i = 0; i < pars.Count; i++)
            AgregarParametro(command, i + 1, pars[i]);

        var result = command.ExecuteScalar();
        // Converts the scalar with Convert.ToInt32, because the count's numeric type can differ by
        // provider.
        return result is not null and not DBNull && Convert.ToInt32(result, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Builds the row key: CodCliGru, the ArtOFamilia flag when present, and then either the family
    /// pair or the article code with both family columns empty. Each parameterised condition takes
    /// the next number after the values already in pars.
    /// </summary>
    private static void AddWhereClave(List<string> where, List<object?> pars, HashSet<string> fields, ClientePrecioEspecial p)
    {
        var esFamilia = EsTarifaFamilia(p);

        AddWhereText(where, pars, fields, "CodCliGru", Requerido(p.CodCliGru));
        // Only a column named ArtOFamilia in any casing is matched here. The ArticuloOFamilia
        // alias used elsewhere is not checked for the key.
        if (ContainsField(fields, "ArtOFamilia"))
        {
            where.Add(C("ArtOFamilia") + " = " + DbEngineHelper.Placeholder(pars.Count + 1));
            pars.Add(esFamilia);
        }

        if (esFamilia)
        {
            // Para familia/subfamilia la clave es la familia y la subfamilia: CodArticulo puede venir
            // vacío en las tarifas que no se grabaron desde aquí, y el UPDATE ya lo rellena.
            AddWhereText(where, pars, fields, "CodFamilia", Opcional(p.CodFamilia));
            // A blank subfamily matches rows where it is NULL or empty. For example, family "F1"
            // with no subfamily matches only the plain family row, not the "F1" rows that have a
            // subfamily.
            AddWhereText(where, pars, fields, "CodSubFamilia", Opcional(p.CodSubFamilia));
        }
        else
        {
            // A blank article code adds an IS NULL-or-empty condition instead of a parameter.
            AddWhereText(where, pars, fields, "CodArticulo", Opcional(p.CodArticulo));
            // Evita chocar con una tarifa de familia que tenga la misma cadena en CodArticulo.
            AddWhereEmpty(where, fields, "CodFamilia");
            AddWhereEmpty(where, fields, "CodSubFamilia");
        }
    }

    /// <summary>
    /// This runs before the lookup and the write, so CodArticulo already holds the subfamily or
    /// family code when the row is written. Article prices are left untouched.
    /// </summary>
    private static void NormalizarClaveTarifa(ClientePrecioEspecial p)
    {
        // Article prices are left unchanged. Family prices get CodArticulo replaced only when a
        // non-blank code can be derived.
        if (!EsTarifaFamilia(p))
            return;

        // Formato compatible con la versión anterior de Access donde CodArticulo curiosamente se reutilizaba
        // también para las tarifas por familia. En SQL lo guardamos siempre, aunque además se rellenen CodFamilia/CodSubFamilia.
        var codigoFamilia = CodigoArticuloParaFamilia(p) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(codigoFamilia))
            p.CodArticulo = codigoFamilia;
    }

    /// <summary>
    /// Preference is subfamily, then family, then the existing article code. For example, family
    /// "F1" with subfamily "S3" gives "S3"; if everything is blank it returns null.
    /// </summary>
    private static string? CodigoArticuloParaFamilia(ClientePrecioEspecial p)
    {
        var sub = (p.CodSubFamilia ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(sub))
            return sub;

        var fam = (p.CodFamilia ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(fam))
            return fam;

        var art = (p.CodArticulo ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(art) ? null : art;
    }

    private static bool EsTarifaFamilia(ClientePrecioEspecial p)
    {
        return p.ArtOFamilia || !string.IsNullOrWhiteSpace(p.CodFamilia) || !string.IsNullOrWhiteSpace(p.CodSubFamilia);
    }

    /// <summary>
    /// Never returns null. A blank value becomes an empty string, which NormalizarValor later sends
    /// as NULL.
    /// </summary>
    private static string Requerido(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Trims the value and maps blank input to null, so optional text columns never store
    /// whitespace.
    /// </summary>
    private static string? Opcional(string? value)
    {
        var t = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }

    private static void AddInsertSet(List<string> cols, List<object?> pars, HashSet<string> fields, string field, object? value)
    {
        // The logical name is translated into the real column through the alias list; an unknown
        // name such as "Precio" is looked up as is.
        var realField = ResolverCampo(fields, Alternativas(field));
        if (string.IsNullOrWhiteSpace(realField))
            return;

        cols.Add(C(realField));
        pars.Add(value);
    }

    private static void AddUpdateSet(List<string> sets, List<object?> pars, HashSet<string> fields, string field, object? value)
    {
        var realField = ResolverCampo(fields, Alternativas(field));
        if (string.IsNullOrWhiteSpace(realField))
            return;

        // The placeholder number is taken from the current parameter count, so calls must add SET
        // items and their values strictly in pairs.
        sets.Add(C(realField) + " = " + DbEngineHelper.Placeholder(pars.Count + 1));
        pars.Add(value);
    }

    private static void AddWhereText(List<string> where, List<object?> pars, HashSet<string> fields, string field, string? value)
    {
        var realField = ResolverCampo(fields, Alternativas(field));
        if (string.IsNullOrWhiteSpace(realField))
            return;

        // A blank value matches both NULL and empty-string columns and adds no parameter, so
        // numbering does not advance.
        if (string.IsNullOrWhiteSpace(value))
        {
            where.Add($"({C(realField)} IS NULL OR {C(realField)} = '')");
            return;
        }

        where.Add(C(realField) + " = " + DbEngineHelper.Placeholder(pars.Count + 1));
        pars.Add(value.Trim());
    }

    /// <summary>
    /// Adds a condition that the column is NULL or empty, with no parameter; if the column does not
    /// exist, nothing is added.
    /// </summary>
    private static void AddWhereEmpty(List<string> where, HashSet<string> fields, string field)
    {
        var realField = ResolverCampo(fields, Alternativas(field));
        if (string.IsNullOrWhiteSpace(realField))
            return;

        where.Add($"({C(realField)} IS NULL OR {C(realField)} = '')");
    }

    /// <summary>
    /// Every value passes through NormalizarValor and is bound under the name DbEngineHelper gives
    /// for its index, matching DbEngineHelper.Placeholder for the same number.
    /// </summary>
    private static void AgregarParametro(DbCommand command, int indice, object? value)
    {
        var normalizado = NormalizarValor(value);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice), normalizado);
    }

    /// <summary>
    /// null and blank strings become DBNull, and other strings are trimmed. Non-string values such
    /// as decimals, booleans and dates pass through unchanged; a null decimal? arrives here as null
    /// and becomes DBNull.
    /// </summary>
    private static object NormalizarValor(object? value)
    {
        if (value is null)
            return DBNull.Value;

        if (value is string s)
        {
            return string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();
        }

        return value;
    }

    /// <summary>
    /// The set ignores case, so Contains and later lookups treat "codarticulo" and "CodArticulo" as
    /// the same column.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection connection, string tableName)
    {
        // En el SQL Server importado de Access, el nombre real de columna puede variar:
        // Artículo/Articulo/CodigoArticulo, Familia/CodFamilia, SubFamilia/Subfamilia/CodSubFamil...
        return DbEngineHelper
            .ObtenerColumnasTabla(connection, tableName)
            .Keys
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool ContainsField(HashSet<string> fields, string field) => fields.Contains(field);

    /// <summary>
    /// Maps a logical field to the column names accepted for it, in order of preference. Any other
    /// name is returned as a one-element list of itself.
    /// </summary>
    private static string[] Alternativas(string field) => field switch
    {
        "CodCliGru" => new[] { "CodCliGru", "CodCliente", "CodGrupo", "ClienteGrupo" },
        "CodArticulo" => new[] { "CodArticulo", "CodigoArticulo", "Articulo" },
        "CodMoneda" => new[] { "CodMoneda", "Moneda" },
        "FormulaCalculo" => new[] { "FormulaCalculo", "Formula" },
        "CodFamilia" => new[] { "CodFamilia", "Familia" },
        "CodSubFamilia" => new[] { "CodSubFamilia", "CodSubFamil", "SubFamilia" },
        "DtoLinea" => new[] { "DtoLinea", "DtoEnLinea", "Dto" },
        "FechaUltModif" => new[] { "FechaUltModif", "FechaModif", "FechaModificacion" },
        "ArtOFamilia" => new[] { "ArtOFamilia", "ArticuloOFamilia" },
        _ => new[] { field }
    };

    /// <summary>
    /// Returns the column name as the schema spells it, so the SQL uses its exact casing. For
    /// example, with columns {"articulo", "CodigoArticulo"} and candidates CodArticulo,
    /// CodigoArticulo, Articulo, the result is "CodigoArticulo". No match gives an empty string.
    /// </summary>
    private static string ResolverCampo(HashSet<string> fields, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var found = fields.FirstOrDefault(f => string.Equals(f, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(found))
                return found;
        }

        return string.Empty;
    }

    private static string GetString(System.Data.IDataRecord row, HashSet<string> fields, params string[] names)
    {
        var field = ResolverCampo(fields, names);
        if (string.IsNullOrWhiteSpace(field))
            return string.Empty;

        try
        {
            // The value is converted with ToString and trimmed; NULL and any read error give an
            // empty string.
            return row[field] is null or DBNull ? string.Empty : row[field]?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static decimal? GetDecimal(System.Data.IDataRecord row, HashSet<string> fields, params string[] names)
    {
        var text = GetString(row, fields, names);
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The current culture is tried first and the invariant culture only if that fails.
        // NumberStyles.Any also accepts signs, currency symbols and group separators. Text that
        // neither culture accepts gives null.
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var d))
            return d;
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            return d;

        return null;
    }

    private static DateTime? GetDate(System.Data.IDataRecord row, HashSet<string> fields, params string[] names)
    {
        var field = ResolverCampo(fields, names);
        if (string.IsNullOrWhiteSpace(field))
            return null;

        try
        {
            var value = row[field];
            if (value is null or DBNull)
                return null;
            // Date-typed columns are returned directly; text is parsed with the current culture,
            // and anything else or any read error gives null.
            if (value is DateTime dt)
                return dt;
            if (DateTime.TryParse(value.ToString(), out var parsed))
                return parsed;
        }
        catch
        {
        }

        return null;
    }

    private static bool GetBool(System.Data.IDataRecord row, HashSet<string> fields, params string[] names)
    {
        var text = GetString(row, fields, names);
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // "True"/"False" in any casing parse directly. Otherwise "1", "-1", "Sí" and "Si" count as
        // true, and every other value, including "0", is false.
        if (bool.TryParse(text, out var b))
            return b;

        return text == "1" || text == "-1" || text.Equals("Sí", StringComparison.OrdinalIgnoreCase) || text.Equals("Si", StringComparison.OrdinalIgnoreCase);
    }
    private static void SetIfWritable(object target, string propertyName, object? value)
    {
        // The lookup ignores case and includes non-public instance properties.
        var property = target.GetType().GetProperty(
            propertyName,
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.IgnoreCase);

        // A missing or read-only property is skipped without error.
        if (property is null || !property.CanWrite)
            return;

        try
        {
            // Exceptions from the setter, such as a value of the wrong type, are swallowed so
            // mapping a row never fails here.
            property.SetValue(target, value);
        }
        catch
        {
        }
    }
}
