/*
 * Pairs a label with a suggested question; both default to empty strings, not null.
 */
namespace SolvaDor.Modules.Asistente.Services;

public sealed class SugerenciaAsistente
{
    public string Etiqueta { get; init; } = "";
    public string PreguntaSugerida { get; init; } = "";
}
