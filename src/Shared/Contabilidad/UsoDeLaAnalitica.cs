namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que hace la analítica con una cuenta, según los tramos.</summary>
public enum UsoDeLaAnalitica
{
    NoSeUsa,
    Opcional,
    Obligatoria,
    // La cuenta no está en ningún tramo: no lleva analítica.
    NoVaEnNingunRango = NoSeUsa,
    Ninguna = NoSeUsa,
}
