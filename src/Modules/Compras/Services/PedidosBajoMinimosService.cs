/*
 * Builds reorder proposals from per-warehouse stock and then writes supplier orders from them.
 * CalcularPropuestas first loads the article and supplier tables into case-insensitive
 * dictionaries. It then walks every stock row, keeps those the rules class reports as under
 * minimum and within the requested code range, and groups their lines by supplier. Lines whose
 * supplier is missing go into a separate group instead. CrearPedidos takes the proposals, possibly
 * edited, and for each supplier with selected lines writes a header, its lines, the tax breakdown
 * and the purchase forecast. Both methods read text numbers through ParseDecimalTolerante, which
 * accepts comma or dot decimals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Compras.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Repositories;

namespace SolvaDor.Modules.Compras.Services
{
    public sealed class ResultadoCalculoPedidosBajoMinimos
    {
        public List<PropuestaProveedor> Propuestas { get; init; } = new();
        /// <summary>
        /// Lineas de artículos bajo mínimos que no tienen ningún proveedor asignado en su ficha.
        /// No se agrupan por proveedor ni se envían a ninguno: la UI ofrece asignarles un proveedor
        /// o eliminarlas antes de poder continuar.
        /// </summary>
        public PropuestaProveedor PropuestaSinProveedor { get; init; } = new();
        /// <summary>
        /// Counts stock rows rather than distinct articles, so an article short in two warehouses
        /// adds 2.
        /// </summary>
        public int ArticulosSinProveedorExcluidos { get; init; }
        public int ArticulosYaCubiertosPorLoPedido { get; init; }
    }

    public class PedidosBajoMinimosService
    {
        private readonly GenericAccessLookupRepository _generic = new();
        private readonly AccessStockRepository _stockRepo = new();
        private readonly AccessDocumentoRepository _documentoRepo = new();

        /// <summary>
        /// In PorProveedor mode the desde/hasta range filters on the article's supplier code; in
        /// any other mode it filters on the article code. Both bounds are inclusive.
        /// </summary>
        public ResultadoCalculoPedidosBajoMinimos CalcularPropuestas(ModoPedidosBajoMinimos modo, string codigoDesde, string codigoHasta)
        {
            // A null or blank bound becomes empty, and an empty bound leaves that side of the
            // range open.
            var desde = (codigoDesde ?? string.Empty).Trim();
            var hasta = (codigoHasta ?? string.Empty).Trim();

            // Datos maestros cargados en memoria para no consultarlos por articulo
            // en cada iteracion.
            var articulos = new Dictionary<string, (string Descripcion, string CodProveedor, decimal PrecioCoste, string CodIva)>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _generic.ObtenerRegistros("Articulos"))
            {
                // Rows with no code under either column name are skipped; a later row whose code
                // differs only in case overwrites the earlier one.
                var cod = FirstValue(row, "CodArticulo", "CodigoArticulo");
                if (string.IsNullOrWhiteSpace(cod)) continue;
                var descripcion = FirstValue(row, "Descripcion", "NombreArticulo");
                // Campo con la errata original en Access ("CodProveedc", sin la 'o' final).
                var codProveedor = FirstValue(row, "CodProveedc", "CodProveec", "CodProveedor");
                var precio = ParseDecimalTolerante(FirstValue(row, "PrecioCoste"));
                var codIva = FirstValue(row, "CodIva", "CodIvaRepercutido");
                articulos[cod.Trim()] = (descripcion, codProveedor.Trim(), precio, codIva);
            }

            var nombreProveedor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Supplier names are only looked up here, and membership in this dictionary is what
            // decides later whether a line has a valid supplier.
            foreach (var row in _generic.ObtenerRegistros("Proveedores"))
            {
                var cod = FirstValue(row, "CodProveedor");
                if (!string.IsNullOrWhiteSpace(cod))
                    nombreProveedor[cod.Trim()] = FirstValue(row, "Nombre");
            }

            // Proveedores distintos encontrados en el detalle de stock por almacén.
            var propuestas = new Dictionary<string, PropuestaProveedor>(StringComparer.OrdinalIgnoreCase);

            // The group's CodProveedor is empty, so CrearPedidos skips it unless the UI assigns a
            // supplier code first.
            var propuestaSinProveedor = new PropuestaProveedor
            {
                CodProveedor = string.Empty,
                NombreProveedor = LanguageService.T("PedidosMinimos.SinProveedor.Nombre", "(Sin proveedor asignado)")
            };

            int excluidosSinProveedor = 0;
            int yaCubiertos = 0;

            foreach (var stock in _stockRepo.ObtenerTodos())
            {
                var stockActual = ParseDecimalTolerante(stock.StockActual);
                var stockMinimo = ParseDecimalTolerante(stock.StockMinimo);

                if (!ReglasPedidosBajoMinimos.EstaBajoMinimos(stockActual, stockMinimo))
                    continue;

                var codArticulo = (stock.CodArticulo ?? string.Empty).Trim();
                if (codArticulo.Length == 0) continue;

                // Stock rows for articles missing from the Articulos table are dropped without
                // being counted in either total.
                if (!articulos.TryGetValue(codArticulo, out var articulo)) continue;

                var criterio = modo == ModoPedidosBajoMinimos.PorProveedor
                    ? articulo.CodProveedor
                    : codArticulo;

                // Comparison is ordinal on text, so "9" sorts after "10"; with desde "A", an
                // article whose supplier code is empty compares lower and is excluded.
                if (desde.Length > 0 && string.Compare(criterio, desde, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (hasta.Length > 0 && string.Compare(criterio, hasta, StringComparison.OrdinalIgnoreCase) > 0) continue;

                var codProveedor = articulo.CodProveedor;
                // A supplier code that is set on the article but absent from Proveedores is
                // treated the same as having no supplier at all.
                bool tieneProveedor = !string.IsNullOrWhiteSpace(codProveedor) && nombreProveedor.ContainsKey(codProveedor);

                // Cantidad a pedir respetando todo lo que ya está pedido o vendido por
                // cubrir entre hoy y la fecha de entrega (previsiones de compra/venta):
                // solo cubre lo que falta además de lo ya comprometido.
                var stockMaximo = ParseDecimalTolerante(stock.StockMaximo);
                var previsionCompras = ParseDecimalTolerante(stock.PrevisionCompras);
                var previsionVentas = ParseDecimalTolerante(stock.PrevisionVentas);
                var cantidadNecesaria = ReglasPedidosBajoMinimos.CantidadAPedir(
                    stockActual, stockMinimo, stockMaximo, previsionCompras, previsionVentas);
                if (cantidadNecesaria <= 0m)
                {
                    // No se puede (ni se deberia) pedir nada nuevo: lo pedido + stock cubre
                    // mas necesidades que las ya ordenadas. Queda absorbido sin proveedor y sin lineas.
                    yaCubiertos++;
                    continue;
                }

                // One line is produced per stock row, so an article that is short in several
                // warehouses yields several lines in the same supplier group.
                var linea = new LineaPropuestaPedido
                {
                    CodArticulo = codArticulo,
                    Descripcion = articulo.Descripcion,
                    CodAlmacen = stock.CodAlmacen ?? string.Empty,
                    StockActual = stock.StockActual ?? "0",
                    StockMinimo = stock.StockMinimo ?? "0",
                    Precio = articulo.PrecioCoste.ToString("0.####", CultureInfo.InvariantCulture),
                    Cantidad = cantidadNecesaria.ToString("0.####", CultureInfo.InvariantCulture),
                    CodIva = articulo.CodIva,
                    Incluir = tieneProveedor
                };

                if (!tieneProveedor)
                {
                    // Sin proveedor asignado: se lleva al grupo especial "Sin proveedor"
                    // para que la UI pueda preguntarle qué hacer antes de pedir.
                    excluidosSinProveedor++;
                    propuestaSinProveedor.Lineas.Add(linea);
                    continue;
                }

                // The null-forgiving operator relies on tieneProveedor having ruled out a blank
                // code.
                if (!propuestas.TryGetValue(codProveedor!, out var propuesta))
                {
                    propuesta = new PropuestaProveedor
                    {
                        CodProveedor = codProveedor!,
                        NombreProveedor = nombreProveedor.TryGetValue(codProveedor!, out var nombre) ? nombre : string.Empty
                    };
                    propuestas[codProveedor!] = propuesta;
                }

                propuesta.Lineas.Add(linea);
            }

            // Suppliers are ordered by code and the lines inside each group by article code, both
            // ignoring case, giving a stable display order.
            var lista = propuestas.Values.OrderBy(p => p.CodProveedor, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var p in lista)
                p.Lineas.Sort((a, b) => string.Compare(a.CodArticulo, b.CodArticulo, StringComparison.OrdinalIgnoreCase));
            propuestaSinProveedor.Lineas.Sort((a, b) => string.Compare(a.CodArticulo, b.CodArticulo, StringComparison.OrdinalIgnoreCase));

            return new ResultadoCalculoPedidosBajoMinimos
            {
                Propuestas = lista,
                PropuestaSinProveedor = propuestaSinProveedor,
                ArticulosSinProveedorExcluidos = excluidosSinProveedor,
                ArticulosYaCubiertosPorLoPedido = yaCubiertos
            };
        }

        /// <summary>
        /// Crea un pedido de proveedor (DOC_PEDIDO_c + lineas) por cada propuesta con lineas
        /// seleccionadas. Devuelve codigo, nombre de proveedor y numero de cada pedido abierto.
        /// </summary>
        public List<(string CodProveedor, string NombreProveedor, int NumeroPedido)> CrearPedidos(IEnumerable<PropuestaProveedor> propuestas)
        {
            // Each supplier's order is fully written before the next one starts, so an exception
            // partway through leaves the earlier orders saved and returns nothing.
            var creados = new List<(string, string, int)>();
            var config = DocumentoConfig.PedidoProveedor;
            // The section falls back to "0" when the runtime default is blank, and that same value
            // numbers and tags every order in this call.
            var seccion = string.IsNullOrWhiteSpace(SolvaDorRuntimeContext.ValoresDefecto.Seccion)
                ? "0"
                : SolvaDorRuntimeContext.ValoresDefecto.Seccion.Trim();
            // The '/' in the format is replaced by the current culture's date separator.
            var fecha = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

            foreach (var propuesta in propuestas)
            {
                // Skips the "no supplier" group and any other proposal left without a supplier
                // code.
                if (string.IsNullOrWhiteSpace(propuesta.CodProveedor)) continue;

                // Lines whose quantity is zero, negative or unparseable are left out even when
                // they are ticked; if none remain, no order or number is used for that supplier.
                var lineasSeleccionadas = propuesta.Lineas
                    .Where(l => l.Incluir && ParseDecimalTolerante(l.Cantidad) > 0m)
                    .ToList();
                if (lineasSeleccionadas.Count == 0) continue;

                // Each header field below prefers the supplier's own data and falls back to the
                // runtime defaults when that data is null or blank.
                var proveedorDatos = _documentoRepo.ObtenerTerceroDocumento(config, propuesta.CodProveedor);
                var numero = _documentoRepo.ObtenerSiguienteNumeroDocumento(config, seccion);
                // The name from the documents repository takes precedence over the one stored in
                // the proposal.
                var nombreProveedor = !string.IsNullOrWhiteSpace(proveedorDatos?.Nombre) ? proveedorDatos!.Nombre! : propuesta.NombreProveedor;

                var cabecera = new DocumentoCabecera
                {
                    CodCliente = propuesta.CodProveedor,
                    NombreCliente = nombreProveedor,
                    Numero = numero,
                    Fecha = fecha,
                    Seccion = seccion,
                    CodAlmacen = SolvaDorRuntimeContext.ValoresDefecto.CodAlmacen,
                    CodFormaPago = !string.IsNullOrWhiteSpace(proveedorDatos?.CodFormaPago) ? proveedorDatos!.CodFormaPago! : SolvaDorRuntimeContext.ValoresDefecto.CodFormaPago,
                    CodTipoPago = !string.IsNullOrWhiteSpace(proveedorDatos?.CodTipoPago) ? proveedorDatos!.CodTipoPago! : SolvaDorRuntimeContext.ValoresDefecto.CodTipoPago,
                    CodMoneda = !string.IsNullOrWhiteSpace(proveedorDatos?.CodMoneda) ? proveedorDatos!.CodMoneda! : SolvaDorRuntimeContext.Empresa.CodMoneda,
                    CodIva = !string.IsNullOrWhiteSpace(proveedorDatos?.CodIva) ? proveedorDatos!.CodIva! : SolvaDorRuntimeContext.ValoresDefecto.TipoIva,
                    CodPais = !string.IsNullOrWhiteSpace(proveedorDatos?.CodPais) ? proveedorDatos!.CodPais! : SolvaDorRuntimeContext.ValoresDefecto.CodPais,
                    CodAgenciaTransporte = !string.IsNullOrWhiteSpace(proveedorDatos?.CodAgencia) ? proveedorDatos!.CodAgencia! : SolvaDorRuntimeContext.ValoresDefecto.CodAgencia,
                    Direccion = proveedorDatos?.Direccion ?? string.Empty,
                    CodPostal = proveedorDatos?.CodPostal ?? string.Empty,
                    Destinatario = nombreProveedor,
                    TipoTarifa = proveedorDatos?.TipoTarifa ?? string.Empty,
                    Observacions = LanguageService.T("PedidosMinimos.ObservacionGenerado", "Generado automáticamente: pedido bajo mínimos"),
                    Total = CalcularTotalTexto(lineasSeleccionadas)
                };

                // Line numbers are 1-based and follow the order of the selected lines, which is
                // article order unless the caller re-sorted them.
                var lineasDocumento = lineasSeleccionadas.Select((linea, index) =>
                {
                    var codIvaLinea = !string.IsNullOrWhiteSpace(linea.CodIva) ? linea.CodIva : SolvaDorRuntimeContext.ValoresDefecto.TipoIva;
                    // When no IVA record is returned, the line keeps the code it was given and an
                    // empty percentage.
                    var ivaInfo = _documentoRepo.ObtenerIvaParaLinea(codIvaLinea);

                    var lineaDoc = new DocumentoLinea
                    {
                        CodCliente = propuesta.CodProveedor,
                        NumDocumento = numero,
                        NumLinea = index + 1,
                        OriginalNumLinea = index + 1,
                        Seccion = seccion,
                        CodAlmacen = linea.CodAlmacen,
                        CodArticulo = linea.CodArticulo,
                        Descripcion = linea.Descripcion,
                        Cantidad = linea.Cantidad,
                        CantidadServida = "0",
                        Precio = linea.Precio,
                        // DOCUMENTO_CLIENTE_l.Iva es un codigo interno de la tabla IVA, no el %:
                        // ver ObtenerIvaParaLinea.
                        CodIVA = ivaInfo?.CodIva ?? codIvaLinea,
                        Iva = ivaInfo?.Porcentaje ?? string.Empty,
                        CodEstado = SolvaDorRuntimeContext.ValoresDefecto.EstadoArticulos,
                        Total = CalcularTotalLineaTexto(linea.Cantidad, linea.Precio)
                    };
                    // Misma fórmula que el editor manual de pedidos: Sujeto = Cantidad*Precio,
                    // Iva = Sujeto*Pct/100 y Total sobreescrito con la suma. Así todos los
                    // pedidos quedan homogéneos (el cálculo de iva del repositorio antepone
                    // un descuento de línea que, a 0, da el mismo resultado).
                    AccessDocumentoRepository.RecalcularImportesDeLinea(lineaDoc);
                    return lineaDoc;
                }).ToList();

                // The header is saved first, then the lines that reference its number, then the
                // breakdown derived from those lines, and last the forecast update.
                _documentoRepo.GuardarCabecera(config, cabecera, registrarVitacora: true);
                _documentoRepo.GuardarLineas(config, cabecera, lineasDocumento);
                _documentoRepo.GrabarDesgloseCabeceraDesdeLineas(config, cabecera, lineasDocumento);
                // Anota la prevision de compra del pedido recien creado en cada ARTICULOS.
                _documentoRepo.ApuntarPrevisionDePedidoNuevo(config, cabecera, lineasDocumento);

                creados.Add((propuesta.CodProveedor, nombreProveedor, numero));
            }

            return creados;
        }

        /// <summary>
        /// Sums Cantidad × Precio over the selected lines, for example 3 × 2.5 + 1 × 4 = 11.5,
        /// formatted as "11,5".
        /// </summary>
        private static string CalcularTotalTexto(IEnumerable<LineaPropuestaPedido> lineas)
        {
            var total = lineas.Sum(l => ParseDecimalTolerante(l.Cantidad) * ParseDecimalTolerante(l.Precio));
            // es-ES writes a comma decimal separator with up to four decimals and no grouping,
            // unlike the invariant dot used for line quantities and prices.
            return total.ToString("0.####", new CultureInfo("es-ES"));
        }

        /// <summary>
        /// Gives the line total text in the same es-ES format as the header total, for example "2"
        /// × "1.25" gives "2,5".
        /// </summary>
        private static string CalcularTotalLineaTexto(string cantidad, string precio)
        {
            var total = ParseDecimalTolerante(cantidad) * ParseDecimalTolerante(precio);
            return total.ToString("0.####", new CultureInfo("es-ES"));
        }

        /// <summary>
        /// Returns the first non-blank value among the candidate column names, tried in the given
        /// order, or an empty string when none has a value.
        /// </summary>
        private static string FirstValue(SolvaDor.Shared.Models.LookupRow row, params string[] fieldNames)
        {
            foreach (var name in fieldNames)
            {
                var value = row.GetString(name);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads numbers written with either separator convention and returns 0 for blank or
        /// unreadable text.
        /// </summary>
        private static decimal ParseDecimalTolerante(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0m;

            // Removing inner spaces lets "1 234,5" be read as 1234.5.
            var normalized = value.Trim().Replace(" ", string.Empty);
            bool hasComma = normalized.Contains(',');
            bool hasDot = normalized.Contains('.');

            // With only a comma it is taken as the decimal mark, so "2,5" gives 2.5 and "1,234"
            // gives 1.234 rather than 1234.
            if (hasComma && !hasDot && decimal.TryParse(normalized.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var comma))
                return comma;
            if (hasDot && !hasComma && decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var dot))
                return dot;
            if (hasComma && hasDot)
            {
                var lastComma = normalized.LastIndexOf(',');
                var lastDot = normalized.LastIndexOf('.');
                // With both present, whichever separator comes last is the decimal mark: "1.234,5"
                // drops the dots to give 1234.5, and "1,234.5" drops the commas to give 1234.5.
                var candidate = lastComma > lastDot
                    ? normalized.Replace(".", string.Empty).Replace(",", ".")
                    : normalized.Replace(",", string.Empty);
                if (decimal.TryParse(candidate, NumberStyles.Number, CultureInfo.InvariantCulture, out var mixed))
                    return mixed;
            }
            // Handles plain integers such as "12" and anything the branches above failed to parse;
            // text like "abc" gives 0.
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var fallback) ? fallback : 0m;
        }
    }
}
