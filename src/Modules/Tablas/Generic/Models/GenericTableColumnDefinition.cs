/*
 * Describes one generic-table column: the field, header resource key, width, key, visibility and
 * edit flags, data type, and an optional lookup into another table.
 */
namespace SolvaDor.Modules.Tablas.Generic.Models;

public sealed record GenericTableColumnDefinition
{
    public string FieldName { get; set; } = string.Empty;
    public string HeaderKey { get; set; } = string.Empty;
    public int Width { get; set; } = 140;
    public bool IsKey { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsReadOnly { get; set; }
    public bool IsAutoIncrement { get; set; }
    public bool IsRequired { get; set; }
    public string? DataTypeName { get; set; }
    public string? LookupTableKey { get; set; }
    public string? LookupValueField { get; set; }
    public string? LookupDisplayField { get; set; }

    /// <summary>
    /// Sets only the name, header, width and key flag. A null header becomes "Tables.Fields." plus
    /// the field name, so Col("Pais") gets the header "Tables.Fields.Pais".
    /// </summary>
    public static GenericTableColumnDefinition Col(string fieldName, string? headerKey = null, int width = 140, bool key = false)
        => new()
        {
            FieldName = fieldName,
            HeaderKey = headerKey ?? "Tables.Fields." + fieldName,
            Width = width,
            IsKey = key
        };
}
