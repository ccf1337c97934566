/*
 * Imports analytic cost centres and centre groups from file rows into the company database, and
 * counts the allocation lines that point at a centre. Both import methods follow the same path:
 * open a connection, make sure the tables exist, start a transaction, read the current data inside
 * it, let the rules classify each row, then insert or update only the rows marked for creation or
 * update. There is a single commit at the end. Any exception rolls everything back and is
 * rethrown, so a file is never half saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// El maestro de centros analíticos y de sus grupos, en la base de datos de cada empresa.
/// Son tablas que se crean solas, como la de configuración.
/// </summary>
public sealed partial class AccessAnaliticaRepository
{
    /// <summary>
    /// Graba los centros de un fichero. En un clic o en ninguno, salvo las malas.
    /// </summary>
    public LoQueHaEntrado ImportarCentros(IEnumerable<string[]> filas, Dictionary<string, int> donde, int primeraFila, string? codEje = null)
    {
        // A null or blank axis code falls back to "1". For example, "  " trims to empty and
        // becomes "1".
        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0)
            eje = "1";
        // A null input becomes an empty list, which gives zero in every count of the result.
        var lista = (filas ?? Enumerable.Empty<string[]>()).ToList();

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // This check runs after AsegurarTablas, so throwing here means the table is still missing
        // after that call.
        if (!ExisteTabla(cn, "CentrosCoste"))
            throw new InvalidOperationException("La tabla «CentrosCoste» no existe en esta empresa.");

        // The real column names of the table go to LoQueSeGuardaDeUnCentro together with each
        // centre.
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "CentrosCoste").Keys.ToList();

        using var tx = cn.BeginTransaction();
        try
        {
            // Centres and groups are read inside the transaction, so the classification sees the
            // same state the writes will change.
            var centros = LeerCentrosEn(cn, tx);
            var grupos = LeerGruposEn(cn, tx);
            var leidas = ReglasImportarCentros.LoQueVaAPasarConLosCentros(lista, donde, centros, grupos, primeraFila, eje);
            // The lookup is keyed by trimmed code and ignores case. Blank codes are skipped, and
            // for duplicates the first centre wins. For example, "a1" and "A1 " share the key of
            // whichever comes first.
            var porCodigo = centros
                .Where(c => (c.CodCentro ?? "").Trim().Length > 0)
                .GroupBy(c => c.CodCentro.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            int creados = 0;
            int actualizados = 0;
            foreach (var fila in leidas)
            {
                // Rows classified as NoSePuede or IgualQueEstaba are not written here, but they
                // still appear in the Malas and Igual counts.
                if (fila.Que != QuePasaConLaFila.SeCrea && fila.Que != QuePasaConLaFila.SeActualiza)
                    continue;

                var cod = (fila.CodCentro ?? "").Trim();
                porCodigo.TryGetValue(cod, out var anterior);
                // An existing centre keeps its own axis (when it is not blank) and its start and
                // end dates. A new centre gets the import axis and null dates.
                var valores = ReglasMaestroDeCentros.LoQueSeGuardaDeUnCentro(new CentroDeCoste
                {
                    CodCentro = cod,
                    Nombre = (fila.Nombre ?? "").Trim(),
                    CodEje = (anterior?.CodEje ?? "").Trim().Length > 0 ? anterior!.CodEje.Trim() : eje,
                    CodGrupo = (fila.CodGrupo ?? "").Trim(),
                    Tipo = fila.Tipo,
                    Activo = fila.Activo,
                    FechaAlta = anterior?.FechaAlta,
                    FechaBaja = anterior?.FechaBaja
                }, columnas);
                // When no values come back for a row, it is neither written nor counted as created
                // or updated.
                if (valores.Count == 0)
                    continue;

                if (fila.Que == QuePasaConLaFila.SeCrea)
                {
                    // Column names go through C, and values are bound as positional "?" parameters
                    // in the same order as the columns.
                    EjecutarEn(cn, tx,
                        $"INSERT INTO {C("CentrosCoste")} ({string.Join(", ", valores.Select(v => C(v.Item1)))}) " +
                        $"VALUES ({string.Join(", ", valores.Select(_ => "?"))})",
                        valores.Select(v => v.Item2).ToList());
                    creados++;
                }
                else
                {
                    // The key column CodCentroCoste is left out of SET. Its code is appended last,
                    // so the parameter order matches SET first and then the WHERE placeholder.
                    var sinClave = valores
                        .Where(v => !string.Equals(v.Item1, "CodCentroCoste", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    var parametros = sinClave.Select(v => v.Item2).ToList();
                    parametros.Add(cod);
                    // The number of affected rows is passed to ExigirUnaFila with a description of
                    // the operation.
                    ExigirUnaFila(EjecutarContandoEn(cn, tx,
                        $"UPDATE {C("CentrosCoste")} SET {string.Join(", ", sinClave.Select(v => C(v.Item1) + " = ?"))} " +
                        $"WHERE {C("CodCentroCoste")} = ?",
                        parametros), "actualizar el centro " + cod);
                    actualizados++;
                }
            }

            tx.Commit();
            // OlvidarElInterruptor runs only after a successful commit, and only when at least one
            // centre was created.
            if (creados > 0)
                OlvidarElInterruptor();

            return new LoQueHaEntrado
            {
                Creados = creados,
                Actualizados = actualizados,
                Malas = leidas.Count(f => f.Que == QuePasaConLaFila.NoSePuede),
                Igual = leidas.Count(f => f.Que == QuePasaConLaFila.IgualQueEstaba)
            };
        }
        catch
        {
            // A failure during rollback is swallowed, so the exception that gets rethrown is the
            // original one.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Graba los grupos de un eje desde un fichero. Si una fila no se puede colgar de su padre,
    /// no se graba nada.
    /// </summary>
    public LoQueHaEntrado ImportarGrupos(IEnumerable<string[]> filas, Dictionary<string, int> donde, int primeraFila, string? codEje = null)
    {
        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0)
            eje = "1";
        var lista = (filas ?? Enumerable.Empty<string[]>()).ToList();

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, TablaGrupos))
            throw new InvalidOperationException("La tabla «GruposCentro» no existe en esta empresa.");

        using var tx = cn.BeginTransaction();
        try
        {
            // Only the groups of the chosen axis take part in classification and parent checks.
            var delEje = ReglasEjesAnaliticos.LosGruposDelEje(LeerGruposEn(cn, tx), eje);
            var leidas = ReglasImportarCentros.LoQueVaAPasarConLosGrupos(lista, donde, delEje, primeraFila);
            // This mutable copy is kept up to date row by row, so later rows are checked against
            // groups written earlier in the same file.
            var actuales = delEje.ToList();

            int creados = 0;
            int actualizados = 0;
            foreach (var fila in leidas)
            {
                if (fila.Que != QuePasaConLaFila.SeCrea && fila.Que != QuePasaConLaFila.SeActualiza)
                    continue;

                var cod = (fila.CodGrupo ?? "").Trim();
                var anterior = actuales.FirstOrDefault(g =>
                    string.Equals((g.CodGrupo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
                var grupo = new GrupoDeCentros
                {
                    CodEje = (anterior?.CodEje ?? "").Trim().Length > 0 ? anterior!.CodEje.Trim() : eje,
                    CodGrupo = cod,
                    Nombre = (fila.Nombre ?? "").Trim(),
                    GrupoPadre = (fila.GrupoPadre ?? "").Trim(),
                    Orden = fila.Orden
                };

                // A single row that cannot hang from its parent aborts the whole import. The
                // message carries the row number, the code and the reason, and the catch below
                // rolls the transaction back.
                var impide = ReglasMaestroDeCentros.SePuedeColgarDe(cod, grupo.GrupoPadre, actuales);
                if (!impide.SePuede)
                    throw new InvalidOperationException(
                        "La fila " + fila.NumeroDeFila.ToString(CultureInfo.CurrentCulture) + " («" + cod +
                        "») no se puede grabar: " + impide.Motivo + " No se ha grabado nada del fichero.");

                var valores = ReglasMaestroDeCentros.LoQueSeGuardaDeUnGrupo(grupo);
                if (fila.Que == QuePasaConLaFila.SeCrea)
                {
                    EjecutarEn(cn, tx,
                        $"INSERT INTO {C(TablaGrupos)} ({string.Join(", ", valores.Select(v => C(v.Item1)))}) " +
                        $"VALUES ({string.Join(", ", valores.Select(_ => "?"))})",
                        valores.Select(v => v.Item2).ToList());
                    creados++;
                }
                else
                {
                    // Both key columns, CodGrupo and CodEje, are left out of SET because they
                    // identify the row.
                    var sinClave = valores
                        .Where(v => !string.Equals(v.Item1, "CodGrupo", StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(v.Item1, "CodEje", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    var parametros = sinClave.Select(v => v.Item2).ToList();
                    // The parameter order is the SET values, then the axis, then the code,
                    // matching the two WHERE placeholders. The axis is the existing group's own
                    // one, when it has one.
                    parametros.Add(grupo.CodEje);
                    parametros.Add(cod);
                    ExigirUnaFila(EjecutarContandoEn(cn, tx,
                        $"UPDATE {C(TablaGrupos)} SET {string.Join(", ", sinClave.Select(v => C(v.Item1) + " = ?"))} " +
                        $"WHERE {C("CodEje")} = ? AND {C("CodGrupo")} = ?",
                        parametros), "actualizar el grupo " + cod);
                    actualizados++;
                }

                // The old entry with the same code (ignoring case) is replaced by the new one, so
                // the next row's parent check sees the new parent.
                actuales.RemoveAll(g =>
                    string.Equals((g.CodGrupo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
                actuales.Add(grupo);
            }

            tx.Commit();

            return new LoQueHaEntrado
            {
                Creados = creados,
                Actualizados = actualizados,
                Malas = leidas.Count(f => f.Que == QuePasaConLaFila.NoSePuede),
                Igual = leidas.Count(f => f.Que == QuePasaConLaFila.IgualQueEstaba)
            };
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns an empty list when the groups table does not exist, so callers get no groups instead
    /// of an error.
    /// </summary>
    private static List<GrupoDeCentros> LeerGruposEn(DbConnection cn, DbTransaction tx)
    {
        if (!ExisteTabla(cn, TablaGrupos))
            return new List<GrupoDeCentros>();

        var grupos = new List<GrupoDeCentros>();
        foreach (var fila in LeerEn(cn, tx,
                     $"SELECT {C("CodEje")}, {C("CodGrupo")}, {C("Nombre")}, {C("GrupoPadre")}, {C("Orden")} FROM {C(TablaGrupos)}",
                     null))
        {
            grupos.Add(new GrupoDeCentros
            {
                CodEje = ATexto(fila, "CodEje"),
                CodGrupo = ATexto(fila, "CodGrupo"),
                Nombre = ATexto(fila, "Nombre"),
                GrupoPadre = ATexto(fila, "GrupoPadre"),
                Orden = AEntero(fila, "Orden")
            });
        }
        return grupos;
    }

    /// <summary>Cuántas líneas de reparto apuntan a un centro de un eje.</summary>
    public int CuantasImputacionesTiene(string codEje, string codCentro)
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // With no allocation table there can be no allocation lines, so the count is zero.
        if (!ExisteTabla(cn, TablaImputaciones))
            return 0;

        using var cmd = cn.CreateCommand();
        // The "?" placeholders are numbered, and the two parameters are added as numbers 1 and 2
        // in the same order: axis, then centre, both trimmed.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT COUNT(*) FROM {C(TablaImputaciones)} " +
            $"WHERE {C("CodEje")} = ? AND {C("CodCentro")} = ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), (codEje ?? "").Trim());
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), (codCentro ?? "").Trim());
        var valor = cmd.ExecuteScalar();
        // A null or DBNull result counts as zero, and so does a value that cannot be converted to
        // an int.
        if (valor == null || valor is DBNull)
            return 0;
        try
        {
            return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }
}
