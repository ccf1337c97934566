/*
 * Holds default document values read from the Defecto row. The non-empty initialisers ("0", "1",
 * "ES", "21", "es-ES") are the fallbacks the repository applies to blank columns, and TipoIva is
 * kept as text.
 */
namespace SolvaDor.Shared.Context;

public sealed class ValoresDefectoContext
{
    public string Seccion { get; init; } = "0";
    public string CodAlmacen { get; init; } = "1";
    public string CodEjercicio { get; init; } = string.Empty;
    public string CodPais { get; init; } = "ES";
    public string TipoIva { get; init; } = "21";
    public string CodFormaPago { get; init; } = string.Empty;
    public string CodTipoPago { get; init; } = string.Empty;
    public string CodAgencia { get; init; } = string.Empty;
    public bool UsarIrpf { get; init; }
    public string EstadoArticulos { get; init; } = string.Empty;
    public string CodTipoArticulo { get; init; } = string.Empty;
    public bool ArticulosSonServicios { get; init; }
    public bool PreguntarAntesDeFacturar { get; init; }
    public string Idioma { get; init; } = "es-ES";
}
