/*
 * Three text fields of an amortization concept; Clone copies them, and strings are immutable.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class ConceptoAmortizacion
{
    public string Tipo { get; set; } = "";
    public string Concepto { get; set; } = "";
    public string TextoConcepto { get; set; } = "";

    public ConceptoAmortizacion Clone() => (ConceptoAmortizacion)MemberwiseClone();
}
