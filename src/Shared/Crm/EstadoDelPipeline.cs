namespace SolvaDor.Shared.Crm;

/// <summary>
/// Un estado del embudo de ventas tal como lo usan las reglas: su lugar en el recorrido, su
/// probabilidad y si es el de entrada o uno de cierre (ganado / perdido).
/// </summary>
public sealed class EstadoDelPipeline
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int Orden { get; set; }
    public decimal Probabilidad { get; set; }
    public bool EsInicial { get; set; }
    public bool EsGanado { get; set; }
    public bool EsPerdido { get; set; }
    /// <summary>Los de fábrica nacen activos.</summary>
    public bool Activo { get; set; } = true;

    /// <summary>Cerrado es ganado o perdido: el resultado ya está decidido.</summary>
    public bool EsCerrado => EsGanado || EsPerdido;
}
