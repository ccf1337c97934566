namespace SolvaDor.Shared.Datos;

/// <summary>
/// El documento de venta que se está creando o guardando, para las reglas de bloqueo del
/// cliente (RiesgoDelCliente.Bloqueo). Otro es todo lo que no es de venta.
/// </summary>
public enum TipoDeDocumentoDeVenta
{
    Presupuesto,
    Pedido,
    Albaran,
    Factura,
    Otro,
}
