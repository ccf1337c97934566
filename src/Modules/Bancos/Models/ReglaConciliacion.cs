namespace SolvaDor.Modules.Bancos.Models;

///<summary>Regla del usuario para imputar automaticamente un movimiento
///del banco a una cuenta contable, opcionalmente con un centro
///de coste.</summary>
public sealed class ReglaConciliacion
{
    public int    CodRegla        { get; set; }
    public bool   Activa          { get; set; } = true;
    public bool   ConciliarAutomatico { get; set; }
    /// <summary>
    /// Text searched for in the statement concept; TipoMovimiento narrows the match when it is not
    /// empty.
    /// </summary>
    public string PatronConcepto  { get; set; } = string.Empty;
    public string TipoMovimiento  { get; set; } = string.Empty;
    public string CodCuenta       { get; set; } = string.Empty;
    /// <summary>
    /// Empty means the posting goes to CodCuenta with no cost centre.
    /// </summary>
    public string CodCentroCoste  { get; set; } = string.Empty;

    /// <summary>
    /// Shallow copy; every field is a value or a string, so copies edit independently.
    /// </summary>
    public ReglaConciliacion Clone() => (ReglaConciliacion)MemberwiseClone();
}
