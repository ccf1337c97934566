/*
 * Init-only record of Titular, Nif, ValidoHasta and Momento, where both strings default to empty
 * rather than null.
 */
namespace SolvaDor.Shared.Documentos;

public sealed class DatosFirmaFacturae
{
    public string        Titular     { get; init; } = "";
    public string        Nif         { get; init; } = "";
    public DateTime      ValidoHasta { get; init; }
    public DateTimeOffset Momento    { get; init; }
}
