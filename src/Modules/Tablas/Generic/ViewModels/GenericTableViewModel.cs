/*
 * Backs a generic table editor. InitializeAsync asks the repository for the column list, fills
 * Columns and SearchFields (visible columns only), picks a search field and calls LoadAsync.
 * LoadAsync rebuilds Rows and GridRows and clears all editing state. NewAsync and EditAsync enter
 * editing mode through _editingRow, _isNewRow and IsEditing, and AcceptAsync or CancelAsync leave
 * it, usually by reloading. While editing, the navigation commands are blocked. For the table
 * named Ivas, loading and saving also run the RecargoDeEquivalencia checks and put any warning in
 * StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Tablas.Generic.Models;
using SolvaDor.Modules.Tablas.Generic.Services;

namespace SolvaDor.Modules.Tablas.Generic.ViewModels;

public partial class GenericTableViewModel : ObservableObject
{
    private readonly GenericTableRepository _repository;
    private readonly Func<string, string> _t;
    /// <summary>
    /// Key cell values read by CaptureKeys when EditAsync starts. Because they are a separate
    /// snapshot, later edits to key cells do not change them, and UpdateAsync receives them next to
    /// the edited values.
    /// </summary>
    private Dictionary<string, object?> _originalKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The row being created or edited. It is null outside editing mode, and LoadAsync sets it back
    /// to null.
    /// </summary>
    private GenericTableRow? _editingRow;
    /// <summary>
    /// True only between NewAsync and the next LoadAsync. EditAsync refuses to start while it is
    /// set.
    /// </summary>
    private bool _isNewRow;

    [ObservableProperty]
    private DataView? rows;

    [ObservableProperty]
    private DataRowView? selectedRow;

    [ObservableProperty]
    private GenericTableRow? selectedGridRow;

    [ObservableProperty]
    private string? selectedSearchField;

    [ObservableProperty]
    private string? searchText;

    [ObservableProperty]
    private string? extraFilter;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private bool isEditing;

    [ObservableProperty]
    private string? statusMessage;

    /// <summary>
    /// Raised by ShowUserMessage after StatusMessage has been set, so subscribers see the same text
    /// in both places.
    /// </summary>
    public event Action<string>? UserMessageRequested;

    public GenericTableDefinition Definition { get; }
    public ObservableCollection<GenericTableColumnDefinition> Columns { get; } = new();
    public ObservableCollection<string> SearchFields { get; } = new();
    public ObservableCollection<GenericTableRow> GridRows { get; } = new();

    public GenericTableViewModel(GenericTableDefinition definition, GenericTableRepository repository, Func<string, string> translate)
    {
        Definition = definition;
        _repository = repository;
        _t = translate;
        // Sets the backing field directly, so no PropertyChanged notification is raised during
        // construction.
        title = TranslateOrText(definition.TitleKey, definition.DisplayText);
    }

    public async Task InitializeAsync()
    {
        Columns.Clear();
        SearchFields.Clear();
        var columns = await _repository.DiscoverColumnsAsync(Definition);
        foreach (var column in columns)
        {
            Columns.Add(column);
            if (column.IsVisible)
            {
                SearchFields.Add(column.FieldName);
            }
        }

        // The definition's default search field is used only if it is among the visible columns.
        // Otherwise the first visible field is used, or null when there are no visible columns.
        SelectedSearchField = !string.IsNullOrWhiteSpace(Definition.DefaultSearchField) && SearchFields.Contains(Definition.DefaultSearchField)
            ? Definition.DefaultSearchField
            : SearchFields.FirstOrDefault();

        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Passes the current search field, text and extra filter to the repository, then rebuilds
        // everything from the returned table's DefaultView.
        var table = await _repository.LoadAsync(Definition, Columns.ToList(), SelectedSearchField, SearchText, ExtraFilter);
        Rows = table.DefaultView;
        GridRows.Clear();
        foreach (DataRowView view in Rows)
        {
            GridRows.Add(new GenericTableRow(view));
        }

        // Selects the first row, or nothing when the result is empty. Resetting the editing fields
        // below discards any pending new or edited row.
        SelectedGridRow = GridRows.Count > 0 ? GridRows[0] : null;
        IsEditing = false;
        _editingRow = null;
        _isNewRow = false;

        // Si la tabla de Ivas tiene desajustes, avisa nada más abrirla:
        // admin se entera sin tener que mirar fila a fila.
        RepasarLaTablaDeIvas();
    }

    private void RepasarLaTablaDeIvas()
    {
        try
        {
            // Runs only for the table named Ivas. The name is trimmed and compared without regard
            // to case.
            if (!EsLaTablaDeIvas()) return;

            var aviso = SolvaDor.Shared.Fiscal.RecargoDeEquivalencia.ResumenDelRepaso(
                SolvaDor.Shared.Fiscal.RecargoDeEquivalencia.RepasarLaTabla(LeerFilasDeIva()));

            // An empty summary means nothing is out of line, and in that case the current
            // StatusMessage is left untouched.
            if (aviso.Length > 0)
            {
                StatusMessage = aviso;
            }
        }
        catch (Exception)
        {
            // El aviso es un extra: si algo falla, que al menos la tabla se abra.
        }
    }

    /// <summary>
    /// Returns "" when the table is not Ivas, when the rate or surcharge cannot be found or parsed,
    /// or on any exception. A non-empty result is a warning for the row just saved.
    /// </summary>
    private string AvisoDeLaFilaDeIvaGuardada(Dictionary<string, object?> values)
    {
        try
        {
            if (!EsLaTablaDeIvas()) return "";

            // Candidate field names are tried in order, and the first one present decides the
            // result.
            if (!ValorDecimal(values, out var iva, "Iva", "PorcentajeIva", "TipoIva")) return "";
            if (!ValorDecimal(values, out var recargo, "Recargo", "RecargoEquivalencia", "RE")) return "";

            var codigo = ValorTexto(values, "CodIva", "Codigo", "Cod");

            return SolvaDor.Shared.Fiscal.RecargoDeEquivalencia.AvisoDeLaFila(codigo, iva, recargo);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Example: values has no "Iva" but has "PorcentajeIva" = 10, so valor becomes 10 and the
    /// method returns true. A null or DBNull value counts as 0 and is a success. If the first name
    /// found fails both parses, later names are not tried.
    /// </summary>
    private static bool ValorDecimal(Dictionary<string, object?> values, out decimal valor, params string[] nombres)
    {
        valor = 0m;
        foreach (var nombre in nombres)
        {
            if (!values.TryGetValue(nombre, out var raw)) continue;
            if (raw is null || raw is DBNull)
            {
                valor = 0m;
                return true;
            }
            // Parses with the current culture first, then falls back to the invariant culture.
            if (decimal.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.CurrentCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out valor))
            {
                return true;
            }
            if (decimal.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor))
            {
                return true;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Takes the first candidate name that is present. A null or DBNull value gives "", and any
    /// other value becomes trimmed text. If no name is present, the result is "".
    /// </summary>
    private static string ValorTexto(Dictionary<string, object?> values, params string[] nombres)
    {
        foreach (var nombre in nombres)
        {
            if (!values.TryGetValue(nombre, out var raw)) continue;
            if (raw is null || raw is DBNull) return "";
            return (Convert.ToString(raw, System.Globalization.CultureInfo.CurrentCulture) ?? "").Trim();
        }
        return "";
    }

    private bool EsLaTablaDeIvas()
    {
        return string.Equals(Definition.TableName?.Trim(), "Ivas", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rows without a parsable rate or surcharge are skipped, so one bad row does not stop the
    /// check for the others.
    /// </summary>
    private List<(string Codigo, decimal Iva, decimal Recargo)> LeerFilasDeIva()
    {
        var filas = new List<(string, decimal, decimal)>();
        foreach (var row in GridRows)
        {
            var fila = row.Source.Row;
            if (!TryDecimal(fila, out var iva, "Iva", "PorcentajeIva", "TipoIva")) continue;
            if (!TryDecimal(fila, out var recargo, "Recargo", "RecargoEquivalencia", "RE")) continue;
            var codigo = Texto(fila, "CodIva", "Codigo", "Cod");
            filas.Add((codigo, iva, recargo));
        }
        return filas;
    }

    /// <summary>
    /// Same rules as ValorDecimal, except the name is looked up in the DataTable's columns rather
    /// than in a dictionary.
    /// </summary>
    private static bool TryDecimal(DataRow fila, out decimal valor, params string[] nombres)
    {
        valor = 0m;
        foreach (var nombre in nombres)
        {
            if (fila.Table.Columns.Contains(nombre))
            {
                var raw = fila[nombre];
                if (raw is null or DBNull) { valor = 0m; return true; }
                if (decimal.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.CurrentCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out valor)) return true;
                if (decimal.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor)) return true;
                return false;
            }
        }
        return false;
    }

    private static string Texto(DataRow fila, params string[] nombres)
    {
        foreach (var nombre in nombres)
        {
            if (fila.Table.Columns.Contains(nombre))
            {
                var raw = fila[nombre];
                if (raw is null or DBNull) return "";
                return (Convert.ToString(raw, System.Globalization.CultureInfo.CurrentCulture) ?? "").Trim();
            }
        }
        return "";
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    public void First()
    {
        // Navigation is ignored while editing so the selection cannot move away from the row under
        // edit.
        if (GridRows.Count == 0 || IsEditing) return;
        SelectedGridRow = GridRows[0];
    }

    [RelayCommand]
    public void Last()
    {
        if (GridRows.Count == 0 || IsEditing) return;
        SelectedGridRow = GridRows[^1];
    }

    [RelayCommand]
    public void Previous()
    {
        // If the selected row is no longer in GridRows, IndexOf gives -1 and no move happens.
        if (SelectedGridRow is null || IsEditing) return;
        var index = GridRows.IndexOf(SelectedGridRow);
        if (index > 0)
        {
            SelectedGridRow = GridRows[index - 1];
        }
    }

    [RelayCommand]
    public void Next()
    {
        if (SelectedGridRow is null || IsEditing) return;
        var index = GridRows.IndexOf(SelectedGridRow);
        if (index >= 0 && index < GridRows.Count - 1)
        {
            SelectedGridRow = GridRows[index + 1];
        }
    }

    [RelayCommand]
    public Task NewAsync()
    {
        // Does nothing if inserts are not allowed or no load has filled Rows yet.
        if (!Definition.AllowInsert || Rows is null) return Task.CompletedTask;

        // AddNew creates a pending row on the view. Each visible column that is not auto-increment
        // is set to DBNull, which clears any default value the column would otherwise supply.
        var view = Rows.AddNew();
        foreach (var column in Columns.Where(x => x.IsVisible && !x.IsAutoIncrement))
        {
            if (view.Row.Table.Columns.Contains(column.FieldName))
            {
                view.Row[column.FieldName] = DBNull.Value;
            }
        }

        var row = new GenericTableRow(view);
        GridRows.Add(row);
        SelectedGridRow = row;
        _editingRow = row;
        _isNewRow = true;
        IsEditing = true;
        StatusMessage = "Nuevo registro";
        return Task.CompletedTask;
    }

    [RelayCommand]
    public Task EditAsync()
    {
        // Refused while a new row is pending.
        if (!Definition.AllowEdit || SelectedGridRow is null || _isNewRow) return Task.CompletedTask;
        _editingRow = SelectedGridRow;
        _isNewRow = false;
        _originalKeys = CaptureKeys(SelectedGridRow);
        IsEditing = true;
        StatusMessage = "Editando registro";
        return Task.CompletedTask;
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        // Deletion is blocked during editing. The key values come from the selected row, and the
        // list is reloaded after the repository call.
        if (!Definition.AllowDelete || SelectedGridRow is null || IsEditing) return;
        var keys = CaptureKeys(SelectedGridRow);
        await _repository.DeleteAsync(Definition, Columns.ToList(), keys);
        StatusMessage = "Registro eliminado";
        await LoadAsync();
    }

    [RelayCommand]
    public async Task AcceptAsync()
    {
        if (!IsEditing || _editingRow is null) return;

        try
        {
            // Commits the cell edits into the DataRow so that CaptureValues reads the edited
            // values. Only visible columns are captured.
            _editingRow.Source.EndEdit();
            var values = CaptureValues(_editingRow);

            if (_isNewRow)
            {
                // Clave duplicada: mensaje claro antes de intentar el alta.
                if (await _repository.ExistsByKeysAsync(Definition, Columns.ToList(), values))
                {
                    var aviso = $"No se puede dar de alta. Ya existe un registro en {Definition.DisplayText} con {BuildKeyText(values)}.";
                    ShowUserMessage(aviso);
                    await LoadAsync();
                    return;
                }

                await _repository.InsertAsync(Definition, Columns.ToList(), values);
                StatusMessage = "Registro creado";
            }
            else
            {
                await _repository.UpdateAsync(Definition, Columns.ToList(), _originalKeys, values);
                StatusMessage = "Registro actualizado";
            }

            // Guardado bien, pero el Recargo no cuadra: avisa en el
            // momento, antes de que se vaya a una venta o compra.
            var avisoFila = AvisoDeLaFilaDeIvaGuardada(values);

            await LoadAsync();

            if (avisoFila.Length > 0)
            {
                StatusMessage = "Guardado, pero ojo: " + avisoFila;
            }
        }
        catch (DbException ex) when (LooksLikeDuplicateException(ex))
        {
            var aviso = $"No se puede guardar. Ya existe un registro en {Definition.DisplayText} con {BuildKeyText(CaptureValues(_editingRow))}.";
            ShowUserMessage(aviso);
            await LoadAsync();
        }
        catch (ConstraintException)
        {
            var aviso = $"No se puede guardar. Ya existe un registro en {Definition.DisplayText} con {BuildKeyText(CaptureValues(_editingRow))}.";
            ShowUserMessage(aviso);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowUserMessage("No se ha podido guardar el registro. " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task CancelAsync()
    {
        if (!IsEditing || _editingRow is null) return;
        try
        {
            // Any failure from CancelEdit is swallowed, because the reload below discards the row
            // either way.
            _editingRow.Source.CancelEdit();
        }
        catch
        {
            // Hay filas nuevas que no admiten CancelEdit; al recargar se descartan.
        }
        StatusMessage = "Cambios cancelados";
        await LoadAsync();
    }

    [RelayCommand]
    public void Print()
    {
        StatusMessage = "Imprimir pendiente de enlazar con el visor de listados";
    }

    private void ShowUserMessage(string message)
    {
        // Status is set before the event fires, so handlers already see the new text.
        StatusMessage = message;
        UserMessageRequested?.Invoke(message);
    }

    /// <summary>
    /// Builds one "header = value" pair per key column, joined by commas. Example: key column
    /// CodIva with no translation for its header and value 3 gives "CodIva = 3". A blank value
    /// shows as "(vacío)", and having no key columns gives "la misma clave".
    /// </summary>
    private string BuildKeyText(IDictionary<string, object?> values)
    {
        var keys = Columns.Where(x => x.IsKey).ToList();
        if (keys.Count == 0) return "la misma clave";

        var parts = keys.Select(k =>
        {
            values.TryGetValue(k.FieldName, out var raw);
            var text = raw?.ToString();
            if (string.IsNullOrWhiteSpace(text)) text = "(vacío)";
            return $"{TranslateOrText(k.HeaderKey, k.FieldName)} = {text}";
        });

        return string.Join(", ", parts);
    }

    private static bool LooksLikeDuplicateException(DbException ex)
    {
        // The lowercased message is matched against a fixed list of substrings, and any single hit
        // counts as a duplicate.
        var message = (ex.Message ?? string.Empty).ToLowerInvariant();
        return message.Contains("duplicate") || message.Contains("duplicad")
            || message.Contains("unique") || message.Contains("únic")
            || message.Contains("unica") || message.Contains("clave")
            || message.Contains("key") || message.Contains("3022")
            || message.Contains("2601") || message.Contains("2627");
    }

    private Dictionary<string, object?> CaptureKeys(GenericTableRow row)
    {
        // Builds a new dictionary from the key columns' current cell values, using field names
        // compared without regard to case.
        return Columns
            .Where(x => x.IsKey)
            .ToDictionary(x => x.FieldName, x => row[x.FieldName], StringComparer.OrdinalIgnoreCase);
    }

    private Dictionary<string, object?> CaptureValues(GenericTableRow row)
    {
        // Like CaptureKeys, but over the visible columns. Both the repository calls and the Ivas
        // warning receive this dictionary.
        return Columns
            .Where(x => x.IsVisible)
            .ToDictionary(x => x.FieldName, x => row[x.FieldName], StringComparer.OrdinalIgnoreCase);
    }

    private string TranslateOrText(string key, string fallback)
    {
        try
        {
            var text = _t(key);
            // A blank translation, or one equal to the key itself, is treated as missing and the
            // fallback is used. Any exception from the translator also falls back.
            return string.IsNullOrWhiteSpace(text) || text == key ? fallback : text;
        }
        catch
        {
            return fallback;
        }
    }

    partial void OnSelectedGridRowChanged(GenericTableRow? value)
    {
        // Keeps SelectedRow in step with the grid selection, and sets it to null when the
        // selection is cleared.
        SelectedRow = value?.Source;
    }
}
