namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Valor del campo RechazoPrevio de un alta.</summary>
public enum RechazoPrevioVerifactu
{
    No,
    SubsanacionRechazada,
    NoConstaEnAeat,
}
