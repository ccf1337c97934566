namespace SolvaDor.Shared.Crm;

/// <summary>Si una oportunidad puede cerrarse así; cuando no, <c>Motivo</c> dice por qué.</summary>
public sealed class DecisionDeCierre
{
    public static DecisionDeCierre Si() => new() { SePuede = true };
    public static DecisionDeCierre No(string motivo) => new() { SePuede = false, Motivo = motivo };

    public bool SePuede { get; init; }
    public string Motivo { get; init; } = "";
}
