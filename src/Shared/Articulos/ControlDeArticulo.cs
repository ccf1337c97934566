namespace SolvaDor.Shared.Articulos;

/// <summary>
/// Qué control lleva un artículo: ninguno, lotes, o tallas y colores (las dos cosas
/// no a la vez; ver ReglasTallasYColores.Control).
/// </summary>
public enum ControlDeArticulo
{
    Ninguno,
    Lotes,
    TallasYColores
}
