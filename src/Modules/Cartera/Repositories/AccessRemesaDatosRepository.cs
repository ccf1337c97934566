/*
 * Reads the company, bank-account, mandate, person-type and address data that a remittance needs
 * from the company database. Each lookup method opens its own connection from
 * AppSession.CrearConexionEmpresa and checks through ExisteTabla that the table it queries exists.
 * When that table is missing, it returns an empty or default object, null, an empty string or
 * false. Queries are built as text with names passed through C and any values bound as numbered
 * parameters, and they switch between TOP 1 and LIMIT 1 on DbEngineHelper.EsPostgres. GetString
 * and GetDate read columns by name and tolerate fields that are absent or null.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Cartera.Repositories;

public sealed class AccessRemesaDatosRepository
{
    /// <summary>Codigos ISO alfa-2 de los paises de la zona SEPA.</summary>
    private static readonly string[] PaisesSepa =
    [
        "DE", "AT", "BE", "BG", "CY", "HR", "DK", "SK", "SI", "ES",
        "EE", "FI", "FR", "GR", "HU", "IE", "IS", "IT", "LV", "LI",
        "LT", "LU", "MT", "MC", "NO", "NL", "PL", "PT", "GB", "RO",
        "SM", "SE", "CH", "CZ"
    ];

    /// <summary>
    /// Sends every table and column name in the SQL below through DbEngineHelper.Comillas instead
    /// of writing it inline.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Trims and upper-cases before an exact match, so " es " matches "ES", while "ESP", null or
    /// blank give false.
    /// </summary>
    public static bool EsPaisZonaSepa(string codPais)
        => !string.IsNullOrWhiteSpace(codPais)
           && Array.Exists(PaisesSepa, p => p == codPais.Trim().ToUpperInvariant());

    public DatosEmpresaRemesa ObtenerDatosEmpresa()
    {
        var datos = new DatosEmpresaRemesa();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // Without the Configuracion table every field stays an empty string.
        if (!ExisteTabla(cn, "Configuracion")) return datos;

        var topPrefix = DbEngineHelper.EsPostgres ? string.Empty : "TOP 1 ";
        var limitSuffix = DbEngineHelper.EsPostgres ? " LIMIT 1" : string.Empty;
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {topPrefix}* FROM {C("Configuracion")}{limitSuffix}";
        using var rd = cmd.ExecuteReader();
        // Only the first row is read. Because the query uses SELECT *, a column this schema lacks
        // comes back as an empty string through GetString instead of throwing.
        if (rd.Read())
        {
            datos.Nif = GetString(rd, "NIF");
            datos.NombreFiscal = GetString(rd, "NombreFiscal");
            datos.Domicilio = GetString(rd, "Domicilio");
            datos.CodigoPostal = GetString(rd, "CodigoPostal");
            datos.Poblacion = GetString(rd, "Poblacion");
            datos.Provincia = GetString(rd, "Provincia");
        }

        return datos;
    }

    /// <summary>
    /// Returns null when CuentasBanc is missing or no row matches. The codTercero argument is
    /// compared against the CodCliente column, and null arguments are sent as empty strings.
    /// </summary>
    public CuentaBancariaTercero? ObtenerCuentaBancaria(string codTercero, string codCuenta)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!ExisteTabla(cn, "CuentasBanc")) return null;

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {C("CuentasBanc")} WHERE {C("CodCliente")} = {DbEngineHelper.Placeholder(1)} AND {C("CodCuenta")} = {DbEngineHelper.Placeholder(2)}";
        // The name from NombreParametro(n) pairs with Placeholder(n) in the text, so both indices
        // must stay in step.
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero ?? "");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), codCuenta ?? "");
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;

        // FechaFirma is null when the column is absent, null or not convertible to a date.
        return new CuentaBancariaTercero
        {
            Iban = GetString(rd, "IBAN"),
            Bic = GetString(rd, "BIC"),
            Sufijo = GetString(rd, "Sufijo"),
            FechaFirma = GetDate(rd, "FechaFirma")
        };
    }

    public string ObtenerReferenciaMandato(string codCliente)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!ExisteTabla(cn, "Clientes")) return "";

        using var cmd = cn.CreateCommand();
        // Limitador de una fila: en Access TOP va delante del campo; en Postgres (LIMIT 1) al final, en otra
        // clausula distinta.
        var topPrefix = DbEngineHelper.EsPostgres ? string.Empty : "TOP 1 ";
        var limitSuffix = DbEngineHelper.EsPostgres ? " LIMIT 1" : string.Empty;
        cmd.CommandText = $"SELECT {topPrefix}{C("ReferenciaMandato")} FROM {C("Clientes")} WHERE {C("CodCliente")} = {DbEngineHelper.Placeholder(1)}{limitSuffix}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCliente ?? "");
        // ExecuteScalar gives null when no client matches and DBNull when the stored value is
        // null; both become an empty string.
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>True si el tercero es una persona física (<c>PersonaFisica</c>). Si falta la tabla, el
    /// valor o la columna, devuelve false.</summary>
    public bool ObtenerPersonaFisica(bool esCliente, string codTercero)
    {
        // Picks the table and key column, e.g. esCliente false queries Proveedores by
        // CodProveedor.
        var tablaTercero = esCliente ? "Clientes" : "Proveedores";
        var campoClave = esCliente ? "CodCliente" : "CodProveedor";
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!ExisteTabla(cn, tablaTercero)) return false;

        // Only DbException is caught, such as a PersonaFisica column this schema lacks. A stored
        // string that Convert.ToBoolean cannot parse raises a FormatException, which propagates to
        // the caller.
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {C("PersonaFisica")} FROM {C(tablaTercero)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero ?? "");
            var valor = cmd.ExecuteScalar();
            if (valor is null or DBNull) return false;
            return Convert.ToBoolean(valor, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException)
        {
            return false;
        }
    }

    /// <summary>
    /// Direccion, codigo postal, ciudad, codigo de pais para Hacienda y provincia del tercero, leidos
    /// con joins explicitos entre la tabla del tercero, <c>Direcciones</c>, <c>CodigosPostales</c>,
    /// <c>Paises</c> y <c>Provincias</c>.
    /// </summary>
    public DireccionTercero ObtenerDireccion(bool esCliente, string codTercero)
    {
        var datos = new DireccionTercero();
        var tablaTercero = esCliente ? "Clientes" : "Proveedores";
        var campoClave = esCliente ? "CodCliente" : "CodProveedor";
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        // Any of these four tables missing gives the defaults: empty text and "ES" as the country.
        // Provincias is checked separately below and is optional.
        if (!ExisteTabla(cn, tablaTercero) || !ExisteTabla(cn, "Direcciones") || !ExisteTabla(cn, "CodigosPostales") || !ExisteTabla(cn, "Paises"))
        {
            return datos;
        }

        var topPrefix = DbEngineHelper.EsPostgres ? string.Empty : "TOP 1 ";
        var limitSuffix = DbEngineHelper.EsPostgres ? " LIMIT 1" : string.Empty;

        // A DbException here, for example from a missing column, is swallowed so the defaults
        // stay, and the province lookup still runs.
        try
        {
            // The INNER JOIN needs both CodDireccion and the third party's key to match the
            // address row. The LEFT JOINs keep that row when the postal code or country is
            // unknown, leaving Ciudad and CodHacienda null, which become empty. The nested
            // parentheses are the form Access needs for chained joins.
            var sql =
                $"""
                 SELECT {topPrefix}D.{C("Direccion")}, D.{C("CodPostal")}, CP.{C("Ciudad")}, P.{C("CodHacienda")}
                 FROM (({C(tablaTercero)} AS T INNER JOIN {C("Direcciones")} AS D ON T.{C("CodDireccion")} = D.{C("CodDireccion")} AND T.{C(campoClave)} = D.{C("CodCliente")})
                       LEFT JOIN {C("CodigosPostales")} AS CP ON D.{C("CodPais")} = CP.{C("CodPais")} AND D.{C("CodPostal")} = CP.{C("CodPostal")})
                      LEFT JOIN {C("Paises")} AS P ON D.{C("CodPais")} = P.{C("CodPais")}
                 WHERE T.{C(campoClave)} = {DbEngineHelper.Placeholder(1)}{limitSuffix}
                 """;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero ?? "");
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                datos.Direccion = GetString(rd, "Direccion");
                datos.CodigoPostal = GetString(rd, "CodPostal");
                datos.Ciudad = GetString(rd, "Ciudad");
                var codHacienda = GetString(rd, "CodHacienda");
                // Anything other than a two-letter code falls back to Spain, e.g. " fr " gives
                // "FR", while "ESP" or an empty value gives "ES".
                datos.PaisCodHacienda = string.IsNullOrWhiteSpace(codHacienda) || codHacienda.Trim().Length != 2
                    ? "ES"
                    : codHacienda.Trim().ToUpperInvariant();
            }
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException)
        {
        }

        // Provincia por separado: si el join no resuelve, se deja en blanco.
        if (ExisteTabla(cn, "Provincias"))
        {
            // The first query's reader was disposed at the end of its try block, so this command
            // can reuse the same connection.
            try
            {
                // Every join here is INNER, so an unknown postal code or province yields no row,
                // and ExecuteScalar returns null.
                var sqlProvincia =
                    $"""
                     SELECT {topPrefix}PR.{C("Provincia")}
                     FROM (({C(tablaTercero)} AS T INNER JOIN {C("Direcciones")} AS D ON T.{C(campoClave)} = D.{C("CodCliente")} AND T.{C("CodDireccion")} = D.{C("CodDireccion")})
                           INNER JOIN {C("CodigosPostales")} AS CP ON D.{C("CodPostal")} = CP.{C("CodPostal")} AND D.{C("CodPais")} = CP.{C("CodPais")})
                          INNER JOIN {C("Provincias")} AS PR ON CP.{C("CodPais")} = PR.{C("CodPais")} AND CP.{C("CodProvincia")} = PR.{C("CodProvincia")}
                     WHERE T.{C(campoClave)} = {DbEngineHelper.Placeholder(1)}{limitSuffix}
                     """;
                using var cmd = cn.CreateCommand();
                cmd.CommandText = sqlProvincia;
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero ?? "");
                var valor = cmd.ExecuteScalar();
                // Only the first matching row is taken.
                datos.Provincia = valor is null or DBNull ? "" : Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";
            }
            catch (Exception ex) when (ex is System.Data.Common.DbException)
            {
            }
        }

        return datos;
    }

    /// <summary>
    /// Fetches the table list again on each call and compares names ignoring case, so
    /// ObtenerDireccion may read the list up to five times.
    /// </summary>
    private static bool ExisteTabla(DbConnection cn, string nombre) => DbEngineHelper.ObtenerNombresTablas(cn).Any(t => t.Equals(nombre, StringComparison.OrdinalIgnoreCase));

    private static bool TieneCampo(IDataRecord rd, string nombre)
    {
        // A linear, case-insensitive scan over the result columns; it lets SELECT * readers skip
        // fields the schema does not have.
        for (var i = 0; i < rd.FieldCount; i++) if (rd.GetName(i).Equals(nombre, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Converts with the invariant culture, e.g. a numeric 28001 becomes "28001". A missing column
    /// or DBNull gives "".
    /// </summary>
    private static string GetString(IDataRecord rd, string campo) => TieneCampo(rd, campo) && rd[campo] is not DBNull ? Convert.ToString(rd[campo], CultureInfo.InvariantCulture) ?? "" : "";
    private static DateTime? GetDate(IDataRecord rd, string campo)
    {
        if (!TieneCampo(rd, campo) || rd[campo] is DBNull) return null;
        // The bare catch maps any conversion failure, such as a non-date string, to null.
        try { return Convert.ToDateTime(rd[campo], CultureInfo.InvariantCulture); } catch { return null; }
    }
}
