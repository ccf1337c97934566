namespace SolvaDor.Modules.Seguridad.Models;

/// <summary>
/// Qué es un nodo del árbol de permisos: una entrada de menú que se ve o no (Visibilidad), un
/// formulario con su nivel C/A/M/T (Formulario) o un grupo que solo agrupa (Grupo).
/// </summary>
public enum TipoNodoPermiso
{
    Visibilidad,
    Formulario,
    Grupo
}
