namespace SolvaDor.Shared.Clientes;

/// <summary>Qué es la pestaña que se está viendo en una ficha.</summary>
public enum QueEsLaPestana
{
    Seleccion,
    Datos,
    SoloConsulta,
    Otra,
}
