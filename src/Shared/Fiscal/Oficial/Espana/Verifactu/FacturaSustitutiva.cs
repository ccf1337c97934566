namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Reglas de la factura sustitutiva (F3), la que se emite a un cliente con NIF en lugar de
/// uno o varios tickets (F2) ya registrados.
/// </summary>
public static class FacturaSustitutiva
{
    /// <summary>Años durante los que se puede pedir la factura completa de un ticket.</summary>
    public const int AnosDePlazo = 4;

    /// <summary>Si un ticket del día <paramref name="fechaTicket"/> aún se puede sustituir el día <paramref name="hoy"/>.</summary>
    public static bool DentroDePlazo(DateTime fechaTicket, DateTime hoy)
        => fechaTicket.Date >= hoy.Date.AddYears(-AnosDePlazo);

    /// <summary>Las referencias (número y fecha) de los tickets que se sustituyen.</summary>
    public static List<FacturaSustituidaRef> Referencias(IEnumerable<TicketParaSustituir> tickets)
        => (tickets ?? Enumerable.Empty<TicketParaSustituir>())
            .Select(t => new FacturaSustituidaRef { NumSerieFactura = t.NumSerieFactura, FechaExpedicion = t.FechaExpedicion.Date })
            .ToList();

    /// <summary>La fecha de la operación de una F3: la venta más reciente de los tickets.</summary>
    public static DateTime? FechaDeLaOperacion(IReadOnlyList<TicketParaSustituir> tickets)
        => tickets is { Count: > 0 } ? tickets.Max(t => t.FechaExpedicion.Date) : null;

    /// <summary>La descripción de la operación que se pone a la F3.</summary>
    public static string DescripcionPorDefecto(IReadOnlyList<FacturaSustituidaRef> sustituidas)
    {
        if (sustituidas is not { Count: > 0 }) return GeneradorRegistroAlta.DescripcionPorDefecto;
        return (sustituidas.Count == 1 ? "Factura completa del ticket " : "Factura completa de los tickets ")
            + string.Join(", ", sustituidas.Select(s => s.NumSerieFactura));
    }

    /// <summary>Por qué no se pueden sustituir los tickets; null si se puede.</summary>
    public static string? PorQueNoSePuedeSustituir(IReadOnlyList<TicketParaSustituir> tickets, DateTime fechaFactura)
    {
        if (tickets is not { Count: > 0 }) return "No hay ningún ticket que sustituir.";
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tickets)
        {
            if (!vistos.Add((t.NumSerieFactura ?? "").Trim()))
                return $"El ticket {t.NumSerieFactura} está repetido.";
            if (!string.Equals((t.TipoFactura ?? "").Trim(), "F2", StringComparison.OrdinalIgnoreCase))
                return $"{t.NumSerieFactura} no es un ticket (factura simplificada): solo se sustituyen tickets.";
            if (t.Anulado)
                return $"El ticket {t.NumSerieFactura} está anulado.";
            if (!string.IsNullOrWhiteSpace(t.YaSustituidoPor))
                return $"El ticket {t.NumSerieFactura} ya se sustituyó por la factura {t.YaSustituidoPor}.";
            if (t.FechaExpedicion.Date > fechaFactura.Date)
                return $"El ticket {t.NumSerieFactura} es posterior a la fecha de la factura.";
            if (!DentroDePlazo(t.FechaExpedicion, fechaFactura))
                return $"El ticket {t.NumSerieFactura} es del {t.FechaExpedicion:dd/MM/yyyy} y han pasado más de {AnosDePlazo} años.";
        }
        return null;
    }

    /// <summary>Lo que conviene saber antes de sustituir los tickets (no impide hacerlo).</summary>
    public static IReadOnlyList<string> Avisos(List<TicketParaSustituir> tickets, DateTime hoy)
    {
        var avisos = new List<string>();
        if (tickets is not { Count: > 0 }) return avisos;
        if (tickets.Select(t => t.FechaExpedicion.Date).Distinct().Count() > 1)
            avisos.Add("Los tickets son de días distintos: la factura llevará como fecha de la operación la del más reciente.");
        if (tickets.Any(t => t.FechaExpedicion.Date < hoy.Date.AddYears(-AnosDePlazo).AddMonths(1)))
            avisos.Add($"Algún ticket está a punto de pasar el plazo de {AnosDePlazo} años.");
        return avisos;
    }

    /// <summary>
    /// Los datos de F3 de una factura ya emitida, a partir de lo anotado en FacturasSustituidas;
    /// null si no sustituye a ninguna.
    /// </summary>
    public static DatosSustitucionF3? DeLaFacturaEmitida(IReadOnlyList<(string, DateTime?)>? sustituidas,
        DateTime fechaFactura, DateTime? fechaOperacion)
    {
        if (sustituidas is not { Count: > 0 }) return null;
        var refs = sustituidas
            .Select(s => new FacturaSustituidaRef { NumSerieFactura = s.Item1, FechaExpedicion = (s.Item2 ?? fechaFactura).Date })
            .ToList();
        return new DatosSustitucionF3
        {
            Sustituidas = refs,
            FechaOperacion = (fechaOperacion ?? refs.Max(r => r.FechaExpedicion)).Date,
        };
    }
}
