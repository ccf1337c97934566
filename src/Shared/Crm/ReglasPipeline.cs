namespace SolvaDor.Shared.Crm;

/// <summary>
/// Las reglas del pipeline de ventas del CRM: qué significa que una oportunidad esté Lead,
/// En curso, Ganada o Perdida, y de qué números salen.
///
/// Estas reglas son PURAS — no tocan la base de datos, ni la interfaz, ni el reloj (el "hoy" y el
/// "ahora" vienen de fuera). Eso las hace probables una a una con datos inventados.
/// </summary>
public static class ReglasPipeline
{
    /// <summary>
    /// These ids must match the Id values in EstadosDeFabrica; lookups elsewhere trim and ignore
    /// case, but a renamed factory state would no longer match these constants.
    /// </summary>
    public const string EstadoLead     = "LEAD";
    public const string EstadoGanado   = "GANADO";
    public const string EstadoPerdido  = "PERDIDO";

    /// <summary>La prioridad que sale de fábrica.</summary>
    public const int PrioridadNormal = 0;
    public const int PrioridadAlta   = 1;
    public const int PrioridadBaja   = -1;

    // =====================================================================
    // EL PIPELINE POR DEFECTO
    // =====================================================================

    /// <summary>
    /// Los estados con los que una instalación nueva arranca, en el orden del recorrido, cada uno
    /// con su probabilidad.
    /// </summary>
    public static IReadOnlyList<EstadoDelPipeline> EstadosDeFabrica() =>
    [
        new() { Id = "LEAD",        Nombre = "Lead",        Orden = 1, Probabilidad = 10,  EsInicial = true },
        new() { Id = "CONTACTADO",  Nombre = "Contactado",  Orden = 2, Probabilidad = 20 },
        new() { Id = "REUNION",     Nombre = "Reunión",     Orden = 3, Probabilidad = 40 },
        new() { Id = "PRESUPUESTO", Nombre = "Presupuesto", Orden = 4, Probabilidad = 60 },
        new() { Id = "NEGOCIACION", Nombre = "Negociación", Orden = 5, Probabilidad = 80 },
        new() { Id = "GANADO",      Nombre = "Ganado",      Orden = 6, Probabilidad = 100, EsGanado = true },
        new() { Id = "PERDIDO",     Nombre = "Perdido",     Orden = 7, Probabilidad = 0,   EsPerdido = true },
    ];

    /// <summary>Los orígenes típicos de venta, con su nombre para mostrar.</summary>
    public static IReadOnlyList<(string Id, string Nombre, int Orden)> OrigenesDeFabrica() =>
    [
        ("LLAMADA",   "Llamada",           1),
        ("WEB",       "Web",               2),
        ("EMAIL",     "Email",             3),
        ("BUSCADOR",  "Buscador",          4),
        ("REDES",     "Redes sociales",    5),
        ("REFERIDO",  "Referido",          6),
        ("CLIENTE",   "Cliente existente", 7),
        ("CAMPANA",   "Campaña",           8),
        ("EVENTO",    "Evento",            9),
        ("OTRO",      "Otro",             10),
    ];

    /// <summary>Por qué se pierde una oportunidad — el informe de motivos no sirve con texto libre.</summary>
    public static IReadOnlyList<(string Id, string Nombre, int Orden)> MotivosDePerdidaDeFabrica() =>
    [
        ("PRECIO",     "Precio",            1),
        ("COMPETENCIA","Competencia",       2),
        ("NORESPONDE", "No responde",       3),
        ("NOINTERESA", "No interesado",     4),
        ("CANCELADO",  "Proyecto cancelado",5),
        ("APLAZADO",   "Proyecto aplazado", 6),
        ("SINPRESUPUESTO", "Sin presupuesto",7),
        ("OTRO",       "Otro",              8),
    ];

    /// <summary>El estado en el que nace una oportunidad.</summary>
    public static EstadoDelPipeline EstadoInicial(IEnumerable<EstadoDelPipeline> estados)
    {
        // Fallback when no active state is flagged initial: the active one with the lowest Orden.
        // With an empty or all-inactive list this stays null despite the non-nullable return type.
        EstadoDelPipeline? primero = null;
        foreach (var e in estados ?? [])
        {
            if (e is null || !e.Activo) continue;
            // The first active state flagged initial wins at once, even if a later one has a lower
            // Orden.
            if (e.EsInicial) return e;
            if (primero is null || e.Orden < primero.Orden) primero = e;
        }
        return primero!;
    }

    // =====================================================================
    // LA PROBABILIDAD
    // =====================================================================

    /// <summary>
    /// El valor ponderado: el importe x la probabilidad, redondeado a dos decimales.
    /// </summary>
    public static decimal ValorPonderado(decimal importe, decimal probabilidad)
    {
        // Clamped first so a stray 150 or -5 cannot inflate or flip the weighted sum.
        var p = ProbabilidadAcotada(probabilidad);
        // Example: 1234.55 at 33 % gives 407.4015, which rounds to 407.40; halves go away from
        // zero, not to even.
        return Math.Round(importe * p / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Keeps any probability inside 0..100; values already in range pass through unchanged,
    /// decimals included.
    /// </summary>
    public static decimal ProbabilidadAcotada(decimal probabilidad)
    {
        if (probabilidad < 0) return 0;
        if (probabilidad > 100) return 100;
        return probabilidad;
    }

    // =====================================================================
    // LOS INDICADORES DE LA CABECERA
    // =====================================================================

    public static ResumenDelPipeline Resumir(IEnumerable<OportunidadEnElPipeline> oportunidades,
                                            IEnumerable<EstadoDelPipeline> estados,
                                            DateTime desde, DateTime hasta, DateTime ahora)
    {
        // Keys are trimmed and compared ignoring case so "lead " in a row still finds "LEAD"; a
        // duplicate id keeps the last state seen.
        var porId = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in estados ?? [])
            if (e is not null && !string.IsNullOrWhiteSpace(e.Id)) porId[e.Id.Trim()] = e;

        int abiertas = 0, ganadas = 0, perdidas = 0, olvidadas = 0;
        decimal total = 0, ponderado = 0, importeGanado = 0;

        foreach (var o in oportunidades ?? [])
        {
            if (o is null) continue;
            // An unknown or blank state id yields null, and such an opportunity is counted below
            // as open.
            var estado = BuscarEstado(porId, o.IdEstado);

            if (estado is not null && estado.EsCerrado)
            {
                // Closed ones only count when their real close date falls inside the period; a
                // closed one with no close date is dropped from every counter.
                if (!EntraEnElPeriodo(o.FechaCierreReal, desde, hasta)) continue;
                if (estado.EsGanado) { ganadas++;  importeGanado += o.ImporteEstimado; }
                else                   perdidas++;
                continue;
            }

            // Open totals ignore the period: every open opportunity counts whatever its dates.
            abiertas++;
            total    += o.ImporteEstimado;
            // Each line is rounded before summing, so Ponderado can differ by cents from rounding
            // the grand total once.
            ponderado += ValorPonderado(o.ImporteEstimado, o.Probabilidad);
            if (EstaOlvidada(o, estado, ahora)) olvidadas++;
        }

        // Total and the won amount are rounded here only; Ponderado is already a sum of rounded
        // values.
        return new ResumenDelPipeline
        {
            Abiertas = abiertas,
            Total = Math.Round(total, 2, MidpointRounding.AwayFromZero),
            Ponderado = Math.Round(ponderado, 2, MidpointRounding.AwayFromZero),
            GanadasEnElPeriodo = ganadas,
            ImporteGanadoEnElPeriodo = Math.Round(importeGanado, 2, MidpointRounding.AwayFromZero),
            PerdidasEnElPeriodo = perdidas,
            Olvidadas = olvidadas,
        };
    }

    // =====================================================================
    // "OLVIDADA"
    // =====================================================================

    /// <summary> Olvidada: abierta y sin próxima actividad, o con la próxima actividad ya vencida.</summary>
    public static bool EstaOlvidada(OportunidadEnElPipeline o, EstadoDelPipeline estado, DateTime ahora)
    {
        // A null opportunity is never counted as forgotten.
        if (o is null) return false;
        if (estado is not null && estado.EsCerrado) return false;
        // No next activity at all counts as forgotten, even for a brand-new opportunity.
        if (o.ProximaActividadPorDelante is null) return true;
        return EstaVencida(o.ProximaActividadPorDelante, completada: false, ahora);
    }

    /// <summary>
    /// Vencida: no completada y con la fecha ya pasada.
    /// </summary>
    public static bool EstaVencida(DateTime? fechaVencimiento, bool completada, DateTime ahora)
    {
        // A completed activity is never overdue, whatever its date.
        if (completada) return false;
        // With no due date there is nothing to be late for.
        if (fechaVencimiento is null) return false;
        var f = fechaVencimiento.Value;
        // Una fecha sin hora de verdad (medianoche) se acaba el día entero.
        if (f.TimeOfDay == TimeSpan.Zero) return f.Date < ahora.Date;
        // With a real time, overdue from that exact instant: 10:00 due is late at 10:01 the same
        // day.
        return f < ahora;
    }

    /// <summary>La prioridad, acotada a los tres valores que existen.</summary>
    public static int PrioridadNormalizada(int prioridad)
    {
        // Any positive value becomes high and any negative one low; 5 is stored as 1, -3 as -1.
        if (prioridad >= 1) return PrioridadAlta;
        if (prioridad <= -1) return PrioridadBaja;
        return PrioridadNormal;
    }

    // =====================================================================
    // LOS BOOLEANOS QUE VIENEN DE LA BASE DE DATOS
    // =====================================================================

    /// <summary>
    /// Traduce el valor que llega de la tabla a hecho o no: true/false, 1/-1 y S/SI/SÍ.
    /// </summary>
    public static bool EsSi(string? valor)
    {
        // Null, empty or blank reads as no.
        if (string.IsNullOrWhiteSpace(valor)) return false;
        var t = valor.Trim();
        // Handles "true"/"false" in any case; "false" returns no here without trying the other
        // forms.
        if (bool.TryParse(t, out var b)) return b;
        // Any other text, "0" or "N" included, ends as no.
        if (t is "1" or "-1") return true;            // el -1 y el 1 de Access son los dos "Sí".
        return t.Equals("S", StringComparison.OrdinalIgnoreCase)
            || t.Equals("SI", StringComparison.OrdinalIgnoreCase)
            || t.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Que una actividad se da por hecha: o la han marcado con el check, o bien su estado dice que
    /// está cerrado.
    /// </summary>
    public static bool ActividadCompletada(bool completada, string? cerradoDelEstado) =>
        completada || EsSi(cerradoDelEstado);

    // =====================================================================
    // EL CONTACTO PRINCIPAL
    // =====================================================================

    /// <summary>
    /// A quién se escribe cuando de una oportunidad cuelga más de un contacto. Los dados de baja no
    /// se usan; de los demás gana el marcado como principal y, si no hay ninguno, el primero.
    /// </summary>
    public static T? ContactoPrincipal<T>(IEnumerable<T>? contactos,
                                          Func<T, bool> esPrincipal,
                                          Func<T, bool> dadoDeBaja) where T : class
    {
        // The first usable contact is kept as fallback in case none is marked principal.
        T? primero = null;
        foreach (var c in contactos ?? Array.Empty<T>())
        {
            // A contact who is both principal and deregistered is skipped, so the principal mark
            // never overrides the deregistration.
            if (c is null || dadoDeBaja(c)) continue;   // de baja no se usa.
            // The first principal in order wins; later ones marked principal are ignored.
            if (esPrincipal(c)) return c;
            primero ??= c;
        }
        return primero;
    }

    /// <summary>
    /// ¿Se ofrece un contacto a la hora de crear una oportunidad? Los dados de baja no.
    /// </summary>
    public static bool ContactoSeOfrece(bool dadoDeBaja) => !dadoDeBaja;

    // =====================================================================
    // EL CAMBIO DE ESTADO
    // =====================================================================

    /// <summary>
    /// A cuánto queda la probabilidad al pasar a <paramref name="nuevo"/>. Ganado es 100 y perdido
    /// 0; en los demás, si <paramref name="laHaPuestoLaPersona"/> se conserva la actual y si no
    /// manda la del estado nuevo.
    /// </summary>
    public static decimal ProbabilidadAlPasarA(EstadoDelPipeline nuevo, decimal probabilidadActual,
                                               bool laHaPuestoLaPersona)
    {
        // Without a target state the current value is kept, only clamped.
        if (nuevo is null) return ProbabilidadAcotada(probabilidadActual);
        if (nuevo.EsGanado) return 100;                       // un cierre ganado es sí o sí 100.
        if (nuevo.EsPerdido) return 0;                        // un perdido, no puede valer nada.
        return laHaPuestoLaPersona
            ? ProbabilidadAcotada(probabilidadActual)         // lo ha escrito la persona: manda ella.
            : ProbabilidadAcotada(nuevo.Probabilidad);        // no: manda el estado.
    }

    /// <summary>
    /// Si una probabilidad es de la persona o calcada del estado en el que estaba. Se decide por el
    /// valor.
    /// </summary>
    public static bool LaHaEscritoLaPersona(EstadoDelPipeline estadoEnElQueEsta, decimal probabilidad)
        => estadoEnElQueEsta is not null
           && ProbabilidadAcotada(probabilidad) != ProbabilidadAcotada(estadoEnElQueEsta.Probabilidad);

    /// <summary>
    /// El motivo de la pérdida que ha de quedar guardado: vacío si el estado nuevo no es de
    /// perdido; si lo es, el motivo nuevo y, a falta de él, el que ya tenía.
    /// </summary>
    public static string MotivoDePerdidaAlPasarA(EstadoDelPipeline nuevo, string motivoQueTenia,
                                                 string? motivoNuevo = null)
    {
        // Leaving or not entering a lost state clears any stored reason.
        if (nuevo is null || !nuevo.EsPerdido) return "";
        // Un motivo elegido ahora manda sobre el anterior.
        if (!string.IsNullOrWhiteSpace(motivoNuevo)) return motivoNuevo.Trim();
        // Null is taken as empty so the saved value is never null.
        return (motivoQueTenia ?? "").Trim();
    }

    /// <summary>
    /// ¿Puede una oportunidad darse por cerrada así? Un perdido PIDE el motivo, y un ganado con
    /// importe cero no se admite.
    /// </summary>
    public static DecisionDeCierre PuedeCerrarse(EstadoDelPipeline nuevo, string? idMotivoPerdida,
                                                 decimal importe)
    {
        if (nuevo is null) return DecisionDeCierre.No("No se sabe a qué estado se quiere pasar.");
        // Moving to an open state has no preconditions.
        if (!nuevo.EsCerrado) return DecisionDeCierre.Si();
        if (nuevo.EsPerdido && string.IsNullOrWhiteSpace(idMotivoPerdida))
            return DecisionDeCierre.No("Para dar una oportunidad por perdida hay que decir por qué. " +
                                       "Sin el motivo, el informe de motivos de pérdida no dice nada.");
        // Negative amounts are refused too, not just zero.
        if (nuevo.EsGanado && importe <= 0)
            return DecisionDeCierre.No("Una oportunidad ganada con importe cero no suma en ningún " +
                                       "informe. Pon el importe final antes de darla por ganada.");
        return DecisionDeCierre.Si();
    }

    /// <summary>
    /// La fecha de cierre al pasar a <paramref name="nuevo"/>: en un cerrado, la que ya tenía o, si
    /// no tenía, hoy; en un abierto, ninguna.
    /// </summary>
    public static DateTime? FechaDeCierre(EstadoDelPipeline nuevo, DateTime? fechaQueYaTenia,
                                          DateTime hoy)
    {
        // Reopening clears the close date.
        if (nuevo is null || !nuevo.EsCerrado) return null;
        // An existing close date is kept, so moving between closed states does not reset it; only
        // the date part of "hoy" is stored.
        return fechaQueYaTenia ?? hoy.Date;
    }

    // =====================================================================
    // AUXILIARES
    // =====================================================================

    private static EstadoDelPipeline? BuscarEstado(Dictionary<string, EstadoDelPipeline> porId,
                                                   string? id)
    {
        // Blank ids never match, even if a state was stored with a blank key.
        if (string.IsNullOrWhiteSpace(id)) return null;
        return porId.TryGetValue(id.Trim(), out var e) ? e : null;
    }

    private static bool EntraEnElPeriodo(DateTime? fecha, DateTime desde, DateTime hasta)
    {
        if (fecha is null) return false;
        // Compared by day on both ends, so "hasta" includes its whole last day.
        var d = fecha.Value.Date;
        return d >= desde.Date && d <= hasta.Date;
    }

    /// <summary>Un porcentaje con hasta dos decimales y el signo, como se ve en la pantalla.</summary>
    public static string ComoPorciento(decimal valor)
        => valor.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " %";
}
