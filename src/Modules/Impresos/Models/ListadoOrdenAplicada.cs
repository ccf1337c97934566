namespace SolvaDor.Modules.Impresos.Models;

/// <summary>
/// Ordenación elegida en la configuración del listado, sacada de las [ORDENACIONS] de un grupo.
/// </summary>
public sealed class ListadoOrdenAplicada
{
    public string GroupName { get; set; } = string.Empty;
    public string Field { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Mode { get; set; }

    public override string ToString() => Description;
}
