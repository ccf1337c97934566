namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// IvaInicial Record
    /// </summary>
    public sealed record IvaInicial(string Codigo, string Descripcion, decimal Iva, decimal Recargo, string SubcuentaCompras, string SubcuentaVentas, decimal IvaAutorrepercutido);
}
