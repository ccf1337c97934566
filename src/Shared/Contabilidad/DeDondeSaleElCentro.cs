namespace SolvaDor.Shared.Contabilidad;

/// <summary>De dónde sale el centro que se le pone a un apunte.</summary>
public enum DeDondeSaleElCentro
{
    DelApunte,
    DeUnaRegla,
    DelTercero,
    DelArticulo,
    DeLaSubcuenta,
}
