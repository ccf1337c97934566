/*
 * Keeps a stock-row maintenance screen in sync with the repository. LoadAsync reads every row on a
 * background thread into _allRows, and AplicarFiltroLocal copies the matching rows into Rows.
 * Selecting a row copies its values into the editable string properties through
 * CargarDesdeSeleccion. New and Edit set IsEditing, which blocks navigation, deletion and form
 * reloads on selection. AcceptAsync builds a StockArticulo from those properties, inserts it or
 * updates it under the key captured by Edit, then reloads and reselects it. Failures in Accept and
 * Delete are passed to UserMessageRequested instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SolvaDor.Modules.Articulos.ViewModels;

public class StocksViewModel : INotifyPropertyChanged
{
    private readonly AccessStockRepository _repository = new();

    public ObservableCollection<StockArticulo> Rows { get; } = new();
    /// <summary>
    /// Holds the full result of the last load. Rows only ever holds the subset that passes the
    /// current filters.
    /// </summary>
    private readonly List<StockArticulo> _allRows = new();

    /// <summary>
    /// These names are matched case-insensitively in GetField. Any other name searches CodArticulo.
    /// </summary>
    public ObservableCollection<string> SearchFields { get; } = new(new[]
    {
        "CodArticulo",
        "CodAlmacen",
        "Localizacion"
    });

    private StockArticulo? _selectedStock;
    public StockArticulo? SelectedStock
    {
        get => _selectedStock;
        set
        {
            // Set returns false when the same row is assigned again, so the form is not reloaded
            // in that case. While editing, a selection change leaves the form's values alone.
            if (Set(ref _selectedStock, value) && !IsEditing)
                CargarDesdeSeleccion(value);
        }
    }

    /// <summary>
    /// Snapshot taken by Edit and cleared by New and LoadAsync. Its codes are the key for
    /// Actualizar and for reselection on Cancel, so edited codes are written under the old key.
    /// </summary>
    private StockArticulo? _originalStock;

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        private set => Set(ref _isEditing, value);
    }

    private bool _isNew;
    public bool IsNew
    {
        get => _isNew;
        private set => Set(ref _isNew, value);
    }

    private string _codArticulo = "";
    public string CodArticulo
    {
        get => _codArticulo;
        set
        {
            // Each actual change of the code runs a synchronous description lookup on the calling
            // thread. CargarDesdeSeleccion suppresses it through _resolviendoDescripcion.
            if (Set(ref _codArticulo, value))
                ResolverArticulo();
        }
    }

    private string _descripcionArticulo = "";
    public string DescripcionArticulo
    {
        get => _descripcionArticulo;
        set => Set(ref _descripcionArticulo, value);
    }

    private string _codAlmacen = "";
    public string CodAlmacen
    {
        get => _codAlmacen;
        set
        {
            if (Set(ref _codAlmacen, value))
                ResolverAlmacen();
        }
    }

    private string _descripcionAlmacen = "";
    public string DescripcionAlmacen
    {
        get => _descripcionAlmacen;
        set => Set(ref _descripcionAlmacen, value);
    }

    /// <summary>
    /// The numeric fields are stored as entered text. Only ToDecimal parses them, and only to
    /// compute BajoMinimos.
    /// </summary>
    private string _stockActual = "0";
    public string StockActual
    {
        get => _stockActual;
        set
        {
            // BajoMinimos is computed from this value, so its bindings are refreshed here and in
            // StockMinimo.
            if (Set(ref _stockActual, value))
                NotifyStockState();
        }
    }

    private string _previsionCompras = "0";
    public string PrevisionCompras
    {
        get => _previsionCompras;
        set => Set(ref _previsionCompras, value);
    }

    private string _previsionVentas = "0";
    public string PrevisionVentas
    {
        get => _previsionVentas;
        set => Set(ref _previsionVentas, value);
    }

    private string _stockMaximo = "0";
    public string StockMaximo
    {
        get => _stockMaximo;
        set => Set(ref _stockMaximo, value);
    }

    private string _stockMinimo = "0";
    public string StockMinimo
    {
        get => _stockMinimo;
        set
        {
            if (Set(ref _stockMinimo, value))
                NotifyStockState();
        }
    }

    private string _localizacion = "";
    public string Localizacion
    {
        get => _localizacion;
        set => Set(ref _localizacion, value);
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        set => Set(ref _statusMessage, value);
    }

    private string _selectedSearchField = "CodArticulo";
    public string SelectedSearchField
    {
        get => _selectedSearchField;
        set => Set(ref _selectedSearchField, value);
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set => Set(ref _searchText, value);
    }

    private string _extraFilter = "";
    public string ExtraFilter
    {
        get => _extraFilter;
        set => Set(ref _extraFilter, value);
    }

    /// <summary>
    /// Example: StockActual "1.234,5" parses to 1234.5 and StockMinimo "2000" to 2000, so the
    /// result is true. Text that cannot be parsed counts as 0.
    /// </summary>
    public bool BajoMinimos => ToDecimal(StockActual) < ToDecimal(StockMinimo);

    public string BajoMinimosText => BajoMinimos
        ? SolvaDor.Shared.I18n.LanguageService.T("Stocks.Aviso.BajoMinimos", "Artículo bajo mínimos")
        : "";

    /// <summary>
    /// Set to true while CargarDesdeSeleccion copies a row, so each description is resolved once
    /// after both codes are in place.
    /// </summary>
    private bool _resolviendoDescripcion;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<string>? UserMessageRequested;

    public async Task InitializeAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// _allRows is emptied before the await, so it stays empty until the fetch completes. The edit
    /// state is cleared before selecting, so the SelectedStock setter loads the first row into the
    /// form.
    /// </summary>
    public async Task LoadAsync()
    {
        _allRows.Clear();
        var rows = await Task.Run(() => _repository.ObtenerTodos());
        _allRows.AddRange(rows);

        AplicarFiltroLocal();

        IsEditing = false;
        IsNew = false;
        _originalStock = null;
        SelectedStock = Rows.Count > 0 ? Rows[0] : null;
    }

    public async Task RefreshAsync()
    {
        await LoadAsync();
    }

    public void ApplySearch(string field, string text, string extra)
    {
        SelectedSearchField = field ?? "CodArticulo";
        SearchText = text ?? string.Empty;
        ExtraFilter = extra ?? string.Empty;
        AplicarFiltroLocal();
        // IsEditing is cleared before the selection changes, and the form is reloaded even when the
        // selected row stays the same, so edited values never remain on another row.
        IsEditing = false;
        SelectedStock = Rows.Count > 0 ? Rows[0] : null;
        CargarDesdeSeleccion(SelectedStock);
    }

    public void New()
    {
        // SelectedStock is set to null after IsEditing becomes true, so the setter does not reload
        // the form; the fields are blanked one by one below.
        _originalStock = null;
        IsNew = true;
        IsEditing = true;
        SelectedStock = null;
        CodArticulo = "";
        DescripcionArticulo = "";
        CodAlmacen = "";
        DescripcionAlmacen = "";
        StockActual = "0";
        PrevisionCompras = "0";
        PrevisionVentas = "0";
        StockMaximo = "0";
        StockMinimo = "0";
        Localizacion = "";
        StatusMessage = SolvaDor.Shared.I18n.LanguageService.T("Stocks.Status.Nuevo", "Nuevo stock");
        // Called explicitly because fields that were already "0" raise no change and therefore no
        // BajoMinimos notification.
        NotifyStockState();
    }

    public void Edit()
    {
        if (SelectedStock is null)
            return;

        // The copy keeps the pre-edit key even if the form's codes change before Accept.
        _originalStock = SelectedStock.Clone();
        IsNew = false;
        IsEditing = true;
        StatusMessage = SolvaDor.Shared.I18n.LanguageService.T("Stocks.Status.Editando", "Editando stock");
    }

    public async Task AcceptAsync()
    {
        if (!IsEditing)
            return;

        try
        {
            // The codes are trimmed here, and the numeric fields are passed through as text.
            var stock = CrearDesdePantalla();

            if (IsNew)
            {
                await Task.Run(() => _repository.Insertar(stock));
                StatusMessage = SolvaDor.Shared.I18n.LanguageService.T("Stocks.Status.Creado", "Stock creado");
            }
            else
            {
                if (_originalStock is null)
                    throw new InvalidOperationException(SolvaDor.Shared.I18n.LanguageService.T(
                        "Stocks.Error.SinClaveOriginal",
                        "No se ha podido determinar la clave original del stock."));

                await Task.Run(() => _repository.Actualizar(_originalStock.CodAlmacen, _originalStock.CodArticulo, stock));
                StatusMessage = SolvaDor.Shared.I18n.LanguageService.T("Stocks.Status.Actualizado", "Stock actualizado");
            }

            // Reselects by the saved key, matched case-insensitively. When that key is not found,
            // the first row is selected instead.
            await LoadAsync();
            SelectByKey(stock.CodAlmacen, stock.CodArticulo);
        }
        catch (Exception ex)
        {
            // IsEditing stays true after a failure, so the entered values remain for correction
            // and another Accept.
            UserMessageRequested?.Invoke(ex.Message);
        }
    }

    public void Cancel()
    {
        IsEditing = false;
        IsNew = false;

        // After Edit, the original row is selected again by key; in both cases the form reloads the
        // current selection, which New set to null, giving blank fields.
        if (_originalStock is not null)
            SelectByKey(_originalStock.CodAlmacen, _originalStock.CodArticulo);
        // Called directly because SelectByKey may assign the row that is already selected, which
        // would not trigger a reload.
        CargarDesdeSeleccion(SelectedStock);

        StatusMessage = SolvaDor.Shared.I18n.LanguageService.T("Stocks.Status.CambiosCancelados", "Cambios cancelados");
    }

    public async Task DeleteAsync()
    {
        // Deletion is refused while a new or edited row is pending.
        if (IsEditing || SelectedStock is null)
            return;

        try
        {
            await Task.Run(() => _repository.Eliminar(SelectedStock.CodAlmacen, SelectedStock.CodArticulo));
            StatusMessage = SolvaDor.Shared.I18n.LanguageService.T("Stocks.Status.Eliminado", "Stock eliminado");
            // The reload clears the selection and moves it to the first remaining row.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            UserMessageRequested?.Invoke(ex.Message);
        }
    }

    public void First()
    {
        // Like the other navigation methods, this does nothing while editing, so the selection
        // cannot replace unsaved form values.
        if (!IsEditing && Rows.Count > 0)
            SelectedStock = Rows[0];
    }

    public void Last()
    {
        if (!IsEditing && Rows.Count > 0)
            SelectedStock = Rows[^1];
    }

    public void Previous()
    {
        if (IsEditing || SelectedStock is null)
            return;

        // IndexOf gives -1 when the selection is not in the filtered Rows, and then neither
        // Previous nor Next moves.
        int index = Rows.IndexOf(SelectedStock);
        if (index > 0)
            SelectedStock = Rows[index - 1];
    }

    public void Next()
    {
        if (IsEditing || SelectedStock is null)
            return;

        int index = Rows.IndexOf(SelectedStock);
        if (index >= 0 && index < Rows.Count - 1)
            SelectedStock = Rows[index + 1];
    }

    public void SetArticuloDesdeLookup(string codArticulo, string descripcion)
    {
        if (!IsEditing)
            return;

        // Setting the code triggers a repository lookup first. The description supplied by the
        // lookup dialog then overwrites that result.
        CodArticulo = codArticulo;
        DescripcionArticulo = descripcion;
    }

    public void SetAlmacenDesdeLookup(string codAlmacen, string descripcion)
    {
        if (!IsEditing)
            return;

        CodAlmacen = codAlmacen;
        DescripcionAlmacen = descripcion;
    }

    /// <summary>
    /// Both filters must pass. SearchText must be found in the chosen field, while ExtraFilter may
    /// be found in any of the three codes. Example: field CodAlmacen, text "a1", extra "est" keeps
    /// rows whose warehouse contains "A1" and any of whose three fields contains "EST".
    /// </summary>
    private void AplicarFiltroLocal()
    {
        Rows.Clear();

        IEnumerable<StockArticulo> query = _allRows;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            query = query.Where(row =>
                GetField(row, SelectedSearchField)
                    .Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(ExtraFilter))
        {
            query = query.Where(row =>
                row.CodArticulo.Contains(ExtraFilter.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.CodAlmacen.Contains(ExtraFilter.Trim(), StringComparison.OrdinalIgnoreCase) ||
                row.Localizacion.Contains(ExtraFilter.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        foreach (var row in query)
            Rows.Add(row);
    }

    private static string GetField(StockArticulo row, string field)
    {
        // A null field name becomes empty and falls to the default case, CodArticulo.
        return (field ?? string.Empty).ToUpperInvariant() switch
        {
            "CODALMACEN" => row.CodAlmacen,
            "LOCALIZACION" => row.Localizacion,
            _ => row.CodArticulo
        };
    }

    private void CargarDesdeSeleccion(StockArticulo? stock)
    {
        // The suppression flag is not set on this path, so clearing the codes runs the description
        // lookups for empty codes.
        if (stock is null)
        {
            CodArticulo = "";
            DescripcionArticulo = "";
            CodAlmacen = "";
            DescripcionAlmacen = "";
            StockActual = "0";
            StockMinimo = "0";
            PrevisionCompras = "0";
            PrevisionVentas = "0";
            StockMaximo = "0";
            Localizacion = "";
            return;
        }

        _resolviendoDescripcion = true;
        CodArticulo = stock.CodArticulo;
        CodAlmacen = stock.CodAlmacen;
        StockActual = stock.StockActual;
        PrevisionCompras = stock.PrevisionCompras;
        PrevisionVentas = stock.PrevisionVentas;
        StockMaximo = stock.StockMaximo;
        StockMinimo = stock.StockMinimo;
        Localizacion = stock.Localizacion;
        _resolviendoDescripcion = false;
        // The lookups run only after both codes are assigned and the flag is cleared, so each runs
        // once with the final code.
        ResolverArticulo();
        ResolverAlmacen();
        NotifyStockState();
    }

    private StockArticulo CrearDesdePantalla()
    {
        return new StockArticulo
        {
            CodArticulo = CodArticulo?.Trim() ?? string.Empty,
            CodAlmacen = CodAlmacen?.Trim() ?? string.Empty,
            DescripcionArticulo = DescripcionArticulo,
            DescripcionAlmacen = DescripcionAlmacen,
            StockActual = StockActual,
            PrevisionCompras = PrevisionCompras,
            PrevisionVentas = PrevisionVentas,
            StockMaximo = StockMaximo,
            StockMinimo = StockMinimo,
            Localizacion = Localizacion
        };
    }

    private void SelectByKey(string codAlmacen, string codArticulo)
    {
        // Returns null only when Rows is empty.
        SelectedStock = Rows.FirstOrDefault(x =>
            x.CodAlmacen.Equals(codAlmacen, StringComparison.OrdinalIgnoreCase) &&
            x.CodArticulo.Equals(codArticulo, StringComparison.OrdinalIgnoreCase)) ?? Rows.FirstOrDefault();
    }

    private void ResolverArticulo()
    {
        if (_resolviendoDescripcion)
            return;

        // Any exception from the lookup leaves the description empty, so a bad code does not
        // interrupt typing.
        try
        {
            DescripcionArticulo = _repository.ObtenerDescripcionArticulo(CodArticulo);
        }
        catch
        {
            DescripcionArticulo = "";
        }
    }

    private void ResolverAlmacen()
    {
        if (_resolviendoDescripcion)
            return;

        try
        {
            DescripcionAlmacen = _repository.ObtenerDescripcionAlmacen(CodAlmacen);
        }
        catch
        {
            DescripcionAlmacen = "";
        }
    }

    private void NotifyStockState()
    {
        OnPropertyChanged(nameof(BajoMinimos));
        OnPropertyChanged(nameof(BajoMinimosText));
    }

    /// <summary>
    /// Dots are removed as thousands separators and commas become the decimal point. So "1.5" reads
    /// as 15 and "1,5" as 1.5.
    /// </summary>
    private static decimal ToDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        return decimal.TryParse(
            value.Trim().Replace(".", "").Replace(",", "."),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var result)
            ? result
            : 0m;
    }

    /// <summary>
    /// Raises PropertyChanged and returns true only when the value differs, which lets setters run
    /// side effects on real changes.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
