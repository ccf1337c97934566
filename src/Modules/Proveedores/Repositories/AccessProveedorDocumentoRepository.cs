/*
 * Reads a supplier's purchase documents from the company database and turns each row into a
 * ProveedorDocumentoResumen. Quotes and orders come from ComPrev, delivery notes from ComAlba and
 * invoices from ComFacturas. Column names are not fixed: each table's column set is read first,
 * and lists of candidate names are resolved to the first one present, so one query shape serves
 * schemas with differing names. Ejecutar returns rows as case-insensitive dictionaries, which the
 * First helpers read back by trying several names in order. Line totals come from one batched
 * query on the line table, while invoice payment state comes from a ComRecibos query per invoice.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Proveedores.Repositories;

public class AccessProveedorDocumentoRepository : IProveedorDocumentoRepository
{
    public List<ProveedorDocumentoResumen> ObtenerDocumentos(
        string codProveedor,
        ProveedorDocumentoFiltro filtro,
        DateTime? fechaDesde,
        DateTime? fechaHasta,
        string seccion)
    {
        // A blank supplier code returns an empty list before any connection is opened.
        if (string.IsNullOrWhiteSpace(codProveedor))
        {
            return new List<ProveedorDocumentoResumen>();
        }

        // This single connection is passed to every helper below. Each branch returns a fully
        // built list, so disposing the connection when the method returns leaves no pending query.
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // Status filters run in memory on the reader's full result, so the SQL fetches every
        // document of that kind. For example, PedidosPendientes loads all orders and keeps those
        // whose Estado is "Pendiente". A filter value not listed here yields an empty list.
        return filtro switch
        {
            ProveedorDocumentoFiltro.Presupuestos =>
                ObtenerComPrev(connection, codProveedor, false, fechaDesde, fechaHasta, seccion),
            ProveedorDocumentoFiltro.PedidosTodos =>
                ObtenerComPrev(connection, codProveedor, true, fechaDesde, fechaHasta, seccion),
            ProveedorDocumentoFiltro.PedidosPendientes =>
                ObtenerComPrev(connection, codProveedor, true, fechaDesde, fechaHasta, seccion)
                    .Where(d => d.Estado.Equals("Pendiente", StringComparison.OrdinalIgnoreCase))
                    .ToList(),
            ProveedorDocumentoFiltro.PedidosServidos =>
                ObtenerComPrev(connection, codProveedor, true, fechaDesde, fechaHasta, seccion)
                    .Where(d => d.Estado.Equals("Servido", StringComparison.OrdinalIgnoreCase))
                    .ToList(),
            ProveedorDocumentoFiltro.AlbaranesTodos =>
                ObtenerAlbaranes(connection, codProveedor, fechaDesde, fechaHasta, seccion),
            ProveedorDocumentoFiltro.AlbaranesSinFacturar =>
                ObtenerAlbaranes(connection, codProveedor, fechaDesde, fechaHasta, seccion)
                    .Where(d => !d.Facturado)
                    .ToList(),
            ProveedorDocumentoFiltro.AlbaranesFacturados =>
                ObtenerAlbaranes(connection, codProveedor, fechaDesde, fechaHasta, seccion)
                    .Where(d => d.Facturado)
                    .ToList(),
            ProveedorDocumentoFiltro.FacturasTodas =>
                ObtenerFacturas(connection, codProveedor, fechaDesde, fechaHasta, seccion),
            ProveedorDocumentoFiltro.FacturasContabilizadas =>
                ObtenerFacturas(connection, codProveedor, fechaDesde, fechaHasta, seccion)
                    .Where(d => d.Estado.Equals("Contabilizada", StringComparison.OrdinalIgnoreCase))
                    .ToList(),
            ProveedorDocumentoFiltro.FacturasSinContabilizar =>
                ObtenerFacturas(connection, codProveedor, fechaDesde, fechaHasta, seccion)
                    .Where(d => !d.Estado.Equals("Contabilizada", StringComparison.OrdinalIgnoreCase))
                    .ToList(),
            _ => new List<ProveedorDocumentoResumen>()
        };
    }

    /// <summary>
    /// Quotes and orders share ComPrev and are told apart by a flag column whose type varies, so
    /// supplier and section are filtered in SQL, while the quote/order split and the date range are
    /// applied in memory. The date column used also depends on the kind.
    /// </summary>
    private static List<ProveedorDocumentoResumen> ObtenerComPrev(
        DbConnection connection,
        string codProveedor,
        bool pedido,
        DateTime? fechaDesde,
        DateTime? fechaHasta,
        string seccion)
    {
        // An empty column set means the table could not be described, so there is nothing to
        // query.
        var fields = ObtenerCampos(connection, "ComPrev");
        if (fields.Count == 0)
        {
            return new List<ProveedorDocumentoResumen>();
        }

        // The supplier column is required: ResolverCampo throws InvalidOperationException when
        // none of the three names exists.
        var provField = ResolverCampo(fields, "CodProveedor", "Proveedor", "CodigoProveedor");
        // With no flag column, EsPedidoSegunFila returns false for every row, so every row counts
        // as a quote and the order filters return nothing.
        var pedidoField = ResolverCampoOpcional(fields, "Pedido", "EsPedido", "TipoPedido");
        var secField = ResolverCampoOpcional(fields, "Seccion", "Sección");

        var where = new List<string>
        {
            $"{C(provField)} = {DbEngineHelper.Placeholder(1)}"
        };
        var parameters = new List<object> { codProveedor };

        // The section is filtered only when both the column and a non-blank value exist. Its
        // placeholder number is parameters.Count + 1, so it matches the value's position; here it
        // becomes placeholder 2 after the supplier code.
        if (secField is not null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(secField)} = {DbEngineHelper.Placeholder(parameters.Count + 1)}");
            parameters.Add(seccion.Trim());
        }

        var sql = $"SELECT * FROM {C("ComPrev")} WHERE {string.Join(" AND ", where)}";
        // The candidates include number columns, so without a date column the rows are sorted by
        // document number. With no candidate at all, the order is left to the database.
        var dateField = ResolverCampoOpcional(fields, "FechaPresupuesto", "Fecha", "Numero", "NumPresupuesto");
        if (dateField is not null)
        {
            sql += $" ORDER BY {C(dateField)} DESC";
        }

        var allRows = Ejecutar(connection, sql, parameters);
        // The quote/order split has to happen before the date check, because FechaComPrev picks
        // the date column according to the kind.
        var filtradoPedido = allRows
            .Where(row => EsPedidoSegunFila(row, pedidoField) == pedido)
            .ToList();
        var filtradoFecha = filtradoPedido
            .Where(row => FechaDentroDeRango(FechaComPrev(row, pedido), fechaDesde, fechaHasta))
            .ToList();

        // These (number, section) keys drive the batched line query. The same names are used again
        // in MapComPrev, so the lookups match.
        var documentos = filtradoFecha
            .Select(row => (Numero: First(row, "Numero", "NumPresupuesto", "NumPedido", "NumDoc"),
                             Seccion: First(row, "Seccion", "Sección")))
            .ToList();

        // This map is filled by ResolverBaseIvaEnLote only when the line table has both quantity
        // and served columns; otherwise it stays empty.
        var servidoPorLineas = new Dictionary<(string Numero, string Seccion), bool>();
        var baseIvaPorNumero = ResolverBaseIvaEnLote(
            connection,
            codProveedor,
            "ComPrevLin",
            ["Numero", "NumPresupuesto", "NumPedido", "NumDoc"],
            documentos,
            servidoPorLineas);

        return filtradoFecha.Select(row => MapComPrev(row, pedido, baseIvaPorNumero, servidoPorLineas)).ToList();
    }

    private static ProveedorDocumentoResumen MapComPrev(
        Dictionary<string, object?> row,
        bool pedido,
        Dictionary<(string Numero, string Seccion), (decimal Base, decimal Cuota)> baseIvaPorNumero,
        Dictionary<(string Numero, string Seccion), bool> servidoPorLineas)
    {
        // An order is "Servido" when the header Servido flag is true or when every one of its
        // lines is served. For example, header flag false with a map entry of true gives
        // "Servido", while no map entry gives "Pendiente".
        var numero = First(row, "Numero", "NumPresupuesto", "NumPedido", "NumDoc");
        var seccion = First(row, "Seccion", "Sección");
        var servido = FirstBool(row, "Servido")
                      || (pedido && servidoPorLineas.TryGetValue((numero, seccion), out var todasLineasServidas) && todasLineasServidas);
        var facturado = FirstBool(row, "Facturado");
        var numeroResuelto = First(row, "Numero", "NumPresupuesto", "NumPedido", "NumDoc");
        var seccionResuelta = First(row, "Seccion", "Sección");
        // Base and tax come from the summed lines, not the header, and fall back to zero when the
        // batch returned no entry. Total still comes from the header.
        var (bruto, cuotaIva) = baseIvaPorNumero.TryGetValue((numeroResuelto, seccionResuelta), out var baseIva)
            ? baseIva
            : (0m, 0m);

        return new ProveedorDocumentoResumen
        {
            Tipo = pedido ? "Pedido" : "Presupuesto",
            Numero = numeroResuelto,
            Seccion = seccionResuelta,
            CodProveedor = First(row, "CodProveedor", "Proveedor", "CodigoProveedor"),
            Fecha = FechaComPrev(row, pedido),
            Total = FirstDecimal(row, "Total", "Bruto", "TotalDocumento", "Importe"),
            BaseImponible = bruto,
            CuotaIva = cuotaIva,
            Facturado = facturado,
            Estado = pedido ? (servido ? "Servido" : "Pendiente") : string.Empty,
            Observaciones = First(row, "Observaciones", "Observacions")
        };
    }

    /// <summary>
    /// Sums each document's tax base and tax quota (IVA plus surcharge) from a line table with one
    /// query. The result is keyed by (number, section). A missing table, a missing number column,
    /// or a missing base-and-tax pair returns an empty map, and callers then use zeros. When
    /// servidoPorNumero is given, the method also records whether each document's lines are fully
    /// served.
    /// </summary>
    private static Dictionary<(string Numero, string Seccion), (decimal Base, decimal Cuota)> ResolverBaseIvaEnLote(
        DbConnection connection,
        string codProveedor,
        string tablaLineas,
        string[] camposNumeroCandidatos,
        IReadOnlyList<(string Numero, string Seccion)> documentos,
        Dictionary<(string Numero, string Seccion), bool>? servidoPorNumero = null)
    {
        var resultado = new Dictionary<(string Numero, string Seccion), (decimal Base, decimal Cuota)>();
        // Only distinct, non-blank numbers go into the IN-style predicate. For example, documents
        // numbered "7", "7" and "" produce one value.
        var numeros = documentos.Select(d => d.Numero).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (numeros.Count == 0)
        {
            return resultado;
        }

        var fields = ObtenerCampos(connection, tablaLineas);
        if (fields.Count == 0)
        {
            return resultado;
        }

        var numField = ResolverCampoOpcional(fields, camposNumeroCandidatos);
        var baseField = ResolverCampoOpcional(fields, "BaseImponible");
        var ivaField = ResolverCampoOpcional(fields, "CuotaIva");
        var recargoField = ResolverCampoOpcional(fields, "CuotaRecargo");
        var cantField = ResolverCampoOpcional(fields, "Cantidad", "Unidades");
        var servField = ResolverCampoOpcional(fields, "CantidadServida", "Servido", "CantidadAlbaranada");
        // Either the base or the tax column is enough; the missing one contributes zero to its
        // sum.
        if (numField is null || (baseField is null && ivaField is null))
        {
            return resultado;
        }

        var secField = ResolverCampoOpcional(fields, "Seccion", "Sección");
        var parsLote = new List<object>();
        var placeholdersLote = new List<string>();
        // Placeholders are numbered 1..n, one per number, and ComparacionEnListaPorTipo builds the
        // list predicate from them, filling parsLote.
        for (var i = 1; i <= numeros.Count; i++)
        {
            placeholdersLote.Add(DbEngineHelper.Placeholder(i));
        }

        var predicadoLote = DbEngineHelper.ComparacionEnListaPorTipo(
            connection,
            tablaLineas,
            numField,
            numeros,
            placeholdersLote,
            parsLote);
        // Los números se repiten de un proveedor a otro: solo las líneas del proveedor de la cabecera.
        parsLote.Add(codProveedor);
        // The supplier placeholder takes parsLote.Count after the add, so it follows whatever the
        // list predicate added. Unlike the optional columns above, a missing supplier column here
        // throws.
        var sql = $"SELECT * FROM {C(tablaLineas)} WHERE {predicadoLote} AND {C(ResolverCampo(fields, "CodProveedor", "Proveedor", "CodigoProveedor"))} = {DbEngineHelper.Placeholder(parsLote.Count)}";

        var todasLasLineas = Ejecutar(connection, sql, parsLote);
        // Grouping is by number only and ignores case. Lines that share a number across sections
        // land in one group and are split by section below.
        var lineasPorNumero = todasLasLineas
            .GroupBy(r => First(r, numField), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Distinct and the ContainsKey check keep a repeated (number, section) pair from being
        // summed twice.
        foreach (var doc in documentos.Distinct())
        {
            var numero = doc.Numero;
            if (string.IsNullOrWhiteSpace(numero) || resultado.ContainsKey((numero, doc.Seccion)))
            {
                continue;
            }

            // A document with no lines gets zeros and no served entry, so an order stays
            // "Pendiente" unless its header flag says otherwise.
            if (!lineasPorNumero.TryGetValue(numero, out var lineasDelDocumento))
            {
                resultado[(numero, doc.Seccion)] = (0m, 0m);
                continue;
            }

            IReadOnlyList<Dictionary<string, object?>> lineas = lineasDelDocumento;
            // Lines are narrowed to the document's section only when the table has a section
            // column and the document has a section. Otherwise every line with that number counts.
            if (secField is not null && !string.IsNullOrWhiteSpace(doc.Seccion))
            {
                var secFieldSeguro = secField;
                lineas = lineas.Where(r => First(r, secFieldSeguro).Equals(doc.Seccion, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            var bruto = baseField is null ? 0m : lineas.Sum(r => FirstDecimal(r, baseField));
            // The surcharge quota is added into the tax figure. For example, line quotas of 21 and
            // 10.5 plus a surcharge of 5.2 give 36.7.
            var iva = (ivaField is null ? 0m : lineas.Sum(r => FirstDecimal(r, ivaField)))
                      + (recargoField is null ? 0m : lineas.Sum(r => FirstDecimal(r, recargoField)));
            resultado[(numero, doc.Seccion)] = (bruto, iva);

            if (servidoPorNumero is not null && cantField is not null && servField is not null)
            {
                // A document counts as served only if it has lines and each line's served quantity
                // reaches its ordered quantity. For example, two lines of 10 with 10 and 4 served
                // give false.
                servidoPorNumero[(numero, doc.Seccion)] = lineas.Count > 0
                    && lineas.All(r => FirstDecimal(r, servField) >= FirstDecimal(r, cantField));
            }
        }

        return resultado;
    }

    /// <summary>
    /// Supplier, section and date range are all filtered in SQL through AddCommonFilters. The date
    /// range applies only if a date column resolves; otherwise every date passes.
    /// </summary>
    private static List<ProveedorDocumentoResumen> ObtenerAlbaranes(
        DbConnection connection,
        string codProveedor,
        DateTime? fechaDesde,
        DateTime? fechaHasta,
        string seccion)
    {
        var fields = ObtenerCampos(connection, "ComAlba");
        if (fields.Count == 0)
        {
            return new List<ProveedorDocumentoResumen>();
        }

        var provField = ResolverCampo(fields, "CodProveedor", "Proveedor", "CodigoProveedor");
        var secField = ResolverCampoOpcional(fields, "Seccion", "Sección");
        var dateField = ResolverCampoOpcional(fields, "FechaAlbaran", "Fecha", "F.Albaran");

        var where = new List<string>
        {
            $"{C(provField)} = {DbEngineHelper.Placeholder(1)}"
        };
        var parameters = new List<object> { codProveedor };
        AddCommonFilters(where, parameters, secField, dateField, fechaDesde, fechaHasta, seccion);

        var sql = $"SELECT * FROM {C("ComAlba")} WHERE {string.Join(" AND ", where)}";
        if (dateField is not null)
        {
            sql += $" ORDER BY {C(dateField)} DESC";
        }

        var rows = Ejecutar(connection, sql, parameters);

        var documentos = rows
            .Select(row => (Numero: First(row, "NumAlbaran", "NAlbaran", "Numero", "NumAlba"),
                             Seccion: First(row, "Seccion", "Sección")))
            .ToList();
        // No served map is passed, so only base and tax are computed for delivery notes.
        var baseIvaPorNumero = ResolverBaseIvaEnLote(
            connection,
            codProveedor,
            "ComAlbaLin",
            ["NumAlbaran", "NAlbaran", "Numero", "NumAlba"],
            documentos);

        return rows.Select(row =>
            {
                var numero = First(row, "NumAlbaran", "NAlbaran", "Numero", "NumAlba");
                var seccionRow = First(row, "Seccion", "Sección");
                var (base1, iva1) = baseIvaPorNumero.TryGetValue((numero, seccionRow), out var bi) ? bi : (0m, 0m);
                return new ProveedorDocumentoResumen
                {
                    Tipo = "Albarán",
                    Numero = numero,
                    NumeroRelacionado = First(row, "NumFactura", "NFactura", "Factura"),
                    Seccion = seccionRow,
                    CodProveedor = First(row, "CodProveedor", "Proveedor", "CodigoProveedor"),
                    Fecha = FirstDate(row, "FechaAlbaran", "Fecha", "F.Albaran"),
                    FechaRelacionada = FirstDate(row, "FechaFactura", "F.Factura"),
                    Total = FirstDecimal(row, "Total", "Bruto", "TotalDocumento", "Importe"),
                    BaseImponible = base1,
                    CuotaIva = iva1,
                    Facturado = !string.IsNullOrWhiteSpace(First(row, "NumFactura", "NFactura", "Factura"))
                                || FirstBool(row, "Facturado"),
                    Observaciones = First(row, "Observaciones", "Observacions")
                };
            })
            .ToList();
    }

    /// <summary>
    /// Invoice base and tax are the sum of three header slots rather than line totals. The invoice
    /// number column is required, and each row also triggers a receipt lookup for its paid state.
    /// </summary>
    private static List<ProveedorDocumentoResumen> ObtenerFacturas(
        DbConnection connection,
        string codProveedor,
        DateTime? fechaDesde,
        DateTime? fechaHasta,
        string seccion)
    {
        var fields = ObtenerCampos(connection, "ComFacturas");
        if (fields.Count == 0)
        {
            return new List<ProveedorDocumentoResumen>();
        }

        var provField = ResolverCampo(fields, "CodProveedor", "Proveedor", "CodigoProveedor");
        var facturaField = ResolverCampo(fields, "NOrden", "NFactura", "NumFactura", "Factura");
        var secField = ResolverCampoOpcional(fields, "Seccion", "Sección");
        var dateField = ResolverCampoOpcional(fields, "FechaFactura", "Fecha", "F.Factura");

        var where = new List<string>
        {
            $"{C(provField)} = {DbEngineHelper.Placeholder(1)}"
        };
        var parameters = new List<object> { codProveedor };
        AddCommonFilters(where, parameters, secField, dateField, fechaDesde, fechaHasta, seccion);

        var sql = $"SELECT * FROM {C("ComFacturas")} WHERE {string.Join(" AND ", where)}";
        if (dateField is not null)
        {
            sql += $" ORDER BY {C(dateField)} DESC";
        }

        // Ejecutar has already read every invoice row into a list, so the receipt queries below
        // run on the same connection with no reader left open.
        return Ejecutar(connection, sql, parameters)
            .Select(row =>
            {
                var numero = First(row, facturaField);
                var seccionRow = First(row, "Seccion", "Sección");
                var pagada = FacturaPagada(connection, numero, seccionRow, codProveedor);
                // Missing or unparseable slots count as zero. For example, BaseImponible1 = 100
                // and an absent BaseImponible2 and BaseImponible3 give 100.
                var base1 = FirstDecimal(row, "BaseImponible1") + FirstDecimal(row, "BaseImponible2") +
                            FirstDecimal(row, "BaseImponible3");
                var iva1 = FirstDecimal(row, "TIva1") + FirstDecimal(row, "TIva2") + FirstDecimal(row, "TIva3");
                return new ProveedorDocumentoResumen
                {
                    Tipo = "Factura",
                    Numero = numero,
                    Seccion = seccionRow,
                    CodProveedor = First(row, "CodProveedor", "Proveedor", "CodigoProveedor"),
                    Fecha = FirstDate(row, "FechaFactura", "Fecha", "F.Factura"),
                    Total = FirstDecimal(row, "Total", "Bruto", "Importe"),
                    BaseImponible = base1,
                    CuotaIva = iva1,
                    Facturado = true,
                    Estado = FirstBool(row, "Contabilizada") ? "Contabilizada" : "Pendiente",
                    Pagado = pagada,
                    Observaciones = First(row, "Observaciones1", "Linea1", "Observaciones")
                };
            })
            .ToList();
    }

    /// <summary>
    /// An invoice counts as paid only if at least one matching receipt exists and every matching
    /// receipt is flagged Contabilizado. A missing table, a blank invoice number or a missing
    /// invoice column gives false.
    /// </summary>
    private static bool FacturaPagada(DbConnection connection, string numeroFactura, string seccion, string codProveedor)
    {
        var fields = ObtenerCampos(connection, "ComRecibos");
        if (fields.Count == 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(numeroFactura))
        {
            return false;
        }

        var facturaField = ResolverCampoOpcional(fields, "NumFactura", "NFactura", "Factura");
        if (facturaField is null)
        {
            return false;
        }

        var secField = ResolverCampoOpcional(fields, "Seccion", "Sección");
        var provField = ResolverCampoOpcional(fields, "CodProveedor", "Proveedor", "CodigoProveedor");
        var where = new List<string>
        {
            $"{C(facturaField)} = {DbEngineHelper.Placeholder(1)}"
        };
        var pars = new List<object> { numeroFactura };

        // Section and supplier narrow the match only when their columns exist and the values are
        // non-blank; otherwise receipts are matched by invoice number alone.
        if (secField is not null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(secField)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
            pars.Add(seccion);
        }

        if (provField is not null && !string.IsNullOrWhiteSpace(codProveedor))
        {
            where.Add($"{C(provField)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
            pars.Add(codProveedor);
        }

        var sql = $"SELECT * FROM {C("ComRecibos")} WHERE {string.Join(" AND ", where)}";
        var rows = Ejecutar(connection, sql, pars);
        if (rows.Count == 0)
        {
            return false;
        }

        return rows.All(r => FirstBool(r, "Contabilizado"));
    }

    /// <summary>
    /// A row with no date always passes. The comparison uses only the date part and is inclusive,
    /// so a time later in the day of hasta still passes.
    /// </summary>
    private static bool FechaDentroDeRango(DateTime? fecha, DateTime? desde, DateTime? hasta)
    {
        if (!fecha.HasValue)
        {
            return true;
        }

        if (desde.HasValue && fecha.Value.Date < desde.Value.Date)
        {
            return false;
        }

        if (hasta.HasValue && fecha.Value.Date > hasta.Value.Date)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Orders try Fecha first and quotes try FechaPresupuesto first; each falls back through the
    /// same remaining names.
    /// </summary>
    private static DateTime? FechaComPrev(Dictionary<string, object?> row, bool pedido)
    {
        return pedido
            ? FirstDate(row, "Fecha", "FechaPedido", "FechaPresupuesto", "FechaEntrega")
            : FirstDate(row, "FechaPresupuesto", "Fecha", "FechaPedido", "FechaEntrega");
    }

    /// <summary>
    /// Reads the order flag across storage types: a bool, a non-zero integer or decimal, a double
    /// beyond 1e-06, or text such as "sí", "pedido", "1" or "-1". A missing column, a missing key
    /// or a null value means a quote.
    /// </summary>
    private static bool EsPedidoSegunFila(Dictionary<string, object?> row, string? pedidoField)
    {
        if (pedidoField is null || !row.TryGetValue(pedidoField, out var value) || value is null || value == DBNull.Value)
        {
            return false;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        if (value is short or int or long || value is decimal)
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0m;
        }

        if (value is double doubleValue)
        {
            return Math.Abs(doubleValue) > 1e-06;
        }

        var text = value.ToString()?.Trim() ?? string.Empty;
        return text.Equals("true", StringComparison.OrdinalIgnoreCase)
               || text.Equals("sí", StringComparison.OrdinalIgnoreCase)
               || text.Equals("si", StringComparison.OrdinalIgnoreCase)
               || text.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || text.Equals("pedido", StringComparison.OrdinalIgnoreCase)
               || text == "1"
               || text == "-1";
    }

    /// <summary>
    /// Appends predicates whose placeholder numbers continue from the existing parameters, so they
    /// must be called after the supplier predicate is in place. Date bounds are inclusive and are
    /// bound as date-only values.
    /// </summary>
    private static void AddCommonFilters(
        List<string> where,
        List<object> pars,
        string? seccionField,
        string? fechaField,
        DateTime? desde,
        DateTime? hasta,
        string seccion)
    {
        if (seccionField is not null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(seccionField)} = {DbEngineHelper.Placeholder(pars.Count + 1)}");
            pars.Add(seccion.Trim());
        }

        if (fechaField is not null && desde.HasValue)
        {
            where.Add($"{C(fechaField)} >= {DbEngineHelper.Placeholder(pars.Count + 1)}");
            pars.Add(desde.Value.Date);
        }

        if (fechaField is not null && hasta.HasValue)
        {
            where.Add($"{C(fechaField)} <= {DbEngineHelper.Placeholder(pars.Count + 1)}");
            pars.Add(hasta.Value.Date);
        }
    }

    /// <summary>
    /// Parameters are bound in list order as positions 1..n, matching the placeholder numbers built
    /// by the callers, with null sent as DBNull. Each row becomes a case-insensitive dictionary,
    /// and database nulls become null so the First helpers skip them.
    /// </summary>
    private static List<Dictionary<string, object?>> Ejecutar(
        DbConnection connection,
        string sql,
        List<object> parameters)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < parameters.Count; i++)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parameters[i] ?? DBNull.Value);
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Identifiers are quoted through the engine helper so that names such as "F.Albaran" or
    /// "Sección" can be used in SQL.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// The set ignores case, and callers treat an empty set as a table they cannot query.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection connection, string tabla)
    {
        return DbEngineHelper.ObtenerColumnasTabla(connection, tabla).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same as ResolverCampoOpcional, but throws and lists the tried names when none exists.
    /// </summary>
    private static string ResolverCampo(HashSet<string> fields, params string[] aliases)
    {
        var campo = ResolverCampoOpcional(fields, aliases);
        if (campo is null)
        {
            throw new InvalidOperationException($"No se encontró campo: {string.Join(", ", aliases)}");
        }

        return campo;
    }

    /// <summary>
    /// The first alias in candidate order wins. For example, if both "Seccion" and "Sección" exist,
    /// "Seccion" is used.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> fields, params string[] aliases)
    {
        return aliases.FirstOrDefault(fields.Contains);
    }

    /// <summary>
    /// A column that is present but null falls through to the next name. If no name yields a value,
    /// the result is an empty string, never null.
    /// </summary>
    private static string First(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value is not null)
            {
                return value.ToString() ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// A DateTime value is returned as is; other values are parsed with the current culture, and a
    /// value that does not parse moves on to the next name.
    /// </summary>
    private static DateTime? FirstDate(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value is not null)
            {
                if (value is DateTime dateTime)
                {
                    return dateTime;
                }

                if (DateTime.TryParse(value.ToString(), out var parsed))
                {
                    return parsed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only the first non-null value is parsed, so if its text is not numeric the result is zero
    /// without trying later names. The current culture is tried first, then the invariant one.
    /// </summary>
    private static decimal FirstDecimal(Dictionary<string, object?> row, params string[] names)
    {
        var value = First(row, names);
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var dec))
        {
            return dec;
        }

        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out dec))
        {
            return dec;
        }

        return 0m;
    }

    /// <summary>
    /// bool.TryParse covers the "True" and "False" text of bool values. Numeric flags count as true
    /// when they are "1" or "-1"; anything else, including an empty string, is false.
    /// </summary>
    private static bool FirstBool(Dictionary<string, object?> row, params string[] names)
    {
        var value = First(row, names);
        if (bool.TryParse(value, out var b))
        {
            return b;
        }

        return value == "1" || value == "-1" ||
               value.Equals("Sí", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Si", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("True", StringComparison.OrdinalIgnoreCase);
    }
}
