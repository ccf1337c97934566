/*
 * Edits one supplier line of an article in a small dialog whose fields are filled from the
 * ArticuloProveedor it receives. Accepting checks that a supplier code is present, copies the
 * fields back into that same object and saves it through the repository. The dialog closes with
 * true only after a successful save; Cancel closes it with false. On a line that is not new, the
 * supplier lookup is disabled and the reference field gets the focus. The LookupBoxExtensiones
 * helper finds the text box inside the lookup so that the focus can go straight into it.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Articulos.Views;

/// <summary>
/// Una línea de proveedor de un artículo: con qué referencia y descripción lo vende y a qué
/// coste. En una línea ya grabada el proveedor está bloqueado.
/// </summary>
public sealed class ProveedorDeArticuloWindow : Window
{
    /// <summary>
    /// This is the caller's own object. Aceptar writes the edited values into it before it tries to
    /// save, so they stay there even if Guardar throws.
    /// </summary>
    private readonly ArticuloProveedor _fila;
    private readonly LookupBox         _proveedor;
    private readonly TextBox           _referencia, _descripcion, _coste;
    private readonly TextBlock         _aviso;

    public ProveedorDeArticuloWindow(ArticuloProveedor fila, bool esNuevo)
    {
        _fila = fila;

        Title                 = LanguageService.T("Articulos.Proveedores.Titulo");
        Width                 = 600;
        SizeToContent         = SizeToContent.Height;
        CanResize             = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _proveedor = new LookupBox
        {
            TableName        = "Proveedores",
            KeyField         = "CodProveedor",
            DescriptionField = "Nombre",
            ForceEditable    = true,
            CodeWidth        = 110,
            DescriptionWidth = 270,
            Code             = fila.CodProveedor,
            IsEnabled        = esNuevo,   // en una línea ya grabada no se cambia
        };
        _referencia = new TextBox { Classes = { "erpInput" }, Width = 200, MaxLength = 30,
                                    HorizontalAlignment = HorizontalAlignment.Left };
        _descripcion = new TextBox { Classes = { "erpInput" }, Width = 420, MaxLength = 100,
                                     HorizontalAlignment = HorizontalAlignment.Left };
        // Unlike the other two fields, the cost has no MaxLength. It is kept and saved as plain
        // text, with no number parsing here.
        _coste = new TextBox { Classes = { "erpInput" }, Width = 110,
                               HorizontalAlignment = HorizontalAlignment.Left };

        _referencia.Text  = fila.Referencia;
        _descripcion.Text = fila.Descripcion;
        _coste.Text       = fila.PrecioCoste;

        _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };

        var aceptar = new Button { Content = LanguageService.T("NuevoDocumento.Aceptar"), MinWidth = 90, IsDefault = true };
        aceptar.Click += (_, _) => Aceptar();
        var cancelar = new Button { Content = LanguageService.T("NuevoDocumento.Cancelar"), MinWidth = 90, IsCancel = true };
        cancelar.Click += (_, _) => Close(false);

        // One row for each of the four fields. The Auto column sizes itself to the labels, and the
        // star column takes the rest of the width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"), RowSpacing = 8, ColumnSpacing = 10 };
        Fila(grid, 0, "Articulos.Field.Proveedor",     _proveedor);
        Fila(grid, 1, "Articulos.Field.SuReferencia",  _referencia);
        Fila(grid, 2, "Articulos.Proveedores.SuDescripcion", _descripcion);
        Fila(grid, 3, "Articulos.Field.PC",            _coste);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16), Spacing = 12,
            Children =
            {
                grid,
                _aviso,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancelar, aceptar }
                }
            }
        };
        TabuladorDeFicha.Enganchar(this, () => true, grid);
        // A new line focuses the lookup's inner text box, falling back to _referencia if none is
        // found. An existing line focuses _referencia, because the lookup is disabled. This runs
        // in Opened, when the lookup's visual children can be searched.
        Opened += (_, _) => (esNuevo ? _proveedor.GetVisualDescendantsTextBox() ?? _referencia : _referencia)
                                .Focus(NavigationMethod.Tab);
    }

    /// <summary>
    /// Puts the translated label in column 0 and the control in column 1 of the given row. The grid
    /// must already define that row.
    /// </summary>
    private static void Fila(Grid grid, int fila, string clave, Control control)
    {
        var etiqueta = new TextBlock { Text = LanguageService.T(clave), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(etiqueta, fila);
        Grid.SetRow(control, fila);
        Grid.SetColumn(control, 1);
        grid.Children.Add(etiqueta);
        grid.Children.Add(control);
    }

    private void Aceptar()
    {
        // A null code counts as empty and the code is trimmed, so a blank or whitespace entry
        // shows the missing-supplier message and nothing is saved or changed.
        var codigo = (_proveedor.Code ?? "").Trim();
        if (codigo.Length == 0) { _aviso.Text = LanguageService.T("Articulos.Proveedores.FaltaProveedor"); return; }
        _fila.CodProveedor = codigo;
        // Null texts are stored as empty strings, so the saved line never holds null in these
        // three fields.
        _fila.Referencia   = _referencia.Text ?? "";
        _fila.Descripcion  = _descripcion.Text ?? "";
        _fila.PrecioCoste  = _coste.Text ?? "";
        // The dialog closes with true only after Guardar returns. On any exception its message is
        // shown in _aviso and the dialog stays open, so the user can try again.
        try { AccessArticuloProveedoresRepository.Guardar(_fila); Close(true); }
        catch (System.Exception ex) { _aviso.Text = ex.Message; }
    }
}

/// <summary>Búsqueda del TextBox de dentro de un <see cref="LookupBox"/> para darle el foco.</summary>
internal static class LookupBoxExtensiones
{
    /// <summary>
    /// Returns the first TextBox found in the lookup's visual tree, or null when there is none. The
    /// caller then falls back to another field.
    /// </summary>
    public static TextBox? GetVisualDescendantsTextBox(this LookupBox caja) =>
        caja.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
}
