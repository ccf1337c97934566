using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// Lo que las líneas tienen clavado: su reparto en el tiempo, por los apuntes, y lo que se
/// le mueve encima.
///
/// El reparto en el tiempo viaja sobre el apunte, no sobre la línea (CUENTAS-CONTABLE.txt l.195-196):
/// sin eso, descripción, cuenta y meses se elegirían e imprimirían y después se tirarían.
///
/// Se escribe dentro de la transacción del asiento: mover fecha o meses y que el reparto se
/// quede como estaba sería exactamente el fallo contra el que escribieron "VOLVER A GUARDAR
/// TIENE QUE REPETIRLO TODO".
/// </summary>
public sealed partial class AccessAnaliticaRepository
{
    #region Las que se quedan (una línea se cambia, no se borra)
    /// <summary>
    /// Se BORRA solo lo que no va a volver: las imputaciones del asiento cuyos apuntes no
    /// están entre los que se conservan. Sin ninguno que se conserve, se borran todas.
    /// </summary>
    private static void BorrarLasDeUnAsientoMenos(DbConnection cn, DbTransaction? tx,
        AsientoCabecera cabecera, HashSet<int> seConservan)
    {
        // An empty set would produce "NOT IN ()", which is not valid SQL. That is why an empty set
        // falls back to deleting every allocation of the entry.
        if (seConservan.Count == 0)
        { BorrarLasDeUnAsiento(cn, tx, cabecera, false); return; }

        // Only lines that will not come back are removed. The kept lines keep their rows
        // untouched.
        string recortar = $"{C("FechaAsiento")} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ? AND {C("Apunte")} NOT IN (" +
            string.Join(",", seConservan.Select(n => "?")) + ")";
        var valores = new List<object?> { cabecera.FechaAsiento.Date, cabecera.Asiento, LaSeccionComoNumero(cabecera.Seccion) };
        // There is one "?" per kept line number, after the three entry keys. The count must match
        // the placeholders built above. The sort only makes the parameter order repeatable.
        valores.AddRange(seConservan.OrderBy(n => n).Cast<object?>());

        // A copy of the list goes to the check so the DELETE below still gets the same values in
        // the same order. The check runs first, so a locked row stops the whole delete before
        // anything is removed.
        ExigirQueNoSeBorreNadaBloqueado(cn, tx, recortar, new List<object?>(valores));
        EjecutarEn(cn, tx, $"DELETE FROM {C(TablaImputaciones)} WHERE {recortar}", valores);
    }
    #endregion

    #region El lápiz
    /// <summary>
    /// El asiento ha cambiado de número, de fecha de apunte o de sección.
    /// Las Imputaciones ya guardadas tienen clavados esos valores; Apuntes no, así que sin
    /// esto el lápiz las deja solas y el informe enseña del eje lo que ya no toca.
    ///
    /// El historial de la analítica se lleva también a la cabecera nueva.
    /// </summary>
    public static void MoverLasDeUnAsiento(DbConnection cn, DbTransaction? tx,
        AsientoCabecera antes, AsientoCabecera ahora)
    {
        if (antes == null || ahora == null || !ExisteTabla(cn, TablaImputaciones)) return;

        string donde = $"{C("FechaAsiento")} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ?";
        object?[] sitio = { antes.FechaAsiento.Date, antes.Asiento, LaSeccionComoNumero(antes.Seccion) };

        // El historial se mueve aunque el asiento no tenga imputaciones: si el asiento se movía,
        // la estimación del informe dejaba de encontrarlo y el mes seguía saliendo como sin estimar.
        if (ExisteTabla(cn, TablaHistorial))
        {
            // The history moves before the allocation count is checked. An entry with no
            // allocations but with history still follows its new date, number and section.
            EjecutarEn(cn, tx,
                $"UPDATE {C(TablaHistorial)} SET {C("FechaAsiento")} = ?, " +
                $"{C("Asiento")} = ?, {C("Seccion")} = ? WHERE {donde}",
                new List<object?> { ahora.FechaAsiento.Date, ahora.Asiento, LaSeccionComoNumero(ahora.Seccion), sitio[0], sitio[1], sitio[2] });
        }

        List<Dictionary<string, object?>> tiene = LeerEn(cn, tx,
            $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(TablaImputaciones)} WHERE {donde}", new List<object?>(sitio));
        // With no allocation rows there is nothing to move. In that case no lock check is made
        // either.
        if (tiene.Count == 0 || AEntero(tiene[0], "Cuantas") == 0) return;

        // Sin la llave, las filas quedarían fuera y el repartido se desharía sin que el cuadre lo
        // viera, que es el más difícil de encontrar del proyecto.
        ExigirQueNoEsteBloqueada(cn, tx, antes.FechaAsiento);
        // Both months are checked before any allocation is changed. A locked old month or a locked
        // new month stops the move.
        ExigirQueNoEsteBloqueada(cn, tx, ahora.FechaAsiento);

        // Primero la fecha analítica clavada (si era el mismo día que antes se la lleva), luego
        // las señas del asiento.
        if (TieneColumna(cn, TablaImputaciones, nameof(ImputacionAnalitica.FechaAnalitica)))
        {
            // This must run before the UPDATE of the entry keys, because its WHERE matches on the
            // old keys. Only rows whose analytic date equalled the old entry date follow the new
            // date. A row pinned to another day keeps it. For example, old 10 Mar and new 12 Mar:
            // a row dated 10 Mar becomes 12 Mar, while a row dated 20 Apr stays.
            EjecutarEn(cn, tx,
                $"UPDATE {C(TablaImputaciones)} SET {C(nameof(ImputacionAnalitica.FechaAnalitica))} = ? " +
                $"WHERE {donde} AND {C(nameof(ImputacionAnalitica.FechaAnalitica))} = ?",
                new List<object?> { ahora.FechaAsiento.Date, sitio[0], sitio[1], sitio[2], antes.FechaAsiento.Date });
        }

        // This goes last. Once it runs, no row matches the old date, number and section any more.
        EjecutarEn(cn, tx,
            $"UPDATE {C(TablaImputaciones)} SET {C("FechaAsiento")} = ?, " +
            $"{C("Asiento")} = ?, {C("Seccion")} = ? WHERE {donde}",
            new List<object?> { ahora.FechaAsiento.Date, ahora.Asiento, LaSeccionComoNumero(ahora.Seccion), sitio[0], sitio[1], sitio[2] });
    }
    #endregion

    #region Lo que está en otros ejes (para no borrarlo al meterlo)
    /// <summary>
    /// Lo escrito en los ejes que se apartan de la selección de volver a guardar: por
    /// apunte, el eje y el centro. "VOLVER A GUARDAR TIENE QUE REPETIRLO TODO": sin
    /// esto, un asiento contabilizado en comercial se quedaba sin ese eje al guardarlo.
    /// </summary>
    public static Dictionary<int, Dictionary<string, string>> LoEscritoEnOtrosEjes(DbConnection cn, AsientoCabecera cabecera)
    {
        if (cabecera == null || !ExisteTabla(cn, TablaImputaciones))
            return new Dictionary<int, Dictionary<string, string>>();

        // One inner dictionary per line number, built only from that line's own allocations.
        return LasQueTieneUnAsiento(cn, null, cabecera).GroupBy(x => x.Apunte).ToDictionary(
            g => g.Key,
            g => ReglasVolverAGuardarUnAsiento.LoEscritoEnOtrosEjes(g.Select(x => x.Imputacion)));
    }

    /// <summary>
    /// Las imputaciones de un asiento, con su apunte. Un único sitio para leer el asiento.
    /// </summary>
    private static List<(int Apunte, ImputacionAnalitica Imputacion)> LasQueTieneUnAsiento(
        DbConnection cn, DbTransaction? tx, AsientoCabecera cabecera)
    {
        var lista = new List<(int Apunte, ImputacionAnalitica Imputacion)>();
        // These columns may be missing in older company databases. The SELECT and the mapping
        // below only touch the columns that exist.
        bool tieneFecha = TieneColumna(cn, TablaImputaciones, nameof(ImputacionAnalitica.FechaAnalitica));
        bool tieneIdPlantilla = TieneColumna(cn, TablaImputaciones, nameof(ImputacionAnalitica.IdPlantilla));
        bool tieneCentroOrigen = TieneColumna(cn, TablaImputaciones, "CentroOrigenReparto");

        foreach (Dictionary<string, object?> fila in LeerEn(cn, tx,
            $"SELECT {C("Apunte")}, {C(nameof(ImputacionAnalitica.CodEje))}, " +
            $"{C(nameof(ImputacionAnalitica.CodCentro))}, {C(nameof(ImputacionAnalitica.Importe))}, " +
            $"{C("Origen")}, {C(nameof(ImputacionAnalitica.Porcentaje))}, {C(nameof(ImputacionAnalitica.Unidades))}, " +
            $"{C(nameof(ImputacionAnalitica.IdRegla))}, {C(nameof(ImputacionAnalitica.IdReparto))}" +
            (tieneIdPlantilla ? $", {C(nameof(ImputacionAnalitica.IdPlantilla))}" : "") +
            (tieneCentroOrigen ? $", {C("CentroOrigenReparto")}" : "") +
            (tieneFecha ? $", {C("FechaAnalitica")} " : " ") + $"FROM {C(TablaImputaciones)} WHERE {C("FechaAsiento")} = ? " +
            "AND " + C("Asiento") + " = ? " + "AND " + C("Seccion") + " = ?",
            new List<object?> { cabecera.FechaAsiento.Date, cabecera.Asiento, LaSeccionComoNumero(cabecera.Seccion) }))
        {
            int apunte = AEntero(fila, "Apunte");
            lista.Add((apunte, new ImputacionAnalitica
            {
                CodEje = ATexto(fila, nameof(ImputacionAnalitica.CodEje)),
                CodCentro = ATexto(fila, nameof(ImputacionAnalitica.CodCentro)),
                Importe = ADecimal(fila, nameof(ImputacionAnalitica.Importe)),
                Origen = (OrigenDeLaImputacion)AEntero(fila, nameof(ImputacionAnalitica.Origen)),
                FechaAnalitica = (tieneFecha ? AFecha(fila, nameof(ImputacionAnalitica.FechaAnalitica)) : null) ?? cabecera.FechaAsiento.Date,
                Porcentaje = ADecimal(fila, nameof(ImputacionAnalitica.Porcentaje)),
                Unidades = ADecimal(fila, nameof(ImputacionAnalitica.Unidades)),
                IdRegla = AEntero(fila, nameof(ImputacionAnalitica.IdRegla)),
                IdReparto = AEntero(fila, nameof(ImputacionAnalitica.IdReparto)),
                IdPlantilla = tieneIdPlantilla ? AEntero(fila, nameof(ImputacionAnalitica.IdPlantilla)) : 0,
                CentroOrigenDelReparto = tieneCentroOrigen ? ATexto(fila, "CentroOrigenReparto") : ""
            }));
        }

        return lista;
    }
    #endregion

    #region La fecha analítica del apunte
    /// <summary>
    /// La fecha analítica del apunte (CUENTAS-CONTABLE.txt l.199-206): por defecto la del
    /// asiento, que se guarda vacía. Tiene que tocar exactamente una fila.
    /// </summary>
    public static void PonerLaFechaEnElApunte(DbConnection cn, DbTransaction? tx,
        DateTime fechaAsiento, int asiento, string seccion, int apunte, DateTime? fechaAnalitica)
    {
        if (!ApuntesConFechaAnalitica(cn)) return;

        string sql = $"UPDATE {C("Apuntes")} SET {C(nameof(ImputacionAnalitica.FechaAnalitica))} = ? " +
                     $"WHERE {C("FechaAsiento")} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ? AND {C("Apunte")} = ?";
        // Anything other than exactly one affected row is treated as an error. A wrong key must
        // not pass silently.
        ExigirUnaFila(EjecutarContandoEn(cn, tx, sql, new List<object?>
        {
            ReglasFechaAnalitica.LaQueSeGuarda(fechaAsiento, fechaAnalitica) is DateTime d ? d : (object?)null,
            fechaAsiento.Date, asiento, (seccion ?? "0").Trim(), apunte
        }), "la fecha analítica del apunte");
    }
    #endregion

    #region El reparto en meses
    /// <summary>Los meses de la línea, en el apunte, para reconstruir lo que muestra el reparto.</summary>
    public static void PonerLosMesesEnElApunte(DbConnection cn, DbTransaction? tx,
        DateTime fechaAsiento, int asiento, string seccion, int apunte, int meses)
    {
        if (!ApuntesConMesesAnalitica(cn)) return;

        ExigirUnaFila(EjecutarContandoEn(cn, tx,
            $"UPDATE {C("Apuntes")} SET {C("MesesAnalitica")} = ? " +
            $"WHERE {C("FechaAsiento")} = ? AND {C("Asiento")} = ? AND " +
            $"{C("Seccion")} = ? AND {C("Apunte")} = ?",
            new List<object?> { ReglasRepartoEnMeses.LosQueValen(meses), fechaAsiento.Date, asiento, (seccion ?? "0").Trim(), apunte }),
            "los meses del reparto del apunte");
    }
    #endregion

    #region Ponerle la fecha analítica a un bloque de apuntes
    /// <summary>
    /// Poner la fecha analítica a un bloque de apuntes de la fecha asiento.
    ///
    /// Mueve la fecha que ANALÍTICA mira sin tocar los saldos ni el extracto: aquí se le
    /// quita el periodo al resultado analítico ("la factura era de 2025 pero resultados no
    /// me ha reflejado el gasto").
    ///
    /// Van también las imputaciones de los apuntes: una aparte no se vería el reparto.
    /// </summary>
    public int PonerLaFechaAnaliticaEnMasa(string codEje, string? codCentro, string? cuenta,
        DateTime desde, DateTime hasta, DateTime? fechaAnalitica)
    {
        using DbConnection cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        ExigirQueEsteEncendida(cn, null);

        if (!ApuntesConFechaAnalitica(cn))
            throw new InvalidOperationException(LanguageService.T("Analitica.Fecha.FaltaActualizar",
                "Esta empresa todavía no tiene dónde guardar la fecha analítica: pulsa «Actualizar»."));

        using DbTransaction tx = cn.BeginTransaction();
        try
        {
            var apuntes = LosApuntesDelBloque(cn, tx, codEje, codCentro, cuenta, desde, hasta);
            // This is a snapshot taken before any change. It is compared further down with a
            // second read taken after the loop.
            var hechas = LasImputacionesEntre(cn, tx, desde, hasta);

            int cambiados = 0;
            foreach (ApunteConAnalitica a in apuntes)
            {
                // This is the value in its stored form, null when it equals the entry date.
                // Comparing in this form skips lines that would end up unchanged.
                DateTime? dejaAta = ReglasFechaAnalitica.LaQueSeGuarda(a.FechaAsiento, fechaAnalitica);
                // Se compara con lo que de verdad se guardaría: por defecto la del asiento se
                // guarda como null, así que solo se escribe el apunte que cambia.
                DateTime? deAhora = a.FechaAnalitica?.Date;
                if (dejaAta != deAhora)
                {
                    // En las dos puntas.
                    ExigirQueNoEsteBloqueada(cn, tx, ReglasFechaAnalitica.LaQueManda(a.FechaAsiento, a.FechaAnalitica));
                    // Both the current effective month and the target effective month must be
                    // open.
                    ExigirQueNoEsteBloqueada(cn, tx, ReglasFechaAnalitica.LaQueManda(a.FechaAsiento, dejaAta));

                    PonerLaFechaEnElApunte(cn, tx, a.FechaAsiento, a.Asiento, a.SeccionTexto, a.Apunte, dejaAta);
                    // Unlike the ledger line, allocation rows get the effective date from
                    // LaQueManda, never null. Without this the report would not see the move.
                    EjecutarEn(cn, tx,
                        $"UPDATE {C(TablaImputaciones)} SET {C(nameof(ImputacionAnalitica.FechaAnalitica))} = ? " +
                        $"WHERE {C("FechaAsiento")} = ? AND {C("Asiento")} = ? " +
                        $"AND {C("Seccion")} = ? AND {C("Apunte")} = ?",
                        new List<object?> { ReglasFechaAnalitica.LaQueManda(a.FechaAsiento, dejaAta), a.FechaAsiento.Date, a.Asiento, a.Seccion, a.Apunte });
                    // Only lines that were really rewritten are counted, so the result can be
                    // smaller than the block.
                    cambiados++;
                }
            }

            // Lo que ha cambiado de fecha queda en el historial: se compara lo que había antes
            // de tocar el bloque con lo que hay ahora.
            DejarEnElHistorialLoQueHaCambiadoDeFecha(cn, tx, hechas, LasImputacionesEntre(cn, tx, desde, hasta));

            tx.Commit();
            return cambiados;
        }
        catch
        {
            // A failing rollback is swallowed. That way the original exception is the one that
            // reaches the caller.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>Lo que coge un bloque asiento/cuenta/centro, para el aviso antes de hacerlo.</summary>
    public (int Apuntes, decimal Suma) LoQueCogeElBloque(string? codEje, string? codCentro,
        string? cuenta, DateTime desde, DateTime hasta)
    {
        using DbConnection cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // This is a read without a transaction. It uses the same selection that
        // PonerLaFechaAnaliticaEnMasa will use.
        var apuntes = LosApuntesDelBloque(cn, null, codEje, codCentro, cuenta, desde, hasta);
        return (apuntes.Count, apuntes.Sum(a => a.Importe));
    }

    /// <summary>Los apuntes que entran en un bloque asiento/cuenta/centro (FONDOS.md l.16-17).</summary>
    private static List<ApunteConAnalitica> LosApuntesDelBloque(DbConnection cn, DbTransaction? tx,
        string? codEje, string? codCentro, string? cuenta, DateTime desde, DateTime hasta)
    {
        string eje = ReglasEjesAnaliticos.ElEje(codEje);
        string centro = (codCentro ?? "").Trim();
        string prefijo = (cuenta ?? "").Trim();

        // Solo los apuntes sin reparto en meses: los repartidos no tienen una única fecha
        // analítica que mover.
        IEnumerable<ApunteConAnalitica> consulta = LeerApuntesConAnalitica(cn, tx, desde, hasta, eje)
            .Where(a => a.MesesAnalitica == 1);

        if (prefijo.Length > 0)
            consulta = consulta.Where(a => (a.CodCuenta ?? "").StartsWith(prefijo, StringComparison.OrdinalIgnoreCase));

        if (centro.Length > 0)
        {
            // Cuenta la imputación de SU centro: si no, un centro salía por lo que
            // uno de sus renglones cargaba coincidiendo con el apunte del bloque.
            var delCentro = LasImputacionesEntre(cn, tx, desde, hasta)
                .Where(x => string.Equals((x.Imputacion.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase)
                         && string.Equals((x.Imputacion.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Clave)
                .ToHashSet();

            // A line stays only if its own key has an allocation to the requested centre on this
            // axis.
            consulta = consulta.Where(a => delCentro.Contains(ClaveDeUnApunte.De(a.FechaAsiento, a.Asiento, a.Seccion, a.Apunte)));
        }

        return consulta.ToList();
    }
    #endregion

    #region Lo que vive en otros periodos
    /// <summary>
    /// Cuánto de lo de este eje vive en otros periodos que el de su asiento, por mes.
    ///
    /// El lado del otro periodo es el de las imputaciones (CUENTAS-CONTABLE.txt l.220-225):
    /// sin ellas no hay analítica detrás.
    /// </summary>
    public LoDeOtrosPeriodos LoDeOtrosPeriodosEn(DateTime desde, DateTime hasta, string codEje)
    {
        using DbConnection cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        if (!ExisteTabla(cn, TablaImputaciones) || !TieneColumna(cn, TablaImputaciones, nameof(ImputacionAnalitica.FechaAnalitica)))
            return new LoDeOtrosPeriodos();

        string inicio = C(nameof(ImputacionAnalitica.FechaAnalitica)), asiento = C("FechaAsiento");

        // Las dos fechas de cada relación, y el mes se decide FUERA del SELECT: LaDiferencia
        // reparte los importes entre los meses, y eso no cabe en una función de fecha del motor.
        var relaciones = new List<ImputacionConSusFechas>();
        foreach (Dictionary<string, object?> fila in Leer(cn,
            $"SELECT {asiento}, {inicio}, {C("Importe")} FROM {C(TablaImputaciones)} " +
            $"WHERE {C(nameof(ImputacionAnalitica.CodEje))} = ? AND {inicio} <> {asiento} " +
            $"AND (({inicio} >= ? AND {inicio} <= ?) OR ({asiento} >= ? AND {asiento} <= ?))",
            new List<object?> { ReglasEjesAnaliticos.ElEje(codEje), desde.Date, hasta.Date, desde.Date, hasta.Date }))
        {
            // Rows with a missing date on either side are skipped, not counted.
            if (AFecha(fila, "FechaAsiento") is not { } e ||
                AFecha(fila, nameof(ImputacionAnalitica.FechaAnalitica)) is not { } i) continue;
            relaciones.Add(new ImputacionConSusFechas(e, i, ADecimal(fila, "Importe")));
        }

        return ReglasFechaAnalitica.LaDiferencia(relaciones, desde, hasta);
    }
    #endregion

    #region ¿En qué se fija el informe para lo que queda abierto?
    /// <summary>
    /// La aclaración de la fecha analítica cuando se ponen los meses del reparto: lo que el
    /// informe mira de la fecha, y que puede no ser la que se cree.
    /// </summary>
    public string LoQueHayQueSaberDeLaFecha(DateTime fechaAsiento, DateTime? fechaAnalitica, int meses = 1)
    {
        meses = ReglasRepartoEnMeses.LosQueValen(meses);
        // A single month at the default date needs no note. This returns before any connection is
        // opened.
        if (meses == 1 && ReglasFechaAnalitica.LaQueSeGuarda(fechaAsiento, fechaAnalitica) == null) return "";

        DateTime manda = ReglasFechaAnalitica.LaQueManda(fechaAsiento, fechaAnalitica);
        List<DateTime> repartidos = ReglasRepartoEnMeses.LasFechas(manda, meses);
        // The last spread month is the upper end for the overlap test below.
        DateTime ultimo = repartidos[^1];

        using DbConnection cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // Si entra en un mes cerrado, el aviso del cierre manda sobre los demás.
        string porCierre = ReglasBloqueoDeMeses.PorQueNoSePuede(manda, ElBloqueo(cn, null));
        // Only the lock message is returned. Other warnings are not added to it.
        if (porCierre.Length > 0) return porCierre;

        // This is a range overlap: a finished run counts if it starts on or before the last spread
        // month and ends on or after the first. If the table is missing, nothing is counted as
        // already spread.
        bool yaRepartido = ExisteTabla(cn, TablaRepartosHechos) && LeerEn(cn, null,
            $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(TablaRepartosHechos)} WHERE " +
            $"{C("FechaDesde")} <= ? AND {C("FechaHasta")} >= ?", new List<object?> { ultimo, manda })
            .Select(x => AEntero(x, "Cuantas")).FirstOrDefault() > 0;

        // The warnings are joined with a space. An empty list gives "".
        return string.Join(" ", ReglasRepartoEnMeses.LoQueHayQueAvisar(fechaAsiento, manda, meses, yaRepartido)
            .Select(a => a == AvisoDeLaFechaAnalitica.OtroEjercicio
                ? LanguageService.T("Analitica.Fecha.Aviso.Ejercicio",
                    "Es de otro año que el asiento: el cuadre de cada ejercicio no coincidirá con la contabilidad. Entre años, lo correcto es un asiento de periodificación.")
                : LanguageService.T("Analitica.Fecha.Aviso.Repartido",
                    "Ese mes ya está repartido, y la pasada no cuenta este gasto: deshazla y vuelve a pasarla en «Analítica: repartos de fin de mes».")));
    }
    #endregion

    #region El centro por defecto de cada subcuenta
    /// <summary>El centro de coste por defecto de las subcuentas pedidas, si la empresa lo tiene.</summary>
    private static Dictionary<string, string> CentrosPorDefectoDeLasSubcuentas(DbConnection cn, DbTransaction? tx,
        IEnumerable<string> cuentas)
    {
        var centros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pedidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string s in cuentas)
        {
            string cuenta = (s ?? "").Trim();
            if (cuenta.Length > 0) pedidas.Add(cuenta);
        }

        // With no accounts requested, the database is not queried.
        if (pedidas.Count == 0) return centros;
        if (!TieneColumna(cn, "SubCuentas08", "CentroCosteDefecto")) return centros;

        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C("CodCuenta")}, {C("CentroCosteDefecto")} FROM {C("SubCuentas08")} " +
            $"WHERE {C("CentroCosteDefecto")} IS NOT NULL AND {C("CentroCosteDefecto")} <> ?");
        // The empty-string parameter keeps out centres stored as "". The account filter is applied
        // in memory, after the read.
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), "");

        using DbDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            string cuenta = rd.IsDBNull(0) ? "" : (rd.GetValue(0)?.ToString() ?? "").Trim();
            string centro = rd.IsDBNull(1) ? "" : (rd.GetValue(1)?.ToString() ?? "").Trim();
            if (cuenta.Length > 0 && centro.Length > 0 && pedidas.Contains(cuenta))
                centros[cuenta] = centro;
        }

        return centros;
    }
    #endregion

    #region Ejecutar
    private static void EjecutarEn(DbConnection cn, DbTransaction? tx, string sql, List<object?> parametros)
    {
        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        // Numbering starts at 1, in the order of the list, to match the placeholders that
        // NumerarPlaceholders writes.
        int n = 1;
        foreach (object? valor in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(n++), valor ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
    #endregion

    #region Presupuesto
    /// <summary>Lo que se ha presupuestado del año, por cuenta y por mes.</summary>
    public List<LineaDePresupuesto> PresupuestoDelEjercicio(int ejercicio, int version, string? codEje)
    {
        using DbConnection cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        return PresupuestoEn(cn, null, ejercicio, version, codEje);
    }
    #endregion
}
