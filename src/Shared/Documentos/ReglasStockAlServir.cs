using SolvaDor.Shared.Articulos;

namespace SolvaDor.Shared.Documentos;

/// <summary>
/// Una línea de un DOCUMENTO DE SALIDA reducida a lo que hace falta para mirarle el stock: qué artículo, de qué
/// almacén, cuánto y —si lleva— en qué talla y color.
/// </summary>
/// <param name="Cantidad">Cuánto consume la línea, del mismo tipo (decimal) que guarda el stock.</param>
public sealed record LineaAServir(string CodArticulo, string CodAlmacen, decimal Cantidad, string CodTalla = "", string CodColor = "");

/// <summary>
/// Si hay stock para cada línea de un documento de salida. Aquí solo se MIRA: el stock no se toca.
/// </summary>
public static class ReglasStockAlServir
{
    /// <summary>La clave de UN artículo+almacén en el stock, sin espacios y en mayúsculas.</summary>
    public static string Clave(string codArticulo, string codAlmacen)
        => ((codArticulo ?? string.Empty).Trim() + "|" + (codAlmacen ?? string.Empty).Trim()).ToUpperInvariant();

    /// <summary>
    /// La clave de UN artículo+almacén con su variante (talla y color).
    /// </summary>
    public static string Clave(string codArticulo, string codAlmacen, string? talla, string? color)
        => Clave(codArticulo, codAlmacen) + "|" + ReglasTallasYColores.ClaveDeVariante(talla, color);

    /// <summary>
    /// Para cada línea, si hay stock para servirla: true o false, o null si no se mira (sin artículo, sin
    /// cantidad o de un artículo que no lleva stock).
    /// </summary>
    /// <param name="stock">Lo que hay, por clave de artículo+almacén (con variante si la lleva).</param>
    /// <param name="articulosSinStock">Los artículos que no llevan stock.</param>
    public static IReadOnlyList<bool?> HayStock(
        IReadOnlyList<LineaAServir> lineas,
        IReadOnlyDictionary<string, decimal> stock,
        ISet<string> articulosSinStock)
    {
        // One result per line, in the same order; lines that are not checked stay null.
        var resultado = new bool?[lineas.Count];
        // Lo que ya van consumiendo las líneas anteriores de la misma clave: dos líneas del mismo artículo no
        // pueden contar cada una con todo lo que hay.
        var yaConsumido = new Dictionary<string, decimal>();

        for (var i = 0; i < lineas.Count; i++)
        {
            var linea = lineas[i];
            var articulo = (linea.CodArticulo ?? string.Empty).Trim();
            // An item code with surrounding spaces is still found in articulosSinStock, but only
            // if the set holds it trimmed and with the same case as the set's comparer.
            if (articulo.Length == 0 || linea.Cantidad <= 0 || articulosSinStock.Contains(articulo))
                continue; // sin artículo, sin cantidad o de un artículo que no lleva stock: no se mira

            // La variante de la línea, si la lleva, va en la clave.
            var clave = ReglasTallasYColores.TieneVariante(linea.CodTalla, linea.CodColor)
                ? Clave(articulo, linea.CodAlmacen, linea.CodTalla, linea.CodColor)
                : Clave(articulo, linea.CodAlmacen);

            // A key not seen before starts at 0.
            yaConsumido.TryGetValue(clave, out var yaVa);
            // Quantities build up in line order, so with 5 in stock and two lines of 3, the first
            // gets true (3≤5) and the second false (6>5).
            yaVa += linea.Cantidad;
            yaConsumido[clave] = yaVa;

            // A key missing from stock counts as 0 available, so any positive quantity gives
            // false.
            stock.TryGetValue(clave, out var hay);
            // Exactly using up the stock still counts as available (≤).
            resultado[i] = yaVa <= hay;
        }

        return resultado;
    }
}
