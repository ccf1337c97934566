/*
 * Builds, in code, an Avalonia window for editing a generic table. It has an action toolbar on top
 * and two tabs: a read-only selection grid and a "General" tab with one text box per visible
 * column of the current row. The view model holds the rows, the columns, the selected row and the
 * editing flag. Each toolbar handler awaits a view model operation, then rebuilds the grid
 * binding, the field panel and the enabled state from that model. Selection flows both ways: a
 * grid click sets the view model's selected row, which rebuilds the field tab, and the navigation
 * buttons push the view model's selection back into the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SolvaDor.Modules.Tablas.Generic.Models;
using SolvaDor.Modules.Tablas.Generic.ViewModels;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Tablas.Generic.Views;

public partial class GenericTableWindow : Window
{
    private readonly GenericTableViewModel _viewModel;
    private readonly Func<string, string> _t;
    private readonly ErpActionToolbar _toolbar;
    private readonly DataGrid _grid;
    private readonly TabControl _tabs;
    private readonly StackPanel _fieldsPanel;
    /// <summary>
    /// Set once the toolbar click handlers are attached, so a second call to ConectarToolbarDirecta
    /// cannot attach them twice.
    /// </summary>
    private bool _toolbarWired;

    public GenericTableWindow(GenericTableViewModel viewModel, Func<string, string> translate)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _t = translate;
        DataContext = viewModel;
        Title = viewModel.Title;
        // Messages from the view model open a modal dialog. The returned task is discarded, so the
        // raising code does not wait for the user to close it.
        _viewModel.UserMessageRequested += message => _ = MostrarAvisoAsync(message);
        Classes.Add("erp-global-toolbar-applied-v24-barra-unica");
        Classes.Add("erp-global-toolbar-ignored-v24-barra-unica");

        _toolbar = new ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        // The toolbar starts in non-editing mode before any data is loaded.
        _toolbar.SetEditing(false);

        _grid = CrearGridSeleccion();

        _tabs = new TabControl();
        _fieldsPanel = new StackPanel { Margin = new Avalonia.Thickness(12), Spacing = 8 };

        // When the selected row changes outside edit mode, the General tab is rebuilt for the new
        // row. While editing, the existing boxes are left in place so they are not recreated under
        // the user.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(GenericTableViewModel.SelectedGridRow))
            {
                if (_viewModel.IsEditing)
                {
                    return;
                }

                BuildGeneralTab();
            }
        };

        Content = CrearContenido();
        Opened += GenericTableWindow_Opened;
    }

    /// <summary>
    /// The order matters: data and columns must be loaded before the grid columns and field rows
    /// are built from them. The toolbar is wired after loading because it reads SearchFields and
    /// SelectedSearchField.
    /// </summary>
    private async void GenericTableWindow_Opened(object? sender, EventArgs e)
    {
        await _viewModel.InitializeAsync();
        BuildGrid();
        BuildGeneralTab();
        ConectarToolbarDirecta();
        SincronizarSeleccionGrid();
        SetEditingUi(false);

        // The non-editing state is applied again at 150 ms and at 500 ms after opening,
        // overwriting whatever toolbar state exists at those moments.
        DispatcherTimer.RunOnce(() => SetEditingUi(false), TimeSpan.FromMilliseconds(150));
        DispatcherTimer.RunOnce(() => SetEditingUi(false), TimeSpan.FromMilliseconds(500));
    }

    private Control CrearContenido()
    {
        var grid = new DockPanel { LastChildFill = true };

        DockPanel.SetDock(_toolbar, Dock.Top);
        grid.Children.Add(_toolbar);

        _tabs.Items.Add(new TabItem
        {
            Header = TranslateOrText("Tables.Tabs.Selection", "Selección"),
            Content = _grid
        });

        _tabs.Items.Add(new TabItem
        {
            Header = TranslateOrText("Tables.Tabs.General", "Generales"),
            Content = new ScrollViewer { Content = _fieldsPanel }
        });

        // The Selection tab is index 0 and General is index 1. Other handlers switch tabs by these
        // indexes.
        _tabs.SelectedIndex = 0;

        grid.Children.Add(_tabs);
        return grid;
    }

    private DataGrid CrearGridSeleccion()
    {
        var grid = new DataGrid
        {
            Margin = new Avalonia.Thickness(8),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        // Grid selection is ignored while editing. Only GenericTableRow items are passed on, and
        // assigning SelectedGridRow fires the PropertyChanged handler that rebuilds the General
        // tab.
        grid.SelectionChanged += (_, _) =>
        {
            if (_viewModel.IsEditing)
            {
                return;
            }

            if (grid.SelectedItem is GenericTableRow row)
            {
                _viewModel.SelectedGridRow = row;
            }
        };

        // A double tap opens the General tab for the row just selected.
        grid.DoubleTapped += (_, _) =>
        {
            _tabs.SelectedIndex = 1;
        };

        return grid;
    }

    private void ConectarToolbarDirecta()
    {
        if (_toolbarWired)
        {
            return;
        }

        _toolbarWired = true;
        _toolbar.PrepararUsoDirecto();
        // The search field choices are filled only once, because this method returns early after
        // the first call.
        _toolbar.SetCamposBusqueda(_viewModel.SearchFields.ToArray());
        _toolbar.CampoBusqueda.SelectedItem = _viewModel.SelectedSearchField;

        _toolbar.NuevoButton.Click += async (_, _) => await NuevoAsync();
        _toolbar.EditarButton.Click += async (_, _) => await EditarAsync();
        _toolbar.EliminarButton.Click += async (_, _) => await EliminarAsync();
        _toolbar.ImprimirButton.Click += (_, _) => _viewModel.Print();
        _toolbar.RefrescarButton.Click += async (_, _) => await RecargarAsync();
        _toolbar.BuscarButton.Click += async (_, _) => await BuscarAsync();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();

        _toolbar.AceptarButton.Click += async (_, _) => await AceptarAsync();
        _toolbar.CancelarButton.Click += async (_, _) => await CancelarAsync();

        // Each navigation button moves the view model's current row and then mirrors it into the
        // grid. The grid's SelectionChanged then assigns the same row back.
        _toolbar.PrimeroButton.Click += (_, _) => { _viewModel.First(); SincronizarSeleccionGrid(); };
        _toolbar.AnteriorButton.Click += (_, _) => { _viewModel.Previous(); SincronizarSeleccionGrid(); };
        _toolbar.SiguienteButton.Click += (_, _) => { _viewModel.Next(); SincronizarSeleccionGrid(); };
        _toolbar.UltimoButton.Click += (_, _) => { _viewModel.Last(); SincronizarSeleccionGrid(); };
    }

    private async Task NuevoAsync()
    {
        await _viewModel.NewAsync();
        // The grid source is reset after NewAsync so any change to GridRows is shown before the
        // tab switches to General.
        RefrescarGridDesdeViewModel();
        BuildGeneralTab();
        // Uses the flag the view model reports instead of assuming editing began.
        SetEditingUi(_viewModel.IsEditing);
        _tabs.SelectedIndex = 1;
    }

    private async Task EditarAsync()
    {
        await _viewModel.EditAsync();
        BuildGeneralTab();
        SetEditingUi(_viewModel.IsEditing);
        // Switches to General only if EditAsync actually entered edit mode.
        if (_viewModel.IsEditing)
        {
            _tabs.SelectedIndex = 1;
        }
    }

    private async Task EliminarAsync()
    {
        await _viewModel.DeleteAsync();
        RefrescarGridDesdeViewModel();
        BuildGeneralTab();
        // Delete, accept, cancel, search and refresh all end with the toolbar and grid back in
        // non-editing state.
        SetEditingUi(false);
    }

    private async Task AceptarAsync()
    {
        await _viewModel.AcceptAsync();
        RefrescarGridDesdeViewModel();
        BuildGeneralTab();
        SetEditingUi(false);
    }

    private async Task CancelarAsync()
    {
        await _viewModel.CancelAsync();
        RefrescarGridDesdeViewModel();
        BuildGeneralTab();
        SetEditingUi(false);
    }

    private async Task BuscarAsync()
    {
        // The toolbar's search inputs are copied into the view model before LoadAsync, so the load
        // uses them.
        AplicarBusquedaDesdeToolbar();
        await _viewModel.LoadAsync();
        RefrescarGridDesdeViewModel();
        BuildGeneralTab();
        SetEditingUi(false);
    }

    private async Task RecargarAsync()
    {
        await _viewModel.RefreshAsync();
        RefrescarGridDesdeViewModel();
        BuildGeneralTab();
        SetEditingUi(false);
    }

    private void AplicarBusquedaDesdeToolbar()
    {
        // With no field selected this stores null. Empty text boxes are stored as empty strings.
        _viewModel.SelectedSearchField = _toolbar.CampoBusqueda.SelectedItem?.ToString();
        _viewModel.SearchText = _toolbar.BuscarTextBox.Text ?? string.Empty;
        _viewModel.ExtraFilter = _toolbar.FiltroAdicionalTextBox.Text ?? string.Empty;
    }

    private void RefrescarGridDesdeViewModel()
    {
        // Clearing the source first makes the grid drop and re-read its rows even when GridRows is
        // the same collection instance.
        _grid.ItemsSource = null;
        _grid.ItemsSource = _viewModel.GridRows;
        SincronizarSeleccionGrid();
    }

    private void SincronizarSeleccionGrid()
    {
        _grid.ItemsSource = _viewModel.GridRows;
        _grid.SelectedItem = _viewModel.SelectedGridRow;
        if (_viewModel.SelectedGridRow != null)
        {
            _grid.ScrollIntoView(_viewModel.SelectedGridRow, null);
        }
    }

    private void SetEditingUi(bool editing)
    {
        _toolbar.SetEditing(editing);
        // The grid is disabled while editing, so the selection cannot move away from the row being
        // edited.
        _grid.IsEnabled = !editing;
    }

    private void BuildGrid()
    {
        // Existing columns are cleared first, so building again does not duplicate them.
        _grid.Columns.Clear();
        _grid.AutoGenerateColumns = false;
        _grid.ItemsSource = _viewModel.GridRows;

        foreach (var col in _viewModel.Columns.Where(x => x.IsVisible))
        {
            var fieldName = col.FieldName;
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = TranslateOrText(col.HeaderKey, col.FieldName),
                Width = new DataGridLength(col.Width),
                Binding = new Avalonia.Data.Binding($"[{fieldName}]") { Mode = Avalonia.Data.BindingMode.OneWay }
            });
        }
    }

    private void BuildGeneralTab()
    {
        _fieldsPanel.Children.Clear();

        foreach (var col in _viewModel.Columns.Where(x => x.IsVisible))
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock
            {
                Text = TranslateOrText(col.HeaderKey, col.FieldName),
                Width = 180,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });

            var box = new TextBox
            {
                Width = 340,
                IsReadOnly = !_viewModel.IsEditing || col.IsReadOnly || col.IsAutoIncrement
            };
            // The path resolves against the window's DataContext, which is the view model. TwoWay
            // binding writes typed text back into the selected row's field.
            box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding($"SelectedGridRow[{col.FieldName}]") { Mode = Avalonia.Data.BindingMode.TwoWay });
            row.Children.Add(box);

            if (!string.IsNullOrWhiteSpace(col.LookupTableKey))
            {
                var columna = col;

                // Lookup columns shrink the value box to make room for the picker button and the
                // description box on the same line.
                box.Width = 120;

                var lookupButton = new Button
                {
                    Content = "↗",
                    Width = 28,
                    Height = 24,
                    Padding = new Avalonia.Thickness(0),
                    Tag = columna,
                    IsEnabled = _viewModel.IsEditing,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                lookupButton.Click += async (_, _) => await AbrirBuscadorAsync(columna);
                row.Children.Add(lookupButton);

                var descripcionBox = new TextBox
                {
                    Width = 290,
                    IsReadOnly = true,
                    IsTabStop = false,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Text = DescripcionDelCodigo(columna, _viewModel.SelectedGridRow)
                };
                row.Children.Add(descripcionBox);
            }
            _fieldsPanel.Children.Add(row);
        }
    }

    private readonly SolvaDor.Shared.Repositories.GenericAccessLookupRepository _lookupRepository = new();
    /// <summary>
    /// Keys are compared case-insensitively, and entries are kept for as long as the window exists.
    /// </summary>
    private readonly Dictionary<string, string> _cacheDescripciones = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Devuelve la descripción del código que tiene la fila en el campo de la columna,
    /// consultando la tabla lookup. Usa una caché para no consultar en cada pintura.
    /// </summary>
    private string DescripcionDelCodigo(GenericTableColumnDefinition col, GenericTableRow? fila)
    {
        if (fila == null)
        {
            return "";
        }

        var tabla = col.LookupTableKey ?? "";
        // If no lookup value field is set, the column's own field name is used as the key field.
        var campoClave = col.LookupValueField ?? col.FieldName;
        var campoTexto = col.LookupDisplayField ?? "";
        var valor = fila.GetString(col.FieldName).Trim();
        // Returns an empty description without querying when the table, display field or trimmed
        // value is missing.
        if (tabla.Length == 0 || campoTexto.Length == 0 || valor.Length == 0)
        {
            return "";
        }

        // For example, table "Paises", key "CodPais" and value "ES" give the key
        // "Paises|CodPais|ES".
        var claveCache = $"{tabla}|{campoClave}|{valor}";
        if (_cacheDescripciones.TryGetValue(claveCache, out var cacheado))
        {
            return cacheado;
        }

        string resultado;
        try
        {
            resultado = _lookupRepository.ObtenerDescripcion(tabla, campoClave, valor, campoTexto) ?? "";
        }
        catch (Exception)
        {
            // A failed lookup is cached as empty, so the same key is not queried again.
            resultado = "";
        }

        _cacheDescripciones[claveCache] = resultado;
        return resultado;
    }

    private async Task AbrirBuscadorAsync(GenericTableColumnDefinition col)
    {
        var fila = _viewModel.SelectedGridRow;
        if (fila == null)
        {
            _viewModel.StatusMessage = TranslateOrText("Tables.Lookup.SinRegistro", "Selecciona antes un registro.");
            return;
        }

        if (!_viewModel.IsEditing)
        {
            _viewModel.StatusMessage = TranslateOrText("Tables.Lookup.SoloEnEdicion", "Pulsa Editar antes de cambiar el campo.");
            return;
        }

        // The lookup table from the view model's definition, matched by field name ignoring case,
        // takes precedence over the one on the column passed in.
        var definicionColumna = _viewModel.Definition.Columns.FirstOrDefault(c =>
            string.Equals(c.FieldName, col.FieldName, StringComparison.OrdinalIgnoreCase));
        var tablaLookup = definicionColumna?.LookupTableKey ?? col.LookupTableKey ?? "";

        // The resolver receives the field, the lookup table, the value and display fields, and the
        // row's CodPais value. It decides whether the picker may open and which key, text and
        // filter fields it uses. If it may not open, the method returns silently.
        var aperturaBuscador = SolvaDor.Shared.Services.FiltroBuscadorGenerico.Resolver(
            col.FieldName,
            tablaLookup,
            col.LookupValueField,
            col.LookupDisplayField,
            fila.GetString("CodPais"));
        if (!aperturaBuscador.SePuedeAbrir)
        {
            return;
        }
        var campoValor = aperturaBuscador.CampoClave;
        var campoTexto = aperturaBuscador.CampoTexto;
        var campoFiltro = aperturaBuscador.CampoFiltro;
        var valorFiltro = aperturaBuscador.ValorFiltro;

        try
        {
            var lookupWindow = new SolvaDor.Shared.Views.GenericLookupWindow(
                tablaLookup,
                true,
                fila.GetString(col.FieldName),
                elegida =>
                {
                    // The chosen record's key goes into this column. If a text field was resolved,
                    // its value is copied into the row under the same field name.
                    fila[col.FieldName] = elegida.GetString(campoValor);
                    if (campoTexto.Length > 0)
                    {
                        fila[campoTexto] = elegida.GetString(campoTexto);
                    }
                },
                "",
                campoFiltro,
                valorFiltro,
                campoValor,
                campoValor,
                campoTexto);

            await lookupWindow.ShowDialog(this);
            // The tab is rebuilt after the modal closes so the bound values and the description
            // reflect the choice.
            BuildGeneralTab();
        }
        catch (Exception exception)
        {
            // Failures while opening are reported in the status message instead of escaping the
            // click handler.
            _viewModel.StatusMessage = "No se ha podido abrir el buscador: " + exception.Message;
        }
    }

    /// <summary>
    /// Shows a fixed-size modal, centered on this window, with the message and a single button that
    /// closes it.
    /// </summary>
    private async Task MostrarAvisoAsync(string message)
    {
        var dialog = new Window
        {
            Title = TranslateOrText("Common.Warning", "Aviso"),
            Width = 520,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, Width = 460 });
        var button = new Button { Content = TranslateOrText("Common.Accept", "Aceptar"), Width = 110, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        button.Click += (_, _) => dialog.Close();
        panel.Children.Add(button);
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    private string TranslateOrText(string key, string fallback)
    {
        try
        {
            var value = _t(key);
            // A blank translation, or one equal to the key itself, counts as missing. For example,
            // if _t("Tables.Tabs.General") returns that same key, "Generales" is shown.
            return string.IsNullOrWhiteSpace(value) || value == key ? fallback : value;
        }
        catch
        {
            // An exception from the translator also falls back to the given text.
            return fallback;
        }
    }
}
