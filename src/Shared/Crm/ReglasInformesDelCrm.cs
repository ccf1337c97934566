/*
 * Builds CRM reports from opportunities that are already loaded. Delperiodo narrows a list by alta
 * or close date. PorOrigen, PorComercial, PorEstado and PorMotivoDePerdida each pass a grouping
 * key to Agrupar, which sorts every opportunity into won, lost or open by looking its state up in
 * a case-insensitive index from PorId. Each group becomes a FilaDeInforme with counts, amounts,
 * the invoiced total from a dictionary keyed by opportunity id, conversion and average days to
 * win. OrdenarPorImporte sorts those rows, and Total folds them into one row, recomputing the
 * ratios from summed raw parts.
 */
namespace SolvaDor.Shared.Crm;

/// <summary>
/// Los informes del CRM: las oportunidades de un periodo agrupadas por origen, comercial, estado
/// o motivo de pérdida, con lo que facturaron sus albaranes y la conversión. Puras: los datos vienen
/// ya leídos.
/// </summary>
public static class ReglasInformesDelCrm
{
    /// <summary>Qué fecha decide si una oportunidad es del periodo.</summary>
    public enum CriterioDeFecha
    {
        PorAlta,
        /// <summary>
        /// PorCierre uses FechaCierreReal, so opportunities with no real close date drop out of a
        /// period chosen by close; any other value uses FechaAlta.
        /// </summary>
        PorCierre,
    }

    /// <summary>Una fila del informe. <c>Clave</c> vacía reúne las que no tienen ese dato.</summary>
    public sealed class FilaDeInforme
    {
        public string Clave { get; init; } = "";
        public string Nombre { get; init; } = "";
        public int Cuantas { get; init; }
        public int Abiertas { get; init; }
        public int Ganadas { get; init; }
        public int Perdidas { get; init; }
        public decimal Estimado { get; init; }
        public decimal Ponderado { get; init; }
        public decimal Facturado { get; init; }
        /// <summary>Ganadas entre cerradas, en tanto por cien; null si no se ha cerrado ninguna.</summary>
        public decimal? ConversionPorCien { get; init; }
        /// <summary>Días de media del alta al cierre de las ganadas; null si no hay ninguna con las dos fechas.</summary>
        public decimal? DiasMediosHastaGanar { get; init; }

        /// <summary>
        /// Raw parts kept so Total can recompute the average exactly: how many won rows had both
        /// dates, and the sum of their days.
        /// </summary>
        internal int GanadasConFechas { get; init; }
        internal decimal DiasHastaGanar { get; init; }
    }

    /// <summary>Las oportunidades cuya fecha (de alta o de cierre) cae en el periodo, días enteros incluidos.</summary>
    public static List<OportunidadDelListado> Delperiodo(List<OportunidadDelListado> oportunidades, DateTime desde, DateTime hasta,
                                                         CriterioDeFecha criterio, bool incluirArchivadas)
    {
        var resultado = new List<OportunidadDelListado>();
        foreach (var o in oportunidades ?? [])
        {
            if (o is null) continue;
            if (o.Archivada && !incluirArchivadas) continue;
            var fecha = criterio == CriterioDeFecha.PorCierre ? o.FechaCierreReal : o.FechaAlta;
            if (fecha is null) continue;
            // Only dates are compared, so a hasta at 09:00 still keeps an opportunity dated later
            // that same day.
            if (fecha.Value.Date < desde.Date || fecha.Value.Date > hasta.Date) continue;
            resultado.Add(o);
        }
        return resultado;
    }

    /// <summary>
    /// These three only choose the key; a null or blank key puts the opportunity in the row with
    /// empty Clave.
    /// </summary>
    public static List<FilaDeInforme> PorOrigen(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                                Dictionary<int, decimal> facturado, Dictionary<string, string>? nombres) =>
        Agrupar(oportunidades, estados, facturado, nombres, o => o.IdOrigen);

    public static List<FilaDeInforme> PorComercial(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                                   Dictionary<int, decimal> facturado, Dictionary<string, string>? nombres) =>
        Agrupar(oportunidades, estados, facturado, nombres, o => o.UsuarioResponsable);

    public static List<FilaDeInforme> PorEstado(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                                Dictionary<int, decimal> facturado, Dictionary<string, string>? nombres) =>
        Agrupar(oportunidades, estados, facturado, nombres, o => o.IdEstado);

    /// <summary>Solo las perdidas, por su motivo.</summary>
    public static List<FilaDeInforme> PorMotivoDePerdida(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                                         Dictionary<int, decimal> facturado, Dictionary<string, string>? nombres)
    {
        var porId = PorId(estados);
        // Lost is decided from estados; an opportunity whose state id is not found there is left
        // out, and Activo is not checked.
        var perdidas = (oportunidades ?? []).Where(o => o is not null && Estado(porId, o.IdEstado) is { EsPerdido: true }).ToList();
        return Agrupar(perdidas, estados, facturado, nombres, o => o.IdMotivoPerdida);
    }

    /// <summary>De más a menos importe estimado; a igual importe, por nombre.</summary>
    public static List<FilaDeInforme> OrdenarPorImporte(List<FilaDeInforme> filas) =>
        (filas ?? []).OrderByDescending(f => f.Estimado).ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>La fila de total: sumas, y la conversión y los días recalculados sobre las sumas.</summary>
    public static FilaDeInforme Total(List<FilaDeInforme> filas, string nombre)
    {
        var lista = filas ?? [];
        // Conversion comes from the summed counts: rows of 1 won/1 lost (50%) and 9 won/1 lost
        // (90%) give 10 of 12 closed, 83.3%, not the 70% mean of the rows.
        int ganadas = lista.Sum(f => f.Ganadas), perdidas = lista.Sum(f => f.Perdidas);
        int conFechas = lista.Sum(f => f.GanadasConFechas);
        decimal dias = lista.Sum(f => f.DiasHastaGanar);
        return new FilaDeInforme
        {
            Clave = "",
            Nombre = nombre ?? "",
            Cuantas = lista.Sum(f => f.Cuantas),
            Abiertas = lista.Sum(f => f.Abiertas),
            Ganadas = ganadas,
            Perdidas = perdidas,
            Estimado = lista.Sum(f => f.Estimado),
            Ponderado = lista.Sum(f => f.Ponderado),
            Facturado = lista.Sum(f => f.Facturado),
            ConversionPorCien = Conversion(ganadas, perdidas),
            DiasMediosHastaGanar = conFechas > 0 ? Math.Round(dias / conFechas, 1, MidpointRounding.AwayFromZero) : null,
            GanadasConFechas = conFechas,
            DiasHastaGanar = dias,
        };
    }

    private static List<FilaDeInforme> Agrupar(List<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados,
                                               Dictionary<int, decimal> facturado, Dictionary<string, string>? nombres,
                                               Func<OportunidadDelListado, string> clave)
    {
        var porId = PorId(estados);
        var filas = new List<FilaDeInforme>();
        foreach (var grupo in (oportunidades ?? []).Where(o => o is not null)
                     .GroupBy(o => (clave(o) ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
        {
            int abiertas = 0, ganadas = 0, perdidas = 0, conFechas = 0;
            decimal estimado = 0, ponderado = 0, fact = 0, dias = 0;
            foreach (var o in grupo)
            {
                var estado = Estado(porId, o.IdEstado);
                // Won is checked before lost, so a state flagged as both counts as won; an unknown
                // or blank state counts as open.
                if (estado is { EsGanado: true })
                {
                    ganadas++;
                    if (o.FechaAlta is not null && o.FechaCierreReal is not null)
                    {
                        conFechas++;
                        // A close dated before the alta adds 0 days instead of a negative count.
                        dias += Math.Max(0, (o.FechaCierreReal.Value.Date - o.FechaAlta.Value.Date).Days);
                    }
                }
                else if (estado is { EsPerdido: true }) perdidas++;
                else abiertas++;
                // Amounts add up for every opportunity whatever its state, lost ones included.
                estimado += o.ImporteEstimado;
                ponderado += o.ValorPonderado;
                // A null dictionary or a missing id adds nothing to the invoiced total.
                if (facturado is not null && facturado.TryGetValue(o.IdOportunidad, out var f)) fact += f;
            }
            string k = grupo.Key;
            // The name comes from nombres only for a non-empty key with a non-blank entry;
            // otherwise the key itself is shown, so the empty-key row keeps an empty Nombre.
            string nombre = k.Length > 0 && nombres is not null && nombres.TryGetValue(k, out var n) && !string.IsNullOrWhiteSpace(n) ? n : k;
            // The average days are rounded to one decimal, midpoints away from zero: 10 days over
            // 3 won gives 3.3.
            filas.Add(new FilaDeInforme
            {
                Clave = k,
                Nombre = nombre,
                Cuantas = grupo.Count(),
                Abiertas = abiertas,
                Ganadas = ganadas,
                Perdidas = perdidas,
                Estimado = estimado,
                Ponderado = ponderado,
                Facturado = fact,
                ConversionPorCien = Conversion(ganadas, perdidas),
                DiasMediosHastaGanar = conFechas > 0 ? Math.Round(dias / conFechas, 1, MidpointRounding.AwayFromZero) : null,
                GanadasConFechas = conFechas,
                DiasHastaGanar = dias,
            });
        }
        return filas;
    }

    /// <summary>
    /// Gives the share of closed opportunities that were won, to one decimal: 1 won and 2 lost
    /// gives 33.3; with nothing closed it returns null instead of dividing by zero.
    /// </summary>
    private static decimal? Conversion(int ganadas, int perdidas) =>
        ganadas + perdidas == 0 ? null : Math.Round(ganadas * 100m / (ganadas + perdidas), 1, MidpointRounding.AwayFromZero);

    private static Dictionary<string, EstadoDelPipeline> PorId(IEnumerable<EstadoDelPipeline> estados)
    {
        // If two states share a trimmed id, the later one overwrites the earlier; states with
        // blank ids are skipped and never match.
        var porId = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in estados ?? [])
            if (e is not null && !string.IsNullOrWhiteSpace(e.Id)) porId[e.Id.Trim()] = e;
        return porId;
    }

    /// <summary>
    /// The id is trimmed to match the keys stored by PorId; a blank id returns null.
    /// </summary>
    private static EstadoDelPipeline? Estado(Dictionary<string, EstadoDelPipeline> porId, string? id) =>
        !string.IsNullOrWhiteSpace(id) && porId.TryGetValue(id.Trim(), out var e) ? e : null;
}
