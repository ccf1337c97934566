namespace SolvaDor.Shared.Contabilidad;

/// <summary>Qué clase de cosa se copia de una empresa a otra.</summary>
public enum QueSeCopia
{
    Tramos,
    Eje,
    Centro,
    Grupo,
    Plantilla,
    Regla,
    Reparto,
}
