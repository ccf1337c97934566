/*
 * Stores analytic distribution templates, automatic imputation rules and periodic distributions in
 * the database opened by _crearConexion, and applies templates to accounting entries. Each write
 * opens its own connection, calls AsegurarTablas and runs in one transaction; any exception rolls
 * the transaction back and is rethrown. Checks run before the connection opens, through the
 * Reglas* helpers, which return a reason text that is empty when the operation is allowed. A
 * non-empty reason is thrown as an InvalidOperationException. Saving or deleting a rule calls
 * OlvidarLasReglas once the transaction has committed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Repositories
{
    public sealed partial class AccessAnaliticaRepository
    {
        /// <summary>
        /// Builds the versions of one template on the caller's connection and transaction. When the
        /// versions table is missing, only the version 0 check below can add anything. When the
        /// lines table is missing, the method returns whatever versions were read.
        /// </summary>
        private static List<VersionDePlantilla> LasVersionesEn(DbConnection cn, DbTransaction tx, int idPlantilla)
        {
            var lista = new List<VersionDePlantilla>();

            if (ExisteTabla(cn, TablaPlantillasVer))
            {
                foreach (var f in LeerEn(cn, tx,
                    $"SELECT {C("IdVersion")}, {C("IdPlantilla")}, {C("Desde")}, {C("Hasta")}, {C("Nombre")} FROM {C(TablaPlantillasVer)} " +
                    $"WHERE {C("IdPlantilla")} = ?", new List<object> { idPlantilla }))
                {
                    // Each row of the versions table becomes a version with its own date range and
                    // name.
                    lista.Add(new VersionDePlantilla
                    {
                        IdVersion = AEntero(f, "IdVersion"),
                        IdPlantilla = AEntero(f, "IdPlantilla"),
                        Desde = AFecha(f, "Desde"),
                        Hasta = AFecha(f, "Hasta"),
                        Nombre = ATexto(f, "Nombre")
                    });
                }
            }

            if (!ExisteTabla(cn, TablaPlantillasLin))
                return lista;

            // Las líneas con IdVersion=0 forman una versión más de la plantilla.
            var cuantas = LeerEn(cn, tx,
                $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(TablaPlantillasLin)} " +
                $"WHERE {C("IdPlantilla")} = ? AND {C("IdVersion")} = ?", new List<object> { idPlantilla, 0 });

            // Three lines with IdVersion 0 produce one extra version with IdVersion 0 and
            // IdPlantilla set. Desde, Hasta and Nombre keep their defaults, so that version has no
            // date range of its own.
            if (cuantas.Count > 0 && AEntero(cuantas[0], "Cuantas") > 0)
                lista.Add(new VersionDePlantilla { IdVersion = 0, IdPlantilla = idPlantilla });

            return lista;
        }

        /// <summary>
        /// Quita la plantilla y sus líneas. Igual que los ejes: si ya se usa en algún sitio no se puede.
        /// </summary>
        public void BorrarPlantilla(int idPlantilla)
        {
            // Ids of zero or below are rejected before any database work.
            if (idPlantilla <= 0)
                throw new InvalidOperationException("La plantilla no tiene número.");

            // The imputations are counted first and this check runs outside the transaction. Any
            // reason returned aborts the delete, so a template that is in use is never removed.
            var porQue = ReglasPlantillasDeReparto.PorQueNoSePuedeBorrar(CuantasImputacionesDeLaPlantilla(idPlantilla));
            if (porQue.Length > 0)
                throw new InvalidOperationException(porQue);

            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);

            using var tx = cn.BeginTransaction();
            try
            {
                // Children go first: lines, then versions, then the template row. If the count
                // check on the template row throws, the catch also undoes the line and version
                // deletes.
                EjecutarEn(cn, tx, $"DELETE FROM {C(TablaPlantillasLin)} WHERE {C("IdPlantilla")} = ?", new List<object> { idPlantilla });
                EjecutarEn(cn, tx, $"DELETE FROM {C(TablaPlantillasVer)} WHERE {C("IdPlantilla")} = ?", new List<object> { idPlantilla });
                ExigirUnaFila(EjecutarContandoEn(cn, tx, $"DELETE FROM {C(TablaPlantillas)} WHERE {C("IdPlantilla")} = ?", new List<object> { idPlantilla }),
                              "borrar la plantilla " + idPlantilla);
                tx.Commit();
            }
            catch
            {
                // A failed rollback is swallowed so the rethrow keeps the exception that caused
                // it.
                try { tx.Rollback(); } catch { /* ya está mal */ }
                throw;
            }
        }

        /// <summary>
        /// Aplica la plantilla a unos apuntes.
        /// Se cogen las líneas de la versión que estaba en vigor EN ESA FECHA.
        /// </summary>
        public (int afectados, int imputaciones) AplicarPlantilla(int idPlantilla, IEnumerable<ApunteConAnalitica> apuntes)
        {
            // The template is looked up by id in the full list. An unknown id stops the call
            // before the entries are filtered.
            var plantilla = ObtenerPlantillas().FirstOrDefault(p => p.IdPlantilla == idPlantilla);
            if (plantilla == null)
                throw new InvalidOperationException("Esa plantilla no existe.");

            // A null collection counts as empty, and null or zero-amount entries are dropped. If
            // nothing is left, the method returns (0, 0) without opening a connection.
            var lista = (apuntes ?? Enumerable.Empty<ApunteConAnalitica>())
                .Where(a => a != null && a.Importe != 0m).ToList();
            if (lista.Count == 0)
                return (0, 0);

            // lineas is a resolver from (template id, date) to the lines of the version in force
            // on that date. It is used both for validation and for writing.
            var lineas = ComoSeResuelvenLasLineas();

            // Cuál era la versión en vigor el día de cada apunte. Cada fecha se mira UNA sola vez.
            VersionesDeLasPlantillas().TryGetValue(idPlantilla, out var todas);

            // Antes de tocar nada: se mira si se puede aplicar en todas las fechas que hay.
            foreach (var dia in lista.Select(a => a.FechaAsiento.Date).Distinct())
            {
                // Every distinct day is validated before anything is written. The version check
                // comes first, then the lines check against the amount of the first entry of that
                // day. With entries of 100 and -50 on the same day, only 100 is passed to
                // PorQueNoSePuedeAplicar.
                var porQueAqui = ReglasVersionesDePlantilla.PorQueNoSePuedeUsarEn(todas, dia, ReglasPlantillasDeReparto.ComoSeLlama(plantilla));
                if (porQueAqui.Length > 0)
                    throw new InvalidOperationException(porQueAqui);

                var lineasDelDia = lineas(idPlantilla, dia);
                // First cannot fail here, because each day was taken from this same list.
                var apunteDelDia = lista.First(a => a.FechaAsiento.Date == dia);

                var porQue = ReglasPlantillasDeReparto.PorQueNoSePuedeAplicar(plantilla, lineasDelDia, apunteDelDia.Importe);
                if (porQue.Length > 0)
                    throw new InvalidOperationException(porQue);
            }

            // afectados counts entries that got at least one imputation written; imputaciones
            // counts the rows written.
            int afectados = 0;
            int imputaciones = 0;

            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);

            // These checks run on the open connection with a null transaction, before
            // BeginTransaction. A switched-off module or a locked day therefore stops the call
            // before any change.
            ExigirQueEsteEncendida(cn, null);
            foreach (var dia in lista.Select(a => a.FechaAsiento.Date).Distinct())
                ExigirQueNoEsteBloqueada(cn, null, dia);

            using var tx = cn.BeginTransaction();
            try
            {
                // The before snapshot covers the whole date span of the entries. The same span is
                // read again after writing, so the history can compare the two.
                var desde = lista.Min(a => a.FechaAsiento).Date;
                var hasta = lista.Max(a => a.FechaAsiento).Date;
                var antes = LasImputacionesEntre(cn, tx, desde, hasta);

                foreach (var apunte in lista)
                {
                    // The lines are resolved again per entry, using that entry's own date.
                    List<LineaDeReparto> reparto = ReglasPlantillasDeReparto.LineasParaRepartir(plantilla, lineas(idPlantilla, apunte.FechaAsiento));

                    // VariosEjes: sólo se toca su propio eje; los demás quedan como han llegado.
                    BorrarLasDeUnApunte(cn, tx, apunte.FechaAsiento, apunte.Asiento, apunte.Seccion, apunte.Apunte, ReglasEjesAnaliticos.ElEje(plantilla.CodEje));

                    // The entry's amount is split across the lines and tagged with origin
                    // Plantilla and the template id. The two zero arguments are passed as they
                    // stand.
                    var repartidas = ReglasAnalitica.Repartir(apunte.Importe, reparto, OrigenDeLaImputacion.Plantilla, 0, 0, idPlantilla);
                    int escritas = EscribirLasDeUnApunte(cn, tx, apunte.FechaAsiento, apunte.Asiento, apunte.Seccion, apunte.Apunte,
                                                         apunte.FechaAnalitica, apunte.MesesAnalitica, repartidas);
                    // Example: two entries on a template with three lines give (2, 6).
                    if (escritas > 0) afectados++;
                    imputaciones += escritas;
                }

                // The history gets the difference between the two snapshots together with the keys
                // of every entry in the list.
                DejarEnElHistorialLoQueHaCambiado(cn, tx, antes, LasImputacionesEntre(cn, tx, desde, hasta),
                    PorQueCambioLaAnalitica.Plantilla,
                    lista.Select(a => ClaveDeUnApunte.De(a.FechaAsiento, a.Asiento, a.Seccion, a.Apunte)).ToList());

                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { /* ya está mal */ }
                throw;
            }

            return (afectados, imputaciones);
        }

        // ==================================================================
        //  Reglas de imputación automática.
        // ==================================================================

        public List<ReglaDeImputacion> ObtenerReglas()
        {
            // Reads the rules on a fresh connection, without a transaction.
            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);
            return LeerReglasEn(cn, null);
        }

        /// <summary>
        /// Destinations are read first into a dictionary keyed by rule id, then attached while the
        /// rules are read ordered by Orden and then IdRegla. A missing rules table gives an empty
        /// list. A missing destinations table leaves every rule with an empty OtrosDestinos list,
        /// never null.
        /// </summary>
        private static List<ReglaDeImputacion> LeerReglasEn(DbConnection cn, DbTransaction tx)
        {
            if (!ExisteTabla(cn, TablaReglas))
                return new List<ReglaDeImputacion>();

            var destinosPorRegla = new Dictionary<int, List<DestinoDeLaRegla>>();

            if (ExisteTabla(cn, TablaReglasDestinos))
            {
                foreach (var f in LeerEn(cn, tx,
                    $"SELECT {C("IdRegla")}, {C("CodEje")}, {C("CodCentro")}, {C("IdPlantilla")} " +
                    $"FROM {C(TablaReglasDestinos)}", null))
                {
                    int idRegla = AEntero(f, "IdRegla");
                    // The list for a rule is created the first time one of its destinations
                    // appears.
                    if (!destinosPorRegla.TryGetValue(idRegla, out var de))
                        destinosPorRegla[idRegla] = de = new List<DestinoDeLaRegla>();

                    de.Add(new DestinoDeLaRegla
                    {
                        CodEje = ATexto(f, "CodEje"),
                        CodCentro = ATexto(f, "CodCentro"),
                        IdPlantilla = AEntero(f, "IdPlantilla")
                    });
                }
            }

            var lista = new List<ReglaDeImputacion>();

            foreach (var f in LeerEn(cn, tx,
                $"SELECT {C("IdRegla")}, {C("CodEje")}, {C("Orden")}, {C("Nombre")}, {C("Que")}, {C("Valor")}, " +
                $"{C("CodCentro")}, {C("IdPlantilla")}, {C("Activo")} FROM {C(TablaReglas)} " +
                $"ORDER BY {C("Orden")}, {C("IdRegla")}", null))
            {
                int id = AEntero(f, "IdRegla");
                // Que is the stored integer cast directly to QueMiraLaRegla.
                lista.Add(new ReglaDeImputacion
                {
                    IdRegla = id,
                    CodEje = ATexto(f, "CodEje"),
                    Orden = AEntero(f, "Orden"),
                    Nombre = ATexto(f, "Nombre"),
                    Que = (QueMiraLaRegla)AEntero(f, "Que"),
                    Valor = ATexto(f, "Valor"),
                    CodCentro = ATexto(f, "CodCentro"),
                    IdPlantilla = AEntero(f, "IdPlantilla"),
                    Activo = ASiONo(f, "Activo"),
                    OtrosDestinos = destinosPorRegla.TryGetValue(id, out var e) ? e : new List<DestinoDeLaRegla>()
                });
            }

            return lista;
        }

        /// <summary>
        /// Las plantillas que se pueden ASIGNAR A UNA REGLA: las que se pueden aplicar con las líneas de
        /// cada una de sus versiones.
        /// </summary>
        public List<int> LasPlantillasQueSePuedenUsar()
        {
            // LasLineasDeCadaVersion gives, per template id, the line lists of each of its
            // versions. A template with no entry or no versions is left out.
            var lineas = LasLineasDeCadaVersion();
            var lista = new List<int>();

            foreach (var plantilla in ObtenerPlantillas())
            {
                if (!lineas.TryGetValue(plantilla.IdPlantilla, out var versiones) || versiones.Count == 0)
                    continue;

                // 1m is only a test amount. A template qualifies only if every one of its versions
                // passes SePuedeAplicar.
                bool todasUsables = versiones.All(suyas =>
                    ReglasPlantillasDeReparto.SePuedeAplicar(plantilla, suyas, 1m));

                if (todasUsables)
                    lista.Add(plantilla.IdPlantilla);
            }

            return lista;
        }

        /// <summary>
        /// Guarda la regla y sus destinos EN UNA TRANSACCIÓN. Devuelve el número de la regla.
        /// </summary>
        public int GuardarRegla(ReglaDeImputacion regla, bool esNueva)
        {
            // Each destination that names a centre is matched against the centres, trimming the
            // stored code and ignoring case. An unknown code passes this check. A known centre
            // must be active and have no FechaBaja, otherwise the localized message is thrown.
            foreach (var destino in ReglasImputacionAutomatica.LosDestinos(regla).Where(x => x.CodCentro.Length > 0))
            {
                var centro = ObtenerCentros().FirstOrDefault(c =>
                    string.Equals((c.CodCentro ?? "").Trim(), destino.CodCentro, StringComparison.OrdinalIgnoreCase));

                if (centro != null
                    && !(centro.Activo && centro.FechaBaja == null))
                    throw new InvalidOperationException(string.Format(SolvaDor.Shared.I18n.LanguageService.T("Analitica.Reglas.CentroDeBaja", "El centro {0} está dado de baja: una regla no puede mandar a él."), destino.CodCentro));
            }

            var ejes = ObtenerEjes();

            // Full validation takes the centres, the usable templates, a map from template to
            // normalized axis, and a function that gives the display name of an axis from a code.
            var porQue = ReglasImputacionAutomatica.PorQueNoSePuedeGuardar(
                regla,
                ObtenerCentros(),
                LasPlantillasQueSePuedenUsar(),
                ObtenerPlantillas().ToDictionary(p => p.IdPlantilla, p => ReglasEjesAnaliticos.ElEje(p.CodEje)),
                codigo => ReglasEjesAnaliticos.ComoSeLlama(ejes.FirstOrDefault(e => ReglasEjesAnaliticos.EsDelEje(e.CodEje, codigo))));

            if (porQue.Length > 0)
                throw new InvalidOperationException(porQue);

            // The rule is replaced by its rebuilt version with the destinations and the known axis
            // codes. Everything written below comes from this rebuilt rule.
            regla = ReglasImputacionAutomatica.ConLosDestinos(
                regla,
                ReglasImputacionAutomatica.LosDestinos(regla),
                ejes.Select(e => e.CodEje));

            // The rule's axis code is normalized by ElEje before it is stored.
            string codEje = ReglasEjesAnaliticos.ElEje(regla.CodEje);

            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);

            int idRegla = regla.IdRegla;

            using var tx = cn.BeginTransaction();
            try
            {
                // Null text fields are stored as empty strings and all text is trimmed. The new id
                // is read on the same connection and transaction right after the insert, and a
                // value of zero or below rolls everything back.
                if (esNueva)
                {
                    EjecutarContandoEn(cn, tx,
                        $"INSERT INTO {C(TablaReglas)} ({C("CodEje")}, {C("Orden")}, {C("Nombre")}, {C("Que")}, {C("Valor")}, " +
                        $"{C("CodCentro")}, {C("IdPlantilla")}, {C("Activo")}) " +
                        $"VALUES (?,?,?,?,?,?,?,?)",
                        new List<object>
                        {
                            codEje, regla.Orden, (regla.Nombre ?? "").Trim(), (int)regla.Que, (regla.Valor ?? "").Trim(),
                            (regla.CodCentro ?? "").Trim(), regla.IdPlantilla, regla.Activo
                        });

                    idRegla = ElUltimoNumeroQueHaDado(cn, tx);
                    if (idRegla <= 0)
                        throw new InvalidOperationException("La base de datos no ha devuelto el número de la regla nueva.");
                }
                else
                {
                    // An update needs an existing id, and ExigirUnaFila checks the affected-row
                    // count.
                    if (idRegla <= 0)
                        throw new InvalidOperationException("La regla no tiene número.");

                    ExigirUnaFila(EjecutarContandoEn(cn, tx,
                        $"UPDATE {C(TablaReglas)} SET {C("CodEje")} = ?, {C("Orden")} = ?, {C("Nombre")} = ?, {C("Que")} = ?, " +
                        $"{C("Valor")} = ?, {C("CodCentro")} = ?, {C("IdPlantilla")} = ?, {C("Activo")} = ? " +
                        $"WHERE {C("IdRegla")} = ?",
                        new List<object>
                        {
                            codEje, regla.Orden, (regla.Nombre ?? "").Trim(), (int)regla.Que, (regla.Valor ?? "").Trim(),
                            (regla.CodCentro ?? "").Trim(), regla.IdPlantilla, regla.Activo, idRegla
                        }),
                        "guardar la regla " + idRegla);
                }

                // Los destinos se rehacen enteros: así no quedan filas viejas de cuando la regla tenía otros.
                EjecutarContandoEn(cn, tx, $"DELETE FROM {C(TablaReglasDestinos)} WHERE {C("IdRegla")} = ?", new List<object> { idRegla });

                // Each extra destination is stored with its axis normalized and its centre code
                // trimmed.
                foreach (var otro in regla.OtrosDestinos)
                {
                    EjecutarContandoEn(cn, tx,
                        $"INSERT INTO {C(TablaReglasDestinos)} ({C("IdRegla")}, {C("CodEje")}, {C("CodCentro")}, {C("IdPlantilla")}) " +
                        $"VALUES (?,?,?,?)",
                        new List<object> { idRegla, ReglasEjesAnaliticos.ElEje(otro.CodEje), (otro.CodCentro ?? "").Trim(), otro.IdPlantilla });
                }

                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }

            // This runs only after a commit; on failure the exception leaves the method before
            // reaching it.
            OlvidarLasReglas();
            return idRegla;
        }

        /// <summary>
        /// Deletes the destinations and then the rule in one transaction, checking the affected-row
        /// count of the rule delete. Unlike templates, there is no in-use check here.
        /// </summary>
        public void BorrarRegla(int idRegla)
        {
            if (idRegla <= 0)
                throw new InvalidOperationException("La regla no tiene número.");

            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);

            using var tx = cn.BeginTransaction();
            try
            {
                EjecutarContandoEn(cn, tx, $"DELETE FROM {C(TablaReglasDestinos)} WHERE {C("IdRegla")} = ?", new List<object> { idRegla });
                ExigirUnaFila(EjecutarContandoEn(cn, tx, $"DELETE FROM {C(TablaReglas)} WHERE {C("IdRegla")} = ?", new List<object> { idRegla }),
                              "borrar la regla " + idRegla);
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }

            OlvidarLasReglas();
        }

        // ==================================================================
        //  Repartos periódicos.
        // ==================================================================

        public List<RepartoPeriodico> ObtenerRepartos()
        {
            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);

            if (!ExisteTabla(cn, TablaRepartos))
                return new List<RepartoPeriodico>();

            // Cuentas and Frecuencia are added to the SELECT only when the table has those
            // columns.
            string extras =
                (TieneColumna(cn, TablaRepartos, "Cuentas") ? ", " + C("Cuentas") : "") +
                (TieneColumna(cn, TablaRepartos, "Frecuencia") ? ", " + C("Frecuencia") : "");

            var lista = new List<RepartoPeriodico>();
            // Read with Leer on the plain connection, ordered by Orden and then IdDefinicion.
            foreach (var f in Leer(cn,
                $"SELECT {C("IdDefinicion")}, {C("CodEje")}, {C("Nombre")}, {C("CodCentroOrigen")}, {C("Orden")}, " +
                $"{C("Como")}, {C("IdPlantilla")}, {C("Activo")}{extras} FROM {C(TablaRepartos)} " +
                $"ORDER BY {C("Orden")}, {C("IdDefinicion")}", null))
            {
                lista.Add(new RepartoPeriodico
                {
                    IdDefinicion = AEntero(f, "IdDefinicion"),
                    CodEje = ATexto(f, "CodEje"),
                    Nombre = ATexto(f, "Nombre"),
                    CodCentroOrigen = ATexto(f, "CodCentroOrigen"),
                    Orden = AEntero(f, "Orden"),
                    Como = (ComoRepartePeriodico)AEntero(f, "Como"),
                    IdPlantilla = AEntero(f, "IdPlantilla"),
                    Activo = ASiONo(f, "Activo"),
                    Cuentas = ATexto(f, "Cuentas"),
                    Frecuencia = (FrecuenciaDelReparto)AEntero(f, "Frecuencia")
                });
            }

            return lista;
        }

        /// <summary>
        /// Opens and prepares its own connection, then hands off to the overload that takes a
        /// connection and a transaction.
        /// </summary>
        public List<LoQueTieneUnCentro> LoQueTienenLosCentros(DateTime desde, DateTime hasta, string codEje)
        {
            using var cn = _crearConexion();
            cn.Open();
            AsegurarTablas(cn);
            // The cast gives the null a type, so the overload that takes a DbTransaction is
            // chosen.
            return LoQueTienenLosCentros(cn, (DbTransaction)null, desde, hasta, codEje);
        }
    }
}
