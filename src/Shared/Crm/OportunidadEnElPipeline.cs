namespace SolvaDor.Shared.Crm;

/// <summary>
/// Lo de una oportunidad que cuentan los indicadores del embudo (<see cref="ReglasPipeline.Resumir"/>).
/// </summary>
public sealed class OportunidadEnElPipeline
{
    public string Id { get; set; } = "";
    public string IdEstado { get; set; } = "";
    public decimal ImporteEstimado { get; set; }
    public decimal Probabilidad { get; set; }
    public DateTime? FechaCierreReal { get; set; }
    public DateTime? ProximaActividad { get; set; }
    public DateTime? ProximaActividadPorDelante { get; set; }
}
