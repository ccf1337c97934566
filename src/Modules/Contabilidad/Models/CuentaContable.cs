/*
 * Account with code, titles, the DebeHaber side label and an income-statement flag. Clone's
 * shallow copy shares nothing mutable, since the fields are strings and a bool.
 */
namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class CuentaContable
{
    public string CodCuenta { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string TituloSituacion { get; set; } = "";
    /// <summary>CuentaContable.DebeHaber: "+ Deudoras", "- Acreedoras", "Sit. Deudora" o "Sit. Acreedora"</summary>
    public string DebeHaber { get; set; } = "";
    public bool CuentaExplotacion { get; set; }

    public CuentaContable Clone() => (CuentaContable)MemberwiseClone();
}
