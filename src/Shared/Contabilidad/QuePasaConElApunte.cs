namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que pasa con un apunte al importar su analítica.</summary>
public enum QuePasaConElApunte
{
    SeImputa,
    SeSustituye,
    IgualQueEstaba,
    NoSePuede,
}
