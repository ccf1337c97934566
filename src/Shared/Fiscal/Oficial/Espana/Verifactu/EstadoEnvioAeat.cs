namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>EstadoEnvio de la respuesta de la AEAT a un envío.</summary>
public enum EstadoEnvioAeat
{
    Desconocido,
    Correcto,
    ParcialmenteCorrecto,
    Incorrecto,
}
