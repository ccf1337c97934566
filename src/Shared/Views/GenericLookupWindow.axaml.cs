/*
 * Shows the rows of one database table in a grid beside a generated form, and lets the user
 * browse, search, add, modify and delete rows; when opened from a form that is being edited, it
 * also hands the chosen row back to that form. On Opened, CargarDatos reads the field list and
 * rows from the repository, puts the key and description columns first, applies the optional
 * key-prefix and group filters, and then builds the view model rows, the grid columns and one
 * editor per field. After that, a PropertyChanged handler on the view model copies the selected
 * row into the editors. The toolbar view model routes each button to a method here, and
 * SetModoEdicion moves the window between browsing and editing by toggling read-only state, button
 * enablement and which toolbar is visible. Saving and deleting open their own connection, match
 * table and column names case-insensitively against the schema, run parameterized SQL, and then
 * reload the grid and reselect a row.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Styles;
using SolvaDor.Shared.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;

namespace SolvaDor.Shared.Views
{
    public partial class GenericLookupWindow : Window, IElegibleConAltIntro
    {
        /// <summary>
        /// Used only for reading: the field list, the rows and the descriptions of linked values.
        /// Inserts, updates and deletes bypass it and go through a connection opened by the static
        /// helpers further down.
        /// </summary>
        private readonly GenericAccessLookupRepository _repository;
        /// <summary>
        /// One editor per field, keyed case-insensitively by field name and rebuilt on every
        /// CargarDatos. GuardarDesdeBarra reads its values from these editors, so hidden editors
        /// behind Yes/No checkboxes are saved too.
        /// </summary>
        private readonly Dictionary<string, TextBox> _editors;
        /// <summary>
        /// The ↗ buttons of linked fields. SetModoEdicion keeps them disabled except while a record
        /// is being edited.
        /// </summary>
        private readonly Dictionary<string, Button> _botonesBuscador = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Checkboxes shown for Yes/No columns. Each one mirrors the hidden editor of the same
        /// field, which still holds the value that gets saved.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _casillas;
        /// <summary>
        /// Read-only boxes beside linked fields that show the name of the entered code.
        /// </summary>
        private readonly Dictionary<string, TextBox> _descripcionesEnlace;
        /// <summary>
        /// Descriptions keyed as "table|key column|value". CargarDatos does not clear this cache,
        /// so entries survive reloads of the same window, and empty results are cached as well.
        /// </summary>
        private readonly Dictionary<string, string> _cacheDescripciones;
        /// <summary>
        /// Rows that passed the prefix and group filters at load time. AplicarFiltro always
        /// searches this list, so successive searches do not narrow each other.
        /// </summary>
        private readonly List<LookupRow> _allRows;
        /// <summary>
        /// Assigned by InicializarBarraUnica, which every constructor path calls right after
        /// InitializeComponent.
        /// </summary>
        private LookupToolbarVm _toolbar = null!;

        /// <summary>
        /// Table name as the caller gave it. The exact casing stored in the database is resolved
        /// against the schema only when saving or deleting.
        /// </summary>
        private string _tableName = "";
        /// <summary>
        /// When empty, CargarDatos takes the first field the repository returns.
        /// </summary>
        private string _keyField = "";
        /// <summary>
        /// When empty, CargarDatos takes the second field, if the table has one.
        /// </summary>
        private string _descriptionField = "";
        /// <summary>
        /// Key to select after a load. Refresh and save update it, and a delete clears it so the
        /// reload does not look for the removed row.
        /// </summary>
        private string _currentCode = "";
        /// <summary>Clave del registro que se está modificando, tal como se abrió.</summary>
        private string _claveOriginal = "";
        /// <summary>
        /// Only when true do Enter, double tap, Alt+Enter and the choose button pass the selected
        /// row to the caller and close the window.
        /// </summary>
        private bool _parentIsEditing;
        /// <summary>
        /// True between Nuevo/Modificar and save/cancel. While set, RellenarCamposDesdeFila does
        /// nothing, so a selection change cannot overwrite typed values, and deleting is refused.
        /// </summary>
        private bool _isEditingRecord;
        /// <summary>
        /// Passed to GuardarRegistroDirecto so that a key which already exists is rejected instead
        /// of updating that row.
        /// </summary>
        private bool _isNewRecord;
        /// <summary>
        /// Invoked with the chosen row just before the window closes.
        /// </summary>
        private Action<LookupRow>? _onRecordSelected;
        /// <summary>
        /// Makes sure the SelectedRow handler is attached to the view model only once, even though
        /// CargarDatos runs again on every refresh, save and delete.
        /// </summary>
        private bool _selectedRowHandlerAttached;
        /// <summary>
        /// Set while the grid and its rows are cleared and refilled. The temporary SelectedRow
        /// values produced during that work (null, then the first row) must not refill the editors.
        /// </summary>
        private bool _isReloadingGrid;
        /// <summary>
        /// Comma-separated list of key prefixes. Only rows whose key starts with one of them are
        /// loaded.
        /// </summary>
        private string _keyPrefix = "";
        /// <summary>
        /// Column for the group filter. It works together with _filterValue.
        /// </summary>
        private string _filterField = "";
        /// <summary>
        /// Value the group filter compares against, case-insensitively. NuevoDesdeBarra also
        /// pre-fills it into new records.
        /// </summary>
        private string _filterValue = "";
        /// <summary>
        /// Column that the key-prefix filter reads instead of the key field, when it is set.
        /// </summary>
        private string _filterKeyFieldHint = "";

        /// <summary>Alt+Intro elige la fila que se está viendo.</summary>
        public void ElegirLoQueSeEstaViendo() => ElegirSeleccionActual();

        // El DataContext de esta ventana es siempre un GenericLookupViewModel.
        private GenericLookupViewModel? Vm => DataContext as GenericLookupViewModel;

        /// <summary>
        /// Creates the collections and the toolbar only. It sets no table, no DataContext and no
        /// Opened handler, so Vm is null and most methods return at once.
        /// </summary>
        public GenericLookupWindow()
        {
            _repository = new GenericAccessLookupRepository();
            _editors = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
            _casillas = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
            _descripcionesEnlace = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
            _cacheDescripciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _allRows = new List<LookupRow>();
            // InitializeComponent loads the XAML that creates the named controls. It must run
            // before InicializarBarraUnica, which sets MainRegistroBar's DataContext.
            InitializeComponent();

            InicializarBarraUnica();
        }

        /// <summary>
        /// Uses the table name as the title and leaves the key and description fields blank so
        /// CargarDatos infers them.
        /// </summary>
        public GenericLookupWindow(string tableName, bool parentIsEditing, Action<LookupRow>? onRecordSelected)
            : this(tableName, "", "", tableName, parentIsEditing, onRecordSelected, "")
        {
        }

        /// <summary>
        /// Chains to the main constructor and then stores the filters. Loading waits for the Opened
        /// event, so these fields are already set when CargarDatos reads them.
        /// </summary>
        public GenericLookupWindow(string tableName,
            bool parentIsEditing,
            string currentCode,
            Action<LookupRow>? onRecordSelected,
            string keyPrefix = "",
            string filterField = "",
            string filterValue = "",
            string filterKeyFieldHint = "",
            string keyField = "",
            string descriptionField = "")
            : this(tableName, keyField, descriptionField, tableName, parentIsEditing, onRecordSelected, currentCode)
        {
            // Filtros opcionales: prefijo de clave y campo/valor de grupo.
            _keyPrefix = keyPrefix ?? "";
            _filterField = filterField ?? "";
            _filterValue = filterValue ?? "";
            _filterKeyFieldHint = filterKeyFieldHint ?? "";
        }
        /// <summary>
        /// Without a callback and with parentIsEditing false, rows can be browsed and edited but
        /// not chosen.
        /// </summary>
        public GenericLookupWindow(string tableName, string keyField, string descriptionField)
            : this(tableName, keyField, descriptionField, tableName, false, null, "")
        {
        }

        /// <summary>
        /// Same as the three-argument form, but with an explicit title.
        /// </summary>
        public GenericLookupWindow(string tableName, string keyField, string descriptionField, string title)
            : this(tableName, keyField, descriptionField, title, false, null, "")
        {
        }

        /// <summary>
        /// Main constructor. Every other constructor except the parameterless one ends up here. It
        /// stores the arguments, sets the title and view model, and defers all loading to Opened.
        /// </summary>
        public GenericLookupWindow(
            string tableName,
            string keyField,
            string descriptionField,
            string title,
            bool parentIsEditing,
            Action<LookupRow>? onRecordSelected,
            string currentCode = "")
        {
            _repository = new GenericAccessLookupRepository();
            _editors = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
            _casillas = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
            _descripcionesEnlace = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
            _cacheDescripciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _allRows = new List<LookupRow>();

            InitializeComponent();

            InicializarBarraUnica();

            _tableName = tableName;
            _keyField = keyField;
            _descriptionField = descriptionField;
            _parentIsEditing = parentIsEditing;
            _onRecordSelected = onRecordSelected;
            _currentCode = currentCode ?? "";

            // A blank or whitespace title falls back to the table name.
            var resolvedTitle = string.IsNullOrWhiteSpace(title) ? tableName : title;
            Title = resolvedTitle;

            // MVVM: el contexto de datos es SIEMPRE un GenericLookupViewModel.
            DataContext = new GenericLookupViewModel { TableName = tableName, Title = resolvedTitle };

            // Data is loaded on Opened rather than here, so a chaining constructor can still set
            // its filter fields after this body runs.
            Opened += GenericLookupWindow_Opened;
        }


        /// <summary>
        /// Builds the toolbar view model. Each toolbar action is mapped to a method of this window,
        /// and the navigation buttons share MoverSeleccion with different directions.
        /// </summary>
        private void InicializarBarraUnica()
        {
            _toolbar = new LookupToolbarVm(
                nuevo: NuevoDesdeBarra,
                modificar: ModificarDesdeBarra,
                eliminar: EliminarDesdeBarra,
                imprimir: () => { },
                refrescar: RefrescarDesdeBarra,
                buscar: AplicarFiltro,
                primero: () => MoverSeleccion(Movimiento.Primero),
                anterior: () => MoverSeleccion(Movimiento.Anterior),
                siguiente: () => MoverSeleccion(Movimiento.Siguiente),
                ultimo: () => MoverSeleccion(Movimiento.Ultimo),
                salir: () => Close(null),
                aceptar: GuardarDesdeBarra,
                cancelar: CancelarEdicion);

            // The toolbar binds to its own view model, separate from the window's
            // GenericLookupViewModel.
            MainRegistroBar.DataContext = _toolbar;
        }

        /// <summary>
        /// Runs once the window is shown: load data, select the requested code, enter browse mode
        /// so the new editors, buttons and checkboxes are locked, and finally focus the grid.
        /// </summary>
        private void GenericLookupWindow_Opened(object? sender, EventArgs e)
        {
            ErpTabTitleStyle.ApplyTo(this);
            CargarDatos();
            SeleccionarCodigoActual();
            SetModoEdicion(false, false);
            PonerElFocoEnLaRejilla();
        }

        /// <summary>
        /// El foco va a la rejilla, en la fila ya elegida (la del código actual) o, si no hay ninguna, en la primera.
        /// </summary>
        private void PonerElFocoEnLaRejilla()
        {
            // Vm is null only for the parameterless constructor, where there is nothing to focus.
            if (Vm == null) return;

            // The editing state is passed as a function, so the helper reads the current value of
            // _isEditingRecord each time rather than a copy taken here.
            TabuladorDeFicha.Enganchar(this,
                () => _isEditingRecord,
                GeneralFieldsGrid);

            // If no code was matched and nothing is selected, the first row is selected, and its
            // values are copied in directly.
            if (Vm.SelectedRow == null && Vm.Rows.Count > 0)
            {
                Vm.SelectedRow = Vm.Rows[0];
                LookupGrid.SelectedItem = Vm.SelectedRow;
                RellenarCamposDesdeFila(Vm.SelectedRow);
            }
            // Registered in the tunnelling phase, so this handler sees keys before bubble-phase
            // handling, including the grid's own handling of Enter.
            LookupGrid.AddHandler(KeyDownEvent, LookupGrid_TeclaElegir, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // Posted at Background priority, so it runs after pending layout of the newly filled
            // grid; the selected row can then be scrolled to and given keyboard focus.
            Dispatcher.UIThread.Post(() =>
            {
                var fila = Vm?.SelectedRow;
                if (fila != null)
                {
                    LookupGrid.ScrollIntoView(fila, LookupGrid.Columns.FirstOrDefault());
                    LookupGrid.CurrentColumn = LookupGrid.Columns.FirstOrDefault();
                }
                LookupGrid.Focus();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Keys are checked in a fixed order: the plus key starts a new record, the Shift+Enter
        /// helper comes next, any other modifier is ignored, plain Enter chooses the row and Escape
        /// closes with a null result.
        /// </summary>
        private void LookupGrid_TeclaElegir(object? sender, KeyEventArgs e)
        {
            if (TabuladorDeFicha.EsLaTeclaMas(e))
            {
                e.Handled = true;
                NuevoDesdeBarra();
                return;
            }
            // Returns without further handling when the helper reports that it dealt with the key.
            if (TabuladorDeFicha.MayusIntroSubeUnaFila(LookupGrid, e))
            {
                return;
            }
            if (e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            // Enter is marked handled even when the window was not opened for choosing. In that
            // case ElegirSeleccionActual does nothing, and the grid does not move to the next row
            // either.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                ElegirSeleccionActual();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close(null);
            }
        }
        /// <summary>
        /// Rebuilds everything from the database: fields, rows, grid columns and the form. It also
        /// chooses which row is selected afterwards.
        /// </summary>
        private void CargarDatos()
        {
            if (Vm == null)
                return;

            // Cleared in finally, so the flag is reset even if the repository throws partway
            // through.
            _isReloadingGrid = true;
            try
            {
                // The grid is detached from its rows before the collections are emptied.
                LookupGrid.SelectedItem = null;
                LookupGrid.SelectedIndex = -1;
                LookupGrid.ItemsSource = null;

                // Everything generated from the field list is removed here, because it is created
                // again below. Without this, each reload would add duplicate columns and form
                // rows.
                Vm.Fields.Clear();
                Vm.Rows.Clear();
                LookupGrid.Columns.Clear();
                GeneralFieldsGrid.Children.Clear();
                GeneralFieldsGrid.RowDefinitions.Clear();
                _editors.Clear();
                _botonesBuscador.Clear();
                _descripcionesEnlace.Clear();
                _casillas.Clear();
                _allRows.Clear();

            // Fields are read first because reading the rows needs them.
            var fields = _repository.ObtenerCampos(_tableName);
            var rows = _repository.ObtenerRegistros(_tableName, fields);

            // Example: fields [Codigo, Nombre, CodPais] with no key or description given gives key
            // Codigo and description Nombre. A table with one field gets a key but no description.
            if (string.IsNullOrWhiteSpace(_keyField) && fields.Count > 0)
                _keyField = fields[0].Name;

            if (string.IsNullOrWhiteSpace(_descriptionField) && fields.Count > 1)
                _descriptionField = fields[1].Name;

            // Orden de columnas: siempre primero el código (la clave) y luego la descripción,
            // para que el grid no muestre los campos en orden aleatorio.
            // Se adelantan las dos columnas importantes y el resto conserva su orden, sin tocar la
            // lógica de datos; la rejilla sigue siendo la utilidad genérica de todos los catálogos.
            fields = OrdenarCamposParaGrid(fields, _keyField, _descriptionField);

            // Filtro por prefijo de clave (varios prefijos separados por comas).
            // Filtra sobre la columna clave de la propia tabla o sobre la indicada como pista.
            if (!string.IsNullOrWhiteSpace(_keyPrefix))
            {
                // Prefix filtering reads the hint column when one is given, and the table's own
                // key column otherwise.
                var campoPrefijo = string.IsNullOrWhiteSpace(_filterKeyFieldHint) ? _keyField : _filterKeyFieldHint;
                if (!string.IsNullOrWhiteSpace(campoPrefijo))
                {
                    // Example: "A, b,,C" splits into ["A", "b", "C"], so a row whose key is "B12"
                    // passes because the comparison ignores case.
                    var prefijos = _keyPrefix.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (prefijos.Length > 0)
                    {
                        // A row without the column yields "", which no non-empty prefix matches,
                        // so that row is dropped.
                        rows = rows.Where(row =>
                        {
                            var valor = GetRowValueSafe(row, campoPrefijo);
                            return prefijos.Any(p => valor.StartsWith(p, StringComparison.OrdinalIgnoreCase));
                        }).ToList();
                    }
                }
            }

            // Filtro opcional: si la tabla llega con FilterField + FilterValue,
            // solo se muestran los registros de ese grupo.
            if (!string.IsNullOrWhiteSpace(_filterField))
            {
                // A row without the filter column yields "", so it matches only an empty filter
                // value.
                var filtradas = rows.Where(row => string.Equals(GetRowValueSafe(row, _filterField), _filterValue ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
                // Only a filter that empties a non-empty list is ignored. If the table had no rows
                // to begin with, the empty filtered list is used, which makes no difference.
                if (filtradas.Count == 0 && rows.Count > 0)
                {
                    // Si no hay registros del grupo filtrado,
                    // se muestran todos y se avisa en el título.
                    Title = Title + " — no hay ninguno de «" + _filterValue + "»: se muestran todos";
                }
                else
                {
                    rows = filtradas;
                }
            }

            // Example: "NombreComercial" contains "Nombre" and gets 260 pixels, while "CodPais"
            // gets 120.
            foreach (var field in fields)
            {
                Vm.Fields.Add(field);
                var width = field.Name.Equals(_descriptionField, StringComparison.OrdinalIgnoreCase) ||
                            field.Name.Contains("Descripcion", StringComparison.OrdinalIgnoreCase) ||
                            field.Name.Contains("Descripción", StringComparison.OrdinalIgnoreCase) ||
                            field.Name.Contains("Nombre", StringComparison.OrdinalIgnoreCase)
                    ? 260
                    : 120;

                // Fields are added in the reordered sequence, so the grid shows the key first and
                // the description second.
                LookupGrid.Columns.Add(CrearColumnaSegura(field, width));
            }

            // La rejilla recibe una copia en lista de Vm.Rows, no la colección observable.
            foreach (var row in rows)
            {
                // _allRows and Vm.Rows hold the same row objects. Because ItemsSource is a
                // snapshot list, later changes to Vm.Rows show up only after ItemsSource is
                // assigned again, as AplicarFiltro and the reload methods do.
                _allRows.Add(row);
                Vm.Rows.Add(row);
            }

            LookupGrid.ItemsSource = Vm.Rows.ToList();

            // The form is built from the same ordered field list as the grid.
            CrearCamposGenerales(fields);

            // The editors are filled directly, because the SelectedRow handler ignores changes
            // while _isReloadingGrid is set and is not yet attached on the first load.
            if (!string.IsNullOrWhiteSpace(_currentCode))
            {
                SeleccionarCodigoActual();
            }
            else if (Vm.Rows.Count > 0)
            {
                Vm.SelectedRow = Vm.Rows[0];
                LookupGrid.SelectedItem = Vm.SelectedRow;
                RellenarCamposDesdeFila(Vm.SelectedRow);
            }

            // The view model is created once per window, so a single handler is enough. It skips
            // changes during editing and reloads, leaving those cases to the code that causes
            // them.
            if (!_selectedRowHandlerAttached)
            {
                Vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(Vm.SelectedRow) && !_isEditingRecord && !_isReloadingGrid)
                        RellenarCamposDesdeFila(Vm.SelectedRow);
                };
                _selectedRowHandlerAttached = true;
            }

            }
            finally
            {
                // The grid is asked to redraw after the reload whether or not it succeeded.
                _isReloadingGrid = false;
                LookupGrid.InvalidateVisual();
            }
        }

        // Orden de columnas del grid en los catálogos genéricos: SIEMPRE al principio el código
        // (la clave) y después la descripción; el resto conservan su orden natural.
        // No cambia ningún dato, solo mejora la presentación.
        private static List<LookupField> OrdenarCamposParaGrid(List<LookupField> fields, string keyField, string descriptionField)
        {
            // Example: [Activo, Nombre, Codigo, CodPais] with key Codigo and description Nombre
            // becomes [Codigo, Nombre, Activo, CodPais]. If the description names the same field
            // as the key, only the key moves. If neither is found, the same list instance is
            // returned.
            var clave = fields.FirstOrDefault(f => string.Equals(f.Name, keyField, StringComparison.OrdinalIgnoreCase));
            var desc = fields.FirstOrDefault(f => string.Equals(f.Name, descriptionField, StringComparison.OrdinalIgnoreCase)
                                                  && !string.Equals(f.Name, keyField, StringComparison.OrdinalIgnoreCase));
            if (clave == null && desc == null)
                return fields;

            var ordenados = new List<LookupField>(fields.Count);
            if (clave != null) ordenados.Add(clave);
            if (desc != null) ordenados.Add(desc);
            foreach (var f in fields)
            {
                // ReferenceEquals leaves out only the exact objects moved to the front, so any
                // other field with a matching name keeps its place.
                if (!ReferenceEquals(f, clave) && !ReferenceEquals(f, desc))
                    ordenados.Add(f);
            }
            return ordenados;
        }

        /// <summary>
        /// A template column computes each cell's text with GetRowValueSafe instead of a binding
        /// path, so it works whichever way LookupRow stores its values.
        /// </summary>
        private static DataGridTemplateColumn CrearColumnaSegura(LookupField field, double width)
        {
            var fieldName = field.Name;

            return new DataGridTemplateColumn
            {
                Header = field.Caption,
                Width = new DataGridLength(width),
                CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LookupRow?>((row, _) =>
                {
                    // Cells with no row show empty text.
                    var text = row == null
                        ? string.Empty
                        : GetRowValueSafe(row, fieldName);

                    return new TextBlock
                    {
                        Text = text,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Avalonia.Thickness(6, 0, 6, 0)
                    };
                })
            };
        }

        /// <summary>
        /// Searches Vm.Rows, which is the filtered list. If the code was removed by a filter or
        /// search, nothing is selected and the current selection stays.
        /// </summary>
        private void SeleccionarCodigoActual()
        {
            if (Vm == null)
                return;

            if (string.IsNullOrWhiteSpace(_currentCode) || string.IsNullOrWhiteSpace(_keyField))
                return;

            var row = Vm.Rows.FirstOrDefault(fila =>
                string.Equals(GetRowValueSafe(fila, _keyField), _currentCode, StringComparison.OrdinalIgnoreCase));

            if (row == null)
                return;
            Vm.SelectedRow = row;
            LookupGrid.SelectedItem = row;
            // Passing null for the column scrolls vertically only.
            LookupGrid.ScrollIntoView(row, null);
            RellenarCamposDesdeFila(row);
        }

        /// <summary>
        /// Each field gets one form row in one of three layouts: a hidden editor with a checkbox
        /// for Yes/No columns, a plain wide editor, or a narrow editor with a ↗ button and a
        /// description box for linked fields.
        /// </summary>
        private void CrearCamposGenerales(IEnumerable<LookupField> fields)
        {
            var row = 0;

            // Las columnas Sí/No se convierten en CASILLAS que se marcan o no. Las columnas
            // con enlace (el país de una provincia, el de un transportista) ganan un botón ↗ y la
            // descripción del valor, para ver quién o qué se indica.
            var siNo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the schema cannot be read, the set stays empty and Yes/No columns appear as
            // ordinary text editors.
            try
            {
                using (var connection = AppSession.CrearConexionEmpresa())
                {
                    connection.Open();
                    var tableReal = ResolverTablaReal(connection, _tableName);
                    siNo = CamposSiNo(connection, tableReal);
                }
            }
            catch (Exception)
            {
            }

            foreach (var campo in fields)
            {
                GeneralFieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var label = new TextBlock
                {
                    Text = campo.Caption + ":"
                };
                label.Classes.Add("label");
                Grid.SetRow(label, row);
                Grid.SetColumn(label, 0);
                GeneralFieldsGrid.Children.Add(label);

                // A linked field gets a fixed 120-pixel editor to leave room for the button and
                // description. Any other field gets at least 360 pixels and an automatic width.
                var enlazable = EsEnlazableEnEstaVentana(campo.Name);
                var editor = new TextBox
                {
                    MinWidth = enlazable ? 120 : 360,
                    Width = enlazable ? 120 : double.NaN,
                    Tag = campo.Name,
                    IsReadOnly = true
                };
                editor.Classes.Add("erpInput");

                // Every field is registered here, including those whose editor is hidden, so
                // saving and filling from a row cover all of them.
                _editors[campo.Name] = editor;

                // A Yes/No column that is also linkable is laid out as a linked field.
                if (siNo.Contains(campo.Name) && !enlazable)
                {
                    editor.IsVisible = false;
                    var casilla = new CheckBox
                    {
                        IsEnabled = _isEditingRecord,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Shared by the two handlers of this pair. It stops each update from echoing
                    // back: editor text changes the checkbox, whose change would otherwise rewrite
                    // the text.
                    var sincronizando = false;
                    editor.PropertyChanged += (_, e) =>
                    {
                        if (e.Property != TextBox.TextProperty || sincronizando) return;
                        sincronizando = true;
                        // Text that SiONoTecleado cannot read leaves the checkbox unchecked.
                        casilla.IsChecked = SolvaDor.Shared.Datos.ValoresDeAccess.SiONoTecleado(editor.Text) ?? false;
                        sincronizando = false;
                    };
                    casilla.IsCheckedChanged += (_, _) =>
                    {
                        if (sincronizando) return;
                        sincronizando = true;
                        // Writes "True" or "False", which GuardarRegistroDirecto reads back
                        // through SiONoTecleado when saving.
                        editor.Text = casilla.IsChecked == true ? bool.TrueString : bool.FalseString;
                        sincronizando = false;
                    };
                    _casillas[campo.Name] = casilla;
                    // The hidden editor and the checkbox share the same grid cell, so only the
                    // checkbox is visible.
                    Grid.SetRow(editor, row);
                    Grid.SetColumn(editor, 1);
                    GeneralFieldsGrid.Children.Add(editor);
                    Grid.SetRow(casilla, row);
                    Grid.SetColumn(casilla, 1);
                    GeneralFieldsGrid.Children.Add(casilla);
                    row++;
                }
                else if (!enlazable)
                {
                    Grid.SetRow(editor, row);
                    Grid.SetColumn(editor, 1);
                    GeneralFieldsGrid.Children.Add(editor);
                    row++;
                }
                else
                {
                    // The field name is captured by the click and focus handlers below.
                    var campoValor = campo.Name;
                    var botonBuscar = new Button
                    {
                        Content = "↗",
                        Width = 28,
                        Height = 24,
                        Padding = new Avalonia.Thickness(0),
                        Margin = new Avalonia.Thickness(2, 0),
                        IsEnabled = _isEditingRecord,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Any exception from the nested window is caught inside
                    // AbrirBuscadorCampoAsync, so this async handler does not throw.
                    botonBuscar.Click += async (_, _) => await AbrirBuscadorCampoAsync(campoValor);
                    _botonesBuscador[campoValor] = botonBuscar;

                    var descripcion = new TextBox
                    {
                        Width = 290,
                        IsReadOnly = true,
                        IsTabStop = false,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    descripcion.Classes.Add("erpInput");
                    _descripcionesEnlace[campoValor] = descripcion;
                    // Typing a code and leaving the editor looks up its description again.
                    editor.LostFocus += (_, _) => RefrescarDescripcionEnlace(campoValor);

                    // Editor, button and description sit side by side in an inner grid that spans
                    // two columns of the form.
                    var linea = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
                        ColumnSpacing = 2,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    Grid.SetColumn(editor, 0);
                    Grid.SetColumn(botonBuscar, 1);
                    Grid.SetColumn(descripcion, 2);
                    linea.Children.Add(editor);
                    linea.Children.Add(botonBuscar);
                    linea.Children.Add(descripcion);
                    Grid.SetRow(linea, row);
                    Grid.SetColumn(linea, 1);
                    Grid.SetColumnSpan(linea, 2);
                    GeneralFieldsGrid.Children.Add(linea);
                    row++;
                }
            }
        }

        /// <summary>El nombre visible del valor: el del país, el de la provincia, el del
        /// transportista o el que corresponda. Si el valor no existe, no se muestra nada.</summary>
        private void RefrescarDescripcionEnlace(string campo)
        {
            // Example: for a link with Tabla T and CampoClave K, typing " 07 " is trimmed to "07"
            // and cached under "T|K|07". A second lookup of the same code in this window does not
            // query again.
            if (!_descripcionesEnlace.TryGetValue(campo, out var descripcion)) return;
            var enlace = Services.EnlacesCamposComunes.Resolver(campo);
            if (enlace == null) { descripcion.Text = ""; return; }

            var valor = _editors.TryGetValue(campo, out var editor) ? (editor.Text ?? "").Trim() : "";
            if (valor.Length == 0) { descripcion.Text = ""; return; }

            var clave = $"{enlace.Tabla}|{enlace.CampoClave}|{valor}";
            if (_cacheDescripciones.TryGetValue(clave, out var guardada))
            {
                descripcion.Text = guardada;
                return;
            }
            string texto;
            try
            {
                // A null result counts as an empty description and is cached too, so an unknown
                // code is not looked up again.
                texto = _repository.ObtenerDescripcion(enlace.Tabla, enlace.CampoClave, valor, enlace.CampoTexto) ?? "";
            }
            catch (Exception)
            {
                texto = ""; // si algo falla, la ficha sigue abriéndose; solo se calla la descripción
            }
            _cacheDescripciones[clave] = texto;
            descripcion.Text = texto;
        }

        /// <summary>Refresca las descripciones de todos los campos con enlace.</summary>
        private void RefrescarDescripcionesEnlazadas()
        {
            // The keys are copied into a list before the loop.
            foreach (var campo in _descripcionesEnlace.Keys.ToList())
                RefrescarDescripcionEnlace(campo);
        }

        /// <summary>Al abrir un registro nuevo no tiene sentido arrastrar la descripción del anterior.</summary>
        private void LimpiarDescripcionesEnlazadas()
        {
            foreach (var descripcion in _descripcionesEnlace.Values)
                descripcion.Text = "";
        }

        /// <summary>Los campos en los que se puede pulsar ↗ y abrir el catálogo del valor.</summary>
        private bool EsEnlazableEnEstaVentana(string nombreCampo)
        {
            // Whether a field is linkable depends on both the field name and the table being
            // shown.
            return Services.EnlacesCamposComunes.EsEnlazableEn(nombreCampo, _tableName);
        }

        /// <summary>Pulsar ↗ abre el catálogo del valor (la misma búsqueda genérica) mientras se edita.</summary>
        private async System.Threading.Tasks.Task AbrirBuscadorCampoAsync(string campo)
        {
            // The button is already disabled outside editing, and this check repeats that rule.
            if (!_isEditingRecord) return;
            var enlace = Services.EnlacesCamposComunes.Resolver(campo);
            if (enlace == null || !EsEnlazableEnEstaVentana(campo)) return;

            // El código de país del propio registro se pasa al filtro del buscador.
            var codigoPais = _editors.TryGetValue("CodPais", out var cajetPais) ? (cajetPais.Text ?? "").Trim() : "";
            // The resolver picks the table to open and any filter column and value. When it says
            // the catalogue cannot be opened, nothing happens.
            var apertura = Services.FiltroBuscadorGenerico.Resolver(campo, enlace.Tabla, enlace.CampoClave, enlace.CampoTexto, codigoPais);
            if (!apertura.SePuedeAbrir) return;

            // The current value becomes currentCode, so the nested window opens with that row
            // selected.
            var actual = _editors.TryGetValue(campo, out var editor) ? editor.Text ?? "" : "";
            try
            {
                // The nested window is another instance of this class with parentIsEditing true,
                // so choosing a row in it runs the callback below and closes it.
                var buscador = new GenericLookupWindow(
                    apertura.Tabla,
                    parentIsEditing: true,
                    currentCode: actual,
                    onRecordSelected: elegida =>
                    {
                        // Setting Text in code does not raise LostFocus, so the description box is
                        // filled directly a few lines below instead of through
                        // RefrescarDescripcionEnlace.
                        if (_editors.TryGetValue(campo, out var cajetClave))
                            cajetClave.Text = elegida.GetString(apertura.CampoClave);
                        // Si había sitio para la descripción (un campo vacío con su nombre), se
                        // rellena con el mismo registro para que el que teclea vea enseguida que el
                        // código existe y qué es; si ya tiene valor es de este registro y no se pisa.
                        if (apertura.CampoTexto.Length > 0 && _editors.TryGetValue(apertura.CampoTexto, out var cajetTexto) && string.IsNullOrEmpty(cajetTexto.Text))
                            cajetTexto.Text = elegida.GetString(apertura.CampoTexto);
                        // Shows the chosen row's text right away, without a database lookup.
                        if (_descripcionesEnlace.TryGetValue(campo, out var descripcion))
                            descripcion.Text = elegida.GetString(apertura.CampoTexto);
                    },
                    keyPrefix: "",
                    filterField: apertura.CampoFiltro,
                    filterValue: apertura.ValorFiltro,
                    filterKeyFieldHint: apertura.CampoClave,
                    keyField: apertura.CampoClave,
                    descriptionField: apertura.CampoTexto);

                // Waits modally. If the nested window fails, the exception is swallowed and the
                // form is left as it was.
                await buscador.ShowDialog(this);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing while editing, so a change of selection cannot wipe typed values. A null
        /// row leaves the editors as they are.
        /// </summary>
        private void RellenarCamposDesdeFila(LookupRow? row)
        {
            if (_isEditingRecord)
                return;

            if (row == null)
                return;

            foreach (var item in _editors)
            {
                // Checkbox editors update their checkboxes through their Text handler, and linked
                // descriptions are refreshed afterwards.
                item.Value.Text = GetRowValueSafe(row, item.Key);
            }
            RefrescarDescripcionesEnlazadas();
        }

        /// <summary>
        /// Edit mode is switched on before the selection is cleared, so the SelectedRow handler
        /// ignores that change and the editors are cleared here instead.
        /// </summary>
        private void NuevoDesdeBarra()
        {
            _isNewRecord = true;
            SetModoEdicion(true, true);
            if (Vm != null)
                Vm.SelectedRow = null;
            LookupGrid.SelectedItem = null;
            LookupGrid.SelectedIndex = -1;

            foreach (var editor in _editors.Values)
                editor.Text = string.Empty;

            LimpiarDescripcionesEnlazadas();

            // Si el buscador viene filtrado, el registro nuevo nace ya con el valor del filtro.
            if (!string.IsNullOrWhiteSpace(_filterField) && _editors.TryGetValue(_filterField, out var ef))
                ef.Text = _filterValue ?? "";
            // Switches the tab control to its second tab.
            LookupTabControl.SelectedIndex = 1;

            // Focus is posted at Background priority, because the newly selected tab may not be
            // laid out yet.
            if (_editors.TryGetValue(_keyField, out var keyEditor))
            {
                Dispatcher.UIThread.Post(
                    () => keyEditor.Focus(),
                    DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// The key is captured before editing starts, so GuardarRegistroDirecto can still find the
        /// row if the user changes the key in the form.
        /// </summary>
        private void ModificarDesdeBarra()
        {
            if (Vm?.SelectedRow == null)
                return;

            _isNewRecord = false;
            _claveOriginal = GetRowValueSafe(Vm.SelectedRow, _keyField).Trim();
            SetModoEdicion(true, false);
            LookupTabControl.SelectedIndex = 1;

            // Focus goes to the description editor rather than the key.
            if (_editors.TryGetValue(_descriptionField, out var descriptionEditor))
                descriptionEditor.Focus();
        }

        /// <summary>
        /// Async void because the toolbar calls it as a plain Action. Each failure is reported in a
        /// dialog rather than thrown.
        /// </summary>
        private async void EliminarDesdeBarra()
        {
            if (_isEditingRecord)
                return;

            if (Vm == null)
                return;

            // The grid's own selection takes precedence over the view model's.
            var row = LookupGrid.SelectedItem as LookupRow ?? Vm.SelectedRow;
            if (row == null)
            {
                await MostrarError("No se ha podido eliminar", "No hay ningún registro seleccionado.");
                return;
            }

            // Example: with key field Codigo and a row value of " 07 ", "07" is deleted and shown
            // in the confirmation text.
            var keyValue = GetRowValueSafe(row, _keyField).Trim();
            if (string.IsNullOrWhiteSpace(_keyField) || string.IsNullOrWhiteSpace(keyValue))
            {
                await MostrarError("No se ha podido eliminar", "No se ha podido obtener el código del registro seleccionado.");
                return;
            }

            // The position is remembered so that, after the reload, the selection lands on the row
            // that moved into this place.
            var selectedIndex = LookupGrid.SelectedIndex;
            if (selectedIndex < 0)
                selectedIndex = Vm.Rows.IndexOf(row);

            var confirm = await MostrarConfirmacionEliminar(
                "Eliminar registro",
                $"¿Seguro que quieres eliminar el registro {_keyField} = {keyValue}?");

            if (!confirm)
                return;

            try
            {
                EliminarRegistroDirecto(_tableName, _keyField, keyValue);
            }
            catch (Exception ex)
            {
                // When deletion fails, the grid is left unchanged.
                await MostrarError("No se ha podido eliminar", ex.Message);
                return;
            }

            var targetIndex = selectedIndex;
            if (targetIndex < 0)
                targetIndex = 0;

            // A negative index was turned into 0 just above.
            await RecargarDespuesDeEliminar(targetIndex);
        }

        /// <summary>
        /// Clears _currentCode so CargarDatos does not search for the deleted key, and then selects
        /// by position instead.
        /// </summary>
        private async Task RecargarDespuesDeEliminar(int targetIndex)
        {
            try
            {
                _currentCode = string.Empty;
                // Each step is wrapped on its own, so one failing clear does not stop the others.
                _isReloadingGrid = true;
                try { LookupGrid.SelectedItem = null; } catch { }
                try { LookupGrid.SelectedIndex = -1; } catch { }
                try { LookupGrid.ItemsSource = null; } catch { }
                try { Vm?.Rows.Clear(); } catch { }
                try { _allRows.Clear(); } catch { }
                try { if (Vm != null) Vm.SelectedRow = null; } catch { }
                _isReloadingGrid = false;
                // The short waits let the UI loop process the cleared grid before it is rebuilt.
                // Awaiting on the UI thread resumes on the UI thread.
                await Task.Delay(80);

                CargarDatos();
                await Task.Delay(40);

                try
                {
                    // Assigns a fresh snapshot of the reloaded rows.
                    LookupGrid.ItemsSource = null;
                    LookupGrid.ItemsSource = Vm?.Rows.ToList();
                }
                catch
                {
                }

                if (Vm != null && Vm.Rows.Count > 0)
                {
                    // Example: deleting the fifth of five rows gives target 4, and with four rows
                    // left min(4, 3) selects index 3, the new last row.
                    var index = Math.Max(0, Math.Min(targetIndex, Vm.Rows.Count - 1));
                    Vm.SelectedRow = Vm.Rows[index];
                    LookupGrid.SelectedIndex = index;
                    LookupGrid.SelectedItem = Vm.SelectedRow;
                    LookupGrid.ScrollIntoView(Vm.SelectedRow, null);
                    RellenarCamposDesdeFila(Vm.SelectedRow);
                }
                else
                {
                    // If the table is now empty, the form is cleared as well.
                    foreach (var editor in _editors.Values)
                        editor.Text = string.Empty;
                    LimpiarDescripcionesEnlazadas();
                }

                LookupGrid.InvalidateMeasure();
                LookupGrid.InvalidateVisual();
            }
            catch (Exception)
            {
                // El registro ya se eliminó con éxito. Si la recarga visual falla,
                // no se muestra ningún error.
            }
            finally
            {
                _isReloadingGrid = false;
                // Always returns to browse mode, even if the reload failed.
                SetModoEdicion(false, false);
            }
        }

        private void RefrescarDesdeBarra()
        {
            // The key shown in the form becomes the code to reselect, so refresh stays on the same
            // record when it still exists.
            var currentValue = ObtenerValorEditor(_keyField);
            if (!string.IsNullOrWhiteSpace(currentValue))
                _currentCode = currentValue;

            CargarDatos();
            SeleccionarCodigoActual();
            SetModoEdicion(false, false);
        }

        /// <summary>
        /// Example: search texts "ana" and "12" give terms ["ana", "12"]. A row is kept if some
        /// column contains "ana" and some column, possibly a different one, contains "12". Blank
        /// texts restore every loaded row.
        /// </summary>
        private void AplicarFiltro()
        {
            if (Vm == null)
                return;

            // La barra superior ofrece dos criterios de búsqueda. Se unen y el filtro acepta
            // términos separados por espacio y exige que se cumplan todos.
            var combinedSearch = (_toolbar.TextoBusqueda1 ?? string.Empty) + " " + (_toolbar.TextoBusqueda2 ?? string.Empty);
            var terms = combinedSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // The grid is detached before its rows are replaced, and a new snapshot is assigned
            // once the filter has run.
            LookupGrid.ItemsSource = null;
            Vm.Rows.Clear();
            IEnumerable<LookupRow> filtered = _allRows;

            if (!string.IsNullOrWhiteSpace(combinedSearch))
            {
                filtered = filtered.Where(row =>
                    terms.All(term => Vm.Fields.Any(field =>
                        GetRowValueSafe(row, field.Name).Contains(term, StringComparison.OrdinalIgnoreCase))));
            }

            foreach (var row in filtered)
                Vm.Rows.Add(row);

            LookupGrid.ItemsSource = Vm.Rows.ToList();

            // Selecting the first match fires the SelectedRow handler, which fills the form unless
            // a record is being edited.
            if (Vm.Rows.Count > 0)
            {
                Vm.SelectedRow = Vm.Rows[0];
                LookupGrid.SelectedItem = Vm.SelectedRow;
                LookupGrid.ScrollIntoView(Vm.SelectedRow, null);
            }
        }


        /// <summary>
        /// Async void because the toolbar calls it as a plain Action. Validation and database
        /// errors are shown in a dialog, and edit mode is kept so the values can be corrected.
        /// </summary>
        private async void GuardarDesdeBarra()
        {
            if (!_isEditingRecord)
                return;

            // Values are taken from every editor, including the hidden Yes/No ones holding "True"
            // or "False", and are trimmed.
            var values = _editors.ToDictionary(
                item => item.Key,
                item => (item.Value.Text ?? string.Empty).Trim(),
                StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(_keyField) ||
                !values.TryGetValue(_keyField, out var keyValue) ||
                string.IsNullOrWhiteSpace(keyValue))
            {
                await MostrarError("No se ha podido guardar", "El campo clave no puede estar vacío.");
                return;
            }

            try
            {
                // The original key is passed only when modifying, so GuardarRegistroDirecto can
                // tell a changed key from a new record.
                GuardarRegistroDirecto(_tableName, _keyField, values, _isNewRecord, _isNewRecord ? "" : _claveOriginal);
            }
            catch (Exception ex)
            {
                await MostrarError("No se ha podido guardar", ex.Message);
                return;
            }

            // Browse mode is restored before the reload, because RellenarCamposDesdeFila does
            // nothing while _isEditingRecord is true.
            _currentCode = keyValue.Trim();
            _isNewRecord = false;
            SetModoEdicion(false, false);
            await RecargarDespuesDeGuardar(keyValue.Trim());
        }

        /// <summary>
        /// Same reload sequence as after a delete, but it reselects the saved key instead of a
        /// position. Edit mode was already left by the caller.
        /// </summary>
        private async Task RecargarDespuesDeGuardar(string keyValue)
        {
            try
            {
                _currentCode = keyValue ?? string.Empty;
                _isReloadingGrid = true;
                try { LookupGrid.SelectedItem = null; } catch { }
                try { LookupGrid.SelectedIndex = -1; } catch { }
                try { LookupGrid.ItemsSource = null; } catch { }
                try { Vm?.Rows.Clear(); } catch { }
                try { _allRows.Clear(); } catch { }
                try { if (Vm != null) Vm.SelectedRow = null; } catch { }
                _isReloadingGrid = false;
                await Task.Delay(80);

                CargarDatos();
                await Task.Delay(40);

                try
                {
                    LookupGrid.ItemsSource = null;
                    LookupGrid.ItemsSource = Vm?.Rows.ToList();
                }
                catch
                {
                }

                // Reselects the saved key in the new snapshot. If a filter excludes it, nothing is
                // selected.
                SeleccionarCodigoActual();

                LookupGrid.InvalidateMeasure();
                LookupGrid.InvalidateVisual();
            }
            catch (Exception)
            {
                // El guardado ya se realizó con éxito. Si refrescar la parrilla falla,
                // no se muestra ningún error.
            }
            finally
            {
                _isReloadingGrid = false;
            }
        }

        /// <summary>
        /// Leaves edit mode first, so the refill below is not skipped. The typed values are then
        /// replaced by the selected row's values.
        /// </summary>
        private void CancelarEdicion()
        {
    _isNewRecord = false;
    SetModoEdicion(false, false);

    RellenarCamposDesdeFila(Vm?.SelectedRow);
        }

        /// <summary>
        /// Turns editing on or off: switches which toolbar is shown and locks or unlocks every
        /// editor, ↗ button and checkbox.
        /// </summary>
        private void SetModoEdicion(bool activo, bool nuevo)
        {
            _isEditingRecord = activo;
            _isNewRecord = nuevo;

            // MVVM: no se toca el DataContext al alternar búsqueda/edición.

            _toolbar.MostrarBarraNormal = !activo;
            _toolbar.MostrarBarraEdicion = activo;

            foreach (var editor in _editors.Values)
                editor.IsReadOnly = !activo;

            foreach (var boton in _botonesBuscador.Values)
                boton.IsEnabled = activo;

            foreach (var casilla in _casillas.Values)
                casilla.IsEnabled = activo;
        }

        /// <summary>
        /// Writes one record. It resolves the table and column names against the schema, keeps only
        /// values whose names are real columns, converts Yes/No values, and then updates or
        /// inserts. Any rule that fails throws InvalidOperationException, which GuardarDesdeBarra
        /// shows to the user.
        /// </summary>
        private static void GuardarRegistroDirecto(
            string tableName,
            string keyField,
            Dictionary<string, string> values,
            bool nuevo,
            string claveOriginal = "")
        {
            if (string.IsNullOrWhiteSpace(tableName)) throw new InvalidOperationException("No se ha indicado la tabla.");
            if (string.IsNullOrWhiteSpace(keyField)) throw new InvalidOperationException("No se ha indicado el campo clave.");
            if (!values.TryGetValue(keyField, out var keyValue) || string.IsNullOrWhiteSpace(keyValue))
                throw new InvalidOperationException("El campo clave no puede estar vacio.");

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            var tableReal = ResolverTablaReal(connection, tableName);
            var tiposCampos = ObtenerCamposConTipos(connection, tableReal);
            var keyFieldReal = ResolverCampoReal(tiposCampos, keyField);
            var camposReales = values
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .Select(x =>
                {
                    var realField = tiposCampos.Keys.FirstOrDefault(campo =>
                        campo.Equals(x.Key, StringComparison.OrdinalIgnoreCase));

                    return new
                    {
                        RealName = realField,
                        Value = x.Value?.Trim() ?? string.Empty
                    };
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.RealName))
                .GroupBy(x => x.RealName!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);

            // Makes sure the key is written even if no editor was named after the key column.
            if (!camposReales.ContainsKey(keyFieldReal))
                camposReales[keyFieldReal] = keyValue.Trim();

            // Los Sí/No (se marcan o no) se guardan como bool: la columna no admite texto.
            var siNo = CamposSiNo(connection, tableReal);
            // A value that SiONoTecleado cannot read stops the whole save with a message naming
            // the field. Readable values are rewritten as "True" or "False".
            foreach (var campoSiNo in siNo.Where(camposReales.ContainsKey).ToList())
            {
                var bool2 = ValoresDeAccess.SiONoTecleado(camposReales[campoSiNo]);
                if (bool2 == null)
                    throw new InvalidOperationException($"«{campoSiNo}» es un campo de Sí/No (una casilla que se marca o no) y no admite " +
                                                        $"«{camposReales[campoSiNo]}». Márcalo o desmárcalo.");
                camposReales[campoSiNo] = bool2.Value ? bool.TrueString : bool.FalseString;
            }

            // Whether the row exists decides between insert and update. In new-record mode an
            // existing key is rejected instead of being overwritten. Al modificar se busca el
            // registro por la clave con la que se abrió, aunque en la ficha se haya cambiado.
            var claveBuscada = string.IsNullOrWhiteSpace(claveOriginal) ? keyValue.Trim() : claveOriginal.Trim();
            // Example: a record opened as "A1" with its key changed to "A2" is looked up as "A1".
            // If "A2" already exists the save is refused; otherwise it is updated where key =
            // "A1", with the key set to "A2".
            var existe = ExisteRegistro(connection, tableReal, keyFieldReal, claveBuscada);
            // For a new record, claveOriginal is empty, so the typed key itself is checked.
            if (nuevo && existe)
                throw new InvalidOperationException($"Ya existe un registro con {keyFieldReal} = {keyValue.Trim()}.");
            // Una clave cambiada no puede pisar la de otro registro que ya existe.
            if (existe && !claveBuscada.Equals(keyValue.Trim(), StringComparison.OrdinalIgnoreCase)
                && ExisteRegistro(connection, tableReal, keyFieldReal, keyValue.Trim()))
                throw new InvalidOperationException($"Ya existe un registro con {keyFieldReal} = {keyValue.Trim()}.");

            // If the record opened for modifying no longer exists, the values are inserted as a
            // new row.
            if (existe)
            {
                ActualizarRegistro(connection, tableReal, keyFieldReal, claveBuscada, camposReales, tiposCampos, siNo);
            }
            else
            {
                InsertarRegistro(connection, tableReal, keyFieldReal, camposReales, tiposCampos, siNo);
            }
        }

        /// <summary>
        /// Counts matching rows with a single parameter holding the trimmed key. A null or DBNull
        /// result counts as not found.
        /// </summary>
        private static bool ExisteRegistro(DbConnection connection, string tableName, string keyField, string keyValue)
        {
            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT COUNT(*) FROM {DbEngineHelper.Comillas(tableName)} WHERE {DbEngineHelper.ExpresionTextoTolerante(keyField)} = ?");
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), keyValue.Trim());

            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
        }

        /// <summary>
        /// Inserts the given values into the columns the table has, always including the key.
        /// AddParameter turns empty non-key values into NULL.
        /// </summary>
        private static void InsertarRegistro(
            DbConnection connection,
            string tableName,
            string keyField,
            Dictionary<string, string> values,
            Dictionary<string, int> fieldTypes,
            HashSet<string> siNo)
        {
            var fields = values.Keys
                .Where(k => fieldTypes.ContainsKey(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!fields.Contains(keyField, StringComparer.OrdinalIgnoreCase))
                fields.Insert(0, keyField);

            // Example: fields [Codigo, Nombre] produce INSERT INTO table (Codigo, Nombre) VALUES
            // (?, ?), with the names quoted by Comillas, before the placeholders are numbered.
            var sql =
                $"INSERT INTO {DbEngineHelper.Comillas(tableName)} " +
                $"({string.Join(", ", fields.Select(f => DbEngineHelper.Comillas(f)))}) " +
                $"VALUES ({string.Join(", ", fields.Select(_ => "?"))})";

            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int pos = 1;
            foreach (var field in fields)
            {
                var value = values.TryGetValue(field, out var v) ? v : string.Empty;
                // The key is flagged as required, so an empty key is sent as text rather than
                // NULL.
                AddParameter(command, pos++, value, field.Equals(keyField, StringComparison.OrdinalIgnoreCase), siNo.Contains(field));
            }

            command.ExecuteNonQuery();
        }

        private static void ActualizarRegistro(
            DbConnection connection,
            string tableName,
            string keyField,
            string keyValue,
            Dictionary<string, string> values,
            Dictionary<string, int> fieldTypes,
            HashSet<string> siNo)
        {
            // La clave solo entra en el SET cuando se ha cambiado: el WHERE lleva la de antes.
            var fields = values.Keys
                .Where(k => fieldTypes.ContainsKey(k) && (!k.Equals(keyField, StringComparison.OrdinalIgnoreCase) || values[k] != keyValue.Trim()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Example: a record whose only value is its unchanged key leaves no column to set, and
            // no statement is run. A key that differs only in letter case still counts as changed,
            // because this comparison is ordinal.
            if (fields.Count == 0)
                return;

            // The SET placeholders come first and the WHERE placeholder comes last, matching the
            // order in which parameters are added below.
            var sql =
                $"UPDATE {DbEngineHelper.Comillas(tableName)} SET " +
                $"{string.Join(", ", fields.Select(f => DbEngineHelper.Comillas(f) + " = ?"))} " +
                $"WHERE {DbEngineHelper.ExpresionTextoTolerante(keyField)} = ?";

            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int pos = 1;
            foreach (var field in fields)
            {
                var value = values.TryGetValue(field, out var v) ? v : string.Empty;
                AddParameter(command, pos++, value, false, siNo.Contains(field));
            }
            // The WHERE parameter carries the key the record was found by, not the newly typed
            // one.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(pos++), keyValue.Trim());
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Yes/No columns get a bool, with unreadable text treated as false. Empty non-key values
        /// become DBNull, and everything else is sent as trimmed text. Example: "" in a non-key
        /// column is stored as NULL.
        /// </summary>
        private static void AddParameter(DbCommand command, int posicion, string value, bool requiredKey, bool esSiNo = false)
        {
            object dbValue;

            if (esSiNo)
                dbValue = ValoresDeAccess.SiONoTecleado(value) ?? false;
            else if (!requiredKey && string.IsNullOrWhiteSpace(value))
                dbValue = DBNull.Value;
            else
                dbValue = value.Trim();

            // Parameters are named by position, in step with the numbered placeholders.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(posicion), dbValue);
        }
        /// <summary>
        /// Returns the table name with its stored casing. It throws if the table does not exist,
        /// which CrearCamposGenerales catches and the save and delete paths report.
        /// </summary>
        private static string ResolverTablaReal(DbConnection connection, string tableName)
        {
            var tableReal = DbEngineHelper.ObtenerNombresTablas(connection)
                .FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase));

            if (tableReal == null)
                throw new InvalidOperationException($"La tabla '{tableName}' no existe.");

            return tableReal;
        }

        private static Dictionary<string, int> ObtenerCamposConTipos(DbConnection connection, string tableName)
        {
            // Column names mapped to type codes. The rest of this class uses only the names.
            return DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
        }

        private static HashSet<string> CamposSiNo(DbConnection connection, string tableName)
        {
            // Only columns the helper reports as boolean are included, compared
            // case-insensitively.
            return DbEngineHelper.ObtenerColumnasConTipo(connection, tableName)
                .Where(c => c.Value.EsBooleano)
                .Select(c => c.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private static string ResolverCampoReal(Dictionary<string, int> campos, string fieldName)
        {
            // Matches the field name to a column case-insensitively and returns the column's
            // stored casing.
            var campoReal = campos.Keys
                .FirstOrDefault(c => c.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(campoReal))
                return campoReal;

            throw new InvalidOperationException($"El campo '{fieldName}' no existe en la tabla.");
        }

        /// <summary>
        /// Deletes by key in its own connection. If no row was affected, it throws, so the caller
        /// shows an error and skips the reload.
        /// </summary>
        private static void EliminarRegistroDirecto(string tableName, string keyField, string keyValue)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new InvalidOperationException("No se ha indicado la tabla.");
            if (string.IsNullOrWhiteSpace(keyField))
                throw new InvalidOperationException("No se ha indicado el campo clave.");
            if (string.IsNullOrWhiteSpace(keyValue))
                throw new InvalidOperationException("No se ha indicado el código del registro a eliminar.");

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            var tableReal = ResolverTablaReal(connection, tableName);
            var tiposCampos = ObtenerCamposConTipos(connection, tableReal);
            var keyFieldReal = ResolverCampoReal(tiposCampos, keyField);

            // El marcador posicional se numera según el motor de base de datos.
            var sql = $"DELETE FROM {DbEngineHelper.Comillas(tableReal)} WHERE {DbEngineHelper.ExpresionTextoTolerante(keyFieldReal)} = ?";
            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), keyValue.Trim());

            var affected = command.ExecuteNonQuery();
            if (affected <= 0)
                throw new InvalidOperationException($"No se ha eliminado ningún registro con {keyFieldReal} = {keyValue.Trim()}.");
        }
        
        private string ObtenerValorEditor(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
                return string.Empty;

            if (!_editors.TryGetValue(field, out var editor))
                return string.Empty;

            return editor.Text ?? string.Empty;
        }

        /// <summary>
        /// Starts from the grid's selection, falls back to the view model's row and then to 0, and
        /// clamps the result. Example: with 10 rows at index 9, Siguiente stays at 9, and Anterior
        /// at index 0 stays at 0.
        /// </summary>
        private void MoverSeleccion(Movimiento movimiento)
        {
            if (Vm == null || Vm.Rows.Count == 0)
                return;

            var index = LookupGrid.SelectedIndex;
            if (index < 0 && Vm.SelectedRow != null)
                index = Vm.Rows.IndexOf(Vm.SelectedRow);

            if (index < 0)
                index = 0;

            index = movimiento switch
            {
                Movimiento.Primero => 0,
                Movimiento.Anterior => Math.Max(0, index - 1),
                Movimiento.Siguiente => Math.Min(Vm.Rows.Count - 1, index + 1),
                Movimiento.Ultimo => Vm.Rows.Count - 1,
                _ => index
            };

            // Setting SelectedRow fires the handler that fills the form, unless a record is being
            // edited.
            Vm.SelectedRow = Vm.Rows[index];
            LookupGrid.SelectedIndex = index;
            LookupGrid.SelectedItem = Vm.SelectedRow;
            LookupGrid.ScrollIntoView(Vm.SelectedRow, null);
        }

        private void LookupGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            // A double tap chooses a row only when the window was opened to pick a value.
            if (!_parentIsEditing)
                return;

            ElegirSeleccionActual();
        }

        /// <summary>
        /// Passes the row to the callback and then closes with that row as the dialog result.
        /// Outside choosing mode, or with no selection, it does nothing.
        /// </summary>
        private void ElegirSeleccionActual()
        {
            if (!_parentIsEditing)
                return;

            var row = Vm?.SelectedRow;
            if (row == null)
                return;

            _onRecordSelected?.Invoke(row);
            Close(row);

        }


        /// <summary>
        /// These Click handlers lead to the same methods as the toolbar commands.
        /// </summary>
        private void Nuevo_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            NuevoDesdeBarra();
        }

        private void Guardar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            GuardarDesdeBarra();
        }

        private void Elegir_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ElegirSeleccionActual();
        }

        private void Cerrar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(null);
        }

        /// <summary>
        /// Builds a two-button confirmation dialog. "Eliminar" returns true, while "Cancelar" or
        /// closing the window in any other way returns false.
        /// </summary>
        private async Task<bool> MostrarConfirmacionEliminar(string title, string message)
        {
            var result = false;

            var dialog = new Window
            {
                Title = title,
                Width = 460,
                Height = 190,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var panel = new DockPanel { Margin = new Avalonia.Thickness(14) };
            var buttons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Avalonia.Thickness(0, 14, 0, 0)
            };

            var yesButton = new Button { Content = "Eliminar", Width = 110, Height = 32 };
            var noButton = new Button { Content = "Cancelar", Width = 110, Height = 32 };

            // Each button records the answer in result and also passes it to Close, so both ways
            // of reading the dialog see the same value.
            yesButton.Click += (_, _) => { result = true; dialog.Close(true); };
            noButton.Click += (_, _) => { result = false; dialog.Close(false); };

            buttons.Children.Add(yesButton);
            buttons.Children.Add(noButton);
            // The buttons are docked before the message is added, so the message fills the space
            // that remains.
            DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Bottom);
            panel.Children.Add(buttons);

            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });

            dialog.Content = panel;
            try
            {
                // If the typed ShowDialog throws, the dialog is shown again untyped and the answer
                // is read from result.
                return await dialog.ShowDialog<bool>(this);
            }
            catch
            {
                await dialog.ShowDialog(this);
                return result;
            }
        }
        /// <summary>
        /// A modal error box. The message sits in a scroll viewer, so a long exception text remains
        /// readable.
        /// </summary>
        private async Task MostrarError(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 620,
                Height = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var panel = new DockPanel
            {
                Margin = new Avalonia.Thickness(12)
            };

            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 18,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 0, 0, 8)
            });

            panel.Children.Add(new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = message,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            });

            dialog.Content = panel;
            await dialog.ShowDialog(this);
        }
        /// <summary>
        /// Directions used by the toolbar's navigation buttons.
        /// </summary>
        private enum Movimiento
        {
            Primero,
            Anterior,
            Siguiente,
            Ultimo
        }

        /// <summary>
        /// Finds a field's value whatever shape LookupRow has. It tries, in order: a
        /// dictionary-like member under one of the listed names (property, then field), a string
        /// indexer, a property or field named after the field (ignoring case), and a
        /// GetString(string) method. The first value that is neither null nor DBNull is returned as
        /// trimmed text, and anything else gives "". Example: a row whose Values dictionary holds
        /// "codigo" → " 07 " returns "07" for "Codigo".
        /// </summary>
        private static string GetRowValueSafe(LookupRow row, string fieldName)
        {
            if (row == null || string.IsNullOrWhiteSpace(fieldName))
                return string.Empty;

            try
            {
                object? value = null;

                foreach (var containerPropertyName in new[] { "Values", "Campos", "Fields", "Data", "Row", "Items", "Valores", "Columns" })
                {
                    var containerProperty = row.GetType().GetProperty(containerPropertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    object? container = null;
                    try { container = containerProperty?.GetValue(row); } catch { container = null; }

                    if (TryGetFromDictionary(container, fieldName, out value))
                        return value?.ToString()?.Trim() ?? string.Empty;

                    var containerField = row.GetType().GetField(containerPropertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    container = null;
                    try { container = containerField?.GetValue(row); } catch { container = null; }

                    if (TryGetFromDictionary(container, fieldName, out value))
                        return value?.ToString()?.Trim() ?? string.Empty;
                }

                // "Item" with a string parameter is how reflection sees a string indexer.
                var itemProperty = row.GetType().GetProperty("Item", new[] { typeof(string) });
                if (itemProperty != null)
                {
                    try { value = itemProperty.GetValue(row, new object[] { fieldName }); } catch { value = null; }
                    if (value != null && value != DBNull.Value)
                        return value.ToString()?.Trim() ?? string.Empty;
                }

                // Matches a property whose name equals the field name in any letter case.
                var property = row.GetType().GetProperty(fieldName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (property != null)
                {
                    try { value = property.GetValue(row); } catch { value = null; }
                    if (value != null && value != DBNull.Value)
                        return value.ToString()?.Trim() ?? string.Empty;
                }

                var field = row.GetType().GetField(fieldName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (field != null)
                {
                    try { value = field.GetValue(row); } catch { value = null; }
                    if (value != null && value != DBNull.Value)
                        return value.ToString()?.Trim() ?? string.Empty;
                }

                // Only a GetString overload that takes exactly one string is considered.
                var getStringMethod = row.GetType().GetMethod("GetString",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string) },
                    null);

                if (getStringMethod != null)
                {
                    try { value = getStringMethod.Invoke(row, new object[] { fieldName }); } catch { value = null; }
                    if (value != null && value != DBNull.Value)
                        return value.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch
            {
                // No bloquear la ventana por una diferencia interna en LookupRow.
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts only objects that implement the non-generic IDictionary and scans their keys by
        /// ToString, ignoring case. The first matching key decides: a null or DBNull value there
        /// returns false, and the caller moves on to the next container.
        /// </summary>
        private static bool TryGetFromDictionary(object? dictionaryObject, string key, out object? value)
        {
            value = null;
            if (dictionaryObject == null || string.IsNullOrWhiteSpace(key))
                return false;

            if (dictionaryObject is IDictionary dictionary)
            {
                foreach (var itemKey in dictionary.Keys)
                {
                    if (string.Equals(itemKey?.ToString(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = dictionary[itemKey];
                        return value != null && value != DBNull.Value;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// DataContext of the toolbar. The two visibility flags pick which bar is shown, the two
        /// search texts feed AplicarFiltro, and each command runs one action of the window.
        /// </summary>
        private sealed class LookupToolbarVm : INotifyPropertyChanged
        {
            private bool _mostrarBarraEdicion;
            private string? _textoBusqueda1;
            private string? _textoBusqueda2;
            private bool _mostrarBarraNormal = true;
            private string _campoBusquedaSeleccionado = "Nombre";

            public LookupToolbarVm(
                Action nuevo,
                Action modificar,
                Action eliminar,
                Action imprimir,
                Action refrescar,
                Action buscar,
                Action primero,
                Action anterior,
                Action siguiente,
                Action ultimo,
                Action salir,
                Action aceptar,
                Action cancelar)
            {
                // The search-field list starts with two names, and "Nombre" is selected by
                // default.
                CamposBusqueda = new ObservableCollection<string> { "Nombre", "Código" };
                NuevoRegistroCommand = new RelayCommand(nuevo);
                ModificarRegistroCommand = new RelayCommand(modificar);
                EliminarRegistroCommand = new RelayCommand(eliminar);
                ImprimirRegistroCommand = new RelayCommand(imprimir);
                RefrescarRegistrosCommand = new RelayCommand(refrescar);
                BuscarRegistrosCommand = new RelayCommand(buscar);
                PrimerRegistroCommand = new RelayCommand(primero);
                RegistroAnteriorCommand = new RelayCommand(anterior);
                RegistroSiguienteCommand = new RelayCommand(siguiente);
                UltimoRegistroCommand = new RelayCommand(ultimo);
                SalirCommand = new RelayCommand(salir);
                AceptarEdicionCommand = new RelayCommand(aceptar);
                CancelarEdicionCommand = new RelayCommand(cancelar);
            }

            public ObservableCollection<string> CamposBusqueda { get; }

            public string CampoBusquedaSeleccionado
            {
                get => _campoBusquedaSeleccionado;
                set => Set(ref _campoBusquedaSeleccionado, value);
            }

            public string? TextoBusqueda1
            {
                get => _textoBusqueda1;
                set => Set(ref _textoBusqueda1, value);
            }

            public string? TextoBusqueda2
            {
                get => _textoBusqueda2;
                set => Set(ref _textoBusqueda2, value);
            }

            public bool MostrarBarraNormal
            {
                get => _mostrarBarraNormal;
                set => Set(ref _mostrarBarraNormal, value);
            }

            public bool MostrarBarraEdicion
            {
                get => _mostrarBarraEdicion;
                set => Set(ref _mostrarBarraEdicion, value);
            }

            public ICommand NuevoRegistroCommand { get; }
            public ICommand ModificarRegistroCommand { get; }
            public ICommand EliminarRegistroCommand { get; }
            public ICommand ImprimirRegistroCommand { get; }
            public ICommand RefrescarRegistrosCommand { get; }
            public ICommand BuscarRegistrosCommand { get; }
            public ICommand PrimerRegistroCommand { get; }
            public ICommand RegistroAnteriorCommand { get; }
            public ICommand RegistroSiguienteCommand { get; }
            public ICommand UltimoRegistroCommand { get; }
            public ICommand SalirCommand { get; }
            public ICommand AceptarEdicionCommand { get; }
            public ICommand CancelarEdicionCommand { get; }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged only when the value actually changes. CallerMemberName fills
            /// in the name of the property that called it.
            /// </summary>
            private void Set<T>(ref T campo, T value, [CallerMemberName] string? propertyName = null)
            {
                if (EqualityComparer<T>.Default.Equals(campo, value))
                    return;

                campo = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Wraps one action as an ICommand that can always run. Its CanExecuteChanged accessors are
        /// empty because that answer never changes.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;

            public RelayCommand(Action execute)
            {
                _execute = execute;
            }

            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter) => _execute();
        }
    }
}
