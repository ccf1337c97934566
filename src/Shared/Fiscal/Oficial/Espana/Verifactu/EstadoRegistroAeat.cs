namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>EstadoRegistro de cada línea de la respuesta de la AEAT.</summary>
public enum EstadoRegistroAeat
{
    Desconocido,
    Aceptado,
    AceptadoConErrores,
    Rechazado,
}
