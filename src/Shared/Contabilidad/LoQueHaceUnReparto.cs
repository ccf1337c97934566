/*
 * Data holder for the result of evaluating one periodic distribution: its pieces, the outgoing
 * amount, an optional date range, rows paired with their analytic allocations, and a reason it is
 * skipped.
 */
using System;
using System.Collections.Generic;
using Npgsql;

namespace SolvaDor.Shared.Contabilidad;

public sealed class LoQueHaceUnReparto
{
    public RepartoPeriodico Reparto { get; init; } = new RepartoPeriodico();
    public List<TrozoDeUnReparto> Trozos { get; init; } = new List<TrozoDeUnReparto>();
    public string PorQueNoSeHace { get; init; } = "";
    public decimal ImporteQueSale { get; init; }
    /// <summary>
    /// True only when the skip reason is empty and at least one piece exists, so a distribution
    /// with no reason but zero pieces still counts as not happening.
    /// </summary>
    public bool SeHace { get => (PorQueNoSeHace.Length == 0 && Trozos.Count > 0); }
    public List<(FilaImputada Fila, List<ImputacionAnalitica> Imputaciones)> Escrituras { get; init; } = new List<(FilaImputada Fila, List<ImputacionAnalitica> Imputaciones)>();
    public DateTime? Desde { get; init; }
    public DateTime? Hasta { get; init; }
    public bool NoTocaEnEstaPasada { get; init; }
}
