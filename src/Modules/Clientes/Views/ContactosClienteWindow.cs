/*
 * Maintains the contact rows of a single customer. The rows are read into an observable list that
 * feeds a read-only selection grid, and one row at a time is edited in a form tab whose text boxes
 * bind two-way to the current item. Toolbar buttons drive every action. The _editando flag gates
 * selection changes, new, edit, delete and cancel, and SetModoEdicion keeps the text boxes, access
 * checkbox and grid in step with it. Each database operation opens its own connection and resolves
 * the table and column names by checking aliases against the live schema. Saving writes an INSERT
 * or UPDATE, then reloads the whole list and reselects the saved code.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Views;

/// <summary>
/// Mantenimiento de <c>ContactosClientes</c>, lanzado desde el maestro de clientes.
/// El código del cliente llega al abrir la ventana y no se puede modificar en modo edición.
/// </summary>
public class ContactosClienteWindow : Window
{
    /// <summary>Campo lógico del acceso a WhatsApp WELBEVIO. Puede faltar en bases antiguas.</summary>
    private const string CampoAccesoWhatsApp = "AccesoWhatsApp";
    /// <summary>
    /// Trimmed at construction, with null becoming empty. It filters every read, keys every delete
    /// and code lookup, and seeds new rows.
    /// </summary>
    private readonly string _codCliente;
    /// <summary>
    /// Never read from the table. It is copied onto each loaded item so the read-only form row can
    /// show it.
    /// </summary>
    private readonly string _nombreCliente;
    private readonly DataGrid _grid;
    private readonly ErpActionToolbar _toolbar;
    private readonly TabControl _tabs;
    private readonly Grid _formGrid;
    /// <summary>
    /// Backs the selection grid directly. Cargar clears and refills it after every save, delete or
    /// refresh, so unsaved in-memory items do not survive a reload.
    /// </summary>
    private readonly ObservableCollection<ContactoClienteItem> _items = new();
    /// <summary>
    /// Kept as a field because it is not a TextBox, so the text-box loop in SetModoEdicion would
    /// not reach it; that method enables it separately.
    /// </summary>
    private readonly CheckBox _casillaWhatsApp = new();
    /// <summary>
    /// Item bound to the form. After NuevoContacto it exists only in _items until it is saved.
    /// </summary>
    private ContactoClienteItem? _actual;
    /// <summary>
    /// Clone taken when an edit starts. CancelarEdicion copies it back, and GuardarActual uses its
    /// code to find the row to update. It is null for new records.
    /// </summary>
    private ContactoClienteItem? _backup;
    /// <summary>
    /// True from Nuevo or Editar until Aceptar succeeds or Cancelar runs. While it is set, grid
    /// selection changes are ignored and new, edit and delete do nothing.
    /// </summary>
    private bool _editando;
    /// <summary>
    /// Separates an item created by NuevoContacto, which is removed on cancel and always inserted,
    /// from one opened for editing.
    /// </summary>
    private bool _nuevo;

    private static DbConnection CrearConexion()
    {
        return AppSession.CrearConexionEmpresa();
    }

    /// <summary>
    /// Quotes an identifier through DbEngineHelper so resolved table and column names can be
    /// spliced into SQL text. Values always travel as parameters instead.
    /// </summary>
    private static string C(string campo)
    {
        return DbEngineHelper.Comillas(campo);
    }

    /// <summary>
    /// Parameter indices are 1-based and named through DbEngineHelper.NombreParametro, so the
    /// Placeholder index in the SQL text must match. A null value is sent as DBNull.
    /// </summary>
    private static void AgregarParametro(DbCommand command, int indice, object? valor)
    {
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice), valor ?? DBNull.Value);
    }

    /// <summary>
    /// Only builds the controls. Toolbar wiring and the first data load wait for the Opened event.
    /// </summary>
    public ContactosClienteWindow(string codCliente, string nombreCliente)
    {
        _codCliente = codCliente?.Trim() ?? string.Empty;
        _nombreCliente = nombreCliente?.Trim() ?? string.Empty;
        Title = "ContactosClientes";
        Width = 980;
        Height = 560;
        MinWidth = 780;
        MinHeight = 500;
        Classes.Add("erp-global-toolbar-applied-v24-barra-unica");
        Classes.Add("erp-global-toolbar-ignored-v24-barra-unica");

        _toolbar = new ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetEditing(false);
        _grid = CrearGridSeleccion();
        _tabs = new TabControl();
        _formGrid = CrearGridFormulario();
        // _grid and _formGrid must already exist here, because CrearContenido places them inside
        // the tabs.
        Content = CrearContenido();
        // Toolbar events are attached and data is loaded only after the window has opened.
        Opened += (_, _) =>
        {
            ConectarToolbarDirecta();
            Cargar();
            SetModoEdicion(false);
            // Read-only mode is applied again after 150 and 500 ms, so text boxes that enter the
            // visual tree after the first pass are also reached by SetModoEdicion.
            DispatcherTimer.RunOnce(() => SetModoEdicion(false), TimeSpan.FromMilliseconds(150));
            DispatcherTimer.RunOnce(() => SetModoEdicion(false), TimeSpan.FromMilliseconds(500));
        };
    }

    private Control CrearContenido()
    {
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);
        // Tab 0 holds the grid and tab 1 the form. NuevoContacto, EditarActual, GuardarActual and
        // CancelarEdicion switch tabs by these indices.
        _tabs.Items.Add(new TabItem { Header = "Selección", Content = _grid });
        _tabs.Items.Add(new TabItem { Header = "Generales", Content = CrearFormulario() });
        _tabs.SelectedIndex = 0;
        root.Children.Add(_tabs);
        return root;
    }

    private DataGrid CrearGridSeleccion()
    {
        // Bound straight to _items, so additions and removals in the collection appear without
        // rebinding.
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, Margin = new Avalonia.Thickness(8), ItemsSource = _items };
        grid.Columns.Add(new DataGridTextColumn { Header = "Código", Binding = new Avalonia.Data.Binding(nameof(ContactoClienteItem.CodContacto)), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Nombre", Binding = new Avalonia.Data.Binding(nameof(ContactoClienteItem.Nombre)), Width = new DataGridLength(170) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Departamento", Binding = new Avalonia.Data.Binding(nameof(ContactoClienteItem.Departamento)), Width = new DataGridLength(130) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Teléfono", Binding = new Avalonia.Data.Binding(nameof(ContactoClienteItem.Telefono)), Width = new DataGridLength(110) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Móvil", Binding = new Avalonia.Data.Binding(nameof(ContactoClienteItem.Movil)), Width = new DataGridLength(150) });
        grid.Columns.Add(new DataGridTextColumn { Header = "eMail", Binding = new Avalonia.Data.Binding(nameof(ContactoClienteItem.Email)), Width = new DataGridLength(170) });
        // Binds by the constant, which matches the item property AccesoWhatsApp.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = SolvaDor.Shared.I18n.LanguageService.T("SoporteWhatsApp.Contacto.Columna", "WhatsApp WELBEVIO"), Binding = new Avalonia.Data.Binding(CampoAccesoWhatsApp), Width = new DataGridLength(130) });
        // Only follows the selection when not editing, so the form stays on the item being edited.
        grid.SelectionChanged += (_, _) =>
        {
            if (_editando)
            {
                return;
            }
            if (grid.SelectedItem is ContactoClienteItem item)
            {
                _actual = item;
                _formGrid.DataContext = _actual;
            }
        };
        // Double-click goes through the same path as the Edit button.
        grid.DoubleTapped += (_, _) => EditarActual();
        return grid;
    }

    private Control CrearFormulario()
    {
        var scroll = new ScrollViewer();
        var card = new Border { Margin = new Avalonia.Thickness(10), Padding = new Avalonia.Thickness(14), BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#C8C8C8")), BorderThickness = new Avalonia.Thickness(1), Child = _formGrid };
        scroll.Content = card;
        return scroll;
    }

    /// <summary>
    /// Eleven auto-height rows: ten label and text-box pairs from AddField, plus the access
    /// checkbox in the last row.
    /// </summary>
    private Grid CrearGridFormulario()
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        for (var i = 0; i < 11; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        // The two customer rows are read-only here. SetModoEdicion also keeps them locked because
        // their binding names contain "Cliente".
        AddField(grid, 0, "CodCliente:", nameof(ContactoClienteItem.CodCliente), readOnly: true);
        AddField(grid, 1, "Cliente:", nameof(ContactoClienteItem.NombreCliente), readOnly: true);
        AddField(grid, 2, "CodContacto:", nameof(ContactoClienteItem.CodContacto));
        AddField(grid, 3, "Nombre:", nameof(ContactoClienteItem.Nombre));
        AddField(grid, 4, "Departamento:", nameof(ContactoClienteItem.Departamento));
        AddField(grid, 5, "Teléfono:", nameof(ContactoClienteItem.Telefono));
        AddField(grid, 6, "Móvil:", nameof(ContactoClienteItem.Movil));
        AddField(grid, 7, "eMail:", nameof(ContactoClienteItem.Email));
        AddField(grid, 8, "Observaciones:", nameof(ContactoClienteItem.Observaciones));
        AddField(grid, 9, "Otros:", nameof(ContactoClienteItem.Otros));
        _casillaWhatsApp.Content = SolvaDor.Shared.I18n.LanguageService.T("SoporteWhatsApp.Contacto.Acceso", "Acceso a WhatsApp WELBEVIO");
        // Two-way binding, so ticking the box writes into the bound item at once, just like the
        // text boxes.
        _casillaWhatsApp.Bind(CheckBox.IsCheckedProperty, new Avalonia.Data.Binding(CampoAccesoWhatsApp) { Mode = Avalonia.Data.BindingMode.TwoWay });
        Grid.SetRow(_casillaWhatsApp, 10);
        Grid.SetColumn(_casillaWhatsApp, 1);
        grid.Children.Add(_casillaWhatsApp);
        return grid;
    }

    /// <summary>
    /// Names the text box after the bound property. SetModoEdicion relies on that name to keep the
    /// customer fields locked. Read-only boxes get a grey background and editable ones a pale
    /// yellow.
    /// </summary>
    private static void AddField(Grid grid, int row, string label, string binding, bool readOnly = false)
    {
        var labelControl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var box = new TextBox { Name = binding, MinWidth = 420, IsReadOnly = readOnly, Background = readOnly ? new SolidColorBrush(Avalonia.Media.Color.Parse("#F0F0F0")) : new SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFE8")) };
        box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(binding) { Mode = Avalonia.Data.BindingMode.TwoWay });
        Grid.SetRow(labelControl, row);
        Grid.SetColumn(labelControl, 0);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(labelControl);
        grid.Children.Add(box);
    }

    private void ConectarToolbarDirecta()
    {
        _toolbar.PrepararUsoDirecto();
        // Labels offered to the toolbar's search. AplicarBusqueda itself always checks code, name,
        // department, phone, mobile and email.
        _toolbar.SetCamposBusqueda("Nombre", "Código", "Departamento", "Teléfono", "eMail");
        _toolbar.NuevoButton.Click += (_, _) => NuevoContacto();
        _toolbar.EditarButton.Click += (_, _) => EditarActual();
        _toolbar.EliminarButton.Click += (_, _) => EliminarActual();
        _toolbar.RefrescarButton.Click += (_, _) => Cargar();
        _toolbar.BuscarButton.Click += (_, _) => AplicarBusqueda();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        _toolbar.AceptarButton.Click += (_, _) => GuardarActual();
        _toolbar.CancelarButton.Click += (_, _) => CancelarEdicion();
        _toolbar.PrimeroButton.Click += (_, _) => MoverA(0);
        _toolbar.AnteriorButton.Click += (_, _) => MoverRelativo(-1);
        _toolbar.SiguienteButton.Click += (_, _) => MoverRelativo(1);
        // On an empty list this passes -1, and MoverA returns early because the count is zero.
        _toolbar.UltimoButton.Click += (_, _) => MoverA(_items.Count - 1);
    }

    /// <summary>
    /// Reloads the customer's contacts and drops anything unsaved in memory. It then selects the
    /// first row, or none when the list is empty, binds that row to the form and leaves edit mode.
    /// </summary>
    private void Cargar()
    {
        _items.Clear();
        foreach (var item in LeerContactos())
        {
            item.NombreCliente = _nombreCliente;
            _items.Add(item);
        }
        // Setting SelectedIndex can raise SelectionChanged, but _actual and the form context are
        // set explicitly just below regardless.
        _grid.SelectedIndex = _items.Count > 0 ? 0 : -1;
        _actual = _grid.SelectedItem as ContactoClienteItem;
        _formGrid.DataContext = _actual;
        SetModoEdicion(false);
    }

    /// <summary>
    /// The customer column must match one of its aliases, or ResolverCampo throws. The contact
    /// column is optional and only adds the ORDER BY.
    /// </summary>
    private List<ContactoClienteItem> LeerContactos()
    {
        var items = new List<ContactoClienteItem>();
        using var connection = CrearConexion();
        connection.Open();
        // Uses the table name as the database lists it, matched ignoring case. If no match is
        // found, the given name is used unchanged.
        var tableName = ResolverTabla(connection, "ContactosClientes");
        var fields = ObtenerCamposTabla(connection, tableName);
        var clienteField = ResolverCampo(fields, "CodCliente", "Cliente", "CodigoCliente");
        var sql = $"SELECT * FROM {C(tableName)} WHERE {C(clienteField)} = {DbEngineHelper.Placeholder(1)}";
        var contactoField = ResolverCampoOpcional(fields, "CodContacto", "CodigoContacto", "Contacto");
        if (contactoField is not null)
        {
            sql += " ORDER BY " + C(contactoField);
        }
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        AgregarParametro(command, 1, _codCliente);
        using var reader = command.ExecuteReader();
        // A null reader yields an empty list.
        if (reader is null)
        {
            return items;
        }
        while (reader.Read())
        {
            // Each text field tries its aliases in order and becomes an empty string when none is
            // present or the value is NULL.
            items.Add(new ContactoClienteItem
            {
                CodCliente = Get(reader, "CodCliente", "Cliente", "CodigoCliente"),
                NombreCliente = _nombreCliente,
                CodContacto = Get(reader, "CodContacto", "CodigoContacto", "Contacto"),
                Nombre = Get(reader, "Nombre"),
                Departamento = Get(reader, "Departamento"),
                Telefono = Get(reader, "Telefono", "Teléfono"),
                Movil = Get(reader, "Movil", "Móvil"),
                Email = Get(reader, "eMail", "Email", "Mail", "E-Mail"),
                Observaciones = Get(reader, "Observaciones"),
                Otros = Get(reader, "Otros"),
                AccesoWhatsApp = LeerAccesoWhatsApp(reader)
            });
        }
        return items;
    }

    /// <summary>
    /// Creates an unsaved item carrying the next numeric code, adds it to the grid and opens the
    /// form on it. Nothing is written until Aceptar.
    /// </summary>
    private void NuevoContacto()
    {
        if (_editando)
        {
            return;
        }
        _nuevo = true;
        _backup = null;
        _actual = new ContactoClienteItem
        {
            CodCliente = _codCliente,
            NombreCliente = _nombreCliente,
            CodContacto = SiguienteCodContacto()
        };
        // Added to _items so it shows in the grid and CancelarEdicion can remove it again.
        _items.Add(_actual);
        _grid.SelectedItem = _actual;
        _formGrid.DataContext = _actual;
        _tabs.SelectedIndex = 1;
        SetModoEdicion(true);
        EnfocarPrimerCampoEditable();
    }

    /// <summary>
    /// The bindings write straight into the selected item, so a clone is kept first to let Cancelar
    /// restore the old values.
    /// </summary>
    private void EditarActual()
    {
        if (_editando || _grid.SelectedItem is not ContactoClienteItem item)
        {
            return;
        }
        _nuevo = false;
        _actual = item;
        _backup = item.Clone();
        _formGrid.DataContext = _actual;
        _tabs.SelectedIndex = 1;
        SetModoEdicion(true);
        EnfocarPrimerCampoEditable();
    }

    /// <summary>
    /// Does nothing outside edit mode. On a code clash it shows a notice and returns with edit mode
    /// still on, so the user can change the code. Otherwise it inserts or updates, reloads,
    /// reselects the row and returns to the grid.
    /// </summary>
    private void GuardarActual()
    {
        if (!_editando || _actual is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(_actual.CodContacto))
        {
            // An empty or whitespace code is replaced by the next free number before any checks.
            _actual.CodContacto = SiguienteCodContacto();
        }
        var codContacto = _actual.CodContacto;
        // Al modificar, la fila que se actualiza es la que se abrió, aunque se haya cambiado el código.
        var codOriginal = _nuevo || _backup is null ? codContacto : _backup.CodContacto;
        string? aviso;
        using (var connection = CrearConexion())
        {
            connection.Open();
            var tableName = ResolverTabla(connection, "ContactosClientes");
            var fields = ObtenerCamposTabla(connection, tableName);
            var clienteField = ResolverCampo(fields, "CodCliente", "Cliente", "CodigoCliente");
            var contactoField = ResolverCampo(fields, "CodContacto", "CodigoContacto", "Contacto");
            // A record goes to UPDATE only if the row it was opened from still exists. Un código
            // nuevo o cambiado no puede pisar el de otro contacto del cliente.
            if ((_nuevo || !string.Equals(codOriginal, codContacto, StringComparison.OrdinalIgnoreCase))
                && ExisteContacto(connection, tableName, clienteField, contactoField, _actual.CodCliente, codContacto))
            {
                // The dialog is not awaited. The connection is disposed and the method returns
                // while the user still sees the form.
                _ = SolvaDor.Shared.Views.DialogoDeAviso.MostrarAsync(this, "ContactosClientes", "Ya existe el contacto " + codContacto + " de este cliente.");
                return;
            }
            // A new item is inserted, and so is an edited one whose original row has disappeared
            // in the meantime.
            if (_nuevo || !ExisteContacto(connection, tableName, clienteField, contactoField, _actual.CodCliente, codOriginal))
            {
                InsertarContacto(connection, tableName, fields, _actual);
            }
            else
            {
                ActualizarContacto(connection, tableName, fields, clienteField, contactoField, _actual, codOriginal);
            }
            // Worked out inside the using block because it needs the column set, but shown only
            // after the list has been reloaded.
            aviso = AvisoWhatsApp(fields, _actual);
        }
        SetModoEdicion(false);
        Cargar();
        // Matches the saved code ignoring case against the freshly loaded items.
        SeleccionarPorCodigo(codContacto);
        _tabs.SelectedIndex = 0;
        if (aviso is not null)
        {
            _ = SolvaDor.Shared.Views.DialogoDeAviso.MostrarAsync(
                this,
                SolvaDor.Shared.I18n.LanguageService.T("SoporteWhatsApp.Contacto.AvisoTitulo", "WhatsApp WELBEVIO"),
                aviso);
        }
    }

    /// <summary>
    /// Devuelve el aviso que se muestra tras guardar un contacto con el acceso
    /// marcado cuando ese acceso no podrá usarse, o <c>null</c> si no hace falta.
    /// </summary>
    private static string? AvisoWhatsApp(HashSet<string> campos, ContactoClienteItem item)
    {
        // With the box unticked there is nothing to warn about, whatever the schema or phones.
        if (!item.AccesoWhatsApp)
        {
            return null;
        }
        // Sin columna el acceso no se ha guardado: se avisa de eso antes que del teléfono.
        if (ResolverCampoOpcional(campos, CampoAccesoWhatsApp) is null)
        {
            return SolvaDor.Shared.I18n.LanguageService.T(
                "SoporteWhatsApp.Contacto.AvisoSinColumna",
                "No se ha podido guardar el acceso a WhatsApp WELBEVIO: falta pulsar «Actualizar» en esta empresa. Lo demás sí se ha guardado.");
        }
        // Both numbers go to the shared rule, and the warning appears only when that rule rejects
        // them.
        if (!SolvaDor.Shared.SoporteWhatsApp.ReglasAccesoWhatsApp.TieneTelefonoUtilizable(item.Telefono, item.Movil))
        {
            return SolvaDor.Shared.I18n.LanguageService.T(
                "SoporteWhatsApp.Contacto.AvisoSinTelefono",
                "Este contacto tiene marcado el acceso a WhatsApp WELBEVIO, pero no tiene ningún teléfono válido: no podrá entrar. Si es extranjero, escríbelo con su prefijo (+33…).");
        }
        return null;
    }

    /// <summary>
    /// Recupera la casilla desde la fila leída. Si la columna aún no existe
    /// en esta base de datos o está vacía, la casilla se queda en «falso».
    /// </summary>
    private static bool LeerAccesoWhatsApp(DbDataReader reader)
    {
        // Scans column names instead of calling GetOrdinal, so a missing column leaves the flag
        // false without an exception.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (!string.Equals(reader.GetName(i), CampoAccesoWhatsApp, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Convert.ToBoolean turns a nonzero number into true and parses "True" or "False"
            // text. For example, 1 gives true and 0 gives false.
            return !reader.IsDBNull(i) && Convert.ToBoolean(reader.GetValue(i), CultureInfo.InvariantCulture);
        }
        return false;
    }

    /// <summary>
    /// Works only on the in-memory list and never touches the database. A new item is dropped, and
    /// an edited one gets its backup values copied back.
    /// </summary>
    private void CancelarEdicion()
    {
        if (!_editando)
        {
            return;
        }
        if (_nuevo && _actual is not null)
        {
            _items.Remove(_actual);
        }
        else if (_actual is not null && _backup is not null)
        {
            _actual.CopyFrom(_backup);
        }
        SetModoEdicion(false);
        _tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// Deletes the selected row by customer and contact code as soon as it is called, then reloads.
    /// It does nothing while editing or when no row is selected.
    /// </summary>
    private void EliminarActual()
    {
        if (_editando || _grid.SelectedItem is not ContactoClienteItem item)
        {
            return;
        }
        using var connection = CrearConexion();
        connection.Open();
        var tableName = ResolverTabla(connection, "ContactosClientes");
        var fields = ObtenerCamposTabla(connection, tableName);
        var clienteField = ResolverCampo(fields, "CodCliente", "Cliente", "CodigoCliente");
        var contactoField = ResolverCampo(fields, "CodContacto", "CodigoContacto", "Contacto");
        using var command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {C(tableName)} WHERE {C(clienteField)} = {DbEngineHelper.Placeholder(1)} AND {C(contactoField)} = {DbEngineHelper.Placeholder(2)}";
        AgregarParametro(command, 1, item.CodCliente);
        AgregarParametro(command, 2, item.CodContacto);
        command.ExecuteNonQuery();
        Cargar();
    }

    /// <summary>
    /// Selects the first item whose code, name, department, phone, mobile or email contains the
    /// text, ignoring case. The search always starts from the top, so repeated clicks land on the
    /// same row. Empty text does nothing.
    /// </summary>
    private void AplicarBusqueda()
    {
        var texto = _toolbar.BuscarTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return;
        }
        var encontrado = _items.FirstOrDefault(i =>
            i.CodContacto.Contains(texto, StringComparison.OrdinalIgnoreCase)
            || i.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase)
            || i.Departamento.Contains(texto, StringComparison.OrdinalIgnoreCase)
            || i.Telefono.Contains(texto, StringComparison.OrdinalIgnoreCase)
            || i.Movil.Contains(texto, StringComparison.OrdinalIgnoreCase)
            || i.Email.Contains(texto, StringComparison.OrdinalIgnoreCase));
        if (encontrado is not null)
        {
            _grid.SelectedItem = encontrado;
            _grid.ScrollIntoView(encontrado, null);
        }
    }

    /// <summary>
    /// Only columns found in the table are written. Blank or whitespace text becomes NULL, and
    /// other text is trimmed.
    /// </summary>
    private void InsertarContacto(DbConnection connection, string tableName, HashSet<string> campos, ContactoClienteItem item)
    {
        var columnas = new List<string>();
        var values = new List<object?>();
        AddInsert(campos, columnas, values, ["CodCliente", "Cliente", "CodigoCliente"], item.CodCliente);
        AddInsert(campos, columnas, values, ["CodContacto", "CodigoContacto", "Contacto"], item.CodContacto);
        AddInsert(campos, columnas, values, ["Nombre"], item.Nombre);
        AddInsert(campos, columnas, values, ["Departamento"], item.Departamento);
        AddInsert(campos, columnas, values, ["Telefono", "Teléfono"], item.Telefono);
        AddInsert(campos, columnas, values, ["Movil", "Móvil"], item.Movil);
        AddInsert(campos, columnas, values, ["eMail", "Email", "Mail", "E-Mail"], item.Email);
        AddInsert(campos, columnas, values, ["Observaciones"], item.Observaciones);
        AddInsert(campos, columnas, values, ["Otros"], item.Otros);
        // Las bases antiguas pueden no tener la columna: se escribe solo si existe.
        var campoAcceso = ResolverCampoOpcional(campos, CampoAccesoWhatsApp);
        if (campoAcceso is not null)
        {
            columnas.Add(C(campoAcceso));
            values.Add(item.AccesoWhatsApp);
        }
        // Placeholders are numbered 1 to n in the order of the values. For example, customer,
        // contact, seven text fields and the access flag give placeholders 1 to 10.
        var placeholders = Enumerable.Range(1, values.Count).Select(DbEngineHelper.Placeholder).ToList();
        var sql = $"INSERT INTO {C(tableName)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", placeholders)})";
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Count; i++)
        {
            AgregarParametro(command, i + 1, values[i]);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Targets the row by customer code and by the code it had before the edit, so a changed code
    /// renames that row. The customer column is never part of SET.
    /// </summary>
    private void ActualizarContacto(DbConnection connection, string tableName, HashSet<string> campos, string clienteField, string contactoField, ContactoClienteItem item, string codOriginal)
    {
        var sets = new List<string>();
        var values = new List<object?>();
        // The resolved contact column is passed as its own alias, so the key column is always
        // found and written.
        AddSet(campos, sets, values, [contactoField], item.CodContacto);
        AddSet(campos, sets, values, ["Nombre"], item.Nombre);
        AddSet(campos, sets, values, ["Departamento"], item.Departamento);
        AddSet(campos, sets, values, ["Telefono", "Teléfono"], item.Telefono);
        AddSet(campos, sets, values, ["Movil", "Móvil"], item.Movil);
        AddSet(campos, sets, values, ["eMail", "Email", "Mail", "E-Mail"], item.Email);
        AddSet(campos, sets, values, ["Observaciones"], item.Observaciones);
        AddSet(campos, sets, values, ["Otros"], item.Otros);
        // Las bases antiguas pueden no tener la columna: se escribe solo si existe.
        var campoAcceso = ResolverCampoOpcional(campos, CampoAccesoWhatsApp);
        if (campoAcceso is not null)
        {
            // The numbering continues after the fields already added. With 8 text fields (the code
            // included) this column uses placeholder 9.
            sets.Add(C(campoAcceso) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
            values.Add(item.AccesoWhatsApp);
        }
        if (sets.Count == 0)
        {
            return;
        }
        // The key parameters follow the SET values. With 9 values, the client uses placeholder 10
        // and the contact (its code before the edit) uses 11.
        var sql = $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} WHERE {C(clienteField)} = {DbEngineHelper.Placeholder(values.Count + 1)} AND {C(contactoField)} = {DbEngineHelper.Placeholder(values.Count + 2)}";
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Count; i++)
        {
            AgregarParametro(command, i + 1, values[i]);
        }
        AgregarParametro(command, values.Count + 1, item.CodCliente);
        AgregarParametro(command, values.Count + 2, codOriginal);
        command.ExecuteNonQuery();
    }

    private string SiguienteCodContacto()
    {
        using var connection = CrearConexion();
        connection.Open();
        var tableName = ResolverTabla(connection, "ContactosClientes");
        var fields = ObtenerCamposTabla(connection, tableName);
        var clienteField = ResolverCampo(fields, "CodCliente", "Cliente", "CodigoCliente");
        var contactoField = ResolverCampo(fields, "CodContacto", "CodigoContacto", "Contacto");
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {C(contactoField)} FROM {C(tableName)} WHERE {C(clienteField)} = {DbEngineHelper.Placeholder(1)}";
        AgregarParametro(command, 1, _codCliente);
        using var reader = command.ExecuteReader();
        var max = 0;
        while (reader is not null && reader.Read())
        {
            if (int.TryParse(reader[0]?.ToString() ?? string.Empty, out var valor) && valor > max)
            {
                max = valor;
            }
        }
        return (max + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static bool ExisteContacto(DbConnection connection, string tableName, string clienteField, string contactoField, string codCliente, string codContacto)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {C(tableName)} WHERE {C(clienteField)} = {DbEngineHelper.Placeholder(1)} AND {C(contactoField)} = {DbEngineHelper.Placeholder(2)}";
        AgregarParametro(command, 1, codCliente);
        AgregarParametro(command, 2, codContacto);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private void SetModoEdicion(bool editando)
    {
        _editando = editando;
        _toolbar.SetEditing(editando);
        // Las cajas de la ficha se recorren también por referencia: si su pestaña aún no se ha
        // mostrado no están en el árbol visual y quedarían sin bloquear.
        foreach (var textBox in this.GetVisualDescendants().OfType<TextBox>().Union(_formGrid.Children.OfType<TextBox>()))
        {
            // The toolbar's search and filter boxes keep their own state in both modes.
            if (ReferenceEquals(textBox, _toolbar.BuscarTextBox) || ReferenceEquals(textBox, _toolbar.FiltroAdicionalTextBox))
            {
                continue;
            }
            // Any box whose name contains Cliente (CodCliente, NombreCliente) stays read-only even while editing.
            if ((textBox.Name ?? string.Empty).Contains("Cliente", StringComparison.OrdinalIgnoreCase))
            {
                textBox.IsReadOnly = true;
                continue;
            }
            textBox.IsReadOnly = !editando;
        }
        // The grid is disabled while editing, so the selection cannot move off the item being
        // edited.
        _casillaWhatsApp.IsEnabled = editando;
        _grid.IsEnabled = !editando;
    }

    /// <summary>
    /// Focus is deferred 80 ms so the form tab just selected can build its boxes. The first text
    /// box found that is not read-only gets focus and has its text selected.
    /// </summary>
    private void EnfocarPrimerCampoEditable()
    {
        DispatcherTimer.RunOnce(() =>
        {
            var primero = this.GetVisualDescendants()
                .OfType<TextBox>()
                .FirstOrDefault(t => !t.IsReadOnly);
            primero?.Focus();
            primero?.SelectAll();
        }, TimeSpan.FromMilliseconds(80));
    }

    /// <summary>
    /// With nothing selected it counts from index 0. For example, Next then goes to index 1, the
    /// second row.
    /// </summary>
    private void MoverRelativo(int delta)
    {
        var index = _items.IndexOf(_grid.SelectedItem as ContactoClienteItem);
        if (index < 0)
        {
            index = 0;
        }
        MoverA(index + delta);
    }

    /// <summary>
    /// Clamps into range before selecting. With 5 items, 7 becomes 4 and -1 becomes 0.
    /// </summary>
    private void MoverA(int index)
    {
        if (_items.Count == 0)
        {
            return;
        }
        index = Math.Clamp(index, 0, _items.Count - 1);
        _grid.SelectedIndex = index;
        _grid.ScrollIntoView(_items[index], null);
    }

    private void SeleccionarPorCodigo(string codContacto)
    {
        var item = _items.FirstOrDefault(i => string.Equals(i.CodContacto, codContacto, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
        {
            _grid.SelectedItem = item;
        }
    }

    /// <summary>
    /// The column and its value are added together, so the two lists stay aligned for the
    /// placeholder numbering.
    /// </summary>
    private static void AddInsert(HashSet<string> campos, List<string> columnas, List<object?> values, string[] aliases, string? value)
    {
        var campo = ResolverCampoOpcional(campos, aliases);
        if (campo is null)
        {
            return;
        }
        columnas.Add(C(campo));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// The placeholder index comes from values.Count before the value is added. For example, the
    /// third column found gets placeholder 3, keeping SET clauses and parameters aligned.
    /// </summary>
    private static void AddSet(HashSet<string> campos, List<string> sets, List<object?> values, string[] aliases, string? value)
    {
        var campo = ResolverCampoOpcional(campos, aliases);
        if (campo is null)
        {
            return;
        }
        sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// Throws with the full alias list when none of the aliases is a column of the table.
    /// </summary>
    private static string ResolverCampo(HashSet<string> fields, params string[] aliases)
    {
        var encontrado = ResolverCampoOpcional(fields, aliases);
        return encontrado ?? throw new InvalidOperationException("No se encontró campo: " + string.Join(", ", aliases));
    }

    /// <summary>
    /// Returns the first alias present, in the given order. The match ignores case because the
    /// field sets use OrdinalIgnoreCase, and the returned string is the alias as written, not the
    /// schema's casing.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> fields, params string[] aliases)
    {
        return aliases.FirstOrDefault(fields.Contains);
    }

    private static string ResolverTabla(DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection).FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? tableName;
    }

    /// <summary>
    /// Only the keys of the column map are used. The case-insensitive set lets aliases match
    /// regardless of casing.
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        return new HashSet<string>(DbEngineHelper.ObtenerColumnasTabla(connection, tableName).Keys, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries each name in order and returns the first non-NULL value as text. A column that exists
    /// but holds NULL moves on to the next alias, and no match gives an empty string. An
    /// IndexOutOfRangeException from GetOrdinal is caught, so absent aliases are simply skipped.
    /// </summary>
    private static string Get(System.Data.Common.DbDataReader reader, params string[] names)
    {
        foreach (var name in names)
        {
            try
            {
                var ordinal = reader.GetOrdinal(name);
                if (ordinal >= 0 && !reader.IsDBNull(ordinal))
                {
                    return reader.GetValue(ordinal)?.ToString() ?? string.Empty;
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Alias opcional ausente.
            }
        }
        return string.Empty;
    }
}
