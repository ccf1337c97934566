/*
 * Loads and saves the single settings row of the Defecto table over a company connection. A load
 * reads the first row (LIMIT 1 on PostgreSQL, TOP 1 otherwise) and copies each non-null column
 * onto the property of the same name, starting from built-in initial values and returning those
 * values untouched when the table is empty. A save looks up the real table name and its columns,
 * then updates the existing rows or inserts one, writing only properties that have a column and
 * encrypting secret fields first. It then reports every property that holds a non-default value
 * but had no column to go into.
 */
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;

using ValoresPorDefecto = SolvaDor.Modules.Tablas.ValoresPorDefecto.Models.ValoresPorDefecto;

public sealed class AccessValoresPorDefectoRepository
{
    private const string TableName = "Defecto";

    /// <summary>
    /// Names of properties whose non-empty strings are passed through
    /// CredencialConfiguracionProtector.Proteger before being written; matched without regard to
    /// case.
    /// </summary>
    private static readonly HashSet<string> CamposSecretos = new(StringComparer.OrdinalIgnoreCase)
    {
        "WelbevioClave"
    };
    /// <summary>
    /// Every table and column name placed into SQL text goes through this engine-specific quoting.
    /// </summary>
    private static string C(string identificador)
    {
        return DbEngineHelper.Comillas(identificador);
    }

    public ValoresPorDefecto Obtener()
    {
        // This overload owns and disposes its connection; the other overload expects the caller to
        // supply an already opened connection and to close it.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        return Obtener(cn);
    }

    public ValoresPorDefecto Obtener(DbConnection cn)
    {
        var table = ResolverTabla(cn, TableName);

        var sql = cn is NpgsqlConnection
            ? $"SELECT * FROM {C(table)} LIMIT 1"
            : $"SELECT TOP 1 * FROM {C(table)}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();

        // An empty table yields the same initial values that Map starts from, so a new company
        // gets identical defaults whether or not a row exists.
        if (reader == null || !reader.Read())
            return CrearValoresIniciales();

        return Map(reader);
    }

    public void Guardar(ValoresPorDefecto valores)
    {
        // Same write, but the list of values that could not be stored is thrown away.
        _ = GuardarYAvisarDeLoQueNoCabe(valores);
    }

    /// <summary>
    /// Guarda los valores y devuelve la lista de propiedades que tienen valor en los
    /// datos cargados pero la tabla Defecto de esta empresa no tiene columna para
    /// guardarlas, asi la pantalla no da por aplicada configuracion que en realidad
    /// se ha perdido.
    /// </summary>
    public List<string> GuardarYAvisarDeLoQueNoCabe(ValoresPorDefecto valores)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var table = ResolverTabla(cn, TableName);
        var columnasExistentes = ObtenerCampos(cn, table);
        // The UPDATE has no WHERE clause, so when rows exist it sets these columns in every row of
        // the table.
        var exists = ExisteFila(cn, table);

        var values = ToDictionary(valores, columnasExistentes);

        if (exists)
            Actualizar(cn, table, values);
        else
            Insertar(cn, table, values);

        // Uses the same column set as the write, so the result lists exactly the set properties
        // that were left out of the SQL.
        return ColumnasQueFaltanConValor(valores, columnasExistentes);
    }

    private static List<string> ColumnasQueFaltanConValor(
        ValoresPorDefecto valores,
        HashSet<string> columnasExistentes)
    {
        var envidadosEnCeroOParecidos = new List<string>();

        // Properties that have a column were written and are skipped; only the ones left out are
        // checked for a meaningful value.
        foreach (var prop in typeof(ValoresPorDefecto).GetProperties(
            BindingFlags.Public | BindingFlags.Instance))
        {
            if (columnasExistentes.Contains(prop.Name))
                continue;

            var raw = prop.GetValue(valores);

            // A value only counts as set when it differs from its default. Blank strings, false
            // and numeric zero are not reported. A DateTime is never reported. For example,
            // WelbevioTiempoMaximo = 30 with no column is listed, and 0 is not.
            bool hayValor = raw switch
            {
                string s => !string.IsNullOrWhiteSpace(s),
                bool b => b,
                DateTime => false,
                _ => Convert.ToString(raw, CultureInfo.InvariantCulture) is { Length: > 0 } t && t != "0"
            };

            if (hayValor)
                envidadosEnCeroOParecidos.Add(prop.Name);
        }

        return envidadosEnCeroOParecidos;
    }

    private static ValoresPorDefecto CrearValoresIniciales()
    {
        return new ValoresPorDefecto
        {
            Salida = 0,
            FechaActual = DateTime.Today,
            TamLetra = "8",
            FuenteLetra = "ARIAL",
            ColorBarra = "#F8FAFC",
            Idioma = "es-ES",
            VitacoraClientes = true,
            VitacoraProveedores = true,
            VitacoraArticulos = true
        };
    }

    private static bool ExisteFila(DbConnection cn, string tabla)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {C(tabla)}";
        var count = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return count > 0;
    }

    private static void Insertar(DbConnection cn, string tabla, Dictionary<string, object?> values)
    {
        // When no property matches any column, no SQL is sent and the method returns quietly; the
        // caller's report then lists every property that had a value.
        if (values.Count == 0)
            return;

        var columns = string.Join(", ", values.Keys.Select(C));

        // Placeholders are numbered 1 to n in key order, and the loop below adds parameters in
        // that same enumeration order, so with three values the third column pairs with parameter
        // 3.
        var placeholders = string.Join(", ", Enumerable.Range(1, values.Count).Select(DbEngineHelper.Placeholder));

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"INSERT INTO {C(tabla)} ({columns}) VALUES ({placeholders})";

        int i = 1;
        foreach (var kv in values)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), kv.Value ?? DBNull.Value);

        cmd.ExecuteNonQuery();
    }

    private static void Actualizar(DbConnection cn, string tabla, Dictionary<string, object?> values)
    {
        if (values.Count == 0)
            return;

        // Each column is paired with the placeholder for its position, and it stays in step with
        // the parameters added below, which follow the same order.
        var sets = string.Join(", ",
            values.Keys.Select((k, i) => $"{C(k)} = {DbEngineHelper.Placeholder(i + 1)}"));

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"UPDATE {C(tabla)} SET {sets}";

        int i = 1;
        foreach (var kv in values)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), kv.Value ?? DBNull.Value);

        cmd.ExecuteNonQuery();
    }

    private static Dictionary<string, object?> ToDictionary(
        ValoresPorDefecto valores,
        HashSet<string> campos)
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var prop in typeof(ValoresPorDefecto).GetProperties(
            BindingFlags.Public | BindingFlags.Instance))
        {
            if (!campos.Contains(prop.Name))
                continue;

            var value = prop.GetValue(valores);

            // Strings are trimmed before saving, so surrounding spaces never reach the table.
            if (value is string s)
                value = s.Trim();

            // A value that is already encrypted is left as it is, so saving a value that was just
            // loaded does not encrypt it a second time.
            if (CamposSecretos.Contains(prop.Name) && value is string plain && plain.Length > 0
                && !CredencialConfiguracionProtector.EstaCifrado(plain))
            {
                value = CredencialConfiguracionProtector.Proteger(plain);
            }

            // A null property value, such as an unset FechaActual, is written as a database NULL.
            dict[prop.Name] = value ?? DBNull.Value;
        }

        return dict;
    }

    private static ValoresPorDefecto Map(IDataRecord r)
    {
        // Starting from the initial values means a column that is missing or NULL keeps its
        // default; for example TamLetra stays "8".
        var v = CrearValoresIniciales();

        for (var i = 0; i < r.FieldCount; i++)
        {
            var name = r.GetName(i);
            if (r.IsDBNull(i))
                continue;

            // Columns with no property of the same name, found without regard to case, are
            // ignored, as are properties that cannot be written.
            var prop = typeof(ValoresPorDefecto).GetProperty(
                name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (prop == null || !prop.CanWrite)
                continue;

            var value = r.GetValue(i);

            try
            {
                // Unwraps DateTime? so FechaActual takes the DateTime branch.
                var target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

                if (target == typeof(string))
                    prop.SetValue(v, value?.ToString() ?? string.Empty);
                else if (target == typeof(bool))
                    prop.SetValue(v, Convert.ToBoolean(value, CultureInfo.InvariantCulture));
                else if (target == typeof(DateTime))
                    prop.SetValue(v, Convert.ToDateTime(value, CultureInfo.CurrentCulture));
                else if (target == typeof(short))
                    prop.SetValue(v, Convert.ToInt16(value, CultureInfo.InvariantCulture));
                else
                    prop.SetValue(v, Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
            }
            catch
            {
                // Dato base sucio: no tumbar la carga por un campo individual; sigue con el resto.
            }
        }

        // Guards against a stored blank or whitespace language overwriting the default.
        if (string.IsNullOrWhiteSpace(v.Idioma))
            v.Idioma = "es-ES";

        return v;
    }

    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var columns = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
        // The keys of the helper's column map are copied into a set that ignores case, whatever
        // comparer that map uses.
        foreach (var count in columns.Keys)
            campos.Add(count);

        return campos;
    }

    private static string ResolverTabla(DbConnection cn, string tableName)
    {
        // Returns the table name as it is actually spelled in the database, matched without regard
        // to case, or the requested name unchanged if no table matches.
        return DbEngineHelper.ObtenerNombresTablas(cn)
            .FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            ?? tableName;
    }
}
