namespace SolvaDor.Modules.Cartera.Models;

/// <summary>
/// Every field starts empty except the country code, which defaults to ES when no address is found
/// or the stored code is not two characters.
/// </summary>
public sealed class DireccionTercero
{
    public string Direccion { get; set; } = "";
    public string CodigoPostal { get; set; } = "";
    public string Ciudad { get; set; } = "";
    public string Provincia { get; set; } = "";
    /// <summary>Codigo del pais para Hacienda (ISO alfa-2, p. ej. ES), en mayusculas y recortado.</summary>
    public string PaisCodHacienda { get; set; } = "ES";
}
