/*
 * Avalonia window that keeps the list of raw-material components (code, description, quantity) for
 * one main article, reading and writing rows through an Access-backed repository. The main article
 * comes from the constructor, which fixes it, or from a combo filled when the window opens, the
 * lookup dialog or the navigation buttons; each change reloads the grid through Refrescar. The
 * "Selección" tab lists the rows and the "Generales" tab mirrors the selected row. Nuevo or Editar
 * turn on edit mode, which disables the grid and combo and stops selection changes from
 * overwriting the detail fields; Aceptar then inserts or updates using the keys saved when editing
 * began. Repository errors are caught and shown in the status line.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Controls;
using TarifaLookupWindow = SolvaDor.Modules.Clientes.Views.TarifaLookupWindow;

namespace SolvaDor.Modules.Articulos.Views;

public sealed class MateriasPrimasWindow : Window
{
    private readonly AccessMateriasPrimasRepository _repository = new();
    /// <summary>
    /// Bound as the grid's ItemsSource, so it is cleared and refilled in place and never replaced.
    /// </summary>
    private readonly ObservableCollection<MateriaPrimaArticulo> _items = new();

    private ErpActionToolbar _toolbar = null!;
    private ComboBox _cmbArticulos = null!;
    private TextBox _txtArticulo = null!;
    private TextBox _txtArticuloDesc = null!;
    private DataGrid _grid = null!;
    private TabControl _tabs = null!;
    private TextBox _txtCodMp = null!;
    private TextBox _txtCodMpDesc = null!;

    private NumericUpDown _numCantidad = null!;
    private TextBlock _status = null!;

    /// <summary>
    /// While true, article changes, navigation, deletion and grid-to-detail copying are all
    /// ignored, so a pending edit cannot be overwritten.
    /// </summary>
    private bool _isEditing;
    private bool _isNew;
    /// <summary>
    /// Together with _oldCodMp, this holds the key of the row being edited. Actualizar receives it
    /// so the row can be found even after the user changes CodMP; for a new row it is set but only
    /// Insertar is called.
    /// </summary>
    private string _oldCodArticulo = string.Empty;
    private string _oldCodMp = string.Empty;
    /// <summary>
    /// When this is non-blank the article is fixed: the article button starts disabled, and
    /// LoadArticulos neither fills nor enables the combo.
    /// </summary>
    private readonly string? _codArticuloInicial;
    private readonly string? _descripcionArticuloInicial;

    public MateriasPrimasWindow() : this(null, null)
    {
    }

    public MateriasPrimasWindow(string? codArticuloInicial, string? descripcionArticuloInicial)
    {
        _codArticuloInicial = codArticuloInicial;
        _descripcionArticuloInicial = descripcionArticuloInicial;

        Classes.Add("erp-global-toolbar-applied-v24-barra-unica");
        Classes.Add("erp-global-toolbar-ignored-v24-barra-unica");

        Title = "Materias Primas";
        Width = 920;
        Height = 620;
        MinWidth = 820;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = BuildContent();

        // Loading is posted at background priority so it runs on the UI thread after the window
        // has been shown, not inside the constructor.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(LoadArticulos, Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        var root = new DockPanel { LastChildFill = true };

        _toolbar = new ErpActionToolbar();
        TryPrepararToolbar(_toolbar);

        DockPanel.SetDock(_toolbar, Avalonia.Controls.Dock.Top);
        root.Children.Add(_toolbar);
        // Handlers read fields such as _cmbArticulos that are assigned later in this method; this
        // works because they only read them when clicked.
        WireToolbar();

        var main = new DockPanel
        {
            Margin = new Avalonia.Thickness(10),
            LastChildFill = true
        };
        root.Children.Add(main);

        // Columns hold label, article code (130), lookup button (32), description (fills the rest)
        // and the article combo.
        var form = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,130,32,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(form, Avalonia.Controls.Dock.Top);
        main.Children.Add(form);

        Add(form, Label("Artículo:"), 0, 0);
        _txtArticulo = new TextBox { Width = 120, IsReadOnly = true };
        Add(form, _txtArticulo, 0, 1);

        var btnArticulo = new Button
        {
            Content = "…",
            Width = 28,
            Margin = new Avalonia.Thickness(4, 0, 4, 0),
            IsEnabled = string.IsNullOrWhiteSpace(_codArticuloInicial)
        };
        btnArticulo.Click += async (_, _) => await LookupArticuloPrincipalAsync();
        Add(form, btnArticulo, 0, 2);

        _txtArticuloDesc = new TextBox { IsReadOnly = true };
        Add(form, _txtArticuloDesc, 0, 3);

        _cmbArticulos = new ComboBox
        {
            Width = 260,
            Margin = new Avalonia.Thickness(8, 0, 0, 0)
        };
        _cmbArticulos.SelectionChanged += (_, _) => SeleccionarArticuloDesdeCombo();
        Add(form, _cmbArticulos, 0, 4);

        _tabs = new TabControl();
        main.Children.Add(_tabs);

        var tabSeleccion = new TabItem { Header = "Selección" };
        var tabGenerales = new TabItem { Header = "Generales" };

        _tabs.Items.Add(tabSeleccion);
        _tabs.Items.Add(tabGenerales);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _items,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "CodMP", Binding = new Avalonia.Data.Binding("CodMP"), Width = new DataGridLength(160) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Descripción", Binding = new Avalonia.Data.Binding("DescripcionMP"), Width = new DataGridLength(420) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new Avalonia.Data.Binding("Cantidad"), Width = new DataGridLength(120) });
        // Every grid selection change copies the selected row into the "Generales" tab, unless
        // editing.
        _grid.SelectionChanged += (_, _) => CargarSeleccionEnDetalle();

        tabSeleccion.Content = _grid;

        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,150,32,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Avalonia.Thickness(14)
        };
        tabGenerales.Content = details;

        Add(details, Label("Materia prima:"), 0, 0);
        _txtCodMp = new TextBox { Width = 140 };
        // Typing a code and leaving the box fills its description from the repository, but only in
        // edit mode.
        _txtCodMp.LostFocus += (_, _) => ResolverDescripcionMp();
        Add(details, _txtCodMp, 0, 1);

        var btnMp = new Button
        {
            Content = "…",
            Width = 28,
            Margin = new Avalonia.Thickness(4, 0, 4, 0)
        };
        btnMp.Click += async (_, _) => await LookupMateriaPrimaAsync();
        Add(details, btnMp, 0, 2);

        _txtCodMpDesc = new TextBox { IsReadOnly = true };
        Add(details, _txtCodMpDesc, 0, 3);

        Add(details, Label("Cantidad:"), 1, 0);
        // "0.#####" shows up to five decimals: 2.5 displays as "2.5" and 3 as "3".
        _numCantidad = new NumericUpDown { Minimum = 0, Maximum = 999999999, Increment = 1, FormatString = "0.#####", Width = 140 };
        Add(details, _numCantidad, 1, 1);

        _status = new TextBlock
        {
            Foreground = Brushes.DarkBlue,
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        DockPanel.SetDock(_status, Avalonia.Controls.Dock.Bottom);
        main.Children.Add(_status);

        // Runs last because SetEditing touches controls created above; the window starts in browse
        // mode.
        SetEditing(false);
        return root;
    }

    private void WireToolbar()
    {
        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => Editar();
        _toolbar.EliminarButton.Click += (_, _) => Eliminar();
        _toolbar.RefrescarButton.Click += (_, _) => Refrescar();
        _toolbar.BuscarButton.Click += async (_, _) => await LookupArticuloPrincipalAsync();

        // Indexes are clamped before MoverArticulo: with five entries at index 4, Siguiente gives
        // Min(4, 5) = 4 and stays put; with nothing selected (-1), Anterior gives Max(0, -2) = 0.
        _toolbar.PrimeroButton.Click += (_, _) => MoverArticulo(0);
        _toolbar.AnteriorButton.Click += (_, _) => MoverArticulo(Math.Max(0, _cmbArticulos.SelectedIndex - 1));
        _toolbar.SiguienteButton.Click += (_, _) => MoverArticulo(Math.Min(_cmbArticulos.ItemCount - 1, _cmbArticulos.SelectedIndex + 1));
        _toolbar.UltimoButton.Click += (_, _) => MoverArticulo(_cmbArticulos.ItemCount - 1);

        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        _toolbar.SalirButton.Click += (_, _) => Close();
    }

    private void LoadArticulos()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_codArticuloInicial))
            {
                _cmbArticulos.IsEnabled = false;

                // When no description was passed in, it is read from the repository.
                SetArticuloPrincipal(_codArticuloInicial, _descripcionArticuloInicial ?? _repository.ObtenerDescripcionArticulo(_codArticuloInicial));
                return;
            }

            var rows = _repository.ObtenerArticulos();
            // Each entry is the string "code - description"; SeleccionarArticuloDesdeCombo and
            // LookupArticuloPrincipalAsync both parse this format.
            _cmbArticulos.ItemsSource = rows.Select(a => $"{a.Item1} - {a.Item2}").ToList();

            if (rows.Count > 0)
            {
                _cmbArticulos.SelectedIndex = 0;
                SetArticuloPrincipal(rows[0].Item1, rows[0].Item2);
            }
            else
            {
                Status("No hay artículos disponibles.");
            }
        }
        catch (Exception ex)
        {
            Status("Error cargando artículos: " + ex.Message, true);
        }
    }

    private void SeleccionarArticuloDesdeCombo()
    {
        // SelectedItem is null when the selection is cleared, and the method then does nothing.
        if (_cmbArticulos.SelectedItem is not string text)
        {
            return;
        }

        // Only the text before the first " - " is taken as the code, so an entry like "A1 -
        // Tornillo" yields "A1" and "ELE-0027 - Foco" yields "ELE-0027". The description is then
        // read back from the repository rather than from the combo text.
        var code = text.Split(" - ", 2)[0].Trim();

        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        var desc = _repository.ObtenerDescripcionArticulo(code);
        SetArticuloPrincipal(code, desc);
    }

    /// <summary>
    /// Ignored while editing, so the main article cannot change under an unsaved component.
    /// </summary>
    private void SetArticuloPrincipal(string codigo, string descripcion)
    {
        if (_isEditing)
        {
            return;
        }

        _txtArticulo.Text = codigo;
        _txtArticuloDesc.Text = descripcion;
        Refrescar();
    }

    /// <summary>
    /// Reloads the components of the article code in the text box. A blank code is passed as an
    /// empty string, and failures leave the list empty with an error status.
    /// </summary>
    private void Refrescar()
    {
        try
        {
            _items.Clear();
            var cod = _txtArticulo.Text?.Trim() ?? string.Empty;
            foreach (var row in _repository.ObtenerPorArticulo(cod))
            {
                _items.Add(row);
            }

            // Setting SelectedIndex raises SelectionChanged, which already fills the detail. The
            // explicit call below covers the case where the index does not change, such as -1 to
            // -1 on an empty list.
            _grid.SelectedIndex = _items.Count > 0 ? 0 : -1;
            CargarSeleccionEnDetalle();
            Status($"Registros: {_items.Count}");
        }
        catch (Exception ex)
        {
            Status("Error cargando materias primas: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Requires a main article. It clears the detail, defaults the quantity to 1 and moves to the
    /// "Generales" tab with the code box focused.
    /// </summary>
    private void Nuevo()
    {
        if (string.IsNullOrWhiteSpace(_txtArticulo.Text))
        {
            Status("Selecciona primero el artículo principal.", true);
            return;
        }

        _isNew = true;
        // Stored for consistency with Editar; on the insert path only the current field values are
        // used.
        _oldCodArticulo = _txtArticulo.Text?.Trim() ?? string.Empty;
        _oldCodMp = string.Empty;

        _txtCodMp.Text = string.Empty;
        _txtCodMpDesc.Text = string.Empty;
        _numCantidad.Value = 1;

        SetEditing(true);
        Status("Nuevo componente. Indica materia prima y cantidad.");
        IrAGeneralesTrasNuevo();
    }

    /// <summary>
    /// Keeps the values already shown in the detail, which came from the selected row, and saves
    /// that row's key for Actualizar.
    /// </summary>
    private void Editar()
    {
        if (_grid.SelectedItem is not MateriaPrimaArticulo selected)
        {
            Status("Selecciona una materia prima para modificar.", true);
            return;
        }

        _isNew = false;
        _oldCodArticulo = selected.CodArticulo;
        _oldCodMp = selected.CodMP;

        SetEditing(true);
        Status("Modo edición.");
    }

    /// <summary>
    /// Deletes the selected row at once, with no confirmation; it is blocked while editing.
    /// </summary>
    private void Eliminar()
    {
        if (_isEditing)
        {
            return;
        }

        if (_grid.SelectedItem is not MateriaPrimaArticulo selected)
        {
            Status("Selecciona una materia prima para eliminar.", true);
            return;
        }

        try
        {
            _repository.Eliminar(selected.CodArticulo, selected.CodMP);
            Refrescar();
            Status("Materia prima eliminada.");
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Builds the row from the detail fields. If the repository throws, edit mode stays on, so the
    /// user can correct the data and accept again.
    /// </summary>
    private void Aceptar()
    {
        try
        {
            var item = new MateriaPrimaArticulo
            {
                CodArticulo = _txtArticulo.Text?.Trim() ?? string.Empty,
                CodMP = _txtCodMp.Text?.Trim() ?? string.Empty,
                DescripcionMP = _txtCodMpDesc.Text?.Trim() ?? string.Empty,
                Cantidad = Convert.ToDecimal(_numCantidad.Value ?? 0, CultureInfo.CurrentCulture)
            };

            if (_isNew)
            {
                _repository.Insertar(item);
            }
            else
            {
                _repository.Actualizar(_oldCodArticulo, _oldCodMp, item);
            }

            // Edit mode must end before Refrescar, because CargarSeleccionEnDetalle returns early
            // while editing. SeleccionarComponente runs after the refresh, since the refresh
            // selects the first row.
            SetEditing(false);
            Refrescar();
            SeleccionarComponente(item.CodMP);
            Status("Datos guardados.");
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private void Cancelar()
    {
        // Leaving edit mode first lets the detail be reloaded from the grid selection, which
        // discards the typed values.
        SetEditing(false);
        CargarSeleccionEnDetalle();
        Status("Edición cancelada.");
    }

    private void CargarSeleccionEnDetalle()
    {
        if (_isEditing)
        {
            return;
        }

        // With no selection, the detail is blanked and the quantity set to 0.
        if (_grid.SelectedItem is MateriaPrimaArticulo item)
        {
            _txtCodMp.Text = item.CodMP;
            _txtCodMpDesc.Text = item.DescripcionMP;
            _numCantidad.Value = item.Cantidad;
        }
        else
        {
            _txtCodMp.Text = string.Empty;
            _txtCodMpDesc.Text = string.Empty;
            _numCantidad.Value = 0;
        }
    }

    private void SeleccionarComponente(string codMp)
    {
        // Case-insensitive match; if no row matches, the first row chosen by Refrescar stays
        // selected.
        var found = _items.FirstOrDefault(x => string.Equals(x.CodMP, codMp, StringComparison.OrdinalIgnoreCase));

        if (found != null)
        {
            _grid.SelectedItem = found;
        }
    }

    private async Task LookupArticuloPrincipalAsync()
    {
        if (_isEditing)
        {
            return;
        }

        var result = await AbrirLookupArticuloAsync();

        if (result == null)
        {
            return;
        }

        SetArticuloPrincipal(result.Code, result.Description);

        // Finds the combo entry whose text starts with the code followed by a space or hyphen, so
        // "A1" matches "A1 - Tornillo" but not "A10 - Tuerca". Selecting it raises
        // SelectionChanged, which reloads the article again from the repository.
        var idx = _cmbArticulos.Items.Cast<object>()
            .Select(x => x.ToString() ?? string.Empty)
            .ToList()
            .FindIndex(x => x.StartsWith(result.Code + " ", StringComparison.OrdinalIgnoreCase)
                         || x.StartsWith(result.Code + "-", StringComparison.OrdinalIgnoreCase));

        if (idx >= 0)
        {
            _cmbArticulos.SelectedIndex = idx;
        }
    }

    /// <summary>
    /// Works only in edit mode. It uses the same article lookup, so any article can be chosen as a
    /// raw material.
    /// </summary>
    private async Task LookupMateriaPrimaAsync()
    {
        if (!_isEditing)
        {
            return;
        }

        var result = await AbrirLookupArticuloAsync();

        if (result == null)
        {
            return;
        }

        _txtCodMp.Text = result.Code;
        _txtCodMpDesc.Text = result.Description;
    }

    /// <summary>
    /// Opens the modal lookup over "Articulos", keyed by "CodArticulo" and searching the listed
    /// description columns. The result is null when the dialog closes without a choice.
    /// </summary>
    private async Task<TarifaLookupWindow.LookupResult?> AbrirLookupArticuloAsync()
    {
        var dialog = new TarifaLookupWindow(
            "Articulos",
            "CodArticulo",
            new[] { "Descripcion", "Nombre" });

        return await dialog.ShowDialog<TarifaLookupWindow.LookupResult?>(this);
    }

    private void ResolverDescripcionMp()
    {
        if (!_isEditing)
        {
            return;
        }

        var code = _txtCodMp.Text?.Trim() ?? string.Empty;
        // Whatever the repository returns for a blank or unknown code is shown unchanged.
        _txtCodMpDesc.Text = _repository.ObtenerDescripcionArticulo(code);
    }

    private void MoverArticulo(int index)
    {
        if (_isEditing)
        {
            return;
        }

        if (_cmbArticulos.ItemCount <= 0)
        {
            return;
        }

        // Clamping repeats the callers' bounds, so any index is safe once the empty case has
        // returned.
        if (index < 0) index = 0;
        if (index >= _cmbArticulos.ItemCount) index = _cmbArticulos.ItemCount - 1;

        _cmbArticulos.SelectedIndex = index;
    }

    /// <summary>
    /// Switches every control that differs between browse and edit modes in one place, including
    /// the toolbar state, so callers only toggle the flag here.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _isEditing = editing;

        TrySetToolbarEditing(_toolbar, editing);

        _txtCodMp.IsReadOnly = !editing;
        _numCantidad.IsEnabled = editing;
        _grid.IsEnabled = !editing;
        _cmbArticulos.IsEnabled = !editing;
    }

    /// <summary>
    /// Errors are shown in dark red and other messages in dark blue.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    private static TextBlock Label(string text)
        => new()
        {
            Text = text,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 8, 6)
        };

    /// <summary>
    /// Places a control in a grid cell. This replaces any Margin set on the control beforehand,
    /// such as the lookup buttons' margins.
    /// </summary>
    private static void Add(Grid grid, Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        control.Margin = new Avalonia.Thickness(0, 0, 6, 6);
        grid.Children.Add(control);
    }

    /// <summary>
    /// The toolbar method is looked up by name through reflection. If it is absent nothing happens,
    /// and any exception it throws is swallowed, so the window opens either way.
    /// </summary>
    private static void TryPrepararToolbar(ErpActionToolbar toolbar)
    {
        try
        {
            var method = toolbar.GetType().GetMethod("PrepararUsoDirecto");
            method?.Invoke(toolbar, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same reflection pattern as above, passing the editing flag. Failures are ignored, and the
    /// toolbar then keeps its previous button state.
    /// </summary>
    private static void TrySetToolbarEditing(ErpActionToolbar toolbar, bool editing)
    {
        try
        {
            var method = toolbar.GetType().GetMethod("SetEditing");
            method?.Invoke(toolbar, new object[] { editing });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Focus is posted at background priority so it runs after the tab switch has laid out the
    /// detail content. Any focus error is ignored.
    /// </summary>
    private void IrAGeneralesTrasNuevo()
    {
        _tabs.SelectedIndex = 1;

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                _txtCodMp.Focus();
                _txtCodMp.SelectAll();
            }
            catch
            {
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }
}
