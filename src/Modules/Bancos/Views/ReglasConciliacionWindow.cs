/*
 * Keeps the bank reconciliation rules in a grid with a detail form below it, reading and saving
 * them through AccessConciliacionBancariaRepository. The constructor builds the layout and puts
 * off the first LoadData until the window has opened; LoadData refills the collection bound to the
 * grid and selects the first rule. Nuevo and Editar switch the form into edit mode through
 * SetEditing, which also disables the grid. Aceptar then checks, saves and reloads, while Cancelar
 * puts the selected rule back in the form. The fields _selected, _editing and _isNew carry the
 * state that every toolbar action reads.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using System.Collections.ObjectModel;
using System;
using System.Linq;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// Mantenimiento de las reglas de conciliación bancaria: si el concepto de un movimiento contiene
/// un texto (y, si se indica, es de un tipo de movimiento), se imputa a una cuenta contable, con
/// su centro de coste si lo lleva, y se puede conciliar sola en la conciliación automática.
/// </summary>
public sealed class ReglasConciliacionWindow : Window
{
    /// <summary>
    /// Every control is created in BuildContent, which the constructor calls, so the null-forgiving
    /// initialisers hold by the time any handler runs.
    /// </summary>
    private ErpActionToolbar _toolbar = null!;
    private DataGrid _grid = null!;
    private TextBox _txtPatron = null!;
    private TextBox _txtTipo = null!;
    private LookupBox _lookupCuenta = null!;
    private LookupBox _lookupCentro = null!;
    private CheckBox _chkAutomatico = null!;
    private CheckBox _chkActiva = null!;
    private TextBlock _status = null!;

    private readonly AccessConciliacionBancariaRepository _repository = new();
    /// <summary>
    /// This is the grid's ItemsSource. LoadData clears and refills this same instance rather than
    /// replacing it, so the binding keeps working.
    /// </summary>
    private readonly ObservableCollection<ReglaConciliacion> _reglas = [];

    /// <summary>
    /// The rule shown in the form. It is null after Nuevo or when the list is empty. Aceptar takes
    /// its CodRegla when editing, and Cancelar falls back to it.
    /// </summary>
    private ReglaConciliacion? _selected;
    /// <summary>
    /// True from Nuevo or Editar until Aceptar succeeds or Cancelar runs. While it is set, grid
    /// selection changes are ignored and Eliminar does nothing.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Makes Aceptar send CodRegla 0 instead of the selected rule's code.
    /// </summary>
    private bool _isNew;

    public ReglasConciliacionWindow()
    {
        Title = LanguageService.T("Bancos.Reglas.Titulo", "Reglas de conciliación");
        Width = 900;
        Height = 620;
        MinWidth = 780;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = BuildContent();
        // Loading is posted at background priority after Opened, so the window can appear before
        // the repository query runs. The query still runs on the UI thread.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(LoadData, Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        var root = new DockPanel { LastChildFill = true };

        _toolbar = new ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetEditing(false);
        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => Editar();
        _toolbar.EliminarButton.Click += (_, _) => Eliminar();
        _toolbar.RefrescarButton.Click += (_, _) => LoadData();
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);

        // The grid is read-only with a single selection and a fixed height, and the detail form
        // sits below it. Rows change only through LoadData.
        _grid = new DataGrid
        {
            Margin = new Avalonia.Thickness(10, 6),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _reglas,
            Height = 260
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Reglas.Col.Codigo", "Cod."), Binding = new Binding(nameof(ReglaConciliacion.CodRegla)), Width = new DataGridLength(50) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Reglas.Col.Patron", "Si el concepto contiene..."), Binding = new Binding(nameof(ReglaConciliacion.PatronConcepto)), Width = new DataGridLength(230) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Reglas.Col.Tipo", "Tipo mov."), Binding = new Binding(nameof(ReglaConciliacion.TipoMovimiento)), Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Reglas.Col.Cuenta", "Cuenta"), Binding = new Binding(nameof(ReglaConciliacion.CodCuenta)), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Reglas.Col.Centro", "Centro de coste"), Binding = new Binding(nameof(ReglaConciliacion.CodCentroCoste)), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = LanguageService.T("Bancos.Reglas.Col.Automatico", "Automática"), Binding = new Binding(nameof(ReglaConciliacion.ConciliarAutomatico)), Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = LanguageService.T("Bancos.Reglas.Col.Activa", "Activa"), Binding = new Binding(nameof(ReglaConciliacion.Activa)), Width = new DataGridLength(70) });
        _grid.SelectionChanged += (_, _) =>
        {
            // Ignored while editing, because Select would overwrite the values being typed.
            // SetEditing also disables the grid during that time.
            if (!_editing && _grid.SelectedItem is ReglaConciliacion r)
                Select(r);
        };
        DockPanel.SetDock(_grid, Dock.Top);
        root.Children.Add(_grid);

        // Five rows: pattern, movement type, account, cost centre, and the two check boxes
        // together. Labels go in the Auto column and controls in the star column.
        var panel = new Grid
        {
            Margin = new Avalonia.Thickness(14, 6),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 8
        };

        AddLabel(panel, LanguageService.T("Bancos.Reglas.Patron", "Concepto contiene :"), 0);
        _txtPatron = new TextBox { Width = 320 };
        AddControl(panel, _txtPatron, 0);

        AddLabel(panel, LanguageService.T("Bancos.Reglas.Tipo", "Tipo de movimiento :"), 1);
        _txtTipo = new TextBox { Width = 120 };
        AddControl(panel, _txtTipo, 1);

        AddLabel(panel, LanguageService.T("Bancos.Reglas.Cuenta", "Cuenta :"), 2);
        // The account lookup searches SubCuentas08 by CodCuenta and shows its Titulo. The
        // cost-centre lookup below does the same over CentrosCoste.
        _lookupCuenta = new LookupBox { TableName = "SubCuentas08", KeyField = "CodCuenta", DescriptionField = "Titulo", CodeWidth = 110, DescriptionWidth = 240, ForceEditable = true };
        AddControl(panel, _lookupCuenta, 2);

        AddLabel(panel, LanguageService.T("Bancos.Reglas.Centro", "Centro de coste :"), 3);
        _lookupCentro = new LookupBox { TableName = "CentrosCoste", KeyField = "CodCentroCoste", DescriptionField = "Descripcion", CodeWidth = 80, DescriptionWidth = 240, ForceEditable = true };
        AddControl(panel, _lookupCentro, 3);

        var checks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        _chkAutomatico = new CheckBox { Content = LanguageService.T("Bancos.Reglas.Automatico", "Conciliar automáticamente") };
        _chkActiva = new CheckBox { Content = LanguageService.T("Bancos.Reglas.Activa", "Activa") };
        checks.Children.Add(_chkAutomatico);
        checks.Children.Add(_chkActiva);
        AddControl(panel, checks, 4);

        root.Children.Add(panel);

        _status = new TextBlock { Margin = new Avalonia.Thickness(14, 4, 14, 8), Foreground = Brushes.DarkBlue };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        // Called only once every control exists, because SetEditing touches all of them.
        SetEditing(false);
        return root;
    }

    private void LoadData()
    {
        // Repository errors end in the status line instead of propagating. The list is cleared
        // first, so a failure can leave the grid empty or partly filled.
        try
        {
            _reglas.Clear();
            foreach (var regla in _repository.ObtenerReglas())
                _reglas.Add(regla);
            // Selects the first rule, or clears the form through Select(null) when there is none.
            // After a save or a delete the selection therefore goes back to the top.
            Select(_reglas.FirstOrDefault());
            Status(LanguageService.T("Bancos.Reglas.Cargadas", "Reglas cargadas") + $": {_reglas.Count}");
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Bancos.Reglas.ErrorCargar", "Error cargando reglas") + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// Loads a rule into the form, or blanks the form for null. Setting the grid's SelectedItem to
    /// the same rule does not change the selection, so the SelectionChanged handler does not loop.
    /// </summary>
    private void Select(ReglaConciliacion? r)
    {
        _selected = r;
        if (r == null)
        {
            Limpiar();
            return;
        }

        _grid.SelectedItem = r;
        _txtPatron.Text = r.PatronConcepto;
        _txtTipo.Text = r.TipoMovimiento;
        _lookupCuenta.Code = r.CodCuenta;
        _lookupCentro.Code = r.CodCentroCoste;
        _chkAutomatico.IsChecked = r.ConciliarAutomatico;
        _chkActiva.IsChecked = r.Activa;
    }

    /// <summary>
    /// Defaults for a blank rule: active and not automatic. Both lookups have their code and
    /// description emptied.
    /// </summary>
    private void Limpiar()
    {
        _txtPatron.Text = string.Empty;
        _txtTipo.Text = string.Empty;
        _lookupCuenta.Code = string.Empty;
        _lookupCuenta.Description = string.Empty;
        _lookupCentro.Code = string.Empty;
        _lookupCentro.Description = string.Empty;
        _chkAutomatico.IsChecked = false;
        _chkActiva.IsChecked = true;
    }

    private void Nuevo()
    {
        _isNew = true;
        // With _selected cleared, a later Cancelar falls back to the first rule in the list.
        _selected = null;
        Limpiar();
        SetEditing(true);
        _txtPatron.Focus();
        Status(LanguageService.T("Bancos.Reglas.Nueva", "Nueva regla."));
    }

    private void Editar()
    {
        // Without a selected rule there is nothing to edit, so the form stays read-only and only
        // the status line changes.
        if (_selected == null)
        {
            Status(LanguageService.T("Bancos.Reglas.SeleccionaEditar", "Selecciona una regla para modificar."), true);
            return;
        }

        _isNew = false;
        SetEditing(true);
    }

    private void Aceptar()
    {
        // Guards against the Aceptar button being used outside edit mode.
        if (!_editing)
            return;

        try
        {
            // Builds a new object instead of changing _selected, so the grid row stays as it was
            // if the checks or the save fail. Since SetEditing(false) runs only after a successful
            // save, edit mode stays on after an error and the user can correct the form.
            var regla = new ReglaConciliacion
            {
                CodRegla = _isNew ? 0 : _selected?.CodRegla ?? 0,
                PatronConcepto = _txtPatron.Text?.Trim() ?? string.Empty,
                TipoMovimiento = _txtTipo.Text?.Trim() ?? string.Empty,
                CodCuenta = _lookupCuenta.Code?.Trim() ?? string.Empty,
                CodCentroCoste = _lookupCentro.Code?.Trim() ?? string.Empty,
                ConciliarAutomatico = _chkAutomatico.IsChecked == true,
                Activa = _chkActiva.IsChecked == true
            };

            // Un patrón vacío lo cumpliría cualquier concepto.
            if (string.IsNullOrWhiteSpace(regla.PatronConcepto))
                throw new InvalidOperationException(LanguageService.T("Bancos.Reglas.FaltaPatron", "Indica el texto que debe contener el concepto."));
            // The account is required, but the movement type and the cost centre may be left
            // empty.
            if (string.IsNullOrWhiteSpace(regla.CodCuenta))
                throw new InvalidOperationException(LanguageService.T("Bancos.Reglas.FaltaCuenta", "Indica la cuenta a la que se imputa el movimiento."));

            // The following LoadData replaces every item, so the selection ends on the first rule,
            // not on the one just saved.
            _repository.GuardarRegla(regla);
            SetEditing(false);
            LoadData();
            Status(LanguageService.T("Bancos.Reglas.Guardada", "Regla guardada."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Drops the form's changes by loading _selected back into it. After Nuevo it loads the first
    /// rule, or an empty form when there are no rules.
    /// </summary>
    private void Cancelar()
    {
        SetEditing(false);
        Select(_selected ?? _reglas.FirstOrDefault());
    }

    private void Eliminar()
    {
        // Does nothing while editing or with no rule selected. Otherwise it deletes by CodRegla
        // and reloads the list.
        if (_editing || _selected == null)
            return;

        try
        {
            _repository.EliminarRegla(_selected.CodRegla);
            LoadData();
            Status(LanguageService.T("Bancos.Reglas.Eliminada", "Regla eliminada."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// The only place that switches edit mode. It makes the text boxes read-only, disables the
    /// lookups and check boxes, and enables the grid only outside editing, so the selected rule
    /// cannot change in the middle of an edit.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _editing = editing;
        _toolbar.SetEditing(editing);
        _txtPatron.IsReadOnly = !editing;
        _txtTipo.IsReadOnly = !editing;
        _lookupCuenta.IsEnabled = editing;
        _lookupCentro.IsEnabled = editing;
        _chkAutomatico.IsEnabled = editing;
        _chkActiva.IsEnabled = editing;
        _grid.IsEnabled = !editing;
    }

    /// <summary>
    /// Labels always go in column 0 of the given row, centred vertically.
    /// </summary>
    private static void AddLabel(Grid grid, string text, int row)
    {
        var c = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(c, row);
        Grid.SetColumn(c, 0);
        grid.Children.Add(c);
    }

    /// <summary>
    /// Controls go in column 1 and are left-aligned, so the fixed widths set on them are kept
    /// instead of stretching.
    /// </summary>
    private static void AddControl(Grid grid, Control control, int row)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
    }

    /// <summary>
    /// A single status line, overwritten on each call: dark red for errors, dark blue otherwise.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
