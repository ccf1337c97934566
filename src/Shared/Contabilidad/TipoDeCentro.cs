namespace SolvaDor.Shared.Contabilidad;

/// <summary>El tipo de un centro de coste.</summary>
public enum TipoDeCentro
{
    Principal,
    Comun,
    Imputado,
    Repartido,
}
