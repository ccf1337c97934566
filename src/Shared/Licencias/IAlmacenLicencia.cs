namespace SolvaDor.Shared.Licencias;

/// <summary>
/// Dónde se guardan el texto de la licencia y el de la activación de este equipo.
/// Leer devuelve <c>null</c> cuando no hay nada guardado; guardar <c>null</c> lo borra.
/// </summary>
public interface IAlmacenLicencia
{
    string? LeerLicencia();
    void GuardarLicencia(string? texto);
    string? LeerActivacion();
    void GuardarActivacion(string? texto);
}
