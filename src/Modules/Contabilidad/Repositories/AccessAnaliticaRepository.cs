using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories
{
    /// <summary>
    /// Acceso a datos de la analítica. Las tablas se crean solas la primera
    /// vez que se abre la analítica.
    /// </summary>
    public sealed partial class AccessAnaliticaRepository
    {
        public const string TablaEjes = "EjesAnaliticos";
        public const string TablaGrupos = "GruposCentro";
        public const string TablaImputaciones = "Imputaciones";
        public const string TablaHistorial = "HistorialAnalitica";
        public const string TablaRangos = "RangosAnaliticos";
        public const string TablaPlantillas = "PlantillasReparto";
        public const string TablaPlantillasLin = "PlantillasRepartoLin";
        public const string TablaPlantillasVer = "PlantillasRepartoVer";
        public const string TablaReglas = "ReglasAnaliticas";
        public const string TablaReglasDestinos = "ReglasAnaliticasDestinos";
        public const string TablaConfig = "AnaliticaConfig";
        public const string TablaPresupuestos = "PresupuestosAnalitica";
        /// <summary>El nombre que tenía antes la tabla del presupuesto de la
        /// analítica, de la que se traen las filas al crear la nueva.</summary>
        public const string TablaPresupuestosDeAntes = "Presupuestos";
        public const string TablaRepartos = "RepartosPeriodicos";
        public const string TablaRepartosHechos = "RepartosEjecutados";

        /// <summary>Clave de la fila de <c>AnaliticaConfig</c> en la que se
        /// lleva cuántas imputaciones se quedaron con la sección sin aclarar.</summary>
        public const string ClaveSeccionesConLetra = "SeccionesConLetra";
        public const string TablaInformesGuardados = "InformesGuardadosAnalitica";
        /// <summary>Los centros de coste que cada usuario se ha guardado.</summary>
        public const string TablaCentrosDeUsuario = "AnaliticaCentrosUsuario";
        public const string TablaUnidades = "UnidadesAnalitica";

        /// <summary>
        /// This is shared by all instances and keyed by the connection string held alongside it.
        /// </summary>
        private static ComoEstaLaAnalitica? _interruptorCacheado;

        private readonly System.Func<System.Data.Common.DbConnection> _crearConexion;
        private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

        public AccessAnaliticaRepository()
            : this(AppSession.CrearConexionEmpresa)
        {
        }

        public AccessAnaliticaRepository(System.Func<System.Data.Common.DbConnection> crearConexion)
        {
            // The factory is required, because every public method opens its own connection from
            // it and disposes of it.
            _crearConexion = crearConexion ?? throw new System.ArgumentNullException(nameof(crearConexion));
        }

        public void AsegurarTablasDeLaAnalitica()
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
        }

        /// <summary>
        /// Order matters. Tables are created before the steps that add columns to them. The section
        /// repair runs last because it reads Imputaciones and Historial and writes to
        /// AnaliticaConfig.
        /// </summary>
        private static void AsegurarTablas(System.Data.Common.DbConnection connection)
        {
            AsegurarTablaEjes(connection);
            AsegurarTablaGrupos(connection);
            AsegurarTablaImputaciones(connection);
            AsegurarLaFechaAnalitica(connection);
            AsegurarTablaHistorial(connection);
            AsegurarLasColumnasDelHistorial(connection);
            AsegurarTablaRangos(connection);
            AsegurarTablasDePlantillas(connection);
            AsegurarLaColumnaDeLaPlantilla(connection);
            AsegurarLasVersionesDePlantilla(connection);
            AsegurarTablaDeReglas(connection);
            AsegurarTablaDeDestinosDeReglas(connection);
            AsegurarTablasDeRepartos(connection);
            AsegurarLasColumnasNuevasDeLosRepartos(connection);
            AsegurarLaColumnaDelComunDelReparto(connection);
            AsegurarTablaDeConfig(connection);
            AsegurarTablaDePresupuestos(connection);
            AsegurarTablaDeUnidades(connection);
            AsegurarTablaDeCentrosDeUsuario(connection);
            AsegurarTablaDeInformesGuardados(connection);
            ArreglarLasSeccionesConLetra(connection);
        }

        /// <summary>Arregla de paso, y <b>una sola vez por empresa</b>, las
        /// imputaciones de sección 0 cuyos apuntes tienen una sección con
        /// letra: se les busca su sección y se anota en
        /// «SeccionesConLetra» cuántas se quedaron sin aclarar.</summary>
        private static void ArreglarLasSeccionesConLetra(System.Data.Common.DbConnection cn)
        {
            // The check, the repair and the marking take the lock separately, so two connections
            // to the same company can both run the repair before either marks it. The stored
            // parameter at line 107 is what keeps it from running twice across sessions.
            lock (_seccionesYaMiradas)
            {
                if (_seccionesYaMiradas.Contains(cn.ConnectionString))
                    return;
            }
            try
            {
                // A null parameter means the repair never finished for this company. Any stored
                // value, even "0", means it already ran, so it is not repeated.
                if (LeerElParametro(cn, null, ClaveSeccionesConLetra) == null)
                {
                    var hechas = MoverLasDeLasSeccionesConLetra(cn);
                    GuardarElParametro(cn, ClaveSeccionesConLetra,
                        hechas.ToString(CultureInfo.InvariantCulture));
                }
                // The connection string is marked only after the repair succeeds or is found
                // already done. A failure leaves it unmarked, so the next opening tries again.
                lock (_seccionesYaMiradas) { _seccionesYaMiradas.Add(cn.ConnectionString); }
            }
            catch (Exception)
            {
                // Si se cae, no se marca: el día que la base se lo permita se
                // intentará otra vez. Lo que no puede pasar es que un fallo de
                // aquí le impida a nadie abrir la analítica.
            }
        }

        private static int MoverLasDeLasSeccionesConLetra(System.Data.Common.DbConnection cn)
        {
            if (!ExisteTabla(cn, TablaImputaciones) || !ExisteTabla(cn, "Apuntes"))
                return 0;
            var colDebe = ElCampoQueHaya(cn, "Apuntes", "CantidadD", "Debe");
            var colHaber = ElCampoQueHaya(cn, "Apuntes", "CantidadH", "Haber");
            if (colDebe.Length == 0 || colHaber.Length == 0)
                return 0;
            // A ledger entry has a lettered section when its section is neither empty nor a single
            // digit. Their dates only give the range that bounds the next three queries. If none
            // exist, there is nothing to repair.
            var fechas = Leer(cn,
                    $"SELECT {C("FechaAsiento")} FROM {C("Apuntes")} WHERE {C("Seccion")} IS NOT NULL " +
                    $"AND {C("Seccion")} NOT IN ('','0','1','2','3','4','5','6','7','8','9')")
                .Select(f => AFecha(f, "FechaAsiento"))
                .OfType<DateTime>()
                .ToList();
            if (fechas.Count == 0)
                return 0;
            // These are the lowest and highest dates with the time dropped, for example 2024-03-01
            // and 2024-11-30. Each query gets its own copy of the list.
            List<object> kv =
            [
                fechas.Min().Date,
                fechas.Max().Date
            ];
            // Clave del apunte: fecha-asiento-número de apunte.
            var apuntes = new Dictionary<(DateTime, int, int), List<ApunteQuePuedeSerElDueno>>();
            foreach (var f in Leer(cn,
                         $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, {C(colDebe)}, {C(colHaber)} FROM {C("Apuntes")} " +
                         $"WHERE {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?", new List<object>(kv)))
            {
                var fecha = AFecha(f, "FechaAsiento");
                if (fecha == null)
                    continue;
                var seccion = LaSeccionDe(f);
                // Only ledger entries that the rules treat as a possible owner of a section-0
                // allocation are kept. Each key can collect several of them.
                if (!ReglasSeccionDeLaImputacion.EraUnCero(seccion))
                    continue;
                var clave = (fecha.Value.Date, AEntero(f, "Asiento"), AEntero(f, "Apunte"));
                if (!apuntes.TryGetValue(clave, out var algunDe))
                    apuntes[clave] = algunDe = new List<ApunteQuePuedeSerElDueno>();
                algunDe.Add(new ApunteQuePuedeSerElDueno(seccion,
                    ReglasAnalitica.ElImporteDeUnApunte(ADecimal(f, colDebe), ADecimal(f, colHaber))));
            }
            // Las imputaciones de sección 0 de los apuntes que podrían ser sus dueños.
            var imputaciones = new Dictionary<(DateTime, int, int), List<ImputacionSinSeccion>>();
            foreach (var f in Leer(cn,
                         $"SELECT {C("IdImputacion")}, {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("CodEje")}, {C("Importe")} " +
                         $"FROM {C(TablaImputaciones)} WHERE {C("Seccion")} = 0 AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?", new List<object>(kv)))
            {
                var fecha = AFecha(f, "FechaAsiento");
                if (fecha == null)
                    continue;
                var clave = (fecha.Value.Date, AEntero(f, "Asiento"), AEntero(f, "Apunte"));
                if (!imputaciones.TryGetValue(clave, out var algunas))
                    imputaciones[clave] = algunas = new List<ImputacionSinSeccion>();
                algunas.Add(new ImputacionSinSeccion(AEntero(f, "IdImputacion"), ATexto(f, "CodEje"), ADecimal(f, "Importe")));
            }
            int hechas = 0;
            var porQueSeccion = new Dictionary<int, int>();      // id de imputación -> sección
            var algoDelHistorial = new Dictionary<(DateTime, int, int), int>(); // clave -> sección
            foreach (var (clave, deEstas) in imputaciones)
            {
                if (!apuntes.TryGetValue(clave, out var losApuntes))
                    continue; // el apunte no está en la contabilidad: no se inventa su sección
                if (losApuntes.All(a => a.Seccion == 0))
                    continue; // ningún apunte tiene sección: no hay a dónde moverlas
                var handara = ReglasSeccionDeLaImputacion.AQuienVan(losApuntes, deEstas);
                // This counts the allocations the rules could not assign. For example, 3
                // allocations with 2 assigned add 1. That sum, not the number of rows moved, is
                // what gets stored under "SeccionesConLetra".
                hechas += deEstas.Count - handara.Count; // las que no tienen a quién ir se quedan como están
                // Assignments to section 0 are dropped, because they would leave the row as it
                // was.
                foreach (var porId in handara.Where(x => x.Value != 0))
                    porQueSeccion[porId.Key] = porId.Value;
                // Si todas se han ido a una sola sección, la fila del historial
                // de ese apunte también se mueve a ella.
                var unaSola = handara.Values.Distinct().ToList();
                // The history row moves only when every allocation of the entry was assigned and
                // all went to the same section. Split or partial results leave it for the fallback
                // at line 209.
                if (handara.Count == deEstas.Count && unaSola.Count == 1)
                    algoDelHistorial[clave] = unaSola[0];
            }
            // Las filas del historial de sección 0: van a la sección de su
            // imputación o, si no la hay, a la única sección de su apunte.
            var historial = new List<(int Id, int Seccion)>();
            if (ExisteTabla(cn, TablaHistorial))
                foreach (var f in Leer(cn,
                             $"SELECT {C("IdHistorial")}, {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")} FROM {C(TablaHistorial)} " +
                             $"WHERE {C("Seccion")} = 0 AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?", new List<object>(kv)))
                {
                    var fecha = AFecha(f, "FechaAsiento");
                    if (fecha == null)
                        continue;
                    var clave = (fecha.Value.Date, AEntero(f, "Asiento"), AEntero(f, "Apunte"));
                    // A key that is present but maps to 0 is skipped and does not reach the
                    // fallback. The fallback applies only when the entry never reached the
                    // single-section case, and then only if the entry has exactly one ledger line
                    // and that line has a section.
                    if (algoDelHistorial.TryGetValue(clave, out var dela) && dela != 0)
                        historial.Add((AEntero(f, "IdHistorial"), dela));
                    else if (!algoDelHistorial.ContainsKey(clave)
                             && apuntes.TryGetValue(clave, out var losQue)
                             && losQue.Count == 1 && losQue[0].Seccion != 0)
                        // No se le pudo seguir la imputación: se le asigna la
                        // única sección que tiene el apunte.
                        historial.Add((AEntero(f, "IdHistorial"), losQue[0].Seccion));
                }
            // If there is nothing to write, no transaction is opened. The unassigned count is
            // still returned and stored.
            if (porQueSeccion.Count == 0 && historial.Count == 0)
                return hechas;
            // All allocation and history updates commit together or not at all. ExigirUnaFila
            // makes any update that does not touch exactly one row abort the whole batch.
            using var tx = cn.BeginTransaction();
            try
            {
                foreach (var (id, seccion) in porQueSeccion)
                    ExigirUnaFila(EjecutarContandoEn(cn, tx,
                            $"UPDATE {C(TablaImputaciones)} SET {C("Seccion")} = ? WHERE {C("IdImputacion")} = ?",
                            new List<object> {seccion, id}),
                        "la sección de una imputación");
                foreach (var (id, seccion) in historial)
                    ExigirUnaFila(EjecutarContandoEn(cn, tx,
                            $"UPDATE {C(TablaHistorial)} SET {C("Seccion")} = ? WHERE {C("IdHistorial")} = ?",
                            new List<object> {seccion, id}),
                        "la sección de una fila del historial");
                tx.Commit();
            }
            catch
            {
                // A failing rollback is swallowed so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch (Exception) { }
                throw;
            }
            return hechas;
        }

        /// <summary>Cuántas imputaciones se quedaron con la sección sin aclarar
        /// al arreglar las secciones con letra. Lo anota el propio arreglo; si
        /// todavía no corrió -o se cayó-, cero.</summary>
        public int ImputacionesConLaSeccionSinAclarar()
        {
            using var connection = _crearConexion();
            connection.Open();
            // A missing or unparsable value reads as 0, the same as when the repair never ran.
            return int.TryParse(LeerElParametro(connection, null, ClaveSeccionesConLetra),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        /// <summary>Los informes guardados de la analítica. En una base que
        /// todavía no los lleva se crea la tabla, y en una que los lleva se deja
        /// como está.</summary>
        private static void AsegurarTablaDeInformesGuardados(System.Data.Common.DbConnection connection)
        {
            if (ExisteTabla(connection, TablaInformesGuardados))
                return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $@"CREATE TABLE {C(TablaInformesGuardados)} (
                {C("IdInforme")} SERIAL PRIMARY KEY,
                {C("Nombre")} VARCHAR(80),
                {C("Usuario")} VARCHAR(50),
                {C("Configuracion")} TEXT
            )"
                : $@"CREATE TABLE [{TablaInformesGuardados}] (
                [IdInforme] COUNTER PRIMARY KEY,
                [Nombre] TEXT(80),
                [Usuario] TEXT(50),
                [Configuracion] MEMO
            )");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        private static List<InformeGuardado> InformesGuardadosEn(System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction tx)
        {
            return LeerEn(cn, tx,
                    $"SELECT {C("IdInforme")}, {C("Nombre")}, {C("Usuario")}, {C("Configuracion")} " +
                    $"FROM {C(TablaInformesGuardados)}", new List<object>())
                .Select(f => new InformeGuardado
                {
                    IdInforme = AEntero(f, "IdInforme"),
                    Nombre = ATexto(f, "Nombre"),
                    Usuario = ATexto(f, "Usuario"),
                    Configuracion = ATexto(f, "Configuracion")
                })
                .OrderBy(i => i.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Los informes guardados, ordenados por nombre.</summary>
        public List<InformeGuardado> InformesGuardados()
        {
            using var connection = _crearConexion();
            connection.Open();
            // Every public entry point makes sure the tables exist before touching them, so this
            // works on a company that has never opened analytics.
            AsegurarTablas(connection);
            return InformesGuardadosEn(connection, null);
        }

        public int GuardarInforme(string nombre, ConfiguracionDeInforme configuracion)
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
            var usuario = AppSession.UsuarioActualOElDeWindows();
            var esAdministrador = AppSession.CurrentUser?.Administrador == true;
            using var tx = connection.BeginTransaction();
            try
            {
                var informes = InformesGuardadosEn(connection, tx);
                // The check runs on rows read inside the same transaction as the write, so the
                // name and ownership rules are checked against the data being changed.
                var error = ReglasInformesGuardados.PorQueNoSePuedeGuardar(nombre, informes, usuario, esAdministrador);
                if (error.Length > 0)
                    throw new InvalidOperationException(error);
                var nombreLimpio = ReglasInformesGuardados.ElNombre(nombre);
                var clave = ReglasInformesGuardados.ComoSeGuarda(configuracion);
                // An existing report with the same cleaned name is updated in place. Its Usuario
                // is left unchanged.
                var suyo = ReglasInformesGuardados.ElDeEseNombre(informes, nombreLimpio);
                if (suyo != null)
                    ExigirUnaFila(EjecutarContandoEn(connection, tx,
                            $"UPDATE {C(TablaInformesGuardados)} SET {C("Nombre")} = ?, {C("Configuracion")} = ? WHERE {C("IdInforme")} = ?",
                            new List<object> { nombreLimpio, clave, suyo.IdInforme }),
                        "el informe guardado");
                else
                    ExigirUnaFila(EjecutarContandoEn(connection, tx,
                            $"INSERT INTO {C(TablaInformesGuardados)} ({C("Nombre")}, {C("Usuario")}, {C("Configuracion")}) VALUES (?,?,?)",
                            new List<object> { nombreLimpio, usuario, clave }),
                        "el informe guardado");
                // The list is read again inside the transaction to get the id, which also covers a
                // freshly inserted row. If nothing is found, 0 is returned.
                var guardado = ReglasInformesGuardados.ElDeEseNombre(InformesGuardadosEn(connection, tx), nombreLimpio);
                tx.Commit();
                return guardado?.IdInforme ?? 0;
            }
            catch
            {
                // El rollback que falla es el secundario: no perder el error primario.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        public void BorrarInforme(int idInforme)
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
            // An id that no longer exists throws, instead of passing a silent delete that would
            // then fail the one-row check.
            var informe = InformesGuardadosEn(connection, null).FirstOrDefault(i => i.IdInforme == idInforme)
                          ?? throw new InvalidOperationException("Ese informe ya no existe.");
            var error = ReglasInformesGuardados.PorQueNoSePuedeBorrar(informe,
                AppSession.UsuarioActualOElDeWindows(), AppSession.CurrentUser?.Administrador == true);
            if (error.Length > 0)
                throw new InvalidOperationException(error);
            ExigirUnaFila(EjecutarContando(connection,
                    $"DELETE FROM {C(TablaInformesGuardados)} WHERE {C("IdInforme")} = ?",
                    new List<object> { idInforme }),
                "el informe guardado");
        }

        /// <summary>Los centros de coste que cada usuario se guarda: la tabla
        /// se crea en cada empresa si todavía no la lleva.</summary>
        private static void AsegurarTablaDeCentrosDeUsuario(System.Data.Common.DbConnection connection)
        {
            if (ExisteTabla(connection, TablaCentrosDeUsuario))
                return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $@"CREATE TABLE {C(TablaCentrosDeUsuario)} (
                {C("IdFila")} SERIAL PRIMARY KEY,
                {C("Usuario")} VARCHAR(50),
                {C("Codigo")} VARCHAR(20)
            )"
                : $@"CREATE TABLE [{TablaCentrosDeUsuario}] (
                [IdFila] COUNTER PRIMARY KEY,
                [Usuario] TEXT(50),
                [Codigo] TEXT(20)
            )");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        /// <summary>Las unidades de cada centro, por ejercicio, eje y mes.
        ///
        /// Forma condicional, como las demás tablas: en una base que todavía no
        /// lleva la tabla se crea; en una que ya la lleva se deja como está.</summary>
        private static void AsegurarTablaDeUnidades(System.Data.Common.DbConnection connection)
        {
            if (ExisteTabla(connection, TablaUnidades))
                return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $@"CREATE TABLE {C(TablaUnidades)} (
                {C("IdUnidades")} SERIAL PRIMARY KEY,
                {C("Ejercicio")} INTEGER,
                {C("CodEje")} VARCHAR(20),
                {C("CodCentro")} VARCHAR(20),
                {C("Unidad")} VARCHAR(20),
                {C("Mes")} INTEGER,
                {C("Cantidad")} NUMERIC(19,4)
            )"
                : $@"CREATE TABLE [{TablaUnidades}] (
                [IdUnidades] COUNTER PRIMARY KEY,
                [Ejercicio] LONG,
                [CodEje] TEXT(20),
                [CodCentro] TEXT(20),
                [Unidad] TEXT(20),
                [Mes] LONG,
                [Cantidad] CURRENCY
            )");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            // The catalog cache is forgotten after each DDL statement so later existence checks
            // see the new table and index.
            Ddl(connection, "CREATE INDEX " + C("IdxUnidadesEjer") + " ON " + C(TablaUnidades)
                + " (" + C("Ejercicio") + ", " + C("CodEje") + ")");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        /// <summary>El presupuesto de cada concepto y de cada centro: por
        /// ejercicio y versión, y mes a mes. Se llama distinto que la tabla
        /// <c>Presupuestos</c>; al crearla se traen las filas que hubiera en
        /// la tabla de antes.</summary>
        private static void AsegurarTablaDePresupuestos(System.Data.Common.DbConnection connection)
        {
            if (ExisteTabla(connection, TablaPresupuestos))
                return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $@"CREATE TABLE {C(TablaPresupuestos)} (
                {C("IdPresupuesto")} SERIAL PRIMARY KEY,
                {C("Ejercicio")} INTEGER,
                {C("Version")} INTEGER,
                {C("CodEje")} VARCHAR(20),
                {C("CodCentro")} VARCHAR(20),
                {C("Cuenta")} VARCHAR(20),
                {C("Mes")} INTEGER,
                {C("Importe")} NUMERIC(19,4)
            )"
                : $@"CREATE TABLE [{TablaPresupuestos}] (
                [IdPresupuesto] COUNTER PRIMARY KEY,
                [Ejercicio] LONG,
                [Version] LONG,
                [CodEje] TEXT(20),
                [CodCentro] TEXT(20),
                [Cuenta] TEXT(20),
                [Mes] LONG,
                [Importe] CURRENCY
            )");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            Ddl(connection, "CREATE INDEX " + C("IdxPresuAnaEjer") + " ON " + C(TablaPresupuestos)
                + " (" + C("Ejercicio") + ", " + C("Version") + ", " + C("CodEje") + ")");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
            // Rows are copied from the old budget table only right after the new table is created.
            // Once it exists, line 415 returns early and the copy never runs again.
            TraerLosPresupuestosDeLaTablaDeAntes(connection);
        }

        private static void TraerLosPresupuestosDeLaTablaDeAntes(System.Data.Common.DbConnection connection)
        {
            if (!ExisteTabla(connection, TablaPresupuestosDeAntes))
                return;
            var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, TablaPresupuestosDeAntes);
            var trasladables = new[]
            {
                "Ejercicio",
                "Version",
                "CodEje",
                "CodCentro",
                "Cuenta",
                "Mes",
                "Importe"
            };
            // The copy happens only if the old table has every one of these columns. Otherwise the
            // new table stays empty. The column ids are not copied, so rows get new ones.
            if (!trasladables.All(columnas.ContainsKey))
                return;
            var lista = string.Join(", ", trasladables.Select(C));
            try
            {
                // If the copy fails, the new table is dropped. Otherwise line 415 would find it
                // and the copy would never be attempted again. The catalog is then forgotten so
                // the drop is seen.
                Ddl(connection, $"INSERT INTO {C(TablaPresupuestos)} ({lista}) " +
                                $"SELECT {lista} FROM {C(TablaPresupuestosDeAntes)}");
            }
            catch
            {
                // Se deshace la creación de la tabla: así no se queda a medias
                // y el siguiente intento empieza de cero.
                try { Ddl(connection, "DROP TABLE " + C(TablaPresupuestos)); }
                catch (Exception) { }
                CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
                throw;
            }
        }

        /// <summary>Los parámetros de la analítica en cada empresa. Si la
        /// tabla no está, se crea en esa misma conexión.</summary>
        private static void AsegurarTablaDeConfig(System.Data.Common.DbConnection connection)
        {
            if (ExisteTabla(connection, TablaConfig))
                return;
            Ddl(connection, DbEngineHelper.EsPostgres
                ? $@"CREATE TABLE {C(TablaConfig)} (
                {C("Clave")} VARCHAR(40) PRIMARY KEY,
                {C("Valor")} VARCHAR(255)
            )"
                : $@"CREATE TABLE [{TablaConfig}] (
                [Clave] TEXT(40) PRIMARY KEY,
                [Valor] TEXT(255)
            )");
            CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
        }

        /// <summary>El estado de la analítica en esta empresa, con la conexión
        /// que se le pase. Se recuerda por empresa.
        /// <para>Si no se puede ni mirar el estado, se responde «encendida»: es
        /// más seguro que las pestañas salgan a que se apaguen en las empresas
        /// donde la analítica está trabajando de verdad.</para></summary>
        public static ComoEstaLaAnalitica EstadoDeLaAnalitica(System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction tx = null)
        {
            // Only one company's state is cached at a time. Asking for a different connection
            // string replaces it on the next successful read. A null connection string is treated
            // as "".
            var empresa = cn.ConnectionString ?? "";
            lock (_cerrojoDelInterruptor)
                if (_interruptorCacheado is { } yaSe && string.Equals(_interruptorDeQueEmpresa, empresa, StringComparison.Ordinal))
                    return yaSe;
            var cuentaLaPrimera = false;
            ComoEstaLaAnalitica estado;
            try
            {
                var valor = LeerElParametro(cn, tx, "AnaliticaActiva");
                var imputaciones = CuantasImputacionesHay(cn, tx);
                var centros = CuantosCentrosHay(cn, tx);
                estado = ReglasActivarLaAnalitica.ComoEsta(valor, imputaciones, centros);
                cuentaLaPrimera = true;
            }
            catch
            {
                // A failed read returns Encendida without caching it, so the next call reads the
                // database again.
                return ComoEstaLaAnalitica.Encendida;
            }
            // The state is cached only after every read succeeds.
            if (cuentaLaPrimera)
                lock (_cerrojoDelInterruptor)
                {
                    _interruptorDeQueEmpresa = empresa;
                    _interruptorCacheado = estado;
                }
            return estado;
        }

        public ComoEstaLaAnalitica EstadoDeLaAnalitica()
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
            return EstadoDeLaAnalitica(connection);
        }

        /// <summary>Enciende o apaga la analítica en esta empresa y olvida el
        /// estado que se tenía recordado.</summary>
        public void GuardarElInterruptor(bool encendida)
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
            GuardarElParametro(connection, "AnaliticaActiva",
                ReglasActivarLaAnalitica.ComoSeGuarda(encendida));
            // The cached state is dropped after the write so the next read reflects the new value.
            OlvidarElInterruptor();
        }

        /// <summary>Lo que enseña el interruptor: cómo está, cuántas imputaciones y centros hay,
        /// y si alguien lo ha tocado (hay un valor guardado que lo dice).</summary>
        public (ComoEstaLaAnalitica Estado, int Imputaciones, int Centros, bool LaHaTocado) LoDelInterruptor()
        {
            using var connection = _crearConexion();
            connection.Open();
            AsegurarTablas(connection);
            var valor = LeerElParametro(connection, null, ReglasActivarLaAnalitica.ClaveDelInterruptor);
            var imputaciones = CuantasImputacionesHay(connection, null);
            var centros = CuantosCentrosHay(connection, null);
            return (ReglasActivarLaAnalitica.ComoEsta(valor, imputaciones, centros), imputaciones, centros,
                ReglasActivarLaAnalitica.LoQueDiceElValorGuardado(valor).HasValue);
        }
    }
}
