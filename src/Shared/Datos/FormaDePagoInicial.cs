namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// FormaDePagoInicial Record
    /// </summary>
    public sealed record FormaDePagoInicial(string Codigo, string Descripcion);
}
