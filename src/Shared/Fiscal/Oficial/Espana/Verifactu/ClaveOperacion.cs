/*
 * Pairs an operation code with its description and builds the display text, falling back to a
 * fixed note when the description is empty.
 */
namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Una clave de operación con su descripción.
/// </summary>
public sealed class ClaveOperacion
{
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";

    public bool TieneDescripcion => Descripcion.Length > 0;

    public string Texto => TieneDescripcion
        ? Codigo + " — " + Descripcion
        : Codigo + " — (no aparece en las listas L8A/L8B del documento de diseño)";
}
