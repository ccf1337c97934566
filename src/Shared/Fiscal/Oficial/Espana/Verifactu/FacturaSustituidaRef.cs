namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Una factura (ticket) sustituida por una F3: su número oficial y su fecha de expedición.</summary>
public sealed class FacturaSustituidaRef
{
    public string NumSerieFactura { get; set; } = "";
    public DateTime FechaExpedicion { get; set; }
}
