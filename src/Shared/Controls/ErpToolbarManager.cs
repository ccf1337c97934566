/*
 * Builds toolbar controls and hooks their events to optional callbacks. InstallUniqueToolbar
 * clears toolbar-like controls from a DockPanel, then builds, wires and docks a new bar at the
 * top. Create does the same build and wiring without touching any tree. RemoveExistingToolbars
 * uses IsLikelyToolbar, a test on type name and layout shape, and removes each match from its
 * panel or hides it.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace SolvaDor.Shared.Controls;

public static class ErpToolbarManager
{
    public static ErpToolbarControl InstallUniqueToolbar(DockPanel root,
        Action? nuevo = null, Action? editar = null, Action? eliminar = null, Action? imprimir = null,
        Action? refrescar = null, Action? buscar = null, Action? primero = null, Action? anterior = null,
        Action? siguiente = null, Action? ultimo = null, Action? salir = null, Action? aceptar = null, Action? cancelar = null)
    {
        // This runs before the new bar is inserted, so the scan can't catch the new bar or its own
        // horizontal button panel.
        RemoveExistingToolbars(root);
        var bar = new ErpToolbarControl();
        Wire(bar, nuevo, editar, eliminar, imprimir, refrescar, buscar, primero, anterior, siguiente, ultimo, salir, aceptar, cancelar);
        DockPanel.SetDock(bar, Dock.Top);
        // Index 0 with Dock.Top lets the bar claim the top edge before any other docked child. If
        // root was empty, the bar is also the last child and fills root when LastChildFill is on.
        root.Children.Insert(0, bar);
        return bar;
    }

    public static ErpToolbarControl Create(
        Action? nuevo = null, Action? editar = null, Action? eliminar = null, Action? imprimir = null,
        Action? refrescar = null, Action? buscar = null, Action? primero = null, Action? anterior = null,
        Action? siguiente = null, Action? ultimo = null, Action? salir = null, Action? aceptar = null, Action? cancelar = null)
    {
        var bar = new ErpToolbarControl();
        Wire(bar, nuevo, editar, eliminar, imprimir, refrescar, buscar, primero, anterior, siguiente, ultimo, salir, aceptar, cancelar);
        return bar;
    }

    public static void RemoveExistingToolbars(Control? root)
    {
        if (root is null) return;
        // ToList takes a snapshot first, because removing children while walking the live visual
        // tree would change what is being enumerated.
        foreach (var candidate in root.GetVisualDescendants().OfType<Control>().Where(IsLikelyToolbar).ToList())
        {
            // ErpToolbarControl instances match IsLikelyToolbar but are skipped here, so they stay
            // in place.
            if (candidate is ErpToolbarControl) continue;
            // A match whose parent is a Panel is taken out of it. Any other match, for example the
            // content of a Border, is only hidden.
            if (candidate.Parent is Panel parentPanel) parentPanel.Children.Remove(candidate);
            else candidate.IsVisible = false;
        }
    }

    /// <summary>
    /// A control matches if its type name contains one of the listed words, ignoring case. It also
    /// matches if it is a horizontal StackPanel or any DockPanel with at least five direct Button
    /// children. A horizontal panel with 5 buttons matches; one with 4 doesn't.
    /// </summary>
    private static bool IsLikelyToolbar(Control control)
    {
        if (control is ErpToolbarControl) return true;
        var typeName = control.GetType().Name;
        if (typeName.Contains("Toolbar", StringComparison.OrdinalIgnoreCase) ||
            typeName.Contains("ToolBar", StringComparison.OrdinalIgnoreCase) ||
            typeName.Contains("RegistroBar", StringComparison.OrdinalIgnoreCase) ||
            typeName.Contains("Barra", StringComparison.OrdinalIgnoreCase)) return true;
        if (control is StackPanel stack && stack.Orientation == Avalonia.Layout.Orientation.Horizontal && stack.Children.OfType<Button>().Count() >= 5) return true;
        if (control is DockPanel dock && dock.Children.OfType<Button>().Count() >= 5) return true;
        return false;
    }

    /// <summary>
    /// A null action leaves its event without a handler, so that button does nothing. Each bar is
    /// new here, so no handler is attached twice.
    /// </summary>
    private static void Wire(ErpToolbarControl bar,
        Action? nuevo, Action? editar, Action? eliminar, Action? imprimir, Action? refrescar,
        Action? buscar, Action? primero, Action? anterior, Action? siguiente, Action? ultimo,
        Action? salir, Action? aceptar, Action? cancelar)
    {
        if (nuevo is not null) bar.NuevoRequested += (_, _) => nuevo();
        if (editar is not null) bar.EditarRequested += (_, _) => editar();
        if (eliminar is not null) bar.EliminarRequested += (_, _) => eliminar();
        if (imprimir is not null) bar.ImprimirRequested += (_, _) => imprimir();
        if (refrescar is not null) bar.RefrescarRequested += (_, _) => refrescar();
        if (buscar is not null) bar.BuscarRequested += (_, _) => buscar();
        if (primero is not null) bar.PrimeroRequested += (_, _) => primero();
        if (anterior is not null) bar.AnteriorRequested += (_, _) => anterior();
        if (siguiente is not null) bar.SiguienteRequested += (_, _) => siguiente();
        if (ultimo is not null) bar.UltimoRequested += (_, _) => ultimo();
        if (salir is not null) bar.SalirRequested += (_, _) => salir();
        if (aceptar is not null) bar.AceptarRequested += (_, _) => aceptar();
        if (cancelar is not null) bar.CancelarRequested += (_, _) => cancelar();
    }
}
