using SolvaDor.Shared.Datos;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// La generación de códigos de SolvaDor: el siguiente código disponible entre los usados con el mismo prefijo.
/// </summary>
public sealed class GeneradorCodigosDeSolvaDor : IGeneradorCodigos
{
    /// <summary>
    /// Only the usados sharing prefijo are passed on, so codes with other prefixes do not shape the
    /// proposed code.
    /// </summary>
    public string Siguiente(ICollection<string> usados, string prefijo, int longitud)
        => ReglasDeCodigos.SiguienteCodigoDisponible(
            ReglasDeCodigos.SoloLosDelPrefijo(usados, prefijo), prefijo, longitud);
}
