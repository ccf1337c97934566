namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Calificación de la operación en el desglose (S1, S2, N1, N2) o exenta.</summary>
public enum CalificacionIva
{
    S1,
    S2,
    N1,
    N2,
    Exenta,
}
