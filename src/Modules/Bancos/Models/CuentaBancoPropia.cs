namespace SolvaDor.Modules.Bancos.Models;

///<summary>Cuenta bancaria propia de la empresa cuyos extractos se importan
///(la subcuenta de Caja y Bancos del sistema contable asociada a ella).</summary>
public sealed class CuentaBancoPropia
{
    public string CodCuentaBanco { get; set; } = string.Empty;
    public string Descripcion    { get; set; } = string.Empty;
    public string CodCuenta      { get; set; } = string.Empty;
    public string Iban           { get; set; } = string.Empty;
    public bool   Activa         { get; set; } = true;

    /// <summary>
    /// Falls back to the code when the description is null, empty or only whitespace, so a list
    /// never shows a blank entry.
    /// </summary>
    public string DescripcionMostrar =>
        !string.IsNullOrWhiteSpace(this.Descripcion) ? this.Descripcion : this.CodCuentaBanco;

    /// <summary>
    /// Shallow copy of strings and a bool, independent of the original once edited.
    /// </summary>
    public CuentaBancoPropia Clone() => (CuentaBancoPropia)MemberwiseClone();
}
