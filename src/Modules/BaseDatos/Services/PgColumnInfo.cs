/*
 * Describes one table column with text flags and derives whether it is a key and whether a grid
 * may edit it.
 */
namespace SolvaDor.Modules.BaseDatos.Services;

public sealed record PgColumnInfo(
    int Position,
    string Name,
    string Type,
    string Nullable,
    string Identity,
    string PrimaryKey,
    string Generated,
    string DefaultValue)
{
    /// <summary>
    /// Case-insensitive comparison, so "yes" also counts; any other text is false.
    /// </summary>
    public bool IsPrimaryKey =>
        string.Equals(PrimaryKey, "YES", StringComparison.OrdinalIgnoreCase);

    /// <summary>Columna generada — no se edita en UPDATE.</summary>
    public bool IsGenerated =>
        !string.Equals(Generated, "NEVER", StringComparison.OrdinalIgnoreCase);

    public bool IsBinary =>
        Type.StartsWith("bytea", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A column is editable only if it is neither generated nor bytea.
    /// </summary>
    public bool CanEdit => !IsGenerated && !IsBinary;
}
