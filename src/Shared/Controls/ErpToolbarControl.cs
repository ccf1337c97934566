/*
 * Builds a fixed toolbar in code and turns each of its buttons into a plain event. The constructor
 * fills two horizontal panels. The normal panel gets eleven buttons and three spacers from the Add
 * helpers, which pick colours by role and append in call order. The edit panel gets an accept
 * button and a cancel button. A click only raises the matching event with this control as sender,
 * so the toolbar keeps no record state. SetEditing switches which of the two panels is visible,
 * and the normal panel shows first.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace SolvaDor.Shared.Controls;

public class ErpToolbarControl : UserControl
{
    /// <summary>
    /// Holds the normal-mode buttons and spacers, left to right in the order the constructor adds
    /// them; MontarBoton and AddSpacer are its only writers.
    /// </summary>
    private readonly StackPanel _normalPanel;
    /// <summary>
    /// Holds only Aceptar and Cancelar; it starts hidden and is shown only through SetEditing.
    /// </summary>
    private readonly StackPanel _editPanel;

    /// <summary>
    /// Each event is raised by exactly one button. Every raise uses a null-conditional invoke, so
    /// with no subscriber a click does nothing instead of throwing.
    /// </summary>
    public event EventHandler? NuevoRequested;
    public event EventHandler? EditarRequested;
    public event EventHandler? EliminarRequested;
    public event EventHandler? ImprimirRequested;
    public event EventHandler? RefrescarRequested;
    public event EventHandler? BuscarRequested;
    public event EventHandler? PrimeroRequested;
    public event EventHandler? AnteriorRequested;
    public event EventHandler? SiguienteRequested;
    public event EventHandler? UltimoRequested;
    public event EventHandler? SalirRequested;
    public event EventHandler? AceptarRequested;
    public event EventHandler? CancelarRequested;

    public ErpToolbarControl()
    {
        Height = 64;
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;

        // The shell is this panel's only child, so with LastChildFill it stretches over the whole
        // control.
        var outer = new DockPanel { LastChildFill = true, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F3F4F6")) };
        // Only the bottom edge gets a 1 px border, which draws a single divider line under the
        // toolbar.
        var shell = new Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F3F4F6")),
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D1D5DB")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 7, 10, 7)
        };
        // This panel docks the edit panel to the right, and the normal panel, added last, fills
        // what is left.
        var grid = new DockPanel { LastChildFill = true };
        shell.Child = grid;

        _normalPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // IsVisible false here makes the control start in normal mode; SetEditing is the only way
        // to show this panel.
        _editPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, IsVisible = false };

        // Each helper appends to _normalPanel, so the order of these calls is the on-screen order
        // of the buttons.
        AddButton("+", "Nuevo", (_, _) => NuevoRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Primary);
        // Geometry.Parse runs here in the constructor, so a path string that doesn't parse throws
        // and no toolbar is built.
        AddButtonConDibujo("M20.7 7a1 1 0 0 0 0-1.4l-2.3-2.3a1 1 0 0 0-1.4 0l-1.8 1.8 3.7 3.7L20.7 7M3 17.2V21h3.8L17.8 9.9l-3.7-3.7L3 17.2Z", "Editar", (_, _) => EditarRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddButtonConDibujo("M9 3v1H4v2h1v13a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V6h1V4h-5V3H9m-2 3h10v13H7V6m2 2v9h2V8H9m4 0v9h2V8h-2Z", "Eliminar", (_, _) => EliminarRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Delete);
        // The 8 px panel Spacing applies on both sides of the spacer, so the gap between groups is
        // 8 + 18 + 8 = 34 px.
        AddSpacer(18);
        AddButtonConDibujo("M18 3H6v4h12V3M19 9H5a3 3 0 0 0-3 3v5h4v4h12v-4h4v-5a3 3 0 0 0-3-3m-3 10H8v-5h8v5m3-6a1 1 0 1 1 0-2 1 1 0 0 1 0 2Z", "Imprimir", (_, _) => ImprimirRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddButtonConDibujo("M17.7 6.3A8 8 0 0 0 4.3 12H2l3.5 3.5L9 12H6.5a5.5 5.5 0 1 1 1.6 3.9l-1.4 1.4A8 8 0 1 0 17.7 6.3Z", "Refrescar", (_, _) => RefrescarRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddButtonConDibujo("M9.5,3A6.5,6.5 0,0 1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0,0 1 3,9.5A6.5,6.5 0,0 1 9.5,3M9.5,5C7,5 5,7 5,9.5S7,14 9.5,14 14,12 14,9.5 12,5 9.5,5Z", "Buscar", (_, _) => BuscarRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddSpacer(18);
        AddButton("|◀", "Primero", (_, _) => PrimeroRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddButton("‹", "Anterior", (_, _) => AnteriorRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddButton("›", "Siguiente", (_, _) => SiguienteRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddButton("▶|", "Último", (_, _) => UltimoRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);
        AddSpacer(18);
        AddButton("⇥", "Salir", (_, _) => SalirRequested?.Invoke(this, EventArgs.Empty), ButtonRole.Normal);

        // EditButton neither wires a click nor adds the button to a panel, so both are done here
        // by hand.
        var accept = EditButton("✓", new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#16A34A")), "Aceptar");
        accept.Click += (_, _) => AceptarRequested?.Invoke(this, EventArgs.Empty);
        var cancel = EditButton("×", new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#DC2626")), "Cancelar");
        cancel.Click += (_, _) => CancelarRequested?.Invoke(this, EventArgs.Empty);
        _editPanel.Children.Add(accept);
        _editPanel.Children.Add(cancel);

        // The edit panel must be added before the normal panel. DockPanel fills its last child, so
        // reversing the order would make the edit panel fill and dock the normal panel left.
        DockPanel.SetDock(_editPanel, Dock.Right);
        grid.Children.Add(_editPanel);
        grid.Children.Add(_normalPanel);
        outer.Children.Add(shell);
        Content = outer;
    }

    /// <summary>
    /// Exactly one panel is visible after each call. While editing, every normal button is hidden
    /// and only Aceptar and Cancelar can be clicked. Repeating a call with the same value changes
    /// nothing.
    /// </summary>
    public void SetEditing(bool isEditing)
    {
        _normalPanel.IsVisible = !isEditing;
        _editPanel.IsVisible = isEditing;
    }

    /// <summary>
    /// Chooses the colour set that ColoresDelPapel returns for a normal-panel button.
    /// </summary>
    private enum ButtonRole { Normal, Primary, Delete }

    /// <summary>
    /// Wraps the path data in an 18×18 PathIcon that uses the role's foreground brush, then hands
    /// it to MontarBoton, which adds it to the normal panel.
    /// </summary>
    private void AddButtonConDibujo(string dibujo, string toolTip, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click, ButtonRole role)
    {
        var (background, foreground, border) = ColoresDelPapel(role);
        var icon = new PathIcon
        {
            Data = Avalonia.Media.Geometry.Parse(dibujo),
            Width = 18,
            Height = 18,
            Foreground = foreground,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        MontarBoton(icon, toolTip, click, background, foreground, border);
    }

    /// <summary>
    /// Same as AddButtonConDibujo, but the content is a bold 24 pt text glyph centred in the
    /// button.
    /// </summary>
    private void AddButton(string text, string toolTip, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click, ButtonRole role)
    {
        var (background, foreground, border) = ColoresDelPapel(role);
        var label = new TextBlock
        {
            Text = text,
            FontSize = 24,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = foreground,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center
        };
        MontarBoton(label, toolTip, click, background, foreground, border);
    }

    /// <summary>
    /// Primary gets a filled background with white text. Delete keeps a white background with a
    /// coloured foreground and border. Any other role falls to the last branch. New SolidColorBrush
    /// instances are made per call, while Brushes.White is shared.
    /// </summary>
    private static (Avalonia.Media.IBrush Background, Avalonia.Media.IBrush Foreground, Avalonia.Media.IBrush Border) ColoresDelPapel(ButtonRole role)
    {
        Avalonia.Media.IBrush background;
        Avalonia.Media.IBrush foreground;
        Avalonia.Media.IBrush border;
        if (role == ButtonRole.Primary)
        {
            background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB"));
            foreground = Avalonia.Media.Brushes.White;
            border = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1D4ED8"));
        }
        else if (role == ButtonRole.Delete)
        {
            background = Avalonia.Media.Brushes.White;
            foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E11D48"));
            border = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FDA4AF"));
        }
        else
        {
            background = Avalonia.Media.Brushes.White;
            foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#111827"));
            border = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#CBD5E1"));
        }
        return (background, foreground, border);
    }

    /// <summary>
    /// Builds a 48×38 button with zero padding so the content gets the whole face, attaches the
    /// given click handler and appends the button to _normalPanel. The foreground is applied to
    /// both the content and the button.
    /// </summary>
    private void MontarBoton(Control contenido, string toolTip, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click, Avalonia.Media.IBrush background, Avalonia.Media.IBrush foreground, Avalonia.Media.IBrush border)
    {
        var button = new Button
        {
            Content = contenido,
            Width = 48,
            Height = 38,
            Padding = new Thickness(0),
            Background = background,
            Foreground = foreground,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        ToolTip.SetTip(button, toolTip);
        button.Click += click;
        _normalPanel.Children.Add(button);
    }

    /// <summary>
    /// Makes the larger 82×46 accept and cancel buttons with white text. The border uses the same
    /// brush as the background, so no separate edge shows. The button is only returned, not placed
    /// or wired.
    /// </summary>
    private static Button EditButton(string text, Avalonia.Media.IBrush background, string toolTip)
    {
        var content = new TextBlock
        {
            Text = text,
            FontSize = 30,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = Avalonia.Media.Brushes.White,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center
        };
        var button = new Button
        {
            Content = content,
            Width = 82,
            Height = 46,
            Padding = new Thickness(0),
            Background = background,
            Foreground = Avalonia.Media.Brushes.White,
            BorderBrush = background,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// An empty Border with only a width takes up horizontal space in the panel and draws nothing.
    /// </summary>
    private void AddSpacer(double width) => _normalPanel.Children.Add(new Border { Width = width });
}
