/*
 * Wraps a DataRowView so fields are read and written by name. DBNull is mapped to null on read and
 * back on write, and names the table lacks are ignored.
 */
using System.Data;

namespace SolvaDor.Modules.Tablas.Generic.Models;

public sealed class GenericTableRow
{
    public GenericTableRow(DataRowView source)
    {
        Source = source;
    }

    public DataRowView Source { get; }

    /// <summary>
    /// A blank or unknown field name reads as null, and writes to it are silently dropped, so a
    /// misspelt field name never throws.
    /// </summary>
    public object? this[string fieldName]
    {
        get
        {
            if (string.IsNullOrWhiteSpace(fieldName))
                return null;

            if (!Source.Row.Table.Columns.Contains(fieldName))
                return null;

            var value = Source.Row[fieldName];
            return value == DBNull.Value ? null : value;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(fieldName))
                return;

            if (!Source.Row.Table.Columns.Contains(fieldName))
                return;

            Source.Row[fieldName] = NormalizeValue(value);
        }
    }

    public string GetString(string fieldName) => this[fieldName]?.ToString() ?? string.Empty;

    /// <summary>
    /// Null and whitespace-only strings are both stored as DBNull, so a cleared text cell becomes a
    /// database null rather than an empty string.
    /// </summary>
    private static object NormalizeValue(object? value)
    {
        if (value is null)
            return DBNull.Value;

        if (value is string s && string.IsNullOrWhiteSpace(s))
            return DBNull.Value;

        return value;
    }
}
