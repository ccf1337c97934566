/*
 * Holds a payment type's code, first due offset, interval and number of due dates, the last
 * defaulting to 1.
 */
namespace SolvaDor.Modules.Cartera.Models;

public sealed class TipoPagoConfig
{
    public string CodPago { get; set; } = "";
    public int PrimerVencimiento { get; set; }
    public int Intervalo { get; set; }
    public int NumVencimientos { get; set; } = 1;
}
