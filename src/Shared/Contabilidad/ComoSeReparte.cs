namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cómo reparte una plantilla: por porcentaje o por unidades.</summary>
public enum ComoSeReparte
{
    PorPorcentaje,
    PorUnidades,
}
