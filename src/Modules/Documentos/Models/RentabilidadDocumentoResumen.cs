/*
 * Plain container for a document's profitability figures. Every value is a settable decimal and
 * none is derived here, so whatever fills it must keep the subtotals, discounts, commission and
 * percentages consistent.
 */
namespace SolvaDor.Modules.Documentos.Models;

public sealed class RentabilidadDocumentoResumen
{
    public decimal TotalLineasNetas { get; set; }
    public decimal TotalLineasNoNetas { get; set; }
    public decimal Coste { get; set; }
    public decimal PvBruto { get; set; }
    public decimal PorcentajeDtoComercial { get; set; }
    public decimal ImporteDtoComercial { get; set; }
    public decimal PorcentajeDtoPP { get; set; }
    public decimal ImporteDtoPP { get; set; }
    public decimal SubTotal { get; set; }
    public decimal BaseImponible { get; set; }
    public decimal TotalComision { get; set; }
    public decimal PorcentajeComisionEfectivo { get; set; }
    public decimal TotalVentaNeto { get; set; }
    public decimal PorcentajeRentabilidad { get; set; }
}
