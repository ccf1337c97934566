/*
 * Shows a window for browsing and editing client or group special prices (ClientePrecioEspecial).
 * A read-only grid lists every record passed in, and a detail tab shows the current record either
 * as an article price or as a family/subfamily price. Every read and write of a record goes
 * through reflection by property name (GetValue, SetValue and their helpers), so renaming a model
 * property silently leaves that field blank or unsaved. _precio is the shared current record: grid
 * selection, the navigation buttons and Nuevo replace it, CargarDatosEnPantalla copies it to the
 * controls, GuardarDatosDesdePantalla copies the controls back, and Aceptar closes the window
 * returning it. Lookup dialogs for article, currency, family and subfamily are built in code, and
 * they fill themselves from repository types found by name in this assembly, then from tables on
 * the company connection, then from values the records already hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

using SolvaDor.Shared.Controls;
namespace SolvaDor.Modules.Clientes.Views;

public partial class TarifaWindow : Window
{
    /// <summary>
    /// Current record shown in the form. Grid selection, MoverA and Nuevo replace it, the lookup
    /// callbacks write into it straight away, and Aceptar returns this exact instance as the dialog
    /// result.
    /// </summary>
    private ClientePrecioEspecial _precio;
    /// <summary>
    /// Records behind the selection grid and the F/P/S/U navigation. The constructor builds it as a
    /// fresh list, so adding to it here does not change the caller's collection, and it always
    /// holds the record given to the constructor.
    /// </summary>
    private readonly List<ClientePrecioEspecial> _todosPrecios;
    /// <summary>
    /// True while the form is unlocked. ActualizarHabilitados reads it to decide which boxes are
    /// writable, and the Opened handler reads it to sync the toolbar.
    /// </summary>
    private bool _modoEdicion;
    /// <summary>
    /// When true, Cancelar closes the window with a null result instead of only reverting the form.
    /// It starts as the constructor's iniciarEdicion and Nuevo sets it.
    /// </summary>
    private bool _esNuevo;
    /// <summary>
    /// Switches the header to the layout with an origin combo and a lookup button. In edit mode it
    /// also locks the type radios and the article and family codes, while it unlocks the
    /// client/group code and the article discount, commission and formula boxes.
    /// </summary>
    private readonly bool _permitirEditarCliGru;
    /// <summary>
    /// Created only when _permitirEditarCliGru is true; otherwise this stays null, which is why
    /// SetModoEdicion checks it before use.
    /// </summary>
    private ComboBox? _cmbOrigenCliGru;
    private Button? _btnLookupCliGru;

    // --- Controles de interfaz ---
    private RegistroBar? _toolbar;
    /// <summary>
    /// Index 0 is the selection grid and index 1 is the detail form; this order comes from
    /// CrearTabs.
    /// </summary>
    private TabControl? _tabs;
    /// <summary>
    /// Its ItemsSource is the same _todosPrecios list instance, and its SelectedItem wins over
    /// _precio whenever the form reloads.
    /// </summary>
    private DataGrid? _gridSeleccion;
    private TextBox? _txtCodCliGru;
    private TextBox? _txtNombreCliGru;
    private RadioButton? _rbArticulo;
    private RadioButton? _rbFamilia;
    private TextBox? _txtCodArticulo;
    private TextBox? _txtDescripcionArticulo;
    private TextBox? _txtCodMoneda;
    private TextBox? _txtDescripcionMoneda;
    private TextBox? _txtPrecio;
    /// <summary>
    /// The article discount and commission boxes and the family ones (_txtDtoLineaFam,
    /// _txtComisionFam) are all loaded from the same DtoLinea and Comision properties. Which pair
    /// gets saved depends on the checked radio.
    /// </summary>
    private TextBox? _txtDtoLineaArt;
    private TextBox? _txtComisionArt;
    private TextBox? _txtFormulaCalculo;
    /// <summary>
    /// Edits FechaUltModif. When no date is picked, today's date is saved.
    /// </summary>
    private DatePicker? _dpFechaModificacion;
    private TextBox? _txtCodFamilia;
    private TextBox? _txtDescripcionFamilia;
    private TextBox? _txtCodSubFamilia;
    private TextBox? _txtDescripcionSubFamilia;
    private TextBox? _txtDtoLineaFam;
    private TextBox? _txtComisionFam;

    /// <summary>
    /// Looks up localized text through RuntimeI18n.T; the second argument is the Spanish text used
    /// as fallback.
    /// </summary>
    private static string TT(string key, string fallback) => SolvaDor.Shared.Localization.RuntimeI18n.T(key, fallback);

    /// <summary>
    /// The shorter constructors chain to the full one, defaulting to read-only mode, no extra
    /// records and no client/group editing.
    /// </summary>
    public TarifaWindow(ClientePrecioEspecial precio) : this(precio, false) { }
    public TarifaWindow(ClientePrecioEspecial precio, bool iniciarEdicion) : this(precio, iniciarEdicion, null) { }
    public TarifaWindow(ClientePrecioEspecial precio, bool iniciarEdicion, IEnumerable<ClientePrecioEspecial>? todosPrecios) : this(precio, iniciarEdicion, todosPrecios, false) { }
    /// <summary>
    /// Main constructor. It stores the options, builds the controls, loads the record and sets the
    /// lock state, in that order.
    /// </summary>
    public TarifaWindow(ClientePrecioEspecial precio, bool iniciarEdicion, IEnumerable<ClientePrecioEspecial>? todosPrecios, bool permitirEditarCliGru)
    {
        _permitirEditarCliGru = permitirEditarCliGru;
        // A null record is replaced by an empty one, so every later reflection call has a target.
        _precio = precio ?? new ClientePrecioEspecial();
        // Null entries from the caller are dropped so the grid and IndexOf never meet a null
        // record.
        _todosPrecios = todosPrecios?.Where(p => p != null).ToList() ?? new List<ClientePrecioEspecial>();
        // Adding the current record guarantees that the grid can select it and that IndexOf finds
        // it when navigation starts.
        if (!_todosPrecios.Contains(_precio)) _todosPrecios.Add(_precio);
        // A window opened directly in edit mode counts as new, so Cancel closes it rather than
        // returning to browse mode.
        _esNuevo = iniciarEdicion;

        Title = TT("Tarifas.Title", "Tarifas");
        Width = 720;
        Height = 560;
        MinWidth = 640;
        MinHeight = 500;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;
        // The layout has to exist before CargarDatosEnPantalla and SetModoEdicion, because both
        // dereference the control fields with the null-forgiving operator.
        Content = CrearLayout();
        CargarDatosEnPantalla();
        // Runs after the load so that ActualizarHabilitados sees the radio state of the loaded
        // record.
        SetModoEdicion(iniciarEdicion);
        // El grid de seleccion sigue siendo la lista/browse principal.
        // Los botones F, P, S, U navegan entre registros, no entre pestañas.
        _tabs!.SelectedIndex = 1;
    }

    /// <summary>
    /// LastChildFill makes the last child, the tab control, take the remaining space. The toolbar
    /// and the header are docked Top in the order they are added, so the toolbar sits above the
    /// header.
    /// </summary>
    private Control CrearLayout()
    {
        var root = new DockPanel { LastChildFill = true, Background = new SolidColorBrush(Color.Parse("#D4D0C8")) };
        root.Children.Add(CrearBarra());
        root.Children.Add(CrearCabecera());
        root.Children.Add(CrearTabs());
        return root;
    }

    /// <summary>
    /// Builds the record toolbar and wires each of its buttons to this window's navigation and edit
    /// methods.
    /// </summary>
    private Control CrearBarra()
    {
        _toolbar = new RegistroBar();
        _toolbar.PrepararUsoDirecto();
        // Labels of the fields offered by the toolbar's search box.
        _toolbar.SetCamposBusqueda("Cli./Grupo", "Articulo", "Descripcion", "Familia", "SubFamilia", "Precio");
        _toolbar.SetEditing(false);
        // After the window opens, the toolbar is prepared again and its edit state resynced at
        // Loaded priority. This way a window started with iniciarEdicion shows the accept/cancel
        // state once layout has run.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _toolbar?.PrepararUsoDirecto();
            _toolbar?.SetEditing(_modoEdicion);
        }, Avalonia.Threading.DispatcherPriority.Loaded);

        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => SetModoEdicion(true);
        // Only clears the on-screen fields through LimpiarDatos. The record stays in _todosPrecios
        // and keeps its values unless Aceptar saves the cleared form.
        _toolbar.EliminarButton.Click += (_, _) => LimpiarDatos();
        _toolbar.ImprimirButton.Click += (_, _) => { };
        _toolbar.RefrescarButton.Click += (_, _) => CargarDatosEnPantalla();
        // Search switches to the selection grid tab; the grid itself does the browsing.
        _toolbar.BuscarButton.Click += (_, _) => _tabs!.SelectedIndex = 0;
        _toolbar.PrimeroButton.Click += (_, _) => MoverA(0);
        _toolbar.AnteriorButton.Click += (_, _) => MoverRelativo(-1);
        _toolbar.SiguienteButton.Click += (_, _) => MoverRelativo(1);
        // With an empty list this passes -1, which MoverA ignores because it returns on Count ==
        // 0.
        _toolbar.UltimoButton.Click += (_, _) => MoverA(_todosPrecios.Count - 1);
        // Closing with null gives the caller the same result as cancelling a new record.
        _toolbar.SalirRegistroButton.Click += (_, _) => Close(null);
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();

        DockPanel.SetDock(_toolbar, Dock.Top);
        return _toolbar;

    }

    /// <summary>
    /// Builds the client/group header row. With editing allowed the columns are label 85, origin
    /// combo 80, code 135, "..." button 32, name label 70 and the name filling the rest; otherwise
    /// the combo and button columns are left out.
    /// </summary>
    private Control CrearCabecera()
    {
        var g = new Grid
        {
            Margin = new Thickness(8, 7, 8, 5),
            ColumnDefinitions = new ColumnDefinitions(_permitirEditarCliGru ? "85,80,135,32,70,*" : "85,135,70,*"),
            RowDefinitions = new RowDefinitions("28")
        };
        // The code box starts read-only; SetModoEdicion unlocks it only when _permitirEditarCliGru
        // is true.
        _txtCodCliGru = Txt(135);
        SolvaDor.Shared.Controls.AtajoDeCuenta.SetActivo(_txtCodCliGru, true);
        _txtNombreCliGru = Txt(double.NaN);
        Add(g, Label($"{TT("Tarifas.CliGrupo", "Cli./Grupo")} :"), 0, 0);
        if (_permitirEditarCliGru)
        {
            // The combo items are localized text, but only SelectedIndex is used: 1 means "Grupo"
            // and 0 means "Cliente", so saving writes the Spanish keyword whatever the language.
            _cmbOrigenCliGru = new ComboBox
            {
                ItemsSource = new[] { TT("Common.Client", "Cliente"), TT("Common.Group", "Grupo") },
                SelectedIndex = string.Equals(_precio.Origen, "Grupo", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                Width = 80,
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0)
            };
            _btnLookupCliGru = new Button { Content = "...", Width = 32, Height = 28, Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0) };
            // The handler awaits the dialog, so the window stays usable for other events while the
            // lookup is modal.
            _btnLookupCliGru.Click += async (_, _) => await AbrirClienteGrupoDesdeTarifaAsync();
            Add(g, _cmbOrigenCliGru, 0, 1);
            Add(g, _txtCodCliGru, 0, 2);
            Add(g, _btnLookupCliGru, 0, 3);
            Add(g, Label($"{TT("Common.Name", "Nombre")} :"), 0, 4);
            Add(g, _txtNombreCliGru, 0, 5);
        }
        else
        {
            Add(g, _txtCodCliGru, 0, 1);
            Add(g, Label($"{TT("Common.Name", "Nombre")} :"), 0, 2);
            Add(g, _txtNombreCliGru, 0, 3);
        }
        DockPanel.SetDock(g, Dock.Top);
        return g;
    }

    /// <summary>
    /// Picks the lookup source from the origin combo. Index 1 searches TipoCliente by CodTipo and
    /// Descripcion; otherwise it searches Clientes by CodCliente and the first name column
    /// available. A cancelled dialog returns null and leaves both boxes unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task AbrirClienteGrupoDesdeTarifaAsync()
    {
        var origenGrupo = _cmbOrigenCliGru?.SelectedIndex == 1;
        TarifaLookupWindow win = origenGrupo
            ? new TarifaLookupWindow("TipoCliente", "CodTipo", "Descripcion")
            : new TarifaLookupWindow("Clientes", "CodCliente", "Nombre", "RazonSocial", "NombreFiscal", "NombreComercial");

        var seleccion = await win.ShowDialog<TarifaLookupWindow.LookupResult?>(this);
        if (seleccion == null) return;

        // Only the text boxes change here. The code reaches the record later through
        // GuardarDatosDesdePantalla, while the name box is display only and is never saved.
        _txtCodCliGru!.Text = seleccion.Code;
        _txtNombreCliGru!.Text = seleccion.Description;
    }

    /// <summary>
    /// The two TabItems are given as ItemsSource, and their order fixes the indices used by the
    /// toolbar and the grid's double-tap.
    /// </summary>
    private Control CrearTabs()
    {
        _tabs = new TabControl
        {
            FontSize = 12,
            Margin = new Thickness(0),
            ItemsSource = new object[]
            {
                new TabItem { Header = TT("Common.Selection", "Selección"), FontSize = 12, Content = CrearSeleccion() },
                new TabItem { Header = TT("Common.General", "Generales"), FontSize = 12, Content = CrearGenerales() }
            }
        };
        return _tabs;
    }

    /// <summary>
    /// The grid is read-only and binds each column by property name. A column whose property does
    /// not exist on ClientePrecioEspecial simply shows nothing.
    /// </summary>
    private Control CrearSeleccion()
    {
        // El grid muestra todos los registros; F/P/S/U abren el registro seleccionado.
        _gridSeleccion = new DataGrid
        {
            Margin = new Thickness(8),
            FontSize = 12,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _todosPrecios,
            SelectedItem = _precio,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All
        };
        var grid = _gridSeleccion;
        // Choosing a row makes it the current record and reloads the form, so browsing the grid
        // also drives the detail tab.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is ClientePrecioEspecial p)
            {
                _precio = p;
                CargarDatosEnPantalla();
            }
        };
        grid.Columns.Add(Col(TT("Tarifas.CliGrupo", "Cli./Grupo"), "CodCliGru", 105));
        grid.Columns.Add(Col(TT("Tarifas.Articulo", "Artículo"), "CodArticulo", 115));
        grid.Columns.Add(Col(TT("Common.Description", "Descripción"), "DescripcionArticulo", 260));
        grid.Columns.Add(Col(TT("Tarifas.Familia", "Familia"), "CodFamilia", 95));
        grid.Columns.Add(Col(TT("Tarifas.SubFamilia", "SubFamilia"), "CodSubFamilia", 95));
        grid.Columns.Add(Col(TT("Tarifas.Precio", "Precio"), "Precio", 80));
        grid.Columns.Add(Col(TT("Tarifas.Dto", "Dto"), "DtoLinea", 70));
        grid.Columns.Add(Col(TT("Tarifas.Comision", "Comisión"), "Comision", 80));
        // A double-tap opens the detail tab for the record that has just been selected.
        grid.DoubleTapped += (_, _) => _tabs!.SelectedIndex = 1;
        return grid;
    }

    /// <summary>
    /// Builds the detail tab: an article/family radio pair above the article and family group
    /// boxes, inside a scroll viewer for small window sizes.
    /// </summary>
    private Control CrearGenerales()
    {
        var sv = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var panel = new StackPanel { Margin = new Thickness(10), Spacing = 10 };
        sv.Content = panel;

        var tipo = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 26, Margin = new Thickness(0, 2, 0, 0) };
        // The shared GroupName keeps exactly one of the two radios checked once either is set.
        _rbArticulo = new RadioButton { Content = TT("Tarifas.Articulo", "Artículo"), GroupName = "TipoTarifa", FontSize = 12 };
        _rbFamilia = new RadioButton { Content = TT("Tarifas.Familia", "Familia"), GroupName = "TipoTarifa", FontSize = 12 };
        // Both radios re-run ActualizarHabilitados, so switching the type while editing relocks
        // the opposite group at once.
        _rbArticulo.IsCheckedChanged += (_, _) => ActualizarHabilitados();
        _rbFamilia.IsCheckedChanged += (_, _) => ActualizarHabilitados();
        tipo.Children.Add(_rbArticulo); tipo.Children.Add(_rbFamilia);
        panel.Children.Add(tipo);
        panel.Children.Add(CrearGrupoArticulo());
        panel.Children.Add(CrearGrupoFamilia());
        return sv;
    }

    /// <summary>
    /// Article group on a six-column grid: label, code, "…" button, then a description spanning the
    /// last three columns. The price row puts the discount label in column 3, the discount in 4 and
    /// the commission box in 5 with no label of its own.
    /// </summary>
    private Control CrearGrupoArticulo()
    {
        var gb = new GroupBox { Header = TT("Tarifas.Articulo", "Artículo"), Padding = new Thickness(10), FontSize = 12 };
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("105,150,30,*,105,80"),
            RowDefinitions = new RowDefinitions("28,28,28,28"),
            RowSpacing = 5,
            ColumnSpacing = 7
        };
        _txtCodArticulo = Txt(150);
        _txtDescripcionArticulo = Txt(double.NaN);
        _txtCodMoneda = Txt(150);
        _txtDescripcionMoneda = Txt(double.NaN);
        _txtPrecio = Txt(90);
        _txtDtoLineaArt = Txt(70);
        _txtComisionArt = Txt(70);
        _txtFormulaCalculo = Txt(180);
        _dpFechaModificacion = new DatePicker { Width = 135, FontSize = 12 };

        Add(g, Label($"{TT("Tarifas.Articulo", "Artículo")} :"), 0, 0); Add(g, _txtCodArticulo, 0, 1);
        Add(g, LinkBtn("…", TT("Tarifas.OpenArticulo", "Abrir artículo"), (_, _) => AbrirArticuloDesdeTarifa()), 0, 2);
        AddSpan(g, _txtDescripcionArticulo, 0, 3, 1, 3);
        Add(g, Label($"{TT("Tarifas.CodMoneda", "Cod. Moneda")} :"), 1, 0); Add(g, _txtCodMoneda, 1, 1);
        Add(g, LinkBtn("…", TT("Tarifas.OpenMoneda", "Abrir moneda"), (_, _) => AbrirMonedaDesdeTarifa()), 1, 2);
        AddSpan(g, _txtDescripcionMoneda, 1, 3, 1, 3);
        Add(g, Label($"{TT("Tarifas.Precio", "Precio")} :"), 2, 0); Add(g, _txtPrecio, 2, 1);
        Add(g, Label($"{TT("Tarifas.DtoLinea", "Dto. línea")} :"), 2, 3); Add(g, _txtDtoLineaArt, 2, 4); Add(g, _txtComisionArt, 2, 5);
        Add(g, Label($"{TT("Tarifas.Formula", "Fórmula")} :"), 3, 0); Add(g, _txtFormulaCalculo, 3, 1);
        Add(g, Label($"{TT("Tarifas.FechaModif", "Fecha Modif.")} :"), 3, 3); Add(g, _dpFechaModificacion, 3, 4);
        gb.Content = g;
        return gb;
    }

    /// <summary>
    /// Family group on the same six-column layout, with family and subfamily rows followed by
    /// discount and commission.
    /// </summary>
    private Control CrearGrupoFamilia()
    {
        var gb = new GroupBox { Header = TT("Tarifas.Familias", "Familias"), Padding = new Thickness(10), FontSize = 12 };
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("105,150,30,*,105,80"),
            RowDefinitions = new RowDefinitions("28,28,28"),
            RowSpacing = 5,
            ColumnSpacing = 7
        };
        _txtCodFamilia = Txt(150); _txtDescripcionFamilia = Txt(double.NaN);
        _txtCodSubFamilia = Txt(150); _txtDescripcionSubFamilia = Txt(double.NaN);
        _txtDtoLineaFam = Txt(70); _txtComisionFam = Txt(70);
        Add(g, Label($"{TT("Tarifas.Familia", "Familia")} :"), 0, 0); Add(g, _txtCodFamilia, 0, 1);
        Add(g, LinkBtn("…", TT("Tarifas.OpenFamilia", "Abrir familia"), (_, _) => AbrirFamiliaDesdeTarifa()), 0, 2);
        AddSpan(g, _txtDescripcionFamilia, 0, 3, 1, 3);
        Add(g, Label($"{TT("Tarifas.SubFamilia", "SubFamilia")} :"), 1, 0); Add(g, _txtCodSubFamilia, 1, 1);
        Add(g, LinkBtn("…", TT("Tarifas.OpenSubFamilia", "Abrir subfamilia"), (_, _) => AbrirSubFamiliaDesdeTarifa()), 1, 2);
        AddSpan(g, _txtDescripcionSubFamilia, 1, 3, 1, 3);
        Add(g, Label($"{TT("Tarifas.DtoLinea", "Dto. línea")} :"), 2, 0); Add(g, _txtDtoLineaFam, 2, 1);
        Add(g, Label($"{TT("Tarifas.Comision", "Comisión")} :"), 2, 3); Add(g, _txtComisionFam, 2, 4);
        gb.Content = g;
        return gb;
    }

    /// <summary>
    /// Moves from the current record's position. If _precio is not in the list, as after Nuevo, the
    /// position counts as 0, so Siguiente goes to record 1 and Anterior stays on record 0.
    /// </summary>
    private void MoverRelativo(int delta)
    {
        if (_todosPrecios.Count == 0) return;
        var index = _todosPrecios.IndexOf(_precio);
        if (index < 0) index = 0;
        // The clamp keeps the ends fixed: with 5 records at index 4, delta +1 gives 5, which is
        // clamped back to 4.
        MoverA(Math.Clamp(index + delta, 0, _todosPrecios.Count - 1));
    }

    /// <summary>
    /// Jumps to a position, clamped to the list, and syncs the grid selection and scroll before
    /// reloading the form. An empty list makes this a no-op.
    /// </summary>
    private void MoverA(int index)
    {
        if (_todosPrecios.Count == 0) return;
        index = Math.Clamp(index, 0, _todosPrecios.Count - 1);
        _precio = _todosPrecios[index];
        if (_gridSeleccion != null)
        {
            _gridSeleccion.SelectedItem = _precio;
            _gridSeleccion.ScrollIntoView(_precio, null);
        }
        CargarDatosEnPantalla();
    }

    /// <summary>
    /// The grid selection takes priority over _precio on every load. After Nuevo, a Refrescar
    /// therefore brings back the record still selected in the grid instead of the new one.
    /// </summary>
    private void SincronizarPrecioDesdeGridSeleccion()
    {
        if (_gridSeleccion?.SelectedItem is ClientePrecioEspecial precioSeleccionado && !ReferenceEquals(precioSeleccionado, _precio))
            _precio = precioSeleccionado;
    }

    /// <summary>
    /// Fills the header from the first non-blank of several possible property names. A missing or
    /// generic name is then looked up in the other open windows.
    /// </summary>
    private void RefrescarCabeceraCliente()
    {
        var codigo = FirstString(_precio, "CodCliGru", "CodCliente", "Cliente");
        _txtCodCliGru!.Text = codigo;
        var nombreActual = FirstString(_precio,
            "NombreCliGru", "NombreCliente", "RazonSocial", "RazonSocialCliente",
            "NombreComercial", "ClienteNombre", "Nombre");
        _txtNombreCliGru!.Text = ResolverNombreCliGruVisible(codigo, nombreActual);
    }


    /// <summary>
    /// Copies the current record to every control. A record counts as a family price when either
    /// the family or the subfamily code is non-blank; otherwise it is shown as an article price.
    /// </summary>
    private void CargarDatosEnPantalla()
    {
        SincronizarPrecioDesdeGridSeleccion();
        RefrescarCabeceraCliente();
        var esFamilia = !string.IsNullOrWhiteSpace(GetString(_precio, "CodFamilia")) || !string.IsNullOrWhiteSpace(GetString(_precio, "CodSubFamilia"));
        _rbFamilia!.IsChecked = esFamilia;
        _rbArticulo!.IsChecked = !esFamilia;
        _txtCodArticulo!.Text = GetString(_precio, "CodArticulo");
        _txtDescripcionArticulo!.Text = GetString(_precio, "DescripcionArticulo");
        _txtCodMoneda!.Text = GetString(_precio, "CodMoneda");
        _txtDescripcionMoneda!.Text = FirstString(_precio, "Moneda", "DescripcionMoneda", "MonedaDescripcion", "NombreMoneda");
        // F shows a zero value as an empty box, so a price of 0 and a missing price look the same.
        _txtPrecio!.Text = F(GetDecimal(_precio, "Precio"));
        _txtDtoLineaArt!.Text = F(GetDecimal(_precio, "DtoLinea"));
        _txtComisionArt!.Text = F(GetDecimal(_precio, "Comision"));
        _txtFormulaCalculo!.Text = GetString(_precio, "FormulaCalculo");
        var fecha = GetDate(_precio, "FechaUltModif", DateTime.Today);
        // Any date on or below DateTime.MinValue, such as a default DateTime property, is shown as
        // today.
        _dpFechaModificacion!.SelectedDate = new DateTimeOffset(fecha.Date > DateTime.MinValue ? fecha : DateTime.Today);
        _txtCodFamilia!.Text = GetString(_precio, "CodFamilia");
        _txtDescripcionFamilia!.Text = FirstString(_precio, "DescripcionFamilia", "FamiliaDescripcion");
        _txtCodSubFamilia!.Text = GetString(_precio, "CodSubFamilia");
        _txtDescripcionSubFamilia!.Text = FirstString(_precio, "DescripcionSubFamilia", "SubFamiliaDescripcion");
        _txtDtoLineaFam!.Text = F(GetDecimal(_precio, "DtoLinea"));
        _txtComisionFam!.Text = F(GetDecimal(_precio, "Comision"));
        // Runs after the boxes are filled because it checks their text to decide what is missing.
        ResolverDescripcionesIniciales(esFamilia);
        // Runs last so that locking follows the radio values set above.
        ActualizarHabilitados();
    }

    /// <summary>
    /// Keeps the record's name unless it is blank or one of the placeholder words. Only then does
    /// it try to borrow a name shown in another open window, and it falls back to the original
    /// value when none is found.
    /// </summary>
    private string ResolverNombreCliGruVisible(string codigo, string valorActual)
    {
        if (!EsNombreCliGruGenerico(valorActual)) return valorActual;

        var desdeVentana = BuscarNombreCliGruEnVentanasAbiertas(codigo);
        if (!string.IsNullOrWhiteSpace(desdeVentana)) return desdeVentana;

        return valorActual;
    }

    private static bool EsNombreCliGruGenerico(string? valor)
    {
        var texto = valor?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(texto)
            || texto.Equals("Cliente", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("Grupo", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("Todos", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches the other open desktop windows for a TextBox whose trimmed text equals the code,
    /// ignoring case. From the nearest Grid containing that box it takes the longest text that is
    /// not the code and not generic. For example, with boxes "abc" and "abcdef" next to the code,
    /// it returns "abcdef".
    /// </summary>
    private string BuscarNombreCliGruEnVentanasAbiertas(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return string.Empty;

        try
        {
            // Non-desktop lifetimes have no window list, so the search gives up with an empty
            // string.
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
                return string.Empty;

            foreach (var window in lifetime.Windows)
            {
                // Skips this window, whose own header would only echo the code back.
                if (ReferenceEquals(window, this)) continue;

                foreach (var txtCodigo in window.GetVisualDescendants().OfType<TextBox>())
                {
                    if (!string.Equals(txtCodigo.Text?.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                    // GetVisualAncestors starts at the nearest parent, so this is the closest
                    // enclosing Grid, treated as the row that holds the code.
                    var fila = txtCodigo.GetVisualAncestors().OfType<Grid>().FirstOrDefault();
                    if (fila == null) continue;

                    var candidato = fila.GetVisualDescendants().OfType<TextBox>()
                        .Select(t => t.Text?.Trim() ?? string.Empty)
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .Where(t => !string.Equals(t, codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Where(t => !EsNombreCliGruGenerico(t))
                        .OrderByDescending(t => t.Length)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(candidato)) return candidato;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }


    /// <summary>
    /// Fills blank descriptions from lookups. The article description is resolved only for
    /// article-type records that have a code, and the currency description for any record with a
    /// currency code. Found values are also written into _precio, so the record changes even if the
    /// user never accepts.
    /// </summary>
    private void ResolverDescripcionesIniciales(bool esFamilia)
    {
        if (!esFamilia && string.IsNullOrWhiteSpace(_txtDescripcionArticulo!.Text) && !string.IsNullOrWhiteSpace(_txtCodArticulo!.Text))
        {
            var descripcion = ResolverDescripcionArticulo(_txtCodArticulo.Text.Trim());
            if (!string.IsNullOrWhiteSpace(descripcion))
            {
                _txtDescripcionArticulo.Text = descripcion;
                SetValue(_precio, "DescripcionArticulo", descripcion);
            }
        }

        if (string.IsNullOrWhiteSpace(_txtDescripcionMoneda!.Text) && !string.IsNullOrWhiteSpace(_txtCodMoneda!.Text))
        {
            var descripcionMoneda = ResolverDescripcionMoneda(_txtCodMoneda.Text.Trim());
            if (!string.IsNullOrWhiteSpace(descripcionMoneda))
            {
                _txtDescripcionMoneda.Text = descripcionMoneda;
                SetValue(_precio, "DescripcionMoneda", descripcionMoneda);
                SetValue(_precio, "Moneda", descripcionMoneda);
            }
        }
    }

    /// <summary>
    /// Loads the full article list through ObtenerArticulosParaSelector on every call, then takes
    /// the first entry whose trimmed code matches, ignoring case. A failure gives an empty string.
    /// </summary>
    private string ResolverDescripcionArticulo(string codigoArticulo)
    {
        if (string.IsNullOrWhiteSpace(codigoArticulo)) return string.Empty;
        try
        {
            var result = ObtenerArticulosParaSelector();
            var articulo = result.FirstOrDefault(a => string.Equals(a.CodArticulo?.Trim(), codigoArticulo.Trim(), StringComparison.OrdinalIgnoreCase));
            return articulo?.DescripcionArticulo?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Resolves a currency description from the repositories first, and from the Monedas or Moneda
    /// table only when no repository returned items.
    /// </summary>
    private string ResolverDescripcionMoneda(string codigoMoneda)
    {
        if (string.IsNullOrWhiteSpace(codigoMoneda)) return string.Empty;

        var repositorios = new[]
        {
            "SolvaDor.Modules.Monedas.Repositories.AccessMonedaRepository",
            "SolvaDor.Modules.Monedas.Repositories.MonedasRepository",
            "SolvaDor.Modules.Tablas.Repositories.AccessMonedaRepository",
            "SolvaDor.Modules.Shared.Repositories.AccessMonedaRepository"
        };
        // Parameterless method names tried in this order on each repository type; the first call
        // that yields items wins.
        var metodos = new[] { "ObtenerTodos", "ObtenerMonedas", "GetAll", "Listar", "ObtenerLista", "CargarTodos", "Obtener" };
        // Code and description property or column names are tried in this order, and the first
        // non-blank value is used.
        var codigoCampos = new[] { "CodMoneda", "CodigoMoneda", "Codigo", "Cod" };
        var descripcionCampos = new[] { "Moneda", "Descripcion", "DescripcionMoneda", "Nombre", "NombreMoneda" };

        try
        {
            var items = ObtenerItemsLookupDesdeRepositorios(repositorios, metodos, codigoCampos, descripcionCampos);
            if (items.Count == 0)
                items = ObtenerItemsLookupDesdeAccess(new[] { "Monedas", "Moneda" }, codigoCampos, descripcionCampos);

            var moneda = items.FirstOrDefault(i => string.Equals(i.Codigo?.Trim(), codigoMoneda.Trim(), StringComparison.OrdinalIgnoreCase));
            return moneda?.Descripcion?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes the form back into _precio. The fields shared by both types go first, then one branch
    /// per type clears the other type's codes, so a saved record holds either an article or a
    /// family/subfamily, never both. Properties missing on the model are skipped by SetValue.
    /// </summary>
    private void GuardarDatosDesdePantalla()
    {
        SetValue(_precio, "CodCliGru", _txtCodCliGru!.Text?.Trim() ?? string.Empty);
        // Origen is written only when the origin combo exists; otherwise the record keeps its
        // original value.
        if (_permitirEditarCliGru && _cmbOrigenCliGru != null)
            SetValue(_precio, "Origen", _cmbOrigenCliGru.SelectedIndex == 1 ? "Grupo" : "Cliente");
        SetValue(_precio, "CodMoneda", _txtCodMoneda!.Text?.Trim() ?? string.Empty);
        // D turns blank or unparsable text into 0.
        SetValue(_precio, "Precio", D(_txtPrecio!.Text));
        // A blank formula is stored as null rather than as an empty string.
        SetValue(_precio, "FormulaCalculo", string.IsNullOrWhiteSpace(_txtFormulaCalculo!.Text) ? null : _txtFormulaCalculo.Text.Trim());
        SetValue(_precio, "FechaUltModif", _dpFechaModificacion!.SelectedDate?.DateTime.Date ?? DateTime.Today);

        // IsChecked is a nullable bool, so only an explicit true selects the family branch; false
        // or null saves as an article price.
        if (_rbFamilia!.IsChecked == true)
        {
            SetValue(_precio, "CodArticulo", string.Empty); SetValue(_precio, "DescripcionArticulo", string.Empty);
            SetValue(_precio, "CodFamilia", _txtCodFamilia!.Text?.Trim() ?? string.Empty);
            SetValue(_precio, "CodSubFamilia", _txtCodSubFamilia!.Text?.Trim() ?? string.Empty);
            SetValue(_precio, "DtoLinea", D(_txtDtoLineaFam!.Text));
            SetValue(_precio, "Comision", D(_txtComisionFam!.Text));
            SetValue(_precio, "ArtOFamilia", true);
            SetValue(_precio, "Tipo", "Familia/Subfamilia");
        }
        else
        {
            SetValue(_precio, "CodArticulo", _txtCodArticulo!.Text?.Trim() ?? string.Empty);
            SetValue(_precio, "DescripcionArticulo", _txtDescripcionArticulo!.Text?.Trim() ?? string.Empty);
            SetValue(_precio, "CodFamilia", string.Empty); SetValue(_precio, "CodSubFamilia", string.Empty);
            SetValue(_precio, "DtoLinea", D(_txtDtoLineaArt!.Text));
            SetValue(_precio, "Comision", D(_txtComisionArt!.Text));
            SetValue(_precio, "ArtOFamilia", false);
            SetValue(_precio, "Tipo", "Artículo");
        }
    }

    /// <summary>
    /// Starts a blank record that keeps the current Origen, then clears the form and unlocks it.
    /// The new record is not added to _todosPrecios, so the grid and navigation do not list it.
    /// </summary>
    private void Nuevo()
    {
        var nuevo = new ClientePrecioEspecial();
        SetValue(nuevo, "Origen", _precio.Origen);
        _precio = nuevo;
        LimpiarDatos(); _esNuevo = true; _tabs!.SelectedIndex = 1; SetModoEdicion(true);
    }
    /// <summary>
    /// Saves the form, locks it and closes, returning _precio. For an existing record this is the
    /// same instance the caller passed in, changed in place.
    /// </summary>
    private void Aceptar()
    {
        GuardarDatosDesdePantalla(); SetModoEdicion(false); Close(_precio);
    }
    /// <summary>
    /// Reloads the form from _precio, discarding typed changes. Lookup choices were already written
    /// into _precio, so they stay visible. A new record closes the window with null.
    /// </summary>
    private void Cancelar() { CargarDatosEnPantalla(); SetModoEdicion(false); if (_esNuevo) Close(null); }

    /// <summary>
    /// With client/group editing it clears the header code and name; otherwise it clears the
    /// article code and description. Price, discounts, commissions, formula, family codes and the
    /// date are reset in both cases.
    /// </summary>
    private void LimpiarDatos()
    {
        if (_permitirEditarCliGru)
        {
            _txtCodCliGru!.Text = string.Empty;
            _txtNombreCliGru!.Text = string.Empty;
        }
        else
        {
            _txtCodArticulo!.Text = string.Empty; _txtDescripcionArticulo!.Text = string.Empty;
        }
        _txtPrecio!.Text = string.Empty; _txtDtoLineaArt!.Text = string.Empty; _txtComisionArt!.Text = string.Empty; _txtFormulaCalculo!.Text = string.Empty;
        _txtCodFamilia!.Text = string.Empty; _txtCodSubFamilia!.Text = string.Empty; _txtDtoLineaFam!.Text = string.Empty; _txtComisionFam!.Text = string.Empty;
        _dpFechaModificacion!.SelectedDate = new DateTimeOffset(DateTime.Today);
    }

    /// <summary>
    /// Sets edit mode and locks or unlocks every control that does not depend on the record type.
    /// The header name and the currency description are always read-only because lookups fill them.
    /// </summary>
    private void SetModoEdicion(bool activo)
    {
        _modoEdicion = activo;
        // Los campos quedan BLOQUEADOS hasta pulsar Nuevo/Editar; en ese momento se desbloquean.
        _toolbar?.SetEditing(activo);
        // The type radios are usable only while editing, and never when client/group editing is
        // allowed.
        _rbArticulo!.IsEnabled = activo && !_permitirEditarCliGru; _rbFamilia!.IsEnabled = activo && !_permitirEditarCliGru;
        SetEdit(_txtCodCliGru!, _permitirEditarCliGru && activo);
        SetEdit(_txtNombreCliGru!, false);
        if (_cmbOrigenCliGru != null) _cmbOrigenCliGru.IsEnabled = _permitirEditarCliGru && activo;
        if (_btnLookupCliGru != null) _btnLookupCliGru.IsEnabled = _permitirEditarCliGru && activo;
        SetEdit(_txtCodMoneda!, activo); SetEdit(_txtDescripcionMoneda!, false); SetEdit(_txtPrecio!, activo); _dpFechaModificacion!.IsEnabled = activo;
        ActualizarHabilitados();
    }

    /// <summary>
    /// Locks the type-dependent boxes. With client/group editing off and Familia checked while
    /// editing, the family code, subfamily code, discount and commission are writable while every
    /// article box is read-only. With client/group editing on, only the article discount,
    /// commission and formula follow edit mode.
    /// </summary>
    private void ActualizarHabilitados()
    {
        // Radio events can fire before the article group exists; the null check covers that early
        // call.
        if (_txtCodArticulo == null) return;
        var articulo = !_permitirEditarCliGru && _modoEdicion && _rbArticulo!.IsChecked == true;
        var familia = !_permitirEditarCliGru && _modoEdicion && _rbFamilia!.IsChecked == true;
        SetEdit(_txtCodArticulo, articulo); SetEdit(_txtDescripcionArticulo!, articulo); SetEdit(_txtDtoLineaArt!, _permitirEditarCliGru ? _modoEdicion : articulo); SetEdit(_txtComisionArt!, _permitirEditarCliGru ? _modoEdicion : articulo); SetEdit(_txtFormulaCalculo!, _permitirEditarCliGru ? _modoEdicion : articulo);
        SetEdit(_txtCodFamilia!, familia); SetEdit(_txtDescripcionFamilia!, false); SetEdit(_txtCodSubFamilia!, familia); SetEdit(_txtDescripcionSubFamilia!, false); SetEdit(_txtDtoLineaFam!, familia); SetEdit(_txtComisionFam!, familia);
    }

    /// <summary>
    /// Opens an in-code article picker with a filter, a selection tab and a read-only detail tab.
    /// When no articles are found from any source, no dialog opens. The choice is written to the
    /// text boxes and to _precio straight away.
    /// </summary>
    private async void AbrirArticuloDesdeTarifa()
    {
        var articulos = ObtenerArticulosParaSelector();
        if (articulos.Count == 0) return;
        var actual = _txtCodArticulo?.Text?.Trim() ?? string.Empty;
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = articulos,
            SelectedItem = articulos.FirstOrDefault(a => string.Equals(a.CodArticulo, actual, StringComparison.OrdinalIgnoreCase)) ?? articulos.First(),
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All
        };
        grid.Columns.Add(Col(TT("Tarifas.Articulo", "Artículo"), "CodArticulo", 150));
        grid.Columns.Add(Col(TT("Common.Description", "Descripción"), "DescripcionArticulo", 430));

        var txtCodigoDetalle = Txt(180);
        var txtDescripcionDetalle = Txt(double.NaN);
        SetEdit(txtCodigoDetalle, false);
        SetEdit(txtDescripcionDetalle, false);

        // Copies the selected row into the detail boxes; with no selection the boxes keep their
        // last values.
        void ActualizarDetalleSeleccion()
        {
            if (grid.SelectedItem is ArticuloTarifaItem seleccionado)
            {
                txtCodigoDetalle.Text = seleccionado.CodArticulo;
                txtDescripcionDetalle.Text = seleccionado.DescripcionArticulo;
            }
        }

        grid.SelectionChanged += (_, _) => ActualizarDetalleSeleccion();
        ActualizarDetalleSeleccion();

        var detallePanel = new StackPanel { Margin = new Thickness(8), Spacing = 4 };
        detallePanel.Children.Add(CrearLineaDetalleLookup($"{TT("Tarifas.Articulo", "Artículo")} :", txtCodigoDetalle));
        detallePanel.Children.Add(CrearLineaDetalleLookup($"{TT("Common.Description", "Descripción")} :", txtDescripcionDetalle));

        var detalleScroll = new ScrollViewer
        {
            Content = detallePanel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        var detalleTabs = new TabControl
        {
            ItemsSource = new object[]
            {
                new TabItem { Header = TT("Common.Selection", "Selección"), Content = grid },
                new TabItem { Header = TT("Common.General", "Generales"), Content = detalleScroll }
            }
        };

        var txtFiltro = new TextBox
        {
            PlaceholderText = TT("Tarifas.FilterArticulo", "Filtrar artículo..."),
            Margin = new Thickness(8, 8, 8, 0),
            MinHeight = 28
        };
        // Any non-blank filter replaces ItemsSource with a new list of articles whose code or
        // description contains the text, ignoring case. A blank filter restores the full list.
        txtFiltro.TextChanged += (_, _) =>
        {
            var filtro = txtFiltro.Text?.Trim() ?? string.Empty;
            grid.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? articulos
                : articulos.Where(c => c.CodArticulo.Contains(filtro, StringComparison.OrdinalIgnoreCase) || c.DescripcionArticulo.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        };

        var btnOk = new Button { Content = TT("Common.Select", "Seleccionar"), Width = 110, Height = 32, Margin = new Thickness(8) };
        var btnCancel = new Button { Content = TT("Common.Cancel", "Cancelar"), Width = 90, Height = 32, Margin = new Thickness(8) };
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        botones.Children.Add(btnOk); botones.Children.Add(btnCancel);

        var toolbar = CrearBarraLookup(txtFiltro);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(botones, Dock.Bottom);
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(toolbar); root.Children.Add(botones); root.Children.Add(detalleTabs);

        var win = new Window
        {
            Title = TT("Tarifas.SelectArticuloTitle", "Seleccionar artículo - lista completa"),
            Width = 720,
            Height = 500,
            Content = root,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#D4D0C8"))
        };
        btnOk.Click += (_, _) => Seleccionar();
        btnCancel.Click += (_, _) => win.Close(null);
        grid.DoubleTapped += (_, _) => Seleccionar();
        // Shared by the button and the double-tap; it closes only when a row is selected, so an
        // empty filter result does nothing.
        void Seleccionar()
        {
            if (grid.SelectedItem is ArticuloTarifaItem a)
            {
                win.Close(a);
            }
        }

        // Modal with this window as owner; a result that is not an article, as from Cancel or the
        // close box, changes nothing.
        var result = await win.ShowDialog<object?>(this);
        if (result is ArticuloTarifaItem elegido)
        {
            _txtCodArticulo!.Text = elegido.CodArticulo;
            _txtDescripcionArticulo!.Text = elegido.DescripcionArticulo;
            SetValue(_precio, "CodArticulo", elegido.CodArticulo);
            SetValue(_precio, "DescripcionArticulo", elegido.DescripcionArticulo);
        }
    }

    /// <summary>
    /// Currency picker using the same repository, method and field candidates as
    /// ResolverDescripcionMoneda. A selection is stored in both DescripcionMoneda and Moneda
    /// because the form reads either.
    /// </summary>
    private async void AbrirMonedaDesdeTarifa() => await AbrirSelectorLookupInternoAsync(
        TT("Tarifas.SelectMonedaTitle", "Seleccionar moneda"), _txtCodMoneda!.Text?.Trim() ?? string.Empty,
        new[] { "SolvaDor.Modules.Monedas.Repositories.AccessMonedaRepository", "SolvaDor.Modules.Monedas.Repositories.MonedasRepository", "SolvaDor.Modules.Tablas.Repositories.AccessMonedaRepository", "SolvaDor.Modules.Shared.Repositories.AccessMonedaRepository" },
        new[] { "ObtenerTodos", "ObtenerMonedas", "GetAll", "Listar", "ObtenerLista", "CargarTodos", "Obtener" },
        new[] { "CodMoneda", "CodigoMoneda", "Codigo", "Cod" },
        new[] { "Moneda", "Descripcion", "DescripcionMoneda", "Nombre", "NombreMoneda" },
        (codigo, descripcion) =>
        {
            _txtCodMoneda!.Text = codigo; _txtDescripcionMoneda!.Text = descripcion;
            SetValue(_precio, "CodMoneda", codigo); SetValue(_precio, "DescripcionMoneda", descripcion); SetValue(_precio, "Moneda", descripcion);
        }, CrearFallbackLookup(_txtCodMoneda!.Text, _txtDescripcionMoneda!.Text), new[] { "Monedas", "Moneda" });

    /// <summary>
    /// Family picker. Its code candidates include generic names such as "Codigo", "Id" and
    /// "Familia", tried only after the specific ones fail, and ArtFamilias is the last table tried.
    /// </summary>
    private async void AbrirFamiliaDesdeTarifa() => await AbrirSelectorLookupInternoAsync(
        TT("Tarifas.SelectFamiliaTitle", "Seleccionar familia"), _txtCodFamilia!.Text?.Trim() ?? string.Empty,
        new[] { "SolvaDor.Modules.Articulos.Repositories.AccessFamiliaRepository", "SolvaDor.Modules.Familias.Repositories.AccessFamiliaRepository", "SolvaDor.Modules.Tablas.Repositories.AccessFamiliaRepository", "SolvaDor.Modules.Articulos.Repositories.FamiliasRepository" },
        new[] { "ObtenerTodos", "ObtenerFamilias", "GetAll", "Listar", "ObtenerLista", "CargarTodos", "Obtener" },
        new[] { "CodFamilia", "CodigoFamilia", "CodFamiliaArticulo", "CodFam", "Cod_Familia", "FamiliaID", "IdFamilia", "IDFamilia", "Codigo", "Cod", "Familia", "Id" },
        new[] { "Descripcion", "DescripcionFamilia", "Nombre", "NombreFamilia", "DescFamilia", "DesFamilia", "Detalle" },
        (codigo, descripcion) =>
        {
            _txtCodFamilia!.Text = codigo; _txtDescripcionFamilia!.Text = descripcion;
            SetValue(_precio, "CodFamilia", codigo); SetValue(_precio, "DescripcionFamilia", descripcion);
        }, CrearFallbackLookup(_txtCodFamilia!.Text, _txtDescripcionFamilia!.Text), new[] { "Familias", "Familia", "ArtFamilias" });

    /// <summary>
    /// Subfamily picker, built the same way as the family one, with subfamily names and tables.
    /// </summary>
    private async void AbrirSubFamiliaDesdeTarifa() => await AbrirSelectorLookupInternoAsync(
        TT("Tarifas.SelectSubFamiliaTitle", "Seleccionar subfamilia"), _txtCodSubFamilia!.Text?.Trim() ?? string.Empty,
        new[] { "SolvaDor.Modules.Articulos.Repositories.AccessSubFamiliaRepository", "SolvaDor.Modules.Familias.Repositories.AccessSubFamiliaRepository", "SolvaDor.Modules.Tablas.Repositories.AccessSubFamiliaRepository", "SolvaDor.Modules.Articulos.Repositories.SubFamiliasRepository" },
        new[] { "ObtenerTodos", "ObtenerSubFamilias", "GetAll", "Listar", "ObtenerLista", "CargarTodos", "Obtener" },
        new[] { "CodSubFamilia", "CodigoSubFamilia", "CodSubfamilia", "CodSubFam", "Cod_SubFamilia", "SubFamiliaID", "IdSubFamilia", "IDSubFamilia", "Codigo", "Cod", "SubFamilia", "Id" },
        new[] { "Descripcion", "DescripcionSubFamilia", "Nombre", "NombreSubFamilia", "DescSubFamilia", "DesSubFamilia", "Detalle" },
        (codigo, descripcion) =>
        {
            _txtCodSubFamilia!.Text = codigo; _txtDescripcionSubFamilia!.Text = descripcion;
            SetValue(_precio, "CodSubFamilia", codigo); SetValue(_precio, "DescripcionSubFamilia", descripcion);
        }, CrearFallbackLookup(_txtCodSubFamilia!.Text, _txtDescripcionSubFamilia!.Text), new[] { "SubFamilias", "SubFamilia", "ArtSubFamilias" });

    /// <summary>
    /// Row type for the generic picker; the grid columns bind to Codigo and Descripcion by name.
    /// </summary>
    private sealed class LookupTarifaItem { public string Codigo { get; set; } = string.Empty; public string Descripcion { get; set; } = string.Empty; }
    /// <summary>
    /// Row type for the article picker; its property names match the column bindings in
    /// AbrirArticuloDesdeTarifa.
    /// </summary>
    private sealed class ArticuloTarifaItem { public string CodArticulo { get; set; } = string.Empty; public string DescripcionArticulo { get; set; } = string.Empty; }

    /// <summary>
    /// A blank code gives an empty list, so the caller gets no fallback row; otherwise one trimmed
    /// row is returned.
    /// </summary>
    private static List<LookupTarifaItem> CrearFallbackLookup(string? codigo, string? descripcion)
    {
        return string.IsNullOrWhiteSpace(codigo)
            ? new List<LookupTarifaItem>()
            : new List<LookupTarifaItem> { new LookupTarifaItem { Codigo = codigo.Trim(), Descripcion = descripcion?.Trim() ?? string.Empty } };
    }

    /// <summary>
    /// Collects items from repositories, then from tables, then from the fallback rows, stopping at
    /// the first source that yields anything. With all three empty, no dialog is shown. The chosen
    /// item reaches the record only through aplicarSeleccion.
    /// </summary>
    private async Task AbrirSelectorLookupInternoAsync(
        string titulo,
        string codigoActual,
        string[] repoTypeNames,
        string[] methodNames,
        string[] codigoCampos,
        string[] descripcionCampos,
        Action<string, string> aplicarSeleccion,
        IEnumerable<LookupTarifaItem>? fallbackItems = null,
        string[]? tableNames = null)
    {
        var items = ObtenerItemsLookupDesdeRepositorios(repoTypeNames, methodNames, codigoCampos, descripcionCampos);
        if (items.Count == 0 && tableNames != null)
            items = ObtenerItemsLookupDesdeAccess(tableNames, codigoCampos, descripcionCampos);
        if (items.Count == 0 && fallbackItems != null)
            items = fallbackItems.Where(i => !string.IsNullOrWhiteSpace(i.Codigo)).ToList();

        if (items.Count == 0) return;

        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = items,
            SelectedItem = items.FirstOrDefault(i => string.Equals(i.Codigo, codigoActual, StringComparison.OrdinalIgnoreCase)) ?? items.First(),
            Margin = new Thickness(8),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All
        };
        grid.Columns.Add(Col("Código", "Codigo", 150));
        grid.Columns.Add(Col(TT("Common.Description", "Descripción"), "Descripcion", 430));

        var txtCodigoDetalle = Txt(180);
        var txtDescripcionDetalle = Txt(double.NaN);
        SetEdit(txtCodigoDetalle, false);
        SetEdit(txtDescripcionDetalle, false);

        void ActualizarDetalleSeleccion()
        {
            if (grid.SelectedItem is LookupTarifaItem seleccionado)
            {
                txtCodigoDetalle.Text = seleccionado.Codigo;
                txtDescripcionDetalle.Text = seleccionado.Descripcion;
            }
        }

        grid.SelectionChanged += (_, _) => ActualizarDetalleSeleccion();
        ActualizarDetalleSeleccion();

        var detallePanel = new StackPanel { Margin = new Thickness(8), Spacing = 4 };
        detallePanel.Children.Add(CrearLineaDetalleLookup("Código :", txtCodigoDetalle));
        detallePanel.Children.Add(CrearLineaDetalleLookup($"{TT("Common.Description", "Descripción")} :", txtDescripcionDetalle));

        var detalleScroll = new ScrollViewer
        {
            Content = detallePanel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        var detalleTabs = new TabControl
        {
            ItemsSource = new object[]
            {
                new TabItem { Header = TT("Common.Selection", "Selección"), Content = grid },
                new TabItem { Header = TT("Common.General", "Generales"), Content = detalleScroll }
            }
        };

        var txtFiltro = new TextBox
        {
            PlaceholderText = "Filtrar...",
            Margin = new Thickness(8, 8, 8, 0),
            MinHeight = 28
        };
        // The filter matches code or description containing the text ignoring case; a blank filter
        // restores every item.
        txtFiltro.TextChanged += (_, _) =>
        {
            var filtro = txtFiltro.Text?.Trim() ?? string.Empty;
            grid.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? items
                : items.Where(i => i.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || i.Descripcion.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        };

        var btnOk = new Button { Content = TT("Common.Select", "Seleccionar"), Width = 110, Height = 32, Margin = new Thickness(8) };
        var btnCancel = new Button { Content = TT("Common.Cancel", "Cancelar"), Width = 90, Height = 32, Margin = new Thickness(8) };
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        botones.Children.Add(btnOk);
        botones.Children.Add(btnCancel);

        var toolbar = CrearBarraLookup(txtFiltro);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(botones, Dock.Bottom);
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(toolbar);
        root.Children.Add(botones);
        root.Children.Add(detalleTabs);

        var win = new Window
        {
            Title = titulo,
            Width = 720,
            Height = 500,
            Content = root,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#D4D0C8"))
        };

        btnOk.Click += (_, _) => Seleccionar();
        btnCancel.Click += (_, _) => win.Close(null);
        grid.DoubleTapped += (_, _) => Seleccionar();

        // Closes only with a selected item, which the awaiting code below checks by type.
        void Seleccionar()
        {
            if (grid.SelectedItem is LookupTarifaItem item)
                win.Close(item);
        }

        var result = await win.ShowDialog<object?>(this);
        if (result is LookupTarifaItem seleccionado)
            aplicarSeleccion(seleccionado.Codigo, seleccionado.Descripcion);
    }
    /// <summary>
    /// Reads code/description pairs straight from the company database. Table names are matched
    /// case-insensitively against the existing tables, in the given order, and the first table that
    /// yields rows is returned. Errors on one table are ignored and the next is tried; a connection
    /// failure returns an empty list.
    /// </summary>
    private List<LookupTarifaItem> ObtenerItemsLookupDesdeAccess(string[] tableNames, string[] codigoCampos, string[] descripcionCampos)
    {
        var result = new List<LookupTarifaItem>();
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            // Only names that exist on this database are queried, which avoids errors for unknown
            // tables.
            var existentes = DbEngineHelper.ObtenerNombresTablas(cn);

            foreach (var tableName in tableNames)
            {
                try
                {
                    var table = existentes.FirstOrDefault(t => string.Equals(t, tableName, StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrWhiteSpace(table)) continue;
                    var columns = DbEngineHelper.ObtenerColumnasTabla(cn, table).Keys.ToList();
                    if (columns.Count == 0) continue;

                    // Picks the first candidate that exists as a column. For columns Codigo,
                    // Moneda and Simbolo with the currency candidates, the code is Codigo and the
                    // description is Moneda.
                    var codeField = codigoCampos.FirstOrDefault(c => columns.Any(col => col.Equals(c, StringComparison.OrdinalIgnoreCase)));
                    var descField = descripcionCampos.FirstOrDefault(c => columns.Any(col => col.Equals(c, StringComparison.OrdinalIgnoreCase)) && !string.Equals(c, codeField, StringComparison.OrdinalIgnoreCase));
                    // Without a named match, the first column that starts with "Cod", contains
                    // "Codigo", ends with "ID" or equals "Id" becomes the code.
                    if (string.IsNullOrWhiteSpace(codeField)) codeField = columns.FirstOrDefault(c => c.StartsWith("Cod", StringComparison.OrdinalIgnoreCase) || c.Contains("Codigo", StringComparison.OrdinalIgnoreCase) || c.EndsWith("ID", StringComparison.OrdinalIgnoreCase) || c.Equals("Id", StringComparison.OrdinalIgnoreCase));
                    // The heuristic code column may coincide with the description chosen above;
                    // the description is dropped then so the same column is not used twice.
                    if (!string.IsNullOrWhiteSpace(codeField) && !string.IsNullOrWhiteSpace(descField) && string.Equals(codeField, descField, StringComparison.OrdinalIgnoreCase)) descField = string.Empty;
                    // Without a named description, the first other column containing "Des" or
                    // "Nom" is used. A table with none is read as codes only.
                    if (string.IsNullOrWhiteSpace(descField)) descField = columns.FirstOrDefault(c => !c.Equals(codeField, StringComparison.OrdinalIgnoreCase) && (c.Contains("Des", StringComparison.OrdinalIgnoreCase) || c.Contains("Nom", StringComparison.OrdinalIgnoreCase) || c.Contains("Desc", StringComparison.OrdinalIgnoreCase)));
                    if (string.IsNullOrWhiteSpace(codeField)) continue;

                    // Takes the column name exactly as the table spells it, for use in the SQL.
                    var actualCode = columns.First(c => c.Equals(codeField, StringComparison.OrdinalIgnoreCase));
                    var actualDesc = string.IsNullOrWhiteSpace(descField) ? null : columns.First(c => c.Equals(descField, StringComparison.OrdinalIgnoreCase));
                    // Column names are aliased to Codigo and Descripcion so that the reader below
                    // can use fixed names whatever the table calls them.
                    var sql = actualDesc == null
                        ? $"SELECT {Q(actualCode)} AS Codigo FROM {Q(table)} ORDER BY {Q(actualCode)}"
                        : $"SELECT {Q(actualCode)} AS Codigo, {Q(actualDesc)} AS Descripcion FROM {Q(table)} ORDER BY {Q(actualCode)}";
                    using var cmd = cn.CreateCommand();
                    cmd.CommandText = sql;
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        var codigo = rd["Codigo"]?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(codigo)) continue;
                        var desc = string.Empty;
                        if (actualDesc != null) desc = rd["Descripcion"]?.ToString()?.Trim() ?? string.Empty;
                        result.Add(new LookupTarifaItem { Codigo = codigo, Descripcion = desc });
                    }
                    // Returns on the first table that produced rows, so later tables in the list
                    // are read only when the earlier ones gave nothing.
                    if (result.Count > 0) return DistinctLookup(result);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return DistinctLookup(result);
    }

    /// <summary>
    /// Q quotes an identifier through DbEngineHelper.Comillas, for table and column names taken
    /// from the schema.
    /// </summary>
    private static string Q(string campo) => DbEngineHelper.Comillas(campo);

    /// <summary>
    /// Finds each named type in this assembly, creates it with a parameterless constructor when it
    /// has one, and calls the first parameterless method whose name matches a candidate, of any
    /// visibility. The first call that yields items ends the search. Instance methods are skipped
    /// when no instance could be made; static ones still run.
    /// </summary>
    private List<LookupTarifaItem> ObtenerItemsLookupDesdeRepositorios(string[] repoTypeNames, string[] methodNames, string[] codigoCampos, string[] descripcionCampos)
    {
        var result = new List<LookupTarifaItem>();
        try
        {
            var asm = typeof(TarifaWindow).Assembly;
            foreach (var repoTypeName in repoTypeNames)
            {
                var repoType = asm.GetType(repoTypeName);
                if (repoType == null) continue;

                object? instance = null;
                try { instance = repoType.GetConstructor(Type.EmptyTypes)?.Invoke(null); } catch { instance = null; }

                foreach (var methodName in methodNames)
                {
                    // Names are compared ignoring case, and only overloads with no parameters
                    // count.
                    var method = repoType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);
                    if (method == null) continue;
                    if (!method.IsStatic && instance == null) continue;

                    try
                    {
                        var data = method.Invoke(method.IsStatic ? null : instance, null);
                        AgregarLookupDesdeResultado(result, data, codigoCampos, descripcionCampos);
                        if (result.Count > 0) return DistinctLookup(result);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        return DistinctLookup(result);
    }

    /// <summary>
    /// Accepts a DataTable, whose rows are read, any non-string sequence, whose items are read, or
    /// a single object read as one item. A null result adds nothing.
    /// </summary>
    private static void AgregarLookupDesdeResultado(List<LookupTarifaItem> result, object? data, string[] codigoCampos, string[] descripcionCampos)
    {
        if (data == null) return;

        if (data is DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
                AgregarLookupDesdeObjeto(result, row, codigoCampos, descripcionCampos);
            return;
        }

        // Strings are excluded because a string is itself a sequence of characters.
        if (data is IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                if (item != null)
                    AgregarLookupDesdeObjeto(result, item, codigoCampos, descripcionCampos);
            }
            return;
        }

        AgregarLookupDesdeObjeto(result, data, codigoCampos, descripcionCampos);
    }

    /// <summary>
    /// Items without a code are skipped; a missing description is kept as an empty string.
    /// </summary>
    private static void AgregarLookupDesdeObjeto(List<LookupTarifaItem> result, object item, string[] codigoCampos, string[] descripcionCampos)
    {
        var codigo = FirstMemberString(item, codigoCampos);
        if (string.IsNullOrWhiteSpace(codigo)) return;
        var descripcion = FirstMemberString(item, descripcionCampos);
        result.Add(new LookupTarifaItem { Codigo = codigo, Descripcion = descripcion });
    }

    /// <summary>
    /// Drops blank codes, keeps the first item for each trimmed code ignoring case, and sorts by
    /// code. For example, "a1", "A1 " and "b" become "a1" and "b".
    /// </summary>
    private static List<LookupTarifaItem> DistinctLookup(IEnumerable<LookupTarifaItem> items)
    {
        return items
            .Where(i => !string.IsNullOrWhiteSpace(i.Codigo))
            .GroupBy(i => i.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(i => i.Codigo)
            .ToList();
    }

    /// <summary>
    /// Opens a window type found by name in this assembly as a picker. On open it calls the type's
    /// load and locate methods, then hooks the double-tap of every DataGrid inside it. A double-tap
    /// reads the code and description from the selected row by reflection, applies them and closes.
    /// The return value tells whether a selection was applied.
    /// </summary>
    private async Task<bool> AbrirVentanaExistenteSeleccionAsync(
        string[] typeNames,
        string codigoActual,
        string[] codigoCampos,
        string[] descripcionCampos,
        Action<string, string> aplicarSeleccion)
    {
        try
        {
            var asm = typeof(TarifaWindow).Assembly;
            // The first name that resolves to a type is used; later names are not tried even if
            // that type fails to become a window.
            var type = typeNames.Select(asm.GetType).FirstOrDefault(t => t != null);
            if (type == null) return false;

            var win = CrearInstanciaVentanaLookup(type, codigoActual) as Window;

            if (win == null) return false;
            var seleccionado = false;

            win.Opened += (_, _) =>
            {
                ForzarCargaVentanaLookup(win, codigoActual);
                // Posted at Background priority so the grids exist in the visual tree before they
                // are searched.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        foreach (var grid in win.GetVisualDescendants().OfType<DataGrid>())
                        {
                            grid.DoubleTapped += (_, _) =>
                            {
                                if (grid.SelectedItem == null) return;
                                var codigo = FirstMemberString(grid.SelectedItem!, codigoCampos);
                                if (string.IsNullOrWhiteSpace(codigo)) return;
                                var descripcion = FirstMemberString(grid.SelectedItem!, descripcionCampos);
                                aplicarSeleccion(codigo, descripcion);
                                // Captured by the lambda; this is what makes the method return
                                // true after the dialog closes.
                                seleccionado = true;
                                win.Close();
                            };
                        }
                    }
                    catch (Exception)
                    {
                    }
                }, Avalonia.Threading.DispatcherPriority.Background);
            };

            // Load methods also run before ShowDialog, and again in Opened, so a window that loads
            // only once shown still gets its data.
            ForzarCargaVentanaLookup(win, codigoActual);
            await win.ShowDialog<object?>(this);
            return seleccionado;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries a constructor taking the current code, then one taking a bool (passed false), then a
    /// parameterless one. Any exception from a constructor gives null.
    /// </summary>
    private static object? CrearInstanciaVentanaLookup(Type type, string codigoActual)
    {
        try
        {
            var cCodigo = type.GetConstructor(new[] { typeof(string) });
            if (cCodigo != null) return cCodigo.Invoke(new object?[] { codigoActual });
            var cBool = type.GetConstructor(new[] { typeof(bool) });
            if (cBool != null) return cBool.Invoke(new object?[] { false });
            return type.GetConstructor(Type.EmptyTypes)?.Invoke(null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Calls every load method found, not only the first, in the listed order. When there is a
    /// current code, it also calls every one-string method from the locate list with that code. A
    /// method that throws is skipped and the rest still run.
    /// </summary>
    private static void ForzarCargaVentanaLookup(Window win, string codigoActual)
    {
        var metodosCarga = new[] { "Inicializar", "Cargar", "CargarDatos", "CargarTodo", "CargarTodos", "CargarArticulos", "Recargar", "Refrescar", "LoadData", "RefreshData" };
        var metodosLocalizar = new[] { "Buscar", "BuscarPorCodigo", TT("Common.Select", "Seleccionar"), "SeleccionarCodigo", "SeleccionarArticulo", "CargarArticulo", "IrAArticulo", "LoadArticulo" };
        var type = win.GetType();

        foreach (var methodName in metodosCarga)
        {
            var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);
            try { method?.Invoke(win, null); } catch { }
        }

        if (!string.IsNullOrWhiteSpace(codigoActual))
        {
            foreach (var methodName in metodosLocalizar)
            {
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)
                                      && m.GetParameters().Length == 1
                                      && m.GetParameters()[0].ParameterType == typeof(string));
                try { method?.Invoke(win, new object?[] { codigoActual }); } catch { }
            }
        }
    }
    /// <summary>
    /// Builds the article list for the picker and for description lookups. Repository types are
    /// tried by name, and the first method call yielding articles wins. When none does, the list
    /// falls back to the article codes and descriptions already held by the records in
    /// _todosPrecios.
    /// </summary>
    private List<ArticuloTarifaItem> ObtenerArticulosParaSelector()
    {
        var result = new List<ArticuloTarifaItem>();
        try
        {
            var asm = typeof(TarifaWindow).Assembly;
            var repoNames = new[]
            {
                "SolvaDor.Modules.Articulos.Repositories.AccessArticuloRepository",
                "SolvaDor.Modules.Articulos.Repositories.ArticuloRepository",
                "SolvaDor.Modules.Articulos.AccessArticuloRepository",
                "SolvaDor.Modules.Articulos.Services.AccessArticuloRepository"
            };
            var methodNames = new[] { "ObtenerTodos", "ObtenerArticulos", "GetAll", "Listar", "ObtenerLista", "CargarTodos", "ObtenerRegistros", "Obtener" };

            foreach (var repoTypeName in repoNames)
            {
                var repoType = asm.GetType(repoTypeName);
                if (repoType == null) continue;
                object? instance = null;
                ConstructorInfo? ctor;
                // A constructor that throws leaves instance null, so only static methods of that
                // type are tried.
                try { ctor = repoType.GetConstructor(Type.EmptyTypes); if (ctor != null) instance = ctor.Invoke(null); } catch { instance = null; }

                foreach (var methodName in methodNames)
                {
                    var method = repoType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);
                    if (method == null) continue;
                    if (!method.IsStatic && instance == null) continue;

                    try
                    {
                        var data = method.Invoke(method.IsStatic ? null : instance, null);
                        AgregarArticulosDesdeResultado(result, data);
                        if (result.Count > 0) return DistinctArticulos(result);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // Fallback: por lo menos deja el CodArticulo ya seleccionado o previamente cargado en la tarifa.
        foreach (var precioItem in _todosPrecios)
        {
            var code = GetString(precioItem, "CodArticulo");
            if (!string.IsNullOrWhiteSpace(code)) result.Add(new ArticuloTarifaItem { CodArticulo = code, DescripcionArticulo = GetString(precioItem, "DescripcionArticulo") });
        }
        return DistinctArticulos(result);
    }

    /// <summary>
    /// Reads a repository result the same way as AgregarLookupDesdeResultado: DataTable rows, a
    /// non-string sequence, or one object.
    /// </summary>
    private static void AgregarArticulosDesdeResultado(List<ArticuloTarifaItem> result, object? data)
    {
        if (data == null) return;

        if (data is DataTable dt)
        {
            foreach (DataRow row in dt.Rows) AgregarArticuloDesdeObjeto(result, row);
            return;
        }

        if (data is IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable) { if (item != null) AgregarArticuloDesdeObjeto(result, item); }
            return;
        }

        AgregarArticuloDesdeObjeto(result, data);
    }

    private static void AgregarArticuloDesdeObjeto(List<ArticuloTarifaItem> result, object item)
    {
        // Code names tried in order. Rows whose code is blank under all of them are skipped.
        var cod = FirstMemberString(item, "CodArticulo", "CodigoArticulo", "Codigo", "CodArt", "Articulo", "Cod");
        if (string.IsNullOrWhiteSpace(cod)) return;
        var desc = FirstMemberString(item, "DescripcionArticulo", "Descripcion", "NombreArticulo", "Nombre", "Descrip", "Detalle");
        result.Add(new ArticuloTarifaItem { CodArticulo = cod, DescripcionArticulo = desc });
    }

    /// <summary>
    /// Same rule as DistinctLookup for articles: codes are trimmed and compared ignoring case for
    /// duplicates, and the first item of each code is kept.
    /// </summary>
    private static List<ArticuloTarifaItem> DistinctArticulos(IEnumerable<ArticuloTarifaItem> items)
    {
        return items
            .Where(a => !string.IsNullOrWhiteSpace(a.CodArticulo))
            .GroupBy(a => a.CodArticulo.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(a => a.CodArticulo)
            .ToList();
    }

    /// <summary>
    /// Returns the first non-blank value among the given names, in order, or an empty string when
    /// all are blank or missing.
    /// </summary>
    private static string FirstMemberString(object target, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetMemberString(target, name);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return string.Empty;
    }

    /// <summary>
    /// Reads one named value from a DataRow column, an IDictionary key, or an instance property,
    /// all matched ignoring case. DBNull and missing names give an empty string. Any exception,
    /// such as two properties whose names differ only by case, also gives an empty string.
    /// </summary>
    private static string GetMemberString(object target, string name)
    {
        try
        {
            if (target is DataRow row)
            {
                var col = row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).FirstOrDefault(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(col) && row[col] is not DBNull) return row[col]?.ToString()?.Trim() ?? string.Empty;
                return string.Empty;
            }

            if (target is IDictionary dict)
            {
                foreach (var key in dict.Keys)
                {
                    if (key == null) continue;
                    // The first key whose text matches wins, in the dictionary's own key order.
                    if (string.Equals(key.ToString(), name, StringComparison.OrdinalIgnoreCase)) return dict[key]?.ToString()?.Trim() ?? string.Empty;
                }
                return string.Empty;
            }

            var prop = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop != null) return prop.GetValue(target)?.ToString()?.Trim() ?? string.Empty;
            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The lookup toolbar is an ErpActionToolbar built around the filter box.
    /// </summary>
    private static Control CrearBarraLookup(TextBox txtFiltro)
    {
        return new ErpActionToolbar(txtFiltro);
    }

    /// <summary>
    /// Builds one label-and-value row of the picker detail tab: a 100-wide label column, with the
    /// value box taking the rest.
    /// </summary>
    private static Control CrearLineaDetalleLookup(string etiqueta, TextBox textBox)
    {
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*"), RowDefinitions = new RowDefinitions("28"), Margin = new Thickness(8, 4, 8, 0), ColumnSpacing = 8 };
        Grid.SetColumn(new TextBlock(), 0);
        var lbl = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        Grid.SetColumn(lbl, 0);
        Grid.SetColumn(textBox, 1);
        fila.Children.Add(lbl);
        fila.Children.Add(textBox);
        return fila;
    }

    private static TextBlock Label(string t) => new() { Text = t, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
    /// <summary>
    /// A NaN width leaves the box without a fixed width, so it stretches to its grid cell.
    /// </summary>
    private static TextBox Txt(double w) => new() { Width = double.IsNaN(w) ? double.NaN : w, MinHeight = 24, FontSize = 12, Background = new SolidColorBrush(Color.Parse("#FFFFE8")), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(3, 1) };
    private static Button LinkBtn(string text, string tip, EventHandler<RoutedEventArgs>? click) { var b = new Button { Content = text, Width = 26, Height = 24, FontSize = 14, Padding = new Thickness(0), Background = new SolidColorBrush(Color.Parse("#E2E8F0")), BorderBrush = new SolidColorBrush(Color.Parse("#94A3B8")) }; if (click != null) b.Click += click; ToolTip.SetTip(b, tip); return b; }
    private static Button ToolBtn(string t, string tip, IBrush fg, IBrush bg, EventHandler<RoutedEventArgs>? click) { var b = new Button { Content = t, Width = 42, Height = 34, FontSize = 16, Foreground = fg, Background = bg, BorderBrush = new SolidColorBrush(Color.Parse("#CBD5E1")), Padding = new Thickness(0), CornerRadius = new CornerRadius(3) }; if (click != null) b.Click += click; ToolTip.SetTip(b, tip); return b; }
    private static Button EditBtn(string t, IBrush fg, IBrush bg, string tip, EventHandler<RoutedEventArgs> click) { var b = new Button { Content = t, Width = 58, Height = 36, FontSize = 20, Foreground = fg, Background = bg, FontWeight = FontWeight.Bold, Padding = new Thickness(0), CornerRadius = new CornerRadius(3) }; b.Click += click; ToolTip.SetTip(b, tip); return b; }
    private static Control Spacer(double width) => new Border { Width = width };
    /// <summary>
    /// Text column bound by property name b, headed h, at fixed width w.
    /// </summary>
    private static DataGridTextColumn Col(string h, string b, double w) => new() { Header = h, Binding = new Avalonia.Data.Binding(b), Width = new DataGridLength(w) };
    private static void Add(Grid g, Control c, int r, int col) { Grid.SetRow(c, r); Grid.SetColumn(c, col); g.Children.Add(c); }
    private static void AddSpan(Grid g, Control c, int r, int col, int rs, int cs) { Grid.SetRow(c, r); Grid.SetColumn(c, col); Grid.SetRowSpan(c, rs); Grid.SetColumnSpan(c, cs); g.Children.Add(c); }
    /// <summary>
    /// Toggles only IsReadOnly and the background. IsEnabled stays true, so locked boxes can still
    /// take focus and have their text selected.
    /// </summary>
    private static void SetEdit(TextBox t, bool e) { t.IsReadOnly = !e; t.Background = e ? Brushes.White : new SolidColorBrush(Color.Parse("#FFFFE8")); }
    /// <summary>
    /// Zero becomes an empty string; other values show up to four decimals in the current culture,
    /// so 0.123456 shows as 0.1235.
    /// </summary>
    private static string F(decimal v) => v == 0 ? string.Empty : v.ToString("0.####", CultureInfo.CurrentCulture);
    /// <summary>
    /// Replaces commas with dots and parses with the invariant culture first, so "12,5" reads as
    /// 12.5. If that fails, the original text is parsed in the current culture, and if that fails
    /// too the value is 0.
    /// </summary>
    private static decimal D(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return 0;
        return decimal.TryParse(v.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i :
               decimal.TryParse(v, NumberStyles.Any, CultureInfo.CurrentCulture, out var l) ? l : 0;
    }
    /// <summary>
    /// Same first-non-blank rule as FirstMemberString, but it reads only record properties through
    /// GetValue.
    /// </summary>
    private static string FirstString(object target, params string[] names) { foreach (var name in names) { var value = GetString(target, name); if (!string.IsNullOrWhiteSpace(value)) return value; } return string.Empty; }
    private static string GetString(object target, string name) => GetValue(target, name)?.ToString()?.Trim() ?? string.Empty;
    /// <summary>
    /// Numeric types are converted directly. Other values are parsed as text in the current
    /// culture, then again with commas turned into dots in the invariant culture, and anything else
    /// gives 0.
    /// </summary>
    private static decimal GetDecimal(object target, string name) { var value = GetValue(target, name); if (value == null) return 0; if (value is decimal dec) return dec; if (value is double dbl) return Convert.ToDecimal(dbl); if (value is float flt) return Convert.ToDecimal(flt); if (value is int i) return i; if (decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed)) return parsed; return decimal.TryParse((value.ToString() ?? string.Empty).Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0; }
    /// <summary>
    /// Accepts a DateTime, the local-clock part of a DateTimeOffset, or text parsed in the current
    /// culture; everything else, null included, gives the fallback.
    /// </summary>
    private static DateTime GetDate(object target, string name, DateTime fallback) { var value = GetValue(target, name); if (value is DateTime dt) return dt; if (value is DateTimeOffset dto) return dto.DateTime; return DateTime.TryParse(value?.ToString(), out var parsed) ? parsed : fallback; }
    /// <summary>
    /// Finds the property ignoring case, public or not. A missing property or a getter that throws
    /// gives null.
    /// </summary>
    private static object? GetValue(object target, string name) { var p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase); if (p == null) return null; try { return p.GetValue(target); } catch { return null; } }
    /// <summary>
    /// Writes a record property by name, ignoring case. A missing or read-only property is skipped,
    /// and any conversion or setter failure is swallowed, leaving the old value.
    /// </summary>
    private static void SetValue(object target, string name, object? value)
    {
        var p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p == null || !p.CanWrite) return;
        try
        {
            // Conversions target the underlying type, so a decimal? property receives a plain
            // decimal.
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            object? oVal = value;
            if (value != null && type != value.GetType())
            {
                // Values are converted only when their type differs from the property's. For
                // example, true sent to a string property is stored as "True", and a
                // DateTimeOffset sent to a DateTime property keeps its local-clock part.
                if (type == typeof(string)) oVal = value.ToString();
                else if (type == typeof(decimal)) oVal = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                else if (type == typeof(DateTime)) oVal = value is DateTimeOffset dto ? dto.DateTime : Convert.ToDateTime(value, CultureInfo.CurrentCulture);
                else if (type == typeof(bool)) oVal = value is bool b ? b : bool.TryParse(value.ToString(), out var parsed) && parsed;
                else oVal = Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
            }
            p.SetValue(target, oVal);
        }
        catch { }
    }
}
