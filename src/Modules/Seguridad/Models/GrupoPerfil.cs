namespace SolvaDor.Modules.Seguridad.Models;

/// <summary>
/// El perfil al que pertenece un nodo del árbol de permisos. Lo común (el catálogo lo llama Comun
/// y la ventana de privilegios, Global) entra en todos los perfiles.
/// </summary>
public enum GrupoPerfil
{
    Comun,
    Global = Comun,
    Compras,
    Ventas,
    Contabilidad
}
