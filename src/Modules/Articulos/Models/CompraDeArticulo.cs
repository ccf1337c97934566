namespace SolvaDor.Modules.Articulos.Models;

/// <summary>
/// Línea del histórico de compras de un artículo, con la fecha y el proveedor aplanados
/// para poder ordenarlo y filtrarlo desde la grilla.
/// </summary>
public sealed class CompraDeArticulo
{
    public string CodProveedor { get; set; } = "";
    public string NombreProveedor { get; set; } = "";
    /// <summary>Referencia propia del artículo en el catálogo del proveedor.</summary>
    public string Referencia { get; set; } = "";
    /// <summary>Descripción del artículo según el proveedor.</summary>
    public string DescripcionProveedor { get; set; } = "";
    /// <summary>
    /// The fields are already formatted as text, so sorting by them follows string order, not date
    /// or number order.
    /// </summary>
    public string Fecha { get; set; } = "";
    public string Albaran { get; set; } = "";
    public string Cantidad { get; set; } = "";
    public string Precio { get; set; } = "";
    public string Lote { get; set; } = "";
}
