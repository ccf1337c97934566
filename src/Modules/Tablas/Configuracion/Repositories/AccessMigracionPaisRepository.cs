/*
 * Reads a company database's country table and moves each country to a proposed code, keeping the
 * old code in a CodPaisLegacy column when that column exists or can be added. LeerPaises loads the
 * countries, ContarFilasQueQuedanAtras reports tables whose rows still carry a country code, and
 * Aplicar runs a plan's updates inside one transaction. Each public method opens its own
 * connection from AppSession. Table and column names are matched against the database catalog
 * ignoring case, so a missing table is skipped or reported rather than queried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Outcome of Aplicar: PaisesCambiados adds up the rows each update touched, Detalle holds one line
/// per change made, and Avisos holds warnings that did not stop the run.
/// </summary>
public sealed class ResultadoMigracionPais
{
    public int PaisesCambiados { get; set; }
    public List<string> Detalle { get; } = new();
    public List<string> Avisos { get; } = new();
}

public sealed class AccessMigracionPaisRepository
{
    /// <summary>
    /// Logical table names checked for a CodPais column; each is resolved against the catalog, and
    /// one that is absent or lacks the column is skipped.
    /// </summary>
    private static readonly string[] TablasQueGuardanPais =
    {
        "CodigosPostales", "Provincias", "Direcciones", "Clientes", "Proveedores",
        "CuentasBanc", "Empresas", "VenPrev", "ComPrev", "VenAlba", "ComAlba",
        "VenFacturas", "ComFacturas",
    };

    /// <summary>
    /// Returns an empty list when there is no Paises table; a missing or unreadable column comes
    /// back as "" through Texto.
    /// </summary>
    public List<(string codPais, string pais, string codHacienda)> LeerPaises()
    {
        var paises = new List<(string, string, string)>();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaPaises = ResolverTabla(cn, "Paises");
        if (tablaPaises.Length == 0)
            return paises;

        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM " + C(tablaPaises);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            paises.Add((
                Texto(rd, "CodPais"),
                Texto(rd, "Pais"),
                Texto(rd, "CodHacienda")));
        }
        return paises;
    }

    public List<string> ContarFilasQueQuedanAtras(IReadOnlyList<PropuestaCodigoPais> plan)
    {
        var quedanAtras = new List<string>();

        // Empty current codes are dropped and the rest compared ignoring case; if none remain, the
        // method returns before opening a connection.
        var codigosAtrasados = plan
            .Select(p => p.CodigoActual)
            .Where(c => c.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (codigosAtrasados.Count == 0)
            return quedanAtras;

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        foreach (string tablaLogica in TablasQueGuardanPais)
        {
            string tabla = ResolverTabla(cn, tablaLogica);
            if (tabla.Length == 0)
                continue;

            var columnas = ObtenerCampos(cn, tabla);
            if (!columnas.Contains("CodPais"))
                continue;

            try
            {
                using var cmd = cn.CreateCommand();
                // Counts every row with a non-null, non-empty CodPais, whatever that code is.
                cmd.CommandText = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C("CodPais")} IS NOT NULL AND {C("CodPais")} <> ''";
                object? resultado = cmd.ExecuteScalar();
                // A null or DBNull scalar counts as zero.
                int total = resultado is null or DBNull
                    ? 0
                    : Convert.ToInt32(resultado, CultureInfo.InvariantCulture);

                if (total > 0)
                    quedanAtras.Add($"{tabla}: {total} fila(s) con país puesto");
            }
            catch (Exception ex)
            {
                // A table whose count fails is reported as a line and the loop carries on with the
                // next table.
                quedanAtras.Add($"{tabla}: no se ha podido contar ({ex.Message})");
            }
        }
        return quedanAtras;
    }

    public ResultadoMigracionPais Aplicar(IReadOnlyList<PropuestaCodigoPais> plan)
    {
        // The plan is checked before any connection is opened.
        if (!MigracionCodigoPais.SePuedeAplicar(plan))
            throw new InvalidOperationException(
                "No hay ningún país que se pueda pasar a código ISO. Ponles el CodHacienda en Tablas → Países y vuelve a mirarlo.");

        var resultado = new ResultadoMigracionPais();

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaPaises = ResolverTabla(cn, "Paises");
        if (tablaPaises.Length == 0)
            throw new InvalidOperationException("No se ha encontrado la tabla Paises.");

        var columnasPaises = ObtenerCampos(cn, tablaPaises);

        // The column is added outside the transaction. After a successful ALTER, the catalog entry
        // for the table is dropped through Olvidar and the local set is updated so the updates
        // below include the column. If the ALTER fails, the migration goes on without saving the
        // old codes.
        if (!columnasPaises.Contains("CodPaisLegacy"))
        {
            try
            {
                using var alter = cn.CreateCommand();
                alter.CommandText = $"ALTER TABLE {C(tablaPaises)} ADD COLUMN {C("CodPaisLegacy")} VARCHAR(10)";
                alter.ExecuteNonQuery();
                CatalogoDeLaBaseDatos.Olvidar(cn.ConnectionString, tablaPaises);
                columnasPaises.Add("CodPaisLegacy");
                resultado.Detalle.Add("Creada la columna CodPaisLegacy para guardar el código antiguo.");
            }
            catch (Exception ex)
            {
                resultado.Avisos.Add(
                    "No se ha podido crear CodPaisLegacy: " + ex.Message +
                    ". Se sigue igualmente, pero el código antiguo no queda guardado.");
            }
        }

        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var propuesta in plan)
            {
                if (!propuesta.SeAplica)
                    continue;

                // Placeholders are numbered by position: 1 is the new code, 2 the old code when
                // CodPaisLegacy exists, and the WHERE takes the last number. With the legacy
                // column valores is [new, old, old] and the WHERE uses 3; without it, [new, old]
                // and 2.
                var asignaciones = new List<string> { C("CodPais") + " = " + DbEngineHelper.Placeholder(1) };
                var valores = new List<object?> { propuesta.CodigoPropuesto };

                if (columnasPaises.Contains("CodPaisLegacy"))
                {
                    asignaciones.Add(C("CodPaisLegacy") + " = " + DbEngineHelper.Placeholder(2));
                    valores.Add(propuesta.CodigoActual);
                }

                valores.Add(propuesta.CodigoActual);

                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    $"UPDATE {C(tablaPaises)} SET {string.Join(", ", asignaciones)} " +
                    $"WHERE {C("CodPais")} = {DbEngineHelper.Placeholder(valores.Count)}";

                // Parameters are added in the same order as the placeholder numbers, with null
                // sent as DBNull.
                for (int i = 0; i < valores.Count; i++)
                {
                    DbEngineHelper.AgregarParametro(cmd,
                        DbEngineHelper.NombreParametro(i + 1),
                        valores[i] ?? DBNull.Value);
                }

                int filas = cmd.ExecuteNonQuery();
                // A proposal whose current code matches no row adds nothing to the count or to
                // Detalle.
                if (filas > 0)
                {
                    resultado.PaisesCambiados += filas;
                    resultado.Detalle.Add($"{propuesta.Nombre}: {propuesta.CodigoActual} → {propuesta.CodigoPropuesto}");
                }
            }

            tx.Commit();

            // Counted after the commit: proposals left out whose proposed code differs from the
            // current one, ignoring case; those already equal are not counted.
            int porRevisar = plan.Count(x => !x.SeAplica && !string.Equals(x.CodigoActual, x.CodigoPropuesto, StringComparison.OrdinalIgnoreCase));
            if (porRevisar > 0)
            {
                resultado.Avisos.Add(
                    $"{porRevisar} país(es) se han quedado con su código de siempre: siguen funcionando igual, y se pueden pasar más adelante volviendo a abrir esta ventana.");
            }
        }
        catch
        {
            // A failing rollback is ignored so the original exception is the one rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }

        return resultado;
    }

    private static string C(string nombre) => DbEngineHelper.Comillas(nombre);

    /// <summary>
    /// Returns the catalog's own spelling of the table name, or "" when no table matches.
    /// </summary>
    private static string ResolverTabla(System.Data.Common.DbConnection cn, string preferida)
    {
        var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);
        return tablas.FirstOrDefault(t => t.Equals(preferida, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    private static HashSet<string> ObtenerCampos(System.Data.Common.DbConnection cn, string tabla)
    {
        return new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives "" for a null value, a missing column (GetOrdinal throws) or any other read error;
    /// other values are converted with the invariant culture and trimmed.
    /// </summary>
    private static string Texto(System.Data.Common.DbDataReader rd, string campo)
    {
        try
        {
            int ordinal = rd.GetOrdinal(campo);
            return rd.IsDBNull(ordinal)
                ? ""
                : (Convert.ToString(rd.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }
}
