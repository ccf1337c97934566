namespace SolvaDor.Shared.Crm;

/// <summary>Los indicadores de la cabecera del CRM (<see cref="ReglasPipeline.Resumir"/>).</summary>
public sealed class ResumenDelPipeline
{
    public int Abiertas { get; set; }
    public decimal Total { get; set; }
    public decimal Ponderado { get; set; }
    public int GanadasEnElPeriodo { get; set; }
    public decimal ImporteGanadoEnElPeriodo { get; set; }
    public int PerdidasEnElPeriodo { get; set; }
    public int Olvidadas { get; set; }
}
