using System.Data.Common;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// Lo de fuera del motor de imputaciones, pero de la misma analítica: las reglas, las
/// plantillas, los repartos de fin de mes y el historial que acompaña a cualquier cambio
/// de archivo en «Imputaciones». La tabla «Historial» que ya había en la BD es de otra
/// cosa (duplicados en el CSV del traspaso), así que el historial de la analítica va
/// aparte, en «HistorialAnalitica».
///
/// Todo por ADO.NET con el proveedor que toque (Access/PostgreSQL): las tablas y las
/// columnas que falten se crean al abrir la conexión.
/// </summary>
public sealed partial class AccessAnaliticaRepository
{
    // ------------------------------------------------------------------
    // Historial
    // ------------------------------------------------------------------

    /// <summary>
    /// Los cambios que tocan el periodo: los de asientos que caen en él, los que se
    /// apuntaron en él y los de imputaciones que ahora caen ahí o antes caían. El que un
    /// asiento caiga fuera no esconde nada, porque la traza queda en el de arriba.
    /// </summary>
    public List<CambioDeAnalitica> ElHistorial(DateTime desde, DateTime hasta)
    {
        var registros = new List<CambioDeAnalitica>();

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, TablaHistorial)) return registros;

        // Todas las columnas menos las que se añadieron después: así un «Access» viejo,
        // donde no están, dice lo que había en vez de tirarlo todo con un «no existe».
        var columnas = new List<string>
        {
            "IdHistorial", "Fecha", "Usuario", "FechaAsiento", "Asiento", "Seccion", "Apunte",
            "CodEje", "CentroAnterior", "CentroNuevo",
        };
        foreach (var opcional in new[]
        {
            "Motivo", "RepartoAnterior", "RepartoNuevo",
            "FechaAnaliticaAnterior", "FechaAnaliticaNueva", "MesesAnterior", "MesesNuevo",
        })
            if (TieneColumna(cn, TablaHistorial, opcional)) columnas.Add(opcional);

        // Los apuntes cuya fecha analítica cae en el periodo aunque el asiento caiga fuera.
        var cuentanAqui = new HashSet<ClaveDeUnApunte>();
        // Apuntes whose analytic date falls in the period but whose journal entry falls outside
        // it. Without them, a change recorded against one of those entries would be missed,
        // because the history is first filtered by the entry date.
        if (TieneColumna(cn, TablaImputaciones, "FechaAnalitica"))
        {
            var columnaFecha = C("FechaAnalitica");
            var columnaAsiento = C("FechaAsiento");
            // The range test on the entry date keeps only the entries outside the period. Entries
            // inside the period are already read by the history query below, so the set holds only
            // the extra ones.
            foreach (var fila in Leer(cn,
                $"SELECT {columnaAsiento}, {C("Asiento")}, {C("Seccion")}, {C("Apunte")} FROM {C(TablaImputaciones)} " +
                $"WHERE {columnaFecha} >= ? AND {columnaFecha} <= ? AND ({columnaAsiento} < ? OR {columnaAsiento} > ?)",
                new List<object?> { desde.Date, hasta.Date, desde.Date, hasta.Date }))
            {
                var fechaAsiento = AFecha(fila, "FechaAsiento");
                // A row with no entry date can't form a key and is skipped. It cannot widen the
                // range or count for the period.
                if (fechaAsiento != null)
                    cuentanAqui.Add(ClaveDeUnApunte.De(fechaAsiento.Value, AEntero(fila, "Asiento"),
                        LaSeccionDe(fila), AEntero(fila, "Apunte")));
            }
        }

        // Los asientos a leer: el periodo pedido, ampliado con las fechas de los apuntes de arriba.
        var (desdeALeer, hastaALeer) = ReglasFechaAnalitica.LosAsientosQueHayQueLeer(desde, hasta,
            cuentanAqui.Select(c => c.FechaAsiento));

        // The entry-date range is the widened one, while the analytic-date conditions use the
        // requested period. An entry outside the period still comes back if its old or new
        // analytic date falls inside it.
        var condicion = $"({C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?)";
        var parametros = new List<object?> { desdeALeer, hastaALeer };
        foreach (var columna in new[] { "FechaAnaliticaAnterior", "FechaAnaliticaNueva" })
        {
            // The condition is only added for columns found in the table. On an older Access
            // database without them the query would fail with a missing column.
            if (!columnas.Contains(columna)) continue;
            condicion += $" OR ({C(columna)} >= ? AND {C(columna)} <= ?)";
            parametros.Add(desde.Date);
            parametros.Add(hasta.Date);
        }

        // The OR conditions widen the read. Rows that matched only because of the widened entry
        // range are removed by the RemoveAll below.
        foreach (var fila in Leer(cn,
            $"SELECT {string.Join(", ", columnas.Select(C))} FROM {C(TablaHistorial)} WHERE {condicion}",
            parametros))
        {
            // TryGetValue leaves null when the column wasn't selected. ElMotivoGuardado then
            // receives null instead of throwing on a missing key.
            fila.TryGetValue("Motivo", out var motivo);
            registros.Add(new CambioDeAnalitica
            {
                IdHistorial = AEntero(fila, "IdHistorial"),
                Cuando = SolvaDor.Shared.Datos.ValoresDeAccess.FechaYHora(fila, "Fecha"),
                Usuario = ATexto(fila, "Usuario"),
                FechaAsiento = AFecha(fila, "FechaAsiento") ?? DateTime.MinValue,
                Asiento = AEntero(fila, "Asiento"),
                Seccion = LaSeccionDe(fila),
                Apunte = AEntero(fila, "Apunte"),
                CodEje = ATexto(fila, "CodEje"),
                CentroAnterior = ATexto(fila, "CentroAnterior"),
                CentroNuevo = ATexto(fila, "CentroNuevo"),
                RepartoAnterior = ATexto(fila, "RepartoAnterior"),
                RepartoNuevo = ATexto(fila, "RepartoNuevo"),
                // Sin la columna (un «Access» viejo) no hay fecha analítica que leer.
                FechaAnaliticaAnterior = fila.ContainsKey("FechaAnaliticaAnterior") ? AFecha(fila, "FechaAnaliticaAnterior") : null,
                FechaAnaliticaNueva = fila.ContainsKey("FechaAnaliticaNueva") ? AFecha(fila, "FechaAnaliticaNueva") : null,
                MesesAnterior = AEntero(fila, "MesesAnterior"),
                MesesNuevo = AEntero(fila, "MesesNuevo"),
                Motivo = ReglasHistorialAnalitica.ElMotivoGuardado(motivo),
            });
        }

        // Fuera lo que se ha leído de más y no entra en el periodo.
        registros.RemoveAll(c => !ReglasHistorialAnalitica.EntraEnElPeriodo(c, desde, hasta, cuentanAqui));

        return registros;
    }

    // ------------------------------------------------------------------
    // Consulta por eje y centro
    // ------------------------------------------------------------------

    /// <summary>
    /// Las imputaciones del eje y del centro pedidos en el periodo (fecha predeterminada
    /// dentro). El cálculo (saldos, números, totales) es
    /// «Shared/Contabilidad/ReglasConsultaAnalitica»; aquí solo se leen las filas. <paramref name="codEje"/>
    /// vacío es el eje 1.
    /// </summary>
    public List<ApunteDeUnaImputacion> ImputacionesDe(string? codEje, string? codCentro, DateTime desde, DateTime hasta)
    {
        var apuntes = new List<ApunteDeUnaImputacion>();

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, TablaImputaciones)) return apuntes;

        // Null, empty and blank codes all become axis "1". A blank centre stays empty and only
        // matches rows whose centre compares equal to the empty string.
        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";
        var centro = (codCentro ?? "").Trim();

        // El eje y el centro se comparan aquí, sin distinguir mayúsculas de minúsculas.
        foreach (var fila in Leer(cn,
            $"SELECT {C("IdImputacion")}, {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, {C("Importe")}, {C("CodEje")}, {C("CodCentro")} " +
            $"FROM {C(TablaImputaciones)} WHERE ({C(LaFechaDeLasImputaciones(cn))} >= ? AND {C(LaFechaDeLasImputaciones(cn))} <= ?) OR " +
            $"({C(LaFechaDeLasImputaciones(cn))} IS NULL AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?)",
            new List<object?> { desde.Date, hasta.Date, desde.Date, hasta.Date }))
        {
            // The filter runs in memory, so every row in the date range is read, whatever its axis
            // or centre. It is ordinal and ignores case, whatever collation the database uses.
            if (!string.Equals(ATexto(fila, "CodEje"), eje, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(ATexto(fila, "CodCentro"), centro, StringComparison.OrdinalIgnoreCase)) continue;

            apuntes.Add(new ApunteDeUnaImputacion
            {
                IdImputacion = AEntero(fila, "IdImputacion"),
                FechaAsiento = AFecha(fila, "FechaAsiento") ?? DateTime.MinValue,
                Asiento = AEntero(fila, "Asiento"),
                Apunte = AEntero(fila, "Apunte"),
                Seccion = LaSeccionDe(fila),
                Importe = ADecimal(fila, "Importe"),
            });
        }

        return apuntes;
    }

    // ------------------------------------------------------------------
    // Sobre una base ya abierta (dentro del gran «Aplicar»)
    // ------------------------------------------------------------------

    /// <summary>Las columnas reales de «Imputaciones», cacheadas por empresa.</summary>
    private static List<string> ColumnasDeLasImputaciones(DbConnection cn)
    {
        // The key is the connection string, so two companies on different databases never share an
        // entry. The same database opened with differently written strings gets separate entries.
        var claveEmpresa = cn.ConnectionString ?? "";
        // The lock covers only the lookup and the store, not the read from the database. Two
        // threads can both miss, both read, and the last one to finish overwrites the other with
        // equivalent data.
        lock (_cerrojoColumnas)
            if (_columnasPorEmpresa.TryGetValue(claveEmpresa, out var ya)) return ya;

        var columnas = SolvaDor.Shared.Data.DbEngineHelper.ObtenerColumnasTabla(cn, TablaImputaciones).Keys.ToList();
        lock (_cerrojoColumnas) _columnasPorEmpresa[claveEmpresa] = columnas;
        return columnas;
    }

    /// <summary>Se olvidan las columnas halladas, y la próxima lectura vuelve a mirar.</summary>
    public static void OlvidarLasColumnas()
    {
        lock (_cerrojoColumnas) _columnasPorEmpresa.Clear();
    }

    /// <summary>
    /// Lo que hace falta para imputar asientos: las reglas y sus plantillas (de la caché) y
    /// los ejes y los centros que hay (<see cref="SolvaDor.Shared.Contabilidad.LoQueSeSabeDeLosEjes"/>).
    /// </summary>
    public static LoQueHaceFaltaParaLasReglas LoDeLasReglas(DbConnection cn, DbTransaction? tx)
    {
        var delEje = LasReglasCacheadas(cn, tx);
        return new LoQueHaceFaltaParaLasReglas
        {
            Reglas = delEje.Reglas,
            LineasPorPlantilla = delEje.LineasPorPlantilla,
            Ejes = LoQueSeSabeDeLosEjes.De(LeerEjesEn(cn, tx), LeerCentrosEn(cn, tx)),
        };
    }

    /// <summary>
    /// La caché de las reglas y de las líneas de sus plantillas, mapeadas por el Id de la
    /// plantilla: se lee una vez por empresa y no en cada asiento.
    /// </summary>
    private static LoQueHaceFaltaParaLasReglas LasReglasCacheadas(DbConnection cn, DbTransaction? tx)
    {
        // One cache entry per connection string, kept until OlvidarLasReglas clears every company
        // at once.
        var claveEmpresa = cn.ConnectionString ?? "";
        lock (_cerrojoReglas)
            if (_reglasPorEmpresa.TryGetValue(claveEmpresa, out var ya)) return ya;

        var reglas = LeerReglasEn(cn, tx);
        var plantillas = new Dictionary<int, List<LineaDeReparto>>();

        // Sin ningún destino por plantilla en ninguna regla no se abre ni una tabla más (el motor hace lo suyo).
        if (reglas.Any(r => SolvaDor.Shared.Contabilidad.ReglasImputacionAutomatica.LosDestinos(r)
                .Any(d => d.IdPlantilla > 0)))
        {
            // If either template table is missing, the map stays empty and the rules are cached
            // without templates.
            if (ExisteTabla(cn, TablaPlantillas) && ExisteTabla(cn, TablaPlantillasLin))
            {
                var todasLasPlantillas = new Dictionary<int, PlantillaDeReparto>();
                foreach (var fila in LeerEn(cn, tx,
                    $"SELECT {C("IdPlantilla")}, {C("CodPlantilla")}, {C("Nombre")}, {C("CodEje")}, {C("Como")}, {C("Activo")} FROM {C(TablaPlantillas)}", null))
                    todasLasPlantillas[AEntero(fila, "IdPlantilla")] = new PlantillaDeReparto
                    {
                        IdPlantilla = AEntero(fila, "IdPlantilla"),
                        CodPlantilla = ATexto(fila, "CodPlantilla"),
                        Nombre = ATexto(fila, "Nombre"),
                        CodEje = ATexto(fila, "CodEje"),
                        Como = (ComoSeReparte)AEntero(fila, "Como"),
                        Activo = ASiONo(fila, "Activo"),
                    };

                var lineasPorPlantilla = new Dictionary<int, List<LineaDePlantilla>>();
                foreach (var fila in LeerEn(cn, tx,
                    $"SELECT {C("IdPlantilla")}, {C("Orden")}, {C("CodCentro")}, {C("Porcentaje")}, {C("Unidades")} FROM {C(TablaPlantillasLin)} " +
                    $"ORDER BY {C("IdPlantilla")}, {C("Orden")}", null))
                {
                    var idPlantilla = AEntero(fila, "IdPlantilla");
                    // Lines come ordered by template and then by Orden, so each list keeps the
                    // Orden sequence as it is filled.
                    if (!lineasPorPlantilla.TryGetValue(idPlantilla, out var lin)) lineasPorPlantilla[idPlantilla] = lin = new List<LineaDePlantilla>();
                    lin.Add(new LineaDePlantilla
                    {
                        IdPlantilla = idPlantilla, Orden = AEntero(fila, "Orden"), CodCentro = ATexto(fila, "CodCentro"),
                        Porcentaje = ADecimal(fila, "Porcentaje"), Unidades = ADecimal(fila, "Unidades"),
                    });
                }

                // No se precalcula el reparto: según el importe del apunte el redondeo sale distinto.
                foreach (var par in todasLasPlantillas)
                {
                    var lineas = lineasPorPlantilla.TryGetValue(par.Key, out var buscadas) ? buscadas : new List<LineaDePlantilla>();
                    // Solo entran las plantillas que se pueden aplicar.
                    if (SolvaDor.Shared.Contabilidad.ReglasPlantillasDeReparto.SePuedeAplicar(par.Value, lineas, 1m))
                        plantillas[par.Key] = SolvaDor.Shared.Contabilidad.ReglasPlantillasDeReparto.LineasParaRepartir(par.Value, lineas);
                }
            }
        }

        var cacheada = new LoQueHaceFaltaParaLasReglas { Reglas = reglas, LineasPorPlantilla = plantillas };

        // The result is cached even when there are no templates. A template added later is not
        // seen until OlvidarLasReglas is called.
        lock (_cerrojoReglas) _reglasPorEmpresa[claveEmpresa] = cacheada;
        return cacheada;
    }

    /// <summary>Las reglas cambiadas: las de la empresa tienen que volver a leerse en la próxima imputación que las necesite.</summary>
    public static void OlvidarLasReglas()
    {
        lock (_cerrojoReglas) _reglasPorEmpresa.Clear();
    }

    // ------------------------------------------------------------------
    // Los ejes del Plan (36.13)
    // ------------------------------------------------------------------

    /// <summary>
    /// Los rangos de cuentas analíticas de la empresa, de la caché si ya se leyeron:
    /// «RangosAnaliticos» si existe y trae algo; si no, el rango por defecto del Plan
    /// (<see cref="ReglasAnalitica.RangosDeFabrica"/>). Una caché por empresa, como la
    /// de las reglas, para no releer en cada validación. (36.3)
    /// </summary>
    public static List<RangoDeCuentasAnaliticas> RangosDeLaEmpresa(DbConnection? cn, DbTransaction? tx = null)
    {
        // With no connection, nothing is cached, and each call builds a new factory list.
        if (cn == null) return ReglasAnalitica.RangosDeFabrica();

        var claveEmpresa = cn.ConnectionString ?? "";
        lock (_cerrojoRangos)
            if (_rangosPorEmpresa.TryGetValue(claveEmpresa, out var ya)) return ya;

        var rangos = ReglasAnalitica.RangosDeFabrica();
        var sePuedeGuardar = false;
        try
        {
            if (ExisteTabla(cn, TablaRangos))
            {
                var deLaBase = new List<RangoDeCuentasAnaliticas>();
                foreach (var fila in LeerEn(cn, tx,
                    $"SELECT {C("Desde")}, {C("Hasta")}, {C("Uso")} FROM {C(TablaRangos)}", null))
                    deLaBase.Add(new RangoDeCuentasAnaliticas
                    {
                        Desde = ATexto(fila, "Desde"),
                        Hasta = ATexto(fila, "Hasta"),
                        Uso = (UsoDeLaAnalitica)AEntero(fila, "Uso"),
                    });

                // An existing but empty table counts as having no ranges: the factory ranges are
                // used and cached.
                if (deLaBase.Count > 0) rangos = deLaBase;
            }
            // Only set when the read completes, including when the table doesn't exist. After an
            // exception nothing is cached, and the next call tries the database again.
            sePuedeGuardar = true;
        }
        catch (Exception)
        {
            // No se ha podido leer «RangosAnaliticos»: sigue el de fábrica, sin guardarlo en la caché.
        }

        if (sePuedeGuardar)
            lock (_cerrojoRangos)
                _rangosPorEmpresa[claveEmpresa] = rangos;

        return rangos;
    }

    /// <summary>
    /// Los rangos de la empresa activa, con una conexión propia de <c>AppSession</c>
    /// (<see cref="RangosDeLaEmpresa(DbConnection, DbTransaction)"/>); si falla, los de fábrica.
    /// </summary>
    public static List<RangoDeCuentasAnaliticas> RangosDeLaEmpresa()
    {
        try
        {
            // The connection is opened here and closed on return. Any failure, including failing
            // to open it, falls back to the factory ranges.
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return RangosDeLaEmpresa(cn);
        }
        catch (Exception)
        {
            return ReglasAnalitica.RangosDeFabrica();
        }
    }

    /// <summary>Los rangos cambiados: los de la empresa tienen que volver a leerse en la próxima validación que los necesite.</summary>
    public static void OlvidarLosRangos()
    {
        lock (_cerrojoRangos) _rangosPorEmpresa.Clear();
    }

    /// <summary>
    /// Sustituye lo que hay en la tabla «RangosAnaliticos» por estos rangos, todos del eje 1.
    /// </summary>
    public void GuardarRangos(IEnumerable<RangoDeCuentasAnaliticas> rangos)
    {
        // A null sequence or null elements become an empty list. An empty list that passes the
        // check leaves the table empty, and reading it then falls back to the factory ranges.
        var lista = (rangos ?? Enumerable.Empty<RangoDeCuentasAnaliticas>()).Where(r => r != null).ToList();

        // El panel ya avisa; esto es lo mismo por si se guarda por otro sitio (34.18).
        var porQueNoSePuede = ReglasPanelesDeAnalitica.SePuedenGuardarLosRangos(lista);
        if (!porQueNoSePuede.SePuede) throw new InvalidOperationException(porQueNoSePuede.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        using var tx = cn.BeginTransaction();
        try
        {
            // The delete and the inserts share one transaction, so a failure part way leaves the
            // earlier ranges in place.
            EjecutarEn(cn, tx, $"DELETE FROM {C(TablaRangos)}", new List<object?>());
            foreach (var rango in lista)
            {
                EjecutarEn(cn, tx,
                    $"INSERT INTO {C(TablaRangos)} ({C("CodEje")}, {C("Desde")}, {C("Hasta")}, {C("Uso")}) " +
                    $"VALUES (?,?,?,?)",
                    new List<object?> { "1", (rango.Desde ?? "").Trim(), (rango.Hasta ?? "").Trim(), (int)rango.Uso });
            }

            tx.Commit();
        }
        catch
        {
            // A failing rollback is ignored so that the original exception is the one rethrown.
            try { tx.Rollback(); } catch (Exception) { }
            throw;
        }

        // The cache is cleared only after the commit. A failed save leaves it untouched, which
        // matches the rows still in the table.
        OlvidarLosRangos();
    }

    // ------------------------------------------------------------------
    // Maestro de centros de coste
    // ------------------------------------------------------------------

    /// <summary>
    /// Guarda un centro nuevo o los cambios de uno que ya hay, con las normas de
    /// <see cref="ReglasMaestroDeCentros"/>.
    /// </summary>
    public void GuardarCentro(CentroDeCoste centro, bool esNuevo)
    {
        var porQueNoSePuede =
            SolvaDor.Shared.Contabilidad.ReglasMaestroDeCentros.SePuedeGuardar(centro, esNuevo ? ObtenerCentros() : null, esNuevo);
        if (!porQueNoSePuede.SePuede) throw new InvalidOperationException(porQueNoSePuede.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, "CentrosCoste"))
            throw new InvalidOperationException("La tabla «CentrosCoste» no existe en esta empresa.");

        var columnas = SolvaDor.Shared.Data.DbEngineHelper.ObtenerColumnasTabla(cn, "CentrosCoste").Keys;
        // Only the values whose column exists in the table are kept, so an older database with
        // fewer columns can still save.
        var valores = SolvaDor.Shared.Contabilidad.ReglasMaestroDeCentros.LoQueSeGuardaDeUnCentro(centro, columnas);
        if (valores.Count == 0)
            throw new InvalidOperationException("No hay nada que guardar.");

        var clave = (centro.CodCentro ?? "").Trim();

        if (esNuevo)
        {
            Ejecutar(cn,
                $"INSERT INTO {C("CentrosCoste")} ({string.Join(", ", valores.Select(c => C(c.Columna)))}) " +
                $"VALUES ({string.Join(", ", valores.Select(_ => "?"))})",
                valores.Select(c => c.Valor).ToList());
            OlvidarElInterruptor();
            return;
        }

        // The key is not part of SET. It goes as the last parameter, to match the WHERE
        // placeholder.
        var resto = valores.Where(c => !string.Equals(c.Columna, "CodCentroCoste", StringComparison.OrdinalIgnoreCase)).ToList();
        var parametros = resto.Select(c => c.Valor).ToList();
        parametros.Add(clave);

        // Si el centro no existe es que lo han borrado desde otro sitio: no se disimula (34.33).
        ExigirUnaFila(EjecutarContando(cn,
            $"UPDATE {C("CentrosCoste")} SET {string.Join(", ", resto.Select(c => C(c.Columna) + " = ?"))} " +
            $"WHERE {C("CodCentroCoste")} = ?", parametros),
            $"guardar el centro {clave}");
    }

    /// <summary>
    /// Borra un centro que ya no se usa en ningún sitio.
    /// </summary>
    public void BorrarCentro(CentroDeCoste centro)
    {
        if (centro == null) throw new ArgumentNullException(nameof(centro));
        var clave = (centro.CodCentro ?? "").Trim();

        var porQueNoSePuede = SolvaDor.Shared.Contabilidad.ReglasMaestroDeCentros.SePuedeBorrar(
            centro, CuantasImputacionesTiene(centro.CodEje, clave));
        if (!porQueNoSePuede.SePuede) throw new InvalidOperationException(porQueNoSePuede.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        // With no table there is nothing to delete, and the call returns without error.
        if (!ExisteTabla(cn, "CentrosCoste")) return;

        var donde = LoQueSigueUsandoElCentro(cn, clave);
        if (donde.Count > 0)
            throw new InvalidOperationException(string.Format(
                LanguageService.T("Analitica.Centros.SeUsaEn", "El centro {0} todavía se usa en: {1}. Quítalo de ahí antes de borrarlo, o dale de baja."),
                clave, string.Join(", ", donde)));

        // A delete that doesn't hit exactly one row raises an error, as in the update.
        ExigirUnaFila(EjecutarContando(cn, $"DELETE FROM {C("CentrosCoste")} WHERE {C("CodCentroCoste")} = ?", new List<object?> { clave }),
            $"borrar el centro {clave}");
        OlvidarElInterruptor();
    }

    /// <summary>
    /// Dónde se sigue usando el centro: las reglas, las plantillas, los repartos, las
    /// subcuentas y las fichas de cliente, de proveedor y de artículo.
    /// </summary>
    private static List<string> LoQueSigueUsandoElCentro(DbConnection cn, string codigo)
    {
        var donde = new List<string>();
        foreach (var (tabla, columna, mensaje, queEs) in new (string Tabla, string Columna, string Mensaje, string QueEs)[]
        {
            (TablaReglas, "CodCentro", "Analitica.Centros.Uso.Reglas", "reglas"),
            (TablaReglasDestinos, "CodCentro", "Analitica.Centros.Uso.Reglas", "reglas"),
            (TablaPlantillasLin, "CodCentro", "Analitica.Centros.Uso.Plantillas", "plantillas"),
            (TablaRepartos, "CodCentroOrigen", "Analitica.Centros.Uso.Repartos", "repartos de fin de mes"),
            ("SubCuentas08", "CentroCosteDefecto", "Analitica.Centros.Uso.Subcuentas", "subcuentas"),
            ("Clientes", "CentroCosteDefecto", "Analitica.Centros.Uso.Clientes", "clientes"),
            ("Proveedores", "CentroCosteDefecto", "Analitica.Centros.Uso.Proveedores", "proveedores"),
            ("Articulos", "CodCentroCoste", "Analitica.Centros.Uso.Articulos", "artículos"),
        })
        {
            // Missing tables or columns are skipped, so a company without one of these modules can
            // still delete the centre.
            if (!ExisteTabla(cn, tabla) || !TieneColumna(cn, tabla, columna)) continue;

            var filas = Leer(cn, $"SELECT COUNT(*) AS {C("Cuantos")} FROM {C(tabla)} WHERE {C(columna)} = ?", new List<object?> { codigo });
            if (filas.Count == 0 || AEntero(filas[0], "Cuantos") == 0) continue;

            var queDonde = LanguageService.T(mensaje, queEs);
            // Both rule tables share the same message, and the check keeps it from showing up
            // twice in the list.
            if (!donde.Contains(queDonde)) donde.Add(queDonde);
        }
        return donde;
    }
}
