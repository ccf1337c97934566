namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Un rango de cuentas, de <see cref="Desde"/> a <see cref="Hasta"/>, y lo que hace la
/// analítica con ellas.
/// </summary>
public sealed class RangoDeCuentasAnaliticas
{
    public string Desde { get; init; } = "";

    public string Hasta { get; init; } = "";

    /// <summary>
    /// A range created without setting Uso is Opcional, the same value the default ranges use.
    /// </summary>
    public UsoDeLaAnalitica Uso { get; init; } = UsoDeLaAnalitica.Opcional;
}

/// <summary>
/// Una imputación analítica: el importe de un apunte que va a un centro de un eje.
/// </summary>
public sealed class ImputacionAnalitica
{
    /// <summary>
    /// This is the only property with a setter, so it can be assigned after the imputation is
    /// built. Repartir does not copy it.
    /// </summary>
    public DateTime? FechaAnalitica { get; set; }

    public string CodEje { get; init; } = "";

    public string CodCentro { get; init; } = "";

    public decimal Importe { get; init; }

    /// <summary>
    /// El tanto por ciento del apunte que se imputa a este centro.
    /// </summary>
    public decimal Porcentaje { get; init; }

    public OrigenDeLaImputacion Origen { get; init; }

    public int IdRegla { get; init; }

    public decimal Unidades { get; init; }

    public int IdReparto { get; init; }

    public int IdPlantilla { get; init; }

    /// <summary>
    /// CentroOrigenDelReparto is not filled in by Repartir or by the migration, so it is stored as
    /// empty.
    /// </summary>
    public string CentroOrigenDelReparto { get; init; } = "";

}

/// <summary>Una línea del reparto que usa <see cref="ReglasAnalitica.Repartir"/>.</summary>
public sealed class LineaDeReparto
{
    public string CodEje { get; init; } = "";

    public string CodCentro { get; init; } = "";

    public decimal Porcentaje { get; init; }

    public decimal Unidades { get; init; }
}
