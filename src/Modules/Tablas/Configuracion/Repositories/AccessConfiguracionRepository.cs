/*
 * Reads and writes the company's Configuracion settings row, taking the column list from the live
 * table schema each time. Load returns every column in a case-insensitive dictionary, and the
 * typed getters build on it, falling back to fixed defaults whenever a value is missing,
 * unparsable or reading throws. Save encrypts secret fields that are still plain text, converts
 * each value to suit its column's metadata, and then updates the existing row or inserts the first
 * one.
 */
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

public sealed class AccessConfiguracionRepository
{
    private const string TableName = "Configuracion";

    /// <summary>
    /// Columns whose text CifrarSiHaceFalta encrypts on save; the match ignores case, so
    /// "azuredikey" counts too.
    /// </summary>
    private static readonly HashSet<string> CamposSecretos = new(
        new[] { "AzureDiKey", "WhatsAppReleClave", "WhatsAppToken", "WhatsAppSecreto" },
        StringComparer.OrdinalIgnoreCase);

    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Returned by ObtenerSubCuentaResultado when the stored value is missing, blank or cannot be
    /// read.
    /// </summary>
    public const string SubCuentaResultadoPorDefecto = "1290000000";

    /// <summary>
    /// Every table column appears as a key even when there is no row, so callers can use
    /// TryGetValue and get null rather than a missing key; DBNull also becomes null.
    /// </summary>
    public Dictionary<string, object?> Load()
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var fields = GetFields(cn);
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in fields)
            values[field] = null;

        // Traer la primera fila disponible
        string sql = DbEngineHelper.EsPostgres
            ? $"SELECT * FROM {C(TableName)} LIMIT 1"
            : $"SELECT TOP 1 * FROM {C(TableName)}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        using var rd = cmd.ExecuteReader();

        // Only the first row returned is read; with an empty table all values stay null.
        if (rd != null && rd.Read())
        {
            foreach (var field in fields)
            {
                // A column that fails to read is left null instead of aborting the whole load.
                try
                {
                    var v = rd[field];
                    values[field] = v == DBNull.Value ? null : v;
                }
                catch
                {
                    values[field] = null;
                }
            }
        }

        return values;
    }

    /// <summary>
    /// Devuelve el número total de dígitos que quieres en el código contable.
    /// Configuracion.NumDigCuentas = longitud total de cuenta (default 10).
    /// Ej.: NumDigCuentas=10 → cuentas imputables de 10 dígitos numéricos.
    /// </summary>
    public int ObtenerNumeroDigitosCuentas()
    {
        try
        {
            var v = Load();
            if (v.TryGetValue("NumDigCuentas", out var raw) && raw != null)
            {
                var s = raw.ToString()?.Trim() ?? string.Empty;
                // Zero, negative or non-numeric text falls through to the default: "12" gives 12,
                // while "0" or "abc" gives 10, and so does any exception from Load.
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                    return n;
            }
        }
        catch { /* defecto */ }
        return 10;
    }

    /// <summary>
    /// Cuenta (subcuenta completa) usada para el resultado del ejercicio en el cierre anual.
    /// Si el campo SubCuentaResultado está vacío o falla, devuelve la constante
    /// SubCuentaResultadoPorDefecto.
    /// </summary>
    public string ObtenerSubCuentaResultado()
    {
        try
        {
            var v = Load();
            if (v.TryGetValue("SubCuentaResultado", out var raw) && raw != null)
            {
                var s = raw.ToString()?.Trim() ?? string.Empty;
                if (s.Length > 0) return s;
            }
        }
        catch { /* defecto */ }
        return SubCuentaResultadoPorDefecto;
    }

    /// <summary>Devuelve (endpoint, clave en claro) almacenados para Azure Document Intelligence.</summary>
    public (string Endpoint, string ClaveEnClaro) ObtenerCredencialesAzureDocInt()
    {
        try
        {
            var v = Load();
            var endpoint = v.TryGetValue("AzureDiEndpoint", out var e) ? e?.ToString()?.Trim() ?? string.Empty : string.Empty;
            var clave    = v.TryGetValue("AzureDiKey",      out var k) ? k?.ToString()?.Trim() ?? string.Empty : string.Empty;
            // The key is stored protected, so it is unprotected here; an exception anywhere in
            // this block returns two empty strings.
            var plano    = DesencriptarValor(clave);
            return (endpoint, plano);
        }
        catch { return (string.Empty, string.Empty); }
    }

    /// <summary>
    /// Desencripta un valor almacenado en BD y devuelve el texto en claro.
    /// </summary>
    public static string DesencriptarValor(string? valorAlmacenado)
    {
        return CredencialConfiguracionProtector.Desproteger(valorAlmacenado);
    }

    /// <summary>
    /// Only keys that are both real columns and present in values are written, and other columns
    /// keep their values. All parameters are built before the command runs, so a length error stops
    /// the save with nothing written.
    /// </summary>
    public void Save(Dictionary<string, object?> values)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var fields = GetFields(cn);
        var metadataColumnas = DbEngineHelper.ObtenerColumnasConTipo(cn, TableName);

        int count;
        using (var cmdCount = cn.CreateCommand())
        {
            cmdCount.CommandText = $"SELECT COUNT(*) FROM {C(TableName)}";
            count = Convert.ToInt32(cmdCount.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // Anagrama is never written, even when supplied.
        var fieldsInTable = fields
            .Where(f => !string.Equals(f, "Anagrama", StringComparison.OrdinalIgnoreCase))
            .Where(f => values.ContainsKey(f))
            .ToList();

        // With nothing to write, no statement runs and no empty row is inserted.
        if (fieldsInTable.Count == 0)
            return;

        // The UPDATE has no WHERE clause, so it sets these values on every existing row.
        if (count > 0)
        {
            var sql = $"UPDATE {C(TableName)} SET " +
                      string.Join(", ", fieldsInTable.Select((f, i) => $"{C(f)} = {DbEngineHelper.Placeholder(i + 1)}"));

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;

            // Parameter i+1 matches placeholder i+1 in the SQL, so the order of fieldsInTable must
            // be the same in both places. Encryption runs before normalization, so the length
            // check sees the encrypted text.
            for (int i = 0; i < fieldsInTable.Count; i++)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1),
                    NormalizeValue(fieldsInTable[i],
                        CifrarSiHaceFalta(fieldsInTable[i], values[fieldsInTable[i]]),
                        metadataColumnas));
            }

            cmd.ExecuteNonQuery();
        }
        else
        {
            var sql = $"INSERT INTO {C(TableName)} ({string.Join(", ", fieldsInTable.Select(C))}) " +
                      $"VALUES ({string.Join(", ", Enumerable.Range(1, fieldsInTable.Count).Select(DbEngineHelper.Placeholder))})";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;

            for (int i = 0; i < fieldsInTable.Count; i++)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1),
                    NormalizeValue(fieldsInTable[i],
                        CifrarSiHaceFalta(fieldsInTable[i], values[fieldsInTable[i]]),
                        metadataColumnas));
            }

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Si el campo es uno de los "secretos" y el valor es un texto plano no vacío,
    /// lo cifra antes de guardarlo. Si ya está cifrado, lo deja igual.
    /// Si el valor es null o string vacío, lo deja igual.
    /// </summary>
    private static object? CifrarSiHaceFalta(string fieldName, object? value)
    {
        if (!CamposSecretos.Contains(fieldName)) return value;
        if (value is not string s || string.IsNullOrEmpty(s)) return value;
        // Checking EstaCifrado first keeps a value that is already encrypted from being encrypted
        // again when Load's output is saved back unchanged.
        if (CredencialConfiguracionProtector.EstaCifrado(s)) return s;
        return CredencialConfiguracionProtector.Proteger(s);
    }

    /// <summary>
    /// Null becomes DBNull, booleans and numbers are parsed, and text is length-checked; fields
    /// without metadata pass through unchanged.
    /// </summary>
    private static object NormalizeValue(string fieldName, object? value,
        Dictionary<string, DbEngineHelper.ColumnaInfo> metadata)
    {
        if (value == null)
            return DBNull.Value;

        if (!metadata.TryGetValue(fieldName, out var info))
            return value;

        if (info.EsBooleano)
        {
            if (value is bool b) return b;
            var s = value.ToString() ?? string.Empty;
            // Only "true", "sí", "si" and "1" count as true, ignoring case; "0", "no" or any other
            // text stores false.
            return s.Equals("true", StringComparison.OrdinalIgnoreCase)
                || s.Equals("sí", StringComparison.OrdinalIgnoreCase)
                || s.Equals("si", StringComparison.OrdinalIgnoreCase)
                || s.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        if (info.EsNumerico)
        {
            var numericText = value.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(numericText))
                return DBNull.Value;

            // The current culture is tried first without thousands separators, then commas are
            // read as decimal points. Under an English culture "12,5" fails the first parse and
            // becomes 12.5 in the second; under a Spanish culture it parses directly.
            if (decimal.TryParse(numericText, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var decimalValue))
                return decimalValue;

            if (decimal.TryParse(numericText.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out decimalValue))
                return decimalValue;

            return value;
        }

        var text = value.ToString() ?? string.Empty;
        // A MaxLength of zero or less means no limit is checked; with MaxLength 50, a 60-character
        // value throws.
        if (info.MaxLength > 0 && text.Length > info.MaxLength)
        {
            throw new InvalidOperationException($"El campo '{fieldName}' supera el tamaño máximo permitido ({info.MaxLength}). Longitud actual: {text.Length}.");
        }

        return text;
    }

    /// <summary>
    /// The columns come from the live schema, so Load and Save follow whatever columns the table
    /// currently has.
    /// </summary>
    private static List<string> GetFields(DbConnection cn)
        => DbEngineHelper.ObtenerColumnasTabla(cn, TableName).Keys.ToList();
}
