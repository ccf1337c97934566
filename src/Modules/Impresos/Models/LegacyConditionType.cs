namespace SolvaDor.Modules.Impresos.Models;

/// <summary>
/// Tipos de condición de un grupo ([CONDICIONS], tercera columna): 0 parámetro que rellena el
/// usuario o el documento, 1 enlace con la fila de otro grupo, 2 rango fijo, 3 pregunta al
/// imprimir, 4 condición fija (CondicionFijaDelImpreso.Tipo).
/// </summary>
public static class LegacyConditionType
{
    public const int Parametro = 0;
    public const int Enlace = 1;
    public const int Rango = 2;
    public const int Pregunta = 3;
}
