namespace SolvaDor.Shared.Contabilidad;

/// <summary>Cuántas filas de cada tabla de la analítica cuelgan de un eje.</summary>
public sealed class LoQueTieneUnEje
{
    public int Centros { get; set; }
    public int Grupos { get; set; }
    public int Imputaciones { get; set; }
    public int Reglas { get; set; }
    public int Plantillas { get; set; }
    public int Repartos { get; set; }
    public int Presupuestos { get; set; }
    public int Unidades { get; set; }
}
