namespace SolvaDor.Shared.Crm;

/// <summary>
/// Una columna del tablero, ya con todo calculado: qué hay dentro y lo que suman sus tarjetas.
/// </summary>
public sealed class ColumnaDelTablero
{
    public string IdEstado { get; init; } = "";

    public string NombreEstado { get; init; } = "";
    public int Orden { get; init; }
    /// <summary>
    /// Derived from the cards, so it cannot drift from the list.
    /// </summary>
    public int Cuantas => Tarjetas.Count;
    public decimal Total { get; init; }
    public decimal Ponderado { get; init; }
    public int Olvidadas { get; init; }

    public bool EsSoloUnaParte { get; init; }

    public List<OportunidadDelListado> Tarjetas { get; init; } = [];
}

/// <summary>
/// A dónde puede irse una tarjeta y los datos que ese movimiento necesita al soltarse (la
/// probabilidad nueva y, al ser de cierre, pedir motivo). <c>SePuede = false</c> es que no se
/// mueve y <c>Motivo</c> dice por qué.
/// </summary>
public sealed class MovimientoDeTarjeta
{
    public bool SePuede { get; init; }
    public string Motivo { get; init; } = "";
    public decimal Probabilidad { get; init; }
    public bool PideMotivo { get; init; }
    public bool EsCierre { get; init; }

    /// <summary>
    /// Every other field keeps its default: no probability, no reason asked, not a close.
    /// </summary>
    public static MovimientoDeTarjeta No(string motivo) => new() { Motivo = motivo };
}
