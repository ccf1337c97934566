namespace SolvaDor.Shared.Contabilidad;

/// <summary>A qué nivel va un presupuesto.</summary>
public enum ElNivelDelPresupuesto
{
    PorCentro,
    PorCentroYCuenta,
}
