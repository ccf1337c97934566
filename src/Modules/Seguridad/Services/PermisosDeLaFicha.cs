using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Shared.Seguridad;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Reparte los permisos de un formulario entre los controles de su ventana: esconde los que el usuario no debe ver.
/// </summary>
public static class PermisosDeLaFicha
{
    // Estado que se conserva por cada ventana. ConditionalWeakTable no lo retiene.
    private static readonly ConditionalWeakTable<Window, Estado> EstadoDeCadaVentana = new();

    private sealed class Estado
    {
        public required HashSet<string> Catalogadas { get; init; }
        public required HashSet<string> Visibles { get; init; }
        /// <summary>
        /// Set while this code changes the selection itself, so the SelectionChanged it fires is
        /// not handled again.
        /// </summary>
        public bool Corrigiendo { get; set; }
        public HashSet<TabControl> Enganchados { get; } = new();
        /// <summary>
        /// Last visible tab index chosen per tab control, used when the current selection is
        /// hidden.
        /// </summary>
        public Dictionary<TabControl, int> UltimaBuena { get; } = new();
    }

    // ------------------------------------------------------------------ LA FICHA COMO PARTES

    /// <summary>
    /// Las claves que se ven de un formulario; en <paramref name="catalogadas"/>, todas las que tiene.
    /// </summary>
    public static HashSet<string> LasQueSeVen(NodoPermiso formulario, out HashSet<string> catalogadas)
    {
        var todas = new HashSet<string>(System.StringComparer.Ordinal);
        // Only the children are converted; the form's own key is not added to the catalogue.
        var partes = formulario.Hijos.Select(h => APartes(h, todas)).ToList();
        catalogadas = todas;
        return ReglasPermisosDeLaFicha.LasQueSeVen(partes);
    }

    /// <summary>
    /// Aplica los permisos del formulario a la ventana. Si no hay nada que esconder, no hace nada.
    /// </summary>
    public static void Aplicar(Window ventana, NodoPermiso formulario)
    {
        if (ventana is null || formulario == null) return;

        HashSet<string> visibles, catalogadas;
        // If the permission tree cannot be evaluated, the window is left as it is.
        try { visibles = LasQueSeVen(formulario, out catalogadas); }
        catch (System.Exception) { return; }

        // When everything is visible, any earlier state is cleared, so SeVe answers true for this
        // window.
        if (catalogadas.All(visibles.Contains))   // nada que esconder
        {
            if (EstadoDeCadaVentana.TryGetValue(ventana, out var anterior))
            {
                var escondidos = ventana.GetLogicalDescendants().OfType<Control>()
                    .Where(x => !SeVe(anterior, x)).ToList();
                anterior.Visibles.UnionWith(anterior.Catalogadas);
                foreach (var c in escondidos)
                {
                    c.IsVisible = true;
                    if (c is TabItem t) t.IsEnabled = true;
                }
                EstadoDeCadaVentana.Remove(ventana);
            }
            return;
        }

        var estado = new Estado { Catalogadas = catalogadas, Visibles = visibles };
        // Replaces any state from an earlier call for the same window.
        EstadoDeCadaVentana.AddOrUpdate(ventana, estado);
        Repartir(ventana, estado);
        // Controls may not exist before opening; the pass is repeated on open and again once
        // layout has run.
        ventana.Opened += (_, _) =>
        {
            Repartir(ventana, estado);
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => Repartir(ventana, estado),
                Avalonia.Threading.DispatcherPriority.Background);
        };
    }

    /// <summary>Si en esa ventana se ve la clave. Una ventana sin permisos aplicados lo ve todo.</summary>
    public static bool SeVe(Window ventana, string clave)
    {
        if (!EstadoDeCadaVentana.TryGetValue(ventana, out var estado)) return true;
        return ReglasPermisosDeLaFicha.SeVe(clave, estado.Catalogadas, estado.Visibles);
    }

    /// <summary>
    /// Convierte un nodo y sus hijos en partes, anotando cada clave en <paramref name="todas"/>.
    /// </summary>
    private static ReglasPermisosDeLaFicha.Parte APartes(NodoPermiso nodo, HashSet<string> todas)
    {
        todas.Add(nodo.ClaveI18n);

        var p = new ReglasPermisosDeLaFicha.Parte
        {
            Clave = nodo.ClaveI18n,
            Permitida = nodo.Tipo == TipoNodoPermiso.Grupo || PermisosContexto.EsVisible(nodo),
        };
        foreach (var h in nodo.Hijos) p.Hijos.Add(APartes(h, todas));

        return p;
    }

    // ------------------------------------------------------------------ BARRER LOS CONTROLES

    private static string ClaveDe(object? control) =>
        control is Control c ? ReglasPermisosDeLaFicha.ClaveDelNombre(c.Name) : "";

    private static bool SeVe(Estado estado, object? control) =>
        ReglasPermisosDeLaFicha.SeVe(ClaveDe(control), estado.Catalogadas, estado.Visibles);

    /// <summary>
    /// Recorre los controles de la ficha y esconde los que no corresponden.
    /// Es barata, y se vuelve a llamar: los controles que aparecen tarde se esconden entonces.
    /// </summary>
    private static void Repartir(Window ventana, Estado estado)
    {
        try
        {
            // Copied to a list first because hiding controls could alter the logical tree during
            // the walk.
            foreach (var control in ventana.GetLogicalDescendants().OfType<Control>().ToList())
            {
                if (!SeVe(estado, control))
                {
                    control.IsVisible = false;
                    // A tab item is also disabled so it cannot be selected while hidden.
                    if (control is TabItem item) item.IsEnabled = false;
                }

                // Add returns false for a tab control already handled, so handlers are attached
                // only once.
                if (control is TabControl tabs && estado.Enganchados.Add(tabs))
                {
                    tabs.SelectionChanged += (_, _) => Corregir(tabs, estado);

                    // Las pestañas que llegan después se reparten de nuevo.
                    if (tabs.Items is { } items)
                        items.CollectionChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
                            () => Repartir(ventana, estado),
                            Avalonia.Threading.DispatcherPriority.Background);
                }
            }

            // Done after the walk so every tab's visibility is already settled before choosing a
            // selection.
            foreach (var tabs in estado.Enganchados) Corregir(tabs, estado);
        }
        catch (System.Exception)
        {
            // Ante la duda no se oculta nada más.
        }
    }

    /// <summary>
    /// Si la pestaña seleccionada se ha quedado escondida, se pasa a la que queda.
    /// </summary>
    private static void Corregir(TabControl tabs, Estado estado)
    {
        if (estado.Corrigiendo) return;

        // Items are checked by the name of each item, so non-control items get the empty key.
        var items = tabs.Items.Cast<object?>().ToList();
        var vistas = items.Select(i => SeVe(estado, i)).ToList();
        var seleccionada = tabs.SelectedIndex;
        var recordada = estado.UltimaBuena.TryGetValue(tabs, out var guardada) ? guardada : -1;

        var elegida = ReglasPermisosDeLaFicha.LaPestanaQueQueda(vistas, seleccionada, recordada);
        // A negative result means no tab qualified, and the remembered one is kept.
        if (elegida >= 0) estado.UltimaBuena[tabs] = elegida;
        if (elegida == seleccionada) return;

        estado.Corrigiendo = true;
        try { tabs.SelectedIndex = elegida; }
        finally { estado.Corrigiendo = false; }
    }
}
