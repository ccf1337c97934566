namespace SolvaDor.Modules.Crm.Models;

/// <summary>
/// Una fila de los catálogos del CRM (CRMEstados, CRMOrigenes, CRMMotivosPerdida): código, nombre,
/// orden y si está activa. Los estados usan además la probabilidad y las marcas de entrada y cierre.
/// </summary>
public sealed class CrmListaItem
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int Orden { get; set; }
    public decimal Probabilidad { get; set; }
    public bool EsInicial { get; set; }
    public bool EsGanado { get; set; }
    public bool EsPerdido { get; set; }
    public bool Activo { get; set; } = true;

    public override string ToString() => Nombre;
}
