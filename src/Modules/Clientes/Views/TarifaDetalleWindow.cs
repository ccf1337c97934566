/*
 * Shows a list of ClientePrecioEspecial records in a read-only grid on the "Selección" tab, and
 * the fields of the current one on the "Generales" tab, with a RegistroBar toolbar docked on the
 * left for navigation, new, edit, accept and cancel. The shared state is _precio:
 * CargarDatosEnPantalla copies its properties into the boxes and GuardarDatosDesdePantalla writes
 * them back. Both go through reflection by case-insensitive property name, so several candidate
 * names can be tried for one field. SetModoEdicion and RefrescarModoCampos decide which boxes are
 * editable from the edit flag and the Artículo/Familia radio choice. Accept saves into the current
 * record and closes the dialog with it as the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Clientes.Views
{
    /// <summary>
    /// Ventana de tarifa detalle con cabecera y pestañas funcionales.
    /// Abre con precios por cliente, pero pinta la estructura de la pantalla de tarifas.
    /// </summary>
    public class TarifaDetalleWindow : Window
    {
        /// <summary>
        /// Current record shown and edited, and the target of every reflective read and write.
        /// After construction it is always an item of _tarifas.
        /// </summary>
        private ClientePrecioEspecial _precio;
        /// <summary>
        /// Items source of the selection grid. NuevoRegistro appends new records here.
        /// </summary>
        private readonly ObservableCollection<ClientePrecioEspecial> _tarifas = new();
        /// <summary>
        /// When true, Cancel also closes the window with a null result instead of only reverting
        /// the boxes.
        /// </summary>
        private readonly bool _abiertaComoNueva;
        /// <summary>
        /// Edit flag read by RefrescarModoCampos. It is re-applied to the toolbar after the window
        /// opens.
        /// </summary>
        private bool _modoEdicion;
        /// <summary>
        /// True while MoverSeleccion sets the grid selection itself, so the SelectionChanged
        /// handler skips its own reload.
        /// </summary>
        private bool _cargandoSeleccion;

        /// <summary>
        /// These null! fields are assigned during BuildUi and are used only after it has run.
        /// </summary>
        private RegistroBar _toolbar = null!;
        private DataGrid _gridSeleccion = null!;

        private TextBox _txtCodCliGru = null!;
        private TextBox _txtNombreCliGru = null!;
        private RadioButton _rbArticulo = null!;
        private RadioButton _rbFamilia = null!;

        private TextBox _txtCodArticulo = null!;
        private TextBox _txtDescripcionArticulo = null!;
        private TextBox _txtCodMoneda = null!;
        private TextBox _txtPrecio = null!;
        private TextBox _txtDtoLineaArt = null!;
        private TextBox _txtComisionArt = null!;
        private TextBox _txtFormulaCalculo = null!;
        private DatePicker _dpFechaModificacion = null!;

        private TextBox _txtCodFamilia = null!;
        private TextBox _txtCodSubFamilia = null!;
        private TextBox _txtDtoLineaFam = null!;
        private TextBox _txtComisionFam = null!;

        private TabControl _tabs = null!;

        /// <summary>
        /// Single-record form: the list holds only that record, and index 0 selects it.
        /// </summary>
        public TarifaDetalleWindow(ClientePrecioEspecial precio)
            : this(precio, new[] { precio }, 0)
        {
        }

        public TarifaDetalleWindow(
            ClientePrecioEspecial precio,
            IEnumerable<ClientePrecioEspecial> tarifas,
            int selectedIndex,
            bool nueva = false)
        {
            // A null record becomes an empty one, so later reflection calls always have an
            // instance to work on.
            _precio = precio ?? new ClientePrecioEspecial();
            _abiertaComoNueva = nueva;

            // Null entries in the incoming sequence are skipped, and a null sequence counts as
            // empty.
            foreach (var p in tarifas ?? Array.Empty<ClientePrecioEspecial>())
                if (p != null)
                    _tarifas.Add(p);

            if (_tarifas.Count == 0)
                _tarifas.Add(_precio);

            if (!_tarifas.Contains(_precio))
                _tarifas.Insert(0, _precio);

            // An out-of-range index falls back to 0. The list cannot be empty at this point, so
            // the indexing below stays valid.
            if (selectedIndex < 0 || selectedIndex >= _tarifas.Count)
                selectedIndex = 0;

            // The record at the chosen index replaces the one passed in as the current record.
            _precio = _tarifas[selectedIndex];

            Title = "Tarifas";
            Width = 800;
            Height = 665;
            MinWidth = 720;
            MinHeight = 540;
            Background = new SolidColorBrush(Color.Parse("#D4D0C8"));

            // The controls must exist before the selection and the load below touch them.
            BuildUi();

            // Setting SelectedIndex raises SelectionChanged, which already loads that row. The
            // explicit load that follows fills the boxes in every case.
            _gridSeleccion.SelectedIndex = selectedIndex;
            CargarDatosEnPantalla();
            SetModoEdicion(false);

            // After the window opens, a Loaded-priority post repeats the view-mode reset and the
            // reload once layout has run.
            Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                SetModoEdicion(false);
                CargarDatosEnPantalla();
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Adding order matters in the DockPanel: the toolbar docks left, the header docks top, and
        /// the tab control, added last, fills the remaining space through LastChildFill.
        /// </summary>
        private void BuildUi()
        {
            var root = new DockPanel
            {
                LastChildFill = true,
                Background = new SolidColorBrush(Color.Parse("#D4D0C8"))
            };
            Content = root;

            BuildToolbar(root);
            BuildHeader(root);

            // Tab index 0 is the selection grid and index 1 the general fields. Handlers
            // throughout the class switch tabs by these numbers.
            _tabs = new TabControl
            {
                ItemsSource = new object[]
                {
                    new TabItem { Header = "Selección", Content = CrearTabSeleccion() },
                    new TabItem { Header = "Generales", Content = CrearTabGenerales() }
                }
            };

            root.Children.Add(_tabs);
        }

        private void BuildToolbar(DockPanel root)
        {
            // PrepararUsoDirecto and SetEditing are applied here and again in the Opened post
            // below, which syncs the toolbar with the current _modoEdicion.
            _toolbar = new RegistroBar();
            _toolbar.PrepararUsoDirecto();
            _toolbar.SetCamposBusqueda(
                "Cli./Grupo",
                "Articulo",
                "Descripcion",
                "Familia",
                "SubFamilia",
                "Precio");
            _toolbar.SetEditing(false);
            Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _toolbar?.PrepararUsoDirecto();
                _toolbar?.SetEditing(_modoEdicion);
            }, Avalonia.Threading.DispatcherPriority.Loaded);

            _toolbar.NuevoButton.Click += (_, _) => NuevoRegistro();
            // Edit unlocks the fields of the current record and jumps to the Generales tab.
            _toolbar.EditarButton.Click += (_, _) =>
            {
                SetModoEdicion(true);
                _tabs.SelectedIndex = 1;
            };
            // Eliminar only empties the detail boxes. The client header and currency stay, and the
            // record in _tarifas is unchanged until Accept saves the boxes into it.
            _toolbar.EliminarButton.Click += (_, _) => LimpiarDatosManteniendoCliente();
            _toolbar.ImprimirButton.Click += (_, _) => { };
            _toolbar.RefrescarButton.Click += (_, _) => CargarDatosEnPantalla();
            _toolbar.PrimeroButton.Click += (_, _) => MoverSeleccion(0);
            // Previous and Next are clamped to the list bounds. With no selection (SelectedIndex
            // -1), both resolve to index 0.
            _toolbar.AnteriorButton.Click += (_, _) => MoverSeleccion(Math.Max(0, _gridSeleccion.SelectedIndex - 1));
            _toolbar.SiguienteButton.Click += (_, _) => MoverSeleccion(Math.Min(_tarifas.Count - 1, _gridSeleccion.SelectedIndex + 1));
            _toolbar.UltimoButton.Click += (_, _) => MoverSeleccion(_tarifas.Count - 1);
            _toolbar.BuscarButton.Click += (_, _) => _tabs.SelectedIndex = 0;
            _toolbar.SalirRegistroButton.Click += (_, _) => Close();
            // Accept copies the boxes into _precio, leaves edit mode and closes, passing that
            // record as the dialog result.
            _toolbar.AceptarButton.Click += (_, _) =>
            {
                GuardarDatosDesdePantalla();
                SetModoEdicion(false);
                Close(_precio);
            };
            // Cancel discards unsaved box edits by reloading from _precio.
            _toolbar.CancelarButton.Click += (_, _) =>
            {
                CargarDatosEnPantalla();
                SetModoEdicion(false);
                if (_abiertaComoNueva)
                    Close(null);
            };

            DockPanel.SetDock(_toolbar, Dock.Left);
            root.Children.Add(_toolbar);
        }

        /// <summary>
        /// Header row with the client/group code and name. RefrescarModoCampos keeps both read-only
        /// in every mode.
        /// </summary>
        private void BuildHeader(DockPanel root)
        {
            var header = new Grid
            {
                Margin = new Thickness(4, 6, 4, 4),
                ColumnDefinitions = new ColumnDefinitions("95,130,85,*"),
                RowDefinitions = new RowDefinitions("28")
            };

            _txtCodCliGru = Box(130);
            AtajoDeCuenta.SetActivo(_txtCodCliGru, true);
            // A NaN width leaves the name box unsized, so it stretches across the star column.
            _txtNombreCliGru = Box(double.NaN);

            Add(header, Label("Cli./Grupo :"), 0, 0);
            Add(header, _txtCodCliGru, 0, 1);
            Add(header, Label("Nombre :"), 0, 2);
            Add(header, _txtNombreCliGru, 0, 3);

            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
        }

        /// <summary>
        /// Single-selection, read-only grid whose binding paths are property names on
        /// ClientePrecioEspecial.
        /// </summary>
        private Control CrearTabSeleccion()
        {
            _gridSeleccion = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                ItemsSource = _tarifas,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Margin = new Thickness(6)
            };

            _gridSeleccion.Columns.Add(Column("Cli./Grupo", "CodCliGru", 105));
            _gridSeleccion.Columns.Add(Column("Artículo", "CodArticulo", 130));
            _gridSeleccion.Columns.Add(Column("Descripción", "DescripcionArticulo", 280));
            _gridSeleccion.Columns.Add(Column("Precio", "Precio", 90));
            _gridSeleccion.Columns.Add(Column("Dto.", "DtoLinea", 70));
            _gridSeleccion.Columns.Add(Column("Comisión", "Comision", 80));
            _gridSeleccion.Columns.Add(Column("Moneda", "CodMoneda", 80));
            _gridSeleccion.Columns.Add(Column("Familia", "CodFamilia", 100));
            _gridSeleccion.Columns.Add(Column("SubFami", "CodSubFamilia", 100));

            // A row picked by the user becomes the current record and is loaded. Selection changes
            // made by MoverSeleccion are ignored here.
            _gridSeleccion.SelectionChanged += (_, _) =>
            {
                if (_cargandoSeleccion)
                    return;

                if (_gridSeleccion.SelectedItem is ClientePrecioEspecial p)
                {
                    _precio = p;
                    CargarDatosEnPantalla();
                }
            };

            // Double-tapping a row opens the Generales tab for it.
            _gridSeleccion.DoubleTapped += (_, _) => _tabs.SelectedIndex = 1;
            return _gridSeleccion;
        }

        /// <summary>
        /// The Generales tab holds the radio pair, then the article group, then the family group.
        /// The 735 minimum width makes narrow windows scroll horizontally.
        /// </summary>
        private Control CrearTabGenerales()
        {
            var scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(8),
                Spacing = 10,
                MinWidth = 735
            };
            scroll.Content = panel;

            var radios = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 30,
                Margin = new Thickness(0, 6, 0, 2)
            };

            _rbArticulo = new RadioButton { Content = "Artículo", GroupName = "TipoTarifa" };
            _rbFamilia = new RadioButton { Content = "Familia", GroupName = "TipoTarifa" };
            // Both radios share one group, and toggling either re-evaluates which boxes are
            // editable.
            _rbArticulo.IsCheckedChanged += (_, _) => RefrescarModoCampos();
            _rbFamilia.IsCheckedChanged += (_, _) => RefrescarModoCampos();

            radios.Children.Add(_rbArticulo);
            radios.Children.Add(_rbFamilia);

            panel.Children.Add(radios);
            panel.Children.Add(CrearGrupoArticulo());
            panel.Children.Add(CrearGrupoFamilia());

            return scroll;
        }

        /// <summary>
        /// Article group on a 7-column, 5-row grid. The description box spans columns 1 to 5 of row
        /// 1, under the article code.
        /// </summary>
        private Control CrearGrupoArticulo()
        {
            var group = new GroupBox
            {
                Header = "Artículo",
                Padding = new Thickness(8)
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("105,145,28,285,120,75,75"),
                RowDefinitions = new RowDefinitions("28,28,28,28,28"),
                RowSpacing = 5,
                ColumnSpacing = 7
            };

            _txtCodArticulo = Box(145);
            _txtDescripcionArticulo = Box(430);
            _txtCodMoneda = Box(145);
            _txtPrecio = Box(90);
            _txtDtoLineaArt = Box(70);
            _txtComisionArt = Box(70);
            _txtFormulaCalculo = Box(180);
            _dpFechaModificacion = new DatePicker { Width = 180 };

            var btnArticulo = Lookup();
            // The article lookup fills both the code and the description box.
            btnArticulo.Click += (_, _) => AbrirLookup("Articulos", "CodArticulo", _txtCodArticulo, _txtDescripcionArticulo, "Descripcion", "DescripcionArticulo");

            var btnMoneda = Lookup();
            // The currency lookup fills only the code. The trailing names are passed to the lookup
            // as description field candidates.
            btnMoneda.Click += (_, _) => AbrirLookup("Monedas", "CodMoneda", _txtCodMoneda, null, "Descripcion", "Nombre", "Moneda");

            Add(grid, Label("Artículo :"), 0, 0);
            Add(grid, _txtCodArticulo, 0, 1);
            Add(grid, btnArticulo, 0, 2);
            AddSpan(grid, _txtDescripcionArticulo, 1, 1, 1, 5);

            Add(grid, Label("Cod. Moneda :"), 2, 0);
            Add(grid, _txtCodMoneda, 2, 1);
            Add(grid, btnMoneda, 2, 2);

            Add(grid, Label("Precio :"), 3, 0);
            Add(grid, _txtPrecio, 3, 1);
            Add(grid, Label("Dto. en línea :"), 3, 3);
            Add(grid, _txtDtoLineaArt, 3, 4);
            Add(grid, Label("Comisión :"), 3, 5);
            Add(grid, _txtComisionArt, 3, 6);

            Add(grid, Label("Formula Cálculo :"), 4, 0);
            Add(grid, _txtFormulaCalculo, 4, 1);
            Add(grid, Label("Fecha Modificación :"), 4, 3);
            Add(grid, _dpFechaModificacion, 4, 4);

            group.Content = grid;
            return group;
        }

        /// <summary>
        /// Family group on a 6-column, 3-row grid, laid out in the same column widths as the
        /// article group.
        /// </summary>
        private Control CrearGrupoFamilia()
        {
            var group = new GroupBox
            {
                Header = "Familias",
                Padding = new Thickness(8)
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("105,145,28,285,120,75"),
                RowDefinitions = new RowDefinitions("28,28,28"),
                RowSpacing = 5,
                ColumnSpacing = 7
            };

            _txtCodFamilia = Box(145);
            _txtCodSubFamilia = Box(145);
            _txtDtoLineaFam = Box(70);
            _txtComisionFam = Box(70);

            var btnFam = Lookup();
            // Family and subfamily lookups fill only their code boxes.
            btnFam.Click += (_, _) => AbrirLookup("Familias", "CodFamilia", _txtCodFamilia, null, "Descripcion", "Nombre");

            var btnSub = Lookup();
            btnSub.Click += (_, _) => AbrirLookup("Subfamilias", "CodSubFamilia", _txtCodSubFamilia, null, "Descripcion", "Nombre");

            Add(grid, Label("Familia :"), 0, 0);
            Add(grid, _txtCodFamilia, 0, 1);
            Add(grid, btnFam, 0, 2);

            Add(grid, Label("SubFamilia :"), 1, 0);
            Add(grid, _txtCodSubFamilia, 1, 1);
            Add(grid, btnSub, 1, 2);

            Add(grid, Label("Dto. en línea :"), 2, 0);
            Add(grid, _txtDtoLineaFam, 2, 1);
            Add(grid, Label("Comisión :"), 2, 3);
            Add(grid, _txtComisionFam, 2, 4);

            group.Content = grid;
            return group;
        }

        /// <summary>
        /// Called without awaiting from click handlers. It shows the lookup modally over this
        /// window, and a null result leaves both boxes untouched.
        /// </summary>
        private async void AbrirLookup(string tableName, string keyField, TextBox targetCode, TextBox? targetDescription, params string[] descriptionFields)
        {
            var dlg = new TarifaLookupWindow(tableName, keyField, descriptionFields);
            var result = await dlg.ShowDialog<TarifaLookupWindow.LookupResult?>(this);
            if (result == null)
                return;

            targetCode.Text = result.Code;
            if (targetDescription != null)
                targetDescription.Text = result.Description;
        }

        /// <summary>
        /// Makes the row at index current, clamped to the list bounds, and loads it exactly once.
        /// </summary>
        private void MoverSeleccion(int index)
        {
            if (_tarifas.Count == 0)
                return;

            if (index < 0)
                index = 0;

            if (index >= _tarifas.Count)
                index = _tarifas.Count - 1;

            // The flag is raised around the selection change so SelectionChanged does not load the
            // record as well, and lowered before the explicit load.
            _cargandoSeleccion = true;
            _gridSeleccion.SelectedIndex = index;
            _gridSeleccion.SelectedItem = _tarifas[index];
            _cargandoSeleccion = false;

            _precio = _tarifas[index];
            CargarDatosEnPantalla();
        }

        /// <summary>
        /// Makes the highlighted grid row win over _precio when they differ, so every load shows
        /// the selected row.
        /// </summary>
        private void SincronizarPrecioDesdeGridSeleccion()
        {
            if (_gridSeleccion?.SelectedItem is ClientePrecioEspecial sel && !ReferenceEquals(sel, _precio))
                _precio = sel;
        }

        private void RefrescarCabeceraCliente()
        {
            // The code comes from the first of these properties holding a non-null value. The name
            // is then resolved from the next list of candidates.
            var codigo = GetString("CodCliGru", "CodCliente", "Cliente");
            _txtCodCliGru.Text = codigo;

            var nombreActual = GetString(
                "NombreCliGru",
                "NombreCliente",
                "RazonSocial",
                "RazonSocialCliente",
                "NombreComercial",
                "ClienteNombre",
                "Nombre");

            _txtNombreCliGru.Text = ResolverNombreCliGruVisible(codigo, nombreActual);
        }

        /// <summary>
        /// Fills every box from _precio. Family mode is chosen when the record has a family or
        /// subfamily code; for example CodFamilia "F1" checks Familia, and a record with neither
        /// code checks Artículo.
        /// </summary>
        private void CargarDatosEnPantalla()
        {
            SincronizarPrecioDesdeGridSeleccion();
            RefrescarCabeceraCliente();

            var esFamilia = !string.IsNullOrWhiteSpace(GetString("CodFamilia")) || !string.IsNullOrWhiteSpace(GetString("CodSubFamilia"));
            _rbFamilia.IsChecked = esFamilia;
            _rbArticulo.IsChecked = !esFamilia;

            _txtCodArticulo.Text = GetString("CodArticulo");
            _txtDescripcionArticulo.Text = GetString("DescripcionArticulo", "Descripcion");
            _txtCodMoneda.Text = GetString("CodMoneda");
            _txtPrecio.Text = FormatDecimal(GetDecimal("Precio"));
            // Discount and commission are read from the same properties into both the article and
            // the family boxes.
            _txtDtoLineaArt.Text = FormatDecimal(GetDecimal("DtoLinea", "DescuentoLinea", "Dto"));
            _txtComisionArt.Text = FormatDecimal(GetDecimal("Comision"));
            _txtFormulaCalculo.Text = GetString("FormulaCalculo");
            var fecha = GetDate("FechaUltModif", "FechaModificacion", "Fecha");
            // A missing date, or one on the day of DateTime.MinValue, shows today in the picker.
            _dpFechaModificacion.SelectedDate = new DateTimeOffset(fecha.HasValue && fecha.Value.Date > DateTime.MinValue ? fecha.Value : DateTime.Today);

            _txtCodFamilia.Text = GetString("CodFamilia");
            _txtCodSubFamilia.Text = GetString("CodSubFamilia");
            _txtDtoLineaFam.Text = FormatDecimal(GetDecimal("DtoLinea", "DescuentoLinea", "Dto"));
            _txtComisionFam.Text = FormatDecimal(GetDecimal("Comision"));

            // Runs again at the end so editability matches the radio choice once all boxes are
            // filled.
            RefrescarModoCampos();
        }

        private string ResolverNombreCliGruVisible(string codigo, string valorActual)
        {
            // Si el registro de tarifa no trae ya el nombre real, se busca en las ventanas de clientes/grupo abiertas.
            if (!EsNombreCliGruGenerico(valorActual))
                return valorActual;

            var nombreDetectado = BuscarNombreCliGruEnVentanasAbiertas(codigo);
            return string.IsNullOrWhiteSpace(nombreDetectado) ? valorActual : nombreDetectado;
        }

        private static bool EsNombreCliGruGenerico(string? valor)
        {
            var texto = (valor ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(texto)
                || texto.Equals("Cliente", StringComparison.OrdinalIgnoreCase)
                || texto.Equals("Grupo", StringComparison.OrdinalIgnoreCase)
                || texto.Equals("Todos", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches other open desktop windows for a text box whose text equals the code. It then
        /// takes the nearest Grid around that box and returns the longest other non-generic text in
        /// it; for example, boxes "C001" and "Tienda Central" yield "Tienda Central". Any exception
        /// ends the search with an empty result.
        /// </summary>
        private string BuscarNombreCliGruEnVentanasAbiertas(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return string.Empty;

            try
            {
                // Outside a classic desktop lifetime there is no window list to scan, so the
                // result is empty.
                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
                    return string.Empty;

                foreach (var window in lifetime.Windows)
                {
                    if (ReferenceEquals(window, this))
                        continue;

                    var textBoxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
                    foreach (var tb in textBoxes)
                    {
                        if (!string.Equals(tb.Text?.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                            continue;

                        // The first Grid ancestor is the nearest one, so the name is looked for
                        // only among that grid's boxes.
                        var parent = tb.GetVisualAncestors().OfType<Grid>().FirstOrDefault();
                        if (parent == null)
                            continue;

                        var posible = parent.GetVisualDescendants()
                            .OfType<TextBox>()
                            .Select(t => t.Text?.Trim() ?? string.Empty)
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .Where(t => !string.Equals(t, codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(t => !EsNombreCliGruGenerico(t))
                            .OrderByDescending(t => t.Length)
                            .FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(posible))
                            return posible ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes the shared fields first, then the fields of the chosen mode. The other mode's
        /// codes are blanked, and ArtOFamilia is set true for family and false for article.
        /// Properties the model lacks are skipped by SetValue.
        /// </summary>
        private void GuardarDatosDesdePantalla()
        {
            SetValue("CodCliGru", _txtCodCliGru.Text?.Trim() ?? string.Empty);
            SetValue("CodMoneda", _txtCodMoneda.Text?.Trim() ?? string.Empty);
            SetValue("Precio", ParseDecimal(_txtPrecio.Text));
            SetValue("FormulaCalculo", _txtFormulaCalculo.Text?.Trim() ?? string.Empty);
            // An empty date picker saves today's date.
            SetValue("FechaUltModif", _dpFechaModificacion.SelectedDate?.DateTime.Date ?? DateTime.Today);

            var esFamilia = _rbFamilia.IsChecked == true;
            if (esFamilia)
            {
                SetValue("CodArticulo", string.Empty);
                SetValue("DescripcionArticulo", string.Empty);
                SetValue("CodFamilia", _txtCodFamilia.Text?.Trim() ?? string.Empty);
                SetValue("CodSubFamilia", _txtCodSubFamilia.Text?.Trim() ?? string.Empty);
                SetValue("DtoLinea", ParseDecimal(_txtDtoLineaFam.Text));
                SetValue("Comision", ParseDecimal(_txtComisionFam.Text));
                SetValue("ArtOFamilia", true);
            }
            else
            {
                SetValue("CodArticulo", _txtCodArticulo.Text?.Trim() ?? string.Empty);
                SetValue("DescripcionArticulo", _txtDescripcionArticulo.Text?.Trim() ?? string.Empty);
                SetValue("CodFamilia", string.Empty);
                SetValue("CodSubFamilia", string.Empty);
                SetValue("DtoLinea", ParseDecimal(_txtDtoLineaArt.Text));
                SetValue("Comision", ParseDecimal(_txtComisionArt.Text));
                SetValue("ArtOFamilia", false);
            }
        }

        /// <summary>
        /// Creates a record with the current client code, EUR and today's date, appends it, selects
        /// it, clears the boxes and enters edit mode. Its other fields are filled only when Accept
        /// saves.
        /// </summary>
        private void NuevoRegistro()
        {
            var nuevo = new ClientePrecioEspecial
            {
                CodCliGru = _txtCodCliGru.Text?.Trim() ?? string.Empty,
                CodMoneda = "EUR",
                FechaUltModif = DateTime.Today
            };

            _tarifas.Add(nuevo);
            MoverSeleccion(_tarifas.Count - 1);
            // Clearing after the move keeps the currency "EUR" just loaded, because currency is
            // not among the boxes being emptied.
            LimpiarDatosManteniendoCliente();
            SetModoEdicion(true);
            _tabs.SelectedIndex = 1;
        }

        /// <summary>
        /// Besides the flag, this enables the radio pair only while editing.
        /// </summary>
        private void SetModoEdicion(bool activo)
        {
            _modoEdicion = activo;
            _toolbar?.SetEditing(activo);
            _rbArticulo.IsEnabled = activo;
            _rbFamilia.IsEnabled = activo;
            RefrescarModoCampos();
        }

        private void RefrescarModoCampos()
        {
            // Returns before the header box exists, during construction.
            if (_txtCodCliGru == null) return;

            bool articulo = _rbArticulo.IsChecked == true;
            bool familia = _rbFamilia.IsChecked == true;

            // Client code, client name and article description are read-only in every mode.
            // Currency, price and date follow only the edit flag. The remaining boxes also require
            // their radio to be checked.
            SetEditable(_txtCodCliGru, false);
            SetEditable(_txtNombreCliGru, false);

            // Artículo
            SetEditable(_txtCodArticulo, _modoEdicion && articulo);
            SetEditable(_txtDescripcionArticulo, false);
            SetEditable(_txtCodMoneda, _modoEdicion);
            SetEditable(_txtPrecio, _modoEdicion);
            SetEditable(_txtDtoLineaArt, _modoEdicion && articulo);
            SetEditable(_txtComisionArt, _modoEdicion && articulo);
            SetEditable(_txtFormulaCalculo, _modoEdicion && articulo);
            _dpFechaModificacion.IsEnabled = _modoEdicion;

            // Familias
            SetEditable(_txtCodFamilia, _modoEdicion && familia);
            SetEditable(_txtCodSubFamilia, _modoEdicion && familia);
            SetEditable(_txtDtoLineaFam, _modoEdicion && familia);
            SetEditable(_txtComisionFam, _modoEdicion && familia);
        }

        /// <summary>
        /// Empties the article and family boxes and resets the date to today. The client header and
        /// the currency box are left untouched.
        /// </summary>
        private void LimpiarDatosManteniendoCliente()
        {
            _txtCodArticulo.Text = string.Empty;
            _txtDescripcionArticulo.Text = string.Empty;
            _txtPrecio.Text = string.Empty;
            _txtDtoLineaArt.Text = string.Empty;
            _txtComisionArt.Text = string.Empty;
            _txtFormulaCalculo.Text = string.Empty;
            _txtCodFamilia.Text = string.Empty;
            _txtCodSubFamilia.Text = string.Empty;
            _txtDtoLineaFam.Text = string.Empty;
            _txtComisionFam.Text = string.Empty;
            _dpFechaModificacion.SelectedDate = new DateTimeOffset(DateTime.Today);
        }

        /// <summary>
        /// Text of the first non-null candidate property, trimmed, or an empty string when none is
        /// found.
        /// </summary>
        private string GetString(params string[] names)
        {
            var val = GetValue(names);
            return val?.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Tries each name in order against public and non-public instance properties, ignoring
        /// case. It returns the first non-null value, skips getters that throw, and returns null if
        /// nothing matches.
        /// </summary>
        private object? GetValue(params string[] names)
        {
            var t = _precio.GetType();
            foreach (var name in names)
            {
                var prop = t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (prop != null)
                {
                    try
                    {
                        var value = prop.GetValue(_precio);
                        if (value != null)
                            return value;
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// A decimal value is returned as is. Otherwise commas become dots and the text is parsed
        /// invariantly, so "12,5" gives 12.5; if that fails, the current culture is tried, and then
        /// 0 is returned.
        /// </summary>
        private decimal GetDecimal(params string[] names)
        {
            var val = GetValue(names);
            if (val is decimal d)
                return d;

            if (decimal.TryParse(val?.ToString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d;

            if (decimal.TryParse(val?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out d))
                return d;

            return 0m;
        }

        /// <summary>
        /// Accepts DateTime, a DateTimeOffset's DateTime, or text parsed with the current culture.
        /// It returns null otherwise.
        /// </summary>
        private DateTime? GetDate(params string[] names)
        {
            var val = GetValue(names);
            if (val is DateTime dt)
                return dt;

            if (val is DateTimeOffset dto)
                return dto.DateTime;

            if (DateTime.TryParse(val?.ToString(), out dt))
                return dt;

            return null;
        }

        /// <summary>
        /// Finds a writable property by name, ignoring case, and coerces the value to string,
        /// decimal, bool or DateTime. A bool accepts "1" or "true". Input that is not a DateTime
        /// becomes today for a date property, and other types are set unchanged. Failures are
        /// ignored.
        /// </summary>
        private void SetValue(string name, object value)
        {
            var prop = _precio.GetType()
                              .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                              .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (prop == null || !prop.CanWrite)
                return;

            try
            {
                var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                object converted = value;

                if (targetType == typeof(string))
                    converted = value?.ToString() ?? string.Empty;
                else if (targetType == typeof(decimal))
                    converted = value is decimal dec ? dec : ParseDecimal(value?.ToString());
                else if (targetType == typeof(bool))
                    converted = value is bool b ? b : (value?.ToString() == "1" || (value?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false));
                else if (targetType == typeof(DateTime))
                    converted = value is DateTime dtv ? dtv : DateTime.Today;

                prop.SetValue(_precio, converted);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Text column bound by property path with a fixed pixel width.
        /// </summary>
        private static DataGridTextColumn Column(string header, string binding, double width)
            => new()
            {
                Header = header,
                Binding = new Avalonia.Data.Binding(binding),
                Width = new DataGridLength(width)
            };

        /// <summary>
        /// New boxes start with the same pale background that SetEditable uses for read-only boxes.
        /// </summary>
        private static TextBox Box(double width)
            => new()
            {
                Width = double.IsNaN(width) ? double.NaN : width,
                MinHeight = 23,
                Background = new SolidColorBrush(Color.Parse("#FFFFE8")),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(3, 1)
            };

        private static TextBlock Label(string text)
            => new()
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };

        /// <summary>
        /// Small arrow button placed beside the code boxes to open a lookup.
        /// </summary>
        private static Button Lookup()
            => new()
            {
                Content = "▶",
                Width = 24,
                Height = 23,
                Padding = new Thickness(0)
            };

        /// <summary>
        /// Square tool-style button with a tooltip.
        /// </summary>
        private static Button ToolbarButton(string text, string tip)
        {
            var b = new Button
            {
                Content = text,
                Width = 38,
                Height = 34,
                FontSize = 16,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.Parse("#F4F4F4")),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1)
            };
            ToolTip.SetTip(b, tip);
            return b;
        }

        /// <summary>
        /// Large bold button in the given colour, with a tooltip.
        /// </summary>
        private static Button BigButton(string text, IBrush color, string tip)
        {
            var b = new Button
            {
                Content = text,
                Width = 62,
                Height = 58,
                FontSize = 28,
                Foreground = color,
                FontWeight = FontWeight.Bold,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.Parse("#EDEDED")),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1)
            };
            ToolTip.SetTip(b, tip);
            return b;
        }

        /// <summary>
        /// Places a control in one grid cell.
        /// </summary>
        private static void Add(Grid grid, Control control, int row, int col)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, col);
            grid.Children.Add(control);
        }

        /// <summary>
        /// Places a control at a cell spanning the given rows and columns.
        /// </summary>
        private static void AddSpan(Grid grid, Control control, int row, int col, int rowSpan, int colSpan)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, col);
            Grid.SetRowSpan(control, rowSpan);
            Grid.SetColumnSpan(control, colSpan);
            grid.Children.Add(control);
        }

        /// <summary>
        /// The background colour signals the state: white for editable, pale yellow for read-only.
        /// </summary>
        private static void SetEditable(TextBox t, bool editable)
        {
            t.IsReadOnly = !editable;
            t.Background = editable
                ? Brushes.White
                : new SolidColorBrush(Color.Parse("#FFFFE8"));
        }

        /// <summary>
        /// Zero is shown as an empty box. Otherwise up to four decimals are shown in the current
        /// culture, so 1.23456 shows as 1.2346 (with that culture's separator).
        /// </summary>
        private static string FormatDecimal(decimal v)
            => v == 0 ? string.Empty : v.ToString("0.####", CultureInfo.CurrentCulture);

        /// <summary>
        /// Empty or blank text gives 0. Otherwise commas are replaced by dots and the text is
        /// parsed invariantly, so "3,25" gives 3.25. If that fails, the untouched text is parsed in
        /// the current culture, and anything unparseable gives 0.
        /// </summary>
        private static decimal ParseDecimal(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0m;

            if (decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var inv))
                return inv;

            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var cur))
                return cur;

            return 0m;
        }
    }
}
