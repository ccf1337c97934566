using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// ARRANCAR LA ANALÍTICA CON LO YA CONTABILIZADO. Los apuntes que se grabaron antes de que
    /// existiera el módulo no traen su parte de analítica. Aquí se decide lo que se les
    /// imputaría: un centro por sección (código `SEC` y la sección) y, por cuenta, el centro que
    /// más aparece en lo que ya está imputado.
    ///
    /// Cada apunte se imputa entero a un solo centro, así que lo imputado suma lo mismo que el
    /// apunte.
    ///
    /// Y NO SE PISA NADA. Solo se tocan los apuntes que no tienen nada imputado y tienen importe;
    /// lo que ya tiene una imputación queda tal cual, y por eso se puede volver a pasar sin
    /// duplicar nada.
    /// </summary>
    public static class ReglasArranqueDeAnalitica
    {
        /// <summary>Las veces mínimas que aparece una cuenta con un centro para que se dé por buena, y
        /// la confianza mínima con la que se aplica.</summary>
        public const int VecesMinimas = 3;
        /// <summary>
        /// The threshold sits just under two thirds, so exactly 2 of 3 occurrences (about 0.667)
        /// reaches it, while 3 of 5 (0.6) does not.
        /// </summary>
        public static readonly decimal ConfianzaMinima = 0.66m;

        /// <summary>El código del centro que se crea para una sección: `SEC` y la sección en
        /// mayúsculas.</summary>
        public static string CodigoDeCentroDeUnaSeccion(string seccion)
        {
            // A null or blank section gives an empty code, and every caller here treats an empty
            // code as "no centre".
            var s = (seccion ?? "").Trim();
            // Section "a1" gives "SECA1"; the upper-casing pairs with the case-insensitive
            // comparisons used to match existing centres.
            return s.Length == 0 ? "" : "SEC" + s.ToUpperInvariant();
        }

        /// <summary>
        /// El nombre del centro: el que tenga la sección, si lo tiene. Si no, sale solo
        /// «Sección X».
        /// </summary>
        public static string NombreDeCentroDeUnaSeccion(string seccion, string? nombreDeLaSeccion)
        {
            // A name that is only spaces counts as no name and falls back to the section text.
            var nombre = (nombreDeLaSeccion ?? "").Trim();
            if (nombre.Length > 0) return nombre;
            var s = (seccion ?? "").Trim();
            return s.Length == 0 ? "" : string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.ArranqueDeAnalitica.1", "Sección {0}"), s);
        }

        /// <summary>
        /// Qué centros habría que crear para poner en marcha la analítica: uno por cada sección
        /// de los apuntes pendientes, con el nombre de la tabla de secciones y marcando los que
        /// ya estaban.
        /// </summary>
        public static List<CentroQueSeCrea> CentrosDesdeLasSecciones(
            IEnumerable<ApunteConAnalitica> pendientes,
            IReadOnlyDictionary<string, string>? nombresDeLasSecciones,
            IEnumerable<CentroDeCoste> losQueYaHay)
        {
            // Existing codes are trimmed and compared ignoring case, so "seca1 " is found as
            // "SECA1" and the centre is flagged as already there.
            var yaHay = new HashSet<string>(
                (losQueYaHay ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null).Select(c => (c.CodCentro ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);

            // The key is the centre code, not the raw section, so sections that differ only in
            // case or spaces land in one centre.
            var porSeccion = new Dictionary<string, (string Seccion, int Apuntes, decimal Importe)>(StringComparer.OrdinalIgnoreCase);
            // Only untouched entries with an amount count, so the centre counts and totals match
            // what will actually be allocated.
            foreach (var a in LosQueSePuedenTocar(pendientes))
            {
                var s = (a.SeccionTexto ?? "").Trim();
                var cod = CodigoDeCentroDeUnaSeccion(s);
                // Entries without a section give no centre and are left out of the counts.
                if (cod.Length == 0) continue;
                // The first section text seen for a code is kept, and that is the one used to look
                // up the name.
                var estaba = porSeccion.TryGetValue(cod, out var e) ? e : (s, 0, 0m);
                porSeccion[cod] = (s, estaba.Item2 + 1, estaba.Item3 + a.Importe);
            }

            // Sorting by code makes the list stable whatever order the entries arrive in.
            return porSeccion.Select(kv => new CentroQueSeCrea
            {
                CodCentro = kv.Key,
                Nombre = NombreDeCentroDeUnaSeccion(kv.Value.Seccion,
                    nombresDeLasSecciones != null && nombresDeLasSecciones.TryGetValue(kv.Value.Seccion, out var n) ? n : null),
                DeQueSeccion = kv.Value.Seccion,
                Apuntes = kv.Value.Apuntes,
                Importe = kv.Value.Importe,
                YaEstaba = yaHay.Contains(kv.Key),
            }).OrderBy(c => c.CodCentro, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ── Los apuntes ───────────────────────────────────────────────────────────────────
        /// <summary>
        /// Los que se pueden tocar: los que no tienen nada imputado y tienen importe. Un apunte
        /// a cero no tiene nada que repartir.
        /// </summary>
        public static List<ApunteConAnalitica> LosQueSePuedenTocar(IEnumerable<ApunteConAnalitica> apuntes)
        {
            // An entry with anything allocated, even a partial amount, is skipped; this is what
            // lets a second run add nothing.
            return (apuntes ?? Enumerable.Empty<ApunteConAnalitica>())
                .Where(a => a != null && a.Imputado == 0m && a.Importe != 0)
                .ToList();
        }

        /// <summary>
        /// Lo que se imputaría a un apunte: su importe, entero, al centro que se ha decidido.
        /// Sin centro no se imputa nada.
        /// </summary>
        public static List<ImputacionAnalitica> LoQueSeImputa(decimal importeDelApunte, string codCentro, string? codEje, OrigenDeLaImputacion origen)
        {
            // A blank centre gives an empty list, so the caller allocates nothing rather than
            // writing to an empty code.
            var cod = (codCentro ?? "").Trim();
            if (cod.Length == 0) return new List<ImputacionAnalitica>();
            // A single line at 100% puts the whole amount on one centre, so the allocation adds up
            // to the entry.
            return ReglasAnalitica.Repartir(importeDelApunte,
                new List<LineaDeReparto> { new LineaDeReparto { CodEje = codEje, CodCentro = cod, Porcentaje = 100m } },
                origen);
        }

        /// <summary>
        /// Qué centro irá a cada cuenta, mirando lo que ya hay imputado. Se propone el que más
        /// aparece en la cuenta, con las veces que salió y de cuántas.
        ///
        /// `Pendientes` y `ImportePendiente` son lo que se arreglaría con esa regla. Una cuenta
        /// sin nada pendiente no da propuesta.
        /// </summary>
        public static List<PropuestaPorCuenta> PropuestasPorCuenta(
            IEnumerable<ImputacionConSuApunte> loQueYaHay,
            IEnumerable<ApunteConAnalitica> pendientes)
        {
            // Counts are kept per account and per centre, both ignoring case and trimmed, so "A1"
            // and "a1 " count together.
            var veces = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in loQueYaHay ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (i == null) continue;
                var cuenta = (i.CodCuenta ?? "").Trim();
                var centro = (i.CodCentro ?? "").Trim();
                // Allocations without an account or a centre cannot support a proposal and are
                // ignored.
                if (cuenta.Length == 0 || centro.Length == 0) continue;
                if (!veces.TryGetValue(cuenta, out var porCuenta)) veces[cuenta] = porCuenta = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                porCuenta[centro] = porCuenta.TryGetValue(centro, out var x) ? x + 1 : 1;
            }

            var faltan = new Dictionary<string, (int Apuntes, decimal Importe)>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in LosQueSePuedenTocar(pendientes))
            {
                var cuenta = (a.CodCuenta ?? "").Trim();
                if (cuenta.Length == 0) continue;
                faltan.TryGetValue(cuenta, out var f);
                faltan[cuenta] = (f.Apuntes + 1, f.Importe + a.Importe);
            }

            var propuestas = new List<PropuestaPorCuenta>();
            // Only accounts that already have allocations can propose a centre; a pending account
            // with no history gets none.
            foreach (var (cuenta, porCuenta) in veces)
            {
                if (!faltan.TryGetValue(cuenta, out var f) || f.Apuntes == 0) continue;
                // On a tie in count, the centre that sorts first by code wins, so the proposal
                // does not depend on dictionary order.
                var mejor = porCuenta.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).First();
                propuestas.Add(new PropuestaPorCuenta
                {
                    CodCuenta = cuenta,
                    CodCentro = mejor.Key,
                    Veces = mejor.Value,
                    DeCuantas = porCuenta.Values.Sum(),
                    Pendientes = f.Apuntes,
                    ImportePendiente = f.Importe,
                });
            }
            // The largest pending amounts come first, whatever their sign; the account code then
            // breaks ties.
            return propuestas.OrderByDescending(p => Math.Abs(p.ImportePendiente)).ThenBy(p => p.CodCuenta, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Lo que vale para tocar de verdad: centro con código, las veces mínimas, la
        /// confianza mínima y algo pendiente.</summary>
        public static bool SePuedeAplicar(PropuestaPorCuenta? propuesta)
        {
            // Every condition must hold, for example 3 of 4 (0.75) with pending entries passes,
            // but 2 of 2 fails the minimum count.
            return propuesta != null
                && (propuesta.CodCentro ?? "").Trim().Length > 0
                && propuesta.Veces >= VecesMinimas
                && propuesta.Confianza >= ConfianzaMinima
                && propuesta.Pendientes > 0;
        }

        public static string LasPruebas(PropuestaPorCuenta? propuesta)
        {
            if (propuesta == null) return "";
            // El porcentaje se redondea a la unidad.
            var porQueno = Math.Round(propuesta.Confianza * 100m, 0, MidpointRounding.AwayFromZero);
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.ArranqueDeAnalitica.2", "{0} de {1} ({2} %)"),
                propuesta.Veces.ToString(CultureInfo.CurrentCulture),
                propuesta.DeCuantas.ToString(CultureInfo.CurrentCulture),
                porQueno.ToString("0", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// The amount is shown without its sign and with two decimals.
        /// </summary>
        public static string LoQueSeVaAHacer(int centrosNuevos, int apuntes, decimal importe)
        {
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.ArranqueDeAnalitica.3", "Se van a crear {0} centro(s) y a imputar {1} apunte(s), {2} €. Solo se tocan los apuntes que no tienen nada imputado, y se puede volver a pasar sin duplicar nada."),
                centrosNuevos, apuntes, Math.Abs(importe).ToString("N2", CultureInfo.CurrentCulture));
        }
    }
}
