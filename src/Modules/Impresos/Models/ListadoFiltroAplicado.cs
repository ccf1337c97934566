namespace SolvaDor.Modules.Impresos.Models;

/// <summary>
/// Filtro que el usuario rellena en la configuración del listado (condición de tipo 0 del
/// impreso): un campo del grupo entre un valor desde y uno hasta.
/// </summary>
public sealed class ListadoFiltroAplicado
{
    public string GroupName { get; set; } = string.Empty;
    public string Field { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int DataType { get; set; }
    public string FromValue { get; set; } = string.Empty;
    public string ToValue { get; set; } = string.Empty;

    /// <summary>Un filtro sin desde ni hasta no restringe el listado.</summary>
    public bool HasValue => !string.IsNullOrWhiteSpace(FromValue) || !string.IsNullOrWhiteSpace(ToValue);
}
