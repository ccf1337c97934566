/*
 * Adds a client-side search to ordinary ERP windows that show a DataGrid. Every half second the
 * open windows are scanned, and in each window not on the exclusion list the first grid is paired
 * with a search box, an additional-filter box and the field ComboBox next to them. Per-grid state
 * keeps the rows as first loaded and a map from column header to bound field. Typing filters those
 * rows into a new list assigned to ItemsSource, and clearing both boxes puts the original source
 * back. Handlers are attached once per grid, and every step swallows exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace SolvaDor.Shared.Runtime
{
    public static class GenericLookupSearchRuntime
    {
        /// <summary>
        /// Keyed weakly by grid, so each state goes away with its grid and does not keep closed
        /// windows alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGrid, LookupState> States = new();
        /// <summary>
        /// Compared with the window's short type name, ignoring case.
        /// </summary>
        private static readonly HashSet<string> VentanasPrincipalesExcluidas = new(StringComparer.OrdinalIgnoreCase)
        {
            "ClientesWindow",
            "ProveedoresWindow",
            "ArticulosWindow",
            "DocumentoWindow",
            "EmpresaSelectionWindow",
            "MainMenuWindow",
            "ConciliacionBancariaWindow"
        };

        private static DispatcherTimer? _timer;

        [ModuleInitializer]
        public static void Init()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Stops a second Init call from starting a second timer.
                if (_timer != null)
                    return;

                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };

                _timer.Tick += (_, _) => PatchOpenWindows();
                _timer.Start();
                // Runs once right away, so windows already open don't wait for the first tick.
                PatchOpenWindows();
            }, DispatcherPriority.Background);
        }

        private static void PatchOpenWindows()
        {
            try
            {
                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
                    return;

                foreach (var window in lifetime.Windows.ToList())
                    PatchWindow(window);
            }
            catch (Exception)
            {
                // No romper arranque ni apertura de ventanas por esta ayuda visual/funcional.
            }
        }

        private static bool EsVentanaPrincipalDeModulo(Window ventana)
        {
            string nombre = ventana.GetType().Name;
            return VentanasPrincipalesExcluidas.Contains(nombre);
        }

        private static void PatchWindow(Window? window)
        {
            if (window == null)
                return;

            try
            {
                // La ventana principal de cada modulo tiene su propio buscador y filtro.
                // No hay que interferir con ellos aunque compartan nombres de controles.
                if (EsVentanaPrincipalDeModulo(window))
                    return;

                // Only the first DataGrid in the visual tree is used, so windows with several
                // grids are filtered on the first one only.
                var grid = window.GetVisualDescendants().OfType<DataGrid>().FirstOrDefault();

                if (grid == null)
                    return;

                var textBoxes = window.GetVisualDescendants().OfType<TextBox>().ToList();

                var searchBox = FindSearchBox(textBoxes);
                var additionalFilterBox = FindAdditionalFilterBox(textBoxes, searchBox);

                // El combo de campos es el de la fila de las cajas de búsqueda (el de la barra de
                // registros), no el primero de la ventana, que puede ser un selector suyo para otra cosa.
                var fieldCombo = ((searchBox ?? additionalFilterBox)?.Parent as Panel)?.Children.OfType<ComboBox>().FirstOrDefault();

                if (fieldCombo == null || textBoxes.Count == 0)
                    return;

                // Si no hay cajas de filtro, no tocamos esta pantalla.
                // La ventana puede ser cualquier otra ventana comun del ERP.
                if (searchBox == null && additionalFilterBox == null)
                    return;

                // Creates the state the first time this grid is seen and returns the same object
                // afterwards, so the scans every 500 ms all share it.
                var state = States.GetValue(grid, _ => new LookupState());

                // Runs on every scan. The original rows are captured only while none are saved
                // yet, and the combo is rebuilt in case the grid's columns have changed.
                RefreshOriginalItemsIfNeeded(grid, state);
                RefreshFieldCombo(grid, fieldCombo, state);

                // Without this flag, every 500 ms scan would add another copy of each handler, and
                // each keystroke would filter several times.
                if (!state.EventsAttached)
                {
                    searchBox?.TextChanged += (_, _) => ApplyFilter(grid, fieldCombo, searchBox, additionalFilterBox);
                    additionalFilterBox?.TextChanged += (_, _) => ApplyFilter(grid, fieldCombo, searchBox, additionalFilterBox);
                    fieldCombo.SelectionChanged += (_, _) => ApplyFilter(grid, fieldCombo, searchBox, additionalFilterBox);

                    fieldCombo.DropDownOpened += (_, _) => RefreshFieldCombo(grid, fieldCombo, state);

                    // A new ItemsSource set by the window itself becomes the new original data,
                    // and the current filter text is applied to it at once. Assignments made by
                    // ApplyFilter are ignored because Filtering is raised around them.
                    grid.PropertyChanged += (_, e) =>
                    {
                        if (e.Property == DataGrid.ItemsSourceProperty && !state.Filtering)
                        {
                            RefreshOriginalItemsIfNeeded(grid, state, force: true);
                            RefreshFieldCombo(grid, fieldCombo, state);
                            ApplyFilter(grid, fieldCombo, searchBox, additionalFilterBox);
                        }
                    };

                    state.EventsAttached = true;
                }
            }
            catch (Exception)
            {
                // No romper arranque ni apertura de ventanas por mejorar buscadores.
            }
        }

        /// <summary>
        /// Rules are tried in order: placeholder containing "Buscar", then a name containing
        /// "Buscar", then a name containing "Search", all as case-insensitive substrings. The first
        /// box matching the earliest rule wins.
        /// </summary>
        private static TextBox? FindSearchBox(List<TextBox> textBoxes)
        {
            return textBoxes.FirstOrDefault(t => Contains(t.PlaceholderText?.ToString(), "Buscar")) ??
                   textBoxes.FirstOrDefault(t => Contains(t.Name, "Buscar")) ??
                   textBoxes.FirstOrDefault(t => Contains(t.Name, "Search"));
        }

        /// <summary>
        /// Uses the same order of rules, but skips the box already taken as the search box, so one
        /// TextBox never plays both roles.
        /// </summary>
        private static TextBox? FindAdditionalFilterBox(List<TextBox> textBoxes, TextBox? searchBox)
        {
            return textBoxes.FirstOrDefault(t =>
                       !ReferenceEquals(t, searchBox) &&
                       Contains(t.PlaceholderText?.ToString(), "Filtro adicional")) ??
                   textBoxes.FirstOrDefault(t =>
                       !ReferenceEquals(t, searchBox) &&
                       Contains(t.Name, "Filtro")) ??
                   textBoxes.FirstOrDefault(t =>
                       !ReferenceEquals(t, searchBox) &&
                       Contains(t.Name, "Filter"));
        }

        /// <summary>
        /// Without force, the saved rows are set only while no source is saved yet; with force they are
        /// always replaced, even by a shorter list.
        /// </summary>
        private static void RefreshOriginalItemsIfNeeded(DataGrid grid, LookupState state, bool force = false)
        {
            if (!force && state.OriginalSource != null)
                return;

            var current = grid.ItemsSource;

            if (current == null)
                return;

            var list = current.Cast<object>().ToList();

            // OriginalItems starts empty, so the first capture always succeeds.
            if (list.Count >= state.OriginalItems.Count || force)
            {
                state.OriginalItems = list;
                state.OriginalSource = current;
            }
        }

        /// <summary>
        /// Example: with headers Código and Nombre and "nombre" selected, Nombre stays selected. If
        /// the selected header has disappeared or nothing was selected, the first header is chosen.
        /// </summary>
        private static void RefreshFieldCombo(DataGrid grid, ComboBox combo, LookupState state)
        {
            var map = GetHeaderToFieldMap(grid);

            if (map.Count == 0)
                return;

            string previous = combo.SelectedItem?.ToString() ?? string.Empty;
            var headers = map.Keys.ToList();

            var changed = true;

            if (combo.ItemsSource is IEnumerable currentSource)
            {
                var current = currentSource.Cast<object>().Select(o => o.ToString() ?? string.Empty).ToList();
                // ItemsSource is replaced only when the header list differs in count or in
                // case-insensitive order, because reassigning it would drop the current selection.
                changed = current.Count != headers.Count || !current.SequenceEqual(headers, StringComparer.OrdinalIgnoreCase);
            }

            state.HeaderToField = map;

            if (changed)
                combo.ItemsSource = headers;

            var selected = string.IsNullOrWhiteSpace(previous) || !headers.Any(h => string.Equals(h, previous, StringComparison.OrdinalIgnoreCase))
                ? headers.FirstOrDefault()
                : headers.First(h => string.Equals(h, previous, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(selected) && !Equals(combo.SelectedItem?.ToString(), selected))
                combo.SelectedItem = selected;
        }

        /// <summary>
        /// Example: a column headed Nombre and bound to Nombre maps Nombre to Nombre. A column with
        /// no readable path maps its header to itself. A later column with the same header is
        /// ignored.
        /// </summary>
        private static Dictionary<string, string> GetHeaderToFieldMap(DataGrid grid)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var column in grid.Columns)
            {
                var header = column.Header?.ToString()?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(header))
                    continue;

                var field = GetColumnBindingPath(column);

                // An indexer path such as "[CodPago]" names the field inside the brackets.
                if (field.StartsWith('[') && field.EndsWith(']'))
                    field = field[1..^1];

                if (string.IsNullOrWhiteSpace(field))
                    field = header;

                if (!map.ContainsKey(header))
                    map.Add(header, field);
            }

            return map;
        }

        /// <summary>
        /// Reads a property named Binding by reflection, since only some column types have one. An
        /// Avalonia Binding gives its Path directly; other binding objects are tried through any
        /// Path property. Any failure yields an empty path.
        /// </summary>
        private static string GetColumnBindingPath(DataGridColumn column)
        {
            try
            {
                var bindingProperty = column.GetType().GetProperty("Binding", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var binding = bindingProperty?.GetValue(column);

                if (binding is global::Avalonia.Data.Binding avaloniaBinding)
                    return avaloniaBinding.Path ?? string.Empty;

                var path = binding?.GetType().GetProperty("Path", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                return path?.GetValue(binding)?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void ApplyFilter(DataGrid grid, ComboBox combo, TextBox? searchBox, TextBox? additionalFilterBox)
        {
            var search = searchBox?.Text?.Trim() ?? string.Empty;
            var additional = additionalFilterBox?.Text?.Trim() ?? string.Empty;

            var state = States.GetValue(grid, _ => new LookupState());
            var hayFiltro = !string.IsNullOrWhiteSpace(search) || !string.IsNullOrWhiteSpace(additional);

            // IMPORTANTÍSIMO:
            // La ventana genérica puede tener un ItemsSource propio ya cargado.
            // Si no hay filtro activo, no tocamos nada para no sobrescribir
            // la carga inicial ni hacer que el buscador parezca ligado a otra tabla.
            if (!hayFiltro && !state.FiltroUsadoAlgunaVez)
                return;

            // The flag stays true while text remains and is cleared by the call that restores the
            // original source, so later calls with no text return early again.
            if (hayFiltro)
                state.FiltroUsadoAlgunaVez = true;
            else
                state.FiltroUsadoAlgunaVez = false;

            // Rows are re-read from the saved source on every call, so items added to or removed
            // from that collection since the capture are included.
            if (state.OriginalSource == null)
                RefreshOriginalItemsIfNeeded(grid, state, force: true);
            else
                state.OriginalItems = state.OriginalSource.Cast<object>().ToList();

            if (state.HeaderToField.Count == 0)
                state.HeaderToField = GetHeaderToFieldMap(grid);

            var selectedHeader = combo.SelectedItem?.ToString() ?? string.Empty;
            // A header missing from the map is used as the field name itself.
            var selectedField = state.HeaderToField.TryGetValue(selectedHeader, out var field) ? field : selectedHeader;

            IEnumerable<object> filtered = state.OriginalItems;

            // Example: searching "ma" with Nombre selected and "28" as the additional filter keeps
            // rows whose Nombre contains "ma" and where any mapped field contains "28". Both
            // conditions must hold.
            if (!string.IsNullOrWhiteSpace(search) && !string.IsNullOrWhiteSpace(selectedField))
                filtered = filtered.Where(row => Contains(GetValue(row, selectedField), search));

            if (!string.IsNullOrWhiteSpace(additional))
            {
                var allFields = state.HeaderToField.Values
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                filtered = filtered.Where(row => allFields.Any(@field => Contains(GetValue(row, @field), additional)));
            }

            var materialized = filtered.ToList();

            // Raised so the grid's ItemsSource change handler ignores this assignment instead of
            // saving the filtered list as the new original data.
            state.Filtering = true;
            // With no filter text, the saved source object itself is put back, not a copy of it.
            grid.ItemsSource = hayFiltro || state.OriginalSource == null ? materialized : state.OriginalSource;
            state.Filtering = false;

            // The current selection is kept if it survived the filter; otherwise the first row is
            // selected. An empty result leaves the selection untouched.
            if (materialized.Count > 0)
            {
                grid.SelectedItem = materialized.Contains(grid.SelectedItem)
                    ? grid.SelectedItem
                    : materialized[0];
            }
        }

        /// <summary>
        /// The field is looked up in three ways in turn: a dictionary key matched ignoring case, a
        /// public GetString(string) method on the row, then any instance property of that name
        /// ignoring case. A null GetString result falls through to the property lookup, and any
        /// failure gives an empty string.
        /// </summary>
        private static string GetValue(object? row, string field)
        {
            if (row == null || string.IsNullOrWhiteSpace(field))
                return string.Empty;

            if (row is IDictionary dictionary)
            {
                foreach (var key in dictionary.Keys)
                {
                    if (string.Equals(key?.ToString(), field, StringComparison.OrdinalIgnoreCase))
                        return dictionary[key]?.ToString() ?? string.Empty;
                }
            }

            try
            {
                var method = row.GetType().GetMethod("GetString", new[] { typeof(string) });

                if (method != null)
                {
                    var result = method.Invoke(row, new object[] { field });

                    if (result != null)
                        return result.ToString() ?? string.Empty;
                }
            }
            catch
            {
                // Continuamos con propiedades normales.
            }

            try
            {
                var property = row.GetType()
                    .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase));

                return property?.GetValue(row)?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tests for a case-insensitive substring. Null text counts as empty, and an empty value
        /// matches any text.
        /// </summary>
        private static bool Contains(string? text, string value)
        {
            return (text ?? string.Empty).IndexOf(value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private sealed class LookupState
        {
            /// <summary>
            /// Rows captured from the original source; every filter starts from this list.
            /// </summary>
            public List<object> OriginalItems { get; set; } = new();
            public IEnumerable? OriginalSource { get; set; }
            public Dictionary<string, string> HeaderToField { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public bool Filtering { get; set; }
            public bool EventsAttached { get; set; }

            // Si el buscador no se usa, la ficha genérica debe mostrar los
            // registros tal como se cargaron al abrir. Sin filtro activo no se
            // toca el ItemsSource, salvo para restaurarlo tras haber filtrado.
            public bool FiltroUsadoAlgunaVez { get; set; }
        }
    }
}
