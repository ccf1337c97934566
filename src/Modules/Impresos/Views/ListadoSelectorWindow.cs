/*
 * Shows the listings tree in a dialog. The dialog closes with true once a selectable node is
 * chosen by double-click or Aceptar, and the node's file is left in SelectedFileName. Cancelar
 * closes it with false. Both ways of accepting go through Elegir, which turns down a null or
 * non-selectable node with a warning and keeps the window open. The window only holds the three
 * check boxes; the caller reads them afterwards through EditMode, Cabecera and Diseno.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Views;

/// <summary>
/// Árbol de listados (Znodelistmn.txt). Devuelve true con el fichero del nodo elegido; con
/// "Modificar el diseño" marcado, quien lo abre lleva el impreso al diseñador en vez de sacarlo.
/// </summary>
public sealed class ListadoSelectorWindow : Window
{
    private readonly TreeView _arbol;
    private readonly CheckBox _cabecera;
    private readonly CheckBox _diseno;
    private readonly CheckBox _editar;
    private readonly TextBlock _aviso;

    public string SelectedFileName { get; private set; } = string.Empty;
    public bool EditMode => _editar.IsChecked == true;
    public bool Cabecera => _cabecera.IsChecked == true;
    public bool Diseno => _diseno.IsChecked == true;

    public ListadoSelectorWindow(ListadoTreeNode root)
    {
        Title = SolvaDor.Shared.I18n.LanguageService.T("Impresos.Titulo.SelectorListados", "Listados");
        Width = 520;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The root node itself is not shown: its children form the top level, and the template
        // goes deeper through each node's Children.
        _arbol = new TreeView
        {
            ItemsSource = root.Children,
            ItemTemplate = new FuncTreeDataTemplate<ListadoTreeNode>(
                (n, _) => new TextBlock { Text = n.Title },
                n => n.Children)
        };
        // Double-tapping a folder shows the warning instead of closing the window.
        _arbol.DoubleTapped += (_, _) => Aceptar();
        // The handler reads _aviso when the event fires, not now, so it does not matter that the
        // field is assigned further down.
        _arbol.SelectionChanged += (_, _) => _aviso.Text = string.Empty;

        // Cabecera and Diseño start checked; editing the design starts unchecked.
        _cabecera = new CheckBox { Content = "Cabecera", IsChecked = true };
        _diseno = new CheckBox { Content = "Diseño", IsChecked = true };
        _editar = new CheckBox { Content = "Modificar el diseño del listado" };
        _aviso = new TextBlock { Foreground = Avalonia.Media.Brushes.DarkRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var aceptar = new Button { Content = "Aceptar", MinWidth = 90, IsDefault = true };
        aceptar.Click += (_, _) => Aceptar();
        var cancelar = new Button { Content = "Cancelar", MinWidth = 90, IsCancel = true };
        cancelar.Click += (_, _) => Close(false);

        var opciones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _cabecera, _diseno, _editar } };
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { aceptar, cancelar } };
        var abajo = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0), Children = { opciones, _aviso, botones } };

        var panel = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(abajo, Dock.Bottom);
        panel.Children.Add(abajo);
        panel.Children.Add(new Border { BorderThickness = new Thickness(1), BorderBrush = Avalonia.Media.Brushes.LightGray, Child = _arbol });
        Content = panel;
    }

    /// <summary>Elige el nodo marcado; una carpeta del árbol no es un listado.</summary>
    public bool Elegir(ListadoTreeNode? nodo)
    {
        if (nodo is null || !nodo.IsSelectable)
        {
            _aviso.Text = "Elija un listado, no una carpeta.";
            return false;
        }

        // Set only when a node is accepted, so a rejected choice leaves the earlier value.
        SelectedFileName = nodo.FileName;
        return true;
    }

    private void Aceptar()
    {
        if (Elegir(_arbol.SelectedItem as ListadoTreeNode))
            Close(true);
    }
}
