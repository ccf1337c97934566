/*
 * Maintains the company's own bank accounts: a read-only grid lists them and a form below shows
 * the selected one. The toolbar drives a small state machine. Nuevo or Editar enter editing,
 * Aceptar validates, saves through the repository and reloads, and Cancelar leaves editing and
 * restores a selection. Two flags carry the state. _editing locks the grid and unlocks the form,
 * and _isNew decides whether the subaccount code is editable and is passed to the repository when
 * saving. Data loads only after the window has opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// Mantenimiento de las cuentas bancarias propias de la empresa: subcuenta contable,
/// descripcion, IBAN y si esta activa. Los datos se guardan en la misma tabla de cuentas
/// bancarias que usan Cartera → Efectos y las remesas SEPA.
/// </summary>
public sealed class CuentasBancoPropiasWindow : Window
{
    private readonly AccessConciliacionBancariaRepository _repository = new();
    /// <summary>
    /// Bound as the grid's ItemsSource; LoadData clears and refills it, so the grid updates without
    /// rebinding.
    /// </summary>
    private readonly ObservableCollection<CuentaBancoPropia> _cuentas = new();

    private ErpActionToolbar _toolbar = null!;
    private DataGrid _grid = null!;
    private TextBox _txtDescripcion = null!;
    private LookupBox _lookupCuenta = null!;
    private TextBox _txtIban = null!;
    private CheckBox _chkActiva = null!;
    private TextBlock _status = null!;

    /// <summary>
    /// Account shown in the form. It is null when the list is empty or after Nuevo, and in that
    /// case Cancelar falls back to the first account.
    /// </summary>
    private CuentaBancoPropia? _selected;
    /// <summary>
    /// True from Nuevo/Editar until a successful Aceptar or Cancelar. While set, grid selection is
    /// ignored and Eliminar does nothing.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Set by Nuevo and cleared by Editar. The subaccount lookup is enabled only while both this
    /// flag and editing are on, because that code also identifies the account.
    /// </summary>
    private bool _isNew;

    public CuentasBancoPropiasWindow()
    {
        Title = LanguageService.T("Bancos.CuentasBanco.Titulo", "Cuentas bancarias propias");
        Width = 820;
        Height = 580;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = BuildContent();
        // Posted at background priority after Opened, so the window is shown before the repository
        // query runs.
        Opened += (_, _) => Dispatcher.UIThread.Post(LoadData, DispatcherPriority.Background);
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
            Margin = new Thickness(10, 6, 10, 6),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _cuentas,
            Height = 240
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CuentasBanco.Col.CodCuenta", "Subcuenta"), Binding = new Avalonia.Data.Binding("CodCuenta"), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CuentasBanco.Col.Descripcion", "Descripción"), Binding = new Avalonia.Data.Binding("Descripcion"), Width = new DataGridLength(230) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CuentasBanco.Col.Iban", "IBAN"), Binding = new Avalonia.Data.Binding("Iban"), Width = new DataGridLength(220) });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = LanguageService.T("Bancos.CuentasBanco.Col.Activa", "Activa"), Binding = new Avalonia.Data.Binding("Activa"), Width = new DataGridLength(70) });
        // Copies the clicked row into the form, except while editing, so values being typed are
        // not overwritten.
        _grid.SelectionChanged += (_, _) =>
        {
            if (_editing)
            {
                return;
            }
            if (_grid.SelectedItem is CuentaBancoPropia c)
            {
                Select(c);
            }
        };
        DockPanel.SetDock(_grid, Dock.Top);
        root.Children.Add(_grid);

        var form = new Grid
        {
            Margin = new Thickness(14, 6, 14, 6),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 8
        };

        AddLabel(form, LanguageService.T("Bancos.CuentasBanco.CodCuenta", "Subcuenta contable (572...) :"), 0, 0);
        // Codes and titles come from SubCuentas08, with KeyPrefix "57". Whether the lookup is
        // enabled is decided only in SetEditing.
        _lookupCuenta = new LookupBox
        {
            TableName = "SubCuentas08",
            KeyField = "CodCuenta",
            DescriptionField = "Titulo",
            CodeWidth = 90,
            DescriptionWidth = 260,
            ForceEditable = true,
            KeyPrefix = "57"
        };
        AddControl(form, _lookupCuenta, 0, 1);

        AddLabel(form, LanguageService.T("Bancos.CuentasBanco.Descripcion", "Descripción :"), 1, 0);
        _txtDescripcion = new TextBox { Width = 380 };
        AddControl(form, _txtDescripcion, 1, 1);

        AddLabel(form, LanguageService.T("Bancos.CuentasBanco.Iban", "IBAN :"), 2, 0);
        _txtIban = new TextBox { Width = 300 };
        AddControl(form, _txtIban, 2, 1);

        _chkActiva = new CheckBox { Content = LanguageService.T("Bancos.CuentasBanco.Activa", "Activa") };
        Grid.SetRow(_chkActiva, 3);
        Grid.SetColumn(_chkActiva, 1);
        form.Children.Add(_chkActiva);

        var hint = new TextBlock
        {
            Text = LanguageService.T("Bancos.CuentasBanco.Hint", "El IBAN, la descripción y si está activa se guardan en la misma tabla de cuentas bancarias que ya usan Cartera → Efectos y las remesas SEPA -- no se duplica ningún dato."),
            Foreground = Brushes.Gray,
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520
        };
        Grid.SetRow(hint, 4);
        Grid.SetColumn(hint, 1);
        form.Children.Add(hint);

        root.Children.Add(form);

        _status = new TextBlock { Margin = new Thickness(14, 4, 14, 8), Foreground = Brushes.DarkBlue };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        // Must run after every control exists, since SetEditing touches all of them; the window
        // starts in browse mode.
        SetEditing(false);
        return root;
    }

    /// <summary>
    /// Each toolbar button maps to one action; BuscarButton searches only the list already loaded.
    /// </summary>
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

    private void LoadData()
    {
        // Refills the list and selects the first account, or clears the form when none come back.
        // After a save or delete, the first row is therefore selected again. Exceptions end up in
        // the status bar, not thrown.
        try
        {
            _cuentas.Clear();
            foreach (CuentaBancoPropia cuenta in _repository.ObtenerCuentasBanco())
            {
                _cuentas.Add(cuenta);
            }
            Select(_cuentas.FirstOrDefault());
            Status(LanguageService.T("Bancos.CuentasBanco.Cargadas", "Cuentas bancarias cargadas") + $": {_cuentas.Count}");
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Bancos.CuentasBanco.ErrorCargar", "Error cargando cuentas bancarias") + ": " + ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Fills the form from the account and syncs the grid's selection; null clears the form
    /// instead. Setting SelectedItem can fire SelectionChanged, which calls back with the same item
    /// and so changes nothing further.
    /// </summary>
    private void Select(CuentaBancoPropia? c)
    {
        _selected = c;
        if (c is null)
        {
            Limpiar();
            return;
        }
        _grid.SelectedItem = c;
        _lookupCuenta.Code = c.CodCuenta;
        _txtDescripcion.Text = c.Descripcion;
        _txtIban.Text = c.Iban;
        _chkActiva.IsChecked = c.Activa;
    }

    /// <summary>
    /// Empties the fields but leaves Activa checked, so a new account defaults to active.
    /// </summary>
    private void Limpiar()
    {
        _lookupCuenta.Code = string.Empty;
        _txtDescripcion.Text = string.Empty;
        _txtIban.Text = string.Empty;
        _chkActiva.IsChecked = true;
    }

    private void Nuevo()
    {
        _isNew = true;
        _selected = null;
        Limpiar();
        SetEditing(true);
        _lookupCuenta.Focus();
        Status(LanguageService.T("Bancos.CuentasBanco.Nueva", "Nueva cuenta bancaria."));
    }

    private void Editar()
    {
        if (_selected is null)
        {
            Status(LanguageService.T("Bancos.CuentasBanco.SeleccionaEditar", "Selecciona una cuenta bancaria para modificar."), isError: true);
            return;
        }
        _isNew = false;
        SetEditing(true);
    }

    private void Aceptar()
    {
        if (!_editing)
        {
            return;
        }
        try
        {
            // The same trimmed subaccount code fills both CodCuentaBanco and CodCuenta. Example:
            // typing " 5720001 " stores "5720001" in both. When editing, the lookup is disabled
            // and still holds the code set by Select.
            string codCuenta = _lookupCuenta.Code?.Trim() ?? string.Empty;
            var c = new CuentaBancoPropia
            {
                CodCuentaBanco = codCuenta,
                Descripcion = _txtDescripcion.Text?.Trim() ?? string.Empty,
                CodCuenta = codCuenta,
                Iban = _txtIban.Text?.Trim() ?? string.Empty,
                Activa = _chkActiva.IsChecked == true
            };
            // Throwing sends the message to the catch below. SetEditing(false) is then skipped, so
            // the form stays in edit mode with the typed values kept.
            if (string.IsNullOrWhiteSpace(c.CodCuentaBanco))
            {
                throw new InvalidOperationException(LanguageService.T("Bancos.CuentasBanco.FaltaSubcuenta", "Indica la subcuenta contable de Bancos (572...)."));
            }
            _repository.GuardarCuentaBanco(c, _isNew);
            // Editing ends before the reload; LoadData then selects the first account, which is
            // not necessarily the one just saved.
            SetEditing(false);
            LoadData();
            Status(LanguageService.T("Bancos.CuentasBanco.Guardada", "Cuenta bancaria guardada."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, isError: true);
        }
    }

    private void Cancelar()
    {
        SetEditing(false);
        // Restores the form from the account selected before editing, or from the first one after
        // a cancelled Nuevo, discarding typed values.
        Select(_selected ?? _cuentas.FirstOrDefault());
    }

    private void Eliminar()
    {
        // Runs only in browse mode with a selection, and there is no confirmation step. The status
        // text tells the user the account is marked inactive rather than removed.
        if (_editing || _selected is null)
        {
            return;
        }
        try
        {
            _repository.EliminarCuentaBanco(_selected.CodCuentaBanco);
            LoadData();
            Status(LanguageService.T("Bancos.CuentasBanco.Eliminada", "Cuenta marcada como inactiva (no se borra el registro bancario, compartido con Efectos/remesas)."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Case-insensitive substring search over the code and description of the loaded accounts; the
    /// first match wins. Example: "572" selects the first account whose code contains 572. An empty
    /// box goes back to the first account.
    /// </summary>
    private void BuscarLocal()
    {
        string text = _toolbar.BuscarTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            Select(_cuentas.FirstOrDefault());
            return;
        }
        CuentaBancoPropia? match = _cuentas.FirstOrDefault(c =>
            c.CodCuentaBanco.Contains(text, StringComparison.OrdinalIgnoreCase)
            || c.Descripcion.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            Select(match);
            return;
        }
        // The selection and form are left unchanged when nothing matches.
        Status(LanguageService.T("Bancos.CuentasBanco.NoEncontrada", "No se ha encontrado ninguna cuenta bancaria."), isError: true);
    }

    /// <summary>
    /// The single place that switches every control between browse and edit mode. The grid is
    /// disabled while editing so the selection cannot move under the form.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _editing = editing;
        _toolbar.SetEditing(editing);
        _lookupCuenta.IsEnabled = editing && _isNew;
        _txtDescripcion.IsReadOnly = !editing;
        _txtIban.IsReadOnly = !editing;
        _chkActiva.IsEnabled = editing;
        _grid.IsEnabled = !editing;
    }

    private static void AddLabel(Grid grid, string text, int row, int column)
    {
        var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, column);
        grid.Children.Add(tb);
    }

    /// <summary>
    /// Left alignment keeps the control at its own width instead of stretching across the star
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
    /// Each call replaces the previous message, shown in dark red for errors and dark blue
    /// otherwise.
    /// </summary>
    private void Status(string message, bool isError = false)
    {
        _status.Text = message;
        _status.Foreground = isError ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
