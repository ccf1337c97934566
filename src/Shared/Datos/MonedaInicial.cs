namespace SolvaDor.Shared.Datos
{
    /// <summary>
    /// MonedaInicial Record
    /// </summary>
    public sealed record MonedaInicial(string Codigo, string Nombre, int Decimales, string Genero, double Valor);
}
