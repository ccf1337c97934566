namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

/// Una casilla de la liquidación del 303 con su importe.
///
/// `EsTipo` marca las casillas cuyo valor es un tipo o proporción y no un importe. `EsTotal`
/// destaca las que son un total.
public sealed class Casilla303
{
    public string Numero { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public decimal Importe { get; set; }
    public bool EsTipo { get; set; }
    public bool EsTotal { get; set; }

    /// Motivo por el que la casilla queda en blanco; vacío si la rellena el programa.
    public string SinRellenarPorque { get; set; } = string.Empty;
    /// <summary>
    /// A blank reason means the program fills this box; any text means it is left empty.
    /// </summary>
    public bool LaRellenaElPrograma => string.IsNullOrEmpty(SinRellenarPorque);
}
