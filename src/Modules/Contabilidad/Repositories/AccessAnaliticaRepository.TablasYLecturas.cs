/*
 * Creates and extends the tables for analytic imputations and their history on either PostgreSQL
 * or Access, moves the cost centre held in the old per-entry column into imputation rows, and
 * reads centres, entries and imputations for a period. Each public method here opens its own
 * connection from _crearConexion, calls AsegurarTablas, and then does its work, often through a
 * private reader that takes a connection and an optional transaction. The readers first check
 * which optional columns exist and build their SQL from that, with positional "?" parameters.
 * Entries, journal headers and imputations are matched in memory through text keys from
 * ClaveDeAsiento and ClaveDeApunte, and a blank axis is treated as axis "1".
 */
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed partial class AccessAnaliticaRepository
{
    /// <summary>
    /// Creates the imputations table only when it does not exist, using SERIAL/NUMERIC/VARCHAR on
    /// PostgreSQL and COUNTER/CURRENCY/TEXT on Access. An existing table is left as it is, so
    /// columns added later (such as CentroOrigenReparto, which is not created here) must be checked
    /// for by readers.
    /// </summary>
    private static void AsegurarTablaImputaciones(DbConnection connection)
        {
            if (ExisteTabla(connection, TablaImputaciones)) return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $"""
            CREATE TABLE "{TablaImputaciones}" (
                "IdImputacion" SERIAL PRIMARY KEY,
                "FechaAsiento" DATE,
                "Asiento" INTEGER,
                "Apunte" INTEGER,
                "Seccion" INTEGER,
                "CodEje" VARCHAR(20),
                "CodCentro" VARCHAR(20),
                "Importe" NUMERIC(19,4),
                "Porcentaje" NUMERIC(19,4),
                "Unidades" NUMERIC(19,4),
                "Origen" INTEGER,
                "IdRegla" INTEGER,
                "IdReparto" INTEGER,
                "IdPlantilla" INTEGER
            )
            """
                : $"""
            CREATE TABLE [{TablaImputaciones}] (
                [IdImputacion] COUNTER PRIMARY KEY,
                [FechaAsiento] DATETIME,
                [Asiento] LONG,
                [Apunte] LONG,
                [Seccion] LONG,
                [CodEje] TEXT(20),
                [CodCentro] TEXT(20),
                [Importe] CURRENCY,
                [Porcentaje] CURRENCY,
                [Unidades] CURRENCY,
                [Origen] LONG,
                [IdRegla] LONG,
                [IdReparto] LONG,
                [IdPlantilla] LONG
            )
            """);
            // OlvidarLaBaseDatos is called after the CREATE TABLE and again after the indexes, so
            // every schema change in this method is followed by one of these calls.
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            // The three indexes cover date filters, lookups by axis and centre, and the full entry
            // key (date, journal, line, section) used to match imputations to entries.
            Ddl(connection, $"CREATE INDEX {C("IdxImputFecha")} ON {C(TablaImputaciones)} ({C("FechaAsiento")})");
            Ddl(connection, $"CREATE INDEX {C("IdxImputCentro")} ON {C(TablaImputaciones)} ({C("CodEje")}, {C("CodCentro")})");
            Ddl(connection, $"CREATE INDEX {C("IdxImputApunte")} ON {C(TablaImputaciones)} ({C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")})");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        /// <summary>
        /// Creates the history table only when missing. MesesAnterior, MesesNuevo,
        /// FechaAnaliticaAnterior and FechaAnaliticaNueva are not in this CREATE and are added by
        /// AsegurarLasColumnasDelHistorial.
        /// </summary>
        private static void AsegurarTablaHistorial(DbConnection connection)
        {
            if (ExisteTabla(connection, TablaHistorial)) return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $"""
            CREATE TABLE "{TablaHistorial}" (
                "IdHistorial" SERIAL PRIMARY KEY,
                "Fecha" TIMESTAMP,
                "Usuario" VARCHAR(50),
                "FechaAsiento" DATE,
                "Asiento" INTEGER,
                "Apunte" INTEGER,
                "Seccion" INTEGER,
                "CodEje" VARCHAR(20),
                "CentroAnterior" VARCHAR(20),
                "CentroNuevo" VARCHAR(20),
                "Motivo" INTEGER,
                "RepartoAnterior" TEXT,
                "RepartoNuevo" TEXT
            )
            """
                : $"""
            CREATE TABLE [{TablaHistorial}] (
                [IdHistorial] COUNTER PRIMARY KEY,
                [Fecha] DATETIME,
                [Usuario] TEXT(50),
                [FechaAsiento] DATETIME,
                [Asiento] LONG,
                [Apunte] LONG,
                [Seccion] LONG,
                [CodEje] TEXT(20),
                [CentroAnterior] TEXT(20),
                [CentroNuevo] TEXT(20),
                [Motivo] LONG,
                [RepartoAnterior] MEMO,
                [RepartoNuevo] MEMO
            )
            """);
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            // Same index name and columns that AsegurarLasColumnasDelHistorial builds for history
            // tables that lacked Motivo.
            Ddl(connection,
                $"CREATE INDEX {C("IdxHistApunte")} ON {C(TablaHistorial)} ({C("FechaAsiento")}, {C("Asiento")}, {C("Seccion")})");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }
    /// <summary>
    /// Adds missing columns to an existing history table one at a time, so it can be run repeatedly
    /// and only adds what is absent. The column types follow the engine in the same way as the
    /// CREATE TABLE statements.
    /// </summary>
    private static void AsegurarLasColumnasDelHistorial(DbConnection connection)
    {
        if (!ExisteTabla(connection, TablaHistorial)) return;

        // A missing Motivo column is taken as the sign that the IdxHistApunte index has to be
        // created as well; a table that already has Motivo gets no index attempt here.
        bool hayQueEstrenarElIndice = !TieneColumna(connection, TablaHistorial, "Motivo");
        if (hayQueEstrenarElIndice)
        {
            Ddl(connection, "ALTER TABLE " + C(TablaHistorial) + " ADD COLUMN " +
                            C("Motivo") + (DbEngineHelper.EsPostgres ? " INTEGER" : " LONG"));
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }
        // Reparto columns hold free text, so they use TEXT on PostgreSQL and MEMO on Access.
        foreach (string columna in new[] { "RepartoAnterior", "RepartoNuevo" })
        {
            if (TieneColumna(connection, TablaHistorial, columna)) continue;
            Ddl(connection, "ALTER TABLE " + C(TablaHistorial) + " ADD COLUMN " +
                            C(columna) + (DbEngineHelper.EsPostgres ? " TEXT" : " MEMO"));
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        foreach (string columna in new[] { "MesesAnterior", "MesesNuevo" })
        {
            if (TieneColumna(connection, TablaHistorial, columna)) continue;
            Ddl(connection, "ALTER TABLE " + C(TablaHistorial) + " ADD COLUMN " +
                            C(columna) + (DbEngineHelper.EsPostgres ? " INTEGER" : " LONG"));
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        foreach (string columna in new[] { "FechaAnaliticaAnterior", "FechaAnaliticaNueva" })
        {
            if (TieneColumna(connection, TablaHistorial, columna)) continue;
            Ddl(connection, "ALTER TABLE " + C(TablaHistorial) + " ADD COLUMN " +
                            C(columna) + (DbEngineHelper.EsPostgres ? " TIMESTAMP" : " DATETIME"));
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        // The index is created last, after all columns exist; any exception from it is caught and
        // discarded so the method still completes and the catalog call below still runs.
        if (hayQueEstrenarElIndice)
        {
            try
            {
                Ddl(connection, "CREATE INDEX " + C("IdxHistApunte") + " ON " + C(TablaHistorial) +
                                " (" + C("FechaAsiento") + ", " + C("Asiento") + ", " + C("Seccion") + ")");
            }
            catch (Exception)
            {
            }
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }
    }
    /// <summary>Pasa el centro de la columna vieja de los apuntes a la tabla de imputaciones. Solo se lee la tabla de apuntes;
    /// lo que ya está pasado no se repite.</summary>
    public int MigrarLaColumnaVieja()
    {
        // The order matters: tables first, then blank axes on old centres set to "1", then
        // ExigirQueEsteEncendida, and only if that returns does MigrarApuntes run. Returns the
        // count MigrarApuntes reports.
        using var connection = _crearConexion();
        connection.Open();
        AsegurarTablas(connection);
        AsegurarElEjeDeLosCentrosViejos(connection);
        ExigirQueEsteEncendida(connection, null);
        return MigrarApuntes(connection);
    }

    private static void AsegurarElEjeDeLosCentrosViejos(DbConnection connection)
    {
        // Los centros con el eje en blanco pasan al eje «1», el que ObtenerCentros pone por defecto.
        if (!ExisteTabla(connection, "CentrosCoste")) return;
        // Does nothing when the centres table or its CodEje column is absent.
        if (!TieneColumna(connection, "CentrosCoste", "CodEje")) return;
        // The two parameters match the placeholders in order: "1" is the new value and "" matches
        // blank text; NULL is caught separately by IS NULL because "= ?" never matches it.
        Ejecutar(connection,
            $"UPDATE {C("CentrosCoste")} SET {C("CodEje")} = ? " +
            $"WHERE {C("CodEje")} IS NULL OR {C("CodEje")} = ?",
            new List<object> { "1", "" });
    }
    private static int MigrarApuntes(DbConnection connection)
    {
        // Without the old CentroCoste column there is nothing to migrate, so 0 is returned.
        if (!TieneColumna(connection, "Apuntes", "CentroCoste")) return 0;
        // Each amount column name comes from ElCampoQueHaya; an empty name from either lookup
        // stops the migration with the exception below.
        string columnaDebe = ElCampoQueHaya(connection, "Apuntes", "CantidadD", "Debe");
        string columnaHaber = ElCampoQueHaya(connection, "Apuntes", "CantidadH", "Haber");
        if (columnaDebe.Length == 0 || columnaHaber.Length == 0)
        {
            // Sin Debe y Haber no hay cómo saber cuánto llevaba cada apunte. Avisar y parar es lo que toca.
            throw new InvalidOperationException(
                "La tabla de apuntes de esta empresa no tiene las columnas del importe (CantidadD y " +
                "CantidadH), así que no se puede saber cuánto llevaba cada apunte. Pasa la " +
                "«Actualizar» de la empresa y vuelve a intentarlo.");
        }
        // Reads only entries with a non-blank old centre. FechaAnalitica and MesesAnalitica are
        // selected only when the table has them, so later reads of those fields must tolerate
        // their absence.
        var apuntes = Leer(connection,
            $"SELECT a.{C("FechaAsiento")}, a.{C("Asiento")}, a.{C("Apunte")}, a.{C("Seccion")}, a.{C("CodCuenta")}, " +
            $"a.{C("CentroCoste")}, a.{C(columnaDebe)}, a.{C(columnaHaber)}" +
            (ApuntesConFechaAnalitica(connection) ? $", a.{C("FechaAnalitica")} " : " ") +
            (ApuntesConMesesAnalitica(connection) ? $", a.{C("MesesAnalitica")} " : " ") +
            $"FROM {C("Apuntes")} a " +
            $"WHERE a.{C("CentroCoste")} IS NOT NULL AND a.{C("CentroCoste")} <> ?",
            new List<object> { "" });
        // Entries that already have an imputation on axis "1" (or a blank axis) are collected here
        // by day, journal, line and section, and are skipped below so running the migration again
        // adds no duplicates. The set is filled only when there is something to migrate.
        var yaPasados = new HashSet<(DateTime Fecha, int Asiento, int Apunte, int Seccion)>();
        if (apuntes.Count > 0)
        {
            foreach (var i in Leer(connection,
                         $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")} FROM {C(TablaImputaciones)} " +
                         $"WHERE {C("CodEje")} = ? OR {C("CodEje")} IS NULL OR {C("CodEje")} = ''",
                         new List<object> { "1" }))
            {
                // Rows whose date cannot be read cannot be matched, so they are not added.
                if (AFecha(i, "FechaAsiento") is DateTime fecha)
                    yaPasados.Add((fecha.Date, AEntero(i, "Asiento"), AEntero(i, "Apunte"), LaSeccionDe(i)));
            }
        }

        // Account ranges and journal types are read once and reused for every entry in the loop.
        var rangosCuenta = RangosDeLaEmpresa(connection, null);
        var tipoPorAsiento = new Dictionary<string, string>(StringComparer.Ordinal);
        // Journal types are loaded only when the Asientos table has a Tipo column; blank types are
        // left out by the query, so those journals fall back to "" below just like missing ones.
        if (apuntes.Count > 0 && ExisteTabla(connection, "Asientos") && TieneColumna(connection, "Asientos", "Tipo"))
        {
            foreach (var a in Leer(connection,
                         $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Seccion")}, {C("Tipo")} FROM {C("Asientos")} " +
                         $"WHERE {C("Tipo")} IS NOT NULL AND {C("Tipo")} <> ?",
                         new List<object> { "" }))
            {
                // Keys come from ClaveDeAsiento, so a later row with the same date, number and
                // section overwrites an earlier one.
                tipoPorAsiento[ClaveDeAsiento(AFecha(a, "FechaAsiento"), AEntero(a, "Asiento"), LaSeccionDe(a))] =
                    ATexto(a, "Tipo");
            }
        }
        int pasados = 0;
        // The month lock is read once before the loop and applied to each entry.
        var bloqueoMigracion = ElBloqueo(connection, null);
        foreach (var apunte in apuntes)
        {
            string codCuenta = ATexto(apunte, "CodCuenta");
            // Entries whose account is outside analytic use according to the company ranges are
            // skipped.
            if (ReglasAnalitica.QueHaceLaAnaliticaCon(codCuenta, rangosCuenta) ==
                UsoDeLaAnalitica.NoSeUsa) continue;
            // A journal with no known type is passed as "" to ElAsientoCuentaParaLaAnalitica,
            // which decides whether it still counts.
            string tipoDelAsiento = tipoPorAsiento.TryGetValue(
                ClaveDeAsiento(AFecha(apunte, "FechaAsiento"), AEntero(apunte, "Asiento"),
                    LaSeccionDe(apunte)), out string? tn) ? tn : "";
            if (!ReglasAnalitica.ElAsientoCuentaParaLaAnalitica(tipoDelAsiento, Modules.Contabilidad.Models.TiposAsiento.ExcluidosDeBalances)) continue;
            DateTime? fechaAnalitica = AFecha(apunte, "FechaAnalitica");
            // The lock is checked against the analytic date when the entry has one and otherwise
            // against the accounting date; entries without a DateTime accounting date skip this
            // check but are not written below either.
            if (apunte.TryGetValue("FechaAsiento", out var fechaContable) && fechaContable is DateTime fC &&
                ReglasBloqueoDeMeses.EstaBloqueada(fechaAnalitica ?? fC, bloqueoMigracion)) continue;
            // Ya hay reparto. Calcularlo otra vez lo dejaría repetido.
            if (apunte.TryGetValue("FechaAsiento", out var fechaApunte) && fechaApunte is DateTime fP &&
                yaPasados.Contains((fP.Date, AEntero(apunte, "Asiento"), AEntero(apunte, "Apunte"),
                    LaSeccionDe(apunte)))) continue;
            // Only entries whose FechaAsiento reads as a DateTime produce imputations.
            if (apunte.TryGetValue("FechaAsiento", out var fecha) && fecha is DateTime)
            {
                decimal debe = ADecimal(apunte, columnaDebe);
                decimal haber = ADecimal(apunte, columnaHaber);
                string codCentro = ATexto(apunte, "CentroCoste");
                // The amount comes from ElImporteDeUnApunte over debit and credit, and
                // LoQueSeMigraDeLaColumna builds what is written for the old centre on axis "1".
                // The total returned adds up what EscribirLasDeUnApunte reports for each entry.
                pasados += EscribirLasDeUnApunte(connection, null,
                    apunte.TryGetValue("FechaAsiento", out var fa) ? fa : null,
                    apunte.TryGetValue("Asiento", out var as_) ? as_ : null,
                    apunte.TryGetValue("Seccion", out var sec) ? sec : null,
                    apunte.TryGetValue("Apunte", out var ap) ? ap : null,
                    fechaAnalitica, AEntero(apunte, "MesesAnalitica"),
                    ReglasAnalitica.LoQueSeMigraDeLaColumna(codCentro, ReglasAnalitica.ElImporteDeUnApunte(debe, haber), "1"));
            }
        }
        return pasados;
    }
    public List<CentroDeCoste> ObtenerCentros()
    {
        using var connection = _crearConexion();
        connection.Open();
        AsegurarTablas(connection);
        return LeerCentrosEn(connection, null);
    }

    /// <summary>
    /// Optional columns are included in the SELECT only when present; FechaBaja is read only
    /// together with FechaAlta.
    /// </summary>
    private static List<CentroDeCoste> LeerCentrosEn(DbConnection cn, DbTransaction? tx)
    {
        if (!ExisteTabla(cn, "CentrosCoste")) return new List<CentroDeCoste>();
        bool conEje = TieneColumna(cn, "CentrosCoste", "CodEje");
        bool conGrupo = TieneColumna(cn, "CentrosCoste", "CodGrupo");
        bool conTipo = TieneColumna(cn, "CentrosCoste", "Tipo");
        bool conFechas = TieneColumna(cn, "CentrosCoste", "FechaAlta");
        var columnas = new List<string> { "CodCentroCoste", "Descripcion", "Activo" };
        if (conEje) columnas.Add("CodEje");
        if (conGrupo) columnas.Add("CodGrupo");
        if (conTipo) columnas.Add("Tipo");
        if (conFechas) { columnas.Add("FechaAlta"); columnas.Add("FechaBaja"); }
        var centros = new List<CentroDeCoste>();
        var filas = LeerEn(cn, tx, "SELECT " + string.Join(", ", columnas.Select(C)) +
                                   $" FROM {C("CentrosCoste")}", null);
        foreach (var fila in filas)
        {
            // A blank or missing axis becomes "1", matching the value
            // AsegurarElEjeDeLosCentrosViejos writes.
            string eje = ATexto(fila, "CodEje");
            centros.Add(new CentroDeCoste
            {
                CodCentro = ATexto(fila, "CodCentroCoste"),
                Nombre = ATexto(fila, "Descripcion"),
                CodEje = eje.Length > 0 ? eje : "1",
                CodGrupo = ATexto(fila, "CodGrupo"),
                Tipo = AEntero(fila, "Tipo") == 1 ? TipoDeCentro.Comun : TipoDeCentro.Principal,
                Activo = ASiONo(fila, "Activo"),
                FechaAlta = AFecha(fila, "FechaAlta"),
                FechaBaja = AFecha(fila, "FechaBaja")
            });
        }
        return centros;
    }
    public List<GrupoDeCentros> ObtenerGrupos()
    {
        using var connection = _crearConexion();
        connection.Open();
        AsegurarTablas(connection);
        return LeerGruposEn(connection, null);
    }
    /// <summary>Lo que detallan los apuntes de un periodo sobre las cuentas que «Analítica» deja pasar al centro.</summary>
    public List<ApunteConAnalitica> ApuntesConAnalitica(DateTime desde, DateTime hasta, string codEje)
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
            return LeerApuntesConAnalitica(connection, null, desde, hasta, codEje);
        }

        /// <summary>
        /// Returns entries in the period on the requested axis with their amount, what is already
        /// imputed and how much of that sits in the pending centre. An empty list is returned when
        /// there is no Apuntes table.
        /// </summary>
        private static List<ApunteConAnalitica> LeerApuntesConAnalitica(DbConnection cn, DbTransaction? tx,
            DateTime desde, DateTime hasta, string codEje)
        {
            var lista = new List<ApunteConAnalitica>();
            string tabla = ExisteTabla(cn, "Apuntes") ? "Apuntes" : "";
            if (tabla.Length == 0) return lista;
            var rangos = RangosDeLaEmpresa(cn, tx);
            // A null or blank axis is normalised to "1", so the CodEje comparison below never runs
            // against an empty axis.
            string eje = (codEje ?? "").Trim();
            if (eje.Length == 0) eje = "1";
            // Only the date part of the limits is used, and both ends are inclusive in the
            // queries.
            var periodo = new List<object> { desde.Date, hasta.Date };
            // El tipo de cada asiento, para no tomar los que quedan fuera de los balances.
            var tipoPorAsiento = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (ExisteTabla(cn, "Asientos"))
            {
                foreach (var a in LeerEn(cn, tx,
                             $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Seccion")}, {C("Tipo")} " +
                             $"FROM {C("Asientos")} WHERE {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?",
                             new List<object>(periodo)))
                {
                    // Key is date, journal and section; ClaveDeAsiento produces only digits and
                    // separators, so the case-insensitive comparer changes nothing.
                    tipoPorAsiento[ClaveDeAsiento(AFecha(a, "FechaAsiento"), AEntero(a, "Asiento"),
                        LaSeccionDe(a))] = ATexto(a, "Tipo");
                }
            }
            var imputado = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var enPendiente = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Worked example: an entry with two imputation rows of 60 and 40 on this axis, the
            // second in the pending centre, ends with imputado 100 and enPendiente 40.
            string idPendiente = ElCentroPendienteEn(cn, tx);
            if (ExisteTabla(cn, TablaImputaciones))
            {
                // Lo que ya lleva imputado cada apunte en este eje y lo que de ello está en el centro pendiente.
                foreach (var i in LeerEn(cn, tx,
                             $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, {C("Importe")}, {C("CodEje")}, {C("CodCentro")} FROM {C(TablaImputaciones)} " +
                             $"WHERE {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?",
                             new List<object>(periodo)))
                {
                    // The axis filter runs in memory after the date filter in SQL, comparing
                    // without regard to case.
                    if (!string.Equals(ATexto(i, "CodEje"), eje, StringComparison.OrdinalIgnoreCase)) continue;
                    string cl = ClaveDeApunte(AFecha(i, "FechaAsiento"), AEntero(i, "Asiento"), AEntero(i, "Apunte"), LaSeccionDe(i));
                    decimal importe = ADecimal(i, "Importe");
                    imputado[cl] = (imputado.TryGetValue(cl, out var a) ? a : 0m) + importe;
                    if (ReglasCentroPendiente.EsElPendiente(ATexto(i, "CodCentro"), idPendiente))
                        enPendiente[cl] = (enPendiente.TryGetValue(cl, out var a2) ? a2 : 0m) + importe;
                }
            }
            // Entries are selected by accounting date only and read CantidadD and CantidadH
            // directly, unlike the migration, which accepts Debe and Haber as alternatives.
            foreach (var apunte in LeerEn(cn, tx,
                         $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, " +
                         (ApuntesConFechaAnalitica(cn) ? $"{C("FechaAnalitica")}, " : "") +
                         (ApuntesConMesesAnalitica(cn) ? $"{C("MesesAnalitica")}, " : "") +
                         $"{C("CodCuenta")}, {C("Descripcion")}, {C("CantidadD")}, {C("CantidadH")} " +
                         $"FROM {C(tabla)} WHERE {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?",
                         new List<object>(periodo)))
            {
                string codCuenta = ATexto(apunte, "CodCuenta");
                if (ReglasAnalitica.QueHaceLaAnaliticaCon(codCuenta, rangos) ==
                    UsoDeLaAnalitica.NoSeUsa) continue;
                var fecha = AFecha(apunte, "FechaAsiento");
                int asiento = AEntero(apunte, "Asiento");
                int seccion = LaSeccionDe(apunte);
                // The same type rule as in the migration decides whether the journal counts for
                // analytics.
                string tipo = tipoPorAsiento.TryGetValue(ClaveDeAsiento(fecha, asiento, seccion), out string? tn) ? tn : "";
                if (!ReglasAnalitica.ElAsientoCuentaParaLaAnalitica(tipo, Modules.Contabilidad.Models.TiposAsiento.ExcluidosDeBalances)) continue;
                int apunte2 = AEntero(apunte, "Apunte");
                string claveApunte = ClaveDeApunte(fecha, asiento, apunte2, seccion);
                // A missing accounting date becomes DateTime.MinValue; months pass through
                // ReglasRepartoEnMeses.LosQueValen, and the section is kept both as a number and
                // as its raw text.
                lista.Add(new ApunteConAnalitica
                {
                    FechaAsiento = fecha ?? DateTime.MinValue,
                    FechaAnalitica = AFecha(apunte, "FechaAnalitica"),
                    MesesAnalitica = ReglasRepartoEnMeses.LosQueValen(AEntero(apunte, "MesesAnalitica")),
                    Asiento = asiento,
                    Apunte = apunte2,
                    Seccion = seccion,
                    SeccionTexto = ATexto(apunte, "Seccion"),
                    CodCuenta = codCuenta,
                    TipoDeAsiento = tipo,
                    Descripcion = ATexto(apunte, "Descripcion"),
                    Importe = ReglasAnalitica.ElImporteDeUnApunte(ADecimal(apunte, "CantidadD"), ADecimal(apunte, "CantidadH")),
                    Imputado = imputado.TryGetValue(claveApunte, out var imp) ? imp : 0m,
                    EnElCentroPendiente = enPendiente.TryGetValue(claveApunte, out var pen) ? pen : 0m
                });
            }
            return lista;
        }

    /// <summary>Las atribuciones que se han hecho en ese periodo, con la cuenta y el concepto de su apunte.
    /// Solo las del eje pedido.</summary>
    public List<ImputacionConSuApunte> ImputacionesDelPeriodo(DateTime desde, DateTime hasta, string codEje)
    {
        // Returns the imputations of one axis in a period, each joined with the account and
        // concept of its entry; an empty list when the imputations table does not exist.
        var lista = new List<ImputacionConSuApunte>();
        using var connection = _crearConexion();
        connection.Open();
        AsegurarTablas(connection);
        if (!ExisteTabla(connection, TablaImputaciones)) return lista;
        string eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";
        var periodo = new List<object> { desde.Date, hasta.Date };
        // Lookup of account and concept by entry key, filled from entries of the period selected
        // by accounting or analytic date.
        var apuntePorClave = new Dictionary<string, (string Cuenta, string Concepto)>(StringComparer.OrdinalIgnoreCase);
        if (ExisteTabla(connection, "Apuntes"))
        {
            var (condicion, parametros) = LosApuntesDelPeriodo(connection, desde, hasta);
            foreach (var a in Leer(connection,
                         $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, {C("CodCuenta")}, {C("Descripcion")} " +
                         $"FROM {C("Apuntes")} " + condicion, parametros))
            {
                apuntePorClave[ClaveDeApunte(AFecha(a, "FechaAsiento"), AEntero(a, "Asiento"),
                    AEntero(a, "Apunte"), LaSeccionDe(a))] =
                    (ATexto(a, "CodCuenta"), ATexto(a, "Descripcion"));
            }
        }

        // IdPlantilla and CentroOrigenReparto are read only when the table has them; otherwise the
        // result uses 0 and "".
        bool conPlantilla = TieneColumna(connection, TablaImputaciones, "IdPlantilla");
        bool conOrigenReparto = TieneColumna(connection, TablaImputaciones, "CentroOrigenReparto");
        // The date column chosen here drives the period filter; when it is FechaAsiento itself it
        // is not selected twice.
        string columnaFecha = LaFechaDeLasImputaciones(connection);
        // A row falls in the period by its chosen date or, when that date is NULL, by its
        // accounting date; the four parameters are the period twice in that order.
        foreach (var i in Leer(connection,
                     $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, " +
                     (columnaFecha == "FechaAsiento" ? "" : C(columnaFecha) + ", ") +
                     $"{C("CodEje")}, {C("CodCentro")}, {C("Importe")}, {C("Porcentaje")}, " +
                     $"{C("Unidades")}, {C("Origen")}, {C("IdRegla")}, {C("IdReparto")}" +
                     (conPlantilla ? $", {C("IdPlantilla")}" : "") +
                     (conOrigenReparto ? $", {C("CentroOrigenReparto")}" : "") +
                     $" FROM {C(TablaImputaciones)} " +
                     $"WHERE ({C(columnaFecha)} >= ? AND {C(columnaFecha)} <= ?) OR " +
                     $"({C(columnaFecha)} IS NULL AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?)",
                     new List<object>(periodo) { desde.Date, hasta.Date }))
        {
            if (!string.Equals(ATexto(i, "CodEje"), eje, StringComparison.OrdinalIgnoreCase)) continue;
            DateTime? fecha = AFecha(i, "FechaAsiento");
            int asiento = AEntero(i, "Asiento");
            int apunte = AEntero(i, "Apunte");
            int seccion = LaSeccionDe(i);
            // When the entry is not found the tuple stays default, and its null strings become ""
            // below.
            apuntePorClave.TryGetValue(ClaveDeApunte(fecha, asiento, apunte, seccion), out var datos);
            // FechaAnalitica falls back to the accounting date and then to DateTime.MinValue;
            // Origen is cast straight from the stored integer.
            lista.Add(new ImputacionConSuApunte
            {
                FechaAsiento = fecha ?? DateTime.MinValue,
                FechaAnalitica = AFecha(i, columnaFecha) ?? fecha ?? DateTime.MinValue,
                Asiento = asiento, Apunte = apunte, Seccion = seccion,
                CodEje = eje,
                CodCentro = ATexto(i, "CodCentro"),
                CodCuenta = datos.Cuenta ?? "",
                Descripcion = datos.Concepto ?? "",
                Importe = ADecimal(i, "Importe"),
                Porcentaje = ADecimal(i, "Porcentaje"),
                Origen = (OrigenDeLaImputacion)AEntero(i, "Origen"),
                IdRegla = AEntero(i, "IdRegla"),
                Unidades = ADecimal(i, "Unidades"),
                IdPlantilla = conPlantilla ? AEntero(i, "IdPlantilla") : 0,
                IdReparto = AEntero(i, "IdReparto"),
                CentroOrigenDelReparto = conOrigenReparto ? ATexto(i, "CentroOrigenReparto") : ""
            });
        }
        return lista;
    }

    /// <summary>Los apuntes de ese periodo por la fecha del apunte o, cuando la hay, por la analítica de la línea.</summary>
    private static (string Condicion, List<object> Parametros) LosApuntesDelPeriodo(DbConnection cn, DateTime desde, DateTime hasta)
    {
        // Returns two parameters, or four when the table has FechaAnalitica, in the same order as
        // the placeholders in the condition.
        var periodo = new List<object> { desde.Date, hasta.Date };
        string condicion = $"WHERE ({C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?)";
        if (ApuntesConFechaAnalitica(cn))
        {
            condicion += $" OR ({C("FechaAnalitica")} >= ? AND {C("FechaAnalitica")} <= ?)";
            periodo.Add(desde.Date);
            periodo.Add(hasta.Date);
        }
        return (condicion, periodo);
    }

    /// <summary>
    /// Date as yyyyMMdd with the time dropped, then journal and section joined by "|"; a null date
    /// gives an empty first part, so journal 12, section 3 with no date gives "|12|3".
    /// </summary>
    private static string ClaveDeAsiento(DateTime? fecha, int asiento, int seccion) =>
        (fecha?.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) ?? "") + "|" +
        asiento.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
        seccion.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
