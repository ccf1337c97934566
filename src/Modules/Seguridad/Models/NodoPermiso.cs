using System.Collections.Generic;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Seguridad.Models;

/// <summary>
/// Nodo del árbol de permisos para construir el TreeView.
/// Cada nodo representa un punto navegable del menú, una acción, o un grupo lógico.
/// El Texto se resuelve en tiempo de ejecución desde el catálogo I18n.
/// </summary>
public sealed class NodoPermiso
{
    public required int Id { get; init; }
    public required string ClaveI18n { get; init; }
    public required TipoNodoPermiso Tipo { get; init; }
    /// <summary>
    /// Grupo is optional; if it isn't set, it keeps the enum's default value.
    /// </summary>
    public GrupoPerfil Grupo { get; init; }

    /// <summary>Texto resuelto según el idioma activo.</summary>
    public string Texto => LanguageService.T(ClaveI18n);

    /// <summary>
    /// Hijos can't be replaced, only filled; it starts empty, so a leaf node has an empty list,
    /// never null.
    /// </summary>
    public List<NodoPermiso> Hijos { get; } = new();
}
