namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Un ticket (F2) que puede canjearse por una factura completa (F3).</summary>
public sealed class TicketParaSustituir
{
    public string NumSerieFactura { get; set; } = "";
    public DateTime FechaExpedicion { get; set; }
    public decimal ImporteTotal { get; set; }
    public string TipoFactura { get; set; } = "F2";
    public bool Anulado { get; set; }
    /// <summary>Número de la factura que ya lo sustituyó; vacío si ninguna.</summary>
    public string YaSustituidoPor { get; set; } = "";
}
