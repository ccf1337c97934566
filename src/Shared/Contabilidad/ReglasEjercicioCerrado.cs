namespace SolvaDor.Shared.Contabilidad;

/// <summary>Si una fecha cae en un ejercicio ya cerrado.</summary>
public static class ReglasEjercicioCerrado
{
    /// <summary>El código del ejercicio cerrado que contiene la fecha (ambos extremos incluidos); null si no hay ninguno.</summary>
    public static string? ElCerradoQueLaContiene(DateTime fecha, IEnumerable<EjercicioParaLaRegla>? ejercicios)
    {
        if (ejercicios is null) return null;
        var dia = fecha.Date;
        return ejercicios.FirstOrDefault(e => e.Cerrado && e.FechaInicio.Date <= dia && dia <= e.FechaFin.Date)?.CodEjercicio;
    }
}
