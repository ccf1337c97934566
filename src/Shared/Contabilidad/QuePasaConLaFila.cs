namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que pasa con una fila al importar centros.</summary>
public enum QuePasaConLaFila
{
    SeCrea,
    SeActualiza,
    IgualQueEstaba,
    NoSePuede,
}
