namespace SolvaDor.Modules.Proveedores.Models;

/// <summary>
/// Document list shown for a supplier; each value pairs a document type with a status subset or
/// all.
/// </summary>
public enum ProveedorDocumentoFiltro
{
    Presupuestos,
    PedidosTodos,
    PedidosPendientes,
    PedidosServidos,
    AlbaranesTodos,
    AlbaranesSinFacturar,
    AlbaranesFacturados,
    FacturasTodas,
    FacturasContabilizadas,
    FacturasSinContabilizar
}
