namespace SolvaDor.Shared.Contabilidad;

/// <summary>Un apunte, con lo que decide si conserva su analítica al volver a guardar el asiento.</summary>
public sealed class ApunteParaComparar {
    /// <summary>
    /// Entry number inside the journal entry; matching between before and after is done by it.
    /// </summary>
    public int Apunte { get; init; }

    public decimal Importe { get; init; }

    public string Cuenta { get; init; } = "";

    public string Centro { get; init; } = "";
}
