namespace SolvaDor.Shared.Datos;

/// <summary>El tipo de un documento de los datos de demostración.</summary>
public enum TipoDocDemostracion
{
    Presupuesto,
    Pedido,
    Albaran,
    Factura
}
