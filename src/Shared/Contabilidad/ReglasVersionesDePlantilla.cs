using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    // Las reglas de las versiones de una plantilla de distribución, como funciones puras sobre
    // datos: qué versión vale cada día y que no haya dos versiones vigentes a la vez.
    //
    // Las fechas se comparan por días enteros, sin la hora.
    public static partial class ReglasVersionesDePlantilla
    {
        /// <summary>
        /// IdVersion of the default version, the one without dates that applies when no dated
        /// version covers the day.
        /// </summary>
        public const int LaDeSiempre = 0;

        /// <summary>
        /// The day picked on ties: among the non-default versions that cover the day, the shortest
        /// closed range wins, and the lower IdVersion breaks a tie. A version open at either end
        /// sorts after every closed one. The default version is the answer only when nothing else
        /// covers the day. For example, on 17 Jan a version running 1–31 Jan (30 days) loses to one
        /// running 15–20 Jan (5 days). The result is null when nothing covers the day and there is
        /// no default version.
        /// </summary>
        public static VersionDePlantilla LaVigenteEn(IEnumerable<VersionDePlantilla> versiones, DateTime fecha)
        {
            DateTime dia = fecha.Date;
            var lista = (from v in versiones ?? Enumerable.Empty<VersionDePlantilla>() where v != null select v).ToList();
            // The default version is left out here even though Cubre would accept it. Without
            // this, a dateless default would count as covering every day and could beat an
            // open-ended dated version by IdVersion.
            List<VersionDePlantilla> ganadoras = (from v in lista
                                                  where v.IdVersion != LaDeSiempre && Cubre(v, dia)
                                                  orderby LoQueDura(v), v.IdVersion
                                                  select v).ToList();
            if (ganadoras.Count > 0) return ganadoras[0];
            return lista.FirstOrDefault(v => v.IdVersion == LaDeSiempre);
        }

        /// <summary>
        /// Both ends are inclusive, and a missing date leaves that side unbounded.
        /// </summary>
        public static bool Cubre(VersionDePlantilla version, DateTime fecha)
        {
            if (version == null) return false;
            DateTime dia = fecha.Date;
            if (version.Desde.HasValue && dia < version.Desde.Value.Date) return false;
            if (version.Hasta.HasValue && dia > version.Hasta.Value.Date) return false;
            return true;
        }

        // Una vigencia abierta por algún lado dura para siempre; entre las cerradas, la más
        // acotada es la más corta.
        private static long LoQueDura(VersionDePlantilla v)
        {
            // long.MaxValue pushes half-open versions behind every closed one in LaVigenteEn's
            // ordering.
            if (v.Desde == null || v.Hasta == null) return long.MaxValue;
            // Whole days between the two dates. For example, 1 Mar to 31 Mar gives 30, so a
            // one-day version gives 0.
            return (v.Hasta.Value.Date - v.Desde.Value.Date).Days;
        }

        // ---- Por qué no se puede guardar, con todas sus letras. "" si cabe.
        public static string PorQueNoSePuedeGuardar(VersionDePlantilla laQueSeGuarda, IEnumerable<VersionDePlantilla> lasQueHay)
        {
            // The checks run in a fixed order: nothing to save, no dates, reversed range, then
            // overlap. Only the first failing rule is reported.
            if (laQueSeGuarda == null)
                return LanguageService.T("Analitica.Regla.VersionesDePlantilla.1", "No hay ninguna versión que guardar.");
            if (laQueSeGuarda.Desde == null && laQueSeGuarda.Hasta == null)
                return LanguageService.T("Analitica.Regla.VersionesDePlantilla.2", "Una versión necesita al menos una de las dos fechas. Sin ninguna valdría siempre, y eso ya lo hace la plantilla tal cual, sin versiones.");
            if (laQueSeGuarda.Desde != null && laQueSeGuarda.Hasta != null && laQueSeGuarda.Hasta.Value.Date < laQueSeGuarda.Desde.Value.Date)
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.VersionesDePlantilla.3", "La vigencia va del {0} al {1}, o sea al revés: así no cubre ningún día y la versión no se usaría nunca."),
                    ComoSeDiceElDia(laQueSeGuarda.Desde.Value), ComoSeDiceElDia(laQueSeGuarda.Hasta.Value));

            foreach (var otra in lasQueHay ?? Enumerable.Empty<VersionDePlantilla>())
            {
                if (otra == null) continue;
                // Skipping the same IdVersion lets an edited version be saved over its stored copy
                // without clashing with itself.
                if (otra.IdVersion == laQueSeGuarda.IdVersion) continue;
                // La de siempre no tiene vigencia y no se cruza con nada.
                if (otra.IdVersion == LaDeSiempre) continue;
                // Versions of other templates never compete, so their dates are ignored.
                if (otra.IdPlantilla != laQueSeGuarda.IdPlantilla) continue;
                if (!SeSolapan(laQueSeGuarda, otra)) continue;
                // Only the first overlapping version found is named, in the order the caller
                // passed them.
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.VersionesDePlantilla.4", "Esta vigencia se solapa con la versión «{0}». Con dos versiones vigentes el mismo día, el reparto usaría una de las dos sin que nadie lo haya decidido — y podría cambiar de un día para otro. Ajusta las fechas de una de las dos."),
                    ComoSeLlama(otra));
            }

            return "";
        }

        /// <summary>
        /// An empty reason is the only signal that saving is allowed.
        /// </summary>
        public static bool SePuedeGuardar(VersionDePlantilla laQueSeGuarda, IEnumerable<VersionDePlantilla> lasQueHay)
        {
            return PorQueNoSePuedeGuardar(laQueSeGuarda, lasQueHay).Length == 0;
        }

        /// <summary>
        /// The ends are inclusive, so a version ending 10 Jan and another starting 10 Jan overlap.
        /// A missing date counts as MinValue or MaxValue, so two versions open on the same side
        /// always overlap.
        /// </summary>
        public static bool SeSolapan(VersionDePlantilla a, VersionDePlantilla b)
        {
            if (a == null || b == null) return false;
            DateTime da = a.Desde == null ? DateTime.MinValue : a.Desde.Value.Date;
            DateTime ha = a.Hasta == null ? DateTime.MaxValue : a.Hasta.Value.Date;
            DateTime db = b.Desde == null ? DateTime.MinValue : b.Desde.Value.Date;
            DateTime hb = b.Hasta == null ? DateTime.MaxValue : b.Hasta.Value.Date;
            return da <= hb && db <= ha;
        }

        // ---- Los agujeros del calendario: los días dentro de su rango en que ninguna versión vale.
        //
        // La de siempre (sin las dos fechas) vale cualquier día, y con una delante ya no hay nada
        // que señalar. Se señala lo demás, porque esos días no se va a repartir nada.
        //
        // No se comparan los porcentajes de dos versiones para ver si coinciden, y no se avisa
        // de nada más.
        public static List<HuecoDeVigencia> LosHuecos(IEnumerable<VersionDePlantilla> versiones)
        {
            // This is a sweep over the dated versions sorted by start. cubiertoHasta holds the
            // latest end seen so far, and a gap is the stretch between that day + 1 and the next
            // start − 1. For example, 1–10 Jan and 15–20 Jan give a gap of 11–14 Jan plus an open
            // gap from 21 Jan. Days before the earliest start are never reported.
            var huecos = new List<HuecoDeVigencia>();
            var lista = (versiones ?? Enumerable.Empty<VersionDePlantilla>()).Where(v => v != null).ToList();
            if (lista.Count == 0) return huecos;
            // La de siempre cubre todos los días por sí sola. No hay hueco que contar.
            if (lista.Any(v => v.IdVersion == LaDeSiempre)) return huecos;

            var vigentes = lista.Where(v => v.Desde != null || v.Hasta != null)
                                .OrderBy(v => v.Desde == null ? DateTime.MinValue : v.Desde.Value.Date)
                                .ThenBy(v => v.Hasta == null ? DateTime.MaxValue : v.Hasta.Value.Date)
                                .ToList();
            // This is reached only when every version lacks both dates and none is the default
            // version.
            if (vigentes.Count == 0) return huecos;

            // If the earliest version has no end, every later day is covered, so no gap can
            // follow.
            DateTime? cubiertoHasta = vigentes[0].Hasta == null ? (DateTime?)null : vigentes[0].Hasta.Value.Date;
            for (int i = 1; i < vigentes.Count; i++)
            {
                if (cubiertoHasta == null) break;
                DateTime desde = vigentes[i].Desde == null ? DateTime.MinValue : vigentes[i].Desde.Value.Date;
                DateTime hasta = cubiertoHasta.Value.AddDays(1);
                if (desde > hasta) huecos.Add(new HuecoDeVigencia { Desde = hasta, Hasta = desde.AddDays(-1) });
                // An open end covers everything after it, so the sweep stops and no trailing gap
                // is added.
                if (vigentes[i].Hasta == null) { cubiertoHasta = null; break; }
                DateTime h = vigentes[i].Hasta.Value.Date;
                // The end is kept as the maximum, so a version nested inside an earlier longer one
                // does not shorten the covered stretch.
                if (h > cubiertoHasta.Value) cubiertoHasta = h;
            }
            // A trailing open gap always exists unless some version has no end.
            if (cubiertoHasta != null)
                huecos.Add(new HuecoDeVigencia { Desde = cubiertoHasta.Value.AddDays(1), Hasta = null });
            return huecos;
        }

        public static string ElAvisoDeLosHuecos(IEnumerable<VersionDePlantilla> versiones)
        {
            var huecos = LosHuecos(versiones);
            // An empty string means there is nothing to warn about, and callers test its Length.
            if (huecos.Count == 0) return "";
            var trozos = huecos.Select(h => h.Hasta == null
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.VersionesDePlantilla.6", "desde el {0}"), ComoSeDiceElDia(h.Desde))
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.VersionesDePlantilla.5", "del {0} al {1}"), ComoSeDiceElDia(h.Desde), ComoSeDiceElDia(h.Hasta.Value))).ToList();
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.VersionesDePlantilla.7", "{0}{1}. Los apuntes de esas fechas no se van a repartir con esta plantilla."),
                huecos.Count == 1 ? LanguageService.T("Analitica.Regla.VersionesDePlantilla.8", "Hay un periodo sin ninguna versión vigente: ") : string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.VersionesDePlantilla.9", "Hay {0} periodos sin ninguna versión vigente: "), huecos.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)),
                string.Join("; ", trozos));
        }

        // ---- Por qué no se puede usar una plantilla para un día, con todas sus letras.
        // "" si la plantilla sirve ese día.
        public static string PorQueNoSePuedeUsarEn(IEnumerable<VersionDePlantilla> versiones, DateTime fecha, string comoSeLlamaLaPlantilla)
        {
            if (LaVigenteEn(versiones, fecha) != null) return "";
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.VersionesDePlantilla.10", "La plantilla «{0}» no tiene ninguna versión vigente el {1}, así que no se puede repartir con ella ese día. Ponle una versión que cubra esa fecha, o quítale las fechas a la que ya tiene para que valga siempre."),
                (comoSeLlamaLaPlantilla ?? "").Trim(),
                ComoSeDiceElDia(fecha));
        }

        // ---- El periodo del repartir abarca más de una versión. Letras de mensaje o "".
        //
        // No se parte el reparto solo: se avisa y se pide repartir el periodo en dos pasadas,
        // una por versión.
        public static string ElPeriodoCaeEnDosVersiones(IEnumerable<VersionDePlantilla> versiones, DateTime desde, DateTime hasta, string comoSeLlamaLaPlantilla)
        {
            // Only the first and last day of the period are compared. If either end has no
            // version, this returns "" and leaves that case to PorQueNoSePuedeUsarEn.
            VersionDePlantilla laDeEntonces = LaVigenteEn(versiones, desde);
            VersionDePlantilla laDespues = LaVigenteEn(versiones, hasta);
            if (laDeEntonces == null || laDespues == null) return "";
            // Both ends resolving to the same IdVersion counts as a single version for the whole
            // period.
            if (laDeEntonces.IdVersion == laDespues.IdVersion) return "";
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.VersionesDePlantilla.11", "El periodo del {0} al {1} cae en dos versiones de la plantilla «{2}»: el {3} vale «{4}» y el {5} vale «{6}». Con un reparto de una pasada, la mitad del periodo se repartiría con unos porcentajes y la otra mitad no — y las dos opciones son razonables, así que no se elige una por ti. Reparte el periodo en dos pasadas, una por versión."),
                ComoSeDiceElDia(desde), ComoSeDiceElDia(hasta), (comoSeLlamaLaPlantilla ?? "").Trim(),
                ComoSeDiceElDia(desde), ComoSeLlama(laDeEntonces), ComoSeDiceElDia(hasta), ComoSeLlama(laDespues));
        }

        // ---- Como se llama una versión: su nombre, o su vigencia dicha en humano. ----

        public static string ComoSeLlama(VersionDePlantilla version)
        {
            if (version == null) return "";
            string nombre = (version.Nombre ?? "").Trim();
            if (nombre.Length > 0) return nombre;
            return ComoSeDiceLaVigencia(version);
        }

        // La vigencia dicha en humano: "siempre", "desde el ...", "hasta el ..." o "del ... al ...".
        public static string ComoSeDiceLaVigencia(VersionDePlantilla version)
        {
            if (version == null) return "";
            if (version.Desde == null && version.Hasta == null)
                return LanguageService.T("Analitica.Regla.VersionesDePlantilla.Siempre", "siempre");
            if (version.Hasta == null)
                return string.Format(LanguageService.T("Analitica.Regla.VersionesDePlantilla.Desde", "desde el {0}"), ComoSeDiceElDia(version.Desde!.Value));
            if (version.Desde == null)
                return string.Format(LanguageService.T("Analitica.Regla.VersionesDePlantilla.Hasta", "hasta el {0}"), ComoSeDiceElDia(version.Hasta.Value));
            return string.Format(LanguageService.T("Analitica.Regla.VersionesDePlantilla.DelAl", "del {0} al {1}"), ComoSeDiceElDia(version.Desde.Value), ComoSeDiceElDia(version.Hasta.Value));
        }

        // El día entero, sin la hora.
        public static string ComoSeDiceElDia(DateTime dia)
        {
            // The pattern is fixed, so the order of day and month does not follow the culture;
            // only the digits and separators can.
            return dia.Date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Order for display: dated versions first by start, then by end, then by IdVersion. The
        /// default version always goes last.
        /// </summary>
        public static List<VersionDePlantilla> ComoSeOrdenan(IEnumerable<VersionDePlantilla> versiones)
        {
            return (from v in versiones ?? Enumerable.Empty<VersionDePlantilla>()
                    where v != null
                    orderby v.IdVersion == LaDeSiempre ? 1 : 0,
                            v.Desde == null ? DateTime.MinValue : v.Desde.Value.Date,
                            v.Hasta == null ? DateTime.MaxValue : v.Hasta.Value.Date,
                            v.IdVersion
                    select v).ToList();
        }

        // ---- Lo que avisa el botón de borrar una versión. ----

        // La de siempre no tiene vigencia y es la que vale cuando ninguna otra cubre el día.
        // Para las demás se avisa además de los días que quedarían sin ninguna versión vigente.
        public static string LoQuePasaSiSeBorra(VersionDePlantilla version, IEnumerable<VersionDePlantilla> lasQueHay)
        {
            if (version == null) return "";
            if (version.IdVersion == LaDeSiempre)
                return LanguageService.T("Analitica.Regla.VersionesDePlantilla.17", "Esa es la versión de toda la vida, la que vale cuando ninguna otra cubre el día. Si se queda sin líneas, los apuntes de las fechas que no cubra ninguna versión dejarán de repartirse con esta plantilla.");
            // Gaps are computed over the versions that would remain without this one. If a default
            // version remains, LosHuecos finds nothing and only the plain message is shown.
            string avisoDeLosHuecos = ElAvisoDeLosHuecos((lasQueHay ?? Enumerable.Empty<VersionDePlantilla>()).Where(v => v != null && v.IdVersion != version.IdVersion));
            string mensaje = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.VersionesDePlantilla.18", "Se borra la versión «{0}» y sus líneas. Lo que ya se repartió con ella no se toca."),
                ComoSeLlama(version));
            return avisoDeLosHuecos.Length == 0 ? mensaje : mensaje + " " + avisoDeLosHuecos;
        }

        // ---- La que se usaría un día, o avisa de que ninguna sirve para ese día. ----

        public static string LaQueSeUsariaEn(IEnumerable<VersionDePlantilla> versiones, DateTime fecha)
        {
            VersionDePlantilla vigente = LaVigenteEn(versiones, fecha);
            if (vigente == null)
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.VersionesDePlantilla.19", "El {0} no hay ninguna versión vigente: los apuntes de ese día no se reparten con esta plantilla."),
                    ComoSeDiceElDia(fecha));
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.VersionesDePlantilla.20", "El {0} se usa la versión «{1}»{2}"),
                ComoSeDiceElDia(fecha), ComoSeLlama(vigente),
                vigente.IdVersion == LaDeSiempre ? LanguageService.T("Analitica.Regla.VersionesDePlantilla.21", ", que es la que vale cuando ninguna otra cubre el día.") : ".");
        }
    }
}
