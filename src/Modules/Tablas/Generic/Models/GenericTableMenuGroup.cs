/*
 * Describes a menu group of generic tables, with its header resource key, display text and sort
 * position.
 */
namespace SolvaDor.Modules.Tablas.Generic.Models;

public sealed class GenericTableMenuGroup
{
    public string Key { get; set; } = string.Empty;
    public string HeaderKey { get; set; } = string.Empty;
    public string DisplayText { get; set; } = string.Empty;
    public int Order { get; set; }
}
