namespace SolvaDor.Shared.Contabilidad;

/// <summary>La tarjeta de un centro en el panel, o la del resto, o la del total.</summary>
public sealed class TarjetaDeCentro
{
    /// <summary>
    /// Only combined cards set EsElResto or EsElTotal; the per-centre cards leave both false.
    /// </summary>
    public bool EsElResto { get; init; }
    public bool EsElTotal { get; init; }
    public string CodCentro { get; init; } = "";
    public string Nombre { get; init; } = "";
    public decimal Resultado { get; init; }
    public decimal AnoAnterior { get; init; }
    /// <summary>
    /// Nullable, since the difference from last year can be absent, as in the case where last year
    /// was zero.
    /// </summary>
    public decimal? Diferencia { get; init; }
    public ComoVaContraElAnterior ComoVa { get; init; }
    public List<decimal> PorMes { get; init; } = new List<decimal>();
    public List<decimal> PorMesAnoAnterior { get; init; } = new List<decimal>();
    /// <summary>
    /// Number taken from this year's line only; a centre seen only last year shows 0.
    /// </summary>
    public int Cuantas { get; init; }
}
