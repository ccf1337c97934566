namespace SolvaDor.Modules.Bancos.Models;

///<summary>Una de las partes en que se ha dividido un movimiento de extracto (un cargo único puede
///mezclar facturas de varios clientes y proveedores).</summary>
public sealed class ParteDivisionMovimiento
{
    /// <summary>
    /// Amount of this part alone; the parts of one line are meant to add up to the line's Importe.
    /// </summary>
    public decimal Importe          { get; set; }
    public bool    EsCliente        { get; set; }

    // Tercero de la factura de esa parte
    public string CodTercero        { get; set; } = string.Empty;
    public string NombreTercero     { get; set; } = string.Empty;

    // Descripcion de la parte
    public string Asunto            { get; set; } = string.Empty;

    // Subcuenta distinta de la del tercero para esa parte, o vacía: se quedan
    // las de cliente/proveedor
    public string CodSubcuenta      { get; set; } = string.Empty;

    /// <summary>
    /// A null, empty or whitespace-only code counts as absent, so the customer or supplier account
    /// is used for that part.
    /// </summary>
    public bool   TieneSubcuenta    => !string.IsNullOrWhiteSpace(this.CodSubcuenta);
}
