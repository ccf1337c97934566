using System.Globalization;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las reglas de las plantillas de reparto analítico: cómo se llama una plantilla para decírselo a la
/// persona, cuánto suman sus líneas, cómo se pasan las unidades a porcentajes (la línea de más unidades
/// absorbe la diferencia de redondeo para que sume exactamente cien), si se puede guardar, aplicar o
/// borrar, y lo que repartiría.
///
/// El reparto en sí lo hace <see cref="ReglasAnalitica.Repartir"/>; aquí solo se le preparan las líneas.
/// </summary>
public static class ReglasPlantillasDeReparto
{
    /// <summary>Lo mismo que cualquier porcentaje del programa: cuatro decimales.</summary>
    public const int DecimalesDelPorcentaje = 4;

    /// <summary>
    /// Lo que se dice de una plantilla cuando hay que señalarla en un listado, en el log o delante de la
    /// persona: «PERS_CEL — Personal centro móvil»; si le falta el nombre, solo el código, y si le falta
    /// el código, solo el nombre. Una plantilla a null da una cadena vacía, no una excepción: el que
    /// llama no tiene que andar comprobándolo cada vez.
    /// </summary>
    public static string ComoSeLlama(PlantillaDeReparto plantilla)
    {
        if (plantilla == null)
            return "";

        // Code and name are trimmed, so a value made only of blanks counts as missing.
        var codigo = (plantilla.CodPlantilla ?? "").Trim();
        var nombre = (plantilla.Nombre ?? "").Trim();
        // If both are missing the result is an empty string.
        return codigo.Length == 0 ? nombre
             : nombre.Length == 0 ? codigo
             : codigo + " — " + nombre;
    }

    /// <summary>Cómo se lee el reparto de la plantilla delante de la persona.</summary>
    public static string ComoSeDiceComoSeReparte(ComoSeReparte como) =>
        como == ComoSeReparte.PorUnidades
            ? LanguageService.T("Analitica.Regla.PlantillasDeReparto.1", "por unidades (los porcentajes salen de ellas)")
            : LanguageService.T("Analitica.Regla.PlantillasDeReparto.2", "por porcentaje (tienen que sumar 100)");

    /// <summary>
    /// Las líneas en el orden en el que se guardan y se reparten: las que tienen centro, por su orden y,
    /// en empate, por el centro. Compartido entre todos los casos porque tienen que casar exactamente — si
    /// no, el resumen enseña unas unidades y el reparto reparte otras.
    ///
    /// Una línea sin centro, aunque lleve unidades o un porcentaje, no cuenta.
    /// </summary>
    public static List<LineaDePlantilla> LasQueCuentan(IEnumerable<LineaDePlantilla> lineas)
    {
        // A null sequence counts as empty and null lines are dropped, so every caller can pass
        // whatever it got.
        return (lineas ?? Enumerable.Empty<LineaDePlantilla>())
            .Where(l => l != null && !string.IsNullOrWhiteSpace(l.CodCentro))
            .OrderBy(l => l.Orden)
            .ThenBy(l => (l.CodCentro ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lo que suman los porcentajes de las líneas que se van a guardar, para enseñarlo antes de guardar:
    /// una plantilla por porcentaje que no sume cien no se guarda, y que la persona lo vea al teclear es
    /// lo que se pide, no el mensaje al pulsar Guardar.
    /// </summary>
    public static decimal LoQueSuman(IEnumerable<LineaDePlantilla> lineas) =>
        LasQueCuentan(lineas).Sum(l => l.Porcentaje);

    /// <summary>
    /// Lo que suman las unidades de las líneas que se van a guardar, en una plantilla por unidades. Es la
    /// otra cara de <see cref="LoQueSuman"/>.
    /// </summary>
    public static decimal LasUnidadesQueSuman(IEnumerable<LineaDePlantilla> lineas) =>
        LasQueCuentan(lineas).Sum(l => l.Unidades);

    /// <summary>Lo que falta (o sobra) para que la plantilla sume cien: cero es que cuadra.</summary>
    public static decimal LoQueFaltaPara100(IEnumerable<LineaDePlantilla> lineas)
    {
        // A positive result means the lines fall short of 100 and a negative one means they go
        // over.
        return 100m - LoQueSuman(lineas);
    }

    /// <summary>
    /// De las UNIDADES a los PORCENTAJES que va a guardar la plantilla: cada línea su parte de las
    /// unidades, redondeada a los cuatro decimales, y la de más unidades la que absorbe la diferencia de
    /// redondeo para que el conjunto sume cien justos.
    ///
    /// Si no hay líneas o las unidades no suman nada no hay porcentaje que salga: se devuelven las líneas
    /// tal cual y que el validador lo diga. Sin estallar con una división entre cero.
    /// </summary>
    public static List<LineaDePlantilla> PorcentajesDesdeLasUnidades(IEnumerable<LineaDePlantilla> lineas)
    {
        var lasQueCuentan = LasQueCuentan(lineas);
        var totalDeUnidades = lasQueCuentan.Sum(l => l.Unidades);
        // With no lines or a zero total the lines are returned with whatever percentage they
        // carried, and the division below is never reached with a zero divisor.
        if (lasQueCuentan.Count == 0 || totalDeUnidades == 0m)
            return lasQueCuentan;

        var repartidas = new List<LineaDePlantilla>();
        var acumulado = 0m;
        foreach (var linea in lasQueCuentan)
        {
            // AwayFromZero is used both here and for the difference, so the same units always give
            // the same percentages.
            var porcentaje = Math.Round(linea.Unidades * 100m / totalDeUnidades, DecimalesDelPorcentaje, MidpointRounding.AwayFromZero);
            acumulado += porcentaje;
            repartidas.Add(Con(linea, porcentaje));
        }

        // The per-line rounding can leave the total a few ten-thousandths off; e.g. units 1, 1, 1
        // give 33.3333 each, 99.9999 in all, so the difference is 0.0001.
        var diferencia = Math.Round(100m - acumulado, DecimalesDelPorcentaje, MidpointRounding.AwayFromZero);
        if (diferencia == 0m) // el redondeo lo ha clavado: no hay nada que absorber.
            return repartidas;

        // La absorbe LA MÁS GRANDE (y, en empate, el MÁS BAJO centro): el porcentaje de menos la
        // muerde proporcionalmente poco, y en empate un mismo reparto se construye siempre igual.
        var absorbida = 0;
        // Starts at the first line and only moves on strictly more units, or on equal units with a
        // lower centre code, so the choice does not depend on the input order.
        for (var i = 1; i < repartidas.Count; i++)
        {
            if (repartidas[i].Unidades > repartidas[absorbida].Unidades) { absorbida = i; continue; }
            if (repartidas[i].Unidades != repartidas[absorbida].Unidades) continue;
            if (string.Compare((repartidas[i].CodCentro ?? "").Trim(), (repartidas[absorbida].CodCentro ?? "").Trim(),
                    StringComparison.OrdinalIgnoreCase) < 0)
                absorbida = i;
        }
        // Only one line takes the whole difference, so after this the percentages add up to
        // exactly 100 at four decimals.
        repartidas[absorbida] = Con(repartidas[absorbida], repartidas[absorbida].Porcentaje + diferencia);
        return repartidas;
    }

    /// <summary>Una copia de la línea con otro porcentaje y el centro sin blancos.</summary>
    private static LineaDePlantilla Con(LineaDePlantilla l, decimal porcentaje) => new()
    {
        IdLinea = l.IdLinea,
        IdPlantilla = l.IdPlantilla,
        Orden = l.Orden,
        CodCentro = (l.CodCentro ?? "").Trim(),
        Porcentaje = porcentaje,
        Unidades = l.Unidades,
    };

    /// <summary>
    /// Las líneas tal como van a quedar guardadas bajo la cabecera que se guarda: una plantilla POR
    /// PORCENTAJE las deja como están (las unidades se conservan por si se cambia de idea), y una
    /// plantilla POR UNIDADES deja en cada línea su porcentaje calculado (ver
    /// <see cref="PorcentajesDesdeLasUnidades"/>).
    /// </summary>
    public static List<LineaDePlantilla> ComoSeGuardanLasLineas(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas)
    {
        // A null template falls back to the percentage path, so its lines keep their own
        // percentages.
        if (plantilla == null || plantilla.Como != ComoSeReparte.PorUnidades)
            return LasQueCuentan(lineas).Select(l => Con(l, l.Porcentaje)).ToList();

        // This copy of the lines is used both for saving and for the preview, and the order comes
        // from LasQueCuentan in both.
        return PorcentajesDesdeLasUnidades(lineas);
    }

    /// <summary>
    /// Las líneas de la plantilla, tal como se guardan, convertidas en líneas de reparto del eje de la
    /// plantilla (el eje "1" si no lleva ninguno), para que lo que se enseña y lo que se aplica no puedan
    /// ser dos cosas.
    /// </summary>
    public static List<LineaDeReparto> LineasParaRepartir(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas)
    {
        var eje = (plantilla?.CodEje ?? "").Trim();
        // A template with a blank axis spreads on axis "1"; the save check compares centres
        // against the template axis as stored, blank or not.
        if (eje.Length == 0) eje = "1";

        return ComoSeGuardanLasLineas(plantilla, lineas)
            .Select(l => new LineaDeReparto
            {
                CodEje = eje,
                CodCentro = (l.CodCentro ?? "").Trim(),
                Porcentaje = l.Porcentaje,
                Unidades = l.Unidades,
            }).ToList();
    }

    /// <summary>
    /// El motivo por el que la plantilla no se puede guardar, o "" si sí. Mirado aquí para avisar antes
    /// de guardar.
    /// </summary>
    public static string PorQueNoSePuedeGuardar(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas,
        IEnumerable<CentroDeCoste> centrosQueHay)
    {
        if (plantilla == null)
            return LanguageService.T("Analitica.Regla.PlantillasDeReparto.3", "No hay plantilla.");
        if ((plantilla.CodPlantilla ?? "").Trim().Length == 0)
            return LanguageService.T("Analitica.Regla.PlantillasDeReparto.4", "Falta el código de la plantilla.");
        if ((plantilla.Nombre ?? "").Trim().Length == 0)
            return LanguageService.T("Analitica.Regla.PlantillasDeReparto.5", "Falta el nombre de la plantilla.");

        var lasQueCuentan = LasQueCuentan(lineas);
        if (lasQueCuentan.Count == 0)
            return LanguageService.T("Analitica.Regla.PlantillasDeReparto.6", "La plantilla no tiene ninguna línea con centro.");

        // Centres are compared trimmed and case-insensitive, so "a1" and "A1 " count as the same
        // centre twice.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var linea in lasQueCuentan)
        {
            var centro = (linea.CodCentro ?? "").Trim();
            if (!vistos.Add(centro))
                return string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.PlantillasDeReparto.7", "El centro {0} está dos veces en la plantilla."), centro);
        }

        // A null list of centres skips the existence and axis checks; PorQueNoSePuedeAplicar
        // passes null, so applying never checks them.
        if (centrosQueHay != null)
        {
            var conocidos = new HashSet<string>(
                centrosQueHay.Where(c => c != null).Select(c => (c.CodCentro ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);
            foreach (var linea in lasQueCuentan)
            {
                var centro = (linea.CodCentro ?? "").Trim();
                if (!conocidos.Contains(centro))
                    return string.Format(CultureInfo.CurrentCulture,
                        LanguageService.T("Analitica.Regla.PlantillasDeReparto.8", "El centro {0} no existe."), centro);
            }

            // Un reparto es de UN eje: un centro de otro eje no puede ir en esta plantilla.
            var ajenos = centrosQueHay
                .Where(c => c != null && !ReglasEjesAnaliticos.EsDelEje(c.CodEje, plantilla.CodEje))
                .Select(c => (c.CodCentro ?? "").Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var linea in lasQueCuentan)
            {
                var centro = (linea.CodCentro ?? "").Trim();
                if (ajenos.Contains(centro))
                    return string.Format(CultureInfo.CurrentCulture,
                        LanguageService.T("Analitica.Regla.PlantillasDeReparto.9", "El centro {0} es de otro eje que la plantilla."), centro);
            }
        }

        // A units template is not checked against 100 here: its percentages come from the units
        // when it is saved.
        if (plantilla.Como == ComoSeReparte.PorUnidades)
        {
            if (lasQueCuentan.Any(l => l.Unidades < 0m))
                return LanguageService.T("Analitica.Regla.PlantillasDeReparto.10", "Hay unidades en negativo.");
            // Una línea con unidades a cero no es un error; que todas juntas sumen cero sí: no
            // repartiría nada.
            if (LasUnidadesQueSuman(lasQueCuentan) <= 0m)
                return LanguageService.T("Analitica.Regla.PlantillasDeReparto.11", "Las unidades suman cero: la plantilla no repartiría nada.");
        }
        else
        {
            if (lasQueCuentan.Any(l => l.Porcentaje < 0m))
                return LanguageService.T("Analitica.Regla.PlantillasDeReparto.12", "Hay porcentajes en negativo.");

            var suma = LoQueSuman(lasQueCuentan);
            // The comparison is exact, so 99.9999 is rejected; a percentage template has no
            // rounding absorption.
            if (suma != 100m)
                return string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.PlantillasDeReparto.13", "Los porcentajes suman {0} y tienen que sumar 100 % ({1}{2})."),
                    ComoSeDiceElTanto(suma),
                    suma < 100m
                        ? LanguageService.T("Analitica.Regla.PlantillasDeReparto.14", "faltan ")
                        : LanguageService.T("Analitica.Regla.PlantillasDeReparto.15", "sobran "),
                    ComoSeDiceElTanto(Math.Abs(100m - suma)));
        }

        return "";
    }

    /// <summary>Que se puede guardar.</summary>
    public static bool SePuedeGuardar(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas,
        IEnumerable<CentroDeCoste> centrosQueHay) =>
        PorQueNoSePuedeGuardar(plantilla, lineas, centrosQueHay).Length == 0;

    /// <summary>
    /// El motivo por el que la plantilla no se puede APLICAR a un apunte, o "" si sí: tiene que estar
    /// activa, el apunte no puede ser de cero y la plantilla tiene que poderse guardar.
    /// </summary>
    public static string PorQueNoSePuedeAplicar(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas,
        decimal importeDelApunte)
    {
        if (plantilla == null)
            return LanguageService.T("Analitica.Regla.PlantillasDeReparto.16", "No hay plantilla.");
        if (!plantilla.Activo)
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.PlantillasDeReparto.17", "La plantilla {0} está dada de baja."), ComoSeLlama(plantilla));
        // Any amount other than zero can be applied, negative ones included.
        if (importeDelApunte == 0m)
            return LanguageService.T("Analitica.Regla.PlantillasDeReparto.18", "El apunte es de cero: no hay nada que repartir.");
        // Once the template is active and the amount is not zero, the remaining rules are the same
        // as for saving, without the centre list.
        return PorQueNoSePuedeGuardar(plantilla, lineas, null);
    }

    /// <summary>Que se puede aplicar a un apunte.</summary>
    public static bool SePuedeAplicar(PlantillaDeReparto plantilla, IEnumerable<LineaDePlantilla> lineas,
        decimal importeDelApunte) =>
        PorQueNoSePuedeAplicar(plantilla, lineas, importeDelApunte).Length == 0;

    /// <summary>
    /// Por qué NO se puede borrar una plantilla, o "" si sí.
    ///
    /// Una plantilla que ya ha repartido imputaciones no se borra: se da de baja, y así sigue explicando
    /// lo que repartió.
    /// </summary>
    public static string PorQueNoSePuedeBorrar(int cuantasImputaciones)
    {
        // Zero or a negative count means the template can be deleted.
        if (cuantasImputaciones <= 0)
            return "";

        return string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("Analitica.Regla.PlantillasDeReparto.19",
                "Esta plantilla ya ha repartido {0} imputación(es). No se borra: se da de baja, y así sigue explicando lo que repartió."),
            cuantasImputaciones.ToString(CultureInfo.CurrentCulture));
    }

    /// <summary>Que la plantilla se puede borrar.</summary>
    public static bool SePuedeBorrar(int cuantasImputaciones) =>
        PorQueNoSePuedeBorrar(cuantasImputaciones).Length == 0;

    /// <summary>Un tanto tal cual se escribe en las plantillas: «35 %», «66,67 %».</summary>
    public static string ComoSeDiceElTanto(decimal tanto) =>
        tanto.ToString("0.####", CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// Lo que se va a repartir desde las líneas actuales y con el importe del apunte que se elige: una
    /// línea por centro (el centro, su tanto por ciento, las unidades de la línea y el importe).
    ///
    /// Usa <see cref="ReglasAnalitica.Repartir"/> y no lo repite: es el mismo reparto, sobre las mismas
    /// líneas y el mismo importe, así que la pantalla enseña lo que luego se reparte.
    /// </summary>
    public static List<(string CodCentro, decimal TantoPorCiento, decimal Unidades, decimal Importe)>
        LoQueSeVaARepartir(decimal importeDelApunte, PlantillaDeReparto plantilla,
            IEnumerable<LineaDePlantilla> lineas)
    {
        // The saved lines and the lines passed to Repartir both come from ComoSeGuardanLasLineas,
        // so they match position by position.
        var guardadas = ComoSeGuardanLasLineas(plantilla, lineas);
        var reparto = ReglasAnalitica.Repartir(importeDelApunte, LineasParaRepartir(plantilla, lineas),
            OrigenDeLaImputacion.Plantilla, 0, 0, 0);

        // Las unidades vienen de la línea de la plantilla; el centro, el porcentaje y el importe, del
        // reparto. ComoSeGuardanLasLineas devuelve las mismas líneas en el mismo orden que
        // LineasParaRepartir, así que va por posición.
        var salida = new List<(string CodCentro, decimal TantoPorCiento, decimal Unidades, decimal Importe)>();
        for (var i = 0; i < reparto.Count; i++)
        {
            // If the spread returns more rows than there are saved lines, the extra rows show zero
            // units.
            var unidades = i < guardadas.Count ? guardadas[i].Unidades : 0m;
            salida.Add((reparto[i].CodCentro, reparto[i].Porcentaje, unidades, reparto[i].Importe));
        }
        return salida;
    }

    /// <summary>
    /// Lo que va a pasar al aplicar una plantilla (a un apunte o a todos), en claro, para que la persona
    /// no tenga que calcularlo.
    /// </summary>
    public static string LoQueSeVaAHacer(PlantillaDeReparto plantilla, int apuntes, decimal importe)
    {
        return string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("Analitica.Regla.PlantillasDeReparto.20",
                "La plantilla «{0}» va a repartir {1} apunte(s), {2} €. Lo que cada apunte tuviera imputado se sustituye por el reparto de la plantilla, así que se puede volver a pasar sin duplicar nada."),
            ComoSeLlama(plantilla), apuntes, System.Math.Abs(importe).ToString("N2", CultureInfo.CurrentCulture));
    }
}
