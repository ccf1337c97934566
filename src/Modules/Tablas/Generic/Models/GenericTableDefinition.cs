/*
 * Describes one generic table: its registry key, menu group, title and display text, database
 * table name, default search field, insert, edit and delete permissions, and its columns.
 */
namespace SolvaDor.Modules.Tablas.Generic.Models;

public sealed class GenericTableDefinition
{
    public string Key { get; set; } = string.Empty;
    public string GroupKey { get; set; } = string.Empty;
    public string TitleKey { get; set; } = string.Empty;
    public string DisplayText { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string DefaultSearchField { get; set; } = string.Empty;
    public bool AutoDiscoverColumns { get; set; } = true;
    public bool AllowInsert { get; set; } = true;
    public bool AllowEdit { get; set; } = true;
    public bool AllowDelete { get; set; } = true;

    public IReadOnlyList<GenericTableColumnDefinition> Columns { get; set; }
        = Array.Empty<GenericTableColumnDefinition>();

    /// <summary>
    /// Recomputed as a new list on every access. It is empty when Columns is empty or no column is
    /// flagged IsKey.
    /// </summary>
    public IReadOnlyList<GenericTableColumnDefinition> KeyColumns
        => Columns.Where(x => x.IsKey).ToList();
}
