/*
 * Holds one receipt together with its invoice number, receipt number, amounts, dates, posting
 * state and three parallel base, VAT and VAT-rate slots. NumeroCompleto builds a display key, and
 * Clone makes a detached working copy. Seccion starts as "0" and Cambio as 1 rather than empty or
 * zero.
 */
namespace SolvaDor.Modules.Cartera.Models;

public sealed class ReciboDocumento
{
    public string CodTercero { get; set; } = "";
    public string NombreF { get; set; } = "";
    public string Nif { get; set; } = "";
    public string Seccion { get; set; } = "0";
    public string NumFactura { get; set; } = "";
    public int NumRecibo { get; set; }
    public string CodPago { get; set; } = "";
    public string CodMoneda { get; set; } = "";
    public decimal Cambio { get; set; } = 1m;
    public string CodEntidad { get; set; } = "";
    public string Domicializacion { get; set; } = "";
    public decimal Importe { get; set; }
    public DateTime? FechaEmision { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public DateTime? FechaValor { get; set; }
    public bool Emitido { get; set; }
    public bool Contabilizado { get; set; }
    public bool Manual { get; set; }
    public DateTime? FechaAsiento { get; set; }
    public int? Asiento { get; set; }
    public string CodRepresentante { get; set; } = "";
    public string ConceptoManual { get; set; } = "";
    public decimal Base1 { get; set; }
    public decimal Base2 { get; set; }
    public decimal Base3 { get; set; }
    public decimal Iva1 { get; set; }
    public decimal Iva2 { get; set; }
    public decimal Iva3 { get; set; }
    public decimal TipoIva1 { get; set; }
    public decimal TipoIva2 { get; set; }
    public decimal TipoIva3 { get; set; }
    public bool Seleccionado { get; set; }
    public decimal TComision { get; set; }
    /// <summary>
    /// Joins the invoice and receipt numbers with " - ", e.g. NumFactura "A-12" and NumRecibo 2
    /// give "A-12 - 2".
    /// </summary>
    public string NumeroCompleto => $"{NumFactura} - {NumRecibo}";
    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every property is a string, number, bool or nullable
    /// date, so later edits to the copy never touch the original.
    /// </summary>
    public ReciboDocumento Clone() => (ReciboDocumento)MemberwiseClone();
}
