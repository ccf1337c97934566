using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Articulos;

/// <summary>
/// Qué lote se gasta cuando una venta cruza dos o más lotes.
/// </summary>
public static class ReglasLotes
{
    /// <summary>
    /// <para>
    /// Ordena los lotes de un artículo <b>en el orden en que se gastan</b>, que es lo que hay
    /// que pintarle al cajero cuando la venta cruza lotes.
    /// </para>
    /// <para>
    /// Orden: <b>primero el que caduca antes</b> (FEFO), la regla habitual para todo lo que
    /// tiene fecha de caducidad.
    /// </para>
    /// <para>
    /// En el desempate gana <b>el más viejo de entrada</b>, y si la entrada es la misma gana
    /// <b>el de número de lote menor</b> - dos criterios para no depender nunca del orden en que
    /// la base de datos devuelva el resultado.
    /// </para>
    /// <para>
    /// Y los que no tienen caducidad van el último: quedan para cuando ya no queda nada de lo
    /// que caduca.
    /// </para>
    /// </summary>
    public static IReadOnlyList<LoteDisponible> EnOrdenDeVenta(IEnumerable<LoteDisponible> lotes) =>
        lotes.OrderBy(l => l.Caducidad ?? DateTime.MaxValue)
             .ThenBy(l => l.Entrada ?? DateTime.MaxValue)
             .ThenBy(l => l.Lote, StringComparer.OrdinalIgnoreCase)
             .ToList();

    /// <summary>
    /// Reparte <paramref name="cantidad"/> en cuantos lotes haga falta, <b>en el orden en que se
    /// gastan</b>. Empieza por <paramref name="elegido"/> si lo hay y sigue el orden de venta;
    /// cada lote se recorta a lo que tiene. Lo que quede de cantidad sin sitio va sin lote.
    /// </summary>
    public static IReadOnlyList<TrozoDeLote> Repartir(
        decimal cantidad, IEnumerable<LoteDisponible> lotes, string? elegido = null)
    {
        // A null chosen batch counts as none, and trimming means a chosen batch of only spaces
        // also counts as none.
        var suyo = (elegido ?? "").Trim();

        // Cantidad cero o negativa (una devolución): no se reparte entre lotes, va a uno solo.
        if (cantidad <= 0) return [new TrozoDeLote(suyo, cantidad)];

        // Batches with zero or negative stock are dropped before ordering, so they never get a
        // share, not even when the cashier chose one of them.
        var orden = EnOrdenDeVenta(lotes.Where(l => l.Cantidad > 0)).ToList();

        // The match ignores case, like the lot tie-break in EnOrdenDeVenta. Only the typed name is
        // trimmed; stored names are compared as they are.
        var primero = orden.FirstOrDefault(l => string.Equals(l.Lote, suyo, StringComparison.OrdinalIgnoreCase));

        // Un lote elegido que no está entre los disponibles se queda como lo ha escrito el
        // cajero, con toda la cantidad.
        if (suyo.Length > 0 && primero is null)
            return [new TrozoDeLote(suyo, cantidad)];

        // Moving the chosen batch to the front leaves the others in selling order. Only the first
        // chunk can break the FEFO order.
        if (primero is not null)
        {
            orden.Remove(primero);
            orden.Insert(0, primero);
        }

        var trozos = new List<TrozoDeLote>();
        var falta = cantidad;

        // Example: selling 10 from A=4, B=3 and C=8, in that order, gives A 4, B 3 and C 3; D is
        // never reached.
        foreach (var lote in orden)
        {
            if (falta <= 0) break;
            var queda = Math.Min(falta, lote.Cantidad);
            trozos.Add(new TrozoDeLote(lote.Lote, queda));
            falta -= queda;
        }

        // Lo que no cabe en ningún lote (las existencias son menores que la venta) va sin lote.
        if (falta > 0)
            trozos.Add(new TrozoDeLote("", falta));

        // The chunks always add up to cantidad, because any leftover goes in the chunk with no
        // batch.
        return trozos;
    }

    /// <summary>
    /// ¿Caducado? <b>Caduca un día después</b>, no el mismo día en que pone: el último día de
    /// plazo todavía se puede vender.
    /// </summary>
    public static bool EstaCaducado(DateTime? caducidad, DateTime hoy) =>
        caducidad.HasValue && caducidad.Value.Date < hoy.Date;
}
