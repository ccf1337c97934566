namespace SolvaDor.Shared.Contabilidad;

/// <summary>De dónde viene una imputación analítica.</summary>
public enum OrigenDeLaImputacion
{
    Manual,
    Regla,
    Plantilla,
    Reparto,
    Importacion,
    Migracion,
    DelTercero,
    DelArticulo,
    DeLaSubcuenta,
    DesdeLaSeccion,
    PorLoQueYaHabia,
}
