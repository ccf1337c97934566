/*
 * One line of a predefined entry template, keyed in the repository by CodPredef plus Num. EsDebe
 * starts true, so a new line defaults to the debit side.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class LineaPredefinida
{
    public string CodPredef { get; set; } = "";
    public string Num { get; set; } = "";
    public string CodCuenta { get; set; } = "";
    public string Titulo { get; set; } = "";
    public bool EsDebe { get; set; } = true;
    public decimal Cantidad { get; set; }

    public LineaPredefinida Clone() => (LineaPredefinida)MemberwiseClone();
}
