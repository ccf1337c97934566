namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Una cosa que el programa todavía no hace o no hace bien.
/// </summary>
public sealed class LimitacionDelPrograma
{
    /// <summary>Si la limitación impide hacer algo en esa parte del programa.</summary>
    public bool Bloquea { get; init; }

    /// <summary>
    /// Empty by default, like the other texts. Nothing shown here requires it to be unique.
    /// </summary>
    public string Clave { get; init; } = "";

    /// <summary>La parte afectada, corta, p. ej. «Facturas de venta».</summary>
    public string Area { get; init; } = "";

    /// <summary>Una línea que resume la limitación.</summary>
    public string Titulo { get; init; } = "";

    /// <summary>El porqué.</summary>
    public string Explicacion { get; init; } = "";
}
