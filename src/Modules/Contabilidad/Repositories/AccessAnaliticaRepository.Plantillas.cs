/*
 * Loads and saves the data behind cost-centre analytics. Account entries are seeded with
 * imputations, either from their accounting section or from a centre proposed per account.
 * Distribution templates are read and saved along with their dated versions and their lines. Every
 * write method follows the same order: run the checks, open a connection, call AsegurarTablas,
 * then do all its work in one transaction, committing it, or rolling back and rethrowing.
 * Imputation runs take a snapshot of the imputations before writing and another after, and
 * DejarEnElHistorialLoQueHaCambiado compares the two. On the reading side, each template has one
 * undated version numbered 0 that never appears in the versions table, and
 * ReglasVersionesDePlantilla.LaVigenteEn chooses which version applies on a given date.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Contabilidad.Repositories
{
    /// <summary>
    /// La fábrica de la analítica. El maestro de los centros y el arranque
    /// "lo de antes" crean centros y escriben imputaciones.
    /// </summary>
    public sealed partial class AccessAnaliticaRepository
    {
        // ------------------------------------------------------------------
        // ARRANQUE Y PROPAGACIÓN.
        // ------------------------------------------------------------------

        /// <summary>
        /// Lo que se sabe hasta un apunte: su clave. La del asiento más el
        /// número del apunte.
        /// </summary>
        private static string ClaveDeApunte(DateTime? fecha, int asiento, int apunte, int seccion)
        {
            return ClaveDeAsiento(fecha, asiento, seccion)
                   + "|" + apunte.ToString(CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------
        // LAS SECCIONES: EL HISTÓRICO QUE HAY QUE DEJAR ORDENADO.
        // ------------------------------------------------------------------

        /// <summary>
        /// Lo que se llaman las secciones en la contabilidad de verdad, de la
        /// tabla Secciones. Sin la tabla, el diccionario sale vacío.
        /// </summary>
        public Dictionary<string, string> NombresDeLasSecciones()
        {
            // The comparer ignores case, so "a1" and "A1" are the same section, and a later row
            // with the same code overwrites the earlier name.
            Dictionary<string, string> nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                // With no Secciones table the method returns the empty dictionary at once, and the
                // using block still disposes the connection.
                if (!ExisteTabla(cn, "Secciones"))
                {
                    return nombres;
                }

                // If a read fails, the exception is swallowed and any names loaded before the
                // failure stay in the dictionary.
                try
                {
                    foreach (Dictionary<string, object> f in Leer(
                        cn,
                        "SELECT " + C("Seccion") + ", " + C("NombreSeccion") + " FROM " + C("Secciones")))
                    {
                        // Codes are trimmed and blank ones are skipped, but the name is stored
                        // exactly as read.
                        string cod = ATexto(f, "Seccion").Trim();
                        if (cod.Length > 0)
                        {
                            nombres[cod] = ATexto(f, "NombreSeccion");
                        }
                    }
                }
                catch (Exception)
                {
                    /* Sin la tabla, no quedan sino las unas. */
                }
            }
            return nombres;
        }

        /// <summary>
        /// Los centros que nacen de las secciones: el apunte que tenía sección
        /// y no tenía centro sale analíticamente con el centro de su sección.
        /// </summary>
        public (int Centros, int Imputaciones) ArrancarDesdeLasSecciones(DateTime desde, DateTime hasta, string codEje)
        {
            // A null or blank axis code falls back to "1", and the same value is used for both the
            // new centres and the imputations.
            string eje = (codEje ?? "").Trim();
            if (eje.Length == 0)
            {
                eje = "1";
            }

            // This check runs before any write connection is opened, so if it throws, nothing has
            // been read for writing and nothing has been written.
            ExigirQueElPeriodoNoEsteBloqueadoAbriendo(desde, hasta);
            // Only the entries the rules allow to be touched are kept, and this one filtered list
            // drives both the centre creation and the imputation loop below.
            List<ApunteConAnalitica> apuntes = ReglasArranqueDeAnalitica.LosQueSePuedenTocar(
                ApuntesConAnalitica(desde, hasta, eje));

            // The existing centres are passed in so the rules can mark a centre as YaEstaba and
            // avoid a second insert for it.
            List<CentroQueSeCrea> centros = ReglasArranqueDeAnalitica.CentrosDesdeLasSecciones(
                apuntes, NombresDeLasSecciones(), ObtenerCentros());

            // If the sections give no centres, no imputation is written either, and the method
            // returns (0, 0) without opening a connection.
            if (centros.Count == 0)
            {
                return (0, 0);
            }

            int creados = 0;
            int imputaciones = 0;
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                // Tables are ensured and the module is checked as switched on before the
                // transaction starts, outside the rollback path.
                AsegurarTablas(cn);
                ExigirQueEsteEncendida(cn);

                using (DbTransaction tran = cn.BeginTransaction())
                {
                    try
                    {
                        // Only centres that are not yet stored are inserted, so creados counts
                        // inserts, not every centre the sections produced.
                        foreach (CentroQueSeCrea c in centros.Where(c => !c.YaEstaba))
                        {
                            // The column list comes from the columns CentrosCoste really has, so
                            // the INSERT names only existing columns and has one "?" per value in
                            // the same order.
                            List<(string Columna, object Valor)> valores = ReglasMaestroDeCentros.LoQueSeGuardaDeUnCentro(
                                new CentroDeCoste
                                {
                                    CodCentro = c.CodCentro,
                                    Nombre    = c.Nombre,
                                    CodEje    = eje,
                                    Tipo      = TipoDeCentro.Principal,
                                    Activo    = true
                                },
                                DbEngineHelper.ObtenerColumnasTabla(cn, "CentrosCoste").Keys);

                            EjecutarEn(cn, tran,
                                "INSERT INTO " + C("CentrosCoste") + " (" + string.Join(", ", valores.Select(x => C(x.Columna))) + ") "
                                + "VALUES (" + string.Join(", ", valores.Select(_ => "?")) + ")",
                                valores.Select(x => x.Valor).ToList());
                            creados++;
                        }

                        // This is the snapshot before any imputation is written, read inside the
                        // same transaction, and it is compared with the snapshot taken at the end.
                        List<(ClaveDeUnApunte, ImputacionAnalitica)> paraEmpezar = LasImputacionesEntre(cn, tran, desde, hasta);

                        foreach (ApunteConAnalitica apunte in apuntes)
                        {
                            // An entry whose section text gives no centre code is skipped and adds
                            // nothing to imputaciones.
                            string cod = ReglasArranqueDeAnalitica.CodigoDeCentroDeUnaSeccion(apunte.SeccionTexto);
                            if (cod.Length == 0)
                            {
                                continue;
                            }

                            // The count returned for each entry is added up, so the second value
                            // of the result is the number of imputation rows written, not the
                            // number of entries.
                            imputaciones += EscribirLasDeUnApunte(
                                cn, tran,
                                apunte.FechaAsiento, apunte.Asiento, apunte.Seccion, apunte.Apunte,
                                apunte.FechaAnalitica, apunte.MesesAnalitica,
                                ReglasArranqueDeAnalitica.LoQueSeImputa(
                                    apunte.Importe, cod, eje, OrigenDeLaImputacion.DesdeLaSeccion));
                        }

                        // The second snapshot is read inside the same uncommitted transaction, so
                        // it includes this run's own writes, and the history rows are rolled back
                        // together with them on failure.
                        DejarEnElHistorialLoQueHaCambiado(cn, tran, paraEmpezar,
                            LasImputacionesEntre(cn, tran, desde, hasta),
                            PorQueCambioLaAnalitica.Arranque);

                        tran.Commit();
                    }
                    catch
                    {
                        // A failed rollback is ignored on purpose, so that the bare throw below
                        // rethrows the original exception with its stack.
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception)
                        {
                            /* Rollback que ha fallado: da igual */
                        }
                        throw;
                    }

                    // This is reached only after a successful commit, because any failure leaves
                    // the method through the rethrow.
                    OlvidarLosRangos();
                    return (creados, imputaciones);
                }
            }
        }

        /// <summary>
        /// Propaga cada propuesta a todos los apuntes que tienen esa cuenta
        /// y que aún no tienen analítica. Devuelve las filas escritas.
        /// </summary>
        public int AplicarPropuestas(IEnumerable<PropuestaPorCuenta> propuestas,
                                     DateTime desde, DateTime hasta, string codEje)
        {
            string eje = (codEje ?? "").Trim();
            if (eje.Length == 0)
            {
                eje = "1";
            }

            // Un centro por cuenta. El que viene vacío no cuenta.
            Dictionary<string, string> centroPorCuenta = (propuestas ?? Enumerable.Empty<PropuestaPorCuenta>())
                .Where(p => ReglasArranqueDeAnalitica.SePuedeAplicar(p))
                .GroupBy(p => p.CodCuenta.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().CodCentro.Trim(), StringComparer.OrdinalIgnoreCase);

            // Proposals are grouped by trimmed account code, ignoring case, and the first one in
            // each group wins; for example, 572→A followed by "572 "→B gives 572→A. If no proposal
            // is usable, the method returns 0 before any check or connection.
            if (centroPorCuenta.Count == 0)
            {
                return 0;
            }

            // The period check comes after the empty-proposal exit, so an empty call never checks
            // whether the period is locked.
            ExigirQueElPeriodoNoEsteBloqueadoAbriendo(desde, hasta);

            List<ApunteConAnalitica> apuntes = ReglasArranqueDeAnalitica.LosQueSePuedenTocar(
                ApuntesConAnalitica(desde, hasta, eje));

            int escritas = 0;
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                ExigirQueEsteEncendida(cn);

                using (DbTransaction tran = cn.BeginTransaction())
                {
                    try
                    {
                        // §4.33: lo que ya había, para los apuntes que se quedan vacíos y no aparecen abajo.
                        List<(ClaveDeUnApunte, ImputacionAnalitica)> paraEmpezar = LasImputacionesEntre(cn, tran, desde, hasta);

                        foreach (ApunteConAnalitica apunte in apuntes)
                        {
                            // The entry's account is trimmed and null is treated as empty, and the
                            // lookup ignores case, matching how the dictionary was built.
                            string cod = (apunte.CodCuenta ?? "").Trim();
                            if (centroPorCuenta.TryGetValue(cod, out string codCentro) == false)
                            {
                                continue;
                            }

                            // These imputations are tagged PorLoQueYaHabia, unlike the section
                            // run, which tags its own as DesdeLaSeccion.
                            escritas += EscribirLasDeUnApunte(
                                cn, tran,
                                apunte.FechaAsiento, apunte.Asiento, apunte.Seccion, apunte.Apunte,
                                apunte.FechaAnalitica, apunte.MesesAnalitica,
                                ReglasArranqueDeAnalitica.LoQueSeImputa(
                                    apunte.Importe, codCentro, eje, OrigenDeLaImputacion.PorLoQueYaHabia));
                        }

                        // §4.33: lo que ha cambiado queda en el historial.
                        DejarEnElHistorialLoQueHaCambiado(cn, tran, paraEmpezar,
                            LasImputacionesEntre(cn, tran, desde, hasta),
                            PorQueCambioLaAnalitica.Arranque);

                        // The commit covers both the imputations and their history rows, so either
                        // both are kept or neither is.
                        tran.Commit();
                    }
                    catch
                    {
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception)
                        {
                            /* Rollback que ha fallado: da igual */
                        }
                        throw;
                    }
                }
            }

            // The result is the sum of the rows written per entry, and it stays 0 when no entry's
            // account has a proposal.
            return escritas;
        }

        // ------------------------------------------------------------------
        // LAS PLANTILLAS DE REPARTO
        // ------------------------------------------------------------------

        public List<PlantillaDeReparto> ObtenerPlantillas()
        {
            // The table is checked again after AsegurarTablas, and an empty list is returned when
            // it is absent. The rows come back ordered by code, and Como is cast straight from the
            // stored integer.
            List<PlantillaDeReparto> lista = new List<PlantillaDeReparto>();
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                if (ExisteTabla(cn, TablaPlantillas) == false)
                {
                    return lista;
                }

                foreach (Dictionary<string, object> f in Leer(cn,
                    "SELECT " + C("IdPlantilla") + ", " + C("CodPlantilla") + ", " + C("Nombre")
                    + ", " + C("CodEje") + ", " + C("Como") + ", " + C("Activo")
                    + " FROM " + C(TablaPlantillas) + " ORDER BY " + C("CodPlantilla")))
                {
                    lista.Add(new PlantillaDeReparto
                    {
                        IdPlantilla  = AEntero(f, "IdPlantilla"),
                        CodPlantilla = ATexto(f, "CodPlantilla"),
                        Nombre       = ATexto(f, "Nombre"),
                        CodEje       = ATexto(f, "CodEje"),
                        Como         = (ComoSeReparte)AEntero(f, "Como"),
                        Activo       = ASiONo(f, "Activo")
                    });
                }
            }
            return lista;
        }

        /// <summary>
        /// Las líneas de cada plantilla: una foto entera en UNA
        /// conexión, y no una consulta a la base por cada apunte que pasa por
        /// una plantilla. Para cada plantilla y fecha devuelve las líneas de la
        /// versión vigente, o una lista vacía.
        /// </summary>
        public Func<int, DateTime, List<LineaDePlantilla>> ComoSeResuelvenLasLineas()
        {
            // All versions and lines are read once, the connection is closed before the function
            // is returned, and every later call works on that snapshot without seeing changes made
            // afterwards in the database.
            Dictionary<int, List<VersionDePlantilla>> versiones;
            Dictionary<(int Plantilla, int Version), List<LineaDePlantilla>> todas;
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                versiones = VersionesDeLasPlantillasEn(cn);
                todas = LineasDeTodasLasVersionesEn(cn);
            }

            return (idPlantilla, fecha) =>
            {
                // A template with no versions leaves deLaPlantilla null, and that null is what
                // LaVigenteEn receives.
                versiones.TryGetValue(idPlantilla, out List<VersionDePlantilla> deLaPlantilla);
                VersionDePlantilla vigente = ReglasVersionesDePlantilla.LaVigenteEn(deLaPlantilla, fecha);
                if (vigente == null)
                {
                    return new List<LineaDePlantilla>();
                }

                // When the version in force has no stored lines, a new empty list is returned
                // instead of null.
                if (todas.TryGetValue((idPlantilla, vigente.IdVersion), out List<LineaDePlantilla> lineas) == false)
                {
                    return new List<LineaDePlantilla>();
                }
                // The cached list itself is returned, so a caller that changes it also changes
                // what later calls for the same template and version receive.
                return lineas;
            };
        }

        /// <summary>
        /// LAS LÍNEAS QUE MANDA CADA VERSIÓN: todas las de todas las
        /// versiones de cada plantilla.
        /// </summary>
        public Dictionary<int, List<List<LineaDePlantilla>>> LasLineasDeCadaVersion()
        {
            // The lines are regrouped by template only, so each inner list is one version's lines
            // and the version numbers are no longer carried in the keys.
            Dictionary<int, List<List<LineaDePlantilla>>> lineasPorPlantilla =
                new Dictionary<int, List<List<LineaDePlantilla>>>();

            foreach (KeyValuePair<(int Plantilla, int Version), List<LineaDePlantilla>> porVersion in LineasDeTodasLasVersiones())
            {
                if (lineasPorPlantilla.TryGetValue(porVersion.Key.Plantilla, out List<List<LineaDePlantilla>> versiones) == false)
                {
                    lineasPorPlantilla[porVersion.Key.Plantilla] = versiones = new List<List<LineaDePlantilla>>();
                }
                versiones.Add(porVersion.Value);
            }

            return lineasPorPlantilla;
        }

        /// <summary>
        /// Only the version in force on the given date is kept for each template; a template with
        /// no version in force, or whose version in force has no lines, is simply absent from the
        /// result.
        /// </summary>
        public Dictionary<int, List<LineaDePlantilla>> LineasDeLasPlantillas(DateTime enLaFecha)
        {
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                Dictionary<int, List<VersionDePlantilla>> versiones = VersionesDeLasPlantillasEn(cn);

                Dictionary<int, List<LineaDePlantilla>> mandaEsas = new Dictionary<int, List<LineaDePlantilla>>();
                foreach (KeyValuePair<(int Plantilla, int Version), List<LineaDePlantilla>> todas in LineasDeTodasLasVersionesEn(cn))
                {
                    versiones.TryGetValue(todas.Key.Plantilla, out List<VersionDePlantilla> deLaPlantilla);
                    VersionDePlantilla vigente = ReglasVersionesDePlantilla.LaVigenteEn(deLaPlantilla, enLaFecha);
                    // The version in force is worked out again for every key, so a template with
                    // three versions with lines is resolved three times, and only the matching key
                    // is stored.
                    if (vigente != null && vigente.IdVersion == todas.Key.Version)
                    {
                        mandaEsas[todas.Key.Plantilla] = todas.Value;
                    }
                }
                return mandaEsas;
            }
        }

        public Dictionary<(int Plantilla, int Version), List<LineaDePlantilla>> LineasDeTodasLasVersiones()
        {
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                // Each call opens its own connection, which is closed once the dictionary has been
                // built.
                return LineasDeTodasLasVersionesEn(cn);
            }
        }

        private static Dictionary<(int Plantilla, int Version), List<LineaDePlantilla>> LineasDeTodasLasVersionesEn(DbConnection cn)
        {
            Dictionary<(int Plantilla, int Version), List<LineaDePlantilla>> porVersion =
                new Dictionary<(int Plantilla, int Version), List<LineaDePlantilla>>();
            // With no lines table, the result is an empty dictionary rather than an error.
            if (ExisteTabla(cn, TablaPlantillasLin) == false)
            {
                return porVersion;
            }

            // Rows are ordered by template, version and Orden, and since each row is appended as
            // it is read, every list ends up in Orden order.
            foreach (Dictionary<string, object> f in Leer(cn,
                "SELECT " + C("IdLinea") + ", " + C("IdPlantilla") + ", " + C("IdVersion")
                + ", " + C("Orden") + ", " + C("CodCentro") + ", " + C("Porcentaje") + ", " + C("Unidades") + " "
                + "FROM " + C(TablaPlantillasLin) + " "
                + "ORDER BY " + C("IdPlantilla") + ", " + C("IdVersion") + ", " + C("Orden")))
            {
                int    idPlantilla = AEntero(f, "IdPlantilla");
                int    idVersion   = AEntero(f, "IdVersion");
                (int Plantilla, int Version) clave = (idPlantilla, idVersion);
                // The first row seen for a template and version pair creates its list, and later
                // rows for the same pair are added to it.
                if (porVersion.TryGetValue(clave, out List<LineaDePlantilla> lineas) == false)
                {
                    porVersion[clave] = lineas = new List<LineaDePlantilla>();
                }

                lineas.Add(new LineaDePlantilla
                {
                    IdLinea     = AEntero(f, "IdLinea"),
                    IdPlantilla = idPlantilla,
                    IdVersion   = idVersion,
                    Orden       = AEntero(f, "Orden"),
                    CodCentro   = ATexto(f, "CodCentro"),
                    Porcentaje  = ADecimal(f, "Porcentaje"),
                    Unidades    = ADecimal(f, "Unidades")
                });
            }

            return porVersion;
        }

        public Dictionary<int, List<VersionDePlantilla>> VersionesDeLasPlantillas()
        {
            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                return VersionesDeLasPlantillasEn(cn);
            }
        }

        private static Dictionary<int, List<VersionDePlantilla>> VersionesDeLasPlantillasEn(DbConnection cn)
        {
            Dictionary<int, List<VersionDePlantilla>> porPlantilla = new Dictionary<int, List<VersionDePlantilla>>();

            // Without the versions table, only the synthetic version-0 entries added below can
            // appear.
            if (ExisteTabla(cn, TablaPlantillasVer))
            {
                foreach (Dictionary<string, object> f in Leer(cn,
                    "SELECT " + C("IdVersion") + ", " + C("IdPlantilla") + ", "
                    + C("Desde") + ", " + C("Hasta") + ", " + C("Nombre")
                    + " FROM " + C(TablaPlantillasVer)
                    + " ORDER BY " + C("IdPlantilla") + ", " + C("IdVersion")))
                {
                    int idPlantilla = AEntero(f, "IdPlantilla");
                    if (porPlantilla.TryGetValue(idPlantilla, out List<VersionDePlantilla> lista) == false)
                    {
                        porPlantilla[idPlantilla] = lista = new List<VersionDePlantilla>();
                    }
                    lista.Add(new VersionDePlantilla
                    {
                        IdVersion   = AEntero(f, "IdVersion"),
                        IdPlantilla = idPlantilla,
                        Desde       = AFecha(f, "Desde"),
                        Hasta       = AFecha(f, "Hasta"),
                        Nombre      = ATexto(f, "Nombre")
                    });
                }
            }

            // «De toda la vida»: la versión 0 no está en la tabla de versiones.
            // Cada plantilla que tiene líneas de la versión 0 la recibe aquí, sin fechas.
            if (ExisteTabla(cn, TablaPlantillasLin) == false)
            {
                return porPlantilla;
            }

            // This finds each template that has version-0 lines, with the 0 passed as a parameter,
            // and DISTINCT keeps it to one row per template.
            foreach (Dictionary<string, object> f in Leer(cn,
                "SELECT DISTINCT " + C("IdPlantilla") + " FROM " + C(TablaPlantillasLin) + " "
                + "WHERE " + C("IdVersion") + " = ?", new List<object> { 0 }))
            {
                int idPlantilla = AEntero(f, "IdPlantilla");
                if (porPlantilla.TryGetValue(idPlantilla, out List<VersionDePlantilla> lista) == false)
                {
                    porPlantilla[idPlantilla] = lista = new List<VersionDePlantilla>();
                }
                // Version 0 is appended after the dated versions and has Desde and Hasta left
                // unset, since it covers whatever no dated version covers.
                lista.Add(new VersionDePlantilla { IdVersion = 0, IdPlantilla = idPlantilla });
            }

            return porPlantilla;
        }

        /// <summary>
        /// Cuántos apuntes ya reparten con esta plantilla. Si el tipo de reparto
        /// cambia, los que ya están repartidos ya no serán la suma de sus líneas.
        /// </summary>
        public int CuantasImputacionesDeLaPlantilla(int idPlantilla)
        {
            // A template number of zero or less counts as none and returns 0 without connecting.
            if (idPlantilla <= 0)
            {
                return 0;
            }

            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                if (ExisteTabla(cn, TablaImputaciones) == false)
                {
                    return 0;
                }

                // Las imputaciones antiguas no tienen la columna.
                if (TieneColumna(cn, TablaImputaciones, "IdPlantilla") == false)
                {
                    return 0;
                }

                List<Dictionary<string, object>> lineas = Leer(cn,
                    "SELECT COUNT(*) AS " + C("Cuantas") + " FROM " + C(TablaImputaciones) + " "
                    + "WHERE " + C("IdPlantilla") + " = ?",
                    new List<object> { idPlantilla });
                // The count is read through its alias, and an empty result also gives 0.
                return lineas.Count == 0 ? 0 : AEntero(lineas[0], "Cuantas");
            }
        }

        /// <summary>
        /// Devuelve el IdPlantilla, que el ALTA no lo da por sabido.
        /// </summary>
        public int GuardarPlantilla(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas,
                                    bool esNuevo, int idVersion = 0)
        {
            // Validation runs against the current centres before any connection is opened, and a
            // non-empty reason is thrown as InvalidOperationException.
            string porqueNo = ReglasPlantillasDeReparto.PorQueNoSePuedeGuardar(plantilla, lineas, ObtenerCentros());
            if (porqueNo.Length > 0)
            {
                throw new InvalidOperationException(porqueNo);
            }

            // The rows written are the ones the rules return for saving, not the lines as the
            // caller passed them.
            List<LineaDePlantilla> listas = ReglasPlantillasDeReparto.ComoSeGuardanLasLineas(plantilla, lineas);

            // As with the centres, a blank axis on the template is stored as "1".
            string eje = (plantilla.CodEje ?? "").Trim();
            if (eje.Length == 0)
            {
                eje = "1";
            }

            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);

                using (DbTransaction tran = cn.BeginTransaction())
                {
                    // An existing template keeps its own number, while a new one gets the number
                    // the database gives after the insert.
                    int idPlantilla = plantilla.IdPlantilla;
                    try
                    {
                        if (esNuevo)
                        {
                            EjecutarEn(cn, tran,
                                "INSERT INTO " + C(TablaPlantillas) + " (" + C("CodPlantilla") + ", " + C("Nombre")
                                + ", " + C("CodEje") + ", " + C("Como") + ", " + C("Activo") + ") "
                                + "VALUES (?,?,?,?,?)",
                                new List<object>
                                {
                                    (plantilla.CodPlantilla ?? "").Trim(),
                                    (plantilla.Nombre ?? "").Trim(),
                                    eje,
                                    (int)plantilla.Como,
                                    plantilla.Activo
                                });
                            // The generated number is read on the same connection and transaction
                            // right after the insert, and a value of zero or less throws, which
                            // rolls the insert back.
                            idPlantilla = ElUltimoNumeroQueHaDado(cn, tran);
                            if (idPlantilla <= 0)
                            {
                                throw new InvalidOperationException("La base de datos no ha devuelto el número de la plantilla nueva.");
                            }
                        }
                        else
                        {
                            // Updating requires a positive number, and the update must touch
                            // exactly one row as required by ExigirUnaFila.
                            if (idPlantilla <= 0)
                            {
                                throw new InvalidOperationException("La plantilla no tiene número.");
                            }

                            ExigirUnaFila(
                                EjecutarContandoEn(cn, tran,
                                    "UPDATE " + C(TablaPlantillas) + " SET " + C("CodPlantilla") + " = ?, " + C("Nombre") + " = ?, "
                                    + C("CodEje") + " = ?, " + C("Como") + " = ?, " + C("Activo") + " = ? "
                                    + "WHERE " + C("IdPlantilla") + " = ?",
                                    new List<object>
                                    {
                                        (plantilla.CodPlantilla ?? "").Trim(),
                                        (plantilla.Nombre ?? "").Trim(),
                                        eje,
                                        (int)plantilla.Como,
                                        plantilla.Activo,
                                        idPlantilla
                                    }),
                                "guardar la plantilla " + idPlantilla);

                            // Solo las de esta versión: las de las otras versiones se quedan como están.
                            EjecutarEn(cn, tran,
                                "DELETE FROM " + C(TablaPlantillasLin) + " WHERE " + C("IdPlantilla") + " = ? "
                                + "AND " + C("IdVersion") + " = ?",
                                new List<object> { idPlantilla, idVersion });
                        }

                        // Orden is renumbered from 0 on every save, so three lines are stored as
                        // 0, 1 and 2 in the order of the list. A new template skips the delete and
                        // writes straight into idVersion, which is 0 unless given.
                        int orden = 0;
                        foreach (LineaDePlantilla linea in listas)
                        {
                            EjecutarEn(cn, tran,
                                "INSERT INTO " + C(TablaPlantillasLin) + " (" + C("IdPlantilla") + ", " + C("IdVersion") + ", "
                                + C("Orden") + ", " + C("CodCentro") + ", " + C("Porcentaje") + ", " + C("Unidades") + ") "
                                + "VALUES (?,?,?,?,?,?)",
                                new List<object>
                                {
                                    idPlantilla,
                                    idVersion,
                                    orden++,
                                    (linea.CodCentro ?? "").Trim(),
                                    linea.Porcentaje,
                                    linea.Unidades
                                });
                        }

                        tran.Commit();
                    }
                    catch
                    {
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception)
                        {
                            /* Rollback que ha fallado: da igual */
                        }
                        throw;
                    }

                    // The number is returned only after the commit, so a caller never receives the
                    // number of a template that was rolled back.
                    return idPlantilla;
                }
            }
        }

        /// <summary>Crea la versión nueva o corrige una. Devuelve su número.</summary>
        public int GuardarVersion(VersionDePlantilla version, bool esNueva)
        {
            // Both the null check and the template number check run before any connection is
            // opened.
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }
            if (version.IdPlantilla <= 0)
            {
                throw new InvalidOperationException("La versión no dice de qué plantilla es.");
            }

            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                // The missing-table error is thrown before the transaction starts, so there is
                // nothing to roll back.
                if (ExisteTabla(cn, TablaPlantillasVer) == false)
                {
                    // Sin la tabla de versiones no hay versiones.
                    throw new InvalidOperationException("La tabla «" + TablaPlantillasVer + "» no existe.");
                }

                using (DbTransaction tran = cn.BeginTransaction())
                {
                    int idVersion = version.IdVersion;
                    try
                    {
                        // Las que hay de la plantilla: si la fecha pisa OTRA, dos
                        // versiones mandarían el mismo día.
                        List<VersionDePlantilla> deLaPlantilla = LasVersionesEn(cn, tran, version.IdPlantilla);
                        // The template's versions are read inside the same transaction that then
                        // writes, so the overlap check and the save work on the same data.
                        string porqueNo = ReglasVersionesDePlantilla.PorQueNoSePuedeGuardar(version, deLaPlantilla);
                        if (porqueNo.Length > 0)
                        {
                            throw new InvalidOperationException(porqueNo);
                        }

                        // Dates are truncated to the day and stored as null when absent. The order
                        // of the values matches the INSERT columns, and the UPDATE reuses them
                        // with the version number appended as a fifth value.
                        List<object> valores = new List<object>
                        {
                            version.IdPlantilla,
                            version.Desde.HasValue ? (object)version.Desde.Value.Date : null,
                            version.Hasta.HasValue ? (object)version.Hasta.Value.Date : null,
                            (version.Nombre ?? "").Trim()
                        };

                        if (esNueva)
                        {
                            EjecutarEn(cn, tran,
                                "INSERT INTO " + C(TablaPlantillasVer) + " (" + C("IdPlantilla") + ", " + C("Desde") + ", "
                                + C("Hasta") + ", " + C("Nombre") + ") VALUES (?,?,?,?)",
                                valores);
                            idVersion = ElUltimoNumeroQueHaDado(cn, tran);
                            if (idVersion <= 0)
                            {
                                throw new InvalidOperationException("La base de datos no ha devuelto el número de la versión nueva.");
                            }
                        }
                        else
                        {
                            // Version 0 has no row to update and is refused, and a negative number
                            // is refused as having no number.
                            if (idVersion == 0)
                            {
                                throw new InvalidOperationException(
                                    "La versión de toda la vida no tiene fechas y no se guarda: es la que vale "
                                    + "cuando ninguna otra cubre el día.");
                            }
                            if (idVersion < 0)
                            {
                                throw new InvalidOperationException("La versión no tiene número.");
                            }

                            valores.Add(idVersion);
                            // The UPDATE also rewrites IdPlantilla, so the stored version takes
                            // whatever template the object names.
                            ExigirUnaFila(
                                EjecutarContandoEn(cn, tran,
                                    "UPDATE " + C(TablaPlantillasVer) + " SET " + C("IdPlantilla") + " = ?, " + C("Desde")
                                    + " = ?, " + C("Hasta") + " = ?, " + C("Nombre") + " = ? WHERE " + C("IdVersion") + " = ?",
                                    valores),
                                "guardar la versión " + idVersion);
                        }

                        tran.Commit();
                    }
                    catch
                    {
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception)
                        {
                            /* Rollback que ha fallado: da igual */
                        }
                        throw;
                    }

                    return idVersion;
                }
            }
        }

        /// <summary>Borra la versión y sus líneas. La de toda la vida no se borra.</summary>
        public void BorrarVersion(int idVersion)
        {
            // Any number of zero or less is refused, and that includes version 0, whose lines are
            // removed by saving the template instead.
            if (idVersion <= 0)
            {
                throw new InvalidOperationException(
                    "La versión de toda la vida no se borra: es la que vale cuando ninguna otra cubre el día. "
                    + "Lo que se borra son sus líneas, desde la plantilla.");
            }

            using (DbConnection cn = _crearConexion())
            {
                cn.Open();
                AsegurarTablas(cn);
                // With no versions table, the method returns without deleting anything, including
                // lines.
                if (ExisteTabla(cn, TablaPlantillasVer) == false)
                {
                    return;
                }

                using (DbTransaction tran = cn.BeginTransaction())
                {
                    try
                    {
                        // The lines go first and are matched by version number alone. Then the
                        // version row's count goes to ExigirUnaFila, and if that throws, the
                        // rollback also restores the deleted lines.
                        EjecutarEn(cn, tran,
                            "DELETE FROM " + C(TablaPlantillasLin) + " WHERE " + C("IdVersion") + " = ?",
                            new List<object> { idVersion });
                        ExigirUnaFila(
                            EjecutarContandoEn(cn, tran,
                                "DELETE FROM " + C(TablaPlantillasVer) + " WHERE " + C("IdVersion") + " = ?",
                                new List<object> { idVersion }),
                            "borrar la versión " + idVersion);
                        tran.Commit();
                    }
                    catch
                    {
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception)
                        {
                            /* Rollback que ha fallado: da igual */
                        }
                        throw;
                    }
                }
            }
        }
    }
}
