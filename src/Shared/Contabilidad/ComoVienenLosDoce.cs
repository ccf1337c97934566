namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cómo vienen los signos de los doce meses de un presupuesto.</summary>
public enum ComoVienenLosDoce
{
    NoSeSabe,
    TodoGasto,
    TodoIngreso,
    CadaUnoConSuSigno,
}
