namespace SolvaDor.Shared.Crm;

/// <summary>
/// Las reglas de las actividades de una oportunidad: cuándo están pendientes o vencidas, en qué
/// orden se enseñan, cuál es la próxima y lo que se dice de cada una. Puras: el «ahora» viene de fuera.
/// </summary>
public static class ReglasActividades
{
    /// <summary>Pendiente: ni marcada como hecha ni en un estado que la cierra.</summary>
    public static bool EstaPendiente(ActividadDelCrm a) =>
        a is not null && !ReglasPipeline.ActividadCompletada(a.Completada, a.CerradoDelEstado);

    /// <summary>Vencida: pendiente y con su fecha ya pasada.</summary>
    public static bool EstaVencida(ActividadDelCrm a, DateTime ahora) =>
        EstaPendiente(a) && ReglasPipeline.EstaVencida(a.FechaVencimiento, completada: false, ahora);

    /// <summary>
    /// Primero las pendientes, por fecha (las sin fecha al final) y, a igual fecha, la de más
    /// prioridad; después las hechas, la más reciente primero.
    /// </summary>
    public static void Ordenar(List<ActividadDelCrm> actividades)
    {
        if (actividades is null || actividades.Count < 2) return;
        var ordenadas = actividades
            .OrderBy(a => EstaPendiente(a) ? 0 : 1)
            .ThenBy(a => EstaPendiente(a) ? (a.FechaVencimiento is null ? 1 : 0) : 0)
            .ThenBy(a => EstaPendiente(a) ? a.FechaVencimiento ?? DateTime.MaxValue : DateTime.MinValue)
            .ThenByDescending(a => EstaPendiente(a) ? ReglasPipeline.PrioridadNormalizada(a.Prioridad) : 0)
            .ThenByDescending(a => EstaPendiente(a) ? DateTime.MinValue : a.FechaCompletada ?? a.Fecha ?? DateTime.MinValue)
            .ToList();
        actividades.Clear();
        actividades.AddRange(ordenadas);
    }

    /// <summary>La próxima que toca: la pendiente con la fecha más temprana; null si no hay ninguna con fecha.</summary>
    public static ActividadDelCrm? Proxima(List<ActividadDelCrm> actividades)
    {
        ActividadDelCrm? proxima = null;
        foreach (var a in actividades ?? [])
        {
            if (!EstaPendiente(a) || a.FechaVencimiento is null) continue;
            if (proxima is null || a.FechaVencimiento < proxima.FechaVencimiento) proxima = a;
        }
        return proxima;
    }

    /// <summary>
    /// Cómo se dice cuándo toca: «Hecha», «SinFecha», «Vencida» (hace <c>Dias</c>), «Hoy» o
    /// «Faltan» (<c>Dias</c>).
    /// </summary>
    public static (string Como, int Dias) ComoSeDice(DateTime? vence, bool hecha, DateTime ahora)
    {
        if (hecha) return ("Hecha", 0);
        if (vence is null) return ("SinFecha", 0);
        var f = vence.Value;
        if (ReglasPipeline.EstaVencida(f, completada: false, ahora))
            return ("Vencida", Math.Max(0, (ahora.Date - f.Date).Days));
        if (f.Date == ahora.Date) return ("Hoy", 0);
        return ("Faltan", (f.Date - ahora.Date).Days);
    }

    /// <summary>
    /// Los recuentos del resumen. Con <paramref name="usuario"/> en blanco cuentan todas; si no,
    /// solo las que realiza esa persona.
    /// </summary>
    public static ResumenDeActividades Resumir(List<ActividadDelCrm> actividades, string usuario, DateTime ahora)
    {
        int pendientes = 0, vencidas = 0, paraHoy = 0, sinFecha = 0, completadas = 0;
        string quien = (usuario ?? "").Trim();
        foreach (var a in actividades ?? [])
        {
            if (a is null) continue;
            if (quien.Length > 0 && !string.Equals((a.Realiza ?? "").Trim(), quien, StringComparison.OrdinalIgnoreCase)) continue;
            if (!EstaPendiente(a)) { completadas++; continue; }
            pendientes++;
            if (a.FechaVencimiento is null) sinFecha++;
            else if (EstaVencida(a, ahora)) vencidas++;
            else if (a.FechaVencimiento.Value.Date == ahora.Date) paraHoy++;
        }
        return new ResumenDeActividades
        {
            Pendientes = pendientes,
            Vencidas = vencidas,
            ParaHoy = paraHoy,
            SinFecha = sinFecha,
            Completadas = completadas,
        };
    }

    /// <summary>El asunto es lo único obligatorio: es lo que se lee en la lista y en el aviso.</summary>
    public static DecisionDeActividad PuedeGuardarse(string? asunto)
    {
        if (string.IsNullOrWhiteSpace(asunto))
            return DecisionDeActividad.No("Asunto", "Escribe el asunto de la actividad: es lo que se lee en la lista y en el aviso.");
        return DecisionDeActividad.Si();
    }

    /// <summary>
    /// Lo que se avisa bajo la fecha: sin fecha no salta nunca como recordatorio, y con una fecha
    /// ya pasada saltaría como vencida nada más guardarla. Vacío si no hay nada que decir.
    /// </summary>
    public static string AvisoSiNoVaASaltar(DateTime? fecha, bool saltadaYaConocida)
    {
        if (fecha is null)
            return "Sin fecha de recordatorio: esta actividad no saldrá en el aviso del CRM al arrancar.";
        if (!saltadaYaConocida && fecha.Value.Date < DateTime.Today)
            return "La fecha ya ha pasado: la actividad saldrá como vencida en cuanto se guarde.";
        return "";
    }

    /// <summary>
    /// El primer código de estado de la tabla de estados que dice que está cerrado, para ponérselo
    /// a una actividad al completarla; vacío si la tabla no tiene ninguno.
    /// </summary>
    public static string EstadoCerradoDeLaTabla(IEnumerable<(string Key, string Value)> estados)
    {
        foreach (var (codigo, cerrado) in estados ?? [])
            if (!string.IsNullOrWhiteSpace(codigo) && ReglasPipeline.EsSi(cerrado)) return codigo.Trim();
        return "";
    }

    /// <summary>Lo que cambia al completar una actividad: hecha, con la fecha de hoy y, si lo hay, el estado cerrado.</summary>
    public static CambioAlCompletar AlCompletar(DateTime hoy, string? estadoCerrado) => new()
    {
        Completada = true,
        FechaCompletada = hoy,
        Estado = (estadoCerrado ?? "").Trim(),
    };
}
