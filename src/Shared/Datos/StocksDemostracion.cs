using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Datos
{
    /// <summary>Existencias de un artículo en un almacén.</summary>
    public sealed record StockDemostracion(
        string CodAlmacen,
        string CodArticulo,
        decimal StockActual,
        decimal PrevisionCompras,
        decimal PrevisionVentas,
        decimal StockMaximo,
        decimal StockMinimo,
        string Localizacion);

    /// <summary>
    /// Reparte Artículos entre pasillos y estantes y hace que las cifras concuerden con los albaranes y los pedidos.
    /// </summary>
    public static class StocksDemostracionEmpresa
    {
        /// <summary>Stock que queda en cada artículo en el punto más bajo del almacén.</summary>
        public const int ColchonMinimo = 12;

        /// <summary>Uno de cada tantos artículos queda bajo mínimos.</summary>
        public const int UnoDeCadaCuantosBajoMinimo = 5;

        /// <summary>Estantes entre los que se reparten los artículos.</summary>
        public static readonly string[] Pasillos = { "A", "B", "C", "D" };

        /// <summary>
        /// Calcula las filas a partir de los documentos YA con sus cantidades: el mínimo sale de lo que
        /// el almacén ha llegado a necesitar en ningún momento y el stock, de partir en ese mínimo,
        /// sumar lo que ha entrado y restar lo que ha salido.
        /// </summary>
        public static IReadOnlyList<StockDemostracion> Generar(
            IReadOnlyList<DocumentoDemostracion> documentos, string codAlmacen)
        {
            ArgumentNullException.ThrowIfNull(documentos);

            // Delivery notes are replayed in date then number order, because the running minimum
            // depends on the order of movements.
            var albaranes = documentos.Where(d => d.Tipo == TipoDocDemostracion.Albaran).OrderBy(d => d.Fecha).ThenBy(d => d.Numero).ToList();
            var pedidos = documentos.Where(d => d.Tipo == TipoDocDemostracion.Pedido && !d.Servido).ToList();

            var entradas = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var salidasYaHechas = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var previsionCompras = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var previsionVentas = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var stockEnCadaMomento = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var minimoNecesario = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (var albaran in albaranes)
            {
                foreach (var l in albaran.Lineas)
                {
                    Sumar(albaran.EsCompra ? entradas : salidasYaHechas, l.CodArticulo, l.Cantidad);
                    // Every article starts the replay at zero, and purchases add while sales
                    // subtract, so the running figure can go negative.
                    var actual = Valor(stockEnCadaMomento, l.CodArticulo) + (albaran.EsCompra ? l.Cantidad : -l.Cantidad);
                    stockEnCadaMomento[l.CodArticulo] = actual;
                    // The lowest point is only ever lowered from an implicit zero, so
                    // minimoNecesario holds zero or a negative number. Articles that only receive
                    // goods keep zero.
                    if (actual < Valor(minimoNecesario, l.CodArticulo)) minimoNecesario[l.CodArticulo] = actual;
                }
            }

            foreach (var pedido in pedidos)
                foreach (var l in pedido.Lineas)
                    Sumar(pedido.EsCompra ? previsionCompras : previsionVentas, l.CodArticulo, l.Cantidad);

            // Any article seen in a delivery note or an unserved order gets a row, even one that
            // appears only in orders. «SER-» codes are dropped whatever their case.
            var codigos = entradas.Keys.Concat(salidasYaHechas.Keys).Concat(previsionCompras.Keys)
                .Concat(previsionVentas.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                // Los códigos «SER-» no llevan existencias.
                .Where(a => !a.StartsWith("SER-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            var filas = new List<StockDemostracion>();
            for (int i = 0; i < codigos.Count; i++)
            {
                // Example: a sale of 5 followed by a purchase of 10. The running figure goes to -5
                // and then 5, so the minimum is -5. The stock is 12 + 5 + 10 - 5 = 22, which means
                // a starting stock of 17 that falls to exactly 12 and ends at 22. Because of this
                // the stock is always at least ColchonMinimo.
                var cod = codigos[i];

                // El stock de partida deja el punto más bajo del almacén justo en el colchón mínimo.
                decimal stock = ColchonMinimo - Valor(minimoNecesario, cod) + Valor(entradas, cod) - Valor(salidasYaHechas, cod);

                // Algunos artículos no llegan a su mínimo y quedan BAJO mínimos.
                decimal mini = i % UnoDeCadaCuantosBajoMinimo == 0 ? stock + UnoDeCadaCuantosBajoMinimo + (i % 7)
                             : System.Math.Max(1, System.Math.Floor(stock / 4));
                // El máximo va SIEMPRE por encima del mínimo.
                decimal maxi = System.Math.Max(mini + 10, System.Math.Ceiling(stock * 2));

                // Every fifth row (i = 0, 5, 10…) gets a minimum of stock + 5 + (i % 7), which is
                // above its stock, so these rows are the ones under minimum. The other rows get
                // floor(stock / 4) with a floor of 1, which stays at or below a stock of 12 or
                // more. With stock 22, i = 0 gives a minimum of 27 and any other i gives 5. The
                // maximum is at least the minimum plus 10. Pasillo runs 1 to 9 and Estante cycles
                // through the four letters, so location pairs repeat every 36 rows.
                filas.Add(new StockDemostracion(
                    codAlmacen, cod, stock, Valor(previsionCompras, cod), Valor(previsionVentas, cod), maxi, mini,
                    $"Pasillo {1 + (i % 9)} · Estante {Pasillos[i % Pasillos.Length]}"));
            }

            return filas;
        }

        /// <summary>
        /// A missing key counts as zero, which is what lets the running totals start from nothing.
        /// </summary>
        private static decimal Valor(Dictionary<string, decimal> d, string clave) => d.TryGetValue(clave, out var v) ? v : 0m;

        private static void Sumar(Dictionary<string, decimal> d, string clave, decimal cuanto) =>
            d[clave] = Valor(d, clave) + cuanto;

        /// <summary>
        /// Comprobaciones que hay que hacer siempre: las filas coinciden con los albaranes y por debajo
        /// del colchón no se ha quedado ninguno.
        /// </summary>
        public static IReadOnlyList<string> Comprobar(IReadOnlyList<DocumentoDemostracion> documentos,
            IReadOnlyList<StockDemostracion> filas, string codAlmacen)
        {
            var errores = new List<string>();
            // With no rows none of the later checks mean anything, so only this error is returned.
            if (filas.Count == 0) { errores.Add("No se ha generado ni una fila de existencias."); return errores; }

            // La clave de las existencias es almacén + artículo.
            var claves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first row of each article is kept here. Duplicates are reported one by one
            // in the loop below.
            var poArticulo = filas.GroupBy(f => f.CodArticulo, StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var s in filas)
            {
                var eti = "Existencias de " + s.CodArticulo;
                if (!claves.Add(s.CodAlmacen + "|" + s.CodArticulo)) errores.Add(eti + ": repetida (la clave de Stocks es almacén + artículo).");
                if (!string.Equals(s.CodAlmacen, codAlmacen, StringComparison.OrdinalIgnoreCase))
                    errores.Add($"{eti}: está en el almacén «{s.CodAlmacen}» y la demostración solo usa «{codAlmacen}».");
                if (string.IsNullOrWhiteSpace(s.CodArticulo)) errores.Add("Hay una fila de existencias sin artículo.");
                if (s.StockActual < 0) errores.Add($"{eti}: stock NEGATIVO ({s.StockActual}).");
                if (s.StockActual < ColchonMinimo) errores.Add($"{eti}: queda menos del colchón mínimo ({s.StockActual} < {ColchonMinimo}).");
                if (s.StockMinimo < 0) errores.Add($"{eti}: mínimo negativo ({s.StockMinimo}).");
                if (s.StockMaximo <= s.StockMinimo) errores.Add($"{eti}: el máximo ({s.StockMaximo}) no está por encima del mínimo ({s.StockMinimo}).");
                if (s.PrevisionCompras < 0 || s.PrevisionVentas < 0) errores.Add($"{eti}: previsión negativa.");
                if (string.IsNullOrWhiteSpace(s.Localizacion)) errores.Add($"{eti}: sin localización.");
            }

            // Cuánto se ha movido cada artículo en albaranes ya hechos.
            var movidoEnAlbaranes = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in documentos.Where(d => d.Tipo == TipoDocDemostracion.Albaran))
                foreach (var l in d.Lineas) Sumar(movidoEnAlbaranes, l.CodArticulo, d.EsCompra ? l.Cantidad : -l.Cantidad);
            foreach (var kv in movidoEnAlbaranes)
                if (!poArticulo.ContainsKey(kv.Key) && !kv.Key.StartsWith("SER-", StringComparison.OrdinalIgnoreCase))
                    errores.Add("El artículo " + kv.Key + " se ha movido en albaranes y no tiene fila de existencias.");

            // Reproducir albarán a albarán: el punto más bajo tiene que ser el colchón mínimo y la
            // suma de albaranes tiene que dar el stock de cada fila.
            var albaranes = documentos.Where(d => d.Tipo == TipoDocDemostracion.Albaran).OrderBy(d => d.Fecha).ThenBy(d => d.Numero).ToList();
            var enAlmacen = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var minimo = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // The starting stock is worked back as the final stock minus the net movement. The
            // lowest point starts there, because the warehouse already held that amount before the
            // first delivery note.
            foreach (var s in filas) { var bajada = s.StockActual - Valor(movidoEnAlbaranes, s.CodArticulo); enAlmacen[s.CodArticulo] = bajada; minimo[s.CodArticulo] = bajada; }
            foreach (var d in albaranes)
                foreach (var l in d.Lineas)
                    if (enAlmacen.ContainsKey(l.CodArticulo))
                    {
                        var n = enAlmacen[l.CodArticulo] + (d.EsCompra ? l.Cantidad : -l.Cantidad);
                        enAlmacen[l.CodArticulo] = n;
                        if (n < Valor(minimo, l.CodArticulo)) minimo[l.CodArticulo] = n;
                    }
            foreach (var s in filas)
            {
                var bajo = Valor(minimo, s.CodArticulo);
                // A negative low point is reported on its own. Otherwise the low point must be
                // exactly the cushion, neither above nor below it.
                if (bajo < 0) errores.Add($"Existencias de {s.CodArticulo}: el almacén llegó a estar en {bajo} en algún momento de estos cuatro años.");
                else if (bajo != ColchonMinimo) errores.Add($"Existencias de {s.CodArticulo}: el stock de partida no es el justo — el almacén nunca bajó "
                    + $"de {bajo} y tendría que haber tocado {ColchonMinimo}.");
                if (Valor(enAlmacen, s.CodArticulo) != s.StockActual)
                    errores.Add($"Existencias de {s.CodArticulo}: reproduciendo los albaranes sale {Valor(enAlmacen, s.CodArticulo)} "
                        + $"y la fila dice {s.StockActual}.");
            }

            // Y lo contrario: un artículo que no se mueve en ningún sitio no lleva fila.
            var conMovimiento = new HashSet<string>(movidoEnAlbaranes.Keys, StringComparer.OrdinalIgnoreCase);
            // Unserved orders count as movement too, matching the way Generar gives them rows.
            foreach (var d in documentos.Where(d => d.Tipo == TipoDocDemostracion.Pedido && !d.Servido))
                foreach (var l in d.Lineas) conMovimiento.Add(l.CodArticulo);
            foreach (var s in filas.Where(s => !conMovimiento.Contains(s.CodArticulo)))
                errores.Add("Existencias de " + s.CodArticulo + ": no se ha movido nunca, no debería tener fila.");

            // The demo needs some articles under minimum but not all of them. Generar guarantees
            // at least row 0 is under minimum, and every row whose index is not a multiple of 5 is
            // not.
            var bajoMinimos = filas.Count(f => f.StockActual < f.StockMinimo);
            if (bajoMinimos == 0) errores.Add("Ningún artículo queda bajo mínimos: el listado «Artículos bajo mínimos» saldría vacío.");
            if (bajoMinimos == filas.Count) errores.Add("TODOS los artículos quedan bajo mínimos, lo cual tampoco se parece a un almacén de verdad.");
            return errores;
        }
    }
}
