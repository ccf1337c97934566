namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Cómo se parten en asientos los recibos que se asientan juntos (ver
/// <see cref="ReglasAsientoDeRecibos.Planificar"/>).
/// </summary>
public enum ModoAsientoDeRecibos
{
    /// <summary>Un asiento por recibo, con sus dos apuntes: banco y tercero.</summary>
    PorRecibo,

    /// <summary>El mismo modo que <see cref="PorRecibo"/>: es el nombre con el que lo pregunta
    /// <see cref="ReglasAsientoDeRecibos.Planificar"/>.</summary>
    UnoPorRecibo = PorRecibo,

    /// <summary>Un asiento por sección, con la pareja de apuntes de cada recibo.</summary>
    Agrupado,

    /// <summary>Un asiento por sección, divisa y cambio, con un único apunte de banco por el total.</summary>
    ContrapartidaGlobal
}
