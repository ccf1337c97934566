/*
 * Fixed-asset location with name, address and situation; Clone copies these three strings.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class UbicacionInmovilizado
{
    public string Ubicacion { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Situacion { get; set; } = "";
    public UbicacionInmovilizado Clone() => (UbicacionInmovilizado)MemberwiseClone();
}
