namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Un centro de coste, con su tipo, sus fechas de alta y baja, y el eje y grupo del que cuelga.
/// </summary>
public sealed class CentroDeCoste
{
    public string CodCentro { get; init; } = "";

    public TipoDeCentro Tipo { get; init; }

    public string Nombre { get; init; } = "";

    public DateTime? FechaAlta { get; init; }
    public DateTime? FechaBaja { get; init; }
    /// <summary>
    /// Active defaults to true when it is not set, and it is not derived from the leave date.
    /// </summary>
    public bool Activo { get; init; } = true;

    /// <summary>Eje y grupo al que cuelga.</summary>
    public string CodEje { get; init; } = "";
    /// <summary>
    /// Together with CodEje, this links the centre to a GrupoDeCentros by its CodEje and CodGrupo.
    /// </summary>
    public string CodGrupo { get; init; } = "";
}
