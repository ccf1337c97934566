using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// El · Probar · de la sección de analítica: dada una línea inventada, decir a qué
    /// centro iría la analítica en cada eje, escalón por escalón.
    ///
    /// Usa las mismas funciones con las que se contabiliza, para que lo que se enseña
    /// sea exactamente lo que pasará, y no una aproximación.
    ///
    /// Todo son funciones puras sobre datos que se le dan: no toca la base de datos.
    /// Los controladores le traen la tabla de reglas activas y los centros, y enseña el
    /// resultado. Así se puede probar entera sin nada enchufado.
    /// </summary>
    public sealed class LoQueSePrueba
    {
        /// <summary>Subcuenta de la línea.</summary>
        public string Cuenta { get; init; } = "";
        /// <summary>Cliente o proveedor (optativo).</summary>
        public string CodTercero { get; init; } = "";
        /// <summary>Artículo: solo lo mira la factura.</summary>
        public string CodArticulo { get; init; } = "";
        /// <summary>Concepto: el texto de la línea.</summary>
        public string Concepto { get; init; } = "";
        /// <summary>
        /// Sección de la línea. Solo la mira el asiento. Vacía = ninguna regla de sección encaja.
        /// </summary>
        public string Seccion { get; init; } = "";
    }

    public sealed class LoQueSabeElPrograma
    {
        /// <summary>
        /// Centro que la ficha del cliente o proveedor lleva de serie. Vacío si
        /// el tercero no trae.
        /// </summary>
        public string CentroDelTercero { get; init; } = "";
        /// <summary>Igual, con la hoja del artículo.</summary>
        public string CentroDelArticulo { get; init; } = "";
        /// <summary>Igual, con la subcuenta.</summary>
        public string CentroDeLaSubcuenta { get; init; } = "";

        /// <summary>Si el tercero existe.</summary>
        public bool ExisteElTercero { get; init; } = true;
        /// <summary>Si el artículo existe.</summary>
        public bool ExisteElArticulo { get; init; } = true;
        /// <summary>Si la subcuenta existe.</summary>
        public bool ExisteLaSubcuenta { get; init; } = true;

        /// <summary>
        /// Las REGLAS DE IMPUTACIÓN activas (<see cref="ReglasImputacionAutomatica"/>).
        /// </summary>
        public List<ReglaDeImputacion> Reglas { get; init; } = new List<ReglaDeImputacion>();

        /// <summary>
        /// Los ids de las plantillas que TIENEN líneas. Una plantilla vacía no reparte
        /// nada y la línea sigue bajando.
        /// </summary>
        public ICollection<int> PlantillasConLineas { get; init; } = new HashSet<int>();

        /// <summary>
        /// Los TRAMOS DE CUENTA activos (<see cref="ReglasAnalitica"/>). Deciden si una
        /// subcuenta lleva analítica o no.
        /// </summary>
        public List<RangoDeCuentasAnaliticas> Tramos { get; init; } = new List<RangoDeCuentasAnaliticas>();

        /// <summary>
        /// Los TIPOS DE APUNTE excluidos (los que NO llevan analítica).
        /// </summary>
        public List<string> TiposExcluidos { get; init; } = new List<string>();

        /// <summary>
        /// Los ejes: la lista de ejes y a qué eje es de cada centro.
        /// </summary>
        public LoQueSeSabeDeLosEjes Ejes { get; init; } = new LoQueSeSabeDeLosEjes();

        /// <summary>Id de plantilla → nombre, para enseñarlo en vez del número.</summary>
        public Dictionary<int, string> NombresDePlantillas { get; init; } = new Dictionary<int, string>();
    }

    /// <summary>Un escalón del camino del centro, con lo que dice y si se queda ahí.</summary>
    public sealed class EscalonProbado
    {
        public DeDondeSaleElCentro Escalon { get; init; }
        /// <summary>Lo que dice el escalón: el centro de la subcuenta, la plantilla de la regla…</summary>
        public string Dice { get; init; } = "";
        /// <summary>
        /// Por qué no se queda con lo que ha dicho, si se salta: "es de otro eje" o
        /// "ese artículo no existe". Vacío si no había nada que decir.
        /// </summary>
        public string Nota { get; init; } = "";
        /// <summary>Se lo queda. A lo sumo uno, y es el que sale.</summary>
        public bool Gana { get; init; }
    }

    public sealed class LoQuePasariaEn
    {
        /// <summary>El centro propuesto.</summary>
        public CentroPropuesto Propuesto { get; init; } = new CentroPropuesto();
        /// <summary>Todos los escalones: los que acaban ganando y también los que no.</summary>
        public List<EscalonProbado> Escalones { get; init; } = new List<EscalonProbado>();
        /// <summary>
        /// Las reglas de imputación que ENCAJAN, en orden de prioridad. La primera gana
        /// y las que vienen detrás ya no cuentan: hay que enseñarlas para que se vea.
        /// </summary>
        public List<ReglaDeImputacion> ReglasQueEncajan { get; init; } = new List<ReglaDeImputacion>();
        /// <summary>El nombre de la plantilla que sale, para enseñarlo. Vacío si no es una plantilla.</summary>
        public string Plantilla { get; init; } = "";
    }

    public sealed class ResultadoDeProbar
    {
        /// <summary>
        /// Si la subcuenta lleva analítica o no.
        /// </summary>
        public UsoDeLaAnalitica Uso { get; init; }
        /// <summary>
        /// Resumen del eje 1 — los demás ejes llevan su propio camino y salen aparte en
        /// <see cref="PorEje"/>.
        /// </summary>
        public LoQuePasariaEn EnUnaFactura { get; init; } = new LoQuePasariaEn();
        /// <summary>Resumen del eje 1. En un asiento no se sabe el cliente ni el artículo.</summary>
        public LoQuePasariaEn EnUnAsiento { get; init; } = new LoQuePasariaEn();

        /// <summary>
        /// El camino del centro en cada eje, por separado.
        /// </summary>
        public List<LoQueSaleEnUnEje> PorEje { get; init; } = new List<LoQueSaleEnUnEje>();
    }

    /// <summary>El camino del centro en un eje: en una factura y en un asiento a mano.</summary>
    public sealed class LoQueSaleEnUnEje
    {
        public string CodEje { get; init; } = "";
        public string Nombre { get; init; } = "";
        public LoQuePasariaEn EnUnaFactura { get; init; } = new LoQuePasariaEn();
        public LoQuePasariaEn EnUnAsiento { get; init; } = new LoQuePasariaEn();
    }

    public static class ReglasProbarElCentro
    {
        /// <summary>
        /// Calcula a qué centro iría la analítica de una línea inventada.
        ///
        /// Delega en las funciones de <see cref="ReglasCentroDeCoste"/> — las mismas
        /// que se usan al contabilizar de verdad.
        /// </summary>
        public static ResultadoDeProbar QueSaldria(LoQueSePrueba prueba, LoQueSabeElPrograma sabe)
        {
            // A null test or null knowledge is treated as an empty one, so the explanation can
            // still be built with every step reporting nothing.
            LoQueSePrueba p = prueba ?? new LoQueSePrueba();
            LoQueSabeElPrograma s = sabe ?? new LoQueSabeElPrograma();

            // The account is trimmed once here and the same value feeds the invoice path, the
            // journal path and the analytic-use check, so all three judge the same account.
            string cuenta = (p.Cuenta ?? "").Trim();
            LoQueSeSabeParaLasReglas datos = new LoQueSeSabeParaLasReglas
            {
                Cuenta = cuenta,
                CodTercero = (p.CodTercero ?? "").Trim(),
                CodArticulo = (p.CodArticulo ?? "").Trim(),
                Descripcion = p.Concepto ?? ""
            };

            // El camino por TODOS los ejes: cada eje baja por sus reglas y su escalera.
            Dictionary<string, CentroPropuesto> enFactura = ReglasCentroDeCoste.ElDeUnaLineaDeFacturaEnCadaEje(
                s.Ejes, datos, s.Reglas, s.PlantillasConLineas, "", null,
                s.CentroDelArticulo, s.CentroDelTercero, s.CentroDeLaSubcuenta);

            // En un asiento no se sabe el cliente, el proveedor ni el artículo: esos
            // escalones no existen.
            Dictionary<string, CentroPropuesto> enAsiento = ReglasCentroDeCoste.ElDeUnApunteDeAsientoEnCadaEje(
                s.Ejes, cuenta, "", p.Seccion, p.Concepto, "", null,
                s.Reglas, s.PlantillasConLineas, s.CentroDeLaSubcuenta,
                s.Tramos, s.TiposExcluidos);

            // Los datos de un asiento, para ver qué reglas encajan en él.
            LoQueSeSabeParaLasReglas enAsientoDatos = new LoQueSeSabeParaLasReglas
            {
                Cuenta = cuenta,
                Seccion = p.Seccion ?? "",
                Descripcion = p.Concepto ?? ""
            };

            // Si la cuenta lleva analítica, según los tramos de cuenta.
            UsoDeLaAnalitica uso = ReglasAnalitica.QueHaceLaAnaliticaCon(cuenta, s.Tramos);

            List<LoQueSaleEnUnEje> porEje = new List<LoQueSaleEnUnEje>();
            // One pass per axis; enFactura and enAsiento are indexed with each axis code, so both
            // dictionaries must hold an entry for every axis LosEjes returns, or the indexer
            // throws.
            foreach (string eje in s.Ejes.LosEjes())
            {
                // The axis row is looked up by EsDelEje rather than by plain equality, so a code
                // spelled differently but matching still finds its name; fila may be null if no
                // row matches.
                EjeAnalitico fila = s.Ejes.Ejes.FirstOrDefault(x => ReglasEjesAnaliticos.EsDelEje(x.CodEje, eje));
                porEje.Add(new LoQueSaleEnUnEje
                {
                    CodEje = eje,
                    Nombre = ReglasEjesAnaliticos.ComoSeLlama(fila),
                    EnUnaFactura = Explicar(enFactura[eje], ReglasQueEncajan(s.Reglas, datos, eje), s, p, true, eje),
                    EnUnAsiento = Explicar(enAsiento[eje], ReglasQueEncajan(s.Reglas, enAsientoDatos, eje), s, p, false, eje)
                });
            }

            // El resumen es el del eje 1, que es el que se enseña arriba.
            LoQueSaleEnUnEje primero = ElPrimero(porEje);
            return new ResultadoDeProbar
            {
                Uso = uso,
                EnUnaFactura = primero.EnUnaFactura,
                EnUnAsiento = primero.EnUnAsiento,
                PorEje = porEje
            };
        }

        /// <summary>El camino del eje 1: el resumen del resultado. Si no está, el primero que haya.</summary>
        private static LoQueSaleEnUnEje ElPrimero(List<LoQueSaleEnUnEje> porEje)
        {
            // Falls back to the first axis when none is axis 1; with no axes at all porEje is
            // empty and porEje[0] throws, so QueSaldria needs at least one axis.
            return porEje.FirstOrDefault(x => ReglasEjesAnaliticos.EsDelEje(x.CodEje, "1")) ?? porEje[0];
        }

        /// <summary>
        /// Las reglas de imputación que encajan, en el orden en que gana la primera: las
        /// que CUENTAN (<see cref="ReglasImputacionAutomatica.LasQueCuentan"/>) y de ésas,
        /// las que encajan.
        /// </summary>
        private static List<ReglaDeImputacion> ReglasQueEncajan(
            IEnumerable<ReglaDeImputacion> reglas, LoQueSeSabeParaLasReglas datos, string eje)
        {
            // Keeps the order LasQueCuentan returns, because the first element is taken as the
            // winning rule; sorting or filtering first would change who wins.
            return ReglasImputacionAutomatica.LasQueCuentan(reglas, eje)
                .Where(r => ReglasImputacionAutomatica.Encaja(r, datos))
                .ToList();
        }

        private static LoQuePasariaEn Explicar(CentroPropuesto propuesto,
            List<ReglaDeImputacion> encajan, LoQueSabeElPrograma s, LoQueSePrueba p, bool esFactura,
            string eje)
        {
            // When the proposal says nothing needs doing, no step is marked as winning, even if
            // one of them said a centre.
            bool hayAlgo = propuesto.HayQueHacerAlgo;

            // Only the first matching rule is described in the rule step; the others are listed
            // later as matching but arriving too late.
            ReglaDeImputacion gana = encajan.FirstOrDefault();
            // A winning rule that points at a template with no lines gets a warning instead of its
            // name, since such a rule spreads nothing and the search carries on to the next step.
            string avisoRegla = gana == null
                ? ""
                : gana.VaAUnaPlantilla && !s.PlantillasConLineas.Contains(gana.IdPlantilla)
                    ? string.Format(CultureInfo.CurrentCulture,
                        I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.4", "«{0}» manda a una plantilla sin líneas: no reparte nada y se sigue bajando."),
                        ReglasImputacionAutomatica.ComoSeLlama(gana))
                    : string.Format(CultureInfo.CurrentCulture, I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.5", "la regla «{0}»"), ReglasImputacionAutomatica.ComoSeLlama(gana));

            // These only decide the note; whether a party or item is present is judged on the
            // trimmed code, so a code of spaces counts as absent.
            bool hayTercero = (p.CodTercero ?? "").Trim().Length > 0;
            bool hayArticulo = (p.CodArticulo ?? "").Trim().Length > 0;

            // Los escalones, en el orden en que se miran. El primero que da uno gana y
            // los demás no se miran.
            List<EscalonProbado> tramos = new List<EscalonProbado>
            {
                new EscalonProbado
                {
                    // The step for a centre typed on the line never says a centre here, since the
                    // trial line has none; it only carries a note explaining that such a centre
                    // would always win.
                    Escalon = DeDondeSaleElCentro.DelApunte,
                    Nota = I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.6", "si escribes un centro en el apunte o en la línea, gana siempre")
                },
                new EscalonProbado
                {
                    Escalon = DeDondeSaleElCentro.DeUnaRegla,
                    Dice = gana == null ? "" : DibujaLaRegla(gana),
                    Nota = avisoRegla
                }
            };
            // Item and party steps are added only for invoices, matching the journal path, which
            // has neither; the order item, party, account must follow the order in which the real
            // search looks.
            if (esFactura)
            {
                // The note gives the first reason that applies, in this order: no item, item does
                // not exist, no centre, centre belongs to another axis; an empty note means the
                // item's centre counts on this axis.
                tramos.Add(new EscalonProbado
                {
                    Escalon = DeDondeSaleElCentro.DelArticulo,
                    Dice = Dice(s.CentroDelArticulo),
                    Nota = !hayArticulo ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.7", "sin artículo")
                        : !s.ExisteElArticulo ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.8", "ese artículo no existe")
                        : s.CentroDelArticulo.Trim().Length == 0 ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.9", "no tiene centro")
                        : NotaSiEsOtroEje(s.CentroDelArticulo)
                });
                tramos.Add(new EscalonProbado
                {
                    Escalon = DeDondeSaleElCentro.DelTercero,
                    Dice = Dice(s.CentroDelTercero),
                    Nota = !hayTercero ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.10", "sin cliente ni proveedor")
                        : !s.ExisteElTercero ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.11", "ese cliente o proveedor no existe")
                        : s.CentroDelTercero.Trim().Length == 0 ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.12", "no tiene centro")
                        : NotaSiEsOtroEje(s.CentroDelTercero)
                });
            }
            // The account step has no "no account" note; an empty account is reported through
            // ExisteLaSubcuenta or an empty centre.
            tramos.Add(new EscalonProbado
            {
                Escalon = DeDondeSaleElCentro.DeLaSubcuenta,
                Dice = Dice(s.CentroDeLaSubcuenta),
                Nota = !s.ExisteLaSubcuenta ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.13", "esa subcuenta no existe")
                    : s.CentroDeLaSubcuenta.Trim().Length == 0 ? I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.14", "no tiene centro")
                    : NotaSiEsOtroEje(s.CentroDeLaSubcuenta)
            });

            // The steps are copied so that Gana is set from propuesto.DeDonde; at most one step
            // matches that origin, which keeps "a lo sumo uno" true.
            List<EscalonProbado> tramosConGana = tramos.Select(e => new EscalonProbado
            {
                Escalon = e.Escalon,
                Dice = e.Dice,
                Nota = e.Nota,
                Gana = hayAlgo && e.Escalon == propuesto.DeDonde
            }).ToList();

            return new LoQuePasariaEn
            {
                Propuesto = propuesto,
                ReglasQueEncajan = encajan,
                Plantilla = propuesto.IdPlantilla <= 0 ? "" :
                    (s.NombresDePlantillas.TryGetValue(propuesto.IdPlantilla, out string nombre)
                        ? nombre
                        : string.Format(CultureInfo.CurrentCulture,
                            I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.15", "nº {0}"),
                            propuesto.IdPlantilla.ToString(CultureInfo.InvariantCulture))),
                Escalones = tramosConGana
            };

            // El centro en el eje de ESTA pasada.
            string Dice(string centro) => s.Ejes.SiEsDelEje(eje, centro);

            // Si el centro que ha dicho un escalón lo lleva OTRO eje, de cuál es.
            string NotaSiEsOtroEje(string centro)
            {
                string c = (centro ?? "").Trim();
                // Returns no note when the centre is empty or already belongs to this pass's axis,
                // so only centres that Dice drops get explained.
                if (c.Length == 0 || Dice(c).Length > 0)
                    return "";
                string otro = s.Ejes.ElEjeDelCentro(c);
                // If the other axis has no row, its bare code is shown instead of a name.
                EjeAnalitico fila = s.Ejes.Ejes.FirstOrDefault(x => ReglasEjesAnaliticos.EsDelEje(x.CodEje, otro));
                return string.Format(CultureInfo.CurrentCulture, I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.1", "{0} es del eje «{1}»: aquí no cuenta"),
                    c, fila == null ? otro : ReglasEjesAnaliticos.ComoSeLlama(fila));
            }

            // Lo que dice una regla: su centro, o su plantilla con el nombre de ella.
            string DibujaLaRegla(ReglaDeImputacion r)
            {
                // A rule going straight to a centre shows its trimmed code; a template rule shows
                // the template name, or its number when the name is unknown.
                if (!r.VaAUnaPlantilla)
                    return (r.CodCentro ?? "").Trim();
                string nombreDeLaPlantilla = s.NombresDePlantillas.TryGetValue(r.IdPlantilla, out string encontrado)
                    ? encontrado
                    : string.Format(CultureInfo.CurrentCulture,
                        I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.3", "nº {0}"),
                        r.IdPlantilla.ToString(CultureInfo.InvariantCulture));
                return string.Format(CultureInfo.CurrentCulture,
                    I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.2", "plantilla {0}"), nombreDeLaPlantilla);
            }
        }

        /// <summary>El camino del centro escrito, para enseñarlo en un cuadro de texto.</summary>
        public static string ComoSeDice(ResultadoDeProbar r)
        {
            if (r == null)
                return "";
            // An account outside the ranges stops here: none of the per-axis paths are written,
            // because no centre is set on either kind of line.
            if (r.Uso == UsoDeLaAnalitica.Ninguna)
                return I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.16", "Esta cuenta no lleva analítica (no está en los tramos de cuenta): no se le pone centro, ni en una factura ni en un asiento.");

            StringBuilder sb = new StringBuilder();

            void Camino(string titulo, LoQuePasariaEn h)
            {
                sb.Append(titulo).Append(": ");
                CentroPropuesto prop = h.Propuesto;
                // A template is checked before a centre, so a proposal carrying both is described
                // as a spread by the template.
                if (prop.IdPlantilla > 0)
                    sb.Append(I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.17", "se reparte con la plantilla ")).Append(h.Plantilla);
                else if (prop.HayCentro)
                    sb.Append(I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.18", "va al centro ")).Append(prop.CodCentro);
                else
                    sb.Append(I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.19", "NO SALE NINGÚN CENTRO: se queda pendiente"));
                if (prop.HayQueHacerAlgo)
                    sb.Append(" (").Append(ReglasCentroDeCoste.ComoSeDiceDeDonde(prop.DeDonde)).Append(')');
                sb.AppendLine(".");

                foreach (EscalonProbado e in h.Escalones)
                {
                    // The winning step is marked with ">> " and the rest get the same width of
                    // spaces, so the step names line up.
                    sb.Append(e.Gana ? "  >> " : "     ")
                      .Append(ReglasCentroDeCoste.ComoSeDiceDeDonde(e.Escalon))
                      .Append(": ")
                      .Append(e.Dice.Length > 0 ? e.Dice : "—");
                    if (e.Nota.Length > 0)
                        sb.Append("  (").Append(e.Nota).Append(')');
                    sb.AppendLine();
                }
                // Las que encajan pero llegan tarde: que se vea que hay más reglas y
                // que no ganan, porque a menudo es eso lo que el usuario no entiende.
                foreach (ReglaDeImputacion otra in h.ReglasQueEncajan.Skip(1))
                    sb.Append(I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.20", "     también encaja la regla «"))
                      .Append(ReglasImputacionAutomatica.ComoSeLlama(otra))
                      .AppendLine(I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.21", "», pero va después en el orden y no se aplica"));
            }

            // Un eje, o ninguno siquiera, el camino es el de antes: una sola pasada.
            List<LoQueSaleEnUnEje> caminos = r.PorEje.Count <= 1
                ? new List<LoQueSaleEnUnEje> { new LoQueSaleEnUnEje { EnUnaFactura = r.EnUnaFactura, EnUnAsiento = r.EnUnAsiento } }
                : r.PorEje;

            foreach (LoQueSaleEnUnEje eje in caminos)
            {
                // The axis name is added to the titles only when there are several axes.
                string con = r.PorEje.Count > 1
                    ? string.Format(CultureInfo.CurrentCulture,
                        I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.22", " (eje «{0}»)"), eje.Nombre)
                    : "";
                Camino(string.Format(CultureInfo.CurrentCulture, I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.23", "En una factura{0}"), con), eje.EnUnaFactura);
                sb.AppendLine();
                Camino(string.Format(CultureInfo.CurrentCulture, I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.24", "En un asiento a mano{0}"), con), eje.EnUnAsiento);
                sb.AppendLine();
            }
            // This closing note is always written, whatever the axes are, because the journal path
            // never sees party or item.
            sb.Append(I18n.LanguageService.T("Analitica.Regla.ProbarElCentro.25", "En un asiento a mano no se sabe el cliente, el proveedor ni el artículo: las reglas que los miran solo actúan al contabilizar facturas."));
            return sb.ToString();
        }
    }
}
