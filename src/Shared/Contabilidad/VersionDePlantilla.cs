namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Una versión de una plantilla de asiento, con el tramo en el que vale: la
/// fecha desde la que manda y la fecha en la que deja de mandar.
/// </summary>
public sealed class VersionDePlantilla
{
    public int IdVersion { get; init; }
    public int IdPlantilla { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>
    /// A null value means no start date has been set for this version.
    /// </summary>
    public DateTime? Desde { get; init; }
    /// <summary>
    /// A null value means no end date has been set for this version.
    /// </summary>
    public DateTime? Hasta { get; init; }
}

/// <summary>
/// Un tramo del calendario que no cubre ninguna versión de la plantilla.
/// </summary>
public sealed class HuecoDeVigencia
{
    public DateTime Desde { get; init; }
    /// <summary>
    /// A null value means the uncovered stretch has no end date.
    /// </summary>
    public DateTime? Hasta { get; init; }
}
