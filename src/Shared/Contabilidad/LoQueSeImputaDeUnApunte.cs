namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Lo que se imputa de un apunte: las imputaciones a centros y lo que se queda sin centro.
/// </summary>
public sealed class LoQueSeImputaDeUnApunte
{
    /// <summary>
    /// SeQuedaSinCentro is the part of the amount that is not assigned to any centre, kept separate
    /// from the imputations.
    /// </summary>
    public decimal SeQuedaSinCentro { get; init; }

    public List<ImputacionAnalitica> Imputaciones { get; init; } = [];
}

/// <summary>
/// Un trozo de una factura y dónde se imputa.
/// </summary>
public sealed class TrozoDeLaFactura
{
    /// <summary>
    /// El peso del trozo en la factura.
    /// </summary>
    public decimal Peso { get; init; }

    /// <summary>
    /// Origen is nullable, unlike in ImputacionAnalitica, so a piece can exist without a stated
    /// origin.
    /// </summary>
    public OrigenDeLaImputacion? Origen { get; init; }

    public int    IdRegla    { get; init; }
    public int    IdPlantilla{ get; init; }
    public string CodEje     { get; init; } = "";
    public string CodCentro  { get; init; } = "";
}
