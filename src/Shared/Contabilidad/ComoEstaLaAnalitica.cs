namespace SolvaDor.Shared.Contabilidad;

/// <summary>Si la analítica de la empresa está encendida o apagada.</summary>
public enum ComoEstaLaAnalitica
{
    Apagada,
    Encendida,
}
