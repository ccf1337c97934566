namespace SolvaDor.Shared.Crm;

/// <summary>
/// Lo que el CRM factura de verdad: los albaranes facturados que salen de pedidos ligados a una
/// oportunidad.
/// </summary>
public static class ReglasPanelDelCrm
{
    /// <summary>Un albarán facturado y la oportunidad de la que viene.</summary>
    public sealed class AlbaranFacturadoDeOportunidad
    {
        public int IdOportunidad { get; set; }
        public string ClaveAlbaran { get; set; } = "";
        public DateTime? FechaFactura { get; set; }
        public decimal Importe { get; set; }
    }

    /// <summary>
    /// Lo facturado por cada oportunidad con la fecha de factura dentro del periodo (días enteros).
    /// Un mismo albarán se cuenta una vez aunque llegue repetido.
    /// </summary>
    public static Dictionary<int, decimal> FacturadoPorOportunidad(List<AlbaranFacturadoDeOportunidad> albaranes, DateTime desde, DateTime hasta)
    {
        var resultado = new Dictionary<int, decimal>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in albaranes ?? [])
        {
            if (a is null || a.IdOportunidad <= 0) continue;
            if (a.FechaFactura is not { } fecha || fecha.Date < desde.Date || fecha.Date > hasta.Date) continue;
            if (!string.IsNullOrWhiteSpace(a.ClaveAlbaran) && !vistos.Add(a.ClaveAlbaran.Trim())) continue;
            resultado[a.IdOportunidad] = resultado.TryGetValue(a.IdOportunidad, out var v) ? v + a.Importe : a.Importe;
        }
        return resultado;
    }
}
