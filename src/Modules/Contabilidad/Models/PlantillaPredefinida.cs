/*
 * Header of a predefined entry template, whose CodPredef ties it to its LineaPredefinida rows.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class PlantillaPredefinida
{
    public string CodPredef { get; set; } = "";
    public string Descripcion { get; set; } = "";

    public PlantillaPredefinida Clone() => (PlantillaPredefinida)MemberwiseClone();
}
