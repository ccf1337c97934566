namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Qué clase de alta se manda: normal, subsanación o tras un rechazo.</summary>
public enum OperativaAlta
{
    Alta,
    AltaDeSubsanacion,
    AltaPorRechazo,
    AltaPorRechazoDeSubsanacion,
}
