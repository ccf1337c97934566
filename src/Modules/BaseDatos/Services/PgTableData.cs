using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolvaDor.Modules.BaseDatos.Services;

/// <summary>Fila editable en el DataGrid (célula a célula).</summary>
public sealed class PgDataRow : INotifyPropertyChanged
{
    private readonly string[] _originalValues;

    /// <summary>
    /// The row keeps the caller's array as Values, so edits to it show in the grid, while the clone
    /// stays as the baseline for HasChanged.
    /// </summary>
    public PgDataRow(string[] values)
    {
        Values = values;
        _originalValues = (string[])values.Clone();
    }

    public string[] Values { get; }

    public string GetOriginalValue(int index) => _originalValues[index];

    public bool HasChanged(int index) =>
        !string.Equals(Values[index], _originalValues[index], StringComparison.Ordinal);

    /// <summary>
    /// Tras guardar en BD: las células pasan a ser el valor original (fondo normal).
    /// </summary>
    public void Accept(int index)
    {
        // The change is not raised as an event, so the grid only shows the normal background again
        // after it refreshes.
        _originalValues[index] = Values[index];
    }

    /// <summary>
    /// Deshacer solo esa célula — no borra los datos al resto de la tabla.
    /// </summary>
    public void Revert(int index)
    {
        Values[index] = _originalValues[index];
        // The event names the whole Values array, because a single cell has no property of its
        // own.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed record PgTableData(
    IReadOnlyList<string> Columns,
    IReadOnlyList<PgDataRow> Rows,
    long TotalRows);
