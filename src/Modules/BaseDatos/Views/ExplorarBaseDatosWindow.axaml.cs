/*
 * Lets a user connect to a PostgreSQL server, pick a database and a table, view its column
 * metadata and rows, filter rows per column in memory, and save single-cell edits back to the
 * server. Connecting lists databases, selecting a database lists its tables, and selecting a table
 * loads its columns and rows together. Each step first clears the view state left by the step
 * before it. Database and table loads share one cancellation source, so a newer load cancels an
 * older one and the older result is dropped. Cell saves run one at a time behind a one-slot
 * semaphore, and only on tables with a primary key that are not flagged as protected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.BaseDatos.Views;

public partial class ExplorarBaseDatosWindow : Window
{
    /// <summary>
    /// One service instance handles every listing, loading and update call this window makes.
    /// </summary>
    private readonly PostgreSqlExplorerService _explorer = new();
    /// <summary>
    /// Database to select after connecting. It starts as the current company's configured database
    /// and is then replaced by each database the user opens.
    /// </summary>
    private string _preferredExplorerDatabase = "";
    /// <summary>
    /// Options of the last database whose table list loaded successfully. While this is null, table
    /// loading and cell saving do nothing.
    /// </summary>
    private PostgreSqlExplorerOptions? _explorerOptions;
    private IReadOnlyList<PgColumnInfo> _explorerColumns = Array.Empty<PgColumnInfo>();
    /// <summary>
    /// Maps each generated grid column to its position in a row's Values array, so a finished cell
    /// edit can be traced back to its column.
    /// </summary>
    private readonly Dictionary<DataGridColumn, int> _explorerColumnIndexes = new();
    /// <summary>
    /// Capacity of one, so at most one cell update runs against the server at a time and later
    /// edits wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _explorerEditLock = new(1, 1);
    /// <summary>
    /// Shared by database and table loads, so starting either kind of load cancels whichever load
    /// is still running.
    /// </summary>
    private CancellationTokenSource? _explorerLoadCts;
    /// <summary>
    /// Set while the combo's items are replaced in code, so the selection-changed handler does not
    /// start a second database load.
    /// </summary>
    private bool _changingExplorerDatabaseList;
    private string? _explorerCurrentTable;
    /// <summary>
    /// Unfiltered rows of the current table. Every filter pass starts again from this list.
    /// </summary>
    private IReadOnlyList<PgDataRow> _explorerAllRows = Array.Empty<PgDataRow>();
    private readonly List<TextBox> _explorerFilterBoxes = new();
    /// <summary>
    /// Row-count text without the filter suffix, kept so each filter pass can append its own
    /// suffix.
    /// </summary>
    private string _explorerBaseRowsText = "";

    public ExplorarBaseDatosWindow()
    {
        InitializeComponent();
        PrellenarDesdeConfiguracion();
    }

    /// <summary>
    /// Fills the connection fields from saved configuration. When no PostgreSQL configuration
    /// exists, the fields keep their designed values.
    /// </summary>
    private void PrellenarDesdeConfiguracion()
    {
        if (AppConfig.Postgres is null)
        {
            return;
        }

        var c = AppConfig.Postgres;
        ExplorerHostBox.Text = c.Host;
        ExplorerPortBox.Text = c.Puerto.ToString();
        ExplorerUserBox.Text = c.Usuario;
        if (c.TieneContrasenaConfigurada)
        {
            ExplorerPasswordBox.Text = c.ObtenerContrasenaEnClaro();
        }

        // The company's database becomes the preferred one only when its name is not blank.
        if (AppSession.HasCompany && !string.IsNullOrWhiteSpace(AppSession.CurrentCompany.BaseDatosPostgres))
        {
            _preferredExplorerDatabase = AppSession.CurrentCompany.BaseDatosPostgres;
        }
    }

    /// <summary>
    /// Defaults apply only when a box's text is null, and a non-numeric port falls back to 5432
    /// (for example "abc" gives 5432). Before any database list exists, the database falls back to
    /// the remembered preferred one.
    /// </summary>
    private PostgreSqlServerOptions ExplorerServerOptions() => new(
        ExplorerHostBox.Text?.Trim() ?? "localhost",
        int.TryParse(ExplorerPortBox.Text, out var port) ? port : 5432,
        ExplorerUserBox.Text?.Trim() ?? "postgres",
        ExplorerPasswordBox.Text ?? "",
        ExplorerDatabaseCombo.SelectedItem as string ?? _preferredExplorerDatabase);

    /// <summary>
    /// An explicit database argument wins over the combo selection. The schema falls back to
    /// "public" only when its box text is null.
    /// </summary>
    private PostgreSqlExplorerOptions ExplorerOptions(string? database = null) => new(
        ExplorerHostBox.Text?.Trim() ?? "localhost",
        int.TryParse(ExplorerPortBox.Text, out var port) ? port : 5432,
        database ?? ExplorerDatabaseCombo.SelectedItem as string ?? "",
        ExplorerSchemaBox.Text?.Trim() ?? "public",
        ExplorerUserBox.Text?.Trim() ?? "postgres",
        ExplorerPasswordBox.Text ?? "");

    private async void ExplorerConnect_Click(object? sender, RoutedEventArgs e)
    {
        // Keeping the button disabled until the finally block stops a second click from starting a
        // parallel listing.
        ExplorerConnectButton.IsEnabled = false;
        ExplorerStatusText.Text = "Conectando al servidor y buscando bases de datos...";
        ClearExplorerTableView();
        try
        {
            var selected = ExplorerDatabaseCombo.SelectedItem as string;
            // The combo's current choice wins. Before the first connect it is empty, so the
            // remembered database is used.
            var preferred = !string.IsNullOrWhiteSpace(selected) ? selected : _preferredExplorerDatabase;
            var options = ExplorerServerOptions() with { PreferredDatabase = preferred };
            options.Validate();
            var databases = await _explorer.ListDatabasesAsync(options, CancellationToken.None);
            if (databases.Count == 0)
            {
                throw new InvalidOperationException("El usuario no tiene ninguna base de datos disponible para conectar.");
            }

            _changingExplorerDatabaseList = true;
            try
            {
                ExplorerDatabaseCombo.ItemsSource = databases;
                // Picks an exact, case-sensitive match of the preferred name, then "postgres",
                // then the first entry. For example, list ["app","postgres"] with preferred "old"
                // selects "postgres".
                var database = databases.FirstOrDefault(x => string.Equals(x, preferred, StringComparison.Ordinal))
                    ?? databases.FirstOrDefault(x => string.Equals(x, "postgres", StringComparison.Ordinal))
                    ?? databases[0];
                ExplorerDatabaseCombo.SelectedItem = database;
                _preferredExplorerDatabase = database;
            }
            finally
            {
                _changingExplorerDatabaseList = false;
            }

            ExplorerStatusText.Text = $"{databases.Count} bases disponibles. Cargando {ExplorerDatabaseCombo.SelectedItem}...";
            // Opening the chosen database loads its table list, which in turn auto-selects the
            // first table.
            await LoadExplorerDatabaseAsync(ExplorerDatabaseCombo.SelectedItem as string);
        }
        catch (Exception ex)
        {
            // Clearing the options on failure stops later table selections from querying a stale
            // connection.
            _explorerOptions = null;
            ExplorerTablesList.ItemsSource = null;
            ExplorerStatusText.Text = $"{LanguageService.T("BaseDatos.Status.Error")} {ex.Message}";
            await DialogService.MostrarErrorAsync(this, LanguageService.T("BaseDatos.Status.Error"), ex.Message);
        }
        finally
        {
            ExplorerConnectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ignores selections made while the list is being replaced in code, and selections that are
    /// not a string, such as null after the items are cleared.
    /// </summary>
    private async void ExplorerDatabase_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_changingExplorerDatabaseList)
        {
            return;
        }

        if (ExplorerDatabaseCombo.SelectedItem is not string database)
        {
            return;
        }

        _preferredExplorerDatabase = database;
        await LoadExplorerDatabaseAsync(database);
    }

    /// <summary>
    /// A blank name returns without touching the current view.
    /// </summary>
    private async Task LoadExplorerDatabaseAsync(string? database)
    {
        if (string.IsNullOrWhiteSpace(database))
        {
            return;
        }

        // The running load is cancelled before its source is disposed, so that load sees the
        // cancellation; this load then gets a fresh token.
        _explorerLoadCts?.Cancel();
        _explorerLoadCts?.Dispose();
        _explorerLoadCts = new CancellationTokenSource();
        var ct = _explorerLoadCts.Token;

        ClearExplorerTableView();
        ExplorerStatusText.Text = "Abriendo " + database + "...";

        try
        {
            var options = ExplorerOptions(database);
            options.Validate();
            var tables = await _explorer.ListTablesAsync(options, ct);
            // A newer load may have started during the await and cancelled this token, in which
            // case this result is discarded.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            _explorerOptions = options;
            ExplorerTablesList.ItemsSource = tables;
            ExplorerStatusText.Text = $"Conectado a {options.Database}. {tables.Count} tablas en el esquema {options.Schema}.";
            if (tables.Count > 0)
            {
                // Setting the index raises the table selection handler, which loads the first
                // table.
                ExplorerTablesList.SelectedIndex = 0;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are not shown, because a newer load now owns the view.
            if (!ct.IsCancellationRequested)
            {
                _explorerOptions = null;
                ExplorerTablesList.ItemsSource = null;
                ExplorerStatusText.Text = "ERROR al abrir " + database + ": " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Resets all table-related UI and fields to empty and forces read-only with edit mode off. The
    /// connection options are left as they are.
    /// </summary>
    private void ClearExplorerTableView()
    {
        ExplorerTablesList.ItemsSource = null;
        ExplorerColumnsGrid.ItemsSource = null;
        ExplorerDataGrid.ItemsSource = null;
        ExplorerDataGrid.Columns.Clear();
        ExplorerRowsText.Text = "";
        _explorerColumns = Array.Empty<PgColumnInfo>();
        _explorerCurrentTable = null;
        _explorerColumnIndexes.Clear();
        ExplorerDataGrid.IsReadOnly = true;
        ExplorerEditModeBox.IsChecked = false;
        ExplorerEditModeBox.IsEnabled = false;
        ExplorerFilterRow.Children.Clear();
        _explorerFilterBoxes.Clear();
        _explorerAllRows = Array.Empty<PgDataRow>();
        _explorerBaseRowsText = "";
    }

    private void ExplorerEditMode_Changed(object? sender, RoutedEventArgs e)
    {
        // The edit state is refreshed first, so the enabled check below reflects the current
        // table.
        UpdateExplorerEditState();
        if (_explorerCurrentTable is null || _explorerColumns.Count == 0)
        {
            return;
        }

        if (!ExplorerEditModeBox.IsEnabled)
        {
            // When edit mode is unavailable, the status explains why: either the protected-table
            // reason or the missing primary key.
            ExplorerStatusText.Text = PostgreSqlExplorerService.EsTablaProtegida(_explorerCurrentTable)
                ? PostgreSqlExplorerService.MotivoTablaProtegida(_explorerCurrentTable)
                : "Tabla " + _explorerCurrentTable + ": sin clave primaria, solo lectura.";
            return;
        }

        if (ExplorerEditModeBox.IsChecked == true)
        {
            ExplorerStatusText.Text = "Modo edición activado en " + _explorerCurrentTable + ". Cada cambio se guarda al salir de la celda. Usa <NULL> para guardar un NULL.";
        }
        else
        {
            ExplorerStatusText.Text = "Modo edición desactivado en " + _explorerCurrentTable + ".";
        }
    }

    private void UpdateExplorerEditState()
    {
        // Editing needs at least one primary-key column on a table that is not protected. Losing
        // that unchecks the box, and the grid is writable only when editing is both available and
        // checked.
        var hasPrimaryKey = _explorerColumns.Any(c => c.IsPrimaryKey) && !PostgreSqlExplorerService.EsTablaProtegida(_explorerCurrentTable);
        ExplorerEditModeBox.IsEnabled = hasPrimaryKey;
        if (!hasPrimaryKey)
        {
            if (ExplorerEditModeBox.IsChecked == true)
            {
                ExplorerEditModeBox.IsChecked = false;
            }
        }

        ExplorerDataGrid.IsReadOnly = !hasPrimaryKey || ExplorerEditModeBox.IsChecked != true;
    }

    private async void ExplorerTable_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        await LoadSelectedExplorerTableAsync();
    }

    private async void ExplorerReloadTable_Click(object? sender, RoutedEventArgs e)
    {
        await LoadSelectedExplorerTableAsync();
    }

    /// <summary>
    /// Requires a database that loaded successfully and a string table selection.
    /// </summary>
    private async Task LoadSelectedExplorerTableAsync()
    {
        if (_explorerOptions is null || ExplorerTablesList.SelectedItem is not string table)
        {
            return;
        }

        // This uses the same source as database loads, so picking another table cancels any load
        // still in flight.
        _explorerLoadCts?.Cancel();
        _explorerLoadCts?.Dispose();
        _explorerLoadCts = new CancellationTokenSource();
        var ct = _explorerLoadCts.Token;

        try
        {
            ExplorerStatusText.Text = "Cargando " + table + "...";
            ExplorerColumnsGrid.ItemsSource = null;
            ExplorerDataGrid.ItemsSource = null;
            ExplorerDataGrid.Columns.Clear();
            ExplorerRowsText.Text = "";

            // Columns and data are requested concurrently and awaited together. A failure in
            // either one goes to the catch blocks.
            var columnsTask = _explorer.GetColumnsAsync(_explorerOptions, table, ct);
            // A positive integer is used as given; anything else becomes 0, for example "500"
            // gives 500 while "-3" or blank gives 0. A limit of 0 is treated below as having no
            // limit when building the row-count text.
            var limit = int.TryParse(ExplorerLimitBox.Text, out var parsedLimit) && parsedLimit > 0 ? parsedLimit : 0;
            var dataTask = _explorer.GetDataAsync(_explorerOptions, table, limit, ct);
            await Task.WhenAll(columnsTask, dataTask);
            // A newer selection cancelled this load, so its columns and rows are not applied.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            var columns = await columnsTask;
            var data = await dataTask;
            _explorerColumns = columns;
            _explorerCurrentTable = table;
            _explorerColumnIndexes.Clear();
            ExplorerColumnsGrid.ItemsSource = columns;

            ExplorerFilterRow.Children.Clear();
            _explorerFilterBoxes.Clear();
            // The leading icon is added only when there is at least one column to filter.
            if (data.Columns.Count > 0)
            {
                ExplorerFilterRow.Children.Add(new PathIcon
                {
                    Data = Avalonia.Media.Geometry.Parse("M9.5,3A6.5,6.5 0,0 1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0,0 1 3,9.5A6.5,6.5 0,0 1 9.5,3M9.5,5C7,5 5,7 5,9.5S7,14 9.5,14 14,12 14,9.5 12,5 9.5,5Z"),
                    Width = 14,
                    Height = 14,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                    Margin = new Avalonia.Thickness(0, 0, 4, 6)
                });
            }
            // One grid column and one filter box are built per data column in the same order, so
            // box i and grid column i both read Values[i].
            for (int i = 0; i < data.Columns.Count; i++)
            {
                var columnIndex = i;
                // Metadata is matched by position. A data column beyond the metadata list gets no
                // metadata and is not made read-only at column level.
                var meta = i < columns.Count ? columns[i] : null;
                var column = new DataGridTextColumn
                {
                    Header = data.Columns[i],
                    Binding = new Avalonia.Data.Binding($"Values[{columnIndex}]") { Mode = Avalonia.Data.BindingMode.TwoWay },
                    Width = DataGridLength.Auto,
                    IsReadOnly = meta is not null && !meta.CanEdit
                };
                ExplorerDataGrid.Columns.Add(column);
                _explorerColumnIndexes[column] = columnIndex;

                var filterBox = new TextBox
                {
                    Width = 130,
                    PlaceholderText = LanguageService.T("BaseDatos.Explorar.FiltroColumnaWatermark")
                };
                ToolTip.SetTip(filterBox, LanguageService.T("BaseDatos.Explorar.FiltroColumnaTip"));
                filterBox.TextChanged += ExplorerFilterBox_TextChanged;
                var cell = new StackPanel { Spacing = 1 };
                cell.Children.Add(new TextBlock
                {
                    Text = data.Columns[i],
                    FontSize = 10,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                });
                cell.Children.Add(filterBox);
                ExplorerFilterRow.Children.Add(cell);
                _explorerFilterBoxes.Add(filterBox);
            }

            // The full row set is stored before filtering, so clearing all filters restores every
            // loaded row.
            _explorerAllRows = data.Rows;
            UpdateExplorerEditState();
            // With a positive limit that cut rows off, the text shows both counts. For example,
            // limit 100 over 2500 rows reads "Mostrando 100 de 2500 filas", with culture-specific
            // group separators.
            _explorerBaseRowsText = limit > 0 && data.TotalRows > data.Rows.Count
                ? $"Mostrando {data.Rows.Count:N0} de {data.TotalRows:N0} filas"
                : $"{data.TotalRows:N0} filas";
            AplicarFiltrosExplorer();
            var pk = columns.Where(c => c.IsPrimaryKey).Select(c => c.Name).ToArray();
            ExplorerStatusText.Text = pk.Length == 0
                ? $"Tabla {table}: {columns.Count} campos, {data.TotalRows:N0} filas. Sin PK: solo lectura."
                : $"Tabla {table}: {columns.Count} campos, {data.TotalRows:N0} filas. Edición disponible por PK: {string.Join(", ", pk)}.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
            {
                ExplorerStatusText.Text = "ERROR al leer " + table + ": " + ex.Message;
            }
        }
    }

    private void ExplorerFilterBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        AplicarFiltrosExplorer();
    }

    /// <summary>
    /// Non-blank filters combine with AND, and each keeps rows whose value at its index contains
    /// the trimmed text, ignoring case. For example, "ana" on column 0 keeps "Mariana". Null values
    /// compare as empty, so they never match an active filter, and rows too short for the index are
    /// dropped.
    /// </summary>
    private void AplicarFiltrosExplorer()
    {
        IEnumerable<PgDataRow> filtered = _explorerAllRows;
        for (int i = 0; i < _explorerFilterBoxes.Count; i++)
        {
            var text = _explorerFilterBoxes[i].Text;
            if (string.IsNullOrWhiteSpace(text)) continue;
            // A per-iteration copy is needed because the Where clauses run deferred, after the
            // loop ends.
            var index = i;
            var needle = text.Trim();
            filtered = filtered.Where(r => index < r.Values.Length
                && (r.Values[index] ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase));
        }
        // The query is materialised once and is used both for the grid and for the count.
        var list = filtered.ToList();
        ExplorerDataGrid.ItemsSource = list;
        // The filter suffix appears only when filtering removed rows.
        ExplorerRowsText.Text = list.Count == _explorerAllRows.Count
            ? _explorerBaseRowsText
            : $"{_explorerBaseRowsText} · filtro: {list.Count:N0} de {_explorerAllRows.Count:N0}";
    }

    private async void ExplorerDataGrid_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // Only committed edits made in edit mode are saved. Cancelled edits and edits made outside
        // edit mode are ignored.
        if (e.EditAction != DataGridEditAction.Commit || ExplorerEditModeBox.IsChecked != true)
        {
            return;
        }

        if (_explorerOptions is null || _explorerCurrentTable is null)
        {
            return;
        }

        if (e.Row.DataContext is not PgDataRow row)
        {
            return;
        }

        if (!_explorerColumnIndexes.TryGetValue(e.Column, out var columnIndex))
        {
            return;
        }

        // The index must fall within the metadata list passed to the update, and unchanged values
        // skip the round trip.
        if (columnIndex < 0 || columnIndex >= _explorerColumns.Count || !row.HasChanged(columnIndex))
        {
            return;
        }

        // These values are captured before waiting for the lock, so a save still targets the table
        // the edit belonged to even if the user switches tables meanwhile.
        var options = _explorerOptions;
        var table = _explorerCurrentTable;
        var columns = _explorerColumns;
        var columnName = columns[columnIndex].Name;

        // Waits until any earlier save has finished.
        await _explorerEditLock.WaitAsync();
        try
        {
            ExplorerStatusText.Text = $"Guardando {table}.{columnName}...";
            // The save ignores the shared load token, so switching tables does not abort a save
            // already started.
            await _explorer.UpdateCellAsync(options, table, columns, row, columnIndex, CancellationToken.None);
            ExplorerStatusText.Text = $"Guardado: {table}.{columnName}.";
        }
        catch (Exception ex)
        {
            // On failure, the row's Revert is called for this column before the error is shown;
            // the lock is still released in the finally block.
            row.Revert(columnIndex);
            ExplorerStatusText.Text = $"ERROR al guardar {table}.{columnName}: {ex.Message}";
        }
        finally
        {
            _explorerEditLock.Release();
        }
    }
}
