/*
 * Builds, entirely in code, a window for maintaining StockArticulo records. It has a shared action
 * toolbar on top and two tabs: a read-only selection grid and a General form whose text boxes bind
 * two-way to StocksViewModel through the DataContext. The constructor only creates controls. The
 * Opened handler loads data, builds the grid columns, wires the toolbar once and starts in browse
 * mode. Each toolbar action calls the view model, rebinds the grid and re-syncs its selection from
 * SelectedStock, then calls SetEditingUi, which switches the editable boxes, the lookup buttons
 * and the grid together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.ViewModels;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Views;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Articulos.Views;

public partial class StocksWindow : Window
{
    /// <summary>
    /// Serves as the DataContext, so every text box and warning binding path here resolves against
    /// the view model's properties with those names.
    /// </summary>
    private readonly StocksViewModel _viewModel;
    private readonly ErpActionToolbar _toolbar;
    private readonly DataGrid _grid;
    private readonly TabControl _tabs;

    private readonly TextBox _codArticuloText;
    private readonly TextBox _descripcionArticuloText;
    private readonly TextBox _codAlmacenText;
    private readonly TextBox _descripcionAlmacenText;
    private readonly TextBox _stockActualText;
    private readonly TextBox _previsionComprasText;
    private readonly TextBox _previsionVentasText;
    private readonly TextBox _stockMaximoText;
    private readonly TextBox _stockMinimoText;
    private readonly TextBox _localizacionText;
    private readonly TextBlock _avisoMinimosText;
    private readonly Button _lookupArticuloButton;
    private readonly Button _lookupAlmacenButton;

    /// <summary>
    /// Set by ConectarToolbarDirecta on first run so a repeated Opened event cannot attach the
    /// click handlers twice, which would run each action twice per click.
    /// </summary>
    private bool _toolbarWired;

    public StocksWindow()
    {
        // Created before DataContext is assigned and before any binding or event subscription
        // below uses it.
        _viewModel = new StocksViewModel();
        InitializeComponent();
        DataContext = _viewModel;
        Title = LanguageService.T("Stocks.Titulo", "Stocks");

        Classes.Add("erp-global-toolbar-applied-v24-barra-unica");
        Classes.Add("erp-global-toolbar-ignored-v24-barra-unica");

        // Each message raised by the view model is shown as a modal notice dialog owned by this
        // window.
        _viewModel.UserMessageRequested += message => MostrarAvisoAsync(message);

        _toolbar = new ErpActionToolbar();
        // The toolbar starts in non-editing state before any data exists; ConectarToolbarDirecta
        // prepares it again when wiring.
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetEditing(false);

        _grid = CrearGridSeleccion();
        _tabs = new TabControl();

        // Each box binds to the view model property of the same name; the two description boxes
        // are marked readOnlyAlways and are never made writable by SetEditingUi.
        _codArticuloText = CrearTextBox(110, nameof(StockArticulo.CodArticulo));
        _descripcionArticuloText = CrearTextBox(360, nameof(StockArticulo.DescripcionArticulo), readOnlyAlways: true);
        _codAlmacenText = CrearTextBox(110, nameof(StockArticulo.CodAlmacen));
        _descripcionAlmacenText = CrearTextBox(360, nameof(StockArticulo.DescripcionAlmacen), readOnlyAlways: true);
        _stockActualText = CrearTextBox(130, nameof(StockArticulo.StockActual));
        _previsionComprasText = CrearTextBox(130, nameof(StockArticulo.PrevisionCompras));
        _previsionVentasText = CrearTextBox(130, nameof(StockArticulo.PrevisionVentas));
        _stockMaximoText = CrearTextBox(130, nameof(StockArticulo.StockMaximo));
        _stockMinimoText = CrearTextBox(130, nameof(StockArticulo.StockMinimo));
        _localizacionText = CrearTextBox(360, nameof(StockArticulo.Localizacion));

        // These buttons open the article and warehouse lookup dialogs; SetEditingUi enables them
        // only while editing, and the handlers also return early outside editing.
        _lookupArticuloButton = new Button { Content = "...", Width = 30, Height = 28, Margin = new Thickness(4, 0, 0, 0) };
        _lookupAlmacenButton = new Button { Content = "...", Width = 30, Height = 28, Margin = new Thickness(4, 0, 0, 0) };
        _lookupArticuloButton.Click += async (_, _) => await AbrirLookupArticuloAsync();
        _lookupAlmacenButton.Click += async (_, _) => await AbrirLookupAlmacenAsync();

        _avisoMinimosText = new TextBlock { Foreground = Brushes.Red, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // Text and visibility both come from the view model, so the red warning shows only while
        // BajoMinimos is true and displays BajoMinimosText.
        _avisoMinimosText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(StocksViewModel.BajoMinimosText)));
        _avisoMinimosText.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(StocksViewModel.BajoMinimos)));

        Content = CrearContenido();
        Opened += StocksWindow_Opened;
    }

    /// <summary>
    /// Data is loaded before BuildGrid so the grid's ItemsSource is the populated Rows, and before
    /// wiring so the toolbar receives the view model's search fields.
    /// </summary>
    private async void StocksWindow_Opened(object? sender, EventArgs e)
    {
        await _viewModel.InitializeAsync();
        BuildGrid();
        ConectarToolbarDirecta();
        SincronizarSeleccionGrid();
        SetEditingUi(false);
        // Applies browse mode a second time 150 ms later on the UI thread, overriding any editing
        // state set on the toolbar or boxes in that interval.
        DispatcherTimer.RunOnce(() =>
        {
            SetEditingUi(false);
        }, TimeSpan.FromMilliseconds(150));
    }

    private Control CrearContenido()
    {
        // LastChildFill lets the tab control, added after the toolbar docked on top, take all
        // remaining space.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);

        // Tab order matters: index 0 is the grid and index 1 is the General form, and other
        // methods switch tabs by these indexes.
        _tabs.Items.Add(new TabItem
        {
            Header = LanguageService.T("Stocks.Tab.Seleccion", "Selección"),
            Content = _grid
        });

        _tabs.Items.Add(new TabItem
        {
            Header = LanguageService.T("Stocks.Tab.Generales", "Generales"),
            Content = new ScrollViewer
            {
                Content = CrearGeneralTab(),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        });

        _tabs.SelectedIndex = 0;
        root.Children.Add(_tabs);
        return root;
    }

    private DataGrid CrearGridSeleccion()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };

        grid.SelectionChanged += (_, _) =>
        {
            // While editing, selection changes (including those caused by rebinding ItemsSource)
            // must not replace the record being edited in the view model.
            if (_viewModel.IsEditing)
            {
                return;
            }

            // The pattern match skips null, so clearing the grid's source never clears
            // SelectedStock in the view model.
            if (grid.SelectedItem is StockArticulo selected)
            {
                _viewModel.SelectedStock = selected;
            }
        };
        grid.DoubleTapped += (_, _) =>
        {
            // Double-tapping a row opens the General tab showing the record that the click just
            // selected.
            _tabs.SelectedIndex = 1;
        };
        return grid;
    }

    private Control CrearGeneralTab()
    {
        var stack = new StackPanel { Margin = new Thickness(16), Spacing = 10 };

        stack.Children.Add(CrearLookupRow(
            LanguageService.T("Stocks.Label.CodArticulo", "Cod. Artículo:"),
            _codArticuloText,
            _lookupArticuloButton,
            _descripcionArticuloText));

        stack.Children.Add(CrearLookupRow(
            LanguageService.T("Stocks.Label.CodAlmacen", "Cod. Almacén:"),
            _codAlmacenText,
            _lookupAlmacenButton,
            _descripcionAlmacenText));

        stack.Children.Add(CrearTwoColumnsRow(
            CrearCampo(LanguageService.T("Stocks.Label.StockActual", "Stock Actual:"), _stockActualText, 130),
            CrearCampo(LanguageService.T("Stocks.Label.PrevisionCompras", "Previsión Compras:"), _previsionComprasText, 130)));

        stack.Children.Add(CrearTwoColumnsRow(
            CrearCampo(LanguageService.T("Stocks.Label.StockMaximo", "Stock Máximo:"), _stockMaximoText, 130),
            CrearCampo(LanguageService.T("Stocks.Label.PrevisionVentas", "Previsión Ventas:"), _previsionVentasText, 130)));

        stack.Children.Add(CrearTwoColumnsRow(
            CrearCampo(LanguageService.T("Stocks.Label.StockMinimo", "Stock Mínimo:"), _stockMinimoText, 130),
            _avisoMinimosText));

        stack.Children.Add(CrearCampo(
            LanguageService.T("Stocks.Label.Localizacion", "Localización:"),
            _localizacionText,
            110));

        return stack;
    }

    /// <summary>
    /// Label is fixed at 110 wide so code boxes line up across lookup rows; items sit in order
    /// label, code, button, description.
    /// </summary>
    private static Control CrearLookupRow(string label, TextBox code, Button button, TextBox description)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Width = 110,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(code);
        panel.Children.Add(button);
        panel.Children.Add(description);
        return panel;
    }

    /// <summary>
    /// Localizacion passes 110 so its box aligns with the lookup rows, while the two-column rows
    /// keep the default 130.
    /// </summary>
    private static Control CrearCampo(string label, TextBox editor, double labelWidth = 130)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Width = labelWidth,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(editor);
        return panel;
    }

    private static Control CrearTwoColumnsRow(Control left, Control right)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 28 };
        panel.Children.Add(left);
        panel.Children.Add(right);
        return panel;
    }

    private TextBox CrearTextBox(double width, string bindingPath, bool readOnlyAlways = false)
    {
        // All boxes start read-only; the Tag only records the intended kind, since SetEditingUi
        // toggles boxes from its own explicit list.
        var box = new TextBox
        {
            Width = width,
            IsReadOnly = true,
            Tag = readOnlyAlways ? "readonly" : "editable"
        };
        // TwoWay means typing in a box writes straight into the view model property without a
        // separate save step.
        box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(bindingPath) { Mode = Avalonia.Data.BindingMode.TwoWay });
        return box;
    }

    private void BuildGrid()
    {
        // Columns are cleared first so a second call rebuilds rather than duplicates them; every
        // column binds OneWay, matching the read-only grid.
        _grid.Columns.Clear();
        _grid.ItemsSource = _viewModel.Rows;

        AddGridColumn(LanguageService.T("Stocks.Grid.CodArticulo", "Cod. Artículo"), nameof(StockArticulo.CodArticulo), 130);
        AddGridColumn(LanguageService.T("Stocks.Grid.CodAlmacen", "Cod. Almacén"), nameof(StockArticulo.CodAlmacen), 120);
        AddGridColumn(LanguageService.T("Stocks.Grid.StockActual", "Stock Actual"), nameof(StockArticulo.StockActual), 120);
        AddGridColumn(LanguageService.T("Stocks.Grid.StockMinimo", "Stock Mínimo"), nameof(StockArticulo.StockMinimo), 120);
        AddGridColumn(LanguageService.T("Stocks.Grid.StockMaximo", "Stock Máximo"), nameof(StockArticulo.StockMaximo), 120);
        AddGridColumn(LanguageService.T("Stocks.Grid.PrevisionCompras", "Prev. Compras"), nameof(StockArticulo.PrevisionCompras), 130);
        AddGridColumn(LanguageService.T("Stocks.Grid.PrevisionVentas", "Prev. Ventas"), nameof(StockArticulo.PrevisionVentas), 130);
        AddGridColumn(LanguageService.T("Stocks.Grid.Localizacion", "Localización"), nameof(StockArticulo.Localizacion), 220);
    }

    private void AddGridColumn(string header, string path, double width)
    {
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Width = new DataGridLength(width),
            Binding = new Avalonia.Data.Binding(path) { Mode = Avalonia.Data.BindingMode.OneWay }
        });
    }

    private void ConectarToolbarDirecta()
    {
        if (_toolbarWired)
        {
            return;
        }

        _toolbarWired = true;
        _toolbar.PrepararUsoDirecto();
        // The search field list is copied into an array and the toolbar's combo starts on the view
        // model's current field.
        _toolbar.SetCamposBusqueda(_viewModel.SearchFields.ToArray());
        _toolbar.CampoBusqueda.SelectedItem = _viewModel.SelectedSearchField;

        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => Editar();
        _toolbar.EliminarButton.Click += async (_, _) => await EliminarAsync();
        // Print only sets a status message; no printing happens.
        _toolbar.ImprimirButton.Click += (_, _) => _viewModel.StatusMessage = LanguageService.T("Stocks.Status.ImprimirPendiente", "Imprimir pendiente");
        _toolbar.RefrescarButton.Click += async (_, _) => await RecargarAsync();
        _toolbar.BuscarButton.Click += (_, _) => Buscar();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        _toolbar.AceptarButton.Click += async (_, _) => await AceptarAsync();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        // Each navigation button moves the view model's current record, then pushes that record
        // back into the grid selection and scrolls to it.
        _toolbar.PrimeroButton.Click += (_, _) =>
        {
            _viewModel.First();
            SincronizarSeleccionGrid();
        };
        _toolbar.AnteriorButton.Click += (_, _) =>
        {
            _viewModel.Previous();
            SincronizarSeleccionGrid();
        };
        _toolbar.SiguienteButton.Click += (_, _) =>
        {
            _viewModel.Next();
            SincronizarSeleccionGrid();
        };
        _toolbar.UltimoButton.Click += (_, _) =>
        {
            _viewModel.Last();
            SincronizarSeleccionGrid();
        };
    }

    private void Nuevo()
    {
        // The view model creates the blank record; after refreshing, editing starts and focus goes
        // to the article code on the General tab.
        _viewModel.New();
        RefrescarGridDesdeViewModel();
        SetEditingUi(true);
        _tabs.SelectedIndex = 1;
        _codArticuloText.Focus();
    }

    private void Editar()
    {
        // Edit may not enter editing (for example, with no record selected), so the UI follows
        // IsEditing and switches tabs only when editing actually began.
        _viewModel.Edit();
        SetEditingUi(_viewModel.IsEditing);
        if (_viewModel.IsEditing)
        {
            _tabs.SelectedIndex = 1;
        }
    }

    private async Task EliminarAsync()
    {
        await _viewModel.DeleteAsync();
        RefrescarGridDesdeViewModel();
        SetEditingUi(false);
    }

    private async Task AceptarAsync()
    {
        // If the view model stays in editing after accept, such as when it rejects the data, the
        // form remains editable because the UI follows IsEditing.
        await _viewModel.AcceptAsync();
        RefrescarGridDesdeViewModel();
        SetEditingUi(_viewModel.IsEditing);
    }

    private void Cancelar()
    {
        _viewModel.Cancel();
        RefrescarGridDesdeViewModel();
        SetEditingUi(false);
    }

    private void Buscar()
    {
        // The search field is passed as its string form, or null when nothing is selected,
        // together with the search text and the extra filter text.
        _viewModel.ApplySearch(_toolbar.CampoBusqueda.SelectedItem?.ToString(), _toolbar.BuscarTextBox.Text, _toolbar.FiltroAdicionalTextBox.Text);
        RefrescarGridDesdeViewModel();
        SetEditingUi(false);
    }

    private async Task RecargarAsync()
    {
        await _viewModel.RefreshAsync();
        RefrescarGridDesdeViewModel();
        SetEditingUi(false);
    }

    private void RefrescarGridDesdeViewModel()
    {
        // Setting null first forces the grid to re-read Rows; assigning the same collection
        // instance again would not count as a change and would not refresh.
        _grid.ItemsSource = null;
        _grid.ItemsSource = _viewModel.Rows;
        SincronizarSeleccionGrid();
    }

    private void SincronizarSeleccionGrid()
    {
        // Reassigning the same Rows is harmless here; setting SelectedItem raises
        // SelectionChanged, which writes the same item back unless editing.
        _grid.ItemsSource = _viewModel.Rows;
        _grid.SelectedItem = _viewModel.SelectedStock;
        if (_viewModel.SelectedStock is not null)
        {
            // Scrolling is skipped when there is no current record, since there is nothing to
            // bring into view.
            _grid.ScrollIntoView(_viewModel.SelectedStock, null);
        }
    }

    private void SetEditingUi(bool editing)
    {
        _toolbar.SetEditing(editing);
        // The grid is disabled while editing so the user cannot move to another row with unsaved
        // changes in the form.
        _grid.IsEnabled = !editing;
        TextBox[] editables =
        {
            _codArticuloText,
            _codAlmacenText,
            _stockActualText,
            _previsionComprasText,
            _previsionVentasText,
            _stockMaximoText,
            _stockMinimoText,
            _localizacionText
        };

        foreach (var box in editables)
        {
            box.IsReadOnly = !editing;
        }

        // Description boxes stay read-only in both modes; their text only changes through the
        // lookup callbacks.
        _descripcionArticuloText.IsReadOnly = true;
        _descripcionAlmacenText.IsReadOnly = true;
        _lookupArticuloButton.IsEnabled = editing;
        _lookupAlmacenButton.IsEnabled = editing;
    }

    private async Task AbrirLookupArticuloAsync()
    {
        // Guards the click even if the button is enabled, so lookups only run while editing a
        // record.
        if (!_viewModel.IsEditing)
        {
            return;
        }

        // Opens the generic lookup on Articulos with the current article code as its initial
        // value; the callback receives the chosen row and passes its code and description to the
        // view model.
        var lookup = new GenericLookupWindow(
            "Articulos",
            "CodArticulo",
            "Descripcion",
            "Artículos",
            true,
            row => _viewModel.SetArticuloDesdeLookup(row.GetString("CodArticulo"), row.GetString("Descripcion")),
            _viewModel.CodArticulo);

        // Awaiting keeps this window blocked until the lookup closes, so the callback has run
        // before control returns.
        await lookup.ShowDialog(this);
    }

    private async Task AbrirLookupAlmacenAsync()
    {
        if (!_viewModel.IsEditing)
        {
            return;
        }

        // Same pattern for warehouses: seeded with the current warehouse code, with the selection
        // written back through SetAlmacenDesdeLookup.
        var lookup = new GenericLookupWindow(
            "Almacenes",
            "CodAlmacen",
            "Descripcion",
            "Almacenes",
            true,
            row => _viewModel.SetAlmacenDesdeLookup(row.GetString("CodAlmacen"), row.GetString("Descripcion")),
            _viewModel.CodAlmacen);

        await lookup.ShowDialog(this);
    }

    private async Task MostrarAvisoAsync(string message)
    {
        // A fixed-size, non-resizable dialog centered on this window; the 460 text width fits
        // inside the 520 window minus the 18 margins.
        var dialog = new Window { Title = LanguageService.T("Common.Notice", "Aviso"), Width = 520, Height = 180, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Width = 460 });
        var button = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), Width = 110, HorizontalAlignment = HorizontalAlignment.Right };
        // The single button closes the dialog, which completes the await on ShowDialog below.
        button.Click += (_, _) => dialog.Close();
        panel.Children.Add(button);
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }
}
