namespace SolvaDor.Modules.Articulos.Services;

/// <summary>
/// Resultado del reparto de una base imponible entre las líneas que son bienes y las que son
/// servicios.
/// </summary>
public readonly struct RepartoBaseImponible
{
    public RepartoBaseImponible(decimal bienes, decimal servicios)
    {
        Bienes = bienes;
        Servicios = servicios;
    }

    /// <summary>Parte de la base que recae sobre las líneas categorizadas como bienes.</summary>
    public decimal Bienes { get; }

    /// <summary>Parte de la base que recae sobre las líneas categorizadas como servicios.</summary>
    public decimal Servicios { get; }

    /// <summary>Hay parte de la base que recae sobre servicios.</summary>
    public bool HayServicios => Servicios != 0m;

    /// <summary>Hay parte de la base que recae sobre bienes.</summary>
    public bool HayBienes => Bienes != 0m;

    /// <summary>
    /// Toda la base recae sobre servicios.
    /// </summary>
    public bool TodoServicios => Servicios != 0m && Bienes == 0m;
}

/// <summary>
/// Reparto de bases imponibles entre bienes y servicios.
///
/// Las bases se reparten en proporción a los ingresos. Si no hay líneas, o ninguna línea de
/// servicio lleva ingresos, toda la base se asigna a bienes.
/// </summary>
public static class RepartoBienesServicios
{
    public static RepartoBaseImponible Calcular(
        IEnumerable<(decimal Ingresos, bool EsServicio)>? lineas,
        decimal baseImponibleTotal)
    {
        // The lines are materialised once, because the sums below go through them twice.
        var items = (lineas ?? Enumerable.Empty<(decimal, bool)>()).ToList();
        if (items.Count == 0)
            return new RepartoBaseImponible(baseImponibleTotal, 0m);

        // Absolute values are used so that negative lines, such as returns, still count toward the
        // proportion instead of cancelling other lines.
        decimal referenciaTotal   = items.Sum(l => Math.Abs(l.Ingresos));
        decimal referenciaServicio = items.Where(l => l.EsServicio).Sum(l => Math.Abs(l.Ingresos));

        if (referenciaTotal == 0m || referenciaServicio == 0m)
            return new RepartoBaseImponible(baseImponibleTotal, 0m);

        // Sums of absolute values can never give a service share above the total, so this catches
        // the case where every line with income is a service.
        if (referenciaServicio >= referenciaTotal)
            return new RepartoBaseImponible(0m, baseImponibleTotal);

        // Only the service share is rounded, and goods take the remainder, so the two parts always
        // add up to the total. Example: a base of 100 with service income 1 out of 3 gives 33.33
        // for services and 66.67 for goods.
        decimal baseServicios = Math.Round(baseImponibleTotal * referenciaServicio / referenciaTotal, 2, MidpointRounding.AwayFromZero);
        return new RepartoBaseImponible(baseImponibleTotal - baseServicios, baseServicios);
    }
}
