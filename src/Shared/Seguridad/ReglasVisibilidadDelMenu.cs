namespace SolvaDor.Shared.Seguridad;

/// <summary>
/// Decide qué entradas del menú se muestran. Una entrada se muestra si es grupo o está permitida,
/// y además no tiene hijos hoja o alguno de ellos se muestra. Lo que no se muestra se retira
/// junto con todo lo que cuelga de ello.
/// </summary>
public static class ReglasVisibilidadDelMenu
{
    /// <summary>Una entrada del árbol: grupo u hoja.</summary>
    public sealed class Entrada
    {
        public int Id { get; set; }
        /// <summary>Los grupos no necesitan permiso propio para mostrarse.</summary>
        public bool EsGrupo { get; set; }
        /// <summary>Si la entrada está permitida para el usuario.</summary>
        public bool Permitido { get; set; } = true;
        public List<Entrada> Hijos { get; } = new();
    }

    /// <summary>Los ids que se muestran, entre las <paramref name="entradas"/> del árbol.</summary>
    public static HashSet<int> Decidir(IReadOnlyList<Entrada> entradas)
    {
        if (entradas is null) throw new ArgumentNullException(nameof(entradas));
        HashSet<int> visibles = new();
        foreach (Entrada entrada in entradas) Resolver(entrada, visibles);
        return visibles;
    }

    /// <summary>Resuelve una entrada y sus hijos y devuelve si se muestra.</summary>
    static bool Resolver(Entrada entrada, HashSet<int> visibles)
    {
        bool hayAlguno = false, algunoPorLinea = false;
        foreach (Entrada hijo in entrada.Hijos)
        {
            // Children are resolved before the parent, so each child's visibility is known here,
            // and visible descendants are already in the set when a hidden parent clears them.
            bool visibleHijo = Resolver(hijo, visibles);
            // Only leaf children count. A group whose children are all groups stays visible even
            // if those groups are hidden.
            if (!hijo.EsGrupo)
            {
                hayAlguno = true;
                if (visibleHijo) algunoPorLinea = true;
            }
        }

        // A group with leaves A (hidden) and B (visible) is shown. With only A, it is hidden.
        bool visible = (entrada.EsGrupo || entrada.Permitido) && (!hayAlguno || algunoPorLinea);
        if (visible)
        {
            visibles.Add(entrada.Id);
            return visible;
        }

        // Removes descendants added during resolution. If two entries share an id, this also
        // removes the other's id.
        Olvidar(entrada, visibles);
        return visible;
    }

    /// <summary>Retira una entrada y todo el árbol que cuelga de ella.</summary>
    static void Olvidar(Entrada entrada, HashSet<int> visibles)
    {
        visibles.Remove(entrada.Id);
        foreach (Entrada hijo in entrada.Hijos) Olvidar(hijo, visibles);
    }
}
