namespace SolvaDor.Modules.Articulos.Models;

/// <summary>
/// Una fila de stock de un artículo en un almacén concreto (un artículo puede estar en varios
/// almacenes). Los valores vienen ya formateados para mostrar.
/// </summary>
public class StockArticulo
{
    /// <summary>
    /// Copia campo a campo de esta misma fila. Si se añade un campo a la clase hay que
    /// copiarlo también aquí.
    /// </summary>
    public StockArticulo Clone() => new()
    {
        CodAlmacen = CodAlmacen,
        CodArticulo = CodArticulo,
        DescripcionAlmacen = DescripcionAlmacen,
        DescripcionArticulo = DescripcionArticulo,
        StockActual = StockActual,
        PrevisionCompras = PrevisionCompras,
        PrevisionVentas = PrevisionVentas,
        StockMaximo = StockMaximo,
        StockMinimo = StockMinimo,
        Localizacion = Localizacion
    };

    /// <summary>
    /// All these properties must also be copied in Clone(). A new property left out there comes
    /// back at its default value in the copy.
    /// </summary>
    public string CodAlmacen { get; set; } = "";
    public string CodArticulo { get; set; } = "";
    public string DescripcionAlmacen { get; set; } = "";
    public string DescripcionArticulo { get; set; } = "";
    /// <summary>Existencias en el almacén.</summary>
    public string StockActual { get; set; } = "0";
    /// <summary>Pedidos a proveedor no servidos.</summary>
    public string PrevisionCompras { get; set; } = "0";
    /// <summary>Pedidos de clientes no servidos.</summary>
    public string PrevisionVentas { get; set; } = "0";
    /// <summary>Existencias máximas en este almacén.</summary>
    public string StockMaximo { get; set; } = "0";
    /// <summary>Existencias mínimas en este almacén.</summary>
    public string StockMinimo { get; set; } = "0";
    public string Localizacion { get; set; } = "";
}
