namespace SolvaDor.Shared.Contabilidad;

/// <summary>Un apunte ya calculado (cuenta + importes) antes de decidir su serie y orden,
/// que son cosas del asiento que lo genera y no del cálculo. La cuenta es la del plan VIGENTE.</summary>
public sealed class ApunteCalculado
{
    /// <summary>
    /// The account belongs to the current chart of accounts.
    /// </summary>
    public string Cuenta { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public decimal Debe { get; init; }
    public decimal Haber { get; init; }
}
