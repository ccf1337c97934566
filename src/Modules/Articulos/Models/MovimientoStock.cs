/*
 * Holds one stock movement row: nullable date and document number, warehouse, movement code,
 * quantity, the CampoStock name (default "StockActual"), three Saldo balances, and Origen, Seccion
 * and TipoDocumento labels.
 */
namespace SolvaDor.Modules.Articulos.Models;

public class MovimientoStock
{
    public DateTime? Fecha { get; set; }
    public string CodAlmacen { get; set; } = "";
    public string CodMovimiento { get; set; } = "";
    public decimal Cantidad { get; set; }
    public int? NumDocumento { get; set; }
    public string CampoStock { get; set; } = "StockActual";
    public decimal SaldoStockActual { get; set; }
    public decimal SaldoPrevisionCompras { get; set; }
    public decimal SaldoPrevisionVentas { get; set; }
    public string Origen { get; set; } = "";
    public string Seccion { get; set; } = "";
    public string TipoDocumento { get; set; } = "";
}
