/*
 * Code and description of an accounting concept; Clone returns a field-by-field copy.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class ConceptoContable
{
    public string CodConcepto { get; set; } = "";
    public string Descripcion { get; set; } = "";

    public ConceptoContable Clone() => (ConceptoContable)MemberwiseClone();
}
