/*
 * Declares two init-only data classes: a template with its codes, name, sharing mode and active
 * flag, and its lines, which point back to a template and a version by integer ids.
 */
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>La plantilla de reparto.</summary>
public sealed class PlantillaDeReparto
{
    public int IdPlantilla { get; init; }
    public string CodPlantilla { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string CodEje { get; init; } = "";
    public ComoSeReparte Como { get; init; }
    /// <summary>
    /// Starts as true whenever an initializer leaves it out.
    /// </summary>
    public bool Activo { get; init; } = true;
}

/// <summary>La línea de la plantilla — el reparto en sí.</summary>
public sealed class LineaDePlantilla
{
    public int IdLinea { get; init; }
    /// <summary>
    /// Matches the template's IdPlantilla.
    /// </summary>
    public int IdPlantilla { get; init; }
    public int IdVersion { get; init; }
    public int Orden { get; init; }
    public string CodCentro { get; init; } = "";
    public decimal Porcentaje { get; init; }
    public decimal Unidades { get; init; }
}
