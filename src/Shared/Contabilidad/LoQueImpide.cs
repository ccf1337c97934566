namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Lo que impide seguir: el motivo que enseña la pantalla, vacío si no hay ninguno.
/// </summary>
public sealed class LoQueImpide
{
    public string Motivo { get; init; } = "";
    /// <summary>
    /// An empty reason means "can proceed", following the same convention as the rules that return
    /// "".
    /// </summary>
    public bool SePuede => Motivo.Length == 0;
}
