using System.Runtime.Versioning;
using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las reglas de los repartos periódicos de costes de estructura: los que
/// reparten lo que se acumula en los centros comunes (limpieza,
/// administración, el alquiler) entre los centros principales, en el orden
/// fijado. Un reparto que manda dinero a un centro común que reparte ANTES
/// deja ese dinero fuera de los centros principales, y eso se avisa aquí.
/// </summary>
public static class ReglasRepartosPeriodicos
{
    /// <summary>Hasta cuántos decimales vale el porcentaje de una línea de plantilla.</summary>
    public const int DecimalesDelPorcentaje = 4;

    /// <summary>
    /// Cuántos caracteres caben como mucho en la lista de cuentas de un reparto.
    /// </summary>
    public const int LargoDeLasCuentas = 255;

    /// <summary>
    /// Cuántos saltos entre centros se siguen buscando un ciclo antes de darlo
    /// por uno que no se acaba.
    /// </summary>
    public const int TopeDeSaltos = 64;

    /// <summary>
    /// El nombre que se pinta de un reparto en el listado, en el combo del
    /// asiento y en la ventana de probar: su nombre, con el centro de atrás,
    /// que es por donde se reconoce.
    /// </summary>
    public static string ComoSeLlama(RepartoPeriodico? reparto)
    {
        // A null reparto gives an empty string, so a list can show it without failing.
        if (reparto is null)
            return "";

        string nombre = (reparto.Nombre ?? "").Trim();
        string centro = (reparto.CodCentroOrigen ?? "").Trim();
        if (nombre.Length == 0)
            return centro;
        // Example: centre "LIM" and name "Mensual" give "LIM — Mensual".
        return centro.Length == 0 ? nombre : $"{centro} — {nombre}";
    }

    /// <summary>
    /// Cómo se reparte de una manera que el usuario entiende, para el aviso de
    /// lo que se va a hacer, el de lo que deja parado y la frase de después.
    /// </summary>
    public static string ComoSeDiceComoReparte(ComoRepartePeriodico como)
        => como == ComoRepartePeriodico.APesoDeLoQueTienen
           ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.1", "a peso de lo que cada centro ya tiene")
           : LanguageService.T("Analitica.Regla.RepartosPeriodicos.2", "con una plantilla");

    /// <summary>
    /// La frase que cuenta qué hace un reparto: de qué centro y qué cuentas
    /// sale, cómo se reparte y cada cuánto.
    /// </summary>
    public static string ComoSeDiceLoQueHace(RepartoPeriodico reparto, string? nombreDeLaPlantilla)
    {
        if (reparto is null)
            return "";

        string origen = (reparto.CodCentroOrigen ?? "").Trim();
        if (origen.Length == 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.3", "Falta decir qué centro común reparte.");

        var lasCuentas = LasCuentasDe(reparto.Cuentas);
        string comoEstaEscrito = lasCuentas.Count == 0
            ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.4", "lo que se acumule en {0}"), origen)
            : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.5", "lo de las cuentas {0} que se acumule en {1}"), string.Join(", ", lasCuentas), origen);
        // The comma is added here so that the translated text only takes the phrase as a
        // parameter.
        string cuando = ", " + ComoSeDiceLaFrecuencia(reparto.Frecuencia);
        if (reparto.Como == ComoRepartePeriodico.APesoDeLoQueTienen)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.6", "{0} se reparte entre los centros principales, a peso de lo que cada uno tenga en el periodo{1}"), comoEstaEscrito, cuando);

        // With no plantilla name, the text says it still has to be chosen instead of leaving a
        // gap.
        string plantilla = (nombreDeLaPlantilla ?? "").Trim();
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.7", "{0} se reparte con la plantilla {1}{2}"), comoEstaEscrito, plantilla.Length > 0 ? plantilla : LanguageService.T("Analitica.Regla.RepartosPeriodicos.8", "(falta elegirla)"), cuando);
    }

    /// <summary>
    /// Las cuentas que mira un reparto, ya cortadas: están pegadas por comas,
    /// y puede que más de una empiece por el mismo trozo, que no se puede repetir.
    /// </summary>
    public static List<string> LasCuentasDe(string? cuentas)
        => (cuentas ?? "")
            .Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Por qué no valen las cuentas de un reparto, o cadena vacía si valen:
    /// la lista no puede pasar de <see cref="LargoDeLasCuentas"/> caracteres y
    /// cada cuenta tiene que ir en cifras.
    /// </summary>
    public static string PorQueNoValenLasCuentas(string? cuentas)
    {
        // The length is checked on the raw text after trimming, before it is split, so separators
        // count towards the limit.
        if ((cuentas ?? "").Trim().Length > LargoDeLasCuentas)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.9", "La lista de cuentas es demasiado larga: como mucho caben {0} caracteres."), LargoDeLasCuentas);

        // Only digits are accepted. char.IsDigit also accepts Unicode digits from other scripts.
        string? mala = LasCuentasDe(cuentas).FirstOrDefault(c => !c.All(char.IsDigit));
        if (mala is not null)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.10", "«{0}» no es una cuenta: pon el principio de la cuenta en cifras (por ejemplo 621 o 6280000001), separadas por comas."), mala);

        return "";
    }

    /// <summary>
    /// Dos listas de cuentas se pisan cuando una cuenta de la una es el
    /// principio de una de la otra: un reparto con «62» se come lo que el otro
    /// con «621» ya ha repartido, y el informe lo cuenta dos veces.
    /// </summary>
    public static string LoQueSePisa(string? unas, string? otras)
    {
        var a = LasCuentasDe(unas);
        var b = LasCuentasDe(otras);

        // Dos repartos sin cuentas se llevan los dos el resto; uno solo sin cuentas no pisa al otro.
        if (a.Count == 0 && b.Count == 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.11", "el resto de las cuentas");
        if (a.Count == 0 || b.Count == 0)
            return "";

        foreach (string ca in a)
        foreach (string cb in b)
        {
            // The test is a prefix in either direction. Example: "62" and "621" overlap; "621" and
            // "622" do not.
            if (!ca.StartsWith(cb, StringComparison.Ordinal) && !cb.StartsWith(ca, StringComparison.Ordinal))
                continue;
            // Only the first pair found is reported, not every overlap.
            return ca == cb
                ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.12", "la {0}"), ca)
                : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.13", "la {0} y la {1}"), ca, cb);
        }
        return "";
    }

    /// <summary>
    /// Si un reparto se ocupa de un trozo de una cuenta: si tiene cuentas, de
    /// las que empiezan por alguna suya, y si no, de todas las que los otros del
    /// mismo centro no miran — lo que se lleva el que tiene la lista vacía.
    /// </summary>
    public static bool EntraLaCuenta(RepartoPeriodico? reparto, string? cuenta, IEnumerable<RepartoPeriodico> todos)
    {
        if (reparto is null)
            return false;

        string c = (cuenta ?? "").Trim();
        var propias = LasCuentasDe(reparto.Cuentas);
        if (propias.Count > 0)
            return propias.Any(p => c.StartsWith(p, StringComparison.Ordinal));

        // A reparto with an empty list takes every account that no active sibling on the same
        // centre and axis starts with.
        var otras = LosHermanos(reparto, todos).SelectMany(h => LasCuentasDe(h.Cuentas));
        // An empty or null account matches no prefix, so it only ever goes to a reparto with an
        // empty list.
        return !otras.Any(p => c.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>Los otros repartos activos del mismo centro y del mismo eje.</summary>
    private static IEnumerable<RepartoPeriodico> LosHermanos(RepartoPeriodico reparto, IEnumerable<RepartoPeriodico> todos)
        => (todos ?? Enumerable.Empty<RepartoPeriodico>())
            .Where(h => h is not null && h.Activo && h.IdDefinicion != reparto.IdDefinicion)
            .Where(h => string.Equals((h.CodCentroOrigen ?? "").Trim(), (reparto.CodCentroOrigen ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(h => string.Equals((h.CodEje ?? "").Trim(), (reparto.CodEje ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Si una fecha es el último día de su mes.</summary>
    private static bool EsFinDeMes(DateTime d)
    {
        // The next day being the 1st means the date is the last day of its month, including 29
        // February in leap years.
        DateTime siguiente = d.Date.AddDays(1);
        return siguiente.Day == 1;
    }

    /// <summary>
    /// El periodo que un reparto mira dentro de una pasada, o <c>null</c> si
    /// en esa pasada no toca: el mensual siempre, con el periodo de la pasada;
    /// el trimestral solo si la pasada acaba el último día de un trimestre, y
    /// entonces con el trimestre entero; y el anual solo si acaba el 31 de
    /// diciembre, con el año entero.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta)? ElPeriodoDelReparto(RepartoPeriodico? reparto, DateTime desde, DateTime hasta)
    {
        if (reparto is null)
            return null;

        DateTime ini = desde.Date;
        DateTime fin = hasta.Date;
        switch (reparto.Frecuencia)
        {
            case FrecuenciaDelReparto.Trimestral:
                // A close must land on the last day of March, June, September or December.
                // Example: a run ending on 31/05 gives null, and one ending on 30/06 gives
                // 01/04–30/06.
                if (!EsFinDeMes(fin) || fin.Month % 3 != 0)
                    return null;
                // The month is a multiple of 3 here, so Month − 2 is always between 1 and 10.
                DateTime inicioDelTrimestre = new DateTime(fin.Year, fin.Month - 2, 1);
                // A run that starts earlier than the quarter keeps its own earlier start. The
                // period is only ever widened, never narrowed.
                return (ini < inicioDelTrimestre ? ini : inicioDelTrimestre, fin);

            case FrecuenciaDelReparto.Anual:
                if (!EsFinDeMes(fin) || fin.Month != 12)
                    return null;
                // The anual case follows the same rule over the whole year: a run ending on 31/12
                // covers at least 01/01–31/12.
                DateTime inicioDelAño = new DateTime(fin.Year, 1, 1);
                return (ini < inicioDelAño ? ini : inicioDelAño, fin);

            // Mensual, and any value outside the enum, uses the run's own dates.
            default:
                return (ini, fin);
        }
    }

    /// <summary>
    /// Desde cuándo toca mirar en una pasada: la fecha más temprana de los
    /// periodos de los repartos que cuentan en el eje, para que un trimestral
    /// o un anual vean su trimestre o su año entero.
    /// </summary>
    public static DateTime ElPrincipioDeLaPasada(IEnumerable<RepartoPeriodico> repartos, string? codEje, DateTime desde, DateTime hasta)
    {
        DateTime inicio = desde.Date;
        foreach (RepartoPeriodico otro in LasQueCuentan(repartos, codEje))
        {
            (DateTime Desde, DateTime Hasta)? periodoDelOtro = ElPeriodoDelReparto(otro, desde, hasta);
            if (periodoDelOtro is not null && periodoDelOtro.Value.Desde < inicio)
                inicio = periodoDelOtro.Value.Desde;
        }
        return inicio;
    }

    /// <summary>
    /// Cuándo lleva un reparto a los centros, dicho para que el usuario se
    /// entere de por qué no se hace.
    /// </summary>
    public static string ComoSeDiceLaFrecuencia(FrecuenciaDelReparto f) => f switch
    {
        FrecuenciaDelReparto.Trimestral => LanguageService.T("Analitica.Regla.RepartosPeriodicos.14", "cada trimestre"),
        FrecuenciaDelReparto.Anual => LanguageService.T("Analitica.Regla.RepartosPeriodicos.15", "una vez al año"),
        _ => LanguageService.T("Analitica.Regla.RepartosPeriodicos.16", "cada mes"),
    };

    /// <summary>
    /// Por qué un reparto trimestral o anual no cae dentro de una pasada: sin
    /// esta frase, «no hay nada que repartir» no deja ver que el periodo no
    /// cerraba el trimestre o el año.
    /// </summary>
    public static string PorQueNoToca(RepartoPeriodico reparto)
        => reparto.Frecuencia == FrecuenciaDelReparto.Anual
            ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.17", "Es anual: se reparte en la pasada que acaba el 31/12, con todo el año.")
            : LanguageService.T("Analitica.Regla.RepartosPeriodicos.18", "Es trimestral: se reparte en la pasada que cierra el trimestre (la que acaba el 31/03, 30/06, 30/09 o 31/12), con todo el trimestre.");

    /// <summary>
    /// Por qué no se puede tocar una pasada, o cadena vacía si se puede: una
    /// pasada posterior con un reparto trimestral o anual que ya repartió un
    /// periodo que incluye éste dejaría repartido un dinero que ya no es el
    /// que hay.
    /// </summary>
    public static string PorQueNoSePuedeTocarLaPasada(DateTime desde, DateTime hasta, int idEsta, IEnumerable<(int Id, DateTime Desde, DateTime Hasta)>? pasadas, IEnumerable<RepartoPeriodico> repartos, string? codEje)
    {
        // Mensual repartos are ignored here: they only cover their own run, so a later run can
        // never have included this period.
        var activos = LasQueCuentan(repartos, codEje).Where(r => r.Frecuencia != FrecuenciaDelReparto.Mensual).ToList();
        if (activos.Count == 0)
            return "";

        var posteriores = (pasadas ?? Enumerable.Empty<(int Id, DateTime Desde, DateTime Hasta)>())
            .Where(p => p.Id != idEsta && p.Hasta.Date > hasta.Date)
            .OrderBy(p => p.Hasta);
        foreach (var otra in posteriores)
        {
            DateTime oDesde = otra.Desde;
            DateTime oHasta = otra.Hasta;
            foreach (RepartoPeriodico r in activos)
            {
                (DateTime Desde, DateTime Hasta)? su = ElPeriodoDelReparto(r, oDesde, oHasta);
                // A later run only blocks this one if the period it covered starts on or before
                // the end of this run.
                if (su is null || su.Value.Desde > hasta.Date)
                    continue;
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.19", "La pasada del {0} al {1} ya repartió {2} entero ({3}), y eso incluye este periodo. Tocar esta pasada la dejaría repartiendo un dinero que ya no es el que hay. Deshaz primero esa, luego esta, y vuelve a lanzar aquella."), oDesde.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), oHasta.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), r.Frecuencia == FrecuenciaDelReparto.Anual ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.20", "el año") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.21", "el trimestre"), ComoSeLlama(r));
            }
        }
        return "";
    }

    /// <summary>Los que cuentan en un eje: activos, con centro de origen y del eje pedido.</summary>
    public static List<RepartoPeriodico> LasQueCuentan(IEnumerable<RepartoPeriodico> repartos, string? codEje)
    {
        string eje = (codEje ?? "").Trim();
        return (repartos ?? Enumerable.Empty<RepartoPeriodico>())
            .Where(r => r is not null && r.Activo)
            .Where(r => eje.Length == 0 || string.Equals((r.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase))
            .Where(r => (r.CodCentroOrigen ?? "").Trim().Length > 0)
            .OrderBy(r => r.Orden).ThenBy(r => r.IdDefinicion)
            .ToList();
    }

    /// <summary>
    /// Los destinos de un reparto. En "con una plantilla" son las líneas
    /// guardadas, quitando la del propio centro que reparte: repartiéndose a
    /// sí mismo no llegaría nunca a cero. En "a peso de lo que tienen" se
    /// calculan del importe de cada centro en el periodo, y solo cuentan los
    /// centros principales del eje que no estén de baja y tengan importe.
    /// </summary>
    public static List<LineaDePlantilla> LosDestinos(
        RepartoPeriodico? reparto,
        PlantillaDeReparto? plantilla,
        IEnumerable<LineaDePlantilla>? lineasDeLaPlantilla,
        IEnumerable<LoQueTieneUnCentro>? loQueTienen)
    {
        if (reparto is null)
            return new List<LineaDePlantilla>();

        string origen = (reparto.CodCentroOrigen ?? "").Trim();

        // The plantilla lines are used as they are stored. Only the origin centre's own line is
        // removed, so it cannot send part of its money to itself.
        if (reparto.Como == ComoRepartePeriodico.ConUnaPlantilla)
            return ReglasPlantillasDeReparto.ComoSeGuardanLasLineas(plantilla, lineasDeLaPlantilla)
                .Where(l => !string.Equals((l.CodCentro ?? "").Trim(), origen, StringComparison.OrdinalIgnoreCase))
                .ToList();

        var principales = (loQueTienen ?? Enumerable.Empty<LoQueTieneUnCentro>())
            .Where(c => c is not null && !c.EsComun && !c.EstaDeBaja)
            .Where(c => (c.CodCentro ?? "").Trim().Length > 0)
            .Where(c => !string.Equals((c.CodCentro ?? "").Trim(), origen, StringComparison.OrdinalIgnoreCase))
            .Where(c => string.Equals((c.CodEje ?? "").Trim(), (reparto.CodEje ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(c => Math.Abs(c.Importe) > 0m)
            .OrderBy(c => (c.CodCentro ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var lineas = principales.Select((c, i) => new LineaDePlantilla
        {
            Orden = i,
            CodCentro = (c.CodCentro ?? "").Trim(),
            Unidades = Math.Abs(c.Importe),
        }).ToList();
        return ReglasPlantillasDeReparto.PorcentajesDesdeLasUnidades(lineas);
    }

    /// <summary>
    /// Los comunes a los que manda dinero un reparto: en «con una plantilla»
    /// son los centros comunes que la plantilla menciona, y en «a peso de lo
    /// que tienen» ninguno, porque ahí solo cuentan los principales.
    /// </summary>
    public static List<string> LosComunesALosQueManda(
        RepartoPeriodico? reparto,
        PlantillaDeReparto? plantilla,
        IEnumerable<LineaDePlantilla>? lineasDeLaPlantilla,
        IEnumerable<LoQueTieneUnCentro>? centros)
    {
        // A reparto weighted by amounts never sends to a common centre, so it can never take part
        // in a cycle or an ordering mistake.
        if (reparto is null || reparto.Como == ComoRepartePeriodico.APesoDeLoQueTienen)
            return new List<string>();

        var comunes = new HashSet<string>((centros ?? Enumerable.Empty<LoQueTieneUnCentro>())
            .Where(c => c is not null && c.EsComun)
            .Select(c => (c.CodCentro ?? "").Trim()), StringComparer.OrdinalIgnoreCase);

        return ReglasPlantillasDeReparto.ComoSeGuardanLasLineas(plantilla, lineasDeLaPlantilla)
            .Select(l => (l.CodCentro ?? "").Trim())
            .Where(c => c.Length > 0 && comunes.Contains(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// El ciclo entre los repartos, o cadena vacía si no hay ninguno: dos
    /// comunes que se mandan el dinero el uno al otro no lo dejan llegar
    /// nunca a un centro principal.
    /// </summary>
    public static string ElBucleQueHay(IEnumerable<RepartoPeriodico>? repartos, Func<int, PlantillaDeReparto?> laPlantilla,
        Func<int, IEnumerable<LineaDePlantilla>?> susLineas, IEnumerable<LoQueTieneUnCentro>? centros)
    {
        // The axis is not filtered here, so a cycle is searched across every axis together.
        var activos = (repartos ?? Enumerable.Empty<RepartoPeriodico>())
            .Where(r => r is not null && r.Activo && (r.CodCentroOrigen ?? "").Trim().Length > 0)
            .ToList();
        if (activos.Count == 0)
            return "";

        var manda = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in activos)
        {
            string origen = (r.CodCentroOrigen ?? "").Trim();
            var comunesALosQueManda = LosComunesALosQueManda(r, laPlantilla?.Invoke(r.IdPlantilla), susLineas?.Invoke(r.IdPlantilla), centros);
            // Several repartos from the same origin share one list of destinations, so the graph
            // goes centre to centre, not reparto to reparto.
            if (!manda.TryGetValue(origen, out var unidos))
                manda[origen] = unidos = new List<string>();
            foreach (string c in comunesALosQueManda)
                if (!unidos.Contains(c, StringComparer.OrdinalIgnoreCase))
                    unidos.Add(c);
        }

        // Starting points are taken in order of code, so the same cycle is always reported from
        // the same centre.
        foreach (string arranque in manda.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            var camino = new List<string> { arranque };
            string? quedaElBucle = BuscarElBucle(arranque, arranque, manda, camino, 0);
            if (quedaElBucle is not null)
                return quedaElBucle;
        }
        return "";
    }

    /// <summary>Busca un camino de <paramref name="actual"/> de vuelta a <paramref name="arranque"/>.</summary>
    private static string? BuscarElBucle(string arranque, string actual, Dictionary<string, List<string>> manda, List<string> camino, int salto)
    {
        // If the path gets longer than TopeDeSaltos, it is reported as a loop even without having
        // closed.
        if (salto > TopeDeSaltos)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.22", "Los repartos dan vueltas: {0} y no se acaba nunca. Quita uno de los pasos."), string.Join(" → ", camino));

        if (!manda.TryGetValue(actual, out var destinos))
            return null;

        foreach (string destino in destinos)
        {
            if (string.Equals(destino, arranque, StringComparison.OrdinalIgnoreCase))
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.23", "Los repartos dan vueltas: {0} → {1}. Mientras esté así, ese dinero no llega nunca a un centro principal. Quita uno de los pasos."), string.Join(" → ", camino), destino);
            // A centre already on the path closes a cycle that does not pass through the start.
            // That cycle is found when the search starts from that centre.
            if (camino.Contains(destino, StringComparer.OrdinalIgnoreCase))
                continue; // cerrado por otro paso; si es este mismo, el de arriba.
            camino.Add(destino);
            var uno = BuscarElBucle(arranque, destino, manda, camino, salto + 1);
            if (uno is not null)
                return uno;
            // Backtracking: the step is removed from the path so the next branch starts from the
            // same prefix.
            camino.RemoveAt(camino.Count - 1);
        }
        return null;
    }

    /// <summary>
    /// Lo que un reparto manda a un «común» que reparte antes que él, y por
    /// tanto se queda ahí sin llegar a ningún centro principal, porque los
    /// repartos se hacen en orden. Solo los repartos que usan una plantilla
    /// dicen a quién mandan.
    /// </summary>
    public static List<(RepartoPeriodico Reparto, string CentroAlQueManda)> LosOrdenesMalPuestos(
        IEnumerable<RepartoPeriodico>? repartos,
        Func<int, PlantillaDeReparto?> laPlantilla,
        Func<int, IEnumerable<LineaDePlantilla>?> susLineas,
        IEnumerable<LoQueTieneUnCentro>? centros)
    {
        var malos = new List<(RepartoPeriodico, string)>();
        // The axis is not filtered here, so repartos on different axes are compared by order too.
        var activos = LasQueCuentan(repartos, null);
        if (activos.Count == 0)
            return malos;

        // El orden en que se reparte cada centro: el primero de sus repartos.
        var ordenPorCentro = new Dictionary<string, (int Orden, int Id)>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in activos)
        {
            string origen = (r.CodCentroOrigen ?? "").Trim();
            var nuevo = (r.Orden, r.IdDefinicion);
            // A centre's turn is its earliest reparto by Orden and then IdDefinicion. Sending to
            // it is only wrong if that turn comes before the sender.
            if (!ordenPorCentro.TryGetValue(origen, out var actual) || EsAntes(nuevo, actual))
                ordenPorCentro[origen] = nuevo;
        }

        foreach (var r in activos)
        {
            var yo = (r.Orden, r.IdDefinicion);

            foreach (string alQueManda in LosComunesALosQueManda(r, laPlantilla?.Invoke(r.IdPlantilla), susLineas?.Invoke(r.IdPlantilla), centros))
            {
                // A common centre with no active reparto never shows up here, because it has no
                // turn in the dictionary.
                if (ordenPorCentro.TryGetValue(alQueManda, out var suOrden) && EsAntes(suOrden, yo))
                    malos.Add((r, alQueManda));
            }
        }
        return malos;
    }

    /// <summary>Si un número de orden va antes que otro en la pasada.</summary>
    private static bool EsAntes((int Orden, int Id) a, (int Orden, int Id) b)
        => a.Orden < b.Orden || (a.Orden == b.Orden && a.Id < b.Id);

    /// <summary>
    /// Los malos órdenes convertidos en el aviso que se le enseña al usuario.
    /// </summary>
    public static string ElAvisoDeLosOrdenes(IEnumerable<(RepartoPeriodico Reparto, string CentroAlQueManda)>? malos)
    {
        var lista = (malos ?? Enumerable.Empty<(RepartoPeriodico, string)>()).ToList();
        if (lista.Count == 0)
            return "";

        var cuales = lista.Select(m => string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.24", "{0} (orden {1}) manda a {2}, que reparte antes"), ComoSeLlama(m.Reparto), m.Reparto.Orden, m.CentroAlQueManda)).ToList();
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.25", "Hay repartos que mandan dinero a un centro común que reparte ANTES que ellos, así que ese dinero se queda ahí y no llega a ningún centro principal. Súbeles el orden al que recibe, o bájaselo al que manda: {0}."), string.Join("; ", cuales));
    }

    /// <summary>
    /// Lo que no puede pasar y hay que pararlo antes de guardar, o cadena vacía
    /// si todo está bien. El <paramref name="plantilla"/> es el registro al
    /// que apunta <c>IdPlantilla</c>; <paramref name="lineasDeLaPlantilla"/> sus
    /// líneas. El <paramref name="centros"/> sirve para saber si el centro que
    /// reparte está en el maestro y es común, y <paramref name="losOtros"/>
    /// para que dos repartos no repartan la misma cuenta sin saberlo.
    /// </summary>
    public static string PorQueNoSePuedeGuardar(
        RepartoPeriodico? reparto,
        PlantillaDeReparto? plantilla,
        IEnumerable<LineaDePlantilla>? lineasDeLaPlantilla,
        IEnumerable<LoQueTieneUnCentro>? centros,
        IEnumerable<RepartoPeriodico>? losOtros,
        Func<int, PlantillaDeReparto?>? laPlantilla = null,
        Func<int, IEnumerable<LineaDePlantilla>?>? susLineas = null)
    {
        if (reparto is null)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.26", "No hay ningún reparto que guardar.");

        string origen = (reparto.CodCentroOrigen ?? "").Trim();
        if (origen.Length == 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.27", "Falta decir qué centro común reparte.");
        if ((reparto.Nombre ?? "").Trim().Length == 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.28", "El reparto tiene que llevar un nombre.");
        if (reparto.Orden < 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.29", "El orden no puede ser negativo.");

        var loQueTieneCadaCentro = (centros ?? Enumerable.Empty<LoQueTieneUnCentro>())
            .Where(c => c is not null).ToList();
        LoQueTieneUnCentro? centro = loQueTieneCadaCentro.FirstOrDefault(c =>
            string.Equals((c.CodCentro ?? "").Trim(), origen, StringComparison.OrdinalIgnoreCase));
        // Sin la lista de centros no se puede comprobar y el reparto se da por
        // bueno; con ella, un centro que no está en el maestro es un error de tecleo.
        if (loQueTieneCadaCentro.Count > 0 && centro is null)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.30", "El centro {0} no está en el maestro de centros."), origen);
        if (centro is not null && !centro.EsComun)
            return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.31", "El centro {0} es un centro principal, y un principal no reparte: repartiéndolo, su resultado se iría a los otros centros y el informe lo enseñaría a cero. Los que reparten son los comunes (limpieza, administración, el alquiler). Cámbiale el tipo en el maestro de centros, o elige otro."), origen);

        string pisa = PorQueNoValenLasCuentas(reparto.Cuentas);
        if (pisa.Length > 0)
            return pisa;

        // Frecuencia may hold an integer outside the enum, for example one read from the database.
        if (!Enum.IsDefined(typeof(FrecuenciaDelReparto), reparto.Frecuencia))
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.32", "La frecuencia del reparto no es ninguna de las que hay (cada mes, cada trimestre o una vez al año).");

        var aparte = (losOtros ?? Enumerable.Empty<RepartoPeriodico>())
            .Where(r => r is not null && r.Activo && r.IdDefinicion != reparto.IdDefinicion).ToList();
        // Solo un reparto activo puede pisar las cuentas de sus hermanos activos.
        if (reparto.Activo)
            foreach (var otro in LosHermanos(reparto, aparte))
            {
                string cogidas = LoQueSePisa(reparto.Cuentas, otro.Cuentas);
                if (cogidas.Length != 0)
                    return string.Format(
                        CultureInfo.CurrentCulture,
                        LanguageService.T("Analitica.Regla.RepartosPeriodicos.33", "El reparto «{0}» ya reparte {1} de {2}, y con los dos se repartiría dos veces lo mismo. Dile a cada uno qué cuentas reparte (deja vacío solo el que se lleve el resto), o da de baja uno de los dos.")
                        , ComoSeLlama(otro), cogidas, origen);
            }

        if (reparto.Como == ComoRepartePeriodico.ConUnaPlantilla)
        {
            // An id of zero or less means no plantilla was chosen.
            if (reparto.IdPlantilla <= 0)
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.34", "Falta elegir con qué plantilla reparte {0}."), origen);
            if (plantilla is null)
                return LanguageService.T("Analitica.Regla.RepartosPeriodicos.35", "La plantilla elegida ya no existe.");
            if (!plantilla.Activo)
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.36", "La plantilla {0} está de baja, así que este reparto no repartiría nada."), ReglasPlantillasDeReparto.ComoSeLlama(plantilla));

            var lineas = ReglasPlantillasDeReparto.ComoSeGuardanLasLineas(plantilla, lineasDeLaPlantilla);
            if (lineas.Count == 0)
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.37", "La plantilla {0} no tiene ninguna línea."), ReglasPlantillasDeReparto.ComoSeLlama(plantilla));
            // The plantilla lines are checked before the stored rules, so that pointing at the
            // origin itself gets its own message.
            if (lineas.Any(l => string.Equals((l.CodCentro ?? "").Trim(), origen, StringComparison.OrdinalIgnoreCase)))
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.38", "La plantilla {0} reparte una parte a {1}, que es el centro que está repartiendo. Así nunca llegaría a cero: cada pasada se quedaría con su parte. Quita esa línea de la plantilla, o elige otra plantilla."), ReglasPlantillasDeReparto.ComoSeLlama(plantilla), origen);

            string queFalla = ReglasPlantillasDeReparto.PorQueNoSePuedeGuardar(plantilla, lineas, null);
            if (queFalla.Length > 0)
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.39", "La plantilla {0} no sirve para repartir: {1}"), ReglasPlantillasDeReparto.ComoSeLlama(plantilla), queFalla);
        }

        // Un ciclo de hermanos se mira con el reparto ya metido en la lista,
        // que es como estará en la base y como lo verá cualquier otro cálculo.
        string ciclo = ElBucleQueHay(
            aparte.Concat(new[] { reparto }),
            id => id == reparto.IdPlantilla ? plantilla ?? laPlantilla?.Invoke(id) : laPlantilla?.Invoke(id),
            id => id == reparto.IdPlantilla ? lineasDeLaPlantilla ?? susLineas?.Invoke(id) : susLineas?.Invoke(id),
            loQueTieneCadaCentro);
        if (ciclo.Length > 0)
            return ciclo;

        return "";
    }

    /// <summary>Si <paramref name="reparto"/> se puede guardar.</summary>
    public static bool SePuedeGuardar(RepartoPeriodico? reparto, PlantillaDeReparto? plantilla,
        IEnumerable<LineaDePlantilla>? lineasDeLaPlantilla, IEnumerable<LoQueTieneUnCentro>? centros, IEnumerable<RepartoPeriodico>? losOtros,
        Func<int, PlantillaDeReparto?>? laPlantilla = null, Func<int, IEnumerable<LineaDePlantilla>?>? susLineas = null)
        => PorQueNoSePuedeGuardar(reparto, plantilla, lineasDeLaPlantilla, centros, losOtros, laPlantilla, susLineas).Length == 0;

    /// <summary>
    /// Lo que se pierde al borrar un reparto que ya está hecho, o cadena vacía
    /// si no se había ejecutado nunca. No impide borrar: lo que movió se queda
    /// como está, y lo que se pierde es poder deshacerlo desde aquí.
    /// </summary>
    public static string LoQuePasaSiSeBorra(int cuantasEjecuciones)
        => cuantasEjecuciones > 0
            ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.40", "Este reparto se ha ejecutado {0} {1}. Lo que movió se queda como está y sigue saliendo en el mayor analítico; lo que se pierde es poder deshacerlo desde aquí. Si quieres deshacerlo, hazlo antes de borrar el reparto."), cuantasEjecuciones, cuantasEjecuciones == 1 ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.41", "vez") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.42", "veces"))
            : "";

    /// <summary>
    /// Qué hará una pasada y qué dejará sin hacer, reparto a reparto de los
    /// del eje, en su orden. <paramref name="filas"/> es el estado de la base
    /// al lanzarla; lo que escribe cada reparto se suma a esas filas, así que
    /// el siguiente reparto calcula sobre el estado ya cambiado.
    /// </summary>
    public static List<LoQueHaceUnReparto> LoQueSeVaARepartir(
        IEnumerable<RepartoPeriodico>? repartos,
        string? codEje,
        IEnumerable<FilaImputada>? filas,
        IEnumerable<LoQueTieneUnCentro>? maestro,
        DateTime desde, DateTime hasta,
        Func<int, PlantillaDeReparto?> laPlantilla, Func<int, IEnumerable<LineaDePlantilla>?> susLineas,
        int idReparto = 0)
    {
        var porReparto = new List<LoQueHaceUnReparto>();
        var todos = (repartos ?? Enumerable.Empty<RepartoPeriodico>()).Where(r => r is not null).ToList();
        var activos = LasQueCuentan(todos, codEje);
        if (activos.Count == 0)
            return porReparto;

        var centros = (maestro ?? Enumerable.Empty<LoQueTieneUnCentro>()).Where(c => c is not null).ToList();
        // Zero rows are dropped here, and the lists built from them never count them. Rows written
        // by earlier repartos are appended to this same list further down.
        var base_ = (filas ?? Enumerable.Empty<FilaImputada>()).Where(f => f is not null && f.Importe != 0).ToList();
        // Only repartos that actually wrote something go in here, so one that was skipped never
        // blocks a sibling that comes after it.
        var yaRepartidos = new List<RepartoPeriodico>();

        foreach (RepartoPeriodico r in activos)
        {
            string origen = (r.CodCentroOrigen ?? "").Trim();

            (DateTime Desde, DateTime Hasta)? su = ElPeriodoDelReparto(r, desde, hasta);
            if (su is null)
            {
                // It is marked NoTocaEnEstaPasada so that ElSaldoDeLosComunes can tell money held
                // back for the close apart from money left unallocated.
                porReparto.Add(new LoQueHaceUnReparto { Reparto = r, PorQueNoSeHace = PorQueNoToca(r), NoTocaEnEstaPasada = true });
                continue;
            }
            DateTime pd = su.Value.Desde;
            DateTime ph = su.Value.Hasta;

            // Si otro reparto del mismo centro ya repartió esas cuentas en esta
            // pasada, éste no hace nada y se dice con cuál.
            RepartoPeriodico? yaRepartidoPor = yaRepartidos.FirstOrDefault(y =>
                string.Equals((y.CodCentroOrigen ?? "").Trim(), origen, StringComparison.OrdinalIgnoreCase)
                && LoQueSePisa(y.Cuentas, r.Cuentas).Length > 0);
            if (yaRepartidoPor is not null)
            {
                porReparto.Add(new LoQueHaceUnReparto { Reparto = r, PorQueNoSeHace = string.Format(
                    CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.43", "El centro {0} ya ha repartido esas cuentas en esta pasada (con «{1}»), así que este reparto no hace nada. Deja solo uno de los dos."),
                    origen, ComoSeLlama(yaRepartidoPor)) });
                continue;
            }

            // The filter uses the whole list, including inactive and other-axis repartos. That way
            // an empty-list reparto only takes what no sibling claims.
            var delPeriodo = base_.Where(f => string.Equals((f.CodCentro ?? "").Trim(), origen, StringComparison.OrdinalIgnoreCase)
                                            && f.FechaAnalitica.Date >= pd && f.FechaAnalitica.Date <= ph
                                            && EntraLaCuenta(r, f.CodCuenta, todos)).ToList();

            // Un apunte que ya suma cero en el centro (por fecha, asiento,
            // sección y apunte) no se vuelve a repartir.
            var ceroEnElDiario = delPeriodo
                .GroupBy(f => (f.FechaAsiento.Date, f.Asiento, (f.Seccion ?? "").Trim(), f.Apunte))
                .Where(g => g.Sum(f => f.Importe) == 0)
                .Select(g => g.Key)
                .ToHashSet();
            if (ceroEnElDiario.Count > 0)
                delPeriodo = delPeriodo.Where(f => !ceroEnElDiario.Contains((f.FechaAsiento.Date, f.Asiento, (f.Seccion ?? "").Trim(), f.Apunte))).ToList();
            decimal seMandaNeto = delPeriodo.Sum(f => f.Importe);
            // The net can be zero even when rows remain, for example +50 on one line and −50 on
            // another. In that case nothing is written, even though each row on its own would be
            // spread.
            if (seMandaNeto == 0)
            {
                porReparto.Add(new LoQueHaceUnReparto { Reparto = r, Desde = pd, Hasta = ph,
                    PorQueNoSeHace = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.44", "No hay nada que repartir en {0}{1} en este periodo."), origen, LasCuentasDe(r.Cuentas).Count > 0 ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.45", " en las cuentas {0}"), string.Join(", ", LasCuentasDe(r.Cuentas))) : "") });
                continue;
            }

            // Lo que tiene cada centro en el periodo, con lo que ya se haya
            // movido antes, para «a peso de lo que tienen».
            var saldo = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in base_.Where(f => f.FechaAnalitica.Date >= pd && f.FechaAnalitica.Date <= ph))
            {
                string c = (f.CodCentro ?? "").Trim();
                saldo[c] = (saldo.TryGetValue(c, out decimal s) ? s : 0m) + f.Importe;
            }
            // Balances are rebuilt from the master list, so a centre that has rows but is missing
            // from the master never counts as a destination.
            var loQueTieneElCentro = centros.Select(c => new LoQueTieneUnCentro
            {
                CodEje = c.CodEje, CodCentro = c.CodCentro, EsComun = c.EsComun, EstaDeBaja = c.EstaDeBaja,
                Importe = saldo.TryGetValue((c.CodCentro ?? "").Trim(), out decimal cs) ? cs : 0m,
            }).ToList();

            var destinos = LosDestinos(r, laPlantilla?.Invoke(r.IdPlantilla), susLineas?.Invoke(r.IdPlantilla), loQueTieneElCentro);
            if (destinos.Count == 0)
            {
                porReparto.Add(new LoQueHaceUnReparto { Reparto = r, Desde = pd, Hasta = ph,
                    PorQueNoSeHace = r.Como == ComoRepartePeriodico.APesoDeLoQueTienen
                        ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.46", "No hay ningún centro principal con movimiento en este periodo, así que no hay a peso de qué repartir {0}."), origen)
                        : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.47", "La plantilla de {0} no tiene a dónde repartir."), origen) });
                continue;
            }

            var escrituras = new List<(FilaImputada Fila, List<ImputacionAnalitica> Imputaciones)>();
            var porDestino = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var fila in delPeriodo)
            {
                // Mismo cálculo que el que escribe, con su mismo redondeo por
                // destino: el aviso y la frase de después no pueden decir
                // cifras que el repartir no vaya a escribir.
                var loEscrito = LoQueSeEscribeDeUnaFila(fila, r, destinos, idReparto);
                if (loEscrito.Count == 0)
                    continue;
                escrituras.Add((fila, loEscrito));
                // Lo escrito se suma a la base en memoria, para que el
                // siguiente reparto calcule sobre lo mismo que habrá en la base.
                foreach (var imp in loEscrito)
                    base_.Add(new FilaImputada
                    {
                        FechaAsiento = fila.FechaAsiento, FechaAnalitica = fila.FechaAnalitica, Asiento = fila.Asiento, Apunte = fila.Apunte, Seccion = fila.Seccion,
                        CodEje = fila.CodEje, CodCentro = imp.CodCentro, Importe = imp.Importe, CodCuenta = fila.CodCuenta
                    });
                // The line that clears the origin centre is left out of the totals. Only the
                // shares sent to destinations make up the Trozos.
                foreach (var imp in loEscrito)
                    if (!string.Equals(imp.CodCentro, origen, StringComparison.OrdinalIgnoreCase))
                        porDestino[imp.CodCentro] = (porDestino.TryGetValue(imp.CodCentro, out decimal a) ? a : 0m) + imp.Importe;
            }

            porReparto.Add(new LoQueHaceUnReparto
            {
                Reparto = r, ImporteQueSale = seMandaNeto, Desde = pd, Hasta = ph,
                Escrituras = escrituras,
                Trozos = destinos
                    .Where(d => porDestino.ContainsKey((d.CodCentro ?? "").Trim()))
                    .Select(d => new TrozoDeUnReparto
                    {
                        IdDefinicion = r.IdDefinicion, CodCentroOrigen = origen,
                        CodCentroDestino = (d.CodCentro ?? "").Trim(),
                        Importe = porDestino[(d.CodCentro ?? "").Trim()],
                        Porcentaje = d.Porcentaje, Unidades = d.Unidades
                    }).ToList()
            });
            // This is added only after the writes, so a reparto that was skipped for any reason
            // above never blocks a sibling.
            yaRepartidos.Add(r);
        }
        return porReparto;
    }

    /// <summary>
    /// El saldo que le queda a cada centro común en el periodo, contando lo
    /// que escribe la pasada, separado según lo lleve o no un reparto que no
    /// toca en esta pasada (un trimestral o un anual que lo repartirá al cierre).
    /// </summary>
    private static IEnumerable<(string Centro, decimal Importe, bool SeRepartio)> ElSaldoDeLosComunes(
        IEnumerable<FilaImputada>? filas, IEnumerable<LoQueTieneUnCentro>? maestro,
        IEnumerable<LoQueHaceUnReparto>? loQueSeHace, DateTime desde, DateTime hasta)
    {
        var loQueSeHizo = (loQueSeHace ?? Enumerable.Empty<LoQueHaceUnReparto>()).Where(h => h is not null).ToList();
        var esComun = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in (maestro ?? Enumerable.Empty<LoQueTieneUnCentro>()).Where(c => c is not null))
            esComun[(c.CodCentro ?? "").Trim()] = c.EsComun;
        var todos = loQueSeHizo.Select(h => h.Reparto).ToList();
        var noTocan = loQueSeHizo.Where(h => h.NoTocaEnEstaPasada).Select(h => h.Reparto).ToList();
        // A common centre's money counts as held back only if the reparto that takes that account
        // is one that does not fall due in this run.
        bool seRepartio(string centro, string? cuenta) => noTocan.Any(r =>
            string.Equals((r.CodCentroOrigen ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase)
            && EntraLaCuenta(r, cuenta, todos));

        var apuntes = (filas ?? Enumerable.Empty<FilaImputada>()).Where(f => f is not null)
            .Select(f => ((f.CodCentro ?? "").Trim(), f.CodCuenta ?? "", f.FechaAsiento, f.Importe))
            .Concat(loQueSeHizo.SelectMany(h => h.Escrituras).SelectMany(e => e.Imputaciones.Select(i => ((i.CodCentro ?? "").Trim(), e.Fila.CodCuenta ?? "", e.Fila.FechaAsiento, i.Importe))));

        var saldo = new Dictionary<(string Centro, bool SeRepartio), decimal>();
        foreach (var (centro, cuenta, fecha, importe) in apuntes)
        {
            // The filter uses the posting date, FechaAsiento, not the analytic date that
            // LoQueSeVaARepartir uses.
            if (fecha.Date < desde.Date || fecha.Date > hasta.Date)
                continue;
            if (!esComun.TryGetValue(centro, out bool comun) || !comun)
                continue;
            // The key is uppercased so that differences in case do not split one centre's balance
            // in two.
            var clave = (centro.ToUpperInvariant(), seRepartio(centro, cuenta));
            saldo[clave] = (saldo.TryGetValue(clave, out decimal s) ? s : 0m) + importe;
        }
        return saldo.Where(p => p.Value != 0)
            .OrderByDescending(p => Math.Abs(p.Value)).ThenBy(p => p.Key.Centro, StringComparer.OrdinalIgnoreCase)
            .Select(p => (esComun.Keys.First(k => string.Equals(k, p.Key.Centro, StringComparison.OrdinalIgnoreCase)), p.Value, p.Key.SeRepartio))
            .ToList();
    }

    /// <summary>Lo que una pasada se deja por repartir de los comunes, con su cifra.</summary>
    public static List<(string Centro, decimal Importe)> LoQueQuedaSinRepartir(
        IEnumerable<FilaImputada>? filas, IEnumerable<LoQueTieneUnCentro>? maestro,
        IEnumerable<LoQueHaceUnReparto>? loQueSeHace, DateTime desde, DateTime hasta)
        => ElSaldoDeLosComunes(filas, maestro, loQueSeHace, desde, hasta)
            .Where(x => !x.SeRepartio).Select(x => (x.Centro, x.Importe)).ToList();

    /// <summary>
    /// Lo que espera a un reparto que no toca en esta pasada y lo llevará al
    /// cierre del trimestre o del año, con su cifra para avisar de ello.
    /// </summary>
    public static List<(string Centro, decimal Importe)> LoQueEsperaAlCierre(
        IEnumerable<FilaImputada>? filas, IEnumerable<LoQueTieneUnCentro>? maestro,
        IEnumerable<LoQueHaceUnReparto>? loQueSeHace, DateTime desde, DateTime hasta)
        => ElSaldoDeLosComunes(filas, maestro, loQueSeHace, desde, hasta)
            .Where(x => x.SeRepartio).Select(x => (x.Centro, x.Importe)).ToList();

    /// <summary>
    /// Lo que piensa hacer una pasada, contado y con su nombre, para confirmarlo
    /// antes de correrla: el importe total, cuántos comunes y centros y cuántas imputaciones.
    /// </summary>
    public static string LoQueSeVaAHacer(IEnumerable<LoQueHaceUnReparto>? loQueSeHace, int cuantasFilas)
    {
        var haceAlgo = (loQueSeHace ?? Enumerable.Empty<LoQueHaceUnReparto>()).Where(h => h is not null && h.SeHace).ToList();
        if (haceAlgo.Count == 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.48", "No hay nada que repartir en este periodo.");

        // The total uses absolute amounts, so a negative net still counts as money moved.
        decimal valor = haceAlgo.Sum(h => Math.Abs(h.ImporteQueSale));
        int centros = haceAlgo.SelectMany(h => h.Trozos).Select(t => (t.CodCentroDestino ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return string.Format(
            CultureInfo.CurrentCulture,
            LanguageService.T("Analitica.Regla.RepartosPeriodicos.49", "Se van a repartir {0} de {1} {2} entre {3} {4}, moviendo {5} {6}. Se puede deshacer."),
            valor.ToString("N2", CultureInfo.CurrentCulture), haceAlgo.Count, haceAlgo.Count == 1 ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.50", "centro común") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.51", "centros comunes"), centros, centros == 1 ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.52", "centro") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.53", "centros"),
            cuantasFilas, cuantasFilas == 1 ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.54", "imputación") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.55", "imputaciones"));
    }

    /// <summary>
    /// Por qué un periodo no se puede repartir, o cadena vacía si se puede:
    /// un periodo al revés, ningún reparto activo en el eje, o un ciclo entre
    /// los repartos.
    /// </summary>
    public static string PorQueNoSePuedeEjecutar(DateTime desde, DateTime hasta, IEnumerable<RepartoPeriodico>? repartos, string? codEje,
        Func<int, PlantillaDeReparto?> laPlantilla, Func<int, IEnumerable<LineaDePlantilla>?> susLineas,
        IEnumerable<LoQueTieneUnCentro>? centros)
    {
        // A run of a single day, where start and end are equal, is allowed.
        if (hasta < desde)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.56", "El periodo está al revés: la fecha de fin es anterior a la de inicio.");

        var activos = LasQueCuentan(repartos, codEje);
        if (activos.Count == 0)
            return LanguageService.T("Analitica.Regla.RepartosPeriodicos.57", "No hay ningún reparto activo que hacer. Crea uno diciendo qué centro común reparte y con qué criterio.");

        // Only the active repartos on the axis are checked for cycles, unlike on save, where every
        // active one is checked.
        string ciclo = ElBucleQueHay(activos, laPlantilla, susLineas, centros);
        if (ciclo.Length > 0)
            return ciclo;

        return "";
    }

    /// <summary>
    /// Las imputaciones que repartir una fila escribe, sin tocar el propio
    /// apunte: una que quita el importe del centro que reparte, con el signo
    /// cambiado para dejarlo a cero, y una por destino con su parte, todas
    /// con <c>OrigenDeLaImputacion.Reparto</c> y la referencia del reparto.
    /// Si no hay destinos no se escribe nada. El mismo cálculo lo usan la
    /// tabla de lo que hará cada reparto y el que se guarda.
    /// </summary>
    public static List<ImputacionAnalitica> LoQueSeEscribeDeUnaFila(FilaImputada? fila, RepartoPeriodico? reparto, IEnumerable<LineaDePlantilla> destinos, int idReparto)
    {
        var loEscrito = new List<ImputacionAnalitica>();
        if (fila is null || reparto is null || fila.Importe == 0)
            return loEscrito;

        var lineas = (destinos ?? Enumerable.Empty<LineaDePlantilla>()).Where(d => d is not null && (d.CodCentro ?? "").Trim().Length > 0).ToList();
        if (lineas.Count == 0)
            return loEscrito;

        string origen = (reparto.CodCentroOrigen ?? "").Trim();
        string eje = (reparto.CodEje ?? "").Trim();
        loEscrito.Add(new ImputacionAnalitica
        {
            CodEje = eje, CodCentro = origen, Importe = -fila.Importe, Porcentaje = -100m,
            Origen = OrigenDeLaImputacion.Reparto, IdReparto = idReparto,
            IdPlantilla = reparto.Como == ComoRepartePeriodico.ConUnaPlantilla ? reparto.IdPlantilla : 0,
            CentroOrigenDelReparto = origen,
        });
        // The splitting is left to ReglasAnalitica.Repartir. Whatever rounding it does decides the
        // figures shown in the preview.
        foreach (ImputacionAnalitica imp in ReglasAnalitica.Repartir(fila.Importe, lineas.Select(d => new LineaDeReparto { CodEje = eje, CodCentro = d.CodCentro, Porcentaje = d.Porcentaje, Unidades = d.Unidades }).ToList(),
                            OrigenDeLaImputacion.Reparto, 0, idReparto, reparto.Como == ComoRepartePeriodico.ConUnaPlantilla ? reparto.IdPlantilla : 0))
            loEscrito.Add(new ImputacionAnalitica
            {
                CodEje = imp.CodEje, CodCentro = imp.CodCentro, Importe = imp.Importe, Porcentaje = imp.Porcentaje, Unidades = imp.Unidades,
                Origen = OrigenDeLaImputacion.Reparto, IdReparto = imp.IdReparto, IdPlantilla = imp.IdPlantilla, CentroOrigenDelReparto = origen,
            });
        return loEscrito;
    }

    /// <summary>
    /// Si lo escrito suma cero, es decir, no cambia el total del apunte.
    /// </summary>
    public static bool NoMueveElApunte(IEnumerable<ImputacionAnalitica>? loEscrito)
        => (loEscrito ?? Enumerable.Empty<ImputacionAnalitica>()).Where(i => i is not null).Sum(i => i.Importe) == 0m;

    /// <summary>Lo que se dice al avisar de que ya está repartido eso.</summary>
    public static string ElAvisoDeQueYaEstaHecho(DateTime cuando, decimal importeMovido, int cuantasImputaciones)
    {
        var culture = CultureInfo.CurrentCulture;
        string mensaje = LanguageService.T("Analitica.Regla.RepartosPeriodicos.58", "Este periodo ya tiene un reparto hecho el {0}, que movió {1} en {2} {3}. Si lo vuelves a lanzar se deshace el anterior y se hace de nuevo; los centros principales NO se llevan el gasto dos veces.");
        return string.Format(culture, mensaje, cuando.ToString("dd/MM/yyyy", culture),
            importeMovido.ToString("N2", culture), cuantasImputaciones, cuantasImputaciones == 1 ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.59", "imputación") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.60", "imputaciones"));
    }

    /// <summary>Lo que se va a deshacer, para enseñárselo antes de hacerlo.</summary>
    public static string LoQueSeVaADeshacer(decimal importeMovido, int cuantasImputaciones)
        => cuantasImputaciones > 0
            ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.RepartosPeriodicos.62", "Se van a quitar {0} {1} por {2}, y los centros comunes volverán a tener lo que tenían. No se toca nada más."), cuantasImputaciones, cuantasImputaciones == 1 ? LanguageService.T("Analitica.Regla.RepartosPeriodicos.63", "imputación") : LanguageService.T("Analitica.Regla.RepartosPeriodicos.64", "imputaciones"), importeMovido.ToString("N2", CultureInfo.CurrentCulture))
            : LanguageService.T("Analitica.Regla.RepartosPeriodicos.61", "Ese reparto no movió nada, así que no hay nada que deshacer.");
}
