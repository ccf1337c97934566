/*
 * Balance option whose equality and hash rest on CodBalance alone, so entries with equal codes
 * match whatever their Nombre.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class BalanceDisponible
{
    public int CodBalance { get; set; }
    public string Nombre { get; set; } = "";
    public override bool Equals(object? obj) => obj is BalanceDisponible o && o.CodBalance == CodBalance;
    public override int GetHashCode() => CodBalance.GetHashCode();
}
