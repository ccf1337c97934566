namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// PaisInicial Record
    /// </summary>
    public sealed record PaisInicial(string Codigo, string Nombre, string CodMoneda);
}
