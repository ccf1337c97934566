namespace SolvaDor.Shared.Contabilidad;

/// <summary>El tipo de un centro de coste; se guarda como número (0 principal, 1 común).</summary>
public enum TipoDeCentro
{
    Principal,
    Comun,
}
