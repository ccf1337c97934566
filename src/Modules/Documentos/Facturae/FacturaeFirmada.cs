using SolvaDor.Shared.Documentos;

namespace SolvaDor.Modules.Documentos.Facturae;

/// <summary>
/// Result of signing a Facturae e-invoice. Xml and Estado must be given.
/// </summary>
public sealed class FacturaeFirmada
{
    /// <summary>Factura-e ya firmada.</summary>
    public required string Xml { get; init; }

    /// <summary>Estado de la firma.</summary>
    public required EstadoFirmaFacturae Estado { get; init; }

    /// <summary>Datos de la firma, si los hay.</summary>
    public DatosFirmaFacturae? Datos { get; init; }
}
