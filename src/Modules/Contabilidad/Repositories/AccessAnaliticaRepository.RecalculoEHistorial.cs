/*
 * Recalculates the imputations that one rule writes, moves imputations from one centre to another
 * in bulk, undoes a distribution, and writes an analytics history of what changed. Rule
 * recalculation and the bulk centre change follow the same order: open a connection, prepare the
 * tables, run the on/period checks, then begin a transaction. Inside the transaction each takes a
 * snapshot of imputations by date, writes, takes a second snapshot, and passes both to
 * ReglasHistorialAnalitica so that only real differences become history rows. Any exception rolls
 * the whole transaction back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System.Data.Common;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed partial class AccessAnaliticaRepository
{
    /// <summary>
    /// Works inside the caller's connection and transaction, so committing or rolling back is the
    /// caller's job. A non-positive id returns 0 without touching anything. The returned count
    /// covers only deleted imputations of origin Reparto, not the rows removed from
    /// TablaRepartosHechos. If the imputations table is missing it returns 0, yet those
    /// distribution rows are still deleted.
    /// </summary>
    private static int DeshacerEn(DbConnection cn, DbTransaction tx, int idReparto)
    {
        if (idReparto <= 0) return 0;

        var borradas = 0;
        if (ExisteTabla(cn, TablaImputaciones))
        {
            // The blocked-row check uses the same filter as the DELETE below, so it covers exactly
            // the rows that would go.
            ExigirQueNoSeBorreNadaBloqueado(cn, tx,
                $"{C("IdReparto")} = ? AND {C("Origen")} = ?",
                new List<object?> { idReparto, (int)OrigenDeLaImputacion.Reparto });

            borradas = EjecutarContandoEn(cn, tx,
                $"DELETE FROM {C(TablaImputaciones)} WHERE {C("IdReparto")} = ? AND {C("Origen")} = ?",
                new List<object?> { idReparto, (int)OrigenDeLaImputacion.Reparto });
        }

        if (ExisteTabla(cn, TablaRepartosHechos))
        {
            EjecutarContandoEn(cn, tx,
                $"DELETE FROM {C(TablaRepartosHechos)} WHERE {C("IdReparto")} = ?",
                new List<object?> { idReparto });
        }

        return borradas;
    }

    /// <summary>
    /// Counts only rows of origin Regla for this rule, on a connection of its own. AsegurarTablas
    /// runs before the existence check. A missing table, a non-positive id or an empty result all
    /// give 0.
    /// </summary>
    public int CuantasImputacionesDeLaRegla(int idRegla)
    {
        if (idRegla <= 0) return 0;

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, TablaImputaciones)) return 0;

        var filas = Leer(cn,
            $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(TablaImputaciones)} " +
            $"WHERE {C("IdRegla")} = ? AND {C("Origen")} = ?",
            new List<object?> { idRegla, (int)OrigenDeLaImputacion.Regla });

        return filas.Count == 0 ? 0 : AEntero(filas[0], "Cuantas");
    }

    /// <summary>
    /// Dry run with no transaction and no writes: the entries come from ApuntesConAnalitica, and no
    /// test entry is passed.
    /// </summary>
    public (int Que, decimal Importe, int Donde) ProbarLaRegla(
        ReglaDeImputacion regla, DateTime desde, DateTime hasta, string codEje)
    {
        return ReglasImputacionAutomatica.LoQueHariaLaRegla(
            regla, ApuntesConAnalitica(desde, hasta, codEje), apunteQueHaceDePrueba: null);
    }

    /// <summary>
    /// Returns the rows of this rule deleted in the range, the distinct entries that received at
    /// least one new row, and the total rows written. It throws before opening any connection if
    /// the rule is missing, inactive, or matches only on invoice data.
    /// </summary>
    public (int QueReglas, int Apuntes, int ImportesEscritos) RecalcularLaRegla(
        int idRegla, DateTime desde, DateTime hasta, string? codEje = null)
    {
        var reglas = ObtenerReglas();
        var regla = reglas.FirstOrDefault(r => r.IdRegla == idRegla);
        if (regla is null) throw new InvalidOperationException("Esa regla no existe.");
        if (!regla.Activo)
        {
            // Una regla desmarcada no se aplica ni a mano.
            throw new InvalidOperationException(LanguageService.T(
                "Analitica.Reglas.RecalcularDesmarcada",
                "Esta regla tiene desmarcado «Se aplica»: márcala y guárdala antes de recalcular."));
        }

        if (ReglasImputacionAutomatica.SoloSirveEnLaFactura(regla.Que))
        {
            throw new InvalidOperationException(
                "Esta regla mira " + ReglasImputacionAutomatica.ComoSeDiceQueMira(regla.Que) + ", y eso no está en el apunte " +
                "contable: solo se aplica al contabilizar una factura, no recalculando. Lo que ya puso sigue donde está.");
        }

        var destinos = ReglasImputacionAutomatica.LosDestinos(regla);

        // Las plantillas, antes que la transacción: leerlas de fuera del cerrojo
        // del escritor es lo que encoge su ventana de bloqueo.
        Func<int, DateTime, List<LineaDePlantilla>>? comoLaResuelvo = null;
        var plantillas = new List<PlantillaDeReparto>();
        // Template checks run once per version of each template used by a destination, with an
        // amount of 1 as the probe. A template with no versions throws with the reason built from
        // an empty line list. Any version that cannot be applied throws with its own reason, so
        // nothing is deleted.
        if (destinos.Any(d => d.IdPlantilla > 0))
        {
            comoLaResuelvo = ComoSeResuelvenLasLineas();
            plantillas = ObtenerPlantillas();

            var lasDeCadaVersion = LasLineasDeCadaVersion();
            foreach (var dst in destinos.Where(d => d.IdPlantilla > 0))
            {
                var plantilla = plantillas.FirstOrDefault(x => x.IdPlantilla == dst.IdPlantilla);
                if (!lasDeCadaVersion.TryGetValue(dst.IdPlantilla, out var lasDelTramo) || lasDelTramo.Count == 0)
                {
                    throw new InvalidOperationException(
                        ReglasPlantillasDeReparto.PorQueNoSePuedeAplicar(plantilla, new List<LineaDePlantilla>(), 1m));
                }

                foreach (var laDelTramo in lasDelTramo)
                {
                    if (!ReglasPlantillasDeReparto.SePuedeAplicar(plantilla, laDelTramo, 1m))
                    {
                        throw new InvalidOperationException(
                            ReglasPlantillasDeReparto.PorQueNoSePuedeAplicar(plantilla, laDelTramo, 1m));
                    }
                }
            }
        }

        int queReglas = 0, apuntes = 0, escritos = 0;
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        ExigirQueEsteEncendida(cn);
        // The period lock is checked with a null transaction, because the transaction does not
        // exist yet.
        ExigirQueElPeriodoNoEsteBloqueado(cn, null, desde, hasta);
        using var tx = cn.BeginTransaction();
        try
        {
            // Lo que había antes del borrado: la diferencia que queda registrada
            // es solo la que cambió de verdad, no las recreadas idénticas.
            var antes = LasImputacionesEntre(cn, tx, desde, hasta);

            // Antes de borrar nada se comprueba que no haya imputaciones bloqueadas.
            ExigirQueNoSeBorreNadaBloqueado(cn, tx,
                $"{C("IdRegla")} = ? AND {C("Origen")} = ? AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?",
                new List<object?> { idRegla, (int)OrigenDeLaImputacion.Regla, desde.Date, hasta.Date });

            // Both date bounds are inclusive and use only the date part. Rows of other rules and
            // of other origins in the same range are kept.
            queReglas = EjecutarContandoEn(cn, tx,
                "DELETE FROM " + C(TablaImputaciones) + " WHERE " + C("IdRegla") + " = ? " +
                "AND " + C("Origen") + " = ? " +
                "AND " + C("FechaAsiento") + " >= ? AND " + C("FechaAsiento") + " <= ?",
                new List<object?> { idRegla, (int)OrigenDeLaImputacion.Regla, desde.Date, hasta.Date });

            // Key is date as yyyyMMdd, entry, section and line joined by "|". An entry written
            // under two destinations therefore counts once in the returned Apuntes.
            var apuntesConReparto = new HashSet<string>(StringComparer.Ordinal);

            foreach (var dst in destinos)
            {
                var suPlan = ReglasImputacionAutomatica.EnElEje(regla, dst.CodEje);
                if (suPlan is null) continue;

                var plantilla = dst.IdPlantilla > 0
                    ? plantillas.FirstOrDefault(x => x.IdPlantilla == dst.IdPlantilla)
                    : null;

                // Entries are read inside the transaction, so they reflect the deletion just made.
                // Only entries with a non-zero amount and a zero Imputado are candidates.
                foreach (var apunte in LeerApuntesConAnalitica(cn, tx, desde, hasta, dst.CodEje))
                {
                    if (apunte.Importe == 0m) continue;
                    if (apunte.Imputado != 0m) continue;
                    if (!ReglasImputacionAutomatica.Encaja(suPlan, ReglasImputacionAutomatica.LoQueSeSabeDeEsteApunte(apunte))) continue;

                    // The winner is chosen among all rules for this axis. If another rule wins,
                    // the entry is skipped. If no rule wins, the entry is still processed, because
                    // Encaja already matched it.
                    var laQueLeGana = ReglasImputacionAutomatica.LaQueGana(
                        reglas, ReglasImputacionAutomatica.LoQueSeSabeDeEsteApunte(apunte), dst.CodEje);
                    if (laQueLeGana is not null && laQueLeGana.IdRegla != idRegla) continue;

                    // Without a template the whole amount goes to the destination's centre as a
                    // single line at 100%. With one, the lines are those of the version that
                    // covers the entry's date.
                    var lineas = plantilla is null || comoLaResuelvo is null
                        ? new List<LineaDeReparto>
                          {
                              new LineaDeReparto { CodEje = dst.CodEje, CodCentro = dst.CodCentro, Porcentaje = 100m }
                          }
                        : ReglasPlantillasDeReparto.LineasParaRepartir(
                            plantilla, comoLaResuelvo(dst.IdPlantilla, apunte.FechaAsiento));

                    // Si la plantilla no tiene nada que aplique en esa fecha,
                    // esta regla no debe tapar el apunte con ella.
                    if (dst.IdPlantilla > 0 && lineas.Count == 0) continue;

                    // Builds the rows for the full entry amount, tagged with origin Regla and this
                    // rule id. The 0 is passed in the distribution-id position.
                    var precisa = ReglasAnalitica.Repartir(
                        apunte.Importe, lineas, OrigenDeLaImputacion.Regla, idRegla, 0, dst.IdPlantilla);
                    var escritas = EscribirLasDeUnApunte(cn, tx,
                        apunte.FechaAsiento, apunte.Asiento, apunte.Seccion, apunte.Apunte,
                        apunte.FechaAnalitica, apunte.MesesAnalitica,
                        precisa);

                    // Only entries that actually got rows are counted, so an entry for which the
                    // writer returns 0 does not appear in Apuntes.
                    if (escritas > 0)
                    {
                        apuntesConReparto.Add(
                            apunte.FechaAsiento.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" +
                            apunte.Asiento + "|" + apunte.Seccion + "|" + apunte.Apunte);
                    }
                    escritos += escritas;
                }
            }

            apuntes = apuntesConReparto.Count;
            // The second snapshot is taken after all writes and before commit. Rows deleted and
            // recreated the same cancel out in the comparison.
            DejarEnElHistorialLoQueHaCambiado(cn, tx, antes,
                LasImputacionesEntre(cn, tx, desde, hasta),
                PorQueCambioLaAnalitica.Regla);
            tx.Commit();
        }
        catch
        {
            // A failed rollback is swallowed so that the original exception is the one rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }

        return (queReglas, apuntes, escritos);
    }

    /// <summary>
    /// A blank or null axis becomes "1", and null centres become empty strings before validation.
    /// The affected imputations are read before the connection is opened, so validation uses their
    /// count and the UPDATEs target those ids.
    /// </summary>
    public int CambiarCentroEnMasa(string codEje, string centroOrigen, string centroDestino,
        DateTime desde, DateTime hasta)
    {
        // El eje por defecto, si no se indica ninguno.
        var qEje = (codEje ?? "").Trim();
        if (qEje.Length == 0) qEje = "1";

        var origen = (centroOrigen ?? "").Trim();
        var destino = (centroDestino ?? "").Trim();

        var mios = ImputacionesDe(qEje, origen, desde, hasta);
        var motivo = ReglasPanelesDeAnalitica.SePuedeCambiarEnMasa(origen, destino, ObtenerCentros(), mios.Count);
        if (!motivo.SePuede) throw new InvalidOperationException(motivo.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        ExigirQueEsteEncendida(cn);
        ExigirQueElPeriodoNoEsteBloqueado(cn, null, desde, hasta);

        // Las fechas de asiento de las imputaciones afectadas pueden caer fuera
        // del periodo pedido: se leen todas las que hacen falta.
        var (desdeAimputaciones, hastaAimputaciones) =
            ReglasFechaAnalitica.LosAsientosQueHayQueLeer(desde, hasta,
                mios.Select(i => i.FechaAsiento));

        using var tx = cn.BeginTransaction();
        try
        {
            var antes = LasImputacionesEntre(cn, tx, desdeAimputaciones, hastaAimputaciones);
            // Each row is updated by its own id, one statement per imputation. The returned value
            // is the number of imputations read, not a count of updated rows.
            foreach (var imp in mios)
            {
                EjecutarEn(cn, tx,
                    $"UPDATE {C(TablaImputaciones)} SET {C("CodCentro")} = ? WHERE {C("IdImputacion")} = ?",
                    new List<object?> { destino, imp.IdImputacion });
            }

            // En el historial solo queda lo de los apuntes que se han tocado.
            DejarEnElHistorialLoQueHaCambiado(cn, tx, antes,
                LasImputacionesEntre(cn, tx, desdeAimputaciones, hastaAimputaciones),
                PorQueCambioLaAnalitica.CambioMasivo,
                mios.Select(i => ClaveDeUnApunte.De(i.FechaAsiento, i.Asiento, i.Seccion, i.Apunte)).ToList());

            // Commits only after the history is written, so the centre changes and their history
            // stand or fall together.
            tx.Commit();
            return mios.Count;
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    // Lo que cambia de una pasada a otra sobre las imputaciones: cada renglón
    // añadido, borrado o tocado se queda en el historial, y los que no se han
    // movido no se escriben.
    private static int DejarEnElHistorialLoQueHaCambiado(
        DbConnection cn, DbTransaction tx,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> antes,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> despues,
        PorQueCambioLaAnalitica motivo,
        IReadOnlyCollection<ClaveDeUnApunte>? soloEstos = null)
    {
        // Returns the number of history rows inserted by EscribirEnElHistorial.
        return EscribirEnElHistorial(cn, tx,
            ReglasHistorialAnalitica.LoQueHaCambiado(antes, despues, motivo, soloEstos));
    }

    // Lo mismo, para los cambios de fecha de las imputaciones.
    private static int DejarEnElHistorialLoQueHaCambiadoDeFecha(
        DbConnection cn, DbTransaction tx,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> antes,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> despues)
    {
        // No motive is passed here; the date comparison comes from LoQueHaCambiadoDeFecha alone.
        return EscribirEnElHistorial(cn, tx,
            ReglasHistorialAnalitica.LoQueHaCambiadoDeFecha(antes, despues));
    }

    /// <summary>
    /// Does nothing and returns 0 when there are no changes or the history table does not exist. It
    /// reads the history table's real column names and hands them to LoQueSeGuardaDeUnCambio. One
    /// timestamp and one user are taken for the whole batch, so every row written in a call shares
    /// them. A change that yields no column/value pairs is skipped and not counted.
    /// </summary>
    private static int EscribirEnElHistorial(
        DbConnection cn, DbTransaction tx, List<CambioDeAnalitica> cambios)
    {
        if (cambios.Count == 0 || !ExisteTabla(cn, TablaHistorial)) return 0;

        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, TablaHistorial).Keys.ToList();
        var ahora = DateTime.Now;
        var usuario = AppSession.UsuarioActualOElDeWindows();
        var escritos = 0;

        foreach (var cambio in cambios)
        {
            var aEscribir = ReglasHistorialAnalitica.LoQueSeGuardaDeUnCambio(cambio, ahora, usuario, columnas);
            if (aEscribir.Count == 0) continue;

            // Column names and "?" markers come from the same pair list, so values bind in column
            // order. For three pairs the statement gets three quoted columns and "?,?,?".
            EjecutarContandoEn(cn, tx,
                $"INSERT INTO {C(TablaHistorial)} ({string.Join(", ", aEscribir.Select(x => C(x.Item1)))}) " +
                $"VALUES ({string.Join(",", aEscribir.Select(_ => "?"))})",
                aEscribir.Select(x => x.Item2).ToList());
            escritos++;
        }

        return escritos;
    }

    /// <summary>
    /// Reads every imputation whose entry date falls in the inclusive range, keyed by entry, for
    /// the history comparison. A missing table gives an empty list. FechaAnalitica is selected only
    /// if the column exists and is null otherwise. Rows with no readable FechaAsiento are left out,
    /// because no key can be built for them.
    /// </summary>
    private static List<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> LasImputacionesEntre(
        DbConnection cn, DbTransaction tx, DateTime desde, DateTime hasta)
    {
        var salida = new List<(ClaveDeUnApunte, ImputacionAnalitica)>();
        if (!ExisteTabla(cn, TablaImputaciones)) return salida;

        var tieneAnalitica = TieneColumna(cn, TablaImputaciones, "FechaAnalitica");
        var filas = LeerEn(cn, tx,
            $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Seccion")}, {C("Apunte")}, {C("CodEje")}, " +
            (tieneAnalitica ? C("FechaAnalitica") + ", " : "") +
            $"{C("CodCentro")}, {C("Importe")}, {C("Origen")} FROM {C(TablaImputaciones)} " +
            $"WHERE {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?",
            new List<object?> { desde.Date, hasta.Date });

        foreach (var fila in filas)
        {
            var fecha = AFecha(fila, "FechaAsiento");
            if (fecha is null) continue;

            // The section is stored as text but the key takes it as a number, converted by
            // ReglasSeccionDeLaImputacion.
            var clave = ClaveDeUnApunte.De(fecha.Value,
                AEntero(fila, "Asiento"), LaSeccionDe(fila), AEntero(fila, "Apunte"));
            salida.Add((clave, new ImputacionAnalitica
            {
                CodEje = ATexto(fila, "CodEje"),
                CodCentro = ATexto(fila, "CodCentro"),
                Importe = ADecimal(fila, "Importe"),
                Origen = (OrigenDeLaImputacion)AEntero(fila, "Origen"),
                FechaAnalitica = tieneAnalitica ? AFecha(fila, "FechaAnalitica") : null
            }));
        }

        return salida;
    }

    private static int LaSeccionComoNumero(string seccion)
        => ReglasSeccionDeLaImputacion.ComoNumero(seccion);

    /// <summary>
    /// Reads the Seccion column as text and converts it with LaSeccionComoNumero, which gives the
    /// numeric form used in entry keys.
    /// </summary>
    private static int LaSeccionDe(Dictionary<string, object?> fila)
        => LaSeccionComoNumero(ATexto(fila, "Seccion"));
}
