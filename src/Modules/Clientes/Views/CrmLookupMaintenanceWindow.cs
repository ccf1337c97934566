/*
 * A reusable dialog for maintaining lookup entries made of a code, a description and an optional
 * extra field. The caller supplies the delegates that load, save and delete entries. Loaded rows
 * go into an observable collection bound to a read-only grid on the Selection tab. Selecting a
 * row, moving with the toolbar or choosing New sets `_current`, and `CargarPantalla` copies its
 * fields into the text boxes on the General tab. Accepting copies the boxes back, calls save and
 * reloads. The window closes with `SelectedLookup` as its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Styles;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Clientes.Views;

public class CrmLookupMaintenanceWindow : Window
{
    private readonly Func<List<CrmLookupItem>> _load;
    private readonly Action<CrmLookupItem> _save;
    private readonly Action<CrmLookupItem> _delete;
    private readonly bool _hasExtra;
    private readonly string _tituloExtra;
    private readonly ObservableCollection<CrmLookupItem> _items = new();
    private DataGrid _grid = null!;
    private RegistroBar _toolbar = null!;
    /// <summary>
    /// The record shown on the General tab. It starts as a blank item so the text boxes have
    /// something to show before any data is loaded.
    /// </summary>
    private CrmLookupItem _current = new();
    /// <summary>
    /// Gates `Aceptar`, so clicking Accept outside edit mode changes nothing.
    /// </summary>
    private bool _editando;
    private TextBox _txtCodigo = null!;
    private TextBox _txtDescripcion = null!;
    private TextBox _txtExtra = null!;

    public CrmLookupMaintenanceWindow(string title, Func<List<CrmLookupItem>> load, Action<CrmLookupItem> save, Action<CrmLookupItem> delete, bool hasExtra, string? tituloExtra = null)
    {
        Title = title;
        _load = load;
        _save = save;
        _delete = delete;
        _hasExtra = hasExtra;
        _tituloExtra = string.IsNullOrWhiteSpace(tituloExtra) ? T("CRM.Cerrado", "Cerrado") : tituloExtra;
        Width = 620;
        Height = 460;
        MinWidth = 520;
        MinHeight = 360;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        // `CrearLayout` must run first: it assigns `_grid`, `_toolbar` and the text boxes, which
        // `Cargar` and `SetEdit` use directly.
        Content = CrearLayout();
        ErpTabTitleStyle.ApplyTo(this);
        Cargar();
        SetEdit(false);
    }

    /// <summary>
    /// Set by a double-tap or by a successful accept. It stays null if neither happened, and the
    /// exit button then closes with null.
    /// </summary>
    public CrmLookupItem? SelectedLookup { get; private set; }

    private Control CrearLayout()
    {
        var root = new DockPanel { LastChildFill = true };
        var bar = CrearBarra();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        TabControl tabs;
        root.Children.Add(tabs = new TabControl
        {
            ItemsSource = new object[]
            {
                new TabItem { Header = ErpTabTitleStyle.Header(T("Common.Selection", "Selección")), Content = CrearSeleccion() },
                new TabItem { Header = ErpTabTitleStyle.Header(T("Common.General", "Generales")), Content = CrearGeneral() }
            }
        });
        return root;
    }

    private Control CrearBarra()
    {
        _toolbar = new RegistroBar();
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetCamposBusqueda("Código", "Descripción");
        _toolbar.SetEditing(false);
        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => SetEdit(true);
        _toolbar.EliminarButton.Click += (_, _) => Eliminar();
        _toolbar.RefrescarButton.Click += (_, _) => Cargar();
        _toolbar.PrimeroButton.Click += (_, _) => MoverA(0);
        _toolbar.AnteriorButton.Click += (_, _) => MoverRel(-1);
        _toolbar.SiguienteButton.Click += (_, _) => MoverRel(1);
        // With an empty list this passes -1, which is harmless because `MoverA` returns early when
        // there are no items.
        _toolbar.UltimoButton.Click += (_, _) => MoverA(_items.Count - 1);
        _toolbar.SalirRegistroButton.Click += (_, _) => Close(SelectedLookup);
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        // Cancel rewrites the boxes from `_current` and discards typed changes. After New,
        // `_current` is still the unsaved blank item, so the fields stay blank.
        _toolbar.CancelarButton.Click += (_, _) => { SetEdit(false); CargarPantalla(); };
        return _toolbar;
    }

    private Control CrearSeleccion()
    {
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _items,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = T("Common.Code", "Código"), Binding = new Avalonia.Data.Binding(nameof(CrmLookupItem.Codigo)), Width = new DataGridLength(130) });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("Common.Description", "Descripción"), Binding = new Avalonia.Data.Binding(nameof(CrmLookupItem.Descripcion)), Width = new DataGridLength(330) });
        if (_hasExtra) _grid.Columns.Add(new DataGridTextColumn { Header = _tituloExtra, Binding = new Avalonia.Data.Binding(nameof(CrmLookupItem.Extra)), Width = new DataGridLength(90) });
        // Any selection change, including one made in code by `Cargar` or `MoverA`, makes that row
        // current and refreshes the General fields.
        _grid.SelectionChanged += (_, _) =>
        {
            if (_grid.SelectedItem is CrmLookupItem item)
            {
                _current = item;
                CargarPantalla();
            }
        };
        // A double-tap returns the row as the dialog result without going through Accept.
        _grid.DoubleTapped += (_, _) =>
        {
            if (_grid.SelectedItem is CrmLookupItem item)
            {
                SelectedLookup = item;
                Close(item);
            }
        };
        return _grid;
    }

    private Control CrearGeneral()
    {
        var grid = new Grid { Margin = new Thickness(12) };
        grid.ColumnDefinitions = new ColumnDefinitions("110,*");
        // The third Auto row exists only when the extra field is shown. The trailing star row
        // absorbs the leftover height so the fields stay at the top.
        grid.RowDefinitions = new RowDefinitions(_hasExtra ? "Auto,Auto,Auto,*" : "Auto,Auto,*");
        _txtCodigo = Txt(160);
        _txtDescripcion = Txt(double.NaN);
        Add(grid, Label(T("Common.Code", "Código") + " :"), 0, 0);
        Add(grid, _txtCodigo, 0, 1);
        Add(grid, Label(T("Common.Description", "Descripción") + " :"), 1, 0);
        Add(grid, _txtDescripcion, 1, 1);
        // Always created, even when not placed in the grid, because `CargarPantalla`, `Aceptar`
        // and `SetEdit` use it unconditionally. When hidden it still carries `_current.Extra`
        // through a save.
        _txtExtra = Txt(120);
        if (_hasExtra)
        {
            Add(grid, Label(_tituloExtra + " :"), 2, 0);
            Add(grid, _txtExtra, 2, 1);
        }
        return new ScrollViewer { Content = grid, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }

    private void Cargar()
    {
        // The collection is refilled rather than replaced, so the grid binding stays valid. If the
        // list comes back empty, `_current` keeps its previous value.
        _items.Clear();
        foreach (var item in _load()) _items.Add(item);
        // Setting `SelectedItem` also fires `SelectionChanged`, which reassigns `_current` to the
        // same item.
        if (_items.Count > 0) { _current = _items[0]; _grid.SelectedItem = _current; }
        CargarPantalla();
    }

    private void Nuevo()
    {
        _current = new CrmLookupItem();
        CargarPantalla();
        SetEdit(true);
    }

    private void Aceptar()
    {
        if (!_editando) return;
        // Values are trimmed, and a null box text is stored as an empty string.
        _current.Codigo = _txtCodigo.Text?.Trim() ?? string.Empty;
        _current.Descripcion = _txtDescripcion.Text?.Trim() ?? string.Empty;
        _current.Extra = _txtExtra.Text?.Trim() ?? string.Empty;
        _save(_current);
        // The saved object is remembered here because the reload below selects the first row,
        // which need not be the one just saved.
        SelectedLookup = _current;
        Cargar();
        SetEdit(false);
    }

    private void Eliminar()
    {
        if (_grid.SelectedItem is CrmLookupItem item)
        {
            _delete(item);
            Cargar();
        }
    }

    private void MoverRel(int delta)
    {
        if (_items.Count == 0) return;
        // After New, `_current` is not in the list, so the index is -1 and navigation starts from
        // row 0. Example: with 5 items and the current one at index 4, a delta of +1 clamps 5 back
        // to 4.
        var idx = _items.IndexOf(_current);
        if (idx < 0) idx = 0;
        MoverA(Math.Clamp(idx + delta, 0, _items.Count - 1));
    }

    private void MoverA(int idx)
    {
        if (_items.Count == 0) return;
        // The index is clamped again so callers may pass out-of-range values such as -1.
        idx = Math.Clamp(idx, 0, _items.Count - 1);
        _current = _items[idx];
        _grid.SelectedItem = _current;
        // The null argument scrolls only vertically to the row, with no specific column.
        _grid.ScrollIntoView(_current, null);
        CargarPantalla();
    }

    private void CargarPantalla()
    {
        _txtCodigo.Text = _current.Codigo;
        _txtDescripcion.Text = _current.Descripcion;
        _txtExtra.Text = _current.Extra;
    }

    private void SetEdit(bool edit)
    {
        _editando = edit;
        _toolbar.SetEditing(edit);
        _toolbar.PrepararUsoDirecto();
        SetTextEdit(_txtCodigo, edit);
        SetTextEdit(_txtDescripcion, edit);
        SetTextEdit(_txtExtra, edit);
    }

    private static TextBox Txt(double width) => new()
    {
        Width = double.IsNaN(width) ? double.NaN : width,
        MinHeight = 24,
        Background = Brushes.LightYellow,
        Margin = new Thickness(4)
    };

    private static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };

    private static void SetTextEdit(TextBox tb, bool edit)
    {
        // Locked boxes also refuse hits and focus, so they cannot be clicked into. The yellow
        // background marks them as not editable.
        tb.IsReadOnly = !edit;
        tb.IsHitTestVisible = edit;
        tb.Focusable = edit;
        tb.Background = edit ? Brushes.White : Brushes.LightYellow;
    }

    private static void Add(Grid g, Control c, int row, int col)
    {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        g.Children.Add(c);
    }

    /// <summary>
    /// Localization is delegated to `RuntimeI18n`, which receives the Spanish fallback text
    /// alongside each key.
    /// </summary>
    private static string T(string key, string fallback) => RuntimeI18n.T(key, fallback);
}
