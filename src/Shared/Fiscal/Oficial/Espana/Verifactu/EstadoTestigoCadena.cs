namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Cómo está la cadena de la base de datos frente al testigo guardado.</summary>
public enum EstadoTestigoCadena
{
    SinTestigo,
    Bien,
    Retrocedida,
    Reescrita,
}
