using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// Copiar la configuración de análisis de otra empresa a la que está abierta.
    ///
    /// Antes de copiar se dice fila a fila qué se copia, qué ya está y se deja, y qué no se
    /// puede copiar y por qué. Los tramos de cuentas de fábrica que nadie ha tocado se dan
    /// por hechos y no se cuentan.
    /// </summary>
    public static class ReglasCopiarConfiguracion
    {
        /// <summary>
        /// Lo que se copiaría de la otra empresa, marcado fila a fila
        /// «SE COPIA / YA ESTÁ, SE DEJA / NO SE PUEDE».
        ///
        /// Van en orden: ejes, grupos, centros, plantillas, reglas, repartos y tramos, para que
        /// lo de delante ya cuente cuando lo de detrás lo necesita. Los grupos se repasan por
        /// niveles, tantas vueltas como hagan falta, hasta que una no deje ninguno nuevo.
        /// </summary>
        public static List<LoQueSeCopia> LoQueVaAPasar(ConfiguracionDeAnalitica origen,
            ConfiguracionDeAnalitica destino, QueSeQuiereCopiar quiere,
            IReadOnlyList<RangoDeCuentasAnaliticas> tramosDeFabrica)
        {
            var o = origen ?? new ConfiguracionDeAnalitica();
            var d = destino ?? new ConfiguracionDeAnalitica();
            var quiero = quiere ?? new QueSeQuiereCopiar();
            var fuera = new List<LoQueSeCopia>();
            var ci = StringComparer.OrdinalIgnoreCase;
            var ejesDelDestino = ReglasEjesAnaliticos.LosQueHay(d.Ejes);
            var ejes = new HashSet<string>(
                ejesDelDestino.Select(e => e.CodEje), ci);
            var ejesPorNombre = new HashSet<string>(
                ejesDelDestino.Select(e => e.Nombre.Trim()), ci);
            if (quiero.Centros || quiero.Plantillas || quiero.Reglas || quiero.Repartos)
            {
                // Todos menos el de fábrica («1»), que no se copia.
                foreach (var e in ReglasEjesAnaliticos.LosQueHay(o.Ejes).Where(e => !ci.Equals(e.CodEje, "1")))
                {
                    // The code match is checked first, so an axis that already exists never counts
                    // against the limit of 3 or against the name check.
                    if (ejes.Contains(e.CodEje))
                    {
                        fuera.Add(Fila(QueSeCopia.Eje, e.CodEje, e.Nombre, QuePasaAlCopiar.YaExiste, "", e));
                    }
                    else if (ejes.Count >= 3)
                    {
                        fuera.Add(Fila(QueSeCopia.Eje, e.CodEje, e.Nombre, QuePasaAlCopiar.NoSePuede,
                            string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.1", "La empresa abierta ya tiene {0} ejes, que es el máximo."), 3), e));
                    }
                    else if (ejesPorNombre.Contains(e.Nombre.Trim()))
                    {
                        fuera.Add(Fila(QueSeCopia.Eje, e.CodEje, e.Nombre, QuePasaAlCopiar.NoSePuede,
                            LanguageService.T("Analitica.Regla.CopiarConfiguracion.2", "En la empresa abierta ya hay otro eje que se llama así."), e));
                    }
                    else
                    {
                        // Each axis that will be copied is added here, so the limit of 3 and the
                        // name check also apply to the axes copied earlier in this loop. For
                        // example, with 2 axes already there, only the first new one fits.
                        ejes.Add(e.CodEje);
                        ejesPorNombre.Add(e.Nombre.Trim());
                        fuera.Add(Fila(QueSeCopia.Eje, e.CodEje, e.Nombre, QuePasaAlCopiar.SeCopia, "", e));
                    }
                }
            }
            // Lo que ya hay en la empresa abierta; cada cosa que se copia se añade aquí para
            // que lo que va detrás la encuentre.
            var grupos = new HashSet<string>(
                d.Grupos.Select(g => GrupoEnEje(g.CodEje, g.CodGrupo)), ci);
            // This maps each center code (trimmed, case-insensitive) to its type. It starts with
            // the open company's centers and takes in each copied one, and later steps use it to
            // check both that a center exists and what type it is.
            var tipoDe = new Dictionary<string, TipoDeCentro>(ci);
            foreach (var c in d.Centros) tipoDe[(c.CodCentro ?? "").Trim()] = c.Tipo;
            var plantillas = new HashSet<string>(
                d.Plantillas.Select(p => (p.CodPlantilla ?? "").Trim()), ci);

            // This returns an empty string when the axis is present (already there or being
            // copied), otherwise the reason text. Callers treat a non-empty result as «no se
            // puede».
            string EnElEje(string codEje)
            {
                if (ejes.Contains(ReglasEjesAnaliticos.ElEje(codEje))) return "";
                return string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.3", "Es del eje «{0}», que no está en la empresa abierta."), ReglasEjesAnaliticos.ElEje(codEje));
            }

            if (quiero.Centros)
            {
            // Grupos: una pasada por cada nivel de los que cuelgan de lo que ya está; los que
            // cuelgan de uno de otra pasada se quedan para la siguiente, y si una vuelta no
            // deja ninguno, el resto cuelga de algo que no existe y ahí paran.
            var pendientes = o.Grupos.Where(g => (g.CodGrupo ?? "").Trim().Length > 0).ToList();
            // The 64 cap bounds the passes even if parents form a cycle; the break below usually
            // ends it sooner, as soon as a pass adds nothing new.
            for (int tanda = 0; pendientes.Count > 0 && tanda < 64; tanda++)
            {
                var dentro = new List<GrupoDeCentros>();
                foreach (var g in pendientes)
                {
                    var cod = g.CodGrupo.Trim();
                    var grupoPadre = (g.GrupoPadre ?? "").Trim();
                    // El que ya está en la empresa abierta, con el mismo código en el mismo eje.
                    if (d.Grupos.Any(x => ci.Equals(GrupoEnEje(x.CodEje, x.CodGrupo), GrupoEnEje(g.CodEje, cod))))
                    {
                        fuera.Add(Fila(QueSeCopia.Grupo, cod, g.Nombre, QuePasaAlCopiar.YaExiste, "", g));
                        continue;
                    }
                    var porEje = EnElEje(g.CodEje);
                    if (porEje.Length > 0)
                    {
                        fuera.Add(Fila(QueSeCopia.Grupo, cod, g.Nombre, QuePasaAlCopiar.NoSePuede, porEje, g));
                    }
                    else if (grupoPadre.Length > 0 && !grupos.Contains(GrupoEnEje(g.CodEje, grupoPadre)))
                    {
                        // Su padre aún no está: se mira en la siguiente vuelta.
                        dentro.Add(g);
                    }
                    else
                    {
                        grupos.Add(GrupoEnEje(g.CodEje, cod));
                        fuera.Add(Fila(QueSeCopia.Grupo, cod, g.Nombre, QuePasaAlCopiar.SeCopia, "", g));
                    }
                }
                // No group in this pass found its parent, so nothing changed and another pass
                // would give the same result. The rest stay in pendientes and are marked as unable
                // to be copied just below.
                if (dentro.Count == pendientes.Count) break;
                pendientes = dentro;
            }
            // Lo que ha llegado a la última vuelta es porque nunca llegaría a colgar: cuelga de
            // un grupo que no está en ninguna de las dos.
            foreach (var g in pendientes.Where(g => !fuera.Any(f => f.Origen == g)))
            {
                fuera.Add(Fila(QueSeCopia.Grupo, g.CodGrupo.Trim(), g.Nombre, QuePasaAlCopiar.NoSePuede,
                    string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.4", "Cuelga de «{0}», que no está en ninguna de las dos empresas."), (g.GrupoPadre ?? "").Trim()), g));
            }

            // Los centros: su eje tiene que estar, y su grupo estar o copiarse.
            foreach (var c in o.Centros.Where(c => (c.CodCentro ?? "").Trim().Length > 0))
            {
                var cod = c.CodCentro.Trim();
                var grupoDelCentro = (c.CodGrupo ?? "").Trim();
                // Centers are matched by code alone, with no axis, unlike groups.
                if (d.Centros.Any(x => ci.Equals((x.CodCentro ?? "").Trim(), cod)))
                {
                    fuera.Add(Fila(QueSeCopia.Centro, cod, c.Nombre, QuePasaAlCopiar.YaExiste, "", c));
                    continue;
                }
                var porEje = EnElEje(c.CodEje);
                if (porEje.Length > 0)
                {
                    fuera.Add(Fila(QueSeCopia.Centro, cod, c.Nombre, QuePasaAlCopiar.NoSePuede, porEje, c));
                }
                else if (grupoDelCentro.Length > 0 && !grupos.Contains(GrupoEnEje(c.CodEje, grupoDelCentro)))
                {
                    fuera.Add(Fila(QueSeCopia.Centro, cod, c.Nombre, QuePasaAlCopiar.NoSePuede,
                        string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.5", "Su grupo «{0}» no se copia."), grupoDelCentro), c));
                }
                else
                {
                    tipoDe[cod] = c.Tipo;
                    fuera.Add(Fila(QueSeCopia.Centro, cod, c.Nombre, QuePasaAlCopiar.SeCopia, "", c));
                }
            }
            }

            if (quiero.Plantillas)
            {
            foreach (var p in o.Plantillas.Where(p => (p.CodPlantilla ?? "").Trim().Length > 0))
            {
                var cod = p.CodPlantilla.Trim();
                if (d.Plantillas.Any(x => ci.Equals((x.CodPlantilla ?? "").Trim(), cod)))
                {
                    fuera.Add(Fila(QueSeCopia.Plantilla, cod, p.Nombre, QuePasaAlCopiar.YaExiste, "", p));
                    continue;
                }
                var porEje = EnElEje(p.CodEje);
                if (porEje.Length > 0)
                {
                    fuera.Add(Fila(QueSeCopia.Plantilla, cod, p.Nombre, QuePasaAlCopiar.NoSePuede, porEje, p));
                    continue;
                }
                // Only the version with key 0 (the lines with no dates) allows a copy. A template
                // whose lines are all in dated versions is left to be copied by hand.
                if (!o.Lineas.TryGetValue((p.IdPlantilla, 0), out var lineas) || lineas.Count == 0)
                {
                    fuera.Add(Fila(QueSeCopia.Plantilla, cod, p.Nombre, QuePasaAlCopiar.NoSePuede,
                        LanguageService.T("Analitica.Regla.CopiarConfiguracion.6", "No tiene líneas sin fechas («la de siempre»): cópiala a mano."), p));
                    continue;
                }
                // Los centros a los que reparte, en cualquiera de sus versiones, tienen que
                // estar o copiarse.
                var faltan = o.Lineas.Where(kv => kv.Key.Item1 == p.IdPlantilla).SelectMany(kv => kv.Value)
                    .Select(l => (l.CodCentro ?? "").Trim())
                    .Where(cAqui => cAqui.Length > 0 && !tipoDe.ContainsKey(cAqui)).Distinct(ci).ToList();
                if (faltan.Count > 0)
                {
                    fuera.Add(Fila(QueSeCopia.Plantilla, cod, p.Nombre, QuePasaAlCopiar.NoSePuede,
                        string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.7", "Reparte a centros que no están: {0}."), string.Join(", ", faltan)), p));
                    continue;
                }
                plantillas.Add(cod);
                fuera.Add(Fila(QueSeCopia.Plantilla, cod, p.Nombre, QuePasaAlCopiar.SeCopia, "", p));
            }
            }

            // Las reglas: de las que mandan a una plantilla, solo las de una que se quede
            // (en casa o copiada), y de las que mandan a un centro, solo las de uno que se
            // quede.
            if (quiero.Reglas)
            {
            foreach (var r in o.Reglas)
            {
                var como = (r.Nombre ?? "").Trim().Length > 0
                    ? r.Nombre.Trim() : r.Que + " " + r.Valor;

                // Que estén todos sus destinos: el primero que no lo está le pone el porqué.
                if (d.Reglas.Any(x => ReglasEjesAnaliticos.EsDelEje(x.CodEje, r.CodEje) && x.Que == r.Que
                    && ci.Equals((x.Valor ?? "").Trim(), (r.Valor ?? "").Trim())))
                {
                    fuera.Add(Fila(QueSeCopia.Regla, como, r.Valor, QuePasaAlCopiar.YaExiste, "", r));
                    continue;
                }
                var faltanDestinos = "";
                foreach (var dest in ReglasImputacionAutomatica.LosDestinos(r))
                {
                    if (dest.IdPlantilla > 0)
                    {
                        var cod = PlantillaOrigen(o, dest.IdPlantilla);
                        // A null cod means the target id is not among the other company's
                        // templates. The message then shows an empty name.
                        if (cod == null || !plantillas.Contains(cod))
                            faltanDestinos = string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.8", "Manda a la plantilla «{0}», que no está en la empresa abierta."), cod);
                    }
                    else if (dest.CodCentro.Length > 0 && !tipoDe.ContainsKey(dest.CodCentro))
                    {
                        faltanDestinos = string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.9", "Manda al centro «{0}», que no está en la empresa abierta."), dest.CodCentro);
                    }
                    // The axis is only checked when the target itself passed. The loop stops at
                    // the first target with a problem, so that one gives the reason.
                    if (faltanDestinos.Length == 0) faltanDestinos = EnElEje(dest.CodEje);
                    if (faltanDestinos.Length > 0) break;
                }
                fuera.Add(Fila(QueSeCopia.Regla, como, r.Valor,
                    faltanDestinos.Length > 0 ? QuePasaAlCopiar.NoSePuede : QuePasaAlCopiar.SeCopia,
                    faltanDestinos, r));
            }
            }

            // Los repartos: su común tiene que estar y ser común, su plantilla estar o
            // copiarse, y no pisarse con uno de la empresa abierta.
            if (quiero.Repartos)
            {
            foreach (var r in o.Repartos)
            {
                var como = ReglasRepartosPeriodicos.ComoSeLlama(r);
                var origenR = (r.CodCentroOrigen ?? "").Trim();
                // El mismo reparto con las cuentas dichas de otra manera se queda siendo el
                // mismo (LasCuentasDe), así que quien ya lo tiene no hace falta ni que
                // exista el centro: por eso esta pregunta va antes de mirar al centro.
                var susCuentas = new HashSet<string>(ReglasRepartosPeriodicos.LasCuentasDe(r.Cuentas));
                // This is decided before the center checks, so a distribution the open company
                // already has shows as «ya está» even when its common center is missing. The set
                // comparison makes the same accounts in another order, or written differently,
                // count as equal.
                bool yaEsta = d.Repartos.Any(x => ci.Equals((x.CodCentroOrigen ?? "").Trim(), origenR)
                    && susCuentas.SetEquals(ReglasRepartosPeriodicos.LasCuentasDe(x.Cuentas)));
                string porQueNo = "";
                // En la empresa abierta es otro el que se pisaría, no el de esta fila, que
                // aún no existe.
                var isa = d.Repartos.FirstOrDefault(x => x.Activo && r.Activo
                    && ci.Equals((x.CodCentroOrigen ?? "").Trim(), origenR)
                    && ReglasRepartosPeriodicos.LoQueSePisa(x.Cuentas, r.Cuentas).Length > 0);
                if (!tipoDe.TryGetValue(origenR, out var tipo))
                    porQueNo = string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.10", "Su común «{0}» no está en la empresa abierta."), origenR);
                else if (tipo != TipoDeCentro.Comun)
                    porQueNo = string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.11", "En la empresa abierta «{0}» es un centro principal, y un principal no reparte."), origenR);
                else
                {
                    // For a distribution that doesn't use a template this stays empty, which is
                    // not null, so the template check below never fires for it.
                    var codPlantilla = r.Como == ComoRepartePeriodico.ConUnaPlantilla ? PlantillaOrigen(o, r.IdPlantilla) : "";
                    if (r.Como == ComoRepartePeriodico.ConUnaPlantilla && (codPlantilla == null || !plantillas.Contains(codPlantilla)))
                        porQueNo = LanguageService.T("Analitica.Regla.CopiarConfiguracion.12", "Reparte con una plantilla que no está en la empresa abierta.");
                    else if (isa != null)
                        porQueNo = string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.13", "Se pisaría con el reparto «{0}» de la empresa abierta."), ReglasRepartosPeriodicos.ComoSeLlama(isa));
                }
                // The axis check only fills in a reason when none of the earlier checks found one,
                // so the first reason found is the one shown.
                if (porQueNo.Length == 0) porQueNo = EnElEje(r.CodEje);
                fuera.Add(Fila(QueSeCopia.Reparto, como,
                    ReglasRepartosPeriodicos.ComoSeDiceLoQueHace(r, PlantillaOrigen(o, r.IdPlantilla) ?? ""),
                    yaEsta ? QuePasaAlCopiar.YaExiste : porQueNo.Length > 0 ? QuePasaAlCopiar.NoSePuede : QuePasaAlCopiar.SeCopia,
                    yaEsta ? "" : porQueNo, r));
            }
            }

            // Unos tramos de fábrica que nadie ha tocado no se cuentan.
            if (quiero.Tramos && o.Tramos.Count > 0 && !LosMismosTramos(o.Tramos, tramosDeFabrica))
            {
                // If the open company has ranges of its own that differ from the factory ones,
                // they are kept. The row then shows as existing, with a reason only when they also
                // differ from the ones in the other company.
                bool laFabricaDelDestino = d.Tramos.Count > 0
                    && !LosMismosTramos(d.Tramos, tramosDeFabrica);
                bool yaEsta = LosMismosTramos(o.Tramos, d.Tramos);
                string porQueNo = laFabricaDelDestino && !yaEsta
                    ? LanguageService.T("Analitica.Regla.CopiarConfiguracion.14", "La empresa abierta ya tiene sus propios tramos: no se tocan.")
                    : "";
                fuera.Add(Fila(QueSeCopia.Tramos, "",
                    string.Join(", ", o.Tramos.Select(t => t.Desde + "–" + t.Hasta)),
                    yaEsta || laFabricaDelDestino ? QuePasaAlCopiar.YaExiste : QuePasaAlCopiar.SeCopia,
                    porQueNo, o.Tramos));
            }

            return fuera;
        }

        /// <summary>El código de una plantilla de la otra empresa a partir de su id.</summary>
        private static string PlantillaOrigen(ConfiguracionDeAnalitica o, int idOrigen)
            => o.Plantillas.FirstOrDefault(p => p.IdPlantilla == idOrigen)?.CodPlantilla?.Trim();

        private static LoQueSeCopia Fila(QueSeCopia que, string codigo, string descripcion,
            QuePasaAlCopiar pasa, string porQueNo, object origen) => new()
        {
            Que = que,
            Codigo = codigo,
            Descripcion = (descripcion ?? "").Trim(),
            Pasa = pasa,
            PorQueNo = porQueNo,
            Origen = origen,
        };

        /// <summary>
        /// The ranges are compared as sorted lists of «desde|hasta|uso», so order is ignored but
        /// repeated ranges still count. Null lists and null items are treated as empty.
        /// </summary>
        public static bool LosMismosTramos(IEnumerable<RangoDeCuentasAnaliticas> a, IEnumerable<RangoDeCuentasAnaliticas> b)
            => Huellas(a).SequenceEqual(Huellas(b));

        /// <summary>El resumen de lo que va a pasar (o ha pasado) con las filas.</summary>
        public static string LoQueSeVaAHacer(IEnumerable<LoQueSeCopia> filas)
        {
            var lista = (filas ?? Enumerable.Empty<LoQueSeCopia>()).ToList();
            var queSeCopia = lista.Count(f => f.Pasa == QuePasaAlCopiar.SeCopia);
            var yaEsta = lista.Count(f => f.Pasa == QuePasaAlCopiar.YaExiste);
            var noSePuede = lista.Count(f => f.Pasa == QuePasaAlCopiar.NoSePuede);
            var copiado = lista.Count(f => f.Pasa == QuePasaAlCopiar.Copiado);
            var partes = new List<string>();
            if (noSePuede > 0) partes.Add(noSePuede + (noSePuede == 1 ? LanguageService.T("Analitica.Regla.CopiarConfiguracion.15", " cosa NO se puede copiar") : LanguageService.T("Analitica.Regla.CopiarConfiguracion.16", " cosas NO se pueden copiar")));
            if (copiado > 0) partes.Add(string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.17", "copiadas {0}"), copiado));
            if (queSeCopia > 0) partes.Add(string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.18", "se van a copiar {0}"), queSeCopia));
            if (yaEsta > 0) partes.Add(string.Format(LanguageService.T("Analitica.Regla.CopiarConfiguracion.19", "{0} ya están en la empresa abierta y se dejan como están"), yaEsta));
            if (partes.Count == 0) return LanguageService.T("Analitica.Regla.CopiarConfiguracion.20", "La otra empresa no tiene nada de eso que copiar.");
            // Only the first part is capitalised. The counts run in a fixed order: not possible,
            // copied, to be copied, already there.
            return char.ToUpperInvariant(partes[0][0]) + partes[0][1..]
                + (partes.Count > 1 ? "; " + string.Join("; ", partes.Skip(1)) : "") + ".";
        }

        public static string ComoSeDiceQuePasa(QuePasaAlCopiar p) => p switch
        {
            QuePasaAlCopiar.SeCopia => LanguageService.T("Analitica.Regla.CopiarConfiguracion.21", "se copia"),
            QuePasaAlCopiar.YaExiste => LanguageService.T("Analitica.Regla.CopiarConfiguracion.22", "ya está, se deja"),
            QuePasaAlCopiar.Copiado => LanguageService.T("Analitica.Regla.CopiarConfiguracion.23", "copiado"),
            _ => LanguageService.T("Analitica.Regla.CopiarConfiguracion.24", "NO SE COPIA"),
        };

        /// <summary>
        /// Copias sin el id de la otra empresa, que aquí no vale: la plantilla lleva el id
        /// nuevo que se le dé.
        /// </summary>
        public static PlantillaDeReparto CopiaDe(PlantillaDeReparto p, int idNuevo) => new()
        {
            IdPlantilla = idNuevo,
            CodPlantilla = p.CodPlantilla,
            Nombre = p.Nombre,
            CodEje = p.CodEje,
            Como = p.Como,
            Activo = p.Activo,
        };

        /// <summary>Una línea de plantilla, sin id ni de línea, ni de plantilla, ni de versión.</summary>
        public static LineaDePlantilla CopiaDe(LineaDePlantilla l) => new()
        {
            IdLinea = 0,
            IdPlantilla = 0,
            IdVersion = 0,
            Orden = l.Orden,
            CodCentro = l.CodCentro,
            Porcentaje = l.Porcentaje,
            Unidades = l.Unidades,
        };

        /// <summary>
        /// IdVersion 0 leaves the new id to whoever saves the record. It is linked to the new
        /// template through idPlantillaNueva.
        /// </summary>
        public static VersionDePlantilla CopiaDe(VersionDePlantilla v, int idPlantillaNueva) => new()
        {
            IdVersion = 0,
            IdPlantilla = idPlantillaNueva,
            Desde = v.Desde,
            Hasta = v.Hasta,
            Nombre = v.Nombre,
        };

        /// <summary>
        /// Regla copiada con la plantilla nueva. De sus otros destinos, los que mandan a una
        /// plantilla la cambian por la de esta empresa (o se quedan a 0 si no hay cómo).
        /// </summary>
        public static ReglaDeImputacion CopiaDe(ReglaDeImputacion r, int idPlantillaNueva, Func<int, int> laPlantillaAqui = null) => new()
        {
            IdRegla = 0,
            CodEje = r.CodEje,
            Orden = r.Orden,
            Nombre = r.Nombre,
            Que = r.Que,
            Valor = r.Valor,
            CodCentro = r.CodCentro,
            IdPlantilla = idPlantillaNueva,
            Activo = r.Activo,
            OtrosDestinos = (r.OtrosDestinos ?? new List<DestinoDeLaRegla>())
                .Where(d => d != null)
                .Select(d => new DestinoDeLaRegla
                {
                    CodEje = d.CodEje,
                    CodCentro = d.CodCentro,
                    IdPlantilla = d.IdPlantilla > 0 && laPlantillaAqui != null ? laPlantillaAqui(d.IdPlantilla) : 0,
                })
                .ToList(),
        };

        /// <summary>
        /// The account text is copied as it is. Only the ids are reset, and the template is
        /// replaced by the new one.
        /// </summary>
        public static RepartoPeriodico CopiaDe(RepartoPeriodico r, int idPlantillaNueva) => new()
        {
            IdDefinicion = 0,
            CodEje = r.CodEje,
            Nombre = r.Nombre,
            CodCentroOrigen = r.CodCentroOrigen,
            Orden = r.Orden,
            Como = r.Como,
            IdPlantilla = idPlantillaNueva,
            Activo = r.Activo,
            Cuentas = r.Cuentas,
            Frecuencia = r.Frecuencia,
        };

        /// <summary>La clave de un grupo en su eje, para saber si uno de la otra cuelga de uno que ya está.</summary>
        internal static string GrupoEnEje(string eje, string cod) => ReglasEjesAnaliticos.ElEje(eje) + "|" + (cod ?? "").Trim();

        /// <summary>
        /// Los tramos dichos de forma que da igual en qué orden estén: el origen ordenado de
        /// otra manera que el destino sigue siendo lo mismo.
        /// </summary>
        internal static List<string> Huellas(IEnumerable<RangoDeCuentasAnaliticas> x)
            => (x ?? Enumerable.Empty<RangoDeCuentasAnaliticas>())
                .Where(t => t != null)
                .Select(t => (t.Desde ?? "").Trim() + "|" + (t.Hasta ?? "").Trim() + "|" + ((int)t.Uso))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
    }
}
