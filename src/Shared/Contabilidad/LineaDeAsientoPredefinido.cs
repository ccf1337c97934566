namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que la regla del descuadre necesita de cada línea de una plantilla de asiento.</summary>
public sealed record LineaDeAsientoPredefinido(bool EsDebe, decimal Cantidad);
