namespace SolvaDor.Shared.Crm;

/// <summary>
/// Si una oportunidad puede darse de alta. Cuando no, <c>Campo</c> dice qué campo falla y
/// <c>Motivo</c> por qué (<see cref="ReglasListadoDeOportunidades.PuedeDarseDeAlta"/>).
/// </summary>
public sealed class DecisionDeAlta
{
    public static DecisionDeAlta Si() => new() { SePuede = true };
    public static DecisionDeAlta No(string campo, string motivo) => new()
    {
        SePuede = false,
        Campo = campo,
        Motivo = motivo
    };

    public bool SePuede { get; init; }
    public string Campo { get; init; } = "";
    public string Motivo { get; init; } = "";
}
