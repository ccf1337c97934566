namespace SolvaDor.Shared.Contabilidad;

/// <summary>De dónde se copia el presupuesto del año anterior.</summary>
public enum DeDondeSeCopia
{
    ElPresupuesto,
    LoReal,
}
