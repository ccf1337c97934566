/*
 * Hosts the import assistant window over the view model it receives, hands the postal codes to the
 * population control and steers keyboard input: Esc closes the window unless the supplier
 * autocomplete list is open, and any other key sends focus back to the grid once there are lines.
 * It also serves as the assistant's dialog provider, building each small modal in code (text
 * field, option list, notice, document-type picker) and leaving display and result to the EditorUI
 * helpers. In the text and list dialogs, Enter runs the command of the last button in the input's
 * panel.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using SolvaDor.Eventos;
using SolvaDor.Modules.Importacion.Services;
using SolvaDor.Modules.Importacion.ViewModels;

namespace SolvaDor.Modules.Importacion.Views;

/// <summary>
/// Ventana del asistente de importación.
/// </summary>
public partial class AsistenteImportacionWindow : Window, IDialogosAsistente
{
    /// <summary>
    /// Assumes DataContext still holds the view model given to the constructor; any other type
    /// makes the cast throw.
    /// </summary>
    private AsistenteImportacionViewModel ViewModel => (AsistenteImportacionViewModel)DataContext!;

    public AsistenteImportacionWindow(AsistenteImportacionViewModel viewModel, Codipostales codigosPostales)
    {
        // Set before InitializeComponent so the bindings created while loading the XAML find the
        // view model from the start.
        DataContext = viewModel;
        InitializeComponent();
        // _opPoblacion only exists after InitializeComponent, so this must follow it.
        _opPoblacion.CodigosPostales = codigosPostales;
        KeyDown += OnTeclaAsistente;
    }

    /// <summary>
    /// Igual que en el editor de artículos: las teclas no pasan a la rejilla
    /// cuando el foco está en un TextBox, así que en cada keypress volvemos a
    /// entregar foco a la rejilla. Esc cierra — pero no desde el autocompletar
    /// de proveedor, donde Esc solo oculta la lista.
    /// </summary>
    private void OnTeclaAsistente(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Returns without marking the key handled, so the window stays open and the key is
            // left to the autocomplete.
            if (_opProveedor.DesplegableAbierto)
                return;
            Close();
            e.Handled = true;
            return;
        }
        // With no lines loaded, focus stays where it is rather than moving to an empty grid.
        if (ViewModel.NumLineas == 0)
            return;
        _grid.Focus();
    }

    #region IDialogosAsistente

    public string? PedirCampoTexto(string titulo, string etiqueta, string valorActual)
    {
        var input = new TextBox { Text = valorActual };
        EditorUI.PreparaNumeroEnCursor(input);
        input.KeyDown += (_, e) =>
        {
            // Assumes the input sits in a StackPanel whose last child is a Button with a command;
            // any other layout makes the casts or the call throw.
            if (e.Key == Key.Enter)
            {
                ((Button)((StackPanel)input.Parent!).Children[^1]).Command!.Execute(null);
                e.Handled = true;
            }
        };
        return EditorUI.PedirValor(this, titulo, etiqueta, input);
    }

    public string? PedirCampoLista(string titulo, string etiqueta, System.Collections.IEnumerable opciones,
        string valorActual)
    {
        var combo = new ComboBox { ItemsSource = opciones };
        EditorUI.PreparaSeleccionEnCombo(combo);
        // Reuses the options when they are already a string list, otherwise copies them by casting
        // each one, which throws on non-string items.
        var lista = opciones as System.Collections.Generic.IList<string> ??
                    System.Linq.Enumerable.ToList(opciones.Cast<string>());
        var idx = lista.IndexOf(valorActual);
        // A current value not among the options gives IndexOf -1, so the first option is
        // preselected instead.
        combo.SelectedIndex = idx >= 0 ? idx : 0;
        combo.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                ((Button)((StackPanel)combo.Parent!).Children[^1]).Command!.Execute(null);
                e.Handled = true;
            }
        };
        return EditorUI.PedirValor(this, titulo, etiqueta, combo);
    }

    public async System.Threading.Tasks.Task MostrarAvisoAsync(string mensaje)
    {
        var txt = new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, FontSize = 12.5, Classes = { "suave" } };
        // The single button is both default and cancel, so Enter and Esc both dismiss the notice.
        var aceptar = new Button { Content = "Aceptar", Classes = { "signo" }, IsDefault = true, IsCancel = true, Margin = new Thickness(0, 16, 0, 0) };
        var borde = new Border
        {
            Padding = new Thickness(22, 18),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "DorneMex — Importación", FontSize = 13, FontWeight = FontWeight.SemiBold, Classes = { "numero" }, Margin = new Thickness(0, 0, 0, 10) },
                    txt,
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { aceptar } }
                }
            }
        };
        await EditorUI.MostrarDialogoAsync(this, borde, aceptar);
    }

    public async System.Threading.Tasks.Task<TipoDocumentoBD> PedirTipoDocumentoAsync(TipoDocumentoBD propuesto)
    {
        var listaDocs = new ListBox { MaxHeight = 360, Width = 600 };
        listaDocs.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ListBoxItem.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch),
                new Setter(ListBoxItem.PaddingProperty, new Thickness(8, 3))
            }
        });
        listaDocs.ItemsSource = EspecImportacion.TodosLosTipos().ToList();
        // If the proposed type is not in the list, IndexOf gives -1 and the first type is
        // preselected.
        var idx = listaDocs.ItemsSource.Cast<TipoDocumentoBD>().ToList().IndexOf(propuesto);
        listaDocs.SelectedIndex = idx >= 0 ? idx : 0;

        var cancelar = new Button { Content = "Cancelar", IsCancel = true };
        // Accept starts enabled only when a type is selected, and the handler below keeps it in
        // step with later selection changes.
        var aceptar = new Button { Content = "Importar así", Classes = { "signo" }, IsDefault = true, IsEnabled = listaDocs.SelectedItem != null };
        listaDocs.SelectionChanged += (_, _) => aceptar.IsEnabled = listaDocs.SelectedItem != null;
        var borde = new Border
        {
            Padding = new Thickness(22, 18),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "DorneMex — ¿Qué documento es?", FontSize = 13, FontWeight = FontWeight.SemiBold, Classes = { "numero" }, Margin = new Thickness(0, 0, 0, 6) },
                    new TextBlock { Text = "Elige el tipo de documento de compra de destino:", FontSize = 12.5, Classes = { "suave" }, Margin = new Thickness(0, 0, 0, 8) },
                    listaDocs,
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 4, Margin = new Thickness(0, 16, 0, 0), Children = { cancelar, aceptar } }
                }
            }
        };
        // The result reads the current selection and falls back to the proposed type when the
        // selection is not a TipoDocumentoBD.
        return await EditorUI.MostrarDialogoAsync<TipoDocumentoBD>(this, borde, aceptar,
            () => listaDocs.SelectedItem as TipoDocumentoBD ?? propuesto);
    }

    #endregion
}
