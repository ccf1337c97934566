namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cómo va un centro contra el mismo periodo del año anterior.</summary>
public enum ComoVaContraElAnterior
{
    NadaQueComparar,
    SinMovimiento,
    Nuevo,
    Porcentaje,
}
