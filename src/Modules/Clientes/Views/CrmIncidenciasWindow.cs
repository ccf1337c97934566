/*
 * Shows and edits the CRM incidents of a single client: a list tab with filters and a grid, and a
 * detail tab whose fields mirror one record. The repository supplies, saves and deletes incidents,
 * types and states, while `_items` feeds the grid and `_actual` holds the record shown in the
 * form. Loading goes through `Cargar` or `AplicarFiltros`, then `CargarPantalla` copies `_actual`
 * into the controls. Saving runs the other way: `GuardarPantalla` copies the controls back, the
 * repository stores the record and the list reloads. `_editando` decides whether the fields accept
 * input, whether grid clicks replace `_actual`, and whether type and state descriptions are looked
 * up as codes are typed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Styles;
namespace SolvaDor.Modules.Clientes.Views;
/// <summary>
/// Mantenimiento CRM de incidencias de clientes.
/// </summary>
public partial class CrmIncidenciasWindow : Window
{
    /// <summary>
    /// Client key, name and user are fixed for the window's lifetime; every load, filter and new
    /// record uses this client code.
    /// </summary>
    private readonly string _codCliente;
    private readonly string _nombreCliente;
    private readonly string _usuarioActual;
    private readonly AccessCrmRepository _repository = new();
    /// <summary>
    /// Bound to the grid, so clearing and refilling it redraws the list without rebinding.
    /// </summary>
    private readonly ObservableCollection<CrmIncidencia> _items = new();
    /// <summary>
    /// While true, grid selection no longer replaces `_actual`, so unsaved input on the detail tab
    /// is not overwritten.
    /// </summary>
    private bool _editando;
    /// <summary>
    /// The record shown in the form; it is either an element of `_items` or a new record from
    /// `Nuevo` that is not in the list until saved.
    /// </summary>
    private CrmIncidencia _actual = new();
    private DataGrid _grid = null!;
    /// <summary>
    /// Set through the out parameter of `WrapLookupEdicion`; `SetEditando` needs them to enable or
    /// disable the lookup buttons.
    /// </summary>
    private Button _btnTipoLookup = null!;
    private Button _btnEstadoLookup = null!;
    private TabControl _tabs = null!;
    private RegistroBar _toolbar = null!;
    private TextBox _txtCodCliente = null!;
    private TextBox _txtNombreCliente = null!;
    private TextBox _txtAsunto = null!;
    private TextBox _txtCrea = null!;
    private TextBox _txtRealiza = null!;
    private DatePicker _dpFecha = null!;
    private TextBox _txtHora = null!;
    private TextBox _txtDuracion = null!;
    private TextBox _txtContacto = null!;
    private TextBox _txtTel = null!;
    private TextBox _txtTipo = null!;
    private TextBox _txtTipoDescripcion = null!;
    private TextBox _txtEstado = null!;
    private TextBox _txtEstadoDescripcion = null!;
    private TextBox _txtPass = null!;
    private TextBox _txtRepetir = null!;
    private TextBox _txtObservaciones = null!;
    private DatePicker _fDesde = null!;
    private DatePicker _fHasta = null!;
    private TextBox _fTipo = null!;
    private TextBox _fEstado = null!;
    private RadioButton _rbCerradoNo = null!;
    private RadioButton _rbCerradoSi = null!;
    private RadioButton _rbCerradoTodos = null!;
    /// <summary>
    /// The order matters: `CrearLayout` must build every control before `Cargar` fills them, and
    /// `SetEditando` relies on the lookup buttons created by `CrearTabGeneral`.
    /// </summary>
    public CrmIncidenciasWindow(string codCliente, string nombreCliente, string usuarioActual)
    {
        _codCliente = codCliente;
        _nombreCliente = nombreCliente;
        _usuarioActual = usuarioActual;
        Title = T("CRM.Window.Title", "Mantenimiento CRM Clientes");
        Width = 820;
        Height = 620;
        MinWidth = 720;
        MinHeight = 520;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;
        Content = CrearLayout();
        ErpTabTitleStyle.ApplyTo(this);
        // Opens in browse mode; `_editando` is still false here, so the load does not resolve
        // descriptions from the repository.
        Cargar();
        SetEditando(false);
    }
    /// <summary>
    /// Stacks the toolbar and the read-only client header at the top and lets the tab control,
    /// added last, fill the rest.
    /// </summary>
    private Control CrearLayout()
    {
        var root = new DockPanel { LastChildFill = true };
        var bar = CrearBarra();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var cliente = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,8,*"),
            Margin = new Thickness(8, 6, 8, 4)
        };
        _txtCodCliente = Txt(120);
        _txtCodCliente.Text = _codCliente;
        SetEdit(_txtCodCliente, false);
        _txtNombreCliente = Txt(double.NaN);
        _txtNombreCliente.Text = _nombreCliente;
        SetEdit(_txtNombreCliente, false);
        Grid.SetColumn(_txtCodCliente, 0);
        Grid.SetColumn(_txtNombreCliente, 2);
        cliente.Children.Add(_txtCodCliente);
        cliente.Children.Add(_txtNombreCliente);
        DockPanel.SetDock(cliente, Dock.Top);
        root.Children.Add(cliente);
        _tabs = new TabControl();
        // The order of these tabs is relied on elsewhere: index 1 is the detail tab that `Nuevo`,
        // `Aceptar` and a grid double-tap switch to.
        _tabs.ItemsSource = new[]
        {
            new TabItem { Header = ErpTabTitleStyle.Header(T("Common.Selection", "Selección")), Content = CrearTabSeleccion() },
            new TabItem { Header = ErpTabTitleStyle.Header(T("Common.General", "Generales")), Content = CrearTabGeneral() }
        };
        root.Children.Add(_tabs);
        return root;
    }
    /// <summary>
    /// Wires each toolbar button to one action of this window; navigation buttons pass absolute or
    /// relative indexes into `_items`.
    /// </summary>
    private Control CrearBarra()
    {
        _toolbar = new RegistroBar();
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetCamposBusqueda("C.Cliente", "Tipo", "Crea", "Fecha", "Hora", "Estado", "Asunto");
        _toolbar.SetEditing(false);
        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => SetEditando(true);
        _toolbar.EliminarButton.Click += (_, _) => Eliminar();
        _toolbar.RefrescarButton.Click += (_, _) => Cargar();
        _toolbar.BuscarButton.Click += (_, _) => AplicarFiltros();
        _toolbar.PrimeroButton.Click += (_, _) => MoverA(0);
        _toolbar.AnteriorButton.Click += (_, _) => MoverRelativo(-1);
        _toolbar.SiguienteButton.Click += (_, _) => MoverRelativo(1);
        // On an empty list this passes -1, which `MoverA` ignores because it returns early when
        // there are no items.
        _toolbar.UltimoButton.Click += (_, _) => MoverA(_items.Count - 1);
        // Closes the window with a result of true for whoever awaited it.
        _toolbar.SalirRegistroButton.Click += (_, _) => Close(true);
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        return _toolbar;
    }
    /// <summary>
    /// Builds the filter column on the right and the read-only incident grid that fills the
    /// remaining space.
    /// </summary>
    private Control CrearTabSeleccion()
    {
        var root = new DockPanel { LastChildFill = true };
        var filtros = new StackPanel { Width = 165, Margin = new Thickness(6), Spacing = 6 };
        filtros.Children.Add(new TextBlock { Text = T("CRM.Filter.From", "De fecha:") });
        // Default range runs from one month before today to seven days after it, for example 15
        // March to 22 April when today is 15 April.
        _fDesde = new DatePicker { SelectedDate = new DateTimeOffset(DateTime.Today.AddMonths(-1)), Width = 150 };
        filtros.Children.Add(_fDesde);
        filtros.Children.Add(new TextBlock { Text = T("CRM.Filter.To", "A fecha:") });
        _fHasta = new DatePicker { SelectedDate = new DateTimeOffset(DateTime.Today.AddDays(7)), Width = 150 };
        filtros.Children.Add(_fHasta);
        filtros.Children.Add(new TextBlock { Text = $"{T("CRM.Tipo", "Tipo")}:" });
        _fTipo = Txt(55);
        // The filter lookups pass no description box, so only the chosen code is written into the
        // filter.
        filtros.Children.Add(WrapLookup(_fTipo, (_, _) => ElegirTipo(_fTipo, null)));
        filtros.Children.Add(new TextBlock { Text = $"{T("CRM.Estado", "Estado")}:" });
        _fEstado = Txt(55);
        filtros.Children.Add(WrapLookup(_fEstado, (_, _) => ElegirEstado(_fEstado, null)));
        filtros.Children.Add(new TextBlock { Text = $"{T("CRM.Cerrado", "Cerrado")}:" });
        _rbCerradoNo = new RadioButton { Content = "NO", IsChecked = false };
        _rbCerradoSi = new RadioButton { Content = "SI", IsChecked = false };
        // Exactly one of the three options is checked by default; `AplicarFiltros` turns them into
        // a three-state closed filter.
        _rbCerradoTodos = new RadioButton { Content = T("CRM.Todos", "Todos"), IsChecked = true };
        filtros.Children.Add(_rbCerradoNo);
        filtros.Children.Add(_rbCerradoSi);
        filtros.Children.Add(_rbCerradoTodos);
        var go = new Button { Content = T("Common.Search", "Buscar"), Height = 32, Margin = new Thickness(0, 8, 0, 0) };
        go.Click += (_, _) => AplicarFiltros();
        filtros.Children.Add(go);
        DockPanel.SetDock(filtros, Dock.Right);
        root.Children.Add(filtros);
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _items,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
            Margin = new Thickness(8)
        };
        _grid.Columns.Add(Col(T("CRM.CodCliente", "C.Cliente"), "CodCliente", 130));
        _grid.Columns.Add(Col(T("CRM.Tipo", "Tip"), "Tipo", 45));
        _grid.Columns.Add(Col(T("CRM.Crea", "Crea"), "Crea", 90));
        _grid.Columns.Add(Col(T("CRM.Fecha", "Fecha"), "Fecha", 95));
        _grid.Columns.Add(Col(T("CRM.Hora", "Hora"), "Hora", 80));
        _grid.Columns.Add(Col(T("CRM.Duracion", "Duracion"), "Duracion", 80));
        _grid.Columns.Add(Col(T("CRM.Estado", "Est"), "Estado", 55));
        _grid.Columns.Add(Col(T("CRM.Asunto", "Asunto"), "Asunto", 260));
        _grid.SelectionChanged += (_, _) =>
        {
            // Selecting a row only replaces `_actual` in browse mode, so while editing, the form
            // keeps the values being typed.
            if (!_editando && _grid.SelectedItem is CrmIncidencia i) { _actual = i; CargarPantalla(); }
        };
        _grid.DoubleTapped += (_, _) => _tabs.SelectedIndex = 1;
        root.Children.Add(_grid);
        return root;
    }
    /// <summary>
    /// Lays out label and value pairs in four columns over seven rows; the last row is star-sized
    /// so the notes box takes the leftover height.
    /// </summary>
    private Control CrearTabGeneral()
    {
        var g = new Grid { Margin = new Thickness(10) };
        g.ColumnDefinitions = new ColumnDefinitions("90,*,90,*");
        g.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*");
        _txtAsunto = Txt(double.NaN);
        Add(g, Label($"{T("CRM.Asunto", "Asunto")} :"), 0, 0);
        AddSpan(g, _txtAsunto, 0, 1, 1, 3);
        _txtCrea = Txt(170);
        _txtRealiza = Txt(170);
        Add(g, Label($"{T("CRM.Crea", "Crea")} :"), 1, 0); Add(g, _txtCrea, 1, 1);
        Add(g, Label($"{T("CRM.Realiza", "Realiza")} :"), 1, 2); Add(g, _txtRealiza, 1, 3);
        _dpFecha = new DatePicker { Width = 130 };
        _txtHora = Txt(90);
        _txtDuracion = Txt(100);
        Add(g, Label($"{T("CRM.FechaHora", "Fecha/Hora")} :"), 2, 0);
        var fch = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fch.Children.Add(_dpFecha); fch.Children.Add(_txtHora);
        Add(g, fch, 2, 1);
        Add(g, Label($"{T("CRM.Duracion", "Duracion")} :"), 2, 2); Add(g, _txtDuracion, 2, 3);
        _txtContacto = Txt(double.NaN);
        Add(g, Label($"{T("CRM.Contacto", "Contacto")} :"), 3, 0); Add(g, _txtContacto, 3, 1);
        _txtTipo = Txt(55);
        _txtTipoDescripcion = Txt(double.NaN);
        Add(g, Label($"{T("CRM.Tipo", "Tipo")} :"), 3, 2);
        // The out parameter hands back the lookup button so that `SetEditando` can toggle it with
        // the fields.
        Add(g, WrapLookupEdicion(_txtTipo, _txtTipoDescripcion, out _btnTipoLookup, (_, _) => ElegirTipo(_txtTipo, _txtTipoDescripcion)), 3, 3);
        _txtTel = Txt(double.NaN);
        Add(g, Label($"{T("CRM.Tel", "Tel. o Correo")} :"), 4, 0); Add(g, _txtTel, 4, 1);
        _txtEstado = Txt(55);
        _txtEstadoDescripcion = Txt(double.NaN);
        Add(g, Label($"{T("CRM.Estado", "Estado")} :"), 4, 2);
        Add(g, WrapLookupEdicion(_txtEstado, _txtEstadoDescripcion, out _btnEstadoLookup, (_, _) => ElegirEstado(_txtEstado, _txtEstadoDescripcion)), 4, 3);
        // Both focus loss and every text change refresh the description, and each call asks the
        // repository for the full type list again.
        _txtTipo.LostFocus += (_, _) => ResolverDescripcionTipoManual();
        _txtTipo.TextChanged += (_, _) => ResolverDescripcionTipoManual();
        _txtEstado.LostFocus += (_, _) => ResolverDescripcionEstadoManual();
        _txtEstado.TextChanged += (_, _) => ResolverDescripcionEstadoManual();
        _txtPass = Txt(150);
        _txtRepetir = Txt(150);
        _txtPass.PasswordChar = '*';
        _txtRepetir.PasswordChar = '*';
        Add(g, Label($"{T("CRM.Password", "Proteger por contraseña")} :"), 5, 0); Add(g, _txtPass, 5, 1);
        Add(g, Label($"{T("CRM.Repetir", "Repetir")} :"), 5, 2); Add(g, _txtRepetir, 5, 3);
        _txtObservaciones = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, Background = Brushes.LightYellow };
        AddSpan(g, _txtObservaciones, 6, 0, 1, 4);
        return new ScrollViewer { Content = g, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }
    /// <summary>
    /// Reloads every incident of the client and ignores the filter controls, so Refresh drops any
    /// active filter.
    /// </summary>
    private void Cargar()
    {
        _items.Clear();
        foreach (var i in _repository.ObtenerIncidenciasCliente(_codCliente))
            _items.Add(i);
        // With rows, the first one becomes current; with none, a blank record is prepared without
        // leaving browse mode or switching tabs.
        if (_items.Count > 0) { _grid.SelectedItem = _items[0]; _actual = _items[0]; }
        else Nuevo(true);
        CargarPantalla();
    }
    private void AplicarFiltros()
    {
        // Only the date part is passed, so a range ending on 22 April includes that day whatever
        // time the picker holds.
        DateTime? desde = _fDesde.SelectedDate?.DateTime.Date;
        DateTime? hasta = _fHasta.SelectedDate?.DateTime.Date;
        bool? cerrado = _rbCerradoTodos.IsChecked == true ? null : _rbCerradoSi.IsChecked == true;
        var datos = _repository.ObtenerIncidenciasFiltradas(_codCliente, desde, hasta, _fTipo.Text?.Trim() ?? string.Empty, _fEstado.Text?.Trim() ?? string.Empty, cerrado);
        _items.Clear();
        foreach (var r in datos)
            _items.Add(r);
        // When nothing matches, the grid empties but `_actual` and the form keep showing the
        // previous record.
        if (_items.Count > 0) { _grid.SelectedItem = _items[0]; _actual = _items[0]; CargarPantalla(); }
    }
    /// <summary>
    /// With `soloPreparar` set, only the form is filled with defaults; otherwise the window also
    /// opens the detail tab and enters edit mode.
    /// </summary>
    private void Nuevo(bool soloPreparar = false)
    {
        // Defaults the creator and performer to the current user and stamps today's date; the time
        // is text, such as "14:05:09".
        _actual = new CrmIncidencia
        {
            CodCliente = _codCliente,
            Crea = _usuarioActual,
            Realiza = _usuarioActual,
            Fecha = DateTime.Today,
            Hora = DateTime.Now.ToString("HH:mm:ss"),
            Estado = "S"
        };
        CargarPantalla();
        if (!soloPreparar)
        {
            _tabs.SelectedIndex = 1;
            SetEditando(true);
        }
    }
    private void Aceptar()
    {
        // Ignored outside edit mode so the accept button cannot save a record that was only being
        // browsed.
        if (!_editando) return;
        // Both password boxes are trimmed and compared case-sensitively; two empty boxes count as
        // equal, so a record without a password passes.
        if (!string.Equals(_txtPass.Text?.Trim() ?? string.Empty, _txtRepetir.Text?.Trim() ?? string.Empty, StringComparison.Ordinal))
        {
            _tabs.SelectedIndex = 1;
            // The dialog's task is discarded, so this method goes on to focus the repeat box and
            // return while the message is still open.
            _ = new Window
            {
                Title = T("CRM.Window.Title", "Mantenimiento CRM Clientes"),
                Width = 320,
                Height = 120,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBlock { Text = T("CRM.Password.Mismatch", "Las contraseñas no coinciden."), Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap }
            }.ShowDialog(this);
            _txtRepetir.Focus();
            return;
        }
        // Copies the form into `_actual` before handing it to the repository; after the reload,
        // the first row becomes current, not necessarily the saved one.
        GuardarPantalla();
        _repository.Guardar(_actual);
        Cargar();
        SetEditando(false);
    }
    /// <summary>
    /// Leaves edit mode before refilling the form, so the code text changes it triggers do not
    /// re-resolve descriptions; `_actual` was never written during editing, so all fields revert.
    /// </summary>
    private void Cancelar() { SetEditando(false); CargarPantalla(); }
    private void Eliminar()
    {
        // Acts on the row selected in the grid rather than on `_actual`, then reloads the full
        // unfiltered list.
        if (_grid.SelectedItem is not CrmIncidencia r) return;
        _repository.Eliminar(r);
        Cargar();
    }
    /// <summary>
    /// Moves from the position of `_actual`; a record absent from the list counts as index 0, so
    /// Next from a new record goes to index 1.
    /// </summary>
    private void MoverRelativo(int delta)
    {
        if (_items.Count == 0) return;
        int idx = _items.IndexOf(_actual);
        if (idx < 0) idx = 0;
        // Clamping keeps navigation at the ends: with 5 rows and `_actual` at index 4, a delta of
        // +1 gives 5, clamped back to 4.
        MoverA(Math.Clamp(idx + delta, 0, _items.Count - 1));
    }
    private void MoverA(int idx)
    {
        if (_items.Count == 0) return;
        idx = Math.Clamp(idx, 0, _items.Count - 1);
        _actual = _items[idx];
        _grid.SelectedItem = _actual;
        // Keeps the grid selection and scroll position in step with the record shown on the detail
        // tab.
        _grid.ScrollIntoView(_actual, null);
        CargarPantalla();
    }
    /// <summary>
    /// Copies every field of `_actual` into its control; a record without a date shows today.
    /// </summary>
    private void CargarPantalla()
    {
        _txtCodCliente.Text = _codCliente;
        _txtNombreCliente.Text = _nombreCliente;
        _txtAsunto.Text = _actual.Asunto;
        _txtCrea.Text = _actual.Crea;
        _txtRealiza.Text = _actual.Realiza;
        // When editing, setting the type and state codes below fires their text handlers, which
        // replace the stored descriptions with repository lookups.
        _dpFecha.SelectedDate = _actual.Fecha ?? DateTime.Today;
        _txtHora.Text = _actual.Hora;
        _txtDuracion.Text = _actual.Duracion;
        _txtContacto.Text = _actual.Contacto;
        _txtTel.Text = _actual.Tel;
        _txtTipo.Text = _actual.Tipo;
        _txtTipoDescripcion.Text = _actual.TipoDescripcion;
        _txtEstado.Text = _actual.Estado;
        _txtEstadoDescripcion.Text = _actual.EstadoDescripcion;
        // _txtRepetir is filled with the same value and compared in Aceptar, not read in GuardarPantalla.
        _txtPass.Text = _actual.Pass;
        _txtRepetir.Text = _actual.Pass;
        _txtObservaciones.Text = _actual.Observaciones;
    }
    private void GuardarPantalla()
    {
        // Resolves both descriptions first, so a typed code that exists in the repository saves
        // with its matching description.
        ResolverDescripcionTipoManual();
        ResolverDescripcionEstadoManual();
        _actual.CodCliente = _codCliente;
        _actual.Asunto = _txtAsunto.Text?.Trim() ?? string.Empty;
        _actual.Crea = _txtCrea.Text?.Trim() ?? _usuarioActual;
        _actual.Realiza = _txtRealiza.Text?.Trim() ?? _usuarioActual;
        // An empty date picker saves today's date with no time part.
        _actual.Fecha = _dpFecha.SelectedDate?.DateTime.Date ?? DateTime.Today;
        _actual.Hora = _txtHora.Text?.Trim() ?? string.Empty;
        _actual.Duracion = _txtDuracion.Text?.Trim() ?? string.Empty;
        _actual.Contacto = _txtContacto.Text?.Trim() ?? string.Empty;
        _actual.Tel = _txtTel.Text?.Trim() ?? string.Empty;
        _actual.Tipo = _txtTipo.Text?.Trim() ?? string.Empty;
        _actual.TipoDescripcion = _txtTipoDescripcion.Text?.Trim() ?? string.Empty;
        _actual.Estado = _txtEstado.Text?.Trim() ?? string.Empty;
        _actual.EstadoDescripcion = _txtEstadoDescripcion.Text?.Trim() ?? string.Empty;
        _actual.Pass = _txtPass.Text?.Trim() ?? string.Empty;
        // Notes are stored untrimmed so leading spaces and line breaks are kept.
        _actual.Observaciones = _txtObservaciones.Text ?? string.Empty;
    }
    /// <summary>
    /// Toggles every editable input together; the client code and name boxes are left out and stay
    /// read-only in both modes.
    /// </summary>
    private void SetEditando(bool value)
    {
        _editando = value;
        _toolbar.SetEditing(value);
        _toolbar.PrepararUsoDirecto();
        foreach (var tb in new[] { _txtAsunto, _txtCrea, _txtRealiza, _txtHora, _txtDuracion, _txtContacto, _txtTel, _txtTipo, _txtTipoDescripcion, _txtEstado, _txtEstadoDescripcion, _txtPass, _txtRepetir, _txtObservaciones })
            SetEdit(tb, value);
        // Both enablement and hit testing are switched, so pickers and lookup buttons neither
        // respond nor look active in browse mode.
        _dpFecha.IsEnabled = value;
        _dpFecha.IsHitTestVisible = value;
        _btnTipoLookup.IsEnabled = value;
        _btnTipoLookup.IsHitTestVisible = value;
        _btnEstadoLookup.IsEnabled = value;
        _btnEstadoLookup.IsHitTestVisible = value;
    }
    /// <summary>
    /// Runs only in edit mode, so browsing keeps the description stored with the record; an empty
    /// code clears the description box.
    /// </summary>
    private void ResolverDescripcionTipoManual()
    {
        if (!_editando || _txtTipoDescripcion == null) return;
        string codigo = _txtTipo.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(codigo))
        {
            _txtTipoDescripcion.Text = string.Empty;
            return;
        }
        // Codes match after trimming and ignoring case, so " ab " finds a type stored as "AB"; an
        // unknown code leaves the description empty.
        var tipo = _repository.ObtenerTipos().FirstOrDefault(t => string.Equals(t.Codigo?.Trim(), codigo, StringComparison.OrdinalIgnoreCase));
        _txtTipoDescripcion.Text = tipo?.Descripcion ?? string.Empty;
    }
    /// <summary>
    /// Same rules as the type lookup, applied to the state code and the repository's state list.
    /// </summary>
    private void ResolverDescripcionEstadoManual()
    {
        if (!_editando || _txtEstadoDescripcion == null) return;
        string codigo = _txtEstado.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(codigo))
        {
            _txtEstadoDescripcion.Text = string.Empty;
            return;
        }
        var estado = _repository.ObtenerEstados().FirstOrDefault(e => string.Equals(e.Codigo?.Trim(), codigo, StringComparison.OrdinalIgnoreCase));
        _txtEstadoDescripcion.Text = estado?.Descripcion ?? string.Empty;
    }
    /// <summary>
    /// Opens the type maintenance window with the repository's list, save and delete methods, so
    /// types can be edited there as well as chosen.
    /// </summary>
    private async void ElegirTipo(TextBox target, TextBox? descTarget)
    {
        var win = new CrmLookupMaintenanceWindow(
            T("CRM.Tipo.Window", "IncidenciaTipo"),
            _repository.ObtenerTipos,
            _repository.GuardarTipo,
            _repository.EliminarTipo,
            false);
        var res = await win.ShowDialog<CrmLookupItem?>(this);
        // When the dialog closes without a result, the item selected in it is used instead; with
        // neither, the target stays unchanged.
        if (res == null) res = win.SelectedLookup;
        if (res == null) return;
        target.Text = res.Codigo;
        // In edit mode, the code assignment above already resolves a description; this line then
        // sets the one from the chosen item.
        if (descTarget != null) descTarget.Text = res.Descripcion;
    }
    /// <summary>
    /// Mirrors `ElegirTipo` for states, with its own window title and the repository's state
    /// methods.
    /// </summary>
    private async void ElegirEstado(TextBox target, TextBox? descTarget)
    {
        var win = new CrmLookupMaintenanceWindow(
            T("CRM.Estados.Window", "Estados"),
            _repository.ObtenerEstados,
            _repository.GuardarEstado,
            _repository.EliminarEstado,
            true);
        var res = await win.ShowDialog<CrmLookupItem?>(this);
        if (res == null) res = win.SelectedLookup;
        if (res == null) return;
        target.Text = res.Codigo;
        if (descTarget != null) descTarget.Text = res.Descripcion;
    }
    /// <summary>
    /// Shows a read-only code and description list in a modal window and returns the double-tapped
    /// item, or null when closed another way.
    /// </summary>
    private async Task<CrmLookupItem?> SelectorLookupAsync(string title, List<CrmLookupItem> items, string current)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = items,
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All
        };
        grid.Columns.Add(Col(T("Common.Code", "Código"), "Codigo", 120));
        grid.Columns.Add(Col(T("Common.Description", "Descripción"), "Descripcion", 300));
        // Preselects the entry whose code matches `current` ignoring case, or the first entry when
        // none match.
        grid.SelectedItem = items.FirstOrDefault(i => i.Codigo.Equals(current, StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault();
        var win = new Window { Title = title, Width = 560, Height = 400, Content = grid, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        grid.DoubleTapped += (_, _) => { if (grid.SelectedItem is CrmLookupItem it) win.Close(it); };
        return await win.ShowDialog<CrmLookupItem?>(this);
    }
    /// <summary>
    /// Columns bind by property name, so the binding string must match a property of the row type
    /// exactly.
    /// </summary>
    private static Avalonia.Controls.DataGridTextColumn Col(string header, string binding, double width)
        => new() { Header = header, Binding = new Avalonia.Data.Binding(binding), Width = new DataGridLength(width) };
    private static TextBlock Label(string text)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
    /// <summary>
    /// New boxes start in the read-only colour; `SetEdit` later switches them between yellow and
    /// white.
    /// </summary>
    private static TextBox Txt(double width)
        => new()
        {
            Width = double.IsNaN(width) ? double.NaN : width,
            MinHeight = 24,
            Background = Brushes.LightYellow,
            Margin = new Thickness(4)
        };
    /// <summary>
    /// A read-only box is also not focusable or hit-testable, so in browse mode it cannot be
    /// clicked or reached with Tab.
    /// </summary>
    private static void SetEdit(TextBox tb, bool edit)
    {
        tb.IsReadOnly = !edit;
        tb.IsHitTestVisible = edit;
        tb.Focusable = edit;
        tb.Background = edit ? Brushes.White : Brushes.LightYellow;
    }
    private static Button Btn(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var b = new Button { Content = text, Width = 34, Height = 28, FontSize = 16, Background = Brushes.White };
        b.Click += click;
        return b;
    }
    /// <summary>
    /// Builds a fixed-size button with a vector icon and attaches the given click handler.
    /// </summary>
    private static Button LookupButton(EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var icon = new PathIcon
        {
            Data = Geometry.Parse("M9.5,3A6.5,6.5 0,0 1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0,0 1 3,9.5A6.5,6.5 0,0 1 9.5,3M9.5,5C7,5 5,7 5,9.5S7,14 9.5,14 14,12 14,9.5 12,5 9.5,5Z"),
            Width = 16,
            Height = 16,
            Foreground = new SolidColorBrush(Color.Parse("#0F172A"))
        };
        var b = new Button
        {
            Content = icon,
            Width = 34,
            Height = 28,
            Background = Brushes.White,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        b.Click += click;
        return b;
    }
    /// <summary>
    /// Places a lookup button after a code box; used by the filters, whose buttons are never
    /// disabled.
    /// </summary>
    private static StackPanel WrapLookup(TextBox tb, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(tb);
        sp.Children.Add(LookupButton(click));
        return sp;
    }

    /// <summary>
    /// Places a code box, its lookup button and its description box on one row, handing the button
    /// back so its enablement can follow edit mode.
    /// </summary>
    private static StackPanel WrapLookupEdicion(TextBox codigo, TextBox descripcion, out Button lookupButton, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        lookupButton = LookupButton(click);
        sp.Children.Add(codigo);
        sp.Children.Add(lookupButton);
        sp.Children.Add(descripcion);
        return sp;
    }
    private static void Add(Grid g, Control c, int row, int col)
    {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        g.Children.Add(c);
    }
    /// <summary>
    /// Like `Add`, but also sets row and column spans, as the subject and notes fields need.
    /// </summary>
    private static void AddSpan(Grid g, Control c, int row, int col, int rs, int cs)
    {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        Grid.SetRowSpan(c, rs);
        Grid.SetColumnSpan(c, cs);
        g.Children.Add(c);
    }
    /// <summary>
    /// Looks up a localized text by key through `RuntimeI18n`, passing the Spanish text as the
    /// fallback.
    /// </summary>
    private static string T(string key, string fallback) => RuntimeI18n.T(key, fallback);
}
