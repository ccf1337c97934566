namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cómo se contabilizan los recibos: uno por recibo o agrupados.</summary>
public enum ModoAsientoDeRecibos
{
    UnoPorRecibo,
    Agrupado,
    ContrapartidaGlobal,
    PorRecibo = UnoPorRecibo,
}
