using System.Data.Common;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// Imputaciones analíticas de las líneas de un asiento que se guardan en la base Access. Van a la tabla
/// Imputaciones, una fila por centro y apunte en la que se reparte el importe, partidas entre los meses cuando
/// el apunte se reparte en varios meses. La sección se guarda como número.
/// </summary>
public sealed partial class AccessAnaliticaRepository
{
    private const string ColumnaFechaAsiento = "FechaAsiento";

    /// <summary>
    /// Escribe en la base Access las imputaciones analíticas de cada una de las líneas de un asiento, y va con
    /// ellas al historial de cambios: las líneas que quedan imputadas igual que estaban no se vuelven a tocar.
    ///
    /// <paramref name="esUnAsientoNuevo"/> distingue el caso de un asiento recién creado, que no deja nada en el
    /// historial, del de tocar un asiento en el que ya se había guardado analítica.
    /// </summary>
    public static void EscribirLasDeUnAsiento(DbConnection cn,
                                              DbTransaction? tx,
                                              AsientoCabecera? cabecera,
                                              List<ApunteLinea>? lineas,
                                              IEnumerable<RangoDeCuentasAnaliticas>? rangos,
                                              IEnumerable<string>? tiposExcluidos,
                                              IReadOnlyCollection<int>? apuntesQueNoHanCambiado = null,
                                              bool esUnAsientoNuevo = false)
    {
        if (cabecera == null || lineas == null) return;
        if (!ExisteTabla(cn, TablaImputaciones)) return;

        // Lo que hay ahora mismo en la tabla: lo que queda como estaba no se vuelve a escribir, y de lo que se
        // vuelve a escribir se deja en el historial lo que antes había.
        List<(int Apunte, ImputacionAnalitica Imputacion)> lasQueHay = LasQueTieneUnAsiento(cn, tx, cabecera);

        // Lo de cada apunte del asiento: si es suyo, su fecha analítica (la que manda), sus meses y
        // lo que tiene guardado.
        bool EsDelAsiento(int apunte) => lineas.Any(l => l != null && l.Apunte == apunte);
        ApunteLinea? LaLinea(int apunte) => lineas.FirstOrDefault(l => l != null && l.Apunte == apunte);
        DateTime FechaDelImputado(int apunte) => ReglasFechaAnalitica.LaQueManda(cabecera.FechaAsiento, LaLinea(apunte)?.FechaAnalitica);
        int MesesDelImputado(int apunte) => ReglasRepartoEnMeses.LosQueValen(LaLinea(apunte)?.MesesAnalitica);
        List<ImputacionAnalitica> imputacionesDelImputado(int apunte) =>
            lasQueHay.Where(x => x.Apunte == apunte).Select(x => x.Imputacion).ToList();
        // Si lo guardado ya está partido en los meses que dice el apunte.
        bool PartesDeAsiento(int apunte) => ReglasRepartoEnMeses.EstanComoDice(
            imputacionesDelImputado(apunte).Where(i => i.FechaAnalitica.HasValue).Select(i => i.FechaAnalitica!.Value),
            FechaDelImputado(apunte), MesesDelImputado(apunte));
        // La fecha con la que una imputación cuenta para el bloqueo de meses.
        static DateTime FechaParaLaQueManda(ImputacionAnalitica imputacion, DateTime fecha) => fecha.Date;

        // Lo que está escrito en las fichas de los demás ejes, por apunte.
        IReadOnlyDictionary<int, Dictionary<string, string>> loQueHayEnCadaFicha = lasQueHay
            .GroupBy(x => x.Apunte)
            .ToDictionary(
                g => g.Key,
                g => ReglasVolverAGuardarUnAsiento.LoEscritoEnOtrosEjes(g.Select(x => x.Imputacion)));

        // Only apuntes that belong to this entry are trusted as unchanged; a null list means every
        // line is recomputed.
        var seConservan = new HashSet<int>((apuntesQueNoHanCambiado ?? Array.Empty<int>()).Where(EsDelAsiento));

        // Lo que ha cambiado en las fichas de los demás ejes no se conserva: el usuario lo ha corregido.
        foreach (ApunteLinea l in lineas.Where(l => l != null && seConservan.Contains(l.Apunte)))
        {
            // A missing entry leaves the previous value null, which the comparison treats as the
            // state before the user's edits.
            loQueHayEnCadaFicha.TryGetValue(l!.Apunte, out Dictionary<string, string>? antes);
            if (ReglasVolverAGuardarUnAsiento.HanCambiadoLosDeOtrosEjes(antes, l.CentrosDeOtrosEjes))
                seConservan.Remove(l.Apunte);
        }

        // Lo que se escribe ahora de cada apunte que no se conserva.
        var porApunte = new List<(ApunteLinea? Linea, List<ImputacionAnalitica> Imputaciones)>();

        // Las reglas y las plantillas de cada eje son las mismas para todas las cuentas del asiento; los centros
        // por defecto de las subcuentas también se leen una sola vez.
        LoQueHaceFaltaParaLasReglas reglas = LoDeLasReglas(cn, tx);
        IReadOnlyDictionary<string, string> columnasPorCuenta = CentrosPorDefectoDeLasSubcuentas(
            cn, tx, lineas.Select(l => l.CodCuenta));

        foreach (ApunteLinea linea in lineas.Where(l => l != null))
        {
            if (seConservan.Contains(linea!.Apunte)) continue;

            // Values typed on the line win; when the line carries none, the values already stored
            // for that apunte in the other axes are reused so the rules see the same context.
            Dictionary<string, string>? otrosEjes = linea.CentrosDeOtrosEjes
                ?? (loQueHayEnCadaFicha.TryGetValue(linea.Apunte, out Dictionary<string, string>? delApunte) ? delApunte : null);

            Dictionary<string, CentroPropuesto> propuestas = ReglasCentroDeCoste.ElDeUnApunteDeAsientoEnCadaEje(
                reglas.Ejes,
                linea.CodCuenta, cabecera.Tipo, linea.Seccion, linea.Descripcion, linea.CentroCoste,
                otrosEjes, reglas.Reglas, reglas.LineasPorPlantilla.Keys,
                columnasPorCuenta.TryGetValue((linea.CodCuenta ?? "").Trim(), out string? porDefecto) ? porDefecto! : "",
                rangos, tiposExcluidos);

            var imputaciones = new List<ImputacionAnalitica>();
            foreach (KeyValuePair<string, CentroPropuesto> por in propuestas)
            {
                CentroPropuesto p = por.Value;
                if (!p.HayQueHacerAlgo) continue;

                // Si la cuenta la ganó la plantilla de un eje, sus líneas dicen en qué centros se reparte; si no,
                // todo va al centro propuesto en ese eje.
                List<LineaDeReparto>? reparto = p.IdPlantilla > 0 && reglas.LineasPorPlantilla.TryGetValue(p.IdPlantilla, out List<LineaDeReparto>? lineasDeLaPlantilla)
                    ? lineasDeLaPlantilla
                    : new List<LineaDeReparto> { new LineaDeReparto { CodEje = por.Key, CodCentro = p.CodCentro, Porcentaje = 100m } };

                imputaciones.AddRange(ReglasAnalitica.Repartir(
                    linea.CantidadD - linea.CantidadH, reparto,
                    ReglasCentroDeCoste.ConQueOrigenSeGuarda(p.DeDonde),
                    p.IdRegla, 0, p.IdPlantilla));
            }
            // Lines whose proposals all need no action add nothing, so any old rows they had are
            // deleted below without replacements.
            if (imputaciones.Count > 0) porApunte.Add((linea, imputaciones));
        }

        // La fecha analítica con que se guarda cada imputación nueva.
        foreach ((ApunteLinea linea, List<ImputacionAnalitica> imputaciones) in porApunte)
        {
            foreach (ImputacionAnalitica i in imputaciones) i.FechaAnalitica = FechaDelImputado(linea.Apunte);
        }

        // Apuntes kept as they were carry their existing rows unchanged; only the rewritten
        // apuntes contribute the newly computed imputaciones, so the lock check below sees the
        // full picture after saving.
        List<(int Apunte, ImputacionAnalitica Imputacion)> lasQueVanAHaber = seConservan
            .SelectMany(apunte => lasQueHay.Where(x => x.Apunte == apunte))
            .Concat(porApunte.SelectMany(x => x.Imputaciones.Select(i => (x.Linea!.Apunte, i))))
            .ToList();

        var bloqueo = ElBloqueo(cn, tx);
        // Both the old and the new rows are checked against the lock date, so moving an allocation
        // out of a locked month is caught just as much as moving one into it.
        List<DateTime> lasFechasQueCuentan = lasQueHay.Concat(lasQueVanAHaber)
            .Select(x => FechaParaLaQueManda(x.Imputacion, x.Imputacion.FechaAnalitica ?? cabecera.FechaAsiento.Date))
            .Where(f => f <= bloqueo)
            .ToList();
        if (lasFechasQueCuentan.Count > 0)
        {
            // Si la analítica no cambia en lo que importa para los meses bloqueados, no se guarda nada; si
            // cambia, el periodo no puede estar bloqueado.
            if (!ReglasBloqueoDeMeses.CambiaLaAnalitica(lasQueHay, lasQueVanAHaber)) return;
            // The first qualifying date is enough to raise the lock error, since every date in the
            // list is already on or before the lock date.
            ExigirQueNoEsteBloqueada(cn, tx, lasFechasQueCuentan[0]);
        }

        // Deletion comes after the lock check and spares the kept apuntes; rows of those apuntes
        // are handled below only when their analytic date moved.
        BorrarLasDeUnAsientoMenos(cn, tx, cabecera, seConservan);

        if (TieneColumna(cn, TablaImputaciones, "FechaAnalitica"))
        {
            foreach (int apunte in seConservan)
            {
                DateTime ahora = FechaDelImputado(apunte);
                int meses = MesesDelImputado(apunte);
                // A single-month kept apunte whose stored dates already equal its current date
                // needs no rewrite.
                if (meses == 1 && lasQueHay.Where(x => x.Apunte == apunte).All(x => x.Imputacion.FechaAnalitica == ahora)) continue;
                // Multi-month apuntes that satisfy this check are left as stored.
                if (meses > 1 && PartesDeAsiento(apunte))
                {
                    continue;
                }
                List<ImputacionAnalitica> aEscribir = imputacionesDelImputado(apunte);

                int seccion = LaSeccionComoNumero(cabecera.Seccion);
                // When all rows share one date, a single UPDATE moves them in place without
                // deleting and reinserting.
                if (meses == 1 && aEscribir.Select(i => i.FechaAnalitica).Distinct().Count() <= 1)
                {
                    // Todo en una sola fecha: basta con moverla en su sitio.
                    ExigirQueNoEsteBloqueada(cn, tx, ahora);
                    EjecutarEn(cn, tx,
                        $"UPDATE {C(TablaImputaciones)} SET {C("FechaAnalitica")} = ? " +
                        $"WHERE {C(ColumnaFechaAsiento)} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ? AND {C("Apunte")} = ?",
                        new List<object?> { ahora, cabecera.FechaAsiento.Date, cabecera.Asiento, seccion, apunte });
                    continue;
                }

                // Si no, se quita lo que hay y se vuelve a escribir junto y repartido en sus meses.
                EjecutarEn(cn, tx,
                    $"DELETE FROM {C(TablaImputaciones)} WHERE {C(ColumnaFechaAsiento)} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ? " +
                    $"AND {C("Apunte")} = ? AND ({C("Origen")} <> ? OR {C("Origen")} IS NULL)",
                    new List<object?> { cabecera.FechaAsiento.Date, cabecera.Asiento, seccion, apunte, 3 });
                EscribirLasDeUnApunte(cn, tx, cabecera.FechaAsiento, cabecera.Asiento, cabecera.Seccion, apunte, ahora, meses,
                    ReglasRepartoEnMeses.Juntadas(aEscribir));
            }
        }

        foreach ((ApunteLinea linea, List<ImputacionAnalitica> imputaciones) in porApunte)
        {
            EscribirLasDeUnApunte(cn, tx, cabecera.FechaAsiento, cabecera.Asiento, cabecera.Seccion,
                                  linea.Apunte, linea.FechaAnalitica, linea.MesesAnalitica, imputaciones);
        }

        // A new entry had nothing before, so there is nothing to log.
        if (!esUnAsientoNuevo)
        {
            int seccionDeLaCabecera = LaSeccionComoNumero(cabecera.Seccion);
            DejarEnElHistorialLoQueHaCambiado(cn, tx,
                lasQueHay.Select(x => (ClaveDeUnApunte.De(cabecera.FechaAsiento, cabecera.Asiento, seccionDeLaCabecera, x.Apunte), x.Imputacion)),
                lasQueHay.Where(x => seConservan.Contains(x.Apunte))
                    .Concat(porApunte.SelectMany(x => x.Imputaciones.Select(i => (x.Linea!.Apunte, Imputacion: i))))
                    .Select(x => (ClaveDeUnApunte.De(cabecera.FechaAsiento, cabecera.Asiento, seccionDeLaCabecera, x.Apunte), x.Imputacion)),
                PorQueCambioLaAnalitica.Asiento);
            // Date changes are logged separately, comparing all old rows with the full final set.
            DejarEnElHistorialLoQueHaCambiadoDeFecha(cn, tx,
                lasQueHay.Select(x => (ClaveDeUnApunte.De(cabecera.FechaAsiento, cabecera.Asiento, seccionDeLaCabecera, x.Apunte), x.Imputacion)),
                LasQueTieneUnAsiento(cn, tx, cabecera).Select(x => (ClaveDeUnApunte.De(cabecera.FechaAsiento, cabecera.Asiento, seccionDeLaCabecera, x.Apunte), x.Imputacion)));
        }
    }

    /// <summary>
    /// Escribe en la base Access las imputaciones analíticas de UN apunte. Sin tabla, con la analítica inactiva o
    /// sin imputaciones, no hace nada y devuelve 0.
    ///
    /// Si la fecha del asiento viene dada, el periodo de <paramref name="fechaAnalitica"/> (o, si no la trae, el
    /// del asiento) no puede estar bloqueado. Cada imputación se reparte en sus partes según
    /// <paramref name="meses"/>, cada una con su fecha analítica cuando la tabla tiene esa columna. Devuelve
    /// cuántas imputaciones han dejado alguna fila escrita.
    /// </summary>
    public static int EscribirLasDeUnApunte(DbConnection cn, DbTransaction? tx,
                                            object fechaAsiento, object asiento, object seccion, object apunte,
                                            DateTime? fechaAnalitica, int meses,
                                            IEnumerable<ImputacionAnalitica>? imputaciones)
    {
        if (imputaciones == null) return 0;
        if (!ExisteTabla(cn, TablaImputaciones)) return 0;
        if (EstadoDeLaAnalitica(cn, tx) == ComoEstaLaAnalitica.Apagada) return 0;

        List<ImputacionAnalitica> aEscribir = imputaciones.Where(i => i != null).ToList();
        if (aEscribir.Count == 0) return 0;

        // The lock check runs only when a real date is supplied; the analytic date, when present,
        // decides which period is checked.
        if (fechaAsiento is DateTime f) ExigirQueNoEsteBloqueada(cn, tx, fechaAnalitica ?? f);

        // With neither an analytic date nor a DateTime entry date, parts get no base month and
        // FechaAnalitica falls back to the raw entry date value.
        DateTime? fechaDelAsiento = fechaAnalitica.HasValue ? fechaAnalitica.Value.Date
            : fechaAsiento is DateTime f2 ? f2.Date
            : null;
        object? fechaDelAsientoParaLaBase = fechaAsiento is DateTime f4 ? f4.Date : fechaAsiento;
        var columnasDeLaTabla = ColumnasDeLasImputaciones(cn);
        int escritas = 0;
        foreach (ImputacionAnalitica imputacion in aEscribir)
        {
            // Each imputación may yield several rows, one per month part; for example, with meses
            // 3 an amount is split into three rows dated in consecutive months.
            var partes = ReglasRepartoEnMeses.LasPartes(imputacion, fechaDelAsiento, meses);
            bool algunaEscrita = false;
            foreach ((ImputacionAnalitica parte, DateTime? mesDeLaParte) in partes)
            {
                List<(string Columna, object? Valor)> datos = ReglasAnalitica.LoQueSeGuardaDeUnaImputacion(parte, columnasDeLaTabla);
                // A part with nothing to store for this table's columns is skipped and does not
                // count as written.
                if (datos.Count == 0) continue;

                var columnas = new List<string> { ColumnaFechaAsiento, "Asiento", "Apunte", "Seccion" };
                var valoresCampos = new List<object?> { fechaDelAsientoParaLaBase, asiento, apunte,
                    seccion is string s ? LaSeccionComoNumero(s) : seccion };
                columnas.AddRange(datos.Select(c => c.Columna));
                valoresCampos.AddRange(datos.Select(c => c.Valor));
                if (columnasDeLaTabla.Contains("FechaAnalitica", StringComparer.OrdinalIgnoreCase))
                {
                    columnas.Add("FechaAnalitica");
                    valoresCampos.Add(mesDeLaParte ?? (object?)fechaDelAsientoParaLaBase);
                }

                EjecutarEn(cn, tx,
                    $"INSERT INTO {C(TablaImputaciones)} ({string.Join(", ", columnas.Select(C))}) " +
                    $"VALUES ({string.Join(",", columnas.Select(_ => "?"))})", valoresCampos);
                algunaEscrita = true;
            }
            // The count is of imputaciones with at least one row, not of rows inserted.
            if (algunaEscrita) escritas++;
        }
        return escritas;
    }

    private static void BorrarLasDeUnApunte(DbConnection cn, DbTransaction? tx,
                                            DateTime fechaAsiento, int asiento, int seccion, int apunte,
                                            string? soloDelEje = null)
    {
        if (!ExisteTabla(cn, TablaImputaciones)) return;

        string condicion = $"{C(ColumnaFechaAsiento)} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ? AND {C("Apunte")} = ?";
        var valores = new List<object?> { fechaAsiento.Date, asiento, seccion, apunte };
        if (soloDelEje != null)
        {
            string soloDeLosSuyos = ReglasEjesAnaliticos.ElEje(soloDelEje);
            // For the axis coded "1", rows with a null or empty CodEje also belong to it, since
            // rows without an axis are treated as that default axis.
            condicion += string.Equals(soloDeLosSuyos, "1", StringComparison.OrdinalIgnoreCase)
                ? $" AND ({C("CodEje")} = ? OR {C("CodEje")} IS NULL OR {C("CodEje")} = '')"
                : $" AND {C("CodEje")} = ?";
            valores.Add(soloDeLosSuyos);
        }
        // The lock check uses a copy of the parameters, so the list passed to the delete cannot be
        // altered by it.
        ExigirQueNoSeBorreNadaBloqueado(cn, tx, condicion, new List<object?>(valores));

        EjecutarEn(cn, tx,
            $"DELETE FROM {C(TablaImputaciones)} WHERE {condicion}", valores);
    }

    /// <summary>
    /// Borra las imputaciones analíticas de un asiento en su sección y, salvo que se le diga lo contrario, deja
    /// en el historial los datos que han desaparecido, para poder devolverlos luego.
    /// </summary>
    public static void BorrarLasDeUnAsiento(DbConnection cn, DbTransaction? tx, AsientoCabecera? cabecera, bool conHistorial = true)
    {
        if (cabecera == null) return;
        if (!ExisteTabla(cn, TablaImputaciones)) return;

        ExigirQueNoSeBorreNadaBloqueado(cn, tx,
            $"{C(ColumnaFechaAsiento)} = ? AND {C("Asiento")} = ? AND {C("Seccion")} = ?",
            new List<object?> { cabecera.FechaAsiento.Date, cabecera.Asiento, LaSeccionComoNumero(cabecera.Seccion) });

        // Old rows are read before the delete only when history is wanted; without it the delete
        // runs without reading them first.
        List<(int Apunte, ImputacionAnalitica Imputacion)> loQueTenia = conHistorial ? LasQueTieneUnAsiento(cn, tx, cabecera) : new();

        EjecutarEn(cn, tx,
            $"DELETE FROM {C(TablaImputaciones)} WHERE {C(ColumnaFechaAsiento)} = ? " +
            $"AND {C("Asiento")} = ? AND {C("Seccion")} = ?",
            new List<object?> { cabecera.FechaAsiento.Date, cabecera.Asiento, LaSeccionComoNumero(cabecera.Seccion) });

        if (loQueTenia.Count > 0)
        {
            int seccion = LaSeccionComoNumero(cabecera.Seccion);
            DejarEnElHistorialLoQueHaCambiado(cn, tx,
                loQueTenia.Select(x => (ClaveDeUnApunte.De(cabecera.FechaAsiento, cabecera.Asiento, seccion, x.Apunte), x.Imputacion)),
                Array.Empty<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)>(),
                PorQueCambioLaAnalitica.AsientoBorrado);
        }
    }
}
