/*
 * Amortization group with percentage, months and the amortization and allocation subaccounts.
 * Clone copies these string and int fields member by member.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class GrupoAmortizacion
{
    public string Grupo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public int PorcentajeAmortizacion { get; set; }
    public string SubCuentaAmortizacion { get; set; } = "";
    public string SubCuentaDotacion { get; set; } = "";
    public int Meses { get; set; }

    public GrupoAmortizacion Clone() => (GrupoAmortizacion)MemberwiseClone();
}
