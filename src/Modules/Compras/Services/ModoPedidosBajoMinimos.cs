/*
 * Groups below-minimum purchase orders by supplier or by article.
 */
namespace SolvaDor.Modules.Compras.Services;

public enum ModoPedidosBajoMinimos
{
    PorProveedor,
    PorArticulo
}
