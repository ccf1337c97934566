namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Una tabla con código propio y descripción, con el código que corresponde a cada descripción y
/// las longitudes de sus columnas.
/// </summary>
public sealed record TablaCodigosPropios(
    string Tabla,
    string ColumnaCodigo,
    string ColumnaDescripcion,
    int LongitudCodigo,
    int? LongitudDescripcion,
    IReadOnlyDictionary<string, string> CodigoPorDescripcion);
