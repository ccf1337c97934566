namespace SolvaDor.Modules.Articulos.Models;

/// <summary>
/// Línea de la nomenclatura de un artículo: qué materia prima compone el producto y en
/// qué cantidad. Se muestra en la pestaña "Materia Prima" del detalle.
/// </summary>
public sealed class MateriaPrimaArticulo
{
    /// <summary>
    /// The quantity stays a decimal, unlike the other display models, because it is not formatted
    /// beforehand.
    /// </summary>
    public string CodArticulo { get; set; } = string.Empty;
    public string CodMP { get; set; } = string.Empty;
    public string DescripcionMP { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
}
