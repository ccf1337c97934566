namespace SolvaDor.Shared.Crm;

/// <summary>
/// Qué dice el aviso del CRM al arrancar: las actividades de la persona vencidas o para hoy y las
/// oportunidades olvidadas. Puras: las actividades, el recuento y el «ahora» vienen de fuera.
/// </summary>
public static class ReglasAvisoDelCrm
{
    /// <summary>Las líneas que caben en la lista; el resto se resume en «y N más».</summary>
    public const int LineasQueSeEnsenan = 8;

    /// <param name="actividades">Todas las actividades del CRM.</param>
    /// <param name="olvidadas">Cuántas oportunidades de la persona están olvidadas.</param>
    /// <param name="usuario">Quien arranca: cuentan las actividades que realiza (o que creó, si no tienen quién las realice).</param>
    /// <param name="ahora">El momento del arranque.</param>
    /// <param name="callado">Si la persona pidió no ver el aviso.</param>
    public static AvisoDelCrm Decidir(List<ActividadDelCrm> actividades, int olvidadas, string usuario, DateTime ahora, bool callado)
    {
        if (callado) return AvisoDelCrm.Callado();
        string quien = (usuario ?? "").Trim();

        var vencidas = new List<ActividadDelCrm>();
        var deHoy = new List<ActividadDelCrm>();
        foreach (var a in actividades ?? [])
        {
            if (a is null || !ReglasActividades.EstaPendiente(a) || a.FechaVencimiento is null) continue;
            if (!EsDe(a, quien)) continue;
            if (ReglasActividades.EstaVencida(a, ahora)) vencidas.Add(a);
            else if (a.FechaVencimiento.Value.Date == ahora.Date) deHoy.Add(a);
        }

        var trozos = new List<TrozoDelAviso>();
        if (vencidas.Count > 0) trozos.Add(new TrozoDelAviso { Clave = "Vencidas", Cuantas = vencidas.Count });
        if (deHoy.Count > 0) trozos.Add(new TrozoDelAviso { Clave = "Hoy", Cuantas = deHoy.Count });
        if (olvidadas > 0) trozos.Add(new TrozoDelAviso { Clave = "Olvidadas", Cuantas = olvidadas });
        if (trozos.Count == 0) return AvisoDelCrm.Callado();

        // Primero lo que lleva más tiempo vencido; después lo de hoy, por hora.
        var lineas = vencidas
            .OrderBy(a => a.FechaVencimiento)
            .Select(a => Linea(a, "Vencida", Math.Max(0, (ahora.Date - a.FechaVencimiento!.Value.Date).Days)))
            .Concat(deHoy.OrderBy(a => a.FechaVencimiento).Select(a => Linea(a, "Hoy", 0)))
            .ToList();

        return new AvisoDelCrm
        {
            EsUrgente = vencidas.Count > 0,
            Trozos = trozos,
            Lineas = lineas.Take(LineasQueSeEnsenan).ToList(),
            CuantasMas = Math.Max(0, lineas.Count - LineasQueSeEnsenan),
            Olvidadas = Math.Max(0, olvidadas),
        };
    }

    /// <summary>El nombre del cliente si lo hay; si no, su código; vacío si tampoco.</summary>
    public static string ComoSeLlamaElCliente(string? nombre, string? codigo)
    {
        if (!string.IsNullOrWhiteSpace(nombre)) return nombre.Trim();
        return (codigo ?? "").Trim();
    }

    private static bool EsDe(ActividadDelCrm a, string usuario)
    {
        if (usuario.Length == 0) return true;
        string responsable = (a.Realiza ?? "").Trim();
        if (responsable.Length == 0) responsable = (a.Crea ?? "").Trim();
        return string.Equals(responsable, usuario, StringComparison.OrdinalIgnoreCase);
    }

    private static LineaDelAviso Linea(ActividadDelCrm a, string clave, int dias) => new()
    {
        Clave = clave,
        Dias = dias,
        Asunto = a.Asunto ?? "",
        CodCliente = a.CodCliente ?? "",
        NombreCliente = a.NombreCliente ?? "",
    };
}
