using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Cómo se llena un campo del destino: de qué columna (o columnas) del fichero, con qué modo, con
/// qué confianza y por qué se emparejó así.
/// </summary>
public sealed record Asignacion
{
    public string CampoClave { get; init; } = string.Empty;
    public ModoAsignacion Modo { get; init; } = ModoAsignacion.Columna;
    /// <summary>Índices de columna desde cero.</summary>
    public int[] Columnas { get; init; } = [];
    public Confianza Confianza { get; init; } = Confianza.Ninguna;
    public string Motivo { get; init; } = string.Empty;
    /// <summary>Con <see cref="ModoAsignacion.Juntar"/>: lo que va entre las partes.</summary>
    public char Separador { get; init; } = ' ';
    /// <summary>Con <see cref="ModoAsignacion.ValorFijo"/>: el valor para todas las filas.</summary>
    public string ValorFijo { get; init; } = string.Empty;

    /// <summary>Una columna tal cual a un campo.</summary>
    public static Asignacion DeColumna(string campo, int columna, Confianza confianza, string motivo) => new()
    {
        CampoClave = campo,
        Modo = ModoAsignacion.Columna,
        Columnas = [columna],
        Confianza = confianza,
        Motivo = motivo,
    };
}
