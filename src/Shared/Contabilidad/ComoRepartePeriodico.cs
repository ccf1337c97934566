namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cómo reparte un reparto periódico lo del centro común.</summary>
public enum ComoRepartePeriodico
{
    APesoDeLoQueTienen,
    ConUnaPlantilla,
}
