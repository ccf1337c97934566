namespace SolvaDor.Shared.Datos;

/// <summary>Cómo queda el número de factura que se teclea respecto al que tocaba.</summary>
public enum EstadoNumeroDeFactura
{
    ElQueTocaba,
    DejaUnHueco,
    VaPorDetras,
    YaExiste
}
