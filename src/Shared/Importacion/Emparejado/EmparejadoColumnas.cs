using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Shared.Importacion.Emparejado;

/// <summary>
/// El emparejado de las columnas del fichero con los campos del destino: en qué fila están los
/// títulos y, por campo, una asignación.
/// </summary>
public sealed class EmparejadoColumnas
{
    /// <summary>La fila de los títulos, desde cero; -1 si el fichero no tiene títulos.</summary>
    public int FilaTitulos { get; set; } = -1;

    public List<Asignacion> Asignaciones { get; } = new();

    /// <summary>La asignación de un campo; null si no tiene.</summary>
    public Asignacion? De(string campo) =>
        Asignaciones.FirstOrDefault(a => string.Equals(a.CampoClave, campo, StringComparison.Ordinal));

    /// <summary>Las asignaciones que leen de una columna.</summary>
    public IEnumerable<Asignacion> DeColumna(int columna) => Asignaciones.Where(a => a.Columnas.Contains(columna));

    /// <summary>Pone la asignación de su campo, quitando la que tuviera.</summary>
    public void Poner(Asignacion asignacion)
    {
        if (asignacion is null) return;
        Asignaciones.RemoveAll(a => string.Equals(a.CampoClave, asignacion.CampoClave, StringComparison.Ordinal));
        Asignaciones.Add(asignacion);
    }

    /// <summary>Quita todo lo que leía de esa columna.</summary>
    public void QuitarColumna(int columna) => Asignaciones.RemoveAll(a => a.Columnas.Contains(columna));
}
