namespace SolvaDor.Shared.Contabilidad;

/// <summary>En qué se fija una regla de imputación automática.</summary>
public enum QueMiraLaRegla
{
    Cuenta,
    Tercero,
    Articulo,
    Seccion,
    Concepto,
}
