using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Data;

/// <summary>
/// De dónde saca el motor de impresos las filas de cada grupo.
/// </summary>
public interface IImpresoDataProvider
{
    IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows(
        LegacyImpresoDefinition definition,
        LegacyGroup group,
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows);
}
