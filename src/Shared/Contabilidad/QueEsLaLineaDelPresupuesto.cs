namespace SolvaDor.Shared.Contabilidad;

/// <summary>Si una línea del presupuesto es de gasto o de ingreso.</summary>
public enum QueEsLaLineaDelPresupuesto
{
    Gasto,
    Ingreso,
}
