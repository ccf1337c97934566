namespace SolvaDor.Shared.Contabilidad;

/// <summary>Un eje de la analítica (área, actividad, proyecto...).</summary>
public sealed class EjeAnalitico
{
    public string CodEje { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int Orden { get; set; }
}
