namespace SolvaDor.Shared.Datos;

/// <summary>Por qué no se le puede hacer un documento a un cliente: por pasarse de su riesgo, o por un bloqueo puesto a mano.</summary>
public enum BloqueoDeDocumento
{
    Ninguno,
    PorRiesgo,
    Preventivo
}
