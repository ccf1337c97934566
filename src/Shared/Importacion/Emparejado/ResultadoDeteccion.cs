using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Lectura;

namespace SolvaDor.Shared.Importacion.Emparejado;

/// <summary>Columna del fichero con lo que aporta para decidir qué es.</summary>
/// <remarks>
/// Para ESTA columna: el título, unas cuantas celdas de muestra y cuántas no están vacías.
/// Si una columna está vacía en todas sus filas, no se analiza.
/// </remarks>
public sealed record ColumnaAnalizada(
    int Indice,
    string Letra,
    string Titulo,
    IReadOnlyList<string> Muestras,
    int Rellenas);

/// <summary>Resultado de la detección: el emparejado ya sugerido + el análisis por columna.</summary>
public sealed record ResultadoDeteccion(EmparejadoColumnas Emparejado, IReadOnlyList<ColumnaAnalizada> Columnas);
