using SolvaDor.Shared.Datos;

namespace SolvaDor.Shared.Documentos;

/// <summary>
/// Las reglas de LA MONEDA DE UN DOCUMENTO: si es euro, cuál es la extranjera y si se puede importar.
/// </summary>
public static class ReglasMonedaDeLaFactura
{
    /// <summary>La moneda de la factura: euros.</summary>
    public const string MonedaDeLaFacturae = "EUR";

    /// <summary>Si el código, normalizado, es el euro.</summary>
    public static bool EsEuro(string? codigo) => MonedaIso.Normalizar(codigo) == MonedaDeLaFacturae;

    /// <summary>
    /// La moneda extranjera (el código normalizado), o null si es euro.
    /// </summary>
    public static string? MonedaExtranjera(string? codigo)
    {
        // Normalising first lets different spellings of the same code count as euro; a null or
        // unknown code is considered foreign whenever normalising does not give "EUR".
        var normalizada = MonedaIso.Normalizar(codigo);
        // La comparación es contra el código normalizado, no contra la cadena tal cual.
        return normalizada == MonedaDeLaFacturae ? null : normalizada;
    }

    /// <summary>
    /// Si un documento se puede IMPORTAR: solo si su moneda es el euro.
    /// </summary>
    public static bool SePuedeImportar(string? codigo) => MonedaExtranjera(codigo) is null;
}
