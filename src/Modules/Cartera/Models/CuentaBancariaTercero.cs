/*
 * Plain holder for one bank account's IBAN, BIC, suffix and optional signature date, filled from
 * CuentasBanc.
 */
namespace SolvaDor.Modules.Cartera.Models;

public sealed class CuentaBancariaTercero
{
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Sufijo { get; set; } = "";
    public DateTime? FechaFirma { get; set; }
}
