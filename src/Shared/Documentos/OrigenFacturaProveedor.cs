namespace SolvaDor.Shared.Documentos;

/// <summary>De dónde viene una factura de proveedor: de uno o más albaranes, o hecha directamente.</summary>
public enum OrigenFacturaProveedor
{
    /// <summary>Ningún albarán la señala: factura directa.</summary>
    Directa,
    /// <summary>Algún albarán la señala como su factura.</summary>
    DeAlbaran
}
