/*
 * Sources counted towards a customer's used credit: orders, delivery notes, receipts.
 */
namespace SolvaDor.Modules.Clientes.Models;

public enum OrigenRiesgoUsado
{
    Pedido,
    Albaran,
    Recibo
}
