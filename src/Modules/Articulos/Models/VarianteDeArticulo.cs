namespace SolvaDor.Modules.Articulos.Models;

/// <summary>Stock de un artículo en una talla y un color de un almacén, ya formateado para mostrar.</summary>
public sealed class VarianteDeArticulo
{
    public string CodAlmacen { get; set; } = "";
    public string CodTalla { get; set; } = "";
    public string DescripcionTalla { get; set; } = "";
    public string CodColor { get; set; } = "";
    public string DescripcionColor { get; set; } = "";
    public string Cantidad { get; set; } = "";
}
