namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que la regla del ejercicio cerrado necesita de cada ejercicio.</summary>
public sealed record EjercicioParaLaRegla(string CodEjercicio, DateTime FechaInicio, DateTime FechaFin, bool Cerrado);
