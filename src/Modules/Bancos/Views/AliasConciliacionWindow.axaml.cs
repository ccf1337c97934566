/*
 * Lists the bank reconciliation aliases in a read-only grid and lets the user create, edit, delete
 * and search them in an edit panel below it. Opening the window posts LoadData, which refills the
 * observable collection bound to the grid and shows the first alias through Select. Nuevo and
 * Editar switch the window into edit mode through SetEditing. Aceptar then builds a fresh
 * AliasConciliacion from the controls, validates it, saves it through the repository and reloads.
 * The fields _selected, _editing and _isNew carry the state between these handlers.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Data.Converters;
using System.Globalization;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Shared.Controls;
using System.Collections.ObjectModel;
using System;
using System.Linq;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// Mantenimiento de los alias de conciliación bancaria: textos del concepto de un movimiento
/// que identifican a un cliente o proveedor.
/// </summary>
public sealed class AliasConciliacionWindow : Window
{
    /// <summary>
    /// These controls are created in BuildContent, which the constructor runs before anything else
    /// touches them.
    /// </summary>
    private ErpActionToolbar _toolbar = null!;
    private DataGrid _grid = null!;
    private TextBox _txtPatron = null!;
    private RadioButton _radioCliente = null!;
    private RadioButton _radioProveedor = null!;
    private LookupBox _lookupTercero = null!;
    private CheckBox _chkActiva = null!;
    private TextBlock _status = null!;

    private readonly AccessConciliacionBancariaRepository _repository = new();
    /// <summary>
    /// This is the grid's ItemsSource. LoadData clears and refills this same instance so the grid
    /// follows the changes without being rebound.
    /// </summary>
    private readonly ObservableCollection<AliasConciliacion> _alias = [];

    /// <summary>
    /// This is the alias shown in the panel. It is null after Nuevo or when the list is empty, and
    /// Aceptar and Cancelar read it.
    /// </summary>
    private AliasConciliacion? _selected;
    /// <summary>
    /// This flag is true from Nuevo or Editar until a successful Aceptar or a Cancelar. It blocks
    /// grid-driven selection, a second Aceptar outside edit mode, and Eliminar.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// When true, Aceptar sends CodAlias 0 instead of the selected alias's code.
    /// </summary>
    private bool _isNew;

    public AliasConciliacionWindow()
    {
        Title = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Titulo", "Alias de Proveedores/Clientes para Conciliación");
        Width = 900;
        Height = 620;
        MinWidth = 780;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = BuildContent();
        // The load is posted at Background priority, so the window is laid out and shown before
        // the repository query runs on the UI thread.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(LoadData, Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        var root = new DockPanel { LastChildFill = true };

        _toolbar = new ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetEditing(false);
        WireToolbar();
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);

        _grid = new DataGrid
        {
            Margin = new Avalonia.Thickness(10, 6),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _alias,
            Height = 260
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Col.Codigo", "Cod."), Binding = new Binding(nameof(AliasConciliacion.CodAlias)), Width = new DataGridLength(50) });
        _grid.Columns.Add(new DataGridTextColumn { Header = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Col.Patron", "Si el concepto contiene..."), Binding = new Binding(nameof(AliasConciliacion.PatronConcepto)), Width = new DataGridLength(230) });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Col.Tipo", "Tipo"),
            Binding = new Binding(nameof(AliasConciliacion.EsCliente))
            {
                Converter = EsClienteATextoConverter.Instance,
                Mode = BindingMode.OneWay
            },
            Width = new DataGridLength(90)
        });
        _grid.Columns.Add(new DataGridTextColumn { Header = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Col.Tercero", "Es el tercero..."), Binding = new Binding(nameof(AliasConciliacion.NombreTercero)), Width = new DataGridLength(220) });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Col.Activo", "Activo"), Binding = new Binding(nameof(AliasConciliacion.Activa)), Width = new DataGridLength(70) });
        // Select sets _grid.SelectedItem itself, which can raise this event once more for the same
        // item. The second assignment changes nothing, so the loop stops there.
        _grid.SelectionChanged += (_, _) =>
        {
            if (!_editing && _grid.SelectedItem is AliasConciliacion a)
                Select(a);
        };
        DockPanel.SetDock(_grid, Dock.Top);
        root.Children.Add(_grid);

        var note = new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Aviso", "Los alias se crean solos al conciliar a mano un movimiento sin coincidencia automática, con " +
                   "\"Buscar factura existente\", en la pantalla de Conciliación Bancaria -- para que el banco no tenga que " +
                   "usar el nombre fiscal del tercero. Estos datos no se duplican en ningún otro sitio."),
            Margin = new Avalonia.Thickness(14, 0, 14, 6),
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyle.Italic,
            Foreground = Brushes.Gray
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var panel = new Grid
        {
            Margin = new Avalonia.Thickness(14, 6),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 8
        };

        AddLabel(panel, SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Patron", "Concepto contiene :"), 0, 0);
        _txtPatron = new TextBox { Width = 320 };
        AddControl(panel, _txtPatron, 0, 1);

        AddLabel(panel, SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Tipo", "Es un :"), 1, 0);
        var tipoPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        _radioCliente = new RadioButton { Content = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Conciliacion.Cliente", "Cliente"), GroupName = "AliasTercero" };
        _radioProveedor = new RadioButton { Content = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Conciliacion.Proveedor", "Proveedor"), GroupName = "AliasTercero", IsChecked = true };
        tipoPanel.Children.Add(_radioCliente);
        tipoPanel.Children.Add(_radioProveedor);
        AddControl(panel, tipoPanel, 1, 1);

        AddLabel(panel, SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Tercero", "Tercero :"), 2, 0);
        _lookupTercero = new LookupBox
        {
            CodeWidth = 90,
            DescriptionWidth = 220,
            ForceEditable = true
        };
        // Called once before display so the lookup matches the default Proveedor radio. Each radio
        // handler calls it again, and the call is idempotent, so both firing on one toggle is
        // harmless.
        ConfigurarLookupTercero();
        _radioCliente.IsCheckedChanged += (_, _) => ConfigurarLookupTercero();
        _radioProveedor.IsCheckedChanged += (_, _) => ConfigurarLookupTercero();
        AddControl(panel, _lookupTercero, 2, 1);

        _chkActiva = new CheckBox { Content = SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Activo", "Activo") };
        Grid.SetRow(_chkActiva, 2);
        Grid.SetColumn(_chkActiva, 3);
        panel.Children.Add(_chkActiva);

        root.Children.Add(panel);

        _status = new TextBlock
        {
            Margin = new Avalonia.Thickness(14, 4, 14, 8),
            Foreground = Brushes.DarkBlue
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        // This runs last because SetEditing touches every editor control, so all of them must
        // already exist.
        SetEditing(false);
        return root;
    }

    /// <summary>
    /// Points the lookup at Clientes (CodCliente/Nombre) when the Cliente radio is checked. In any
    /// other state, including an unset IsChecked, it points at Proveedores
    /// (CodProveedor/NombreFiscal).
    /// </summary>
    private void ConfigurarLookupTercero()
    {
        if (_radioCliente.IsChecked == true)
        {
            _lookupTercero.TableName = "Clientes";
            _lookupTercero.KeyField = "CodCliente";
            _lookupTercero.DescriptionField = "Nombre";
        }
        else
        {
            _lookupTercero.TableName = "Proveedores";
            _lookupTercero.KeyField = "CodProveedor";
            _lookupTercero.DescriptionField = "NombreFiscal";
        }
    }

    private void WireToolbar()
    {
        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => Editar();
        _toolbar.EliminarButton.Click += (_, _) => Eliminar();
        _toolbar.RefrescarButton.Click += (_, _) => LoadData();
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        _toolbar.BuscarButton.Click += (_, _) => BuscarLocal();
    }

    /// <summary>
    /// This runs at open, on Refrescar, and after each save or delete. In every case the selection
    /// goes back to the first alias. If the repository throws, the collection keeps whatever was
    /// added before the error and the message shows in red.
    /// </summary>
    private void LoadData()
    {
        try
        {
            _alias.Clear();
            foreach (var aliasItem in _repository.ObtenerAlias())
            {
                _alias.Add(aliasItem);
            }

            // An empty list gives null here, which makes Select clear the panel.
            Select(_alias.FirstOrDefault());
            Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Cargados", "Alias cargados") + $": {_alias.Count}");
        }
        catch (Exception ex)
        {
            Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.ErrorCargar", "Error cargando alias") + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// Copies one alias into the panel, or clears the panel for null. A null leaves the grid's own
    /// selection as it was.
    /// </summary>
    private void Select(AliasConciliacion? a)
    {
        _selected = a;
        if (a == null)
        {
            Limpiar();
            return;
        }

        _grid.SelectedItem = a;
        _txtPatron.Text = a.PatronConcepto;
        _radioCliente.IsChecked = a.EsCliente;
        _radioProveedor.IsChecked = !a.EsCliente;
        // The lookup is reconfigured before Code is assigned, so the code is read against the
        // table that matches EsCliente.
        ConfigurarLookupTercero();
        _lookupTercero.Code = a.CodTercero;
        _lookupTercero.Description = a.NombreTercero;
        _chkActiva.IsChecked = a.Activa;
    }

    /// <summary>
    /// These are the defaults for a blank alias: empty pattern, Proveedor, no third party, active.
    /// </summary>
    private void Limpiar()
    {
        _txtPatron.Text = string.Empty;
        _radioProveedor.IsChecked = true;
        ConfigurarLookupTercero();
        _lookupTercero.Code = string.Empty;
        _lookupTercero.Description = string.Empty;
        _chkActiva.IsChecked = true;
    }

    private void Nuevo()
    {
        _isNew = true;
        // _selected is cleared so that Cancelar falls back to the first alias rather than the one
        // that was shown before.
        _selected = null;
        Limpiar();
        SetEditing(true);
        _txtPatron.Focus();
        Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Nuevo", "Nuevo alias."));
    }

    private void Editar()
    {
        if (_selected == null)
        {
            Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.SeleccionaEditar", "Selecciona un alias para modificar."), true);
            return;
        }

        _isNew = false;
        SetEditing(true);
    }

    /// <summary>
    /// Saves the panel contents. The values are trimmed, so a pattern of "  " becomes "" and is
    /// rejected. Validation throws, and the catch below shows the message while edit mode stays on.
    /// </summary>
    private void Aceptar()
    {
        if (!_editing)
            return;

        try
        {
            var alias = new AliasConciliacion
            {
                CodAlias = _isNew ? 0 : _selected?.CodAlias ?? 0,
                PatronConcepto = _txtPatron.Text?.Trim() ?? string.Empty,
                EsCliente = _radioCliente.IsChecked == true,
                CodTercero = _lookupTercero.Code?.Trim() ?? string.Empty,
                NombreTercero = _lookupTercero.Description?.Trim() ?? string.Empty,
                Activa = _chkActiva.IsChecked == true
            };

            if (string.IsNullOrWhiteSpace(alias.PatronConcepto))
                throw new InvalidOperationException(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.FaltaPatron", "Indica el texto que debe contener el concepto."));
            if (string.IsNullOrWhiteSpace(alias.CodTercero))
                throw new InvalidOperationException(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.FaltaTercero", "Indica el Cliente o Proveedor de este alias."));

            _repository.GuardarAlias(alias);
            // Edit mode ends only after GuardarAlias returns. If it throws, the user stays in edit
            // mode with the panel as typed.
            SetEditing(false);
            LoadData();
            Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Guardado", "Alias guardado."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Edits live only in the controls, so reselecting the unchanged _selected object restores its
    /// stored values. After Nuevo it shows the first alias instead.
    /// </summary>
    private void Cancelar()
    {
        SetEditing(false);
        Select(_selected ?? _alias.FirstOrDefault());
    }

    /// <summary>
    /// Nothing happens while editing or with no selection. The deletion runs without confirmation,
    /// and the reload then selects the first alias.
    /// </summary>
    private void Eliminar()
    {
        if (_editing || _selected == null)
            return;

        try
        {
            _repository.EliminarAlias(_selected.CodAlias);
            LoadData();
            Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.Eliminado", "Alias eliminado."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Searches only the loaded list, never the repository. It selects the first alias whose
    /// pattern or third-party name contains the filter, ignoring case. For example, "agua" finds a
    /// pattern of "PAGO AGUA". A blank filter returns to the first alias.
    /// </summary>
    private void BuscarLocal()
    {
        var filtro = _toolbar.BuscarTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(filtro))
        {
            Select(_alias.FirstOrDefault());
            return;
        }

        var encontrado = _alias.FirstOrDefault(a =>
            a.PatronConcepto.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            a.NombreTercero.Contains(filtro, StringComparison.OrdinalIgnoreCase));

        if (encontrado != null)
            Select(encontrado);
        else
            Status(SolvaDor.Shared.I18n.LanguageService.T("Bancos.Alias.NoEncontrado", "No se ha encontrado ningún alias."), true);
    }

    /// <summary>
    /// Edit mode unlocks the panel and disables the grid, and leaving it does the reverse. This
    /// keeps the selection from changing underneath an edit.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _editing = editing;
        _toolbar.SetEditing(editing);
        _txtPatron.IsReadOnly = !editing;
        _radioCliente.IsEnabled = editing;
        _radioProveedor.IsEnabled = editing;
        _lookupTercero.IsEnabled = editing;
        _chkActiva.IsEnabled = editing;
        _grid.IsEnabled = !editing;
    }

    private static void AddLabel(Grid grid, string text, int row, int column)
    {
        var c = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(c, row);
        Grid.SetColumn(c, column);
        grid.Children.Add(c);
    }

    /// <summary>
    /// Left alignment keeps the controls at their set widths instead of stretching across the
    /// column.
    /// </summary>
    private static void AddControl(Grid grid, Control control, int row, int column)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Each message replaces the previous one. Errors show in dark red and everything else in dark
    /// blue.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}

/// <summary>Muestra True como "Cliente" y cualquier otro valor como "Proveedor" en la columna.</summary>
internal sealed class EsClienteATextoConverter : IValueConverter
{
    /// <summary>
    /// This single shared instance is used by the grid's Tipo column binding.
    /// </summary>
    public static readonly EsClienteATextoConverter Instance = new();

    /// <summary>
    /// Only a boxed true gives "Cliente". False, null or any other value gives "Proveedor".
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? SolvaDor.Shared.I18n.LanguageService.T("Bancos.Conciliacion.Cliente", "Cliente") : SolvaDor.Shared.I18n.LanguageService.T("Bancos.Conciliacion.Proveedor", "Proveedor");

    /// <summary>
    /// The column is one-way and the grid is read-only, so there is never a value to convert back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
