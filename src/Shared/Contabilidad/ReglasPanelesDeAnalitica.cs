using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Lo que decide el montaje por tramos, los paneles de cuadre y el cambio en masa de centro.
///
/// No hace falta la base de datos en ningún sitio: recibe apuntes y devuelve un veredicto.
/// </summary>
public static class ReglasPanelesDeAnalitica
{
    /// <summary>
    /// Si el montaje por tramos se puede guardar tal como está.
    ///
    /// • Al menos un tramo. Sin ninguno, ninguna cuenta llevaría analítica y el módulo dejaría
    ///   de anotar sin avisar.
    /// • Cada tramo con desde y hasta, y los dos son números de cuenta.
    /// • Desde que no empiece después de acabar.
    /// • El mismo tramo no está dos veces.
    ///
    /// Lo que NO se comprueba es si un tramo pisa a otro distinto.
    /// </summary>
    public static LoQueImpide SePuedenGuardarLosRangos(IEnumerable<RangoDeCuentasAnaliticas> rangos)
    {
        // Null items are dropped before counting, so a list holding only nulls counts as empty and
        // is refused like an empty one.
        var lista = (rangos ?? Enumerable.Empty<RangoDeCuentasAnaliticas>()).Where(r => r != null).ToList();

        if (lista.Count == 0)
        {
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.PanelesDeAnalitica.1", "Tiene que quedar al menos un tramo. Sin ninguno, ninguna cuenta llevaría analítica y el módulo dejaría de anotar sin avisar. Si lo que quieres es apagarlo, deja un tramo y ponlo en «no se usa».") };
        }

        foreach (var r in lista)
        {
            var desde = (r.Desde ?? "").Trim();
            var hasta = (r.Hasta ?? "").Trim();

            if (desde.Length == 0 || hasta.Length == 0)
                return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.PanelesDeAnalitica.2", "Hay un tramo sin «desde» o sin «hasta».") };

            if (!desde.All(char.IsDigit) || !hasta.All(char.IsDigit))
                return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PanelesDeAnalitica.3", "El tramo «{0}»–«{1}» tiene algo que no es un número de cuenta."), desde, hasta) };

            // Para comparar cuentas de distinta longitud se rellenan a la misma: el desde con
            // ceros y el hasta con nueves.
            int ancho = Math.Max(desde.Length, hasta.Length);
            // Padding lets a short account stand for its whole range: "6" to "62" compares as "60"
            // against "69" and passes, while "63" to "6" compares as "63" against "69" and also
            // passes.
            if (string.CompareOrdinal(desde.PadRight(ancho, '0'), hasta.PadRight(ancho, '9')) > 0)
                return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PanelesDeAnalitica.4", "El tramo «{0}»–«{1}» empieza después de acabar."), desde, hasta) };
        }

        // El mismo tramo, desde y hasta iguales, no puede estar dos veces.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in lista)
        {
            // The key is desde-hasta after trimming, compared ignoring case, so " 600 "–"699" and
            // "600"–"699" count as the same range; ranges that merely overlap never collide here.
            var cada = (r.Desde ?? "").Trim() + "-" + (r.Hasta ?? "").Trim();
            // The first repeat stops the check, and its message shows the joined key with the
            // hyphen.
            if (!vistos.Add(cada))
                return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PanelesDeAnalitica.5", "El tramo «{0}» está dos veces."), cada) };
        }

        return new LoQueImpide();
    }

    /// <summary>
    /// Cómo se escribe un tramo: la cuenta, o desde–hasta, y detrás lo que significa su uso.
    /// </summary>
    public static string ComoSeDiceElTramo(RangoDeCuentasAnaliticas? rango)
    {
        if (rango == null) return "";
        var desde = (rango.Desde ?? "").Trim();
        var hasta = (rango.Hasta ?? "").Trim();
        // When desde and hasta are equal only one number is written; comparison is ordinal, so "6"
        // and "06" print as a range.
        return (string.Equals(desde, hasta, StringComparison.Ordinal) ? desde : desde + "–" + hasta)
             + " · " + ComoSeDiceElUso(rango.Uso);
    }

    /// <summary>Lo que significa cada uso, en cristiano.</summary>
    public static string ComoSeDiceElUso(UsoDeLaAnalitica uso) => uso switch
    {
        UsoDeLaAnalitica.NoSeUsa    => LanguageService.T("Analitica.Regla.PanelesDeAnalitica.6", "no lleva analítica"),
        UsoDeLaAnalitica.Opcional   => LanguageService.T("Analitica.Regla.PanelesDeAnalitica.7", "lleva analítica, y se puede dejar sin centro"),
        UsoDeLaAnalitica.Obligatoria => LanguageService.T("Analitica.Regla.PanelesDeAnalitica.8", "lleva analítica y hace falta"),
        _ => "",
    };

    /// <summary>
    /// El resumen del cuadre de los apuntes. No hay nada de color aquí: el color es cosa de
    /// quien pinta.
    /// </summary>
    public static ResumenDelCuadre ElCuadre(IEnumerable<ApunteConAnalitica> apuntes)
    {
        var lista = (apuntes ?? Enumerable.Empty<ApunteConAnalitica>()).Where(a => a != null).ToList();
        int aMedias = 0, sinNada = 0, descuadrados = 0;

        foreach (var a in lista)
        {
            // The order of the checks makes the three counters exclusive: an out-of-balance entry
            // never counts as unallocated or partial, and an entry with zero amount and zero
            // allocation falls into none.
            if (EstaDescuadrado(a)) descuadrados++;
            else if (a.Imputado == 0m && a.Importe != 0m) sinNada++;
            else if (a.Pendiente != 0m) aMedias++;
        }

        // The sums run over every entry, out of balance ones included, so EnLaAnalitica can exceed
        // EnLaContabilidad even when the counters look fine.
        return new ResumenDelCuadre
        {
            Apuntes                = lista.Count,
            EnLaContabilidad       = lista.Sum(a => a.Importe),
            EnLaAnalitica          = lista.Sum(a => a.Imputado),
            AMedias                = aMedias,
            SinNada                = sinNada,
            Descuadrados           = descuadrados,
            EnElCentroPendiente    = lista.Sum(a => a.EnElCentroPendiente),
            ApuntesEnElCentroPendiente = lista.Count(a => a.EnElCentroPendiente != 0m),
        };
    }

    /// <summary>
    /// Si la analítica de un apunte reparte más de lo que el apunte pone en la cuenta, o al
    /// otro lado: con el signo contrario al del apunte.
    /// </summary>
    public static bool EstaDescuadrado(ApunteConAnalitica apunte)
    {
        if (apunte == null) return false;
        // Nothing allocated is never out of balance, even when the entry has an amount; that case
        // is "sin nada" in the summary instead.
        if (apunte.Imputado == 0m) return false;                    // no está analizado y no hay nada que comparar

        // Sin importe en el apunte, todo lo que va a la analítica es de más.
        if (apunte.Importe == 0m)
            return apunte.Imputado != 0m;

        // A sign mismatch is flagged even when the allocated amount is smaller, for example an
        // entry of 100 with -10 allocated.
        if (Math.Sign(apunte.Imputado) != Math.Sign(apunte.Importe)) // al revés: el debe analizado como un haber
            return true;

        // Equal magnitudes are in balance: an entry of -50 with -50 allocated passes.
        return Math.Abs(apunte.Imputado) > Math.Abs(apunte.Importe);
    }

    /// <summary>
    /// Lo que aún no está repartido, por fecha, asiento y apunte. Los que están pasados de
    /// la cuenta no van aquí: el fallo de signo o de importe es otra cosa y se arregla de otro
    /// modo.</summary>
    public static List<ApunteConAnalitica> LosPendientes(IEnumerable<ApunteConAnalitica> apuntes) =>
        (apuntes ?? Enumerable.Empty<ApunteConAnalitica>())
            .Where(a => a != null && a.PorAsignar != 0m && !EstaDescuadrado(a))
            .OrderBy(a => a.FechaAsiento).ThenBy(a => a.Asiento).ThenBy(a => a.Apunte)
            .ToList();

    /// <summary>Los descuadrados, por fecha, asiento y apunte. Para corregir de uno en uno.</summary>
    public static List<ApunteConAnalitica> LosDescuadrados(IEnumerable<ApunteConAnalitica> apuntes) =>
        (apuntes ?? Enumerable.Empty<ApunteConAnalitica>())
            .Where(EstaDescuadrado)
            .OrderBy(a => a.FechaAsiento).ThenBy(a => a.Asiento).ThenBy(a => a.Apunte)
            .ToList();

    /// <summary>
    /// Lo que falta por repartir, agrupado por cuenta, de más dinero a menos. Es por donde se
    /// ve que alguien ha olvidado una cuenta entera, y eso sólo se ve agrupando.</summary>
    public static List<(string CodCuenta, int Apuntes, decimal PorAsignar)> PendientePorCuenta(
        IEnumerable<ApunteConAnalitica> apuntes) =>
        LosPendientes(apuntes)
            .GroupBy(a => (a.CodCuenta ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (CodCuenta: g.Key, Apuntes: g.Count(), PorAsignar: g.Sum(a => a.PorAsignar)))
            .OrderByDescending(x => Math.Abs(x.PorAsignar))
            .ToList();

    /// <summary>
    /// Si se puede mover, y si no, por qué: origen elegido y destino elegido, que no sean el
    /// mismo, que el destino exista y que haya algo que mover.
    /// </summary>
    public static LoQueImpide SePuedeCambiarEnMasa(string? centroOrigen, string? centroDestino,
                                                   IEnumerable<CentroDeCoste>? centros, int cuantasImputaciones)
    {
        // Blank and whitespace-only codes are treated as not chosen.
        var origen  = (centroOrigen  ?? "").Trim();
        var destino = (centroDestino ?? "").Trim();

        if (origen.Length == 0)
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.PanelesDeAnalitica.9", "Elige el centro de origen.") };
        if (destino.Length == 0)
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.PanelesDeAnalitica.10", "Elige el centro de destino.") };
        // Origin and destination match ignoring case, the same comparison used against the
        // catalogue below.
        if (string.Equals(origen, destino, StringComparison.OrdinalIgnoreCase))
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.PanelesDeAnalitica.11", "El origen y el destino son el mismo centro.") };

        // El destino tiene que existir, o lo que se mueve se queda colgado de un código que
        // no es de nadie. Si el catálogo de centros viene vacío no hay con qué comparar y no
        // se comprueba.
        var lista = (centros ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null).ToList();
        // The destination is looked up trimmed and ignoring case; the origin is never checked
        // against the catalogue.
        if (lista.Count > 0 && !lista.Any(c => string.Equals((c.CodCentro ?? "").Trim(), destino, StringComparison.OrdinalIgnoreCase)))
            return new LoQueImpide { Motivo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PanelesDeAnalitica.12", "El centro «{0}» no existe. Moverlas ahí las dejaría apuntando a nada, y ese dinero se caería de todos los informes."), destino) };

        // The count check comes last, so a missing or equal centre is reported before an empty
        // filter.
        if (cuantasImputaciones <= 0)
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Regla.PanelesDeAnalitica.13", "No hay ninguna imputación que mover con ese filtro.") };

        return new LoQueImpide();
    }

    /// <summary>Lo que se va a mover: cuántas imputaciones, cuánto dinero y a qué centro.</summary>
    public static string LoQueSeVaAMover(int cuantas, decimal importe, string destino) =>
        string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PanelesDeAnalitica.14", "Se van a mover {0} imputación(es), {1} €, al centro «{2}». Queda anotado en el historial, imputación a imputación."),
                      cuantas, importe.ToString("N2", CultureInfo.CurrentCulture), (destino ?? "").Trim());
}
