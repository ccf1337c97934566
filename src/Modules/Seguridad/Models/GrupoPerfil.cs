namespace SolvaDor.Modules.Seguridad.Models;

/// <summary>
/// El perfil al que pertenece un nodo del árbol de permisos. Comun es el de partida; Global
/// entra en todos los perfiles.
/// </summary>
public enum GrupoPerfil
{
    Comun,
    Global,
    Compras,
    Ventas,
    Contabilidad
}
