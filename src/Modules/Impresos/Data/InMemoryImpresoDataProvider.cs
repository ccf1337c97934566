/*
 * Holds rows per group name in memory and returns them by group, ignoring the definition,
 * parameters and current rows passed to GetRows. Groups are registered through chained AddGroup
 * calls before any reading.
 */
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Data;

public sealed class InMemoryImpresoDataProvider : IImpresoDataProvider
{
    /// <summary>
    /// Keys compare case-insensitively, so "cos" and "COS" name the same group, and a repeated
    /// AddGroup replaces the earlier rows.
    /// </summary>
    private readonly Dictionary<string, List<IReadOnlyDictionary<string, object?>>> _groups =
        new(StringComparer.OrdinalIgnoreCase);

    public InMemoryImpresoDataProvider AddGroup(string groupName,
                                                IEnumerable<IReadOnlyDictionary<string, object?>> rows)
    {
        _groups[groupName] = rows.ToList();
        return this;
    }

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows(
        LegacyImpresoDefinition definition,
        LegacyGroup group,
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // An unregistered group yields an empty array, never null.
        return _groups.TryGetValue(group.Name, out var rows) ? rows : Array.Empty<IReadOnlyDictionary<string, object?>>();
    }
}
