namespace SolvaDor.Modules.Contabilidad.Models;

/// <summary>
/// Subcuenta de una cuenta contable concreta (tabla SubCuentasContables): lo que solo aporta su propia definición.
/// Los rasgos heredados comunes (agrario, recargo de equivalencia, iva_liq, base_retx_liq, iva_deducible, retx_deducible)
/// viven en la cuenta padre y se comparten con las demás subcuentas — el padre es la única fuente de verdad, igual que
/// hace VB; lo que aquí se gestiona es solo lo propio de cada subcuenta: título, analítica, DebeHaber y puente origen.
/// </summary>
public sealed class SubCuentaContable
{
    /// <summary>
    /// Holds the CodSubCta value under the name CodCuenta.
    /// </summary>
    public string CodCuenta { get; set; } = ""; // CodSubCta
    public string Titulo { get; set; } = "";
    public string DebeHaber { get; set; } = "";
    public string TipoTercero { get; set; } = "";
    public string CuentaNV { get; set; } = ""; // "hasta vencimiento" / "hasta liquidación"
    public bool CuentaExplotacion { get; set; }
    public string CentroCosteDefecto { get; set; } = "";

    public SubCuentaContable Clone() => (SubCuentaContable)MemberwiseClone();
}
