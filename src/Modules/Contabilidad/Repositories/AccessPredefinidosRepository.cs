/*
 * Reads and writes predefined entry templates: headers in the Predefinidos table and their lines
 * in PredefApu, both found by name ignoring case. Each public method opens its own company
 * connection and resolves the real table and column spelling from the schema. It then builds SQL
 * with quoted identifiers and numbered parameters from DbEngineHelper. Renaming a header renames
 * its lines, and deleting a header deletes its lines first. A column missing from the schema falls
 * back to the requested name, and unreadable values read back as empty, false or zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed class AccessPredefinidosRepository
{
    /// <summary>
    /// Quotes a resolved table or column name through DbEngineHelper so it can be placed directly
    /// in the SQL text.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);
    // ── Cabeceras ─────────────────────────────────────────────────────────────

    public List<PlantillaPredefinida> ObtenerPlantillas()
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // ResolverTabla returns an empty string when the schema has no such table, and the check
        // below then returns an empty list without running a query.
        string t = ResolverTabla(cn, "Predefinidos");
        if (string.IsNullOrWhiteSpace(t)) return [];
        var f = ObtenerCampos(cn, t);
        string cod = ResolverCampo(f, "CodPredef");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {C(t)} ORDER BY {C(cod)}";
        using var rd = cmd.ExecuteReader();
        var list = new List<PlantillaPredefinida>();
        while (rd.Read())
            list.Add(new PlantillaPredefinida
            {
                CodPredef = GetString(rd, f, "CodPredef"),
                Descripcion = GetString(rd, f, "Descripcion")
            });
        return list;
    }

    /// <summary>
    /// Inserts when esNueva; otherwise updates the row whose code is codigoOriginal. The code is
    /// stored trimmed, and a null Descripcion is stored as an empty string.
    /// </summary>
    public void GuardarPlantilla(PlantillaPredefinida p, bool esNueva, string? codigoOriginal = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string t = ResolverTabla(cn, "Predefinidos");
        var f = ObtenerCampos(cn, t);
        string cod = ResolverCampo(f, "CodPredef"), desc = ResolverCampo(f, "Descripcion");
        if (esNueva)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {C(t)} ({C(cod)}, {C(desc)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)})";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), p.CodPredef.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), p.Descripcion ?? "");
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(t)} SET {C(cod)}={DbEngineHelper.Placeholder(1)}, {C(desc)}={DbEngineHelper.Placeholder(2)} WHERE {C(cod)} = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), p.CodPredef.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), p.Descripcion ?? "");
            // When codigoOriginal is not given, the current code is used, so a plain edit matches
            // its own row. With codigoOriginal "001" and CodPredef "005", row 001 becomes 005.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (codigoOriginal ?? p.CodPredef).Trim());
            cmd.ExecuteNonQuery();
            // Lines follow a renamed header. Both codes are compared after trimming, so " 001"
            // against "001" is not a rename. The lines are updated only when the codes differ and
            // PredefApu exists; in the example above, lines with code 001 become 005.
            string nuevo = p.CodPredef.Trim(), viejo = (codigoOriginal ?? p.CodPredef).Trim();
            string lineaT = ResolverTabla(cn, "PredefApu");
            if (nuevo != viejo && !string.IsNullOrWhiteSpace(lineaT))
            {
                string codL = ResolverCampo(ObtenerCampos(cn, lineaT), "CodPredef");
                using var ul = cn.CreateCommand();
                ul.CommandText = $"UPDATE {C(lineaT)} SET {C(codL)}={DbEngineHelper.Placeholder(1)} WHERE {C(codL)} = {DbEngineHelper.Placeholder(2)}";
                DbEngineHelper.AgregarParametro(ul, DbEngineHelper.NombreParametro(1), nuevo);
                DbEngineHelper.AgregarParametro(ul, DbEngineHelper.NombreParametro(2), viejo);
                ul.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Deletes the header and, when PredefApu exists, its lines. codPredef is trimmed before
    /// matching in both statements.
    /// </summary>
    public void EliminarPlantilla(string codPredef)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // Líneas primero si existe PredefApu
        string lineaT = ResolverTabla(cn, "PredefApu");
        if (!string.IsNullOrWhiteSpace(lineaT))
        {
            var fl = ObtenerCampos(cn, lineaT);
            string codL = ResolverCampo(fl, "CodPredef");
            using var dl = cn.CreateCommand();
            dl.CommandText = $"DELETE FROM {C(lineaT)} WHERE {C(codL)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(dl, DbEngineHelper.NombreParametro(1), codPredef.Trim());
            dl.ExecuteNonQuery();
        }
        string t = ResolverTabla(cn, "Predefinidos");
        var f = ObtenerCampos(cn, t);
        string cod = ResolverCampo(f, "CodPredef");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(t)} WHERE {C(cod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codPredef.Trim());
        cmd.ExecuteNonQuery();
    }

    public string ObtenerSiguienteCodPredef()
    {
        // Loads every template and keeps the largest code that parses as an integer; codes that
        // don't parse are ignored. For codes "001", "007" and "AB", max is 7 and the result is
        // "008". With no numeric codes the result is "001". Padding never shortens, so after 999
        // comes "1000".
        var codigos = ObtenerPlantillas().Select(p => p.CodPredef).ToList();
        int max = 0;
        foreach (string c in codigos) if (int.TryParse(c, out int n) && n > max) max = n;
        return (max + 1).ToString().PadLeft(3, '0');
    }

    // ── Líneas ────────────────────────────────────────────────────────────────

    public List<LineaPredefinida> ObtenerLineas(string codPredef)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // Returns an empty list when the PredefApu table is absent.
        string t = ResolverTabla(cn, "PredefApu");
        if (string.IsNullOrWhiteSpace(t)) return [];
        var f = ObtenerCampos(cn, t);
        string cod = ResolverCampo(f, "CodPredef");
        string num = ResolverCampo(f, "Num");
        using var cmd = cn.CreateCommand();
        // Lines come back sorted by the Num column, matched on the trimmed template code.
        cmd.CommandText = $"SELECT * FROM {C(t)} WHERE {C(cod)} = {DbEngineHelper.Placeholder(1)} ORDER BY {C(num)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codPredef.Trim());
        using var rd = cmd.ExecuteReader();
        var list = new List<LineaPredefinida>();
        while (rd.Read())
            list.Add(new LineaPredefinida
            {
                CodPredef = GetString(rd, f, "CodPredef"),
                Num = GetString(rd, f, "Num"),
                CodCuenta = GetString(rd, f, "CodCuenta"),
                Titulo = GetString(rd, f, "Titulo"),
                EsDebe = GetBool(rd, f, "DH"),
                Cantidad = GetDecimal(rd, f, "Cantidad")
            });
        return list;
    }

    /// <summary>
    /// Inserts when esNueva; otherwise updates the line found by its template code and numOriginal,
    /// or the current Num when numOriginal is null.
    /// </summary>
    public void GuardarLinea(LineaPredefinida l, bool esNueva, string? numOriginal = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string t = ResolverTabla(cn, "PredefApu");
        var f = ObtenerCampos(cn, t);
        string cod = ResolverCampo(f, "CodPredef"), num = ResolverCampo(f, "Num");
        string cta = ResolverCampo(f, "CodCuenta"), tit = ResolverCampo(f, "Titulo");
        string dh = ResolverCampo(f, "DH"), cant = ResolverCampo(f, "Cantidad");

        if (esNueva)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {C(t)} ({C(cod)}, {C(num)}, {C(cta)}, {C(tit)}, {C(dh)}, {C(cant)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)}, {DbEngineHelper.Placeholder(6)})";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), l.CodPredef.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), l.Num.Trim());
            // Unlike the key fields, account and title are stored untrimmed, and null becomes an
            // empty string.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), l.CodCuenta ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), l.Titulo ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), l.EsDebe);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), l.Cantidad);
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            // CodPredef appears in SET and in WHERE with the same value, so an update can renumber
            // a line but never move it to another template.
            cmd.CommandText = $"UPDATE {C(t)} SET {C(cod)}={DbEngineHelper.Placeholder(1)}, {C(num)}={DbEngineHelper.Placeholder(2)}, {C(cta)}={DbEngineHelper.Placeholder(3)}, {C(tit)}={DbEngineHelper.Placeholder(4)}, {C(dh)}={DbEngineHelper.Placeholder(5)}, {C(cant)}={DbEngineHelper.Placeholder(6)} WHERE {C(cod)} = {DbEngineHelper.Placeholder(7)} AND {C(num)} = {DbEngineHelper.Placeholder(8)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), l.CodPredef.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), l.Num.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), l.CodCuenta ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), l.Titulo ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), l.EsDebe);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), l.Cantidad);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), l.CodPredef.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), (numOriginal ?? l.Num).Trim());
            cmd.ExecuteNonQuery();
        }
    }

    public void EliminarLinea(string codPredef, string num)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string t = ResolverTabla(cn, "PredefApu");
        var f = ObtenerCampos(cn, t);
        // num2 holds the column name, because num is already the parameter holding the line
        // number.
        string cod = ResolverCampo(f, "CodPredef"), num2 = ResolverCampo(f, "Num");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(t)} WHERE {C(cod)} = {DbEngineHelper.Placeholder(1)} AND {C(num2)} = {DbEngineHelper.Placeholder(2)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codPredef.Trim());
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), num.Trim());
        cmd.ExecuteNonQuery();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static HashSet<string> ObtenerNombresTablas(DbConnection cn)
        => new(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the table name as the schema spells it, matched ignoring case, or an empty string when
    /// it is absent. The name list is fetched from the schema again on each call.
    /// </summary>
    private static string ResolverTabla(DbConnection cn, string tableName)
    {
        var names = ObtenerNombresTablas(cn);
        return names.FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// An empty table name returns an empty set without reading the schema, which makes
    /// ResolverCampo fall back to the requested names.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(tabla)) return campos;
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
        foreach (string nombre in columnas.Keys) campos.Add(nombre);
        return campos;
    }

    /// <summary>
    /// Tries the candidates in order and returns the schema's spelling of the first one present.
    /// When none is present it returns the first candidate as given, so the SQL still names the
    /// expected column. If the schema has "codpredef", asking for "CodPredef" returns "codpredef".
    /// Every call in this class passes a single name.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] candidatos)
    {
        foreach (string candidato in candidatos)
        {
            string? encontrado = campos.FirstOrDefault(c => c.Equals(candidato, StringComparison.OrdinalIgnoreCase));
            if (encontrado is not null) return encontrado;
        }
        return candidatos.FirstOrDefault() ?? "";
    }

    private static string GetString(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        // DBNull gives an empty string, and any other value is converted and trimmed. Any
        // exception, such as the reader lacking the column, also yields an empty string.
        try { var v = rd[ResolverCampo(campos, nombre)]; return v is DBNull ? "" : v.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }

    private static bool GetBool(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        // DBNull gives false. Convert.ToBoolean turns a nonzero number such as -1 into true and
        // accepts "True" or "False" text. Anything that fails to convert falls to false.
        try { var v = rd[ResolverCampo(campos, nombre)]; return v is not DBNull && Convert.ToBoolean(v); }
        catch { return false; }
    }

    private static decimal GetDecimal(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        // Invariant culture makes the text "12.50" read as 12.50 whatever the machine culture;
        // DBNull and failures give 0.
        try { var v = rd[ResolverCampo(campos, nombre)]; return v is DBNull ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
        catch { return 0m; }
    }
}
