namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Genera el siguiente código de negocio de un maestro, en función de los que ya están usados.
/// </summary>
public interface IGeneradorCodigos
{
    /// <summary>
    /// Proposes the next code with prefijo and longitud not already in usados.
    /// </summary>
    string Siguiente(ICollection<string> usados, string prefijo, int longitud);
}
