namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Cuándo va el bien o el servicio realmente: <c>FechaOperacion</c> del registro.
/// Sin valor válido se deja en blanco y manda la fecha de expedición.
/// </summary>
public static class FechaOperacionVerifactu
{
    /// <summary>
    /// Solo va si es anterior a la fecha de expedición; si no, no se informa.
    /// </summary>
    public static DateTime? SiEsAnterior(DateTime? fechaOperacion, DateTime fechaExpedicion)
        => fechaOperacion is { } f && f.Date < fechaExpedicion.Date ? f.Date : null;

    /// <summary>
    /// De los albaranes que se liquidaron con la factura: la más reciente. Solo vale
    /// si es anterior a la expedición.
    /// </summary>
    public static DateTime? DeAlbaranes(IEnumerable<DateTime?>? fechasDeLosAlbaranes,
        DateTime fechaExpedicion)
    {
        // Time of day is discarded before taking the latest date, so the comparison uses calendar
        // days only.
        var fechas = (fechasDeLosAlbaranes ?? Array.Empty<DateTime?>())
            .Where(f => f.HasValue).Select(f => f!.Value.Date).ToList();
        // If the latest delivery note is on or after the issue date, the result is null even when
        // earlier notes predate it.
        return fechas.Count == 0 ? null : SiEsAnterior(fechas.Max(), fechaExpedicion);
    }

    /// <summary>De la rectificativa: la que trae, y si no, la de la factura rectificada.</summary>
    public static DateTime? DeRectificativa(DateTime? fechaOperacionDeLaRectificada,
        DateTime? fechaDeLaRectificada, DateTime fechaExpedicion)
        => SiEsAnterior(fechaOperacionDeLaRectificada ?? fechaDeLaRectificada, fechaExpedicion);

    /// <summary>
    /// La fecha con la que se eligen los tipos: la de operación, o la de expedición
    /// si no hay.
    /// </summary>
    public static DateTime FechaDeLosTipos(FacturaVerifactu f)
        => (f.FechaOperacion ?? f.FechaExpedicion).Date;
}
