/*
 * Carries one equivalent article row: its code, Descripcion, Pvp1, stock and forecast figures and
 * Localizacion, all kept as strings that start empty rather than null.
 */
namespace SolvaDor.Modules.Articulos.Models;

public sealed class ArticuloEquivalente
{
    public string CodEquivalente { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Pvp1 { get; set; } = string.Empty;
    public string StockActual { get; set; } = string.Empty;
    public string PrevisionCompras { get; set; } = string.Empty;
    public string PrevisionVentas { get; set; } = string.Empty;
    public string Localizacion { get; set; } = string.Empty;
}
