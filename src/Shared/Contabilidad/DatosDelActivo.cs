namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Los datos de UN elemento del inventario que las reglas necesitan para calcular
/// (las columnas de la tabla InventarioInmovilizado del VB6), ya sacados a valores
/// comunes para no depender de la fuente.
/// </summary>
public sealed class DatosDelActivo
{
    public string CodInventario { get; init; } = "";
    public string Concepto { get; init; } = "";
    /// <summary>SubInmovilizado, por ejemplo "216" (inmovilizado) o "211" (inversiones inmobiliarias).</summary>
    public string SubInmovilizado { get; init; } = "";
    /// <summary>SubDotacion, por ejemplo "680" (amortización) o "681" (deterioro).</summary>
    public string SubDotacion { get; init; } = "";
    /// <summary>SubAmortizacion, por ejemplo "281" o "281250016" cuando lleva detalle.</summary>
    public string SubAmortizacion { get; init; } = "";
    /// <summary>
    /// Amounts are kept as decimal so they are independent of the source column types.
    /// </summary>
    public decimal ImpCompra { get; init; }
    public decimal ImpAmortizado { get; init; }
    public decimal ImpBaja { get; init; }
}
