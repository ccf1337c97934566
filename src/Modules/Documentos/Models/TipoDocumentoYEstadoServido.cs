namespace SolvaDor.Modules.Documentos.Models;

/// <summary>
/// Delivery status of an order line or order.
/// </summary>
public enum EstadoServidoPedido
{
    Pendiente,
    ServidoParcial,
    Servido
}

/// <summary>
/// Sales and purchase document types handled by the generic document code; invoices are not listed.
/// </summary>
public enum TipoDocumento
{
    PresupuestoCliente,
    PedidoCliente,
    AlbaranCliente,
    PresupuestoProveedor,
    PedidoProveedor,
    AlbaranProveedor,
    // Solo las pone la configuración de la factura que sale de un albarán (CrearConfigFacturaDesdeAlbaran).
    FacturaCliente,
    FacturaProveedor
}
