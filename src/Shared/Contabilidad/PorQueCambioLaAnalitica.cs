namespace SolvaDor.Shared.Contabilidad;

/// <summary>Por qué cambió la analítica de un apunte (historial).</summary>
public enum PorQueCambioLaAnalitica
{
    Asiento,
    AsientoBorrado,
    CambioMasivo,
    FechaAnalitica,
    Plantilla,
    Regla,
    Importacion,
    Arranque,
}
