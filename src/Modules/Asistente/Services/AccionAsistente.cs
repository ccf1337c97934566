/*
 * Holds one assistant action as init-only data: a Tipo plus optional, nullable text fields.
 */
namespace SolvaDor.Modules.Asistente.Services;

public sealed class AccionAsistente
{
    public TipoAccionAsistente Tipo { get; init; }
    public string? Codigo { get; init; }
    public string? NombreListado { get; init; }
    public string? ClaveVentana { get; init; }
    public string? TextoFiltro { get; init; }
}
