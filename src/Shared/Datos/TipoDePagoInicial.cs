namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// TipoDePagoInicial Record
    /// </summary>
    public sealed record TipoDePagoInicial(string Codigo, string Descripcion, int NumVencimientos, int PrimerVencimiento, int Intervalo, string CodFormaPago);
}
