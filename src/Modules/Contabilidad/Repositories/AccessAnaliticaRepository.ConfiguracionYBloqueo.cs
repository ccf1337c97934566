/*
 * Keeps per-database analytic settings (the locked-through month and the pending cost centre) as
 * rows of a key/value config table, enforces them before writes, and creates or extends the
 * analytic tables in either the Access or the PostgreSQL dialect. Write paths call the `Exigir…`
 * checks with their own connection and transaction; the lock is parsed by `ReglasBloqueoDeMeses`
 * and cached per connection, and any non-empty message from the rule classes becomes an
 * `InvalidOperationException`. Public methods open a fresh connection from `_crearConexion` and
 * call `AsegurarTablas` before reading or writing. Schema methods look at
 * `ExisteTabla`/`TieneColumna` first, so each runs its DDL only once, and they call
 * `CatalogoDeLaBaseDatos.OlvidarLaBaseDatos` after their DDL.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using Npgsql;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed partial class AccessAnaliticaRepository
{
    // Con la analítica apagada no se escribe nada.
    private static void ExigirQueEsteEncendida(DbConnection cn, DbTransaction? tx = null)
    {
        // Only the `Apagada` state blocks; any other value from `EstadoDeLaAnalitica` lets the
        // write go on. `tx` is passed through so the read runs inside the caller's transaction.
        if (EstadoDeLaAnalitica(cn, tx) == ComoEstaLaAnalitica.Apagada)
            throw new InvalidOperationException(
                "La analítica de esta empresa está apagada, así que esto no escribiría nada. " +
                "Enciéndela en Contabilidad → Analítica → Tramos, pendientes y cuadre.");
    }

    public static void OlvidarElInterruptor()
    {
        // Both cached fields are reset inside the same lock, so they change as a pair.
        lock (_cerrojoDelInterruptor) { _interruptorCacheado = null; _interruptorDeQueEmpresa = ""; }
    }

    // Un valor de `AnaliticaConfig`, que es la tablita de clave/valor del propio repositorio.
    private static string? LeerElParametro(
        DbConnection cn, DbTransaction? tx, string clave)
    {
        // A missing config table reads the same as a missing key: null, with no exception.
        if (!ExisteTabla(cn, TablaConfig)) return null;
        var filas = LeerEn(cn, tx,
            $"SELECT {C("Valor")} FROM {C(TablaConfig)} WHERE {C("Clave")} = ?", [clave]);
        // If the key has several rows, only the first row returned counts.
        return filas.Count > 0 ? ATexto(filas[0], "Valor") : null;
    }

    /// <summary>
    /// Upsert in two steps: UPDATE first and INSERT only when no row changed. Saving a key for the
    /// first time runs UPDATE (0 rows), then INSERT. It runs outside any transaction.
    /// </summary>
    private static void GuardarElParametro(DbConnection cn, string clave, string valor)
    {
        var cambiados = EjecutarContando(cn,
            $"UPDATE {C(TablaConfig)} SET {C("Valor")} = ? WHERE {C("Clave")} = ?", [valor, clave]);
        if (cambiados == 0)
            Ejecutar(cn,
                $"INSERT INTO {C(TablaConfig)} ({C("Clave")}, {C("Valor")}) VALUES (?,?)", [clave, valor]);
    }

    // ─── EL BLOQUEO ───────────────────────────────────────────────────────────
    //
    // Las reglas (qué es válido y qué no) están en `ReglasBloqueoDeMeses`, donde no dependen de la base
    // de datos. Aquí queda la mecánica de ESTA base: dónde se guarda y cómo se compara cada escritura con
    // el último mes bloqueado.

    private const string ClaveBloqueo = "BloqueadaHasta";
    /// <summary>
    /// Both keys are rows in the same config table, read and written through
    /// `LeerElParametro`/`GuardarElParametro`.
    /// </summary>
    private const string ClaveCentroPendiente = "CentroPendiente";

    // Cacheado POR CONEXIÓN: se pregunta en cada imputación, y así el `SELECT` se hace una sola vez por
    // conexión.
    private static DateTime? ElBloqueo(DbConnection cn, DbTransaction? tx)
    {
        // The `StrongBox` is found even when its value is null, so "nothing locked" is also served
        // from the cache and is not read again.
        if (_bloqueoPorConexion.TryGetValue(cn, out var caja)) return caja.Value;

        // A missing key reaches the rules as null; the rules turn the stored text into the month,
        // or into null.
        var bloqueo = ReglasBloqueoDeMeses
            .ElUltimoMesBloqueado(LeerElParametro(cn, tx, ClaveBloqueo));
        // The result is stored wrapped, so a null lock can be cached and told apart from "not read
        // yet".
        _bloqueoPorConexion.AddOrUpdate(cn, new System.Runtime.CompilerServices.StrongBox<DateTime?>(bloqueo));
        return bloqueo;
    }

    private static void ExigirQueNoEsteBloqueada(DbConnection cn, DbTransaction? tx, DateTime fecha)
    {
        // An empty message means the date is allowed; any other text is thrown as it is.
        var lio = ReglasBloqueoDeMeses.PorQueNoSePuede(fecha, ElBloqueo(cn, tx));
        if (lio.Length > 0) throw new InvalidOperationException(lio);
    }

    // Un periodo entero se comprueba de una vez (`ReglasBloqueoDeMeses.PorQueNoSePuedeEnElPeriodo`),
    // no día a día.
    private static void ExigirQueElPeriodoNoEsteBloqueado(
        DbConnection cn, DbTransaction? tx, DateTime desde, DateTime hasta)
    {
        // One call to the rules covers the whole range from `desde` to `hasta`, with the same lock
        // value.
        var lio = ReglasBloqueoDeMeses.PorQueNoSePuedeEnElPeriodo(desde, hasta, ElBloqueo(cn, tx));
        if (lio.Length > 0) throw new InvalidOperationException(lio);
    }

    // BORRAR, A DISTINTO DE ESCRIBIR:
    //
    // Mirar la fecha NUEVA de un UPDATE protege de poner la fecha en un mes bloqueado. NO dice NADA de
    // borrar una imputación de un mes BLOQUEADO. Esto mira la primera fecha de lo que se va a borrar.
    private static void ExigirQueNoSeBorreNadaBloqueado(
        DbConnection cn, DbTransaction? tx, string donde, List<object?> parametros)
    {
        // The locked month becomes its last day; null means nothing is locked, so no query runs.
        var ultimoDia = ReglasBloqueoDeMeses.ElUltimoDiaBloqueado(ElBloqueo(cn, tx));
        // Comprobar mediante MIN + WHERE en lugar de un SELECT + IF en C#.
        if (ultimoDia is null) return;

        // Uses `FechaAnalitica` when the column exists, otherwise `FechaAsiento`.
        var campoFecha = LaFechaDeLasImputaciones(cn);
        // A copy of the caller's parameters with the lock day appended last, because the `?`
        // placeholders are positional: those inside `donde` come first, then the `<= ?`. The
        // caller's list is left unchanged.
        var topes      = new List<object?>(parametros) { ultimoDia.Value };
        // `donde` goes in parentheses so an OR inside it stays under the AND. MIN only looks at
        // rows on or before the last locked day; if none match it gives NULL and nothing is
        // thrown.
        var min = LeerEn(cn, tx,
            $"SELECT MIN({C(campoFecha)}) AS {C("Primera")} FROM {C(TablaImputaciones)} " +
            $"WHERE ({donde}) AND {C(campoFecha)} <= ?", topes);

        // Any date found is at or before the lock, so the single-date check throws with the rules'
        // message. Rows dated after the locked month never reach this point.
        if (min.Count > 0 && AFecha(min[0], "Primera") is { } primera)
            ExigirQueNoEsteBloqueada(cn, tx, primera);
    }

    // Lo mismo, abriendo su propia conexión.
    private void ExigirQueElPeriodoNoEsteBloqueadoAbriendo(DateTime desde, DateTime hasta)
    {
        // Opens and disposes its own connection, with no transaction, after making sure the tables
        // exist.
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        ExigirQueElPeriodoNoEsteBloqueado(cn, null, desde, hasta);
    }

    // EL ÚLTIMO MES BLOQUEADO DE ESTA EMPRESA, o nada.
    public DateTime? ElUltimoMesBloqueado()
    {
        // Reads the config directly on a new connection, so it skips the per-connection cache and
        // always reflects what is stored.
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        return ReglasBloqueoDeMeses.ElUltimoMesBloqueado(LeerElParametro(cn, null, ClaveBloqueo));
    }

    public void BloquearHasta(DateTime? ultimoMes)
    {
        // Null means "no lock" and skips validation; a month is checked against today before any
        // connection is opened.
        if (ultimoMes is { } lio)
        {
            var mal = ReglasBloqueoDeMeses.PorQueNoSePuedeBloquear(lio, DateTime.Today);
            if (mal.Length > 0) throw new InvalidOperationException(mal);
        }

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // Null is also saved, in whatever form `ComoSeGuarda` gives, through the same upsert.
        GuardarElParametro(cn, ClaveBloqueo, ReglasBloqueoDeMeses.ComoSeGuarda(ultimoMes));
    }

    // ─── EL CENTRO PENDIENTE ──────────────────────────────────────────────────
    //
    // UNO POR BASE DE DATOS, guardado en `AnaliticaConfig` como el bloqueo. Qué vale y qué no lo decide
    // `ReglasCentroPendiente`.

    private static string ElCentroPendienteEn(DbConnection cn, DbTransaction? tx)
    {
        var guardado = LeerElParametro(cn, tx, ClaveCentroPendiente);
        // A blank saved value returns "" without loading the centres.
        if (string.IsNullOrWhiteSpace(guardado)) return ""; // nunca se ha elegido: no existe, y no pasa nada.
        // The saved code is checked against the current centres, and the rules decide what comes
        // back.
        return ReglasCentroPendiente.ElPendiente(guardado, LeerCentrosEn(cn, tx));
    }

    public string ElCentroPendiente()
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        return ElCentroPendienteEn(cn, null);
    }

    public void GuardarElCentroPendiente(string? codCentro)
    {
        // Null becomes "", and surrounding spaces are removed before validating and saving.
        var cod = (codCentro ?? "").Trim();
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // Validated against the centres that exist now; whether "" is accepted is up to
        // `ReglasCentroPendiente`.
        var mal = ReglasCentroPendiente.PorQueNoVale(cod, LeerCentrosEn(cn, null));
        if (mal.Length > 0) throw new InvalidOperationException(mal);
        GuardarElParametro(cn, ClaveCentroPendiente, cod);
    }

    // Para el botón de «no hay ninguno, crear uno»: `ReglasCentroPendiente.ElQueSeCrea` decide cómo es,
    // se guarda si aún no existe un centro con ese código, y se deja como pendiente.
    public string CrearElCentroPendiente()
    {
        // A new centre is saved only when no existing code matches once trimmed and compared
        // ignoring case, so repeated clicks reuse it.
        var centro = ReglasCentroPendiente.ElQueSeCrea("1");
        if (!ObtenerCentros().Any(c => string.Equals((c.CodCentro ?? "").Trim(),
                                                     centro.CodCentro, StringComparison.OrdinalIgnoreCase)))
            GuardarCentro(centro, esNuevo: true);

        // Goes through the public setter, which opens another connection and validates the code
        // against the centres, now including the new one.
        GuardarElCentroPendiente(centro.CodCentro);
        return centro.CodCentro;
    }

    // Cuántas imputaciones y cuántos centros hay, con un `COUNT(*)` que vale igual en los dos motores.
    private static int CuantasImputacionesHay(DbConnection cn, DbTransaction? tx)
    {
        // A missing table counts as zero rows.
        if (!ExisteTabla(cn, TablaImputaciones)) return 0;
        var filas = LeerEn(cn, tx, $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(TablaImputaciones)}", null);
        return filas.Count > 0 ? AEntero(filas[0], "Cuantas") : 0;
    }

    private static int CuantosCentrosHay(DbConnection cn, DbTransaction? tx)
    {
        // The table name is written here as a literal, not taken from a `Tabla…` constant.
        const string centrosCoste = "CentrosCoste";
        if (!ExisteTabla(cn, centrosCoste)) return 0;
        var filas = LeerEn(cn, tx, $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(centrosCoste)}", null);
        return filas.Count > 0 ? AEntero(filas[0], "Cuantas") : 0;
    }

    // Las columnas que se añadieron después a los repartos periódicos, para las bases que ya tenían la tabla.
    private static void AsegurarLasColumnasNuevasDeLosRepartos(DbConnection connection)
    {
        // Each column is added on its own, so a base missing both gets two ALTERs. The types
        // differ per engine: `VARCHAR`/`INTEGER` in PostgreSQL, `TEXT`/`LONG` in Access.
        if (!ExisteTabla(connection, TablaRepartos)) return;

        if (!TieneColumna(connection, TablaRepartos, "Cuentas"))
        {
            Ddl(connection,
                $"ALTER TABLE {C(TablaRepartos)} ADD COLUMN {C("Cuentas")}" +
                (DbEngineHelper.EsPostgres ? " VARCHAR(255)" : " TEXT(255)"));
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        if (!TieneColumna(connection, TablaRepartos, "Frecuencia"))
        {
            Ddl(connection, $"ALTER TABLE {C(TablaRepartos)} ADD COLUMN {C("Frecuencia")}" +
                (DbEngineHelper.EsPostgres ? " INTEGER" : " LONG"));
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }
    }

    private static void AsegurarTablasDeRepartos(DbConnection connection)
    {
        // The new table already has `Cuentas` and `Frecuencia`, so the column migration finds
        // nothing to add. The key is `SERIAL` in PostgreSQL and `COUNTER` in Access, both
        // auto-numbered.
        if (!ExisteTabla(connection, TablaRepartos))
        {
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $"""
                    CREATE TABLE "RepartosPeriodicos" (
                        "IdDefinicion" SERIAL PRIMARY KEY,
                        "CodEje" VARCHAR(20),
                        "Nombre" VARCHAR(80),
                        "CodCentroOrigen" VARCHAR(20),
                        "Orden" INTEGER,
                        "Como" INTEGER,
                        "IdPlantilla" INTEGER,
                        "Activo" BOOLEAN,
                        "Cuentas" VARCHAR(255),
                        "Frecuencia" INTEGER
                    )
                    """
                : """
                    CREATE TABLE [RepartosPeriodicos] (
                        [IdDefinicion] COUNTER PRIMARY KEY,
                        [CodEje] TEXT(20),
                        [Nombre] TEXT(80),
                        [CodCentroOrigen] TEXT(20),
                        [Orden] LONG,
                        [Como] LONG,
                        [IdPlantilla] LONG,
                        [Activo] YESNO,
                        [Cuentas] TEXT(255),
                        [Frecuencia] LONG
                    )
                    """);
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            // The index on (`CodEje`, `Orden`) is only created together with the table; a table
            // that already existed is not given it here.
            Ddl(connection,
                $"CREATE INDEX {C("IdxRepartosEjeOrden")} ON {C(TablaRepartos)} " +
                $"({C("CodEje")}, {C("Orden")})");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        // One row per distribution run: axis, period, when it ran, who ran it, how many
        // imputations and the amount. The index covers lookups by axis and period.
        if (!ExisteTabla(connection, TablaRepartosHechos))
        {
            Ddl(connection, DbEngineHelper.EsPostgres
                ? """
                    CREATE TABLE "RepartosEjecutados" (
                        "IdReparto" SERIAL PRIMARY KEY,
                        "CodEje" VARCHAR(20),
                        "FechaDesde" DATE,
                        "FechaHasta" DATE,
                        "Cuando" TIMESTAMP,
                        "Usuario" VARCHAR(30),
                        "Imputaciones" INTEGER,
                        "Importe" NUMERIC(18,2)
                    )
                    """
                : """
                    CREATE TABLE [RepartosEjecutados] (
                        [IdReparto] COUNTER PRIMARY KEY,
                        [CodEje] TEXT(20),
                        [FechaDesde] DATETIME,
                        [FechaHasta] DATETIME,
                        [Cuando] DATETIME,
                        [Usuario] TEXT(30),
                        [Imputaciones] LONG,
                        [Importe] CURRENCY
                    )
                    """);
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            Ddl(connection,
                $"CREATE INDEX {C("IdxRepHechosPeriodo")} ON {C(TablaRepartosHechos)} " +
                $"({C("CodEje")}, {C("FechaDesde")}, {C("FechaHasta")})");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }
    }

    // La segunda fecha que llevan las imputaciones: la analítica, aparte de la del asiento.
    private static void AsegurarLaFechaAnalitica(DbConnection connection)
    {
        // Each early return makes this a one-time migration: the backfill and the index only run
        // in the call that adds the column.
        if (!ExisteTabla(connection, TablaImputaciones)) return;
        if (TieneColumna(connection, TablaImputaciones, "FechaAnalitica")) return;

        // `DATE` in PostgreSQL and `DATETIME` in Access.
        Ddl(connection,
            $"ALTER TABLE {C(TablaImputaciones)} ADD COLUMN {C("FechaAnalitica")}" +
            (DbEngineHelper.EsPostgres ? " DATE" : " DATETIME"));

        // Hasta ahora las dos fechas siempre valían lo mismo, así que las filas que ya existían toman la
        // del asiento.
        Ddl(connection,
            $"UPDATE {C(TablaImputaciones)} SET {C("FechaAnalitica")} = {C("FechaAsiento")} " +
            "WHERE " + C("FechaAnalitica") + " IS NULL");

        // Se filtra por la fecha de la imputación: su índice.
        Ddl(connection,
            $"CREATE INDEX {C("IdxImputFechaAnalitica")} ON {C(TablaImputaciones)} ({C("FechaAnalitica")})");
        // The catalog and the cached columns are only forgotten at the end, after all three
        // statements.
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        OlvidarLasColumnas();
    }

    // Las bases en las que `Imputaciones` aún no tiene `FechaAnalitica` siguen con la fecha del asiento.
    private static string LaFechaDeLasImputaciones(DbConnection cn)
        => TieneColumna(cn, TablaImputaciones, "FechaAnalitica") ? "FechaAnalitica" : "FechaAsiento";

    // Sólo con la analítica encendida y con los apuntes preparados para guardar esa fecha.
    public bool SePuedePonerLaFechaAnalitica()
    {
        // Unlike the other public methods, this one does not call `AsegurarTablas`.
        using var cn = _crearConexion();
        cn.Open();
        // `&&` stops early, so the `Apuntes` columns are only checked when analytics is not off.
        return EstadoDeLaAnalitica(cn, null) != ComoEstaLaAnalitica.Apagada && ApuntesConFechaAnalitica(cn);
    }

    // Si los apuntes tienen cada una de las columnas de la analítica.
    public static bool ApuntesConFechaAnalitica(DbConnection cn)
        => ExisteTabla(cn, "Apuntes") && TieneColumna(cn, "Apuntes", "FechaAnalitica");

    /// <summary>
    /// Checks `MesesAnalitica` separately from `FechaAnalitica`; both return false when `Apuntes`
    /// does not exist.
    /// </summary>
    public static bool ApuntesConMesesAnalitica(DbConnection cn)
        => ExisteTabla(cn, "Apuntes") && TieneColumna(cn, "Apuntes", "MesesAnalitica");

    // El centro de origen del reparto, guardado en cada imputación.
    private static void AsegurarLaColumnaDelComunDelReparto(DbConnection connection)
    {
        // Added once, with the same width (20) as the centre codes in the other tables.
        if (!ExisteTabla(connection, TablaImputaciones)) return;
        if (TieneColumna(connection, TablaImputaciones, "CentroOrigenReparto")) return;

        Ddl(connection,
            $"ALTER TABLE {C(TablaImputaciones)} ADD COLUMN {C("CentroOrigenReparto")}" +
            (DbEngineHelper.EsPostgres ? " VARCHAR(20)" : " TEXT(20)"));
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        OlvidarLasColumnas();
    }

    // Las reglas automáticas. Sin borrar nada de las bases de datos existentes.
    private static void AsegurarTablaDeReglas(DbConnection connection)
    {
        // Only created when missing; an existing table is never altered here. The index on
        // (`CodEje`, `Orden`) comes with it.
        if (ExisteTabla(connection, TablaReglas)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? """
                CREATE TABLE "ReglasAnaliticas" (
                "IdRegla" SERIAL PRIMARY KEY,
                "CodEje" VARCHAR(20),
                "Orden" INTEGER,
                "Nombre" VARCHAR(80),
                "Que" INTEGER,
                "Valor" VARCHAR(60),
                "CodCentro" VARCHAR(20),
                "IdPlantilla" INTEGER,
                "Activo" BOOLEAN
                )
                """
            : """
                CREATE TABLE [ReglasAnaliticas] (
                [IdRegla] COUNTER PRIMARY KEY,
                [CodEje] TEXT(20),
                [Orden] LONG,
                [Nombre] TEXT(80),
                [Que] LONG,
                [Valor] TEXT(60),
                [CodCentro] TEXT(20),
                [IdPlantilla] LONG,
                [Activo] YESNO
                )
                """);
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        Ddl(connection,
            $"CREATE INDEX {C("IdxReglasEjeOrden")} ON {C(TablaReglas)} " +
            $"({C("CodEje")}, {C("Orden")})");
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    // El destino de una regla en cada eje.
    private static void AsegurarTablaDeDestinosDeReglas(DbConnection connection)
    {
        // The compound key (`IdRegla`, `CodEje`) allows one destination per rule and axis, and a
        // second insert for the same pair fails. Access needs the key declared as a named
        // `CONSTRAINT`.
        if (ExisteTabla(connection, TablaReglasDestinos)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? """
                CREATE TABLE "ReglasAnaliticasDestinos" (
                "IdRegla" INTEGER NOT NULL,
                "CodEje" VARCHAR(20) NOT NULL,
                "CodCentro" VARCHAR(20),
                "IdPlantilla" INTEGER,
                PRIMARY KEY ("IdRegla", "CodEje")
                )
                """
            : """
                CREATE TABLE [ReglasAnaliticasDestinos] (
                [IdRegla] LONG NOT NULL,
                [CodEje] TEXT(20) NOT NULL,
                [CodCentro] TEXT(20),
                [IdPlantilla] LONG,
                CONSTRAINT [PK_ReglasAnaliticasDestinos] PRIMARY KEY ([IdRegla], [CodEje])
                )
                """);
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    // El reparto lleva en cada imputación la plantilla con la que se calculó.
    private static void AsegurarLaColumnaDeLaPlantilla(DbConnection connection)
    {
        // Added once; rows that already existed keep `IdPlantilla` null.
        if (!ExisteTabla(connection, TablaImputaciones)) return;
        if (TieneColumna(connection, TablaImputaciones, "IdPlantilla")) return;

        Ddl(connection,
            $"ALTER TABLE {C(TablaImputaciones)} ADD COLUMN {C("IdPlantilla")}" +
            (DbEngineHelper.EsPostgres ? " INTEGER" : " LONG"));
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        OlvidarLasColumnas();
    }

    private static void AsegurarTablasDePlantillas(DbConnection connection)
    {
        // The header table and the lines table are checked separately, so either one can be
        // created while the other already exists.
        if (!ExisteTabla(connection, TablaPlantillas))
        {
            Ddl(connection, DbEngineHelper.EsPostgres
                ? """
                    CREATE TABLE "PlantillasReparto" (
                        "IdPlantilla" SERIAL PRIMARY KEY,
                        "CodPlantilla" VARCHAR(20),
                        "Nombre" VARCHAR(80),
                        "CodEje" VARCHAR(20),
                        "Como" INTEGER,
                        "Activo" BOOLEAN
                    )
                    """
                : """
                    CREATE TABLE [PlantillasReparto] (
                        [IdPlantilla] COUNTER PRIMARY KEY,
                        [CodPlantilla] TEXT(20),
                        [Nombre] TEXT(80),
                        [CodEje] TEXT(20),
                        [Como] LONG,
                        [Activo] YESNO
                    )
                    """);
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        if (ExisteTabla(connection, TablaPlantillasLin)) return;

        // `Porcentaje` and `Unidades` keep four decimals in both engines: `NUMERIC(19,4)` and
        // Access `CURRENCY`.
        Ddl(connection, DbEngineHelper.EsPostgres
            ? """
                CREATE TABLE "PlantillasRepartoLin" (
                "IdLinea" SERIAL PRIMARY KEY,
                "IdPlantilla" INTEGER,
                "Orden" INTEGER,
                "CodCentro" VARCHAR(20),
                "Porcentaje" NUMERIC(19,4),
                "Unidades" NUMERIC(19,4)
                )
                """
            : """
                CREATE TABLE [PlantillasRepartoLin] (
                [IdLinea] COUNTER PRIMARY KEY,
                [IdPlantilla] LONG,
                [Orden] LONG,
                [CodCentro] TEXT(20),
                [Porcentaje] CURRENCY,
                [Unidades] CURRENCY
                )
                """);
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        // Index on `IdPlantilla` to fetch a template's lines.
        Ddl(connection,
            $"CREATE INDEX {C("IdxPlantLinPlant")} ON {C(TablaPlantillasLin)} ({C("IdPlantilla")})");
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    // Las versiones de las plantillas, y en cada línea la versión a la que pertenece.
    private static void AsegurarLasVersionesDePlantilla(DbConnection connection)
    {
        // One row per version of a template, with its `Desde`/`Hasta` dates, indexed by
        // `IdPlantilla`.
        if (!ExisteTabla(connection, TablaPlantillasVer))
        {
            Ddl(connection, DbEngineHelper.EsPostgres
                ? """
                    CREATE TABLE "PlantillasRepartoVer" (
                    "IdVersion" SERIAL PRIMARY KEY,
                    "IdPlantilla" INTEGER,
                    "Desde" DATE,
                    "Hasta" DATE,
                    "Nombre" VARCHAR(80)
                    )
                    """
                : """
                    CREATE TABLE [PlantillasRepartoVer] (
                    [IdVersion] COUNTER PRIMARY KEY,
                    [IdPlantilla] LONG,
                    [Desde] DATETIME,
                    [Hasta] DATETIME,
                    [Nombre] TEXT(80)
                    )
                    """);
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

            Ddl(connection,
                $"CREATE INDEX {C("IdxPlantVerPlant")} ON {C(TablaPlantillasVer)} " +
                $"({C("IdPlantilla")})");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        // The lines table created above has no `IdVersion`, so this must run after it exists. If
        // the lines table is missing, it returns and the column is added on a later call.
        if (!ExisteTabla(connection, TablaPlantillasLin)) return;
        // Reads the column list directly and compares names ignoring case.
        if (SolvaDor.Shared.Data.DbEngineHelper.ObtenerColumnasTabla(connection, TablaPlantillasLin)
               .Keys.Any(k => string.Equals(k, "IdVersion", StringComparison.OrdinalIgnoreCase)))
            return;

        Ddl(connection,
            $"ALTER TABLE {C(TablaPlantillasLin)} ADD COLUMN {C("IdVersion")}" +
            (DbEngineHelper.EsPostgres ? " INTEGER" : " LONG"));
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        // Las líneas de las que ya había: versión 0, la de siempre.
        Ejecutar(connection,
            $"UPDATE {C(TablaPlantillasLin)} SET {C("IdVersion")} = ? " +
            $"WHERE {C("IdVersion")} IS NULL", [0]);
    }

    // Desde y Hasta son COLUMNAS SEPARADAS y no una sola de texto con `-`: no hay que interpretar
    // nada para comparar.
    private static void AsegurarTablaRangos(DbConnection connection)
    {
        // `Desde`/`Hasta` are text of up to 20 characters.
        if (ExisteTabla(connection, TablaRangos)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? """
                CREATE TABLE "RangosAnaliticos" (
                "IdRango" SERIAL PRIMARY KEY,
                "CodEje" VARCHAR(20),
                "Desde" VARCHAR(20),
                "Hasta" VARCHAR(20),
                "Uso" INTEGER
            )
            """
            : """
                CREATE TABLE [RangosAnaliticos] (
                [IdRango] COUNTER PRIMARY KEY,
                [CodEje] TEXT(20),
                [Desde] TEXT(20),
                [Hasta] TEXT(20),
                [Uso] LONG
            )
            """);
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        // Los rangos de fábrica, en el eje 1.
        foreach (var rango in ReglasAnalitica.RangosDeFabrica())
            Ejecutar(connection,
                $"INSERT INTO {C(TablaRangos)} ({C("CodEje")}, {C("Desde")}, {C("Hasta")}, {C("Uso")}) " +
                "VALUES (?,?,?,?)",
                ["1", rango.Desde, rango.Hasta, (int)rango.Uso]);
    }

    // El primer eje, el de los centros de coste, con el código fijo 1.
    private static void AsegurarTablaEjes(DbConnection connection)
    {
        // The table and its single seed row are only created together; an existing table is left
        // exactly as it is.
        if (ExisteTabla(connection, TablaEjes)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? """
                CREATE TABLE "EjesAnaliticos" (
                "CodEje" VARCHAR(20) NOT NULL PRIMARY KEY,
                "Nombre" VARCHAR(40),
                "Orden" INTEGER
                )
                """
            : """
                CREATE TABLE [EjesAnaliticos] (
                [CodEje] TEXT(20) NOT NULL PRIMARY KEY,
                [Nombre] TEXT(40),
                [Orden] LONG
                )
                """);
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        // The seed row: axis code "1", named "Centros de coste", order 1.
        Ejecutar(connection,
            $"INSERT INTO {C(TablaEjes)} ({C("CodEje")}, {C("Nombre")}, {C("Orden")}) VALUES (?,?,?)",
            ["1", "Centros de coste", 1]);
    }

    private static void AsegurarTablaGrupos(DbConnection connection)
    {
        // Key is (`CodEje`, `CodGrupo`), so the same group code can appear in different axes.
        // `GrupoPadre` holds another group's code with no constraint declared.
        if (ExisteTabla(connection, TablaGrupos)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? """
                CREATE TABLE "GruposCentro" (
                "CodEje" VARCHAR(20) NOT NULL,
                "CodGrupo" VARCHAR(20) NOT NULL,
                "Nombre" VARCHAR(60),
                "GrupoPadre" VARCHAR(20),
                "Orden" INTEGER,
                PRIMARY KEY ("CodEje", "CodGrupo")
                )
                """
            : """
                CREATE TABLE [GruposCentro] (
                [CodEje] TEXT(20) NOT NULL,
                [CodGrupo] TEXT(20) NOT NULL,
                [Nombre] TEXT(60),
                [GrupoPadre] TEXT(20),
                [Orden] LONG,
                CONSTRAINT [PK_GruposCentro] PRIMARY KEY ([CodEje], [CodGrupo])
                )
                """);
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }
}
