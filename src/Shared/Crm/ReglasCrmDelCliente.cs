/*
 * Lists and summarizes one client's opportunities. Oportunidades returns an empty list for a blank
 * client code and otherwise delegates to the shared listing filter. Resumir indexes the pipeline
 * states by id, then sorts each opportunity into won, lost or still in play. Only in-play
 * opportunities add to the open amount and weighted value, and only they are checked as forgotten.
 */
namespace SolvaDor.Shared.Crm;

/// <summary>
/// La pestaña CRM de la ficha de un cliente: sus oportunidades (de cualquier persona, abiertas y
/// cerradas) y el resumen que se lee encima.
/// </summary>
public static class ReglasCrmDelCliente
{
    /// <summary>Lo que se resume de las oportunidades de un cliente.</summary>
    public sealed class ResumenDelCliente
    {
        /// <summary>
        /// Olvidadas is left out of the test because it only grows alongside EnJuego, so it can
        /// never be nonzero while EnJuego is zero.
        /// </summary>
        public bool EstaVacio => EnJuego == 0 && Ganadas == 0 && Perdidas == 0;
        public int EnJuego { get; init; }
        public decimal ImporteEnJuego { get; init; }
        public decimal Ponderado { get; init; }
        public int Ganadas { get; init; }
        public decimal ImporteGanado { get; init; }
        public int Perdidas { get; init; }
        public int Olvidadas { get; init; }
    }

    /// <summary>Sin código de cliente no hay a quién colgarle la oportunidad.</summary>
    public static bool PuedeDarseDeAlta(string? codCliente) => !string.IsNullOrWhiteSpace(codCliente);

    /// <summary>Las del cliente, con el filtro de la ficha (<see cref="ReglasListadoDeOportunidades.FiltroDeLaFichaDelCliente"/>).</summary>
    public static List<OportunidadDelListado> Oportunidades(List<OportunidadDelListado> todas, List<EstadoDelPipeline> estados,
                                                            string codCliente, DateTime ahora)
    {
        // A blank or whitespace code returns an empty list before any filtering runs.
        if (!PuedeDarseDeAlta(codCliente)) return [];
        return ReglasListadoDeOportunidades.Filtrar(todas, estados,
            ReglasListadoDeOportunidades.FiltroDeLaFichaDelCliente(codCliente), ahora);
    }

    public static ResumenDelCliente Resumir(IEnumerable<OportunidadDelListado> oportunidades, List<EstadoDelPipeline> estados, DateTime ahora)
    {
        // Ids are trimmed and matched case-insensitively, so " a1" finds a state stored as "A1".
        // When two states share an id, the later one wins.
        var porId = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in estados ?? [])
            if (e is not null && !string.IsNullOrWhiteSpace(e.Id)) porId[e.Id.Trim()] = e;

        int enJuego = 0, ganadas = 0, perdidas = 0, olvidadas = 0;
        decimal importe = 0, ponderado = 0, ganado = 0;
        foreach (var o in oportunidades ?? [])
        {
            if (o is null) continue;
            // A missing or unknown state id leaves estado null, and the opportunity then counts as
            // in play.
            porId.TryGetValue((o.IdEstado ?? "").Trim(), out var estado);
            // Won is tested before lost, so a state flagged as both counts as won.
            if (estado is { EsGanado: true }) { ganadas++; ganado += o.ImporteEstimado; continue; }
            if (estado is { EsPerdido: true }) { perdidas++; continue; }
            enJuego++;
            importe += o.ImporteEstimado;
            ponderado += o.ValorPonderado;
            // Copies the listing fields into the pipeline shape so the same forgotten rule as the
            // pipeline header applies.
            if (ReglasPipeline.EstaOlvidada(new OportunidadEnElPipeline
            {
                IdEstado = o.IdEstado,
                ImporteEstimado = o.ImporteEstimado,
                Probabilidad = o.Probabilidad,
                FechaCierreReal = o.FechaCierreReal,
                ProximaActividad = o.ProximaActividad,
                ProximaActividadPorDelante = o.ProximaActividadPorDelante,
            }, estado!, ahora)) olvidadas++;
        }
        return new ResumenDelCliente
        {
            EnJuego = enJuego,
            ImporteEnJuego = importe,
            Ponderado = ponderado,
            Ganadas = ganadas,
            ImporteGanado = ganado,
            Perdidas = perdidas,
            Olvidadas = olvidadas,
        };
    }
}
