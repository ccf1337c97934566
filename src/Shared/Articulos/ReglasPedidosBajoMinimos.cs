namespace SolvaDor.Shared.Articulos;

/// <summary>
/// La regla que decide si hay que reponer un artículo y cuánto.
///
/// Recibe los números en vez de ir a buscarlos y devuelve los números en vez de guardarlos: así la
/// misma función vale para la comprobación de un solo artículo y para la de todo el fichero, y se
/// puede probar sin base de datos delante.
///
/// Al calcular la cantidad, la previsión de compras se <b>resta</b> y la previsión de ventas se
/// <b>suma</b>.
/// </summary>
public static class ReglasPedidosBajoMinimos
{
    /// <summary>
    /// El artículo ha bajado de su existencia mínima. <b>Estrictamente</b>: se usa <c>&lt;</c>.
    /// </summary>
    public static bool EstaBajoMinimos(decimal stockActual, decimal stockMinimo) =>
        stockActual < stockMinimo;

    /// <summary>
    /// Cuánto hay que pedir para reponer al máximo.
    /// Es 0 cuando el artículo no está bajo mínimos o cuando lo previsto ya lo cubre.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Si el stock máximo no está indicado se usa el mínimo. Los decimales se dejan como están,
    /// no se redondea; pero nunca se pide menos de una unidad.
    /// </para>
    /// </remarks>
    public static decimal CantidadAPedir(
        decimal stockActual, decimal stockMinimo, decimal stockMaximo,
        decimal previsionCompras, decimal previsionVentas)
    {
        // If stock is not strictly below the minimum, the answer is 0 before forecasts are looked
        // at, even if forecast sales would empty the shelf.
        if (!EstaBajoMinimos(stockActual, stockMinimo)) return 0;

        // A zero or negative maximum falls back to the minimum, so the order fills up to the
        // minimum.
        var maximo = stockMaximo > 0 ? stockMaximo : stockMinimo;

        // La previsión de compras resta y la de ventas suma.
        var pedir = maximo - stockActual - previsionCompras + previsionVentas;

        // Example: max 20, stock 5, purchases 10, sales 3 gives 8. With purchases 20 it gives -2,
        // so 0. A result of 0.4 becomes 1.
        if (pedir <= 0) return 0;

        // Nunca se pide menos de una unidad.
        return pedir < 1 ? 1 : pedir;
    }

    /// <summary>
    /// El artículo está bajo de mínimos, pero lo previsto lo cubre: no hay nada que pedir
    /// todavía.
    /// </summary>
    public static bool YaCubiertoPorLoPedido(
        decimal stockActual, decimal stockMinimo, decimal stockMaximo,
        decimal previsionCompras, decimal previsionVentas) =>
        EstaBajoMinimos(stockActual, stockMinimo) &&
        CantidadAPedir(stockActual, stockMinimo, stockMaximo, previsionCompras, previsionVentas) == 0m;
}
