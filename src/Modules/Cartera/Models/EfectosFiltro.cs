/*
 * Carries the criteria for listing effects: third party, date range, section, payment and currency
 * codes, invoice number range and two integer status selectors, all defaulting to empty, null or
 * zero.
 */
namespace SolvaDor.Modules.Cartera.Models;

public sealed class EfectosFiltro
{
    public string CodTercero { get; set; } = "";
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public string Seccion { get; set; } = "";
    public bool PorFechaVencimiento { get; set; } = true;
    public string CodPago { get; set; } = "";
    public string CodMoneda { get; set; } = "";
    /// <summary>
    /// Nullable so the filter can hold three states: null, true or false.
    /// </summary>
    public bool? SoloManuales { get; set; }
    public string NumFacturaDesde { get; set; } = "";
    public string NumFacturaHasta { get; set; } = "";
    public int EstadoCobroPago { get; set; }
    public int EstadoImpresion { get; set; }
}
