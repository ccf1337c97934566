/*
 * Picks the first non-blank ORDER BY text among a group's orders, trimmed, or null when there is
 * none.
 */
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Engine;

public static class OrdenacionPorDefecto
{
    public static string? Clausula(LegacyGroup grupo)
        => grupo.Orders
            .Select(o => o.OrderBy?.Trim())
            .FirstOrDefault(texto => !string.IsNullOrWhiteSpace(texto));
}
