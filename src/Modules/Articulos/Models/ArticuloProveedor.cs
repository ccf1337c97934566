using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Articulos.Models;

/// <summary>
/// One supplier of an article, with its reference, description and whether it is the default
/// supplier.
/// </summary>
public sealed class ArticuloProveedor
{
    public string CodArticulo { get; set; } = "";
    public string CodProveedor { get; set; } = "";
    public string NombreProveedor { get; set; } = "";
    public string Referencia { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public bool PorDefecto { get; set; }

    /// <summary>
    /// This text is localised and is empty when the supplier is not the default, so the grid shows
    /// a label only on the default row.
    /// </summary>
    public string PorDefectoTexto => PorDefecto ? LanguageService.T("Articulos.Proveedores.PorDefecto") : "";

    /// <summary>Precio unitario formateado para mostrar en la pestaña de proveedores.</summary>
    public string PrecioCoste { get; set; } = "";

    /// <summary>Última compra registrada a este proveedor.</summary>
    public string FechaUltimaCompra { get; set; } = "";
}
