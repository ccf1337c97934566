namespace SolvaDor.Shared.Services;

// Enlace de un campo a su tabla de busqueda: tabla, campo de clave y campo de texto visible.
public sealed class EnlaceCampo
{
    public EnlaceCampo(string tabla, string campoClave, string campoTexto)
    {
        Tabla = tabla;
        CampoClave = campoClave;
        CampoTexto = campoTexto;
    }

    public string Tabla { get; }
    public string CampoClave { get; }
    public string CampoTexto { get; }
}
