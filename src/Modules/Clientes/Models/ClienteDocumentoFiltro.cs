/*
 * Picks which customer documents to list, by type and, except quotes, by state.
 */
namespace SolvaDor.Modules.Clientes.Models;

public enum ClienteDocumentoFiltro
{
    Presupuestos,
    PedidosTodos,
    PedidosPendientes,
    PedidosServidos,
    AlbaranesTodos,
    AlbaranesSinFacturar,
    AlbaranesFacturados,
    FacturasTodas,
    FacturasCobradas,
    FacturasSinCobrar
}
