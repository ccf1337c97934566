namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Una tabla maestra con la descripción que corresponde a cada código.
/// </summary>
public sealed record TablaMaestra(
    string Tabla,
    string ColumnaCodigo,
    string ColumnaDescripcion,
    IReadOnlyDictionary<string, string> DescripcionPorCodigo)
{
    /// <summary>Códigos alternativos y el código al que equivalen.</summary>
    public IReadOnlyDictionary<string, string> Alias { get; init; } = new Dictionary<string, string>();
}
