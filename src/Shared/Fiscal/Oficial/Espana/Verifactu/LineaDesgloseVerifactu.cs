namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Una línea del desglose de la factura: un tipo impositivo, o una exención.</summary>
public sealed class LineaDesgloseVerifactu
{
    public CalificacionIva Calificacion { get; set; } = CalificacionIva.S1;
    /// <summary>E1..E6 cuando la línea es exenta.</summary>
    public string CausaExencion { get; set; } = "";
    public string ClaveRegimen { get; set; } = "";
    public decimal Base { get; set; }
    public decimal TipoIva { get; set; }
    public decimal Cuota { get; set; }
    public decimal TipoRecargo { get; set; }
    public decimal CuotaRecargo { get; set; }
}
