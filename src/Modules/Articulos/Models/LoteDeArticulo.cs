namespace SolvaDor.Modules.Articulos.Models;

/// <summary>
/// Un lote con existencias de un artículo. No todos llevan fecha de caducidad; en ese caso
/// el campo se deja vacío.
/// </summary>
public sealed class LoteDeArticulo
{
    /// <summary>
    /// The quantity and dates are already formatted for display, and a missing date is an empty
    /// string.
    /// </summary>
    public string Lote { get; set; } = "";
    public string CodAlmacen { get; set; } = "";
    public string Cantidad { get; set; } = "";
    public string FechaCaducidad { get; set; } = "";
    public string FechaEntrada { get; set; } = "";
    public string CodProveedor { get; set; } = "";
}
