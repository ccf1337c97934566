namespace SolvaDor.Shared.Contabilidad;

/// <summary>Aviso que da la fecha analítica de un apunte.</summary>
public enum AvisoDeLaFechaAnalitica
{
    Ninguno,
    OtroEjercicio,
    MesYaRepartido,
}
