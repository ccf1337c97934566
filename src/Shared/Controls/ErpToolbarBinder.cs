/*
 * Provides helpers that build a toolbar and dock it at the top of a DockPanel. Create passes each
 * optional action unchanged, in the same order, to ErpToolbarManager.Create, and AddTop places the
 * resulting bar.
 */
using Avalonia.Controls;

namespace SolvaDor.Shared.Controls
{
    public static class ErpToolbarBinder
    {
        public static ErpToolbarControl Create(
            System.Action? nuevo = null,
            System.Action? editar = null,
            System.Action? eliminar = null,
            System.Action? imprimir = null,
            System.Action? refrescar = null,
            System.Action? buscar = null,
            System.Action? primero = null,
            System.Action? anterior = null,
            System.Action? siguiente = null,
            System.Action? ultimo = null,
            System.Action? salir = null,
            System.Action? aceptar = null,
            System.Action? cancelar = null)
        {
            return ErpToolbarManager.Create(
                nuevo, editar, eliminar, imprimir, refrescar, buscar,
                primero, anterior, siguiente, ultimo, salir, aceptar, cancelar);
        }

        public static void AddTop(DockPanel root, ErpToolbarControl bar)
        {
            // ErpToolbarManager clears earlier toolbars from the root before the new bar is added.
            ErpToolbarManager.RemoveExistingToolbars(root);
            DockPanel.SetDock(bar, Dock.Top);
            // DockPanel lays out children in order, so inserting at index 0 lets this top-docked
            // bar take the full width above the other children.
            root.Children.Insert(0, bar);
        }
    }
}
