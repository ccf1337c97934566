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

    /// <summary>Una fila de un ranking del panel: el código, el nombre que se enseña y el valor.</summary>
    public sealed class FilaDeRanking
    {
        public string Codigo { get; init; } = "";
        /// <summary>Vacío cuando no se sabe (un motivo sin apuntar): la vista pone su texto.</summary>
        public string Nombre { get; init; } = "";
        public decimal Valor { get; init; }
        public bool EsImporte { get; init; } = true;
    }

    /// <summary>Un estado abierto del embudo y lo que hay en él.</summary>
    public sealed class TramoDelEmbudo
    {
        public string Nombre { get; init; } = "";
        public decimal Total { get; init; }
        public int Cuantas { get; init; }
    }

    /// <summary>Un mes del año: lo ganado (estimado, por fecha de cierre) y lo facturado (por fecha de factura).</summary>
    public sealed class MesDelPanel
    {
        public decimal Estimado { get; set; }
        public decimal Facturado { get; set; }
    }

    /// <summary>
    /// Lo que enseña el panel: lo abierto es la situación de hoy (sin las archivadas); lo ganado,
    /// perdido y facturado es del año pedido (fecha de cierre real y fecha de factura).
    /// </summary>
    public sealed class ResumenDelPanel
    {
        public decimal AbiertoTotal { get; init; }
        public int AbiertasCuantas { get; init; }
        public decimal AbiertoPonderado { get; init; }
        public decimal GanadoEstimado { get; init; }
        public int GanadasCuantas { get; init; }
        public decimal GanadoFacturado { get; init; }
        public int GanadasSinFacturar { get; init; }
        public decimal PerdidoEstimado { get; init; }
        public int PerdidasCuantas { get; init; }
        /// <summary>Ganadas entre cerradas del año, en tanto por cien; null si no se cerró ninguna.</summary>
        public decimal? ConversionPorCien { get; init; }
        /// <summary>Días de media del alta al cierre de las ganadas del año; null si no hay con las dos fechas.</summary>
        public decimal? DiasMediosHastaGanar { get; init; }
        public List<TramoDelEmbudo> Embudo { get; init; } = [];
        /// <summary>Doce meses, de enero a diciembre.</summary>
        public List<MesDelPanel> PorMes { get; init; } = [];
        public List<FilaDeRanking> TopClientesAbierto { get; init; } = [];
        public List<FilaDeRanking> PorResponsableAbierto { get; init; } = [];
        public List<FilaDeRanking> MotivosDePerdida { get; init; } = [];
    }

    public static ResumenDelPanel Resumir(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                          List<AlbaranFacturadoDeOportunidad> albaranes, int anio,
                                          Dictionary<string, string> motivosDePerdida)
    {
        var porId = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in estados ?? [])
            if (e is not null && !string.IsNullOrWhiteSpace(e.Id)) porId[e.Id.Trim()] = e;
        EstadoDelPipeline? Estado(OportunidadDelListado o) =>
            !string.IsNullOrWhiteSpace(o.IdEstado) && porId.TryGetValue(o.IdEstado.Trim(), out var e) ? e : null;

        var todas = (oportunidades ?? []).Where(o => o is not null).ToList();
        var abiertas = todas.Where(o => !o.Archivada && Estado(o) is not { EsCerrado: true }).ToList();
        bool DelAnio(OportunidadDelListado o) => o.FechaCierreReal is { } f && f.Year == anio;
        var ganadas = todas.Where(o => Estado(o) is { EsGanado: true } && DelAnio(o)).ToList();
        var perdidas = todas.Where(o => Estado(o) is { EsPerdido: true } && DelAnio(o)).ToList();

        var desde = new DateTime(anio, 1, 1);
        var hasta = new DateTime(anio, 12, 31);
        var facturado = FacturadoPorOportunidad(albaranes ?? [], desde, hasta);
        var conAlgunAlbaran = new HashSet<int>((albaranes ?? []).Where(a => a is not null).Select(a => a.IdOportunidad));

        var porMes = Enumerable.Range(0, 12).Select(_ => new MesDelPanel()).ToList();
        foreach (var o in ganadas)
            porMes[o.FechaCierreReal!.Value.Month - 1].Estimado += o.ImporteEstimado;
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in albaranes ?? [])
        {
            if (a is null || a.IdOportunidad <= 0 || a.FechaFactura is not { } f || f.Date < desde || f.Date > hasta) continue;
            if (!string.IsNullOrWhiteSpace(a.ClaveAlbaran) && !vistos.Add(a.ClaveAlbaran.Trim())) continue;
            porMes[f.Month - 1].Facturado += a.Importe;
        }

        var conFechas = ganadas.Where(o => o.FechaAlta is not null).ToList();
        int cerradas = ganadas.Count + perdidas.Count;

        return new ResumenDelPanel
        {
            AbiertoTotal = abiertas.Sum(o => o.ImporteEstimado),
            AbiertasCuantas = abiertas.Count,
            AbiertoPonderado = abiertas.Sum(o => o.ValorPonderado),
            GanadoEstimado = ganadas.Sum(o => o.ImporteEstimado),
            GanadasCuantas = ganadas.Count,
            GanadoFacturado = facturado.Values.Sum(),
            GanadasSinFacturar = ganadas.Count(o => !conAlgunAlbaran.Contains(o.IdOportunidad)),
            PerdidoEstimado = perdidas.Sum(o => o.ImporteEstimado),
            PerdidasCuantas = perdidas.Count,
            ConversionPorCien = cerradas == 0 ? null : Math.Round(ganadas.Count * 100m / cerradas, 1, MidpointRounding.AwayFromZero),
            DiasMediosHastaGanar = conFechas.Count == 0 ? null
                : Math.Round((decimal)conFechas.Average(o => Math.Max(0, (o.FechaCierreReal!.Value.Date - o.FechaAlta!.Value.Date).Days)), 1, MidpointRounding.AwayFromZero),
            Embudo = (estados ?? []).Where(e => e is not null && !e.EsCerrado)
                .OrderBy(e => e.Orden)
                .Select(e => new TramoDelEmbudo
                {
                    Nombre = e.Nombre,
                    Cuantas = abiertas.Count(o => Estado(o) == e),
                    Total = abiertas.Where(o => Estado(o) == e).Sum(o => o.ImporteEstimado),
                }).ToList(),
            PorMes = porMes,
            TopClientesAbierto = Ranking(abiertas, o => o.CodCliente, o => o.NombreCliente, 10),
            PorResponsableAbierto = Ranking(abiertas, o => o.UsuarioResponsable, o => o.UsuarioResponsable, int.MaxValue),
            MotivosDePerdida = perdidas
                .GroupBy(o => (o.IdMotivoPerdida ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new FilaDeRanking
                {
                    Codigo = g.Key,
                    Nombre = g.Key.Length > 0 && motivosDePerdida is not null && motivosDePerdida.TryGetValue(g.Key, out var n) ? n : g.Key,
                    Valor = g.Count(),
                    EsImporte = false,
                })
                .OrderByDescending(f => f.Valor).ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList(),
        };
    }

    /// <summary>Lo facturado frente a lo estimado, en tanto por cien (+ si se facturó más); null sin estimado.</summary>
    public static decimal? DesviacionPorCien(decimal estimado, decimal facturado) =>
        estimado == 0 ? null : Math.Round((facturado - estimado) * 100m / estimado, 1, MidpointRounding.AwayFromZero);

    private static List<FilaDeRanking> Ranking(List<OportunidadDelListado> oportunidades, Func<OportunidadDelListado, string> codigo,
                                               Func<OportunidadDelListado, string> nombre, int cuantos) =>
        oportunidades
            .GroupBy(o => (codigo(o) ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new FilaDeRanking
            {
                Codigo = g.Key,
                Nombre = g.Select(nombre).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key,
                Valor = g.Sum(o => o.ImporteEstimado),
            })
            .OrderByDescending(f => f.Valor).ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Take(cuantos).ToList();
}
