namespace SolvaDor.Modules.Impresos.Models;

/// <summary>
/// Gráfico de barras del impreso: los valores de un campo del grupo, con la etiqueta de otro,
/// dentro del rectángulo (Xmm, Ymm)-(X2mm, Y2mm).
/// </summary>
public sealed class LegacyChartElement : LegacyElement
{
    public string GroupName { get; set; } = string.Empty;
    public string ValueField { get; set; } = string.Empty;
    public string LabelField { get; set; } = string.Empty;
    public double X2mm { get; set; }
    public double Y2mm { get; set; }
    public int ColorIndex { get; set; }
    public int MaxBarras { get; set; }
}
