/*
 * Pairs a ControlDeArticulo value with the display text that ToString returns.
 */
using SolvaDor.Shared.Articulos;

namespace SolvaDor.Modules.Articulos.ViewModels;

public sealed record OpcionControlArticulo(ControlDeArticulo Control, string Texto)
{
    public override string ToString() => Texto;
}
