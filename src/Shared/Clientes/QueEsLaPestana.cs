namespace SolvaDor.Shared.Clientes;

/// <summary>
/// What a ficha tab is, read from the marker on the tab (ReglasPestanasDeFicha.LoQueEs).
/// </summary>
public enum QueEsLaPestana
{
    Otra,
    Seleccion,
    Datos,
    SoloConsulta,
}
