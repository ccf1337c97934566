using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.Contabilidad;
using SharedContab = SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// El reparto analítico en MS-Access.
///
/// Las imputaciones y los repartos periódicos son el mismo dominio que
/// en Navision -mismos nombres, mismas reglas en Shared-: cambia el
/// almacén.
/// </summary>
public sealed partial class AccessAnaliticaRepository
{
    public int CuantasVecesSeHaRepartido(int idDefinicion)
    {
        if (idDefinicion <= 0) return 0;
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, TablaRepartos) || !ExisteTabla(cn, TablaRepartosHechos)) return 0;

        // The count is kept by source centre and origin, not by definition, so two rules that
        // share a source centre count each other's runs.
        var reparto = ObtenerRepartos().FirstOrDefault(r => r.IdDefinicion == idDefinicion);
        if (reparto == null) return 0;

        if (!ExisteTabla(cn, TablaImputaciones)) return 0;
        const string columnaOrigen = "CentroOrigenReparto";
        if (!TieneColumna(cn, TablaImputaciones, columnaOrigen)) return 0;
        // One run can write many imputations, so distinct run numbers are counted, not rows. With
        // three runs of forty lines each, the answer is 3.
        var rs = Leer(cn,
            $"SELECT COUNT(DISTINCT {C("IdReparto")}) AS {C("Cuantas")} FROM {C(TablaImputaciones)} " +
            $"WHERE {C(columnaOrigen)} = ? AND {C("Origen")} = ?",
            new List<object?> { (reparto.CodCentroOrigen ?? "").Trim(), 3 });
        // An empty result set, or a table without the source column, counts as zero runs and
        // raises no error.
        return rs.Count == 0 ? 0 : AEntero(rs[0], "Cuantas");
    }

    /// <summary>
    /// Da de alta o actualiza un reparto.
    ///
    /// Se valida antes contra la plantilla y los centros de los que
    /// puede sacar dinero.
    /// </summary>
    public int GuardarReparto(SharedContab.RepartoPeriodico reparto, bool esNuevo)
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        var plantillas = ObtenerPlantillas();
        var versionesDeCadaPlantilla = LasLineasDeCadaVersion();
        // Every version of a template is flattened into one list per template, and that list
        // answers the line lookups for other templates during validation.
        var lineas = versionesDeCadaPlantilla.ToDictionary(
            x => x.Key, x => x.Value.SelectMany(v => v).ToList());
        var centros = LosCentrosParaLosRepartos(cn, reparto.CodEje);

        // Se valida con cada version de la plantilla: basta que una no
        // valga para no guardarlo.
        var posiblesDefiniciones = versionesDeCadaPlantilla.TryGetValue(reparto.IdPlantilla, out var versiones) && versiones.Count > 0
            ? versiones.Select(v => v).ToList()
            : new List<List<SharedContab.LineaDePlantilla>?> { null };
        foreach (var definicionPrueba in posiblesDefiniciones)
        {
            var peroQueNo = SharedContab.ReglasRepartosPeriodicos.PorQueNoSePuedeGuardar(
                reparto,
                plantillas.FirstOrDefault(p => p.IdPlantilla == reparto.IdPlantilla),
                definicionPrueba,
                centros,
                ObtenerRepartos(),
                id => plantillas.FirstOrDefault(p => p.IdPlantilla == id),
                id => lineas.TryGetValue(id, out var l) ? l : null);
            if (peroQueNo.Length > 0) throw new InvalidOperationException(peroQueNo);
        }

        string eje = (reparto.CodEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";

        // ---------------------------------------------------------------
        // Los campos que existen desde la primera version, y los que no.
        //
        // Las cuentas y la frecuencia entraron despues. Una tabla de
        // repartos anterior puede no tener sus columnas.
        //
        // Se comprueba cuales estan. Si el reparto trae cuentas o
        // frecuencia que no se van a poder guardar, se dice. No se
        // pierden en silencio.
        // ---------------------------------------------------------------
        var tieneCuentas = TieneColumna(cn, TablaRepartos, "Cuentas");
        var tieneFrecuencia = TieneColumna(cn, TablaRepartos, "Frecuencia");
        // A rule with no accounts and a monthly frequency can still be saved in an older table,
        // since nothing would be lost.
        if ((!tieneCuentas && SharedContab.ReglasRepartosPeriodicos.LasCuentasDe(reparto.Cuentas).Count > 0)
            || (!tieneFrecuencia && reparto.Frecuencia != SharedContab.FrecuenciaDelReparto.Mensual))
        {
            throw new InvalidOperationException(
                "La tabla de repartos de esta empresa no tiene sitio para las cuentas o la " +
                "frecuencia, y no se han podido añadir. Sin ellas, este reparto se guardaría " +
                "distinto de como lo has escrito.");
        }

        // The accounts are stored as one comma-separated text. With A and B the stored value is
        // "A, B".
        var cuentas = string.Join(", ", SharedContab.ReglasRepartosPeriodicos.LasCuentasDe(reparto.Cuentas));

        // Lo que se escribe, segun lo que tenga esta tabla. Las columnas
        // de siempre primero y las nuevas detras.
        var camposNuevos = new List<string>();
        var valoresNuevos = new List<object?>();
        // The optional columns go after the fixed ones, in the same order in the field list and in
        // the values, so the positional parameters stay aligned.
        if (tieneCuentas) { camposNuevos.Add("Cuentas"); valoresNuevos.Add(cuentas); }
        if (tieneFrecuencia) { camposNuevos.Add("Frecuencia"); valoresNuevos.Add((int)reparto.Frecuencia); }
        int idDefinicion = reparto.IdDefinicion;
        if (esNuevo)
        {
            var valores = new List<object?>
            {
                eje,
                (reparto.Nombre ?? "").Trim(),
                (reparto.CodCentroOrigen ?? "").Trim(),
                reparto.Orden,
                (int)reparto.Como,
                reparto.Como == SharedContab.ComoRepartePeriodico.ConUnaPlantilla
                    ? reparto.IdPlantilla : 0,
                reparto.Activo
            };
            valores.AddRange(valoresNuevos);
            Ejecutar(cn,
                $"INSERT INTO {C(TablaRepartos)} ({C("CodEje")}, {C("Nombre")}, {C("CodCentroOrigen")}, " +
                $"{C("Orden")}, {C("Como")}, {C("IdPlantilla")}, {C("Activo")}" +
                string.Concat(camposNuevos.Select(c => ", " + C(c))) + ") VALUES (" +
                string.Join(",", valores.Select(_ => "?")) + ")", valores);
            // The new number is read on the same open connection right after the insert, so the
            // insert and the read must not be split onto two connections.
            idDefinicion = ElUltimoNumeroQueHaDado(cn, null);
            if (idDefinicion <= 0)
                throw new InvalidOperationException("La base de datos no ha devuelto el número del reparto nuevo.");
        }
        else
        {
            if (idDefinicion <= 0) throw new InvalidOperationException("El reparto no tiene número.");
            var valores = new List<object?>
            {
                eje,
                (reparto.Nombre ?? "").Trim(),
                (reparto.CodCentroOrigen ?? "").Trim(),
                reparto.Orden,
                (int)reparto.Como,
                reparto.Como == SharedContab.ComoRepartePeriodico.ConUnaPlantilla
                    ? reparto.IdPlantilla : 0,
                reparto.Activo
            };
            valores.AddRange(valoresNuevos);
            // The key goes last, because WHERE is the final placeholder after all the SET ones.
            valores.Add(idDefinicion);
            // Updating no row, or more than one, is treated as an error, so saving with a number
            // that no longer exists does not pass silently.
            ExigirUnaFila(EjecutarContando(cn,
                $"UPDATE {C(TablaRepartos)} SET {C("CodEje")} = ?, {C("Nombre")} = ?, " +
                $"{C("CodCentroOrigen")} = ?, {C("Orden")} = ?, {C("Como")} = ?, " +
                $"{C("IdPlantilla")} = ?, {C("Activo")} = ?" +
                string.Concat(camposNuevos.Select(c => ", " + C(c) + " = ?")) +
                $" WHERE {C("IdDefinicion")} = ?", valores), $"guardar el reparto {idDefinicion}");
        }
        return idDefinicion;
    }

    /// <summary>
    /// Borra un reparto periodico.
    /// </summary>
    public void BorrarReparto(int idDefinicion)
    {
        if (idDefinicion <= 0) throw new InvalidOperationException("El reparto no tiene número.");
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // Deleting removes only the definition. Runs already made and their imputations are left
        // as they are.
        ExigirUnaFila(EjecutarContando(cn,
            $"DELETE FROM {C(TablaRepartos)} WHERE {C("IdDefinicion")} = ?",
            new List<object?> { idDefinicion }),
            $"borrar el reparto {idDefinicion}");
    }

    /// <summary>
    /// Los centros del eje -y los que no son de ninguno- para validar un
    /// reparto: aqui solo importa cual es comun y cual esta de baja.
    /// </summary>
    private List<SharedContab.LoQueTieneUnCentro> LosCentrosParaLosRepartos(
        System.Data.Common.DbConnection cn, string codEje)
    {
        string eje = (codEje ?? "").Trim();
        // An empty axis counts as axis "1", as in saving and running, so the three agree.
        if (eje.Length == 0) eje = "1";
        return ObtenerCentros()
            .Where(c => (c.CodEje ?? "").Trim().Length == 0
                     || string.Equals((c.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase))
            .Select(c => new SharedContab.LoQueTieneUnCentro
            {
                CodEje = eje,
                CodCentro = (c.CodCentro ?? "").Trim(),
                Importe = 0m,
                EsComun = c.Tipo == SharedContab.TipoDeCentro.Comun,
                EstaDeBaja = !c.Activo
            })
            .ToList();
    }

    /// <summary>
    /// Un reparto entero, en una transaccion: o ha repartido o no ha tocado
    /// nada.
    ///
    /// Antes de empezar se comprueba que la pasada no cae en un periodo
    /// bloqueado y que se puede ejecutar.
    /// </summary>
    public (int Pasada, int Lineas, decimal Importe) EjecutarElReparto(
        DateTime desde, DateTime hasta, string codEje, bool rehacerSiYaEsta)
    {
        string eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        var repartos = ObtenerRepartos();

        // La pasada puede empezar antes que el periodo marcado; desde ahi
        // no puede haber nada bloqueado.
        var desdeDelPeriodo = SharedContab.ReglasRepartosPeriodicos.ElPrincipioDeLaPasada(
            repartos, eje, desde, hasta);
        // The lock check starts from the beginning of the pass, which can be earlier than desde.
        // It runs before any write, outside the transaction.
        ExigirQueElPeriodoNoEsteBloqueado(cn, null, desdeDelPeriodo, hasta);

        var plantillas = ObtenerPlantillas();
        var lineasPorPlantilla = LineasDeLasPlantillas(hasta);
        var versionesPorPlantilla = VersionesDeLasPlantillas();

        // Un periodo que cae en dos versiones de la plantilla se rechaza,
        // no se adivina.
        foreach (var r in repartos.Where(r => r.Activo && r.CodEje == eje))
        {
            var periodo = SharedContab.ReglasRepartosPeriodicos.ElPeriodoDelReparto(r, desde, hasta);
            var nombrePlantilla = SharedContab.ReglasPlantillasDeReparto.ComoSeLlama(
                plantillas.FirstOrDefault(p => p.IdPlantilla == r.IdPlantilla));
            // The template name is worked out before the period check, but rules with no period in
            // the range are skipped.
            if (!periodo.HasValue) continue;
            versionesPorPlantilla.TryGetValue(r.IdPlantilla, out var versionesDeLaPlantilla);
            var peroQueNo = SharedContab.ReglasVersionesDePlantilla.ElPeriodoCaeEnDosVersiones(
                versionesDeLaPlantilla, periodo.Value.Desde, periodo.Value.Hasta, nombrePlantilla);
            if (peroQueNo.Length > 0) throw new InvalidOperationException(peroQueNo);
        }

        Func<int, SharedContab.PlantillaDeReparto?> plantilla = id =>
            plantillas.FirstOrDefault(p => p.IdPlantilla == id);
        Func<int, IEnumerable<SharedContab.LineaDePlantilla>?> lineas = id =>
            lineasPorPlantilla.TryGetValue(id, out var l) ? l : null;
        var centros = LoQueTienenLosCentros(cn, null, desde, hasta, eje);

        // This check, and the ones after it, come before the transaction begins, so a rejection
        // leaves the database untouched.
        ExigirQueEsteEncendida(cn, null);
        var peroQueNoSePuedeEjecutar = SharedContab.ReglasRepartosPeriodicos.PorQueNoSePuedeEjecutar(
            desde, hasta, repartos, eje, plantilla, lineas, centros);
        if (peroQueNoSePuedeEjecutar.Length > 0) throw new InvalidOperationException(peroQueNoSePuedeEjecutar);

        // Si el periodo ya esta repartido, solo se rehace si se pide.
        var (pasadaQueYaHay, hastaQueYaHay, importeQueYaHay, vecesQueYaHay) = ElRepartoQueYaHay(desde, hasta, eje);
        // A pass already made for this period only stops the run when a redo was not asked for.
        // With a redo, the old pass is undone inside the same transaction.
        if (pasadaQueYaHay > 0 && !rehacerSiYaEsta)
            throw new InvalidOperationException(SharedContab.ReglasRepartosPeriodicos.ElAvisoDeQueYaEstaHecho(
                hastaQueYaHay, importeQueYaHay, vecesQueYaHay));

        // Y solo si esa pasada todavia se puede tocar.
        var peroQueNoSePuedeTocar = SharedContab.ReglasRepartosPeriodicos.PorQueNoSePuedeTocarLaPasada(
            desde, hasta, pasadaQueYaHay, LasPasadasDelEje(eje), repartos, eje);
        if (peroQueNoSePuedeTocar.Length > 0) throw new InvalidOperationException(peroQueNoSePuedeTocar);

        int lineasHechas = 0;
        decimal importe = 0m;
        using var tx = cn.BeginTransaction();
        try
        {
            // Rehacer: se deshace antes y se vuelve a calcular.
            if (pasadaQueYaHay > 0) DeshacerEn(cn, tx, pasadaQueYaHay);

            // The run row is written first with zero lines and a zero amount, so its number can
            // mark each imputation. It is closed with the real totals at the end.
            EjecutarEn(cn, tx,
                $"INSERT INTO {C(TablaRepartosHechos)} ({C("CodEje")}, {C("FechaDesde")}, {C("FechaHasta")}, " +
                $"{C("Cuando")}, {C("Usuario")}, {C(TablaImputaciones)}, {C("Importe")}) VALUES (?,?,?,?,?,?,?)",
                new List<object?> { eje, desde.Date, hasta.Date, DateTime.Now,
                    (SolvaDor.Shared.Services.AppSession.UsuarioActualOElDeWindows() ?? "").Trim(), 0, 0m });
            int idReparto = ElUltimoNumeroQueHaDado(cn, tx);
            if (idReparto <= 0) throw new InvalidOperationException(
                "La base de datos no ha devuelto el número de la pasada de reparto.");

            // El reparto se calcula sobre los apuntes que caen en la pasada.
            var filas = LasFilasDelPeriodo(cn, tx, desdeDelPeriodo, hasta, eje);
            // The centres are read again inside the transaction, because the undo can change what
            // each one holds.
            var centrosDeberia = LoQueTienenLosCentros(cn, tx, desde, hasta, eje);
            foreach (var lineaDelReparto in SharedContab.ReglasRepartosPeriodicos
                .LoQueSeVaARepartir(repartos, eje, filas, centrosDeberia, desde, hasta, plantilla, lineas, idReparto)
                .Where(r => r.SeHace))
            {
                // Todo lo que ha salido de un apunte se escribe junto.
                foreach (var (fila, imputaciones) in lineaDelReparto.Escrituras)
                    lineasHechas += EscribirLasDeUnApunte(
                        cn, tx, fila.FechaAsiento, fila.Asiento, ASeccion(fila.Seccion), fila.Apunte,
                        fechaAnalitica: fila.FechaAnalitica,
                        meses: 1,
                        imputaciones: imputaciones);
                // The absolute value is added, so a negative amount still raises the total.
                importe += Math.Abs(lineaDelReparto.ImporteQueSale);
            }

            // If the closing update does not find exactly one row, the run fails and everything is
            // rolled back.
            ExigirUnaFila(EjecutarContandoEn(cn, tx,
                $"UPDATE {C(TablaRepartosHechos)} SET {C(TablaImputaciones)} = ?, {C("Importe")} = ? " +
                $"WHERE {C("IdReparto")} = ?", new List<object?> { lineasHechas, importe, idReparto }),
                $"cerrar la pasada de reparto {idReparto}");

            tx.Commit();
            return (idReparto, lineasHechas, importe);
        }
        catch
        {
            // A failed rollback is ignored, so the error that is thrown again is the first one.
            try { tx.Rollback(); } catch { /* lo que importa es el error de fuera */ }
            throw;
        }
    }

    private static List<SharedContab.FilaImputada> LasFilasDelPeriodo(
        System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction? tx,
        DateTime desde, DateTime hasta, string eje)
    {
        var filas = new List<SharedContab.FilaImputada>();
        if (!ExisteTabla(cn, TablaImputaciones)) return filas;

        // La cuenta de cada apunte, en una consulta aparte y unida por
        // clave, no con un JOIN: una imputacion sin su apunte no se
        // pierde, se queda sin cuenta.
        var cuentas = new Dictionary<SharedContab.ClaveDeUnApunte, string>();
        // Without a Apuntes table, every row is left with an empty account.
        if (ExisteTabla(cn, "Apuntes"))
        {
            var (donde, parametros) = LosApuntesDelPeriodo(cn, desde, hasta);
            foreach (var l in LeerEn(cn, tx,
                $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, {C("CodCuenta")} " +
                $"FROM {C("Apuntes")} {donde}", parametros))
            {
                var fechaAsiento = AFecha(l, "FechaAsiento");
                if (fechaAsiento.HasValue)
                    cuentas[SharedContab.ClaveDeUnApunte.De(fechaAsiento.Value,
                            AEntero(l, "Asiento"), LaSeccionDe(l), AEntero(l, "Apunte"))] =
                        ATexto(l, "CodCuenta");
            }
        }

        // Se filtra por la fecha de la imputacion que tenga la tabla. Si
        // la imputacion no trae su fecha analitica, vale la del asiento.
        string laFecha = LaFechaDeLasImputaciones(cn);
        // If the table holds no analytic date, laFecha is FechaAsiento, and it is selected only
        // once.
        foreach (var l in LeerEn(cn, tx,
            $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, " +
            $"{(laFecha == "FechaAsiento" ? "" : C(laFecha) + ", ")}" +
            $"{C("CodCentro")}, {C("Importe")} FROM {C(TablaImputaciones)} " +
            $"WHERE {C("CodEje")} = ? AND (({C(laFecha)} >= ? AND {C(laFecha)} <= ?) OR " +
            $"({C(laFecha)} IS NULL AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?))",
            new List<object?> { eje, desde.Date, hasta.Date, desde.Date, hasta.Date }))
        {
            var importe = ADecimal(l, "Importe");
            // Zero amounts are left out, because they have nothing to share out.
            if (importe == 0m) continue;
            // An entry without a date takes the start of the period, so it still gets a key.
            var fechaAsiento = AFecha(l, "FechaAsiento") ?? desde.Date;
            int asiento = AEntero(l, "Asiento");
            int apunte = AEntero(l, "Apunte");
            int seccion = LaSeccionDe(l);
            filas.Add(new SharedContab.FilaImputada
            {
                FechaAsiento = fechaAsiento,
                FechaAnalitica = AFecha(l, laFecha) ?? fechaAsiento,
                Asiento = asiento,
                Apunte = apunte,
                Seccion = SharedContab.ReglasSeccionDeLaImputacion.ComoTexto(seccion),
                CodEje = eje,
                CodCentro = ATexto(l, "CodCentro"),
                CodCuenta = cuentas.TryGetValue(SharedContab.ClaveDeUnApunte.De(
                            fechaAsiento, asiento, seccion, apunte), out var cuenta)
                    ? cuenta : "",
                Importe = importe
            });
        }
        return filas;
    }

    /// <summary>La seccion, como numero.</summary>
    private static int ASeccion(string seccion) => LaSeccionComoNumero(seccion);

    /// <summary>
    /// Anula una pasada de reparto, en una transaccion.
    ///
    /// Anular no es borrar el reparto: la definicion sigue, se puede
    /// ejecutar otra vez. Se deshace esta pasada.
    /// </summary>
    public (int Lineas, decimal Importe) DeshacerElReparto(int idReparto)
    {
        if (idReparto <= 0)
            throw new InvalidOperationException("Esa pasada de reparto no tiene número.");

        // La pasada y su periodo: es lo que dice si se puede deshacer o
        // no.
        var pasada = RepartosHechos().FirstOrDefault(p => p.IdReparto == idReparto);
        // Comparing the number tells a found pass from the empty default, because idReparto is
        // already known to be positive.
        if (pasada.IdReparto == idReparto)
        {
            var peroQueNo = SharedContab.ReglasRepartosPeriodicos.PorQueNoSePuedeTocarLaPasada(
                pasada.Desde, pasada.Hasta,
                idReparto, LasPasadasDelEje(pasada.CodEje), ObtenerRepartos(), pasada.CodEje);
            if (peroQueNo.Length > 0) throw new InvalidOperationException(peroQueNo);
        }

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // El importe es el que se apunto en la pasada.
        var deberia = ElRepartoQueYaHayPorNumero(cn, idReparto);
        using var tx = cn.BeginTransaction();
        try
        {
            int lineas = DeshacerEn(cn, tx, idReparto);
            tx.Commit();
            return (lineas, deberia);
        }
        catch
        {
            try { tx.Rollback(); } catch { /* lo que importa es el error de fuera */ }
            throw;
        }
    }

    /// <summary>
    /// El importe que se apunto en la pasada, sin volver a sumar sus
    /// imputaciones. Cero si no esta en la tabla.
    /// </summary>
    private static decimal ElRepartoQueYaHayPorNumero(
        System.Data.Common.DbConnection cn, int idReparto)
    {
        if (!ExisteTabla(cn, TablaRepartosHechos)) return 0m;
        var rs = Leer(cn,
            $"SELECT {C("Importe")} FROM {C(TablaRepartosHechos)} WHERE {C("IdReparto")} = ?",
            new List<object?> { idReparto });
        return rs.Count == 0 ? 0m : ADecimal(rs[0], "Importe");
    }
}
