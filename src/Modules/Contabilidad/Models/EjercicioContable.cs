/*
 * Fiscal year with code, name, start and end dates and a closed flag.
 */
using System;

namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class EjercicioContable
{
    public string CodEjercicio { get; set; } = "";
    public string Ejercicio { get; set; } = "";
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public bool Cerrado { get; set; }
}
