namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// ProvinciaInicial Record
    /// </summary>
    public sealed record ProvinciaInicial(string Codigo, string Nombre);
}
