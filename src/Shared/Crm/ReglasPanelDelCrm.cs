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

    /// <summary>Una fila de un ranking del panel: código, nombre y valor (importe o recuento).</summary>
    public sealed class FilaDeRanking
    {
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public decimal Valor { get; init; }
        public bool EsImporte { get; init; }
    }

    /// <summary>Un tramo del embudo: las abiertas de un estado y lo que suman.</summary>
    public sealed class TramoDelEmbudo
    {
        public string IdEstado { get; init; } = "";
        public string Nombre { get; init; } = "";
        public int Cuantas { get; init; }
        public decimal Total { get; init; }
    }

    /// <summary>Un mes del año: lo ganado (por fecha de cierre) y lo facturado (por fecha de factura).</summary>
    public sealed class MesDelPanel
    {
        public int Mes { get; init; }
        public decimal Estimado { get; init; }
        public decimal Facturado { get; init; }
    }

    /// <summary>
    /// Lo que enseña el panel del CRM: lo abierto (hoy) y lo ganado, perdido y facturado en el año.
    /// </summary>
    public sealed class ResumenDelPanel
    {
        public int AbiertasCuantas { get; init; }
        public decimal AbiertoTotal { get; init; }
        public decimal AbiertoPonderado { get; init; }
        public int GanadasCuantas { get; init; }
        public decimal GanadoEstimado { get; init; }
        public decimal GanadoFacturado { get; init; }
        public int GanadasSinFacturar { get; init; }
        public int PerdidasCuantas { get; init; }
        public decimal PerdidoEstimado { get; init; }
        public decimal? ConversionPorCien { get; init; }
        public decimal? DiasMediosHastaGanar { get; init; }
        public List<TramoDelEmbudo> Embudo { get; init; } = [];
        public List<MesDelPanel> PorMes { get; init; } = [];
        public List<FilaDeRanking> TopClientesAbierto { get; init; } = [];
        public List<FilaDeRanking> PorResponsableAbierto { get; init; } = [];
        public List<FilaDeRanking> MotivosDePerdida { get; init; } = [];
    }

    /// <summary>
    /// Cuánto se aparta lo facturado de lo estimado, en tanto por cien (positivo si se ha
    /// facturado más); null si no hay estimado con el que comparar.
    /// </summary>
    public static decimal? DesviacionPorCien(decimal estimado, decimal facturado) =>
        estimado == 0 ? null : Math.Round((facturado - estimado) * 100m / estimado, 1, MidpointRounding.AwayFromZero);

    public static ResumenDelPanel Resumir(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                          List<AlbaranFacturadoDeOportunidad> albaranes, int anio,
                                          Dictionary<string, string> motivosDePerdida)
    {
        var porId = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in estados ?? [])
            if (e is not null && !string.IsNullOrWhiteSpace(e.Id)) porId[e.Id.Trim()] = e;
        EstadoDelPipeline? Estado(string? id) => !string.IsNullOrWhiteSpace(id) && porId.TryGetValue(id.Trim(), out var e) ? e : null;
        bool DelAnio(DateTime? f) => f is { } d && d.Year == anio;

        var todas = (oportunidades ?? []).Where(o => o is not null && !o.Archivada).ToList();
        var abiertas = todas.Where(o => Estado(o.IdEstado) is not { EsCerrado: true }).ToList();
        var ganadas = todas.Where(o => Estado(o.IdEstado) is { EsGanado: true } && DelAnio(o.FechaCierreReal)).ToList();
        var perdidas = todas.Where(o => Estado(o.IdEstado) is { EsPerdido: true } && DelAnio(o.FechaCierreReal)).ToList();

        // Lo facturado del año, por oportunidad y por mes de la factura.
        var facturadas = (albaranes ?? []).Where(a => a is not null && DelAnio(a.FechaFactura)).ToList();
        var facturadoPorOportunidad = FacturadoPorOportunidad(facturadas, new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));

        var conFechas = ganadas.Where(o => o.FechaAlta is not null && o.FechaCierreReal is not null).ToList();

        var embudo = abiertas
            .GroupBy(o => (o.IdEstado ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new TramoDelEmbudo
            {
                IdEstado = g.Key,
                Nombre = Estado(g.Key)?.Nombre is { Length: > 0 } n ? n : g.Key,
                Cuantas = g.Count(),
                Total = g.Sum(o => o.ImporteEstimado),
            })
            .OrderBy(t => Estado(t.IdEstado)?.Orden ?? int.MaxValue)
            .ToList();

        var porMes = Enumerable.Range(1, 12).Select(m => new MesDelPanel
        {
            Mes = m,
            Estimado = ganadas.Where(o => o.FechaCierreReal!.Value.Month == m).Sum(o => o.ImporteEstimado),
            Facturado = facturadas.Where(a => a.FechaFactura!.Value.Month == m).Sum(a => a.Importe),
        }).ToList();

        int cerradas = ganadas.Count + perdidas.Count;
        return new ResumenDelPanel
        {
            AbiertasCuantas = abiertas.Count,
            AbiertoTotal = abiertas.Sum(o => o.ImporteEstimado),
            AbiertoPonderado = abiertas.Sum(o => o.ValorPonderado),
            GanadasCuantas = ganadas.Count,
            GanadoEstimado = ganadas.Sum(o => o.ImporteEstimado),
            GanadoFacturado = facturadoPorOportunidad.Values.Sum(),
            GanadasSinFacturar = ganadas.Count(o => !facturadoPorOportunidad.ContainsKey(o.IdOportunidad)),
            PerdidasCuantas = perdidas.Count,
            PerdidoEstimado = perdidas.Sum(o => o.ImporteEstimado),
            ConversionPorCien = cerradas == 0 ? null : Math.Round(ganadas.Count * 100m / cerradas, 1, MidpointRounding.AwayFromZero),
            DiasMediosHastaGanar = conFechas.Count == 0 ? null
                : Math.Round((decimal)conFechas.Average(o => Math.Max(0, (o.FechaCierreReal!.Value.Date - o.FechaAlta!.Value.Date).Days)), 1, MidpointRounding.AwayFromZero),
            Embudo = embudo,
            PorMes = porMes,
            TopClientesAbierto = abiertas
                .GroupBy(o => (o.CodCliente ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new FilaDeRanking { Codigo = g.Key, Nombre = g.First().NombreCliente ?? "", Valor = g.Sum(o => o.ImporteEstimado), EsImporte = true })
                .OrderByDescending(f => f.Valor).Take(10).ToList(),
            PorResponsableAbierto = abiertas
                .GroupBy(o => (o.UsuarioResponsable ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new FilaDeRanking { Codigo = g.Key, Nombre = g.Key, Valor = g.Sum(o => o.ImporteEstimado), EsImporte = true })
                .OrderByDescending(f => f.Valor).ToList(),
            MotivosDePerdida = perdidas
                .GroupBy(o => (o.IdMotivoPerdida ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new FilaDeRanking
                {
                    Codigo = g.Key,
                    Nombre = g.Key.Length > 0 && motivosDePerdida is not null && motivosDePerdida.TryGetValue(g.Key, out var n) ? n : g.Key,
                    Valor = g.Count(),
                    EsImporte = false,
                })
                .OrderByDescending(f => f.Valor).ToList(),
        };
    }
}
