/*
 * Monthly debit, credit and balance totals for one year and month.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class AcumuladoLinea
{
    public int Anio { get; set; }
    public int Mes { get; set; }
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public decimal Saldo { get; set; }
}
