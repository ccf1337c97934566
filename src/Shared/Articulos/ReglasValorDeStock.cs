using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Articulos;

/// <summary>
/// Una línea de albarán, tal como hace falta para calcular un coste o un precio medio: con sus
/// tres descuentos aparte y su base imponible.
/// </summary>
/// <param name="Cantidad">Lo que aumenta o reduce el stock.</param>
/// <param name="Precio">El precio de la línea: en las compras es el coste, en las ventas es el
/// precio de venta.</param>
/// <param name="BaseImponible">El importe de la línea si viene guardado. Puede faltar o venir a
/// cero; entonces se calcula (<see cref="ReglasValorDeStock.ImporteDeLaLinea"/>).</param>
/// <param name="DeDeposito">Si la línea es de un artículo en depósito: no entra en el coste ni en
/// el precio medio de venta.</param>
public sealed record LineaDeAlbaran(
    decimal Cantidad,
    decimal Precio,
    decimal? BaseImponible,
    decimal Descuento1 = 0,
    decimal Descuento2 = 0,
    decimal Descuento3 = 0,
    bool DeDeposito = false);

/// <summary>
/// El coste y el precio de venta de un artículo calculados.
/// Salen <c>null</c> cuando no hay de dónde sacarlos - <b>no</b> salen a cero.
/// </summary>
public sealed record CosteYVentaCalculados(decimal? CosteMedio, decimal? PrecioMedioVenta);

/// <summary>
/// Las reglas del coste medio y del precio medio de venta, y la del valor del stock que se
/// calcula con ellas.
///
/// <list type="bullet">
///   <item>El importe de una línea no es <c>cantidad × precio</c> a secas: se le restan los
///   descuentos de los tres campos, salvo que la línea traiga su base imponible.</item>
///   <item>Las líneas en depósito no cuentan ni para el coste ni para el precio de venta.</item>
///   <item>Las ventas se miran en los doce meses anteriores al día de la cuenta.</item>
/// </list>
/// </summary>
public static class ReglasValorDeStock
{
    /// <summary>
    /// Los meses hacia atrás en que se miran las ventas.
    /// </summary>
    public const int MesesDeVentas = 12;

    /// <summary>
    /// El valor de lo que hay <b>a precio de coste</b>: la suma de los stocks por el coste del
    /// artículo (<see cref="ElCosteDelArticulo"/>). Sale <c>null</c> cuando no hay stocks o cuando
    /// el coste no es mayor que cero.
    /// </summary>
    public static decimal? Valor(IEnumerable<decimal> stocks, decimal costeMedio, decimal precioCoste)
    {
        // The list is built once because it is read twice, for Count and for Sum.
        var lista = stocks.ToList();

        if (lista.Count == 0) return null;

        // If the average cost is not above zero, the item's own cost is used. If that is also zero
        // or less, the result is null, not 0.
        var coste = ElCosteDelArticulo(costeMedio, precioCoste);

        // Example: stocks 3 and 2 at cost 4 give 20. Negative stocks are included and lower the
        // sum.
        return coste <= 0 ? null : lista.Sum() * coste;
    }

    /// <summary>
    /// El coste que se coge para el artículo: el medio cuando es mayor que cero y el del propio
    /// artículo cuando no.
    /// </summary>
    public static decimal ElCosteDelArticulo(decimal? costeMedio, decimal precioCoste) =>
        costeMedio is > 0 ? costeMedio.Value : precioCoste;

    /// <summary>
    /// El importe de una línea: cantidad por precio, restados los tres descuentos de la línea.
    ///
    /// <para>
    /// Si la línea trae <c>BaseImponible</c>, manda esa; pero una base a cero no se da por buena
    /// cuando el importe calculado no es cero.
    /// </para>
    /// </summary>
    public static decimal ImporteDeLaLinea(LineaDeAlbaran linea)
    {
        // The discounts multiply in chain; they are not added. 10% and 10% leave 81%, not 80%.
        // Example: 2 × 50 with 10 and 10 gives 81.
        var acumulado = linea.Cantidad
                      * linea.Precio
                      * (1 - linea.Descuento1 / 100)
                      * (1 - linea.Descuento2 / 100)
                      * (1 - linea.Descuento3 / 100);

        // A stored base wins whenever it is non-zero, negative included. A zero base is kept only
        // when the computed amount is also zero.
        return linea.BaseImponible is { } total && (total != 0 || acumulado == 0) ? total : acumulado;
    }

    /// <summary>
    /// El coste medio por compras: <c>Σ(importe de la línea) / Σ(cantidad)</c> de las líneas de
    /// compra con cantidad positiva que no son de depósito.
    ///
    /// <para>
    /// Sale <c>null</c> cuando no hay compras o la cantidad suma cero.
    /// </para>
    /// </summary>
    public static decimal? CosteMedioPonderado(IEnumerable<LineaDeAlbaran>? compras)
    {
        // Only positive quantities count, so returns never lower the purchase cost.
        var lista = (compras ?? Enumerable.Empty<LineaDeAlbaran>())
            .Where(l => l.Cantidad > 0 && !l.DeDeposito)
            .ToList();

        var cantidad = lista.Sum(l => l.Cantidad);

        // Example: 10 units at 5 and 30 at 6 give (50 + 180) / 40 = 5.75.
        return cantidad > 0 ? lista.Sum(ImporteDeLaLinea) / cantidad : null;
    }

    /// <summary>
    /// El precio medio de venta: <c>Σ(importe de la línea) / Σ(cantidad)</c> de las líneas de
    /// venta que no son de depósito. Sale <c>null</c> cuando la cantidad no suma más que cero.
    /// </summary>
    public static decimal? PrecioMedioDeVenta(IEnumerable<LineaDeAlbaran>? ventas)
    {
        // Negative lines (returns) are kept and net against sales. If the net quantity is zero or
        // less, the result is null.
        var lista = (ventas ?? Enumerable.Empty<LineaDeAlbaran>()).Where(l => !l.DeDeposito).ToList();

        var cantidad = lista.Sum(l => l.Cantidad);

        return cantidad > 0 ? lista.Sum(ImporteDeLaLinea) / cantidad : null;
    }

    /// <summary>
    /// Desde qué fecha entran las ventas en la cuenta: el día siguiente a <c>hoy menos doce
    /// meses</c>, sin hora.
    /// </summary>
    public static DateTime DesdeCuandoSeMiranLasVentas(DateTime hoy) =>
        hoy.Date.AddMonths(-MesesDeVentas).AddDays(1);
}
