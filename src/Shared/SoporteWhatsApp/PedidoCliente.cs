/*
 * Immutable order record: two optional dates, Total with Moneda, and a Servido flag.
 */
namespace SolvaDor.Shared.SoporteWhatsApp;

public sealed record PedidoCliente(
    string Numero,
    DateTime? Fecha,
    DateTime? FechaEntrega,
    decimal Total,
    string Moneda,
    bool Servido);
