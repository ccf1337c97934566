/*
 * Lists and maintains the special prices stored for one client or one client group, picked in the
 * header through a lookup dialog. A lookup result fills the read-only code and name boxes and
 * triggers a load on a worker thread into _items, which is the only source of the read-only grid.
 * Toolbar buttons, wired once when the window opens, drive new, edit, delete, local search and row
 * navigation. New and edited prices pass through a modal TarifaWindow; a returned record is
 * stamped with the header's code, origin and name, saved through the repository, then the list is
 * reloaded and the saved row reselected. Deletion does not use the repository: it builds a
 * parameterised DELETE on the Tarifas table from whichever key columns exist, and commits only
 * when exactly one row is affected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Views;

public partial class TarifasGeneralWindow : Window
{
    /// <summary>
    /// Used for loading and saving prices; deletion goes through EliminarTarifaDirecto with its own
    /// connection instead.
    /// </summary>
    private readonly AccessClientePreciosRepository _repository = new();

    /// <summary>
    /// Rebuilt by CargarAsync and emptied when the origin changes; search, navigation and
    /// reselection all read positions and rows from this collection, so its order is the grid
    /// order.
    /// </summary>
    private readonly ObservableCollection<TarifaGeneralPrecio> _items = new();
    private readonly ErpActionToolbar _toolbar;
    private readonly DataGrid _grid;
    private readonly TabControl _tabs;
    private readonly ComboBox _origenCombo;
    private readonly TextBox _txtCodigo;
    private readonly TextBox _txtNombre;
    private readonly Button _btnLookupCliGru;
    /// <summary>
    /// Set on the first Opened so toolbar handlers are attached only once; if Opened ran the wiring
    /// again, each click would fire its action twice.
    /// </summary>
    private bool _toolbarWired;

    public TarifasGeneralWindow()
    {
        Title = "Tarifas";
        Width = 1080;
        Height = 640;
        MinWidth = 900;
        MinHeight = 520;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;
        Classes.Add("erp-global-toolbar-applied-v24-barra-unica");
        Classes.Add("erp-global-toolbar-ignored-v24-barra-unica");

        _toolbar = new ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        // The window starts outside editing mode; SetModoNormal reapplies this state after
        // opening.
        _toolbar.SetEditing(false);

        _origenCombo = new ComboBox
        {
            Width = 115,
            ItemsSource = new[] { "Cliente", "Grupo" },
            SelectedIndex = 0
        };

        // Both header boxes are read-only, so the code and name can only come from a lookup result
        // or be cleared by an origin change.
        _txtCodigo = CrearTextBox(145, true);
        // A NaN width leaves the name box unsized, so it stretches across the final star column of
        // the header grid.
        _txtNombre = CrearTextBox(double.NaN, true);

        _btnLookupCliGru = new Button
        {
            Content = "...",
            Width = 32,
            Height = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 4, 0)
        };
        _btnLookupCliGru.Click += async (_, _) => await AbrirLookupCliGrupoAsync();

        // Changing between Cliente and Grupo empties the code, the name and the rows, so rows
        // loaded for one kind never stay on screen under the other label; nothing reloads until a
        // new lookup.
        _origenCombo.SelectionChanged += (_, _) => LimpiarSeleccionCliGrupo();

        _grid = CrearGridSeleccion();
        _tabs = new TabControl();

        Content = CrearContenido();
        // Wiring happens on Opened rather than in the constructor; SetModoNormal runs at once and
        // again through a one-shot 150 ms timer, re-applying the non-editing state once the window
        // has finished opening.
        Opened += (_, _) =>
        {
            ConectarToolbarDirecta();
            SetModoNormal();
            Avalonia.Threading.DispatcherTimer.RunOnce(SetModoNormal, TimeSpan.FromMilliseconds(150));
        };
    }

    private Control CrearContenido()
    {
        var root = new DockPanel
        {
            LastChildFill = true,
            Background = new SolidColorBrush(Color.Parse("#D4D0C8"))
        };

        // La toolbar siempre arriba, y por encima de la cabecera Cliente/Grupo.
        DockPanel.SetDock(_toolbar, Dock.Top);
        // DockPanel stacks docked children in the order they are added, so adding the toolbar
        // before the header keeps it topmost.
        root.Children.Add(_toolbar);

        var cabecera = CrearCabeceraCliGrupo();
        DockPanel.SetDock(cabecera, Dock.Top);
        root.Children.Add(cabecera);

        _tabs.Items.Add(new TabItem { Header = "Selección", Content = _grid });
        _tabs.Items.Add(new TabItem { Header = "Generales", Content = CrearPanelGeneralLectura() });
        _tabs.SelectedIndex = 0;
        // Added last and undocked, the tab control takes all remaining space because LastChildFill
        // is true.
        root.Children.Add(_tabs);

        return root;
    }

    private Control CrearCabeceraCliGrupo()
    {
        // The seven columns hold, in order, the Origen label, the combo, the Cli./Grupo label, the
        // code box, the lookup button, the Nombre label and the stretching name box.
        var grid = new Grid
        {
            Margin = new Thickness(8, 7, 8, 5),
            ColumnDefinitions = new ColumnDefinitions("75,125,80,145,36,70,*"),
            RowDefinitions = new RowDefinitions("30"),
            ColumnSpacing = 6
        };

        Add(grid, new TextBlock { Text = "Origen:", VerticalAlignment = VerticalAlignment.Center }, 0, 0);
        Add(grid, _origenCombo, 0, 1);
        Add(grid, new TextBlock { Text = "Cli./Grupo:", VerticalAlignment = VerticalAlignment.Center }, 0, 2);
        Add(grid, _txtCodigo, 0, 3);
        Add(grid, _btnLookupCliGru, 0, 4);
        Add(grid, new TextBlock { Text = "Nombre:", VerticalAlignment = VerticalAlignment.Center }, 0, 5);
        Add(grid, _txtNombre, 0, 6);

        return grid;
    }

    private DataGrid CrearGridSeleccion()
    {
        // Editing never happens in the grid itself; it is read-only with single selection, and
        // changes go through the TarifaWindow dialog.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _items,
            SelectionMode = DataGridSelectionMode.Single,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        grid.Columns.Add(Col("Origen", nameof(ClientePrecioEspecial.Origen), 85));
        grid.Columns.Add(Col("Tipo", "Tipo", 135));
        grid.Columns.Add(Col("CodCliGru", nameof(ClientePrecioEspecial.CodCliGru), 110));
        // This column binds a property that exists only on TarifaGeneralPrecio, which is why every
        // loaded row is wrapped by FromBase.
        grid.Columns.Add(Col("Nombre", nameof(TarifaGeneralPrecio.NombreCliGru), 220));
        grid.Columns.Add(Col("CodArtículo", nameof(ClientePrecioEspecial.CodArticulo), 120));
        grid.Columns.Add(Col("Descripción", nameof(ClientePrecioEspecial.DescripcionArticulo), 260));
        grid.Columns.Add(Col("Precio", nameof(ClientePrecioEspecial.Precio), 90));
        grid.Columns.Add(Col("Comisión", nameof(ClientePrecioEspecial.Comision), 90));
        grid.Columns.Add(Col("Dto", nameof(ClientePrecioEspecial.DtoLinea), 80));
        grid.Columns.Add(Col("Familia", nameof(ClientePrecioEspecial.CodFamilia), 90));
        grid.Columns.Add(Col("SubFamilia", nameof(ClientePrecioEspecial.CodSubFamilia), 110));
        grid.Columns.Add(Col("Moneda", nameof(ClientePrecioEspecial.CodMoneda), 80));
        grid.Columns.Add(Col("Fecha", nameof(ClientePrecioEspecial.FechaUltModif), 115));

        // A double tap opens the selected price with iniciarEdicion false, while the toolbar
        // Editar button passes true.
        grid.DoubleTapped += async (_, _) => await EditarSeleccionAsync(false);
        return grid;
    }

    private Control CrearPanelGeneralLectura()
    {
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Selecciona una tarifa y pulsa modificar, o doble clic para abrir el mantenimiento de tarifa.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "El alta se hace para el Cliente/Grupo seleccionado en la cabecera.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        return panel;
    }

    private void ConectarToolbarDirecta()
    {
        if (_toolbarWired) return;
        _toolbarWired = true;

        _toolbar.PrepararUsoDirecto();
        _toolbar.SetCamposBusqueda("CodCliGru", "CodArticulo", "Descripcion", "Familia", "Precio");

        _toolbar.NuevoButton.Click += async (_, _) => await NuevaTarifaAsync();
        _toolbar.EditarButton.Click += async (_, _) => await EditarSeleccionAsync(iniciarEdicion: true);
        _toolbar.EliminarButton.Click += async (_, _) => await EliminarSeleccionAsync();
        _toolbar.ImprimirButton.Click += (_, _) => { };
        _toolbar.RefrescarButton.Click += async (_, _) => await CargarAsync();
        _toolbar.BuscarButton.Click += (_, _) => AplicarBusquedaLocal();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        _toolbar.AceptarButton.Click += (_, _) => SetModoNormal();
        _toolbar.CancelarButton.Click += (_, _) => SetModoNormal();
        // Último passes Count - 1, which is -1 on an empty list; MoverA returns early in that
        // case.
        _toolbar.PrimeroButton.Click += (_, _) => MoverA(0);
        _toolbar.AnteriorButton.Click += (_, _) => MoverRelativo(-1);
        _toolbar.SiguienteButton.Click += (_, _) => MoverRelativo(1);
        _toolbar.UltimoButton.Click += (_, _) => MoverA(_items.Count - 1);
    }

    private void SetModoNormal()
    {
        _toolbar.SetEditing(false);
        _grid.IsEnabled = true;
    }

    private async Task AbrirLookupCliGrupoAsync()
    {
        var esGrupo = EsGrupoSeleccionado();
        // The lookup source depends on the origin: Grupo searches TipoCliente by CodTipo, Cliente
        // searches Clientes by CodCliente with several name columns; a cancelled dialog returns
        // null and leaves the header untouched.
        var selected = await (esGrupo
            ? new TarifaLookupWindow("TipoCliente", "CodTipo", "Descripcion")
            : new TarifaLookupWindow("Clientes", "CodCliente", "Nombre", "RazonSocial", "NombreFiscal", "NombreComercial"))
            .ShowDialog<TarifaLookupWindow.LookupResult?>(this);

        if (selected is null) return;

        _txtCodigo.Text = selected.Code;
        _txtNombre.Text = selected.Description;
        await CargarAsync();
    }

    private async Task CargarAsync()
    {
        // Clearing before the code check means an empty header yields an empty grid rather than
        // rows from an earlier selection.
        _items.Clear();
        var codigo = _txtCodigo.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(codigo)) return;

        // Origin and code are read into locals on the UI thread, so the worker lambda touches only
        // the repository and never the controls.
        var esGrupo = EsGrupoSeleccionado();
        var rows = await Task.Run(() => esGrupo
            ? _repository.ObtenerPreciosSoloGrupo(codigo)
            : _repository.ObtenerPreciosCliente(codigo, string.Empty, false));

        // Rows are added after the await, back on the UI thread, each copied into a
        // TarifaGeneralPrecio carrying the origin label and the header name.
        foreach (var row in rows)
            _items.Add(FromBase(row, esGrupo ? "Grupo" : "Cliente", _txtNombre.Text ?? string.Empty));

        // The first row is selected when any exist, for example index 0 of three rows, otherwise
        // -1 leaves nothing selected.
        _grid.SelectedIndex = _items.Count > 0 ? 0 : -1;
        _tabs.SelectedIndex = 0;
    }

    private async Task NuevaTarifaAsync()
    {
        var codCliGru = _txtCodigo.Text?.Trim() ?? string.Empty;
        // A new price needs a header code, because it is created for that client or group.
        if (string.IsNullOrWhiteSpace(codCliGru))
        {
            await MostrarAvisoAsync("Primero selecciona un Cliente o Grupo en la cabecera.");
            return;
        }

        var esGrupo = EsGrupoSeleccionado();
        // The new record starts with only the header's identity, EUR as currency and today's date;
        // the dialog fills in everything else.
        var nuevo = new TarifaGeneralPrecio
        {
            CodCliGru = codCliGru,
            NombreCliGru = _txtNombre.Text?.Trim() ?? string.Empty,
            Origen = esGrupo ? "Grupo" : "Cliente",
            CodMoneda = "EUR",
            FechaUltModif = DateTime.Today
        };

        await AbrirTarifaYGuardarAsync(nuevo, iniciarEdicion: true);
    }

    private async Task EditarSeleccionAsync(bool iniciarEdicion)
    {
        // Does nothing when no row is selected, since SelectedItem is then null and fails the type
        // pattern.
        if (_grid.SelectedItem is not TarifaGeneralPrecio selected) return;
        await AbrirTarifaYGuardarAsync(selected, iniciarEdicion);
    }

    private async Task AbrirTarifaYGuardarAsync(TarifaGeneralPrecio precio, bool iniciarEdicion)
    {
        // Every loaded row is passed to the dialog as a list built at this moment, so later
        // changes to _items do not affect it.
        var todas = _items.Cast<ClientePrecioEspecial>().ToList();

        var resultado = await new TarifaWindow(precio, iniciarEdicion, todas)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.ShowDialog<object?>(this);

        // Only a ClientePrecioEspecial result is saved; a null or any other result leaves the data
        // and the list unchanged.
        if (resultado is ClientePrecioEspecial guardado)
        {
            try
            {
                // The header wins over whatever the dialog returned for code, origin and name,
                // keeping the saved price tied to the selected client or group.
                NormalizarCliGrupo(guardado);
                await Task.Run(() => _repository.GuardarTarifa(guardado));
                await CargarAsync();
                // The reload creates new row objects, so the saved price is found again by its key
                // fields instead of by reference.
                SeleccionarPrecio(guardado);
            }
            catch (Exception ex)
            {
                // A failure in normalising, saving or reloading is reported in a message and the
                // window stays open.
                await MostrarAvisoAsync($"No se ha podido guardar la tarifa: {ex.Message}");
            }
        }
    }

    private async Task EliminarSeleccionAsync()
    {
        if (_grid.SelectedItem is not TarifaGeneralPrecio p) return;

        try
        {
            // The delete runs on a worker thread; its guard exceptions reach the catch below, and
            // the list is reloaded only after a committed delete.
            await Task.Run(() => EliminarTarifaDirecto(p));
            await CargarAsync();
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync($"No se ha podido eliminar la tarifa: {ex.Message}");
        }
    }

    private void AplicarBusquedaLocal()
    {
        var texto = (_toolbar.BuscarTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(texto)) return;

        // Matching is a case-insensitive substring test over five text fields, always starting
        // from the top, so pressing Buscar again with the same text selects the same row; for
        // example "fam" matches a CodFamilia of "FAM01".
        var encontrado = _items.FirstOrDefault(i =>
            (i.CodCliGru ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            (i.CodArticulo ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            (i.DescripcionArticulo ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            (i.CodFamilia ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase) ||
            (i.CodSubFamilia ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase));

        if (encontrado is not null)
        {
            _grid.SelectedItem = encontrado;
            _grid.ScrollIntoView(encontrado, null);
        }
    }

    private void SeleccionarPrecio(ClientePrecioEspecial precio)
    {
        // The first row whose client/group, article, family and subfamily all match through
        // Iguales is selected, so nulls and blanks count as equal and spacing and case are
        // ignored.
        var encontrado = _items.FirstOrDefault(i =>
            Iguales(i.CodCliGru, precio.CodCliGru) &&
            Iguales(i.CodArticulo, precio.CodArticulo) &&
            Iguales(i.CodFamilia, precio.CodFamilia) &&
            Iguales(i.CodSubFamilia, precio.CodSubFamilia));

        if (encontrado is not null)
        {
            _grid.SelectedItem = encontrado;
            _grid.ScrollIntoView(encontrado, null);
        }
    }

    private void NormalizarCliGrupo(ClientePrecioEspecial precio)
    {
        var codigo = _txtCodigo.Text?.Trim() ?? string.Empty;
        // An empty header code keeps the record's own code, while origin and name are always
        // overwritten, the name becoming empty when the header is empty.
        if (!string.IsNullOrWhiteSpace(codigo))
            precio.CodCliGru = codigo;

        precio.Origen = EsGrupoSeleccionado() ? "Grupo" : "Cliente";
        precio.NombreCliGru = _txtNombre.Text?.Trim() ?? string.Empty;
    }

    private void EliminarTarifaDirecto(ClientePrecioEspecial p)
    {
        // Each delete opens its own connection, disposed when the method ends.
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // Falls back to the given name when no table matches ignoring case, so the DELETE still
        // names Tarifas.
        var table = ResolverTabla(connection, "Tarifas");
        // The case-insensitive set of column names decides which key conditions are added at all.
        var fields = ObtenerCamposTabla(connection, table);
        var where = new List<string>();
        var values = new List<object?>();

        // Placeholder numbers follow values.Count + 1 and parameters are added as i + 1, keeping
        // them aligned; for example CodCliGru is 1, ArtOFamilia 2, CodArticulo "A1" 3, a blank
        // CodFamilia adds no value, and CodSubFamilia becomes 4.
        AddWhereText(where, values, fields, "CodCliGru", p.CodCliGru);
        if (fields.Contains("ArtOFamilia"))
        {
            // ArtOFamilia, unlike the text keys, is bound as stored on the record, without
            // trimming.
            var col = fields.First(f => f.Equals("ArtOFamilia", StringComparison.OrdinalIgnoreCase));
            where.Add($"{C(col)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
            values.Add(p.ArtOFamilia);
        }
        AddWhereNullableText(where, values, fields, "CodArticulo", p.CodArticulo);
        AddWhereNullableText(where, values, fields, "CodFamilia", p.CodFamilia);
        AddWhereNullableText(where, values, fields, "CodSubFamilia", p.CodSubFamilia);

        // With no usable key column, the method throws instead of running a DELETE with an empty
        // WHERE clause.
        if (where.Count == 0)
            throw new InvalidOperationException("No se ha podido determinar la clave de la tarifa.");

        var sql = $"DELETE FROM {C(table)} WHERE {string.Join(" AND ", where)}";
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (int i = 0; i < values.Count; i++)
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);

        // Both guards throw before Commit, so the using disposes an uncommitted transaction and
        // the delete is rolled back; only a result of exactly one row is kept.
        var affected = command.ExecuteNonQuery();
        if (affected == 0)
            throw new InvalidOperationException("No se ha eliminado ningún registro.");

        if (affected > 1)
            throw new InvalidOperationException($"Protección activada: el borrado habría afectado {affected} registros.");

        transaction.Commit();
    }

    private void LimpiarSeleccionCliGrupo()
    {
        _txtCodigo.Text = string.Empty;
        _txtNombre.Text = string.Empty;
        _items.Clear();
    }

    /// <summary>
    /// Compares the combo's selected text, so the origin depends on the item strings given to the
    /// combo in the constructor.
    /// </summary>
    private bool EsGrupoSeleccionado()
        => string.Equals(_origenCombo.SelectedItem?.ToString(), "Grupo", StringComparison.OrdinalIgnoreCase);

    private void MoverRelativo(int delta)
    {
        var idx = _grid.SelectedIndex;
        // With no selection the move starts from row 0, so Siguiente goes to row 1 and Anterior is
        // clamped to row 0.
        if (idx < 0) idx = 0;
        MoverA(idx + delta);
    }

    private void MoverA(int index)
    {
        if (_items.Count == 0) return;
        // Out-of-range targets are clamped, for example index 7 with five rows selects row 4.
        var safe = Math.Clamp(index, 0, _items.Count - 1);
        _grid.SelectedIndex = safe;
        _grid.ScrollIntoView(_items[safe], null);
    }

    /// <summary>
    /// Copies every shown field into the grid's row type; DescripcionMoneda is not copied and stays
    /// empty.
    /// </summary>
    private static TarifaGeneralPrecio FromBase(ClientePrecioEspecial source, string origen, string nombreCliGru)
        => new()
        {
            CodCliGru = source.CodCliGru,
            CodArticulo = source.CodArticulo,
            DescripcionArticulo = source.DescripcionArticulo,
            Precio = source.Precio,
            Comision = source.Comision,
            DtoLinea = source.DtoLinea,
            CodMoneda = source.CodMoneda,
            FormulaCalculo = source.FormulaCalculo,
            CodFamilia = source.CodFamilia,
            DescripcionFamilia = source.DescripcionFamilia,
            CodSubFamilia = source.CodSubFamilia,
            DescripcionSubFamilia = source.DescripcionSubFamilia,
            ArtOFamilia = source.ArtOFamilia,
            FechaUltModif = source.FechaUltModif,
            Origen = origen,
            NombreCliGru = nombreCliGru
        };

    /// <summary>
    /// Table and column names come from the schema lookups and are quoted through the helper, while
    /// key values always travel as parameters.
    /// </summary>
    private static string C(string campo) => DbEngineHelper.Comillas(campo);

    private static void AddWhereText(List<string> where, List<object?> values, HashSet<string> fields, string field, string value)
    {
        var column = fields.FirstOrDefault(f => f.Equals(field, StringComparison.OrdinalIgnoreCase));
        // A key column missing from the table adds no condition and no parameter.
        if (string.IsNullOrWhiteSpace(column)) return;
        where.Add($"{C(column)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        // A null value is bound as an empty string, and any value is trimmed before binding.
        values.Add((value ?? string.Empty).Trim());
    }

    private static void AddWhereNullableText(List<string> where, List<object?> values, HashSet<string> fields, string field, string value)
    {
        var column = fields.FirstOrDefault(f => f.Equals(field, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(column)) return;

        // An empty article, family or subfamily is compared through a tolerant expression against ''
        // instead of a parameter, so stored blanks and stored NULLs are handled alike by that
        // helper; no value is added, which keeps later placeholder numbers aligned with the values
        // list.
        if (string.IsNullOrWhiteSpace(value))
        {
            where.Add($"{DbEngineHelper.ExpresionTextoTolerante(column)} = ''");
            return;
        }

        where.Add($"{C(column)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(value.Trim());
    }

    /// <summary>
    /// Matching ignores case and returns the name as the schema reports it.
    /// </summary>
    private static string ResolverTabla(DbConnection connection, string tableName)
        => DbEngineHelper.ObtenerNombresTablas(connection)
            .FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? tableName;

    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
        => new(DbEngineHelper.ObtenerColumnasTabla(connection, tableName).Keys, StringComparer.OrdinalIgnoreCase);

    private static TextBox CrearTextBox(double width, bool readOnly)
        => new()
        {
            Width = double.IsNaN(width) ? double.NaN : width,
            MinHeight = 24,
            IsReadOnly = readOnly,
            Background = new SolidColorBrush(Color.Parse("#FFFFE8")),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3, 1)
        };

    private static DataGridTextColumn Col(string h, string b, double w)
        => new() { Header = h, Binding = new Avalonia.Data.Binding(b), Width = new DataGridLength(w) };

    private static void Add(Grid g, Control c, int r, int col)
    {
        Grid.SetRow(c, r);
        Grid.SetColumn(c, col);
        g.Children.Add(c);
    }

    /// <summary>
    /// Nulls count as empty and spacing and case are ignored, so " a1 " equals "A1" and null equals
    /// "".
    /// </summary>
    private static bool Iguales(string? a, string? b)
        => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A minimal modal notice with one Aceptar button that closes it; callers await it, so their
    /// flow resumes only after it closes.
    /// </summary>
    private async Task MostrarAvisoAsync(string message)
    {
        var dialog = new Window { Title = "Tarifas", Width = 560, Height = 190, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var ok = new Button { Content = "Aceptar", Width = 110, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16,
            Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, ok }
        };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The grid's row type: it adds DescripcionMoneda, and being private and nested it is only ever
    /// created by this window.
    /// </summary>
    private sealed class TarifaGeneralPrecio : ClientePrecioEspecial
    {
        public string DescripcionMoneda { get; set; } = string.Empty;
    }
}
