namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que pasa con una fila de presupuesto al traerla.</summary>
public enum QuePasaConElPresupuesto
{
    SeCrea,
    SeCambia,
    Igual,
    NoSePuede,
}
