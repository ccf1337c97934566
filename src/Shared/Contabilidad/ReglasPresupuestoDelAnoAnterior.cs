using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Reglas del botón «Generar los presupuestos desde el año anterior»: cómo se convierte lo de un ejercicio en el
/// presupuesto de <c>ejercicio</c>, mes a mes, y qué le pasa a cada línea que ya hay.
/// </summary>
/// <remarks>
/// <para>
/// Decide dos cosas:
/// </para>
/// <list type="number">
/// <item><description>
/// <b>Lo real que se va a copiar</b>: se suman los importes de cada mes del ejercicio de origen, por centro — y, según el
/// <see cref="ElNivelDelPresupuesto"/>, por cuenta también — y se les aplica el porcentaje. Es <b>puro</b>, sin base
/// de datos.
/// </description></item>
/// <item><description>
/// <b>Qué le pasa a cada destino</b>: se crea, queda igual, se cambia o no se puede, comparando las doce líneas mes a mes.
/// </description></item>
/// </list>
/// <para>
/// Cada mes va a dos decimales con <c>MidpointRounding.AwayFromZero</c>.
/// </para>
/// <para>
/// <b>El signo del porcentaje</b>: un gasto es negativo, así que el porcentaje es <i>cuánto cambia</i>: se multiplica
/// por <c>1 + p/100</c>. <c>+10</c> sube, <c>−10</c> baja y <c>0</c> deja el real tal cual. Un <c>−100 %</c> deja el
/// presupuesto a cero, y un porcentaje por debajo de <c>−100 %</c> no es válido porque le daría la vuelta al signo.
/// </para>
/// </remarks>
public static class ReglasPresupuestoDelAnoAnterior
{
    /// <summary>El porcentaje por defecto: el presupuesto es el real tal cual.</summary>
    public const decimal PorcentajePorDefecto = 0m;

    /// <summary>El porcentaje, en valor absoluto, a partir del cual se avisa.</summary>
    public const decimal ElPorcentajeQueYaExtrana = 100m;

    /// <summary>El factor por el que se multiplica un importe con <paramref name="porCiento"/>.</summary>
    /// <remarks>
    /// <code>
    ///    0 →  1,00   el real tal cual
    ///   10 →  1,10   un diez por cien más
    ///  -10 →  0,90   un diez por cien menos
    /// -100 →  0,00   el presupuesto a cero
    /// </code>
    /// </remarks>
    public static decimal ElFactor(decimal porCiento)
    {
        // 1 + p/100 en decimal: 1 + 10/100 = 1,10, sin la imprecisión de un double.
        return 1m + porCiento / 100m;
    }

    /// <summary><paramref name="importe"/> con <paramref name="porCiento"/> aplicado y <b>redondeado a dos decimales</b>.</summary>
    public static decimal ConElPorcentaje(decimal importe, decimal porCiento)
    {
        // Rounding happens after multiplying: 123,45 × 1,10 = 135,795, which becomes 135,80.
        // Midpoints go away from zero for negative expenses too, so −135,795 becomes −135,80.
        return decimal.Round(importe * ElFactor(porCiento), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Por qué un porcentaje <b>no vale</b>, con palabras — vacío si sí. Hoy sólo hay una razón: por debajo de
    /// <c>−100 %</c> se le da la vuelta al signo y un gasto se convertiría en un ingreso.
    /// </summary>
    public static string PorQueNoValeElPorcentaje(decimal porCiento)
    {
        // Exactly −100 is allowed and gives a factor of zero; only values strictly below it would
        // flip the sign.
        return porCiento < -100
            ? string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.1",
                    "Un {0} no es bajar: le da la vuelta al signo. Un gasto se convertiría en un ingreso y el informe diría que ese centro de coste gana dinero. Para bajar del todo, pon −100 %."),
                ComoSeDiceElPorcentaje(porCiento))
            : "";
    }

    /// <summary>Si <paramref name="porCiento"/> sirve.</summary>
    public static bool ValeElPorcentaje(decimal porCiento)
    {
        // Validity is defined as an empty reason, so a new rejection rule only needs to be added
        // in PorQueNoValeElPorcentaje.
        return PorQueNoValeElPorcentaje(porCiento).Length == 0;
    }

    /// <summary>
    /// El aviso que marca el cuadro de porcentaje, o <c>""</c> si el porcentaje no tiene nada raro. Hoy hay dos.
    /// </summary>
    /// <remarks>
    /// <b>Ninguno cambia lo que el botón calcula</b>: son informativos y dejan escribir.
    /// </remarks>
    public static string ElAvisoDelPorcentaje(decimal porCiento)
    {
        // −100 is checked before the absolute value test. It is not above 100 anyway, but the
        // order keeps its own warning from being shadowed if the threshold changes.
        if (porCiento == -100)
        {
            return LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.2",
                "Con un −100 % el presupuesto del año que viene queda entero a cero. Eso el informe lo lee como una decisión («no hay actividad»), no como un olvido, así que es legítimo — pero si querías bajar un 10 %, revísalo.");
        }

        // This compares against 100 directly, the same value as ElPorcentajeQueYaExtrana. Anything
        // below −100 also lands here and warns on top of the rejection reason.
        if (Math.Abs(porCiento) > 100)
        {
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.3",
                    "Un {0} cambia el presupuesto más del doble. Si querías escribir un decimal, en este programa el separador es la coma: «10,5» y no «10.5»."),
                ComoSeDiceElPorcentaje(porCiento));
        }

        return "";
    }

    /// <summary><paramref name="porCiento"/> como lo diría alguien que lee el informe — «+10 %», «-10 %», «0 %».</summary>
    public static string ComoSeDiceElPorcentaje(decimal porCiento)
    {
        // Zero and negatives get no added sign, since a negative already prints its own minus: 10
        // → "+10 %", −10 → "-10 %", 0 → "0 %".
        var signo = porCiento > 0m ? "+" : "";
        // "0.##" shows at most two decimals, so 10,555 is rounded for display to "10,56" while the
        // calculation uses the full value.
        return $"{signo}{porCiento.ToString("0.##", CultureInfo.CurrentCulture)} %";
    }

    /// <summary>
    /// El ejercicio y el mes de una clave del calendario (<c>ejercicio-mes</c>), o ceros si no lo es.
    /// </summary>
    /// <remarks>
    /// La clave la escribe <see cref="ReglasPresupuestos.LaClaveDelMes"/>; aquí se lee al revés.
    /// </remarks>
    public static (int Ejercicio, int Mes) ElAnoYElMesDeLaClave(string clave)
    {
        string c = (clave ?? "").Trim();
        int guion = c.IndexOf('-');
        // The first hyphen splits the key, so "-5-3" and "2024-" give zeros. "2024-13" fails the
        // month range check below. The year is not range-checked.
        if (guion <= 0 || guion >= c.Length - 1)
        {
            return (0, 0);
        }

        // InvariantCulture keeps the parse of the year independent of the user's culture;
        // NumberStyles.Integer allows surrounding spaces and a leading sign.
        if (!int.TryParse(c.Substring(0, guion), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ejercicio))
        {
            return (0, 0);
        }

        if (!int.TryParse(c.Substring(guion + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int mes) || mes < 1 || mes > 12)
        {
            return (0, 0);
        }

        return (ejercicio, mes);
    }

    /// <summary>
    /// Los doce meses del <b>real</b> de <em>un</em> centro — y de una cuenta, si el nivel lo pide —, ya con el
    /// porcentaje aplicado.
    /// </summary>
    /// <remarks>
    /// Sólo cuentan los importes cuya clave es de <c>ejercicioDelReal</c>.
    /// </remarks>
    public static List<decimal> LoRealEnDoceMeses(
        IEnumerable<(string CodCentro, string Cuenta, string ClaveEntera, decimal Importe)> real,
        int ejercicioDelReal,
        string codCentro,
        string cuenta,
        ElNivelDelPresupuesto nivel,
        decimal porCiento)
    {
        var suma = new decimal[12];
        string centro = (codCentro ?? "").Trim();
        string sub = (cuenta ?? "").Trim();
        foreach (var m in real ?? Enumerable.Empty<(string, string, string, decimal)>())
        {
            if (!string.Equals((m.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The account filter applies only at PorCentroYCuenta; at any other level every
            // account of the centre adds into the same twelve months.
            if (nivel == ElNivelDelPresupuesto.PorCentroYCuenta
                && !string.Equals((m.Cuenta ?? "").Trim(), sub, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var (ejercicio, mes) = ElAnoYElMesDeLaClave(m.ClaveEntera);
            // mes < 1 also catches the (0, 0) returned for a malformed key, so bad keys are
            // dropped silently and not counted as month 1.
            if (mes < 1 || ejercicio != ejercicioDelReal)
            {
                continue;
            }

            // Amounts are added up unrounded and the percentage is applied once per month
            // afterwards. For example, 33,333 + 33,333 at +10 % gives 73,33, not the sum of two
            // rounded values.
            suma[mes - 1] += m.Importe;
        }

        var doce = new List<decimal>(capacity: 12);
        for (int i = 0; i < 12; i++)
        {
            doce.Add(ConElPorcentaje(suma[i], porCiento));
        }

        return doce;
    }

    /// <summary>
    /// Las líneas de un presupuesto, <em>disfrazadas de real</em> para que este mismo motor las reparta por meses.
    /// </summary>
    /// <remarks>
    /// Se descartan las líneas nulas y las de un mes fuera de 1..12.
    /// </remarks>
    public static List<(string CodCentro, string Cuenta, string ClaveEntera, decimal Importe)> ComoSiFueraReal(
        IEnumerable<LineaDePresupuesto> lineas)
    {
        var dis = new List<(string, string, string, decimal)>();
        foreach (var l in lineas ?? Enumerable.Empty<LineaDePresupuesto>())
        {
            if (l == null || l.Mes < 1 || l.Mes > 12)
            {
                continue;
            }

            // The key is rebuilt with LaClaveDelMes so that ElAnoYElMesDeLaClave can read it back.
            // Each budget line keeps its own Ejercicio, so ejercicioDelReal still decides which
            // year is copied.
            dis.Add(((l.CodCentro ?? "").Trim(), (l.Cuenta ?? "").Trim(), ReglasPresupuestos.LaClaveDelMes(l.Ejercicio, l.Mes), l.Importe));
        }

        return dis;
    }

    /// <summary>Los centros y cuentas que tuvieron <b>algo</b> en <paramref name="ejercicioDelReal"/>, sin repetir y ordenados.</summary>
    public static List<(string CodCentro, string Cuenta)> QuienesTuvieronAlgo(
        IEnumerable<(string CodCentro, string Cuenta, string ClaveEntera, decimal Importe)> real,
        int ejercicioDelReal,
        ElNivelDelPresupuesto nivel)
    {
        var rotulos = new List<(string CodCentro, string Cuenta)>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in real ?? Enumerable.Empty<(string, string, string, decimal)>())
        {
            string centro = (m.CodCentro ?? "").Trim();
            // Entries without a centre are skipped here, so they never become a destination even
            // though LoRealEnDoceMeses would add them up for an empty centre.
            if (centro.Length == 0)
            {
                continue;
            }

            var (ejercicio, mes) = ElAnoYElMesDeLaClave(m.ClaveEntera);
            if (mes < 1 || ejercicio != ejercicioDelReal)
            {
                continue;
            }

            // At centre-only level the account is forced to empty, so every account of a centre
            // folds into one destination.
            string cuenta = nivel == ElNivelDelPresupuesto.PorCentroYCuenta ? (m.Cuenta ?? "").Trim() : "";
            if (vistos.Add(centro + "\u0001" + cuenta))
            {
                rotulos.Add((centro, cuenta));
            }
        }

        // The centre is sorted ignoring case to match the de-duplication; the account is sorted
        // ordinally.
        return rotulos
            .OrderBy(x => x.CodCentro, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Cuenta, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Lo que se va a mandar grabar desde el año anterior, con lo que le pasa a cada destino frente a lo que ya hay.
    /// </summary>
    /// <remarks>
    /// Si el porcentaje no vale, todas las filas se marcan como que no se pueden.
    /// </remarks>
    public static List<FilaDePresupuestoGenerado> LoQueSeTraeDelAnoAnterior(
        IEnumerable<(string CodCentro, string Cuenta, string ClaveEntera, decimal Importe)> real,
        int ejercicioDelReal,
        int ejercicioDestino,
        ElNivelDelPresupuesto nivel,
        decimal porCiento,
        IEnumerable<LineaDePresupuesto> lasQueYaHay,
        IEnumerable<CentroDeCoste> losCentros)
    {
        // This is worked out once; when it is non-empty every destination carries the same reason
        // and is marked not possible without further checks, but the months are still computed and
        // shown.
        string porQueNo = PorQueNoValeElPorcentaje(porCiento);

        var loQueEntra = new List<LoQueSeQuiereGrabar>();
        foreach (var pareja in QuienesTuvieronAlgo(real, ejercicioDelReal, nivel))
        {
            string centro = pareja.CodCentro;
            string cuenta = pareja.Cuenta;
            loQueEntra.Add(new LoQueSeQuiereGrabar
            {
                CodCentro = centro,
                Cuenta = cuenta,
                Meses = LoRealEnDoceMeses(real, ejercicioDelReal, centro, cuenta, nivel, porCiento),
                YaSeSabeQueNo = porQueNo
            });
        }

        return QueLePasaACadaUna(loQueEntra, ejercicioDestino, lasQueYaHay, losCentros);
    }

    /// <summary>Qué le pasa a cada destino: se crea, queda igual, se cambia o no se puede.</summary>
    /// <param name="loQueEntra">
    /// Lo que se va a mandar grabar. <see cref="LoQueSeQuiereGrabar.YaSeSabeQueNo"/> <b>no vacío</b> marca a ese destino
    /// como que no se puede sin comprobar nada más.
    /// </param>
    public static List<FilaDePresupuestoGenerado> QueLePasaACadaUna(
        IEnumerable<LoQueSeQuiereGrabar> loQueEntra,
        int ejercicioDestino,
        IEnumerable<LineaDePresupuesto> lasQueYaHay,
        IEnumerable<CentroDeCoste> losCentros)
    {
        var filas = new List<FilaDePresupuestoGenerado>();
        // Null entries in any of the three inputs are dropped up front so the lambdas below can
        // dereference without checks.
        var entra = (loQueEntra ?? Enumerable.Empty<LoQueSeQuiereGrabar>()).Where(q => q != null).ToList();
        var hay = (lasQueYaHay ?? Enumerable.Empty<LineaDePresupuesto>()).Where(l => l != null).ToList();
        var centros = (losCentros ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null).ToList();

        // sólo lo que no viene ya marcado se tiene en cuenta como lo que va a quedar en la base.
        var paElMotor = entra.Where(q => q.YaSeSabeQueNo.Length == 0).ToList();

        // lo que ya hay y no se va a sustituir.
        var seModifica = new List<LineaDePresupuesto>();
        foreach (var actual in hay)
        {
            // Destinations that will be written are matched against existing lines by trimmed
            // centre and account, ignoring case. Existing lines with no match stay as they are in
            // the set the validator sees, while matched ones are replaced by the placeholder lines
            // added below.
            if (!paElMotor.Any(q => string.Equals((actual.CodCentro ?? "").Trim(), q.CodCentro, StringComparison.OrdinalIgnoreCase)
                             && string.Equals((actual.Cuenta ?? "").Trim(), q.Cuenta, StringComparison.OrdinalIgnoreCase)))
            {
                seModifica.Add(actual);
            }
        }

        // y una línea por cada destino que se va a grabar.
        foreach (var q in paElMotor)
        {
            // One Mes = 1 line per destination is enough to stand for "this centre and account
            // will have a budget in ejercicioDestino" when PorQueNoSePuedeGuardar checks the rest;
            // the amounts travel separately in q.Meses.
            seModifica.Add(new LineaDePresupuesto { Ejercicio = ejercicioDestino, CodCentro = q.CodCentro, Cuenta = q.Cuenta, Mes = 1 });
        }

        foreach (var q in entra)
        {
            // The annual total is the sum of the already rounded months, so it matches what would
            // be saved month by month.
            decimal anual = ReglasPresupuestos.LoQueSuman(q.Meses);
            string porQueNo = q.YaSeSabeQueNo;
            if (porQueNo.Length == 0)
            {
                porQueNo = ReglasPresupuestos.PorQueNoSePuedeGuardar(
                    q.CodCentro, q.Cuenta, ejercicioDestino, anual, q.Meses, seModifica, centros);
            }

            // Every existing line of the same centre and account is collected, from any year in
            // lasQueYaHay, so SonLosMismosDoce only says "same" when there are exactly twelve of
            // them and each month matches.
            var antes = hay.Where(l => string.Equals((l.CodCentro ?? "").Trim(), q.CodCentro, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals((l.Cuenta ?? "").Trim(), q.Cuenta, StringComparison.OrdinalIgnoreCase)).ToList();

            // The order of the checks matters: a reason not to save wins over everything, then
            // having no previous lines means create, and only then are the twelve months compared
            // to decide between same and change.
            QuePasaConElPresupuesto que = porQueNo.Length > 0
                ? QuePasaConElPresupuesto.NoSePuede
                : antes.Count == 0
                    ? QuePasaConElPresupuesto.SeCrea
                    : SonLosMismosDoce(antes, q.Meses)
                        ? QuePasaConElPresupuesto.Igual
                        : QuePasaConElPresupuesto.SeCambia;

            filas.Add(new FilaDePresupuestoGenerado
            {
                CodCentro = q.CodCentro,
                Cuenta = q.Cuenta,
                ComoSeLlama = ReglasPresupuestos.ComoSeLlamaElCentro(q.CodCentro, centros),
                FilaDelFichero = q.FilaDelFichero,
                Meses = q.Meses,
                Que = que,
                PorQueNo = porQueNo,
                ElAviso = porQueNo.Length > 0 ? "" : ReglasPresupuestos.ElAvisoDelPresupuesto(q.CodCentro, centros)
            });
        }

        // Rows that are not possible go first so the user sees them before anything else. After
        // that, file row, centre (ignoring case) and account (ordinal) give a stable order.
        return filas
            .OrderBy(f => f.Que == QuePasaConElPresupuesto.NoSePuede ? 0 : 1)
            .ThenBy(f => f.FilaDelFichero)
            .ThenBy(f => f.CodCentro, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Cuenta, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>¿Hay algún destino que se crea o se cambia, o no hay nada que grabar?</summary>
    public static bool HayAlgoQueGrabar(IEnumerable<FilaDePresupuestoGenerado> filas)
    {
        // Only create and change count; a list of only "same" or "not possible" rows has nothing
        // to save.
        return (filas ?? Enumerable.Empty<FilaDePresupuestoGenerado>()).Any(f => f != null
            && (f.Que == QuePasaConElPresupuesto.SeCrea || f.Que == QuePasaConElPresupuesto.SeCambia));
    }

    /// <summary>
    /// Sólo las filas que <b>se mandan grabar</b> — <see cref="QuePasaConElPresupuesto.SeCrea"/> y
    /// <see cref="QuePasaConElPresupuesto.SeCambia"/>.
    /// </summary>
    public static List<FilaDePresupuestoGenerado> LasQueSeGraban(IEnumerable<FilaDePresupuestoGenerado> filas)
    {
        return (filas ?? Enumerable.Empty<FilaDePresupuestoGenerado>())
            .Where(f => f != null && (f.Que == QuePasaConElPresupuesto.SeCrea || f.Que == QuePasaConElPresupuesto.SeCambia))
            .ToList();
    }

    /// <summary>¿<paramref name="lasDeAntes"/> son <b>las mismas doce</b> que <paramref name="doce"/>, mes a mes?</summary>
    public static bool SonLosMismosDoce(IEnumerable<LineaDePresupuesto> lasDeAntes, IEnumerable<decimal> doce)
    {
        var antes = (lasDeAntes ?? Enumerable.Empty<LineaDePresupuesto>()).Where(l => l != null).ToList();
        var importes = (doce ?? Enumerable.Empty<decimal>()).ToList();
        // Anything other than exactly twelve amounts and twelve lines counts as different. Eleven
        // lines, or twelve with a month repeated and another missing, also end up as "change"
        // instead of "same".
        if (importes.Count != 12 || antes.Count != 12)
        {
            return false;
        }

        for (int mes = 1; mes <= 12; mes++)
        {
            LineaDePresupuesto? de = antes.FirstOrDefault(l => l.Mes == mes);
            // Decimal equality is exact, so both sides have to be rounded the same way. 100,10 and
            // 100,1 are equal as decimals, but 100,105 against 100,11 is not.
            if (de == null || de.Importe != importes[mes - 1])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>El texto que <see cref="QuePasaConElPresupuesto"/> tiene para cada fila.</summary>
    public static string ComoSeDiceQuePasa(QuePasaConElPresupuesto que)
    {
        return que switch
        {
            QuePasaConElPresupuesto.SeCrea => LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.4", "se crea"),
            QuePasaConElPresupuesto.SeCambia => LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.5", "se cambia"),
            QuePasaConElPresupuesto.Igual => LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.6", "igual"),
            _ => LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.7", "no se puede")
        };
    }

    /// <summary>La frase del botón: de qué ejercicio a cuál, cuánto, y cuántos centros entran en cada caso.</summary>
    public static string ComoSeDiceLoQueSeTrae(
        IEnumerable<FilaDePresupuestoGenerado> filas,
        int ejercicioDelReal,
        int ejercicioDestino,
        decimal porCiento,
        DeDondeSeCopia deDonde = DeDondeSeCopia.LoReal)
    {
        var lista = (filas ?? Enumerable.Empty<FilaDePresupuestoGenerado>()).Where(f => f != null).ToList();
        // An empty list means nothing in the source year had a centre and a valid key. It is told
        // apart from a list where every row is "not possible", which still gets the counts.
        if (lista.Count == 0)
        {
            // el mensaje depende de si se copia del presupuesto o del real.
            return deDonde == DeDondeSeCopia.ElPresupuesto
                ? string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.8",
                        "No hay presupuesto de {0}, así que no hay de dónde copiar. Comprueba el ejercicio."),
                    ejercicioDelReal.ToString(CultureInfo.CurrentCulture))
                : string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.9",
                        "No hay nada en la analítica de {0}, así que no hay de dónde copiar. Comprueba el ejercicio, o que los apuntes de ese año tengan centro."),
                    ejercicioDelReal.ToString(CultureInfo.CurrentCulture));
        }

        int se_crean = lista.Count(f => f.Que == QuePasaConElPresupuesto.SeCrea);
        int se_cambian = lista.Count(f => f.Que == QuePasaConElPresupuesto.SeCambia);
        int son_iguales = lista.Count(f => f.Que == QuePasaConElPresupuesto.Igual);
        int no_se_pueden = lista.Count(f => f.Que == QuePasaConElPresupuesto.NoSePuede);

        var partes = new List<string>();
        partes.Add(string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.10",
                "De {0} a {1}, {2}: se crean {3}, se cambian {4}, iguales {5}, no se pueden {6}."),
            ejercicioDelReal.ToString(CultureInfo.CurrentCulture),
            ejercicioDestino.ToString(CultureInfo.CurrentCulture),
            ComoSeDiceElPorcentaje(porCiento),
            se_crean.ToString(CultureInfo.CurrentCulture),
            se_cambian.ToString(CultureInfo.CurrentCulture),
            son_iguales.ToString(CultureInfo.CurrentCulture),
            no_se_pueden.ToString(CultureInfo.CurrentCulture)));

        // Rows that are not possible are left out, so the mixed-sign warning only names centres
        // that would really be written; at most four codes are listed, followed by an ellipsis.
        var mezcladas = lista.Where(f => f.Que != QuePasaConElPresupuesto.NoSePuede && f.EstaMezclada).ToList();
        if (mezcladas.Count > 0)
        {
            partes.Add(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.11",
                    "⚠ {0} centro(s) tuvieron meses de los dos signos ({1}{2}): el informe los compara bien, y en la pantalla del presupuesto esas líneas se ven como «Tal como está», con el signo de cada mes."),
                mezcladas.Count.ToString(CultureInfo.CurrentCulture),
                string.Join(", ", mezcladas.Take(4).Select(f => f.CodCentro)),
                mezcladas.Count > 4 ? "…" : ""));
        }

        partes.Add(string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.12",
                "{0}{1} no sale aquí, así que se queda sin presupuesto."),
            deDonde == DeDondeSeCopia.ElPresupuesto
                ? LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.13", "Lo que no estaba presupuestado en ")
                : LanguageService.T("Analitica.Regla.PresupuestoDelAnoAnterior.14", "Lo que no tuvo movimientos en "),
            ejercicioDelReal.ToString(CultureInfo.CurrentCulture)));
        return string.Join(" ", partes);
    }
}
