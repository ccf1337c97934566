namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cada cuánto se hace un reparto periódico.</summary>
public enum FrecuenciaDelReparto
{
    Mensual,
    Trimestral,
    Anual,
}
