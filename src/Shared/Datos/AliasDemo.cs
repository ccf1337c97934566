/*
 * Immutable four-field record whose equality compares Patron, EsCliente, CodTercero and
 * NombreTercero by value.
 */
namespace SolvaDor.Shared.Datos
{
    public sealed record AliasDemo(
        string Patron,
        bool EsCliente,
        string CodTercero,
        string NombreTercero
    );
}
