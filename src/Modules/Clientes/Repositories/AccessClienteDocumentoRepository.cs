/*
 * Reads a customer's sales documents and derives credit-risk figures and creation blocks from
 * them: quotes and orders from VenPrev, delivery notes from VenAlba, invoices from VenFacturas,
 * and receipts from VenRecibos. Before each query it lists the table's columns and takes the first
 * existing name from a list of aliases, so the same code works across schemas that name a field
 * differently. Ejecutar turns header rows into case-insensitive dictionaries, which the First*
 * helpers read back. Line data (served quantities, bases, VAT) is fetched in one batched query per
 * document set, grouped by document number and then keyed by (number, section). The public methods
 * open their own connection and pass it to the private readers; the risk figures feed
 * PorQueNoSePuedeCrear.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Repositories;

/// <summary>
/// Every public method opens and disposes its own company connection, so instances keep no state
/// between calls.
/// </summary>
public class AccessClienteDocumentoRepository : IClienteDocumentoRepository
{
    /// <summary>
    /// Each filter first fetches the whole family of documents and then narrows it in memory. The
    /// order states (Pendiente/Servido), the invoiced flag and the collected flag are computed per
    /// row by the readers, not by SQL. An unknown filter value yields an empty list. A missing
    /// client column makes ResolverCampo throw, and this method does not catch it.
    /// </summary>
    public List<ClienteDocumentoResumen> ObtenerDocumentos(string codCliente, ClienteDocumentoFiltro filtro, DateTime? fechaDesde, DateTime? fechaHasta, string seccion)
    {
        // A blank customer code returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(codCliente)) return [];
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // The switch runs inside the using scope, so every reader finishes before the connection
        // is disposed. Presupuestos passes pedido=false and every Pedidos filter passes
        // pedido=true to the same VenPrev reader.
        return filtro switch
        {
            ClienteDocumentoFiltro.Presupuestos => ObtenerVenPrev(connection, codCliente, false, fechaDesde, fechaHasta, seccion),
            ClienteDocumentoFiltro.PedidosTodos => ObtenerVenPrev(connection, codCliente, true, fechaDesde, fechaHasta, seccion),
            ClienteDocumentoFiltro.PedidosPendientes => ObtenerVenPrev(connection, codCliente, true, fechaDesde, fechaHasta, seccion).Where(d => d.Estado.Equals("Pendiente", StringComparison.OrdinalIgnoreCase)).ToList(),
            ClienteDocumentoFiltro.PedidosServidos => ObtenerVenPrev(connection, codCliente, true, fechaDesde, fechaHasta, seccion).Where(d => d.Estado.Equals("Servido", StringComparison.OrdinalIgnoreCase)).ToList(),
            ClienteDocumentoFiltro.AlbaranesTodos => ObtenerAlbaranes(connection, codCliente, fechaDesde, fechaHasta, seccion),
            ClienteDocumentoFiltro.AlbaranesSinFacturar => ObtenerAlbaranes(connection, codCliente, fechaDesde, fechaHasta, seccion).Where(d => !d.Facturado).ToList(),
            ClienteDocumentoFiltro.AlbaranesFacturados => ObtenerAlbaranes(connection, codCliente, fechaDesde, fechaHasta, seccion).Where(d => d.Facturado).ToList(),
            ClienteDocumentoFiltro.FacturasTodas => ObtenerFacturas(connection, codCliente, fechaDesde, fechaHasta, seccion),
            ClienteDocumentoFiltro.FacturasCobradas => ObtenerFacturas(connection, codCliente, fechaDesde, fechaHasta, seccion).Where(d => d.Cobrado).ToList(),
            ClienteDocumentoFiltro.FacturasSinCobrar => ObtenerFacturas(connection, codCliente, fechaDesde, fechaHasta, seccion).Where(d => !d.Cobrado).ToList(),
            _ => [],
        };
    }

    /// <summary>
    /// Returns the credit limit stored on the customer record. It returns 0 for a blank code, a
    /// missing table or column, a missing row, a NULL value, or any exception, so callers cannot
    /// tell "no limit configured" apart from a read failure.
    /// </summary>
    public decimal LeerLimiteRiesgo(string codCliente)
    {
        if (string.IsNullOrWhiteSpace(codCliente)) return 0;
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            // An empty column set means the Clientes table could not be described, so there is
            // nothing to query.
            var campos = ObtenerCampos(connection, "Clientes");
            if (campos.Count == 0) return 0;
            // The aliases are tried in order, so Riesgo takes priority over RiesgoMaximo and
            // LimiteRiesgo when several exist.
            var campoRiesgo = ResolverCampoOpcional(campos, "Riesgo", "RiesgoMaximo", "LimiteRiesgo");
            var campoCliente = ResolverCampoOpcional(campos, "CodCliente", "Cliente", "CodigoCliente");
            if (campoRiesgo is null || campoCliente is null) return 0;

            using var command = connection.CreateCommand();
            // Only one row is needed, and the two engines spell that differently: PostgreSQL uses
            // a trailing LIMIT 1, the other engine uses TOP 1 after SELECT.
            command.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {C(campoRiesgo)} FROM {C("Clientes")} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)} LIMIT 1"
                : $"SELECT TOP 1 {C(campoRiesgo)} FROM {C("Clientes")} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)}";
            // The code is trimmed here, so a value with stray spaces still matches the stored key.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codCliente.Trim());
            var valor = command.ExecuteScalar();
            if (valor is null || valor is DBNull) return 0;
            // Common numeric provider types are converted directly. Any other type is turned into
            // invariant-culture text and parsed by RiesgoDelCliente.LeerLimite.
            if (valor is decimal d) return d;
            if (valor is double doubleValue) return (decimal)doubleValue;
            if (valor is int intValue) return intValue;
            return RiesgoDelCliente.LeerLimite(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // Pedidos abiertos, albaranes no facturados y recibos pendientes del cliente — la "Riesgo usado".
    public decimal CalcularRiesgoUsado(string codCliente)
    {
        // Returns only the total of the breakdown, so it runs the same three reads as
        // DetalleDelRiesgoUsado.
        return CalcularRiesgoUsadoDesglosado(codCliente).Total;
    }

    /// <summary>
    /// Sums the detail lines per origin and passes the three subtotals in the order pedido,
    /// albarán, recibo.
    /// </summary>
    public RiesgoUsadoCliente CalcularRiesgoUsadoDesglosado(string codCliente)
    {
        var detalle = DetalleDelRiesgoUsado(codCliente);
        return new RiesgoUsadoCliente(
            detalle.Where(l => l.Origen == OrigenRiesgoUsado.Pedido).Sum(l => l.Importe),
            detalle.Where(l => l.Origen == OrigenRiesgoUsado.Albaran).Sum(l => l.Importe),
            detalle.Where(l => l.Origen == OrigenRiesgoUsado.Recibo).Sum(l => l.Importe));
    }

    /// <summary>
    /// Builds one line per item that counts toward used risk: pending orders, unbilled delivery
    /// notes and pending receipts. No date range or section is applied, so all of the customer's
    /// documents are considered. Database errors are not caught here and reach the caller.
    /// </summary>
    public List<LineaRiesgoUsado> DetalleDelRiesgoUsado(string codCliente)
    {
        var lineas = new List<LineaRiesgoUsado>();
        if (string.IsNullOrWhiteSpace(codCliente)) return lineas;
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // Pending orders are those whose lines are not all fully served, as computed by
        // ResolverServidoEnLote. Quotes are excluded because pedido is true.
        lineas.AddRange(ObtenerVenPrev(connection, codCliente, true, null, null, string.Empty)
            .Where(d => d.Estado.Equals("Pendiente", StringComparison.OrdinalIgnoreCase))
            .Select(d => new LineaRiesgoUsado(OrigenRiesgoUsado.Pedido, d.Numero, d.Seccion, d.Fecha, d.Total)));

        // A delivery note counts only while it has no invoice number and no Facturado flag.
        lineas.AddRange(ObtenerAlbaranes(connection, codCliente, null, null, string.Empty)
            .Where(d => !d.Facturado)
            .Select(d => new LineaRiesgoUsado(OrigenRiesgoUsado.Albaran, d.Numero, d.Seccion, d.Fecha, d.Total)));

        lineas.AddRange(RecibosPendientes(connection, codCliente));
        return lineas;
    }

    /// <summary>
    /// Selects the customer's receipts that are still open. Returns an empty list when VenRecibos
    /// has no columns or no client column. The customer code is passed untrimmed.
    /// </summary>
    private static List<LineaRiesgoUsado> RecibosPendientes(DbConnection connection, string codCliente)
    {
        var campos = ObtenerCampos(connection, "VenRecibos");
        if (campos.Count == 0) return [];
        var campoCliente = ResolverCampoOpcional(campos, "CodCliente", "Cliente", "CodigoCliente");
        if (campoCliente is null) return [];

        // All columns are read, because the status and amount fields are looked up by name
        // afterwards and any of them may be absent.
        var sql = $"SELECT * FROM {C("VenRecibos")} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)}";
        var rows = Ejecutar(connection, sql, [codCliente]);
        return rows
            .Where(row => (!FirstBool(row, "Realizado") || FirstBool(row, "PdteVencimiento")) && !FirstBool(row, "Contabilizado"))
            .Select(row => new LineaRiesgoUsado(
                OrigenRiesgoUsado.Recibo,
                First(row, "NumFactura", "NumRecibo", "Numero"),
                First(row, "Seccion"),
                FirstDate(row, "FechaVencimiento", "Vencimiento", "Fecha"),
                FirstDecimal(row, "Importe", "Total", "Bruto")))
            .ToList();
    }

    /// <summary>
    /// Returns the two block flags of the customer record. Missing columns read as false. A blank
    /// code, a missing row or any exception returns (false, false), which is the same as no block.
    /// </summary>
    public (bool PorRiesgo, bool Preventivo) LeerBloqueos(string codCliente)
    {
        if (string.IsNullOrWhiteSpace(codCliente)) return (false, false);
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            var campos = ObtenerCampos(connection, "Clientes");
            var campoCliente = ResolverCampoOpcional(campos, "CodCliente", "Cliente", "CodigoCliente");
            if (campoCliente is null) return (false, false);
            // SELECT * is used so that missing flag columns simply read as false instead of
            // failing the query.
            var rows = Ejecutar(connection, $"SELECT * FROM {C("Clientes")} WHERE {C(campoCliente)} = {DbEngineHelper.Placeholder(1)}", [codCliente.Trim()]);
            if (rows.Count == 0) return (false, false);
            var porRiesgo = FirstBool(rows[0], "BloquearPorRiesgo");
            var preventivo = FirstBool(rows[0], "BloqueoPreventivo");
            return (porRiesgo, preventivo);
        }
        catch (Exception)
        {
            return (false, false);
        }
    }

    /// <summary>
    /// Returns a localized reason why a document of this type cannot be created for the customer,
    /// or null when creation is allowed. Invoices are never blocked here.
    /// </summary>
    public string? PorQueNoSePuedeCrear(TipoDeDocumentoDeVenta tipo, string codCliente)
    {
        if (tipo == TipoDeDocumentoDeVenta.Factura) return null;
        var (bloqueoRiesgo, bloqueoPreventivo) = LeerBloqueos(codCliente);
        // The limit and the used risk are only read when at least one block flag is set, which
        // saves the extra queries in the common case.
        if (!bloqueoRiesgo && !bloqueoPreventivo) return null;

        var limite = LeerLimiteRiesgo(codCliente);
        var usado = 0m;
        // The used amount is supplied as a callback that also stores it in usado. If
        // RiesgoDelCliente.Bloqueo never invokes it, usado stays 0, and it is only shown in the
        // PorRiesgo message.
        var resultado = RiesgoDelCliente.Bloqueo(tipo, bloqueoRiesgo, bloqueoPreventivo, limite, () => usado = CalcularRiesgoUsadoDesglosado(codCliente).Total);
        return resultado switch
        {
            BloqueoDeDocumento.PorRiesgo => string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Clientes.Bloqueo.PorRiesgo", "No se puede crear: este cliente ha superado su riesgo. Tiene un límite de {0} y lleva {1}."),
                limite.ToString("N2", CultureInfo.CurrentCulture), usado.ToString("N2", CultureInfo.CurrentCulture)),
            BloqueoDeDocumento.Preventivo => LanguageService.T("Clientes.Bloqueo.Preventivo", "Este cliente tiene un bloqueo preventivo: no se le pueden hacer presupuestos, pedidos ni albaranes."),
            _ => null,
        };
    }

    // Campos que podrían indicar si un VenPrev es presupuesto o pedido.
    private static List<ClienteDocumentoResumen> ObtenerVenPrev(DbConnection connection, string codCliente, bool pedido, DateTime? fechaDesde, DateTime? fechaHasta, string seccion)
    {
        var campos = ObtenerCampos(connection, "VenPrev");
        if (campos.Count == 0) return [];
        var campoCliente = ResolverCampo(campos, "CodCliente", "Cliente", "CodigoCliente");
        var pedidoField = ResolverCampoOpcional(campos, "Pedido", "EsPedido", "TipoPedido");
        var seccionField = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var parametros = new List<object?>();
        // Each placeholder index is computed from parametros.Count before the matching value is
        // added, so placeholder N always binds the N-th value in Ejecutar.
        var where = new List<string> { $"{C(campoCliente)} = {DbEngineHelper.Placeholder(parametros.Count + 1)}" };
        parametros.Add(codCliente);
        // The section filter applies only when the column exists and a section was given. A blank
        // section means all sections.
        if (seccionField is not null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(seccionField)} = {DbEngineHelper.Placeholder(parametros.Count + 1)}");
            parametros.Add(seccion.Trim());
        }

        // The date range is not added to the SQL, because the date column to use depends on
        // whether the row is an order or a quote (see FechaVenPrev).
        var sql = $"SELECT * FROM {C("VenPrev")} WHERE {string.Join(" AND ", where)}";
        // The sort column is the first existing candidate, which may be a number column rather
        // than a date when the table has no date column.
        var fechaOrdenable = ResolverCampoOpcional(campos, "FechaPresupuesto", "FechaPedido", "Fecha", "NumPedido", "NumPresupuesto", "NumPrev");
        if (fechaOrdenable is not null) sql += " ORDER BY " + C(fechaOrdenable) + " DESC";
        var rows = Ejecutar(connection, sql, parametros);

        // Filtrado delegado al helper puro: testeable aparte.
        var visibles = rows
            .Where(row => EsPedidoSegunFila(row, pedidoField) == pedido)
            .Where(row => FechaDentroDeRango(FechaVenPrev(row, pedido), fechaDesde, fechaHasta))
            .ToList();

        // Computes (number, section) once per visible row, in the same order as visibles. The Zip
        // at the end depends on that alignment. Orders prefer NumPedido and quotes prefer Numero,
        // skipping candidates that hold zero.
        var pares = visibles
            .Select(row => (pedido
                ? FirstNonZero(row, "NumPedido", "Numero", "NumDoc", "NumPrev", "NumPresupuesto")
                : FirstNonZero(row, "Numero", "NumPresupuesto", "NumPrev", "NumDoc", "NumPedido"),
                First(row, "Seccion", "Sección")))
            .ToList();

        // Líneas de VenPrevLin leídas en LOTE: sirven para el servido de los pedidos
        // (el campo Servido del cabecero no es fiable) y para las bases e IVA.
        string[] camposDeNumero = ["Numero", "NumPedido", "NumPresupuesto", "NumDoc", "NumPrev"];
        // Stays null when VenPrevLin has no usable number column or there are no numbers. The
        // batch helpers then read the lines themselves or return no data.
        Dictionary<string, List<Dictionary<string, object?>>>? lineasPresupuestos = null;
        var camposLineas = ObtenerCampos(connection, "VenPrevLin");
        var numFieldLineas = camposLineas.Count > 0 ? ResolverCampoOpcional(camposLineas, camposDeNumero) : null;
        if (numFieldLineas is not null)
        {
            // Blank numbers are dropped and duplicates collapsed, so each number is sent to the
            // database once.
            var numerosUnicos = pares.Select(ns => ns.Item1).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            if (numerosUnicos.Count > 0)
                lineasPresupuestos = LeerLineasPorNumero(connection, "VenPrevLin", numFieldLineas, numerosUnicos, codCliente);
        }

        // Served status is only resolved for orders. Quotes get an empty map, and MapVenPrev then
        // ignores it.
        var servidoPorNumero = pedido ? ResolverServidoEnLote(connection, codCliente, pares, lineasPresupuestos) : new Dictionary<(string N, string S), bool>();
        var baseIvaPorNumero = ResolverBaseIvaEnLote(connection, codCliente, "VenPrevLin", camposDeNumero, pares, lineasPresupuestos);

        // Pairs each row with its precomputed number and section. Both lists come from visibles,
        // so they have equal length and order.
        return visibles.Zip(pares, (row, ns) => MapVenPrev(row, ns.Item1, ns.Item2, pedido, servidoPorNumero, baseIvaPorNumero)).ToList();
    }

    /// <summary>
    /// A row with no readable date is always kept. Only calendar days are compared, so both ends
    /// are inclusive whatever the time part: a value late on the hasta day still passes.
    /// </summary>
    private static bool FechaDentroDeRango(DateTime? fecha, DateTime? desde, DateTime? hasta)
    {
        if (fecha is null) return true;
        if (desde is not null)
        {
            var d = fecha.Value.Date;
            if (d < desde.Value.Date) return false;
        }
        if (hasta is not null)
        {
            var h = fecha.Value.Date;
            if (h > hasta.Value.Date) return false;
        }
        return true;
    }

    /// <summary>
    /// Orders look at order-date columns first and quotes at quote-date columns first. Each falls
    /// back to the other type's columns and to the abbreviated spellings.
    /// </summary>
    private static DateTime? FechaVenPrev(Dictionary<string, object?> row, bool pedido)
    {
        if (pedido) return FirstDate(row, "FechaPedido", "FechaPresupuesto", "Fecha", "F.Pedido", "FPedido", "F.Presupuesto", "FPresupuesto");
        return FirstDate(row, "FechaPresupuesto", "FechaPedido", "Fecha", "F.Presupuesto", "FPresupuesto", "F.Pedido", "FPedido");
    }

    // Con Pedido → true/-1/"sí"/distinto de cero. Sin campo Pedido → se considera presupuesto.
    private static bool EsPedidoSegunFila(Dictionary<string, object?> row, string? pedidoField)
    {
        // Without a Pedido-type column every row is treated as a quote, so the Pedidos filters
        // return nothing on such schemas.
        if (pedidoField is null) return false;
        if (!row.TryGetValue(pedidoField, out var valor) || valor is null || valor is DBNull) return false;
        if (valor is bool b) return b;
        if (valor is short s) return s != 0;
        if (valor is int i) return i != 0;
        if (valor is long l) return l != 0;
        if (valor is decimal d) return d != 0;
        // Doubles are compared with a small tolerance, so a stored 0.0000001 still counts as not
        // an order.
        if (valor is double db) return Math.Abs(db) > 1e-6;
        // Text values are matched case-insensitively against affirmative words. "1" and "-1" are
        // also accepted, covering boolean columns stored as -1 for true.
        var texto = valor.ToString()?.Trim() ?? string.Empty;
        return texto.Equals("true", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("sí", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("si", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("pedido", StringComparison.OrdinalIgnoreCase)
            || texto == "1"
            || texto == "-1";
    }

    /// <summary>
    /// Builds the summary for one VenPrev row. Served status and base/VAT are looked up by the
    /// exact (number, section) pair used when the maps were built. A missing entry gives not served
    /// and (0, 0).
    /// </summary>
    private static ClienteDocumentoResumen MapVenPrev(Dictionary<string, object?> row, string numero, string seccion, bool pedido, Dictionary<(string N, string S), bool> servidoPorNumero, Dictionary<(string N, string S), (decimal Base, decimal Iva)> baseIvaPorNumero)
    {
        // Quotes are never marked served, whatever the map contains.
        var servido = pedido && servidoPorNumero.TryGetValue((numero, seccion), out var s) && s;
        var (baseImponible, cuotaIva) = baseIvaPorNumero.TryGetValue((numero, seccion), out var totales) ? totales : (0m, 0m);
        return new ClienteDocumentoResumen
        {
            Tipo = pedido ? "Pedido" : "Presupuesto",
            Numero = numero,
            Seccion = seccion,
            CodCliente = First(row, "CodCliente", "Cliente", "CodigoCliente"),
            Fecha = FechaVenPrev(row, pedido),
            Total = FirstDecimal(row, "Total", "Bruto", "TotalDocumento", "Importe"),
            BaseImponible = baseImponible,
            CuotaIva = cuotaIva,
            Estado = pedido ? (servido ? "Servido" : "Pendiente") : "",
            Observaciones = First(row, "Observaciones", "Observaciones1", "Observacions"),
        };
    }

    // Lee en UNA sola query las líneas de todos los números indicados DEL CLIENTE (los números se
    // repiten de un cliente a otro), agrupadas por número.
    private static Dictionary<string, List<Dictionary<string, object?>>> LeerLineasPorNumero(DbConnection connection, string tablaLineas, string numField, List<string> numeros, string codCliente)
    {
        // Placeholders 1..n are prepared for the numbers. ComparacionEnListaPorTipo builds the
        // matching condition and fills parametros.
        var parametros = new List<object?>();
        var placeholders = new List<string>();
        for (var i = 1; i <= numeros.Count; i++) placeholders.Add(DbEngineHelper.Placeholder(i));
        var condicion = DbEngineHelper.ComparacionEnListaPorTipo(connection, tablaLineas, numField, numeros, placeholders, parametros);
        parametros.Add(codCliente);
        // The client placeholder index is read from parametros.Count after the client value is
        // added, so it always binds the last value. The lines table must have a client column, or
        // ResolverCampo throws.
        var sql = $"SELECT * FROM {C(tablaLineas)} WHERE {condicion} AND {C(ResolverCampo(ObtenerCampos(connection, tablaLineas), "CodCliente", "Cliente", "CodigoCliente"))} = {DbEngineHelper.Placeholder(parametros.Count)}";
        // Rows are grouped by the raw text of the number column, case-insensitively, so lookups
        // must use the same text as the header number.
        return Ejecutar(connection, sql, parametros)
            .GroupBy(r => First(r, numField), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
    }

    // Resuelve si cada pedido está servido completamente consultando las LÍNEAS, no el cabecero.
    // Con UNA sola query a VenPrevLin para todos los pedidos.
    private static Dictionary<(string N, string S), bool> ResolverServidoEnLote(DbConnection connection, string codCliente, List<(string Numero, string Seccion)> pedidos, Dictionary<string, List<Dictionary<string, object?>>>? lineasYaLeidas = null)
    {
        var resultado = new Dictionary<(string N, string S), bool>();
        var numeros = pedidos.Select(p => p.Numero).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (numeros.Count == 0) return resultado;
        var lineas = ObtenerCampos(connection, "VenPrevLin");
        if (lineas.Count == 0) return resultado;
        var numField = ResolverCampoOpcional(lineas, "Numero", "NumPedido", "NumPresupuesto", "NumDoc", "NumPrev");
        var secField = ResolverCampoOpcional(lineas, "Seccion", "Sección");
        var cantField = ResolverCampoOpcional(lineas, "Cantidad", "Unidades");
        var servField = ResolverCampoOpcional(lineas, "CantidadServida", "Servido", "CantidadAlbaranada");
        if (numField is null || cantField is null || servField is null) return resultado;

        // Si el llamador ya ha leído las líneas en lote, no las releemos (evita doble viaje a BD).
        var porNumero = lineasYaLeidas ?? LeerLineasPorNumero(connection, "VenPrevLin", numField, numeros, codCliente);

        // Duplicate pairs are skipped, and so are pairs already resolved. A number with no lines
        // at all is stored as not served.
        foreach (var (pedido, seccion) in pedidos.Distinct())
        {
            if (string.IsNullOrWhiteSpace(pedido) || resultado.ContainsKey((pedido, seccion))) continue;
            if (!porNumero.TryGetValue(pedido, out var delPedido)) { resultado[(pedido, seccion)] = false; continue; }
            var filtradas = delPedido;
            // When a section is known, only lines of that section are kept, because the same
            // number can exist in several sections.
            if (secField is not null && !string.IsNullOrWhiteSpace(seccion))
            {
                // The non-null field name is copied to a local so the lambda captures a value the
                // compiler knows is not null.
                var secFieldSeguro = secField;
                filtradas = delPedido.Where(r => First(r, secFieldSeguro).Equals(seccion, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Sin líneas → no se puede comprobar → se considera pendiente por defecto.
            var servido = filtradas.Count > 0 && filtradas.All(r => FirstDecimal(r, servField) >= FirstDecimal(r, cantField));
            resultado[(pedido, seccion)] = servido;
        }
        return resultado;
    }

    // Suma base e IVA de TODAS las líneas de cada documento.
    private static Dictionary<(string N, string S), (decimal Base, decimal Iva)> ResolverBaseIvaEnLote(DbConnection connection, string codCliente, string tablaLineas, string[] camposNumeroCandidatos, List<(string Numero, string Seccion)> documentos, Dictionary<string, List<Dictionary<string, object?>>>? lineasYaLeidas = null)
    {
        var resultado = new Dictionary<(string N, string S), (decimal Base, decimal Iva)>();
        var numerosUnicos = documentos.Select(d => d.Numero).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (numerosUnicos.Count == 0) return resultado;
        var campos = ObtenerCampos(connection, tablaLineas);
        if (campos.Count == 0) return resultado;
        var campoNum = ResolverCampoOpcional(campos, camposNumeroCandidatos);
        var campoBase = ResolverCampoOpcional(campos, "BaseImponible");
        var campoIva = ResolverCampoOpcional(campos, "CuotaIva");
        var campoRecargo = ResolverCampoOpcional(campos, "CuotaRecargo");
        if (campoNum is null || (campoBase is null && campoIva is null)) return resultado;
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");

        // Reusar las líneas ya leídas si las hay (siempre que se hayan leído sobre los mismos
        // números y la misma columna de número de línea).
        var porNumero = lineasYaLeidas ?? LeerLineasPorNumero(connection, tablaLineas, campoNum, numerosUnicos, codCliente);

        foreach (var (numero, seccion) in documentos.Distinct())
        {
            if (string.IsNullOrWhiteSpace(numero) || resultado.ContainsKey((numero, seccion))) continue;
            // A document with no lines gets (0, 0) explicitly, so it differs from a document
            // skipped for a blank number.
            if (!porNumero.TryGetValue(numero, out var lineasDoc)) { resultado[(numero, seccion)] = (0m, 0m); continue; }
            var filtradas = lineasDoc;
            if (campoSeccion is not null && !string.IsNullOrWhiteSpace(seccion))
            {
                var secFieldSeguro = campoSeccion;
                filtradas = lineasDoc.Where(r => First(r, secFieldSeguro).Equals(seccion, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // A missing base or VAT column contributes zero instead of aborting, so one of the two
            // totals can still be filled.
            var sumaBase = campoBase is null ? 0m : filtradas.Sum(r => FirstDecimal(r, campoBase));
            var sumaIva = (campoIva is null ? 0m : filtradas.Sum(r => FirstDecimal(r, campoIva))) + (campoRecargo is null ? 0m : filtradas.Sum(r => FirstDecimal(r, campoRecargo)));
            resultado[(numero, seccion)] = (sumaBase, sumaIva);
        }
        return resultado;
    }

    /// <summary>
    /// Reads the customer's delivery notes. Unlike VenPrev, the section and date filters go into
    /// the SQL through AddCommonFilters, because the date column is fixed for this table. The base
    /// and VAT come from VenAlbaLin in one batched query.
    /// </summary>
    private static List<ClienteDocumentoResumen> ObtenerAlbaranes(DbConnection connection, string codCliente, DateTime? fechaDesde, DateTime? fechaHasta, string seccion)
    {
        var campos = ObtenerCampos(connection, "VenAlba");
        if (campos.Count == 0) return [];
        var campoCliente = ResolverCampo(campos, "CodCliente", "Cliente", "CodigoCliente");
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var campoFecha = ResolverCampoOpcional(campos, "FechaAlbaran", "FAlbaran", "Fecha", "F.Albaran");
        var parametros = new List<object?>();
        var where = new List<string> { $"{C(campoCliente)} = {DbEngineHelper.Placeholder(parametros.Count + 1)}" };
        parametros.Add(codCliente);
        AddCommonFilters(where, parametros, campoSeccion, campoFecha, fechaDesde, fechaHasta, seccion);
        var sql = $"SELECT * FROM {C("VenAlba")} WHERE {string.Join(" AND ", where)}";
        if (campoFecha is not null) sql += " ORDER BY " + C(campoFecha) + " DESC";
        var rows = Ejecutar(connection, sql, parametros);

        // Bases e IVA agregados por línea en LOTE: una sola query para todos los albaranes.
        var documentos = rows.Select(row => (First(row, "NumAlbaran", "NAlbaran", "Numero", "NumAlba"), First(row, "Seccion", "Sección"))).ToList();
        // No pre-read lines are passed, so ResolverBaseIvaEnLote queries VenAlbaLin itself with
        // the first matching number column.
        var baseIvaPorNumero = ResolverBaseIvaEnLote(connection, codCliente, "VenAlbaLin", ["NumAlbaran", "NAlbaran", "Numero", "NumAlba"], documentos);

        return rows
            .Select(row =>
            {
                var numero = First(row, "NumAlbaran", "NAlbaran", "Numero", "NumAlba");
                var seccionActual = First(row, "Seccion", "Sección");
                var (baseImponible, cuotaIva) = baseIvaPorNumero.TryGetValue((numero, seccionActual), out var totales) ? totales : (0m, 0m);
                return new ClienteDocumentoResumen
                {
                    Tipo = "Albarán",
                    Numero = numero,
                    NumeroRelacionado = First(row, "NumFactura", "NFactura", "Factura"),
                    Seccion = seccionActual,
                    CodCliente = First(row, "CodCliente", "Cliente", "CodigoCliente"),
                    Fecha = FirstDate(row, "FechaAlbaran", "FAlbaran", "Fecha", "F.Albaran"),
                    FechaRelacionada = FirstDate(row, "FechaFactura", "F.Factura"),
                    Total = FirstDecimal(row, "Total", "Bruto", "TotalDocumento", "Importe"),
                    BaseImponible = baseImponible,
                    CuotaIva = cuotaIva,
                    Facturado = !string.IsNullOrWhiteSpace(First(row, "NumFactura", "NFactura", "Factura")) || FirstBool(row, "Facturado"),
                    Observaciones = First(row, "Observaciones", "Observaciones1", "Observacions"),
                };
            })
            .ToList();
    }

    /// <summary>
    /// Reads the customer's invoices. The section and date filters go into the SQL. Collection
    /// state is resolved from receipts in one batch, and base and VAT come from the three header
    /// slots rather than from lines. Throws when the table lacks a client or invoice-number column.
    /// </summary>
    private static List<ClienteDocumentoResumen> ObtenerFacturas(DbConnection connection, string codCliente, DateTime? fechaDesde, DateTime? fechaHasta, string seccion)
    {
        var campos = ObtenerCampos(connection, "VenFacturas");
        if (campos.Count == 0) return [];
        var campoCliente = ResolverCampo(campos, "CodCliente", "Cliente", "CodigoCliente");
        var facturaField = ResolverCampo(campos, "NumFactura", "NFactura", "Factura");
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var campoFecha = ResolverCampoOpcional(campos, "FechaFactura", "Fecha", "F.Factura");
        var parametros = new List<object?>();
        var where = new List<string> { $"{C(campoCliente)} = {DbEngineHelper.Placeholder(parametros.Count + 1)}" };
        parametros.Add(codCliente);
        AddCommonFilters(where, parametros, campoSeccion, campoFecha, fechaDesde, fechaHasta, seccion);
        var sql = $"SELECT * FROM {C("VenFacturas")} WHERE {string.Join(" AND ", where)}";
        if (campoFecha is not null) sql += " ORDER BY " + C(campoFecha) + " DESC";
        var rows = Ejecutar(connection, sql, parametros);

        // Cobro por factura(s) resuelto en LOTE: una sola query de recibos para todas las facturas.
        var facturas = rows.Select(row => (First(row, facturaField), First(row, "Seccion", "Sección"))).ToList();
        var cobradaPorFactura = ResolverFacturasCobradasEnLote(connection, facturas, codCliente);
        // Loads the set of substituted ticket numbers once per call. Each invoice is then matched
        // against it by its trimmed NumSerieFactura.
        var sustituidos = new AccessSustitucionesRepository().NumerosDeTicketsSustituidos();

        return rows
            .Select(row =>
            {
                var numero = First(row, facturaField);
                var seccionActual = First(row, "Seccion", "Sección");
                // An invoice missing from the map (blank number) or with no receipts reads as not
                // collected.
                var cobrada = cobradaPorFactura.TryGetValue((numero, seccionActual), out var c) && c;
                var numSerie = First(row, "NumSerieFactura").Trim();
                // An empty series never matches, so invoices without NumSerieFactura are never
                // marked substituted.
                var sustituida = numSerie.Length > 0 && sustituidos.Contains(numSerie);
                var base1 = FirstDecimal(row, "BaseImponible1");
                var base2 = FirstDecimal(row, "BaseImponible2");
                var base3 = FirstDecimal(row, "BaseImponible3");
                // Base and tax are the sums of the three header slots. Example: bases 100, 50 and
                // 0 with taxes 21, 5 and 0 give 150 and 26.
                var totalBase = base1 + base2 + base3;
                var tiva1 = FirstDecimal(row, "TIva1");
                var tiva2 = FirstDecimal(row, "TIva2");
                var tiva3 = FirstDecimal(row, "TIva3");
                var totalCuota = tiva1 + tiva2 + tiva3;
                return new ClienteDocumentoResumen
                {
                    Tipo = "Factura",
                    Numero = numero,
                    Serie = numSerie,
                    Seccion = seccionActual,
                    CodCliente = First(row, "CodCliente", "Cliente", "CodigoCliente"),
                    Fecha = FirstDate(row, "FechaFactura", "Fecha", "F.Factura"),
                    Total = FirstDecimal(row, "Total", "Bruto", "Importe"),
                    BaseImponible = totalBase,
                    CuotaIva = totalCuota,
                    Cobrado = cobrada,
                    Estado = sustituida ? (cobrada ? "Cobrada · sustituida por factura" : "Sustituida por factura") : (cobrada ? "Cobrada" : "Sin cobrar"),
                    SustituidaPorOtraFactura = sustituida,
                    Observaciones = First(row, "Observaciones1", "Linea1", "Observaciones"),
                };
            })
            .ToList();
    }

    // Resuelve cobro para VARIAS facturas a la vez leyendo los recibos en UNA sola query:
    // agrupamos por NumFactura y miramos si TODOS están Contabilizado.
    private static Dictionary<(string N, string S), bool> ResolverFacturasCobradasEnLote(DbConnection connection, List<(string Numero, string Seccion)> facturas, string codCliente)
    {
        var resultado = new Dictionary<(string N, string S), bool>();
        var numeros = facturas.Select(f => f.Numero).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (numeros.Count == 0) return resultado;
        var campos = ObtenerCampos(connection, "VenRecibos");
        if (campos.Count == 0) return resultado;
        var facturaField = ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura");
        if (facturaField is null) return resultado;
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var campoCliente = ResolverCampoOpcional(campos, "CodCliente", "Cliente", "CodigoCliente");
        var parametros = new List<object?>();
        var placeholders = new List<string>();
        for (var i = 1; i <= numeros.Count; i++) placeholders.Add(DbEngineHelper.Placeholder(i));
        var where = new List<string> { DbEngineHelper.ComparacionEnListaPorTipo(connection, "VenRecibos", facturaField, numeros, placeholders, parametros) };
        // The customer restriction is optional. It is skipped when the receipts table has no
        // client column or the code is blank, and then receipts are matched by invoice number
        // alone.
        if (campoCliente is not null && !string.IsNullOrWhiteSpace(codCliente))
        {
            // The client value is added before its placeholder is computed, so
            // Placeholder(parametros.Count) points at this value.
            parametros.Add(codCliente);
            where.Add($"{C(campoCliente)} = {DbEngineHelper.Placeholder(parametros.Count)}");
        }
        var sql = $"SELECT * FROM {C("VenRecibos")} WHERE {string.Join(" AND ", where)}";
        var todos = Ejecutar(connection, sql, parametros);
        var porNumero = todos.GroupBy(r => First(r, facturaField), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var (numero, seccion) in facturas.Distinct())
        {
            if (string.IsNullOrWhiteSpace(numero) || resultado.ContainsKey((numero, seccion))) continue;
            if (!porNumero.TryGetValue(numero, out var recibos)) { resultado[(numero, seccion)] = false; continue; }
            var filtradas = recibos;
            if (campoSeccion is not null && !string.IsNullOrWhiteSpace(seccion))
            {
                var secFieldSeguro = campoSeccion;
                filtradas = recibos.Where(r => First(r, secFieldSeguro).Equals(seccion, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Collected means the invoice has at least one receipt in its section and every one of
            // them is Contabilizado. Example: three receipts with two posted give not collected.
            var cobrada = filtradas.Count > 0 && filtradas.All(r => FirstBool(r, "Contabilizado"));
            resultado[(numero, seccion)] = cobrada;
        }
        return resultado;
    }

    /// <summary>
    /// Appends the optional section and date conditions. Each placeholder uses pars.Count + 1
    /// before the value is added, which keeps the SQL indices in step with the parameter list.
    /// Nothing is added when the matching column was not found.
    /// </summary>
    private static void AddCommonFilters(
        List<string> where,
        List<object?> pars,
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
            // Only the date part is sent, so the lower bound starts at midnight of the desde day.
            pars.Add(desde.Value.Date);
        }

        if (fechaField is not null && hasta.HasValue)
        {
            where.Add($"{C(fechaField)} <= {DbEngineHelper.Placeholder(pars.Count + 1)}");
            pars.Add(hasta.Value.Date);
        }
    }

    /// <summary>
    /// Runs a query and copies every row into a case-insensitive name-to-value dictionary.
    /// Parameters are bound in list order as parameter 1..n, so the placeholder numbers in the SQL
    /// must follow that order. Null parameters are sent as DBNull.
    /// </summary>
    private static List<Dictionary<string, object?>> Ejecutar(DbConnection connection, string sql, List<object?> parameters)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < parameters.Count; i++)
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), parameters[i] ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        while (reader?.Read() == true)
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Database NULL is stored as null, which makes the First* helpers skip that column and
            // try the next candidate.
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Identifiers are quoted by DbEngineHelper.Comillas for the current engine, which allows names
    /// such as "Sección" or "F.Albaran". Values never go through here; they are always bound as
    /// parameters.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// An empty set is returned when DbEngineHelper reports no columns, and every reader treats
    /// that as "table not available".
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection connection, string table)
        => DbEngineHelper.ObtenerColumnasTabla(connection, table).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same as ResolverCampoOpcional, but throws InvalidOperationException listing the aliases when
    /// none exists. It is used only for columns a query cannot do without.
    /// </summary>
    private static string ResolverCampo(HashSet<string> fields, params string[] aliases)
        => ResolverCampoOpcional(fields, aliases) ?? throw new InvalidOperationException("No se encontró campo: " + string.Join(", ", aliases));

    /// <summary>
    /// The first alias present in the column set wins, so the order of the aliases is the priority
    /// order.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> fields, params string[] aliases)
        => aliases.FirstOrDefault(fields.Contains);

    // Devuelve el primer valor NO vacío y NO "cero", en el orden de los nombres dados.
    // Si todos los candidatos son cero, devuelve el primero no vacío (o cadena vacía si no hay ninguno).
    private static string FirstNonZero(Dictionary<string, object?> row, params string[] names)
    {
        // Example with names NumPedido, Numero: NumPedido "0" and Numero "125" return "125". If
        // both are "0", the first non-empty value, "0", is returned.
        var primerNoVacio = string.Empty;
        foreach (var name in names)
        {
            if (!row.TryGetValue(name, out var value) || value is null) continue;
            var texto = value.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(texto)) continue;
            if (string.IsNullOrWhiteSpace(primerNoVacio)) primerNoVacio = texto;
            if (!EsCeroDocumentoNumero(texto)) return texto;
        }
        return primerNoVacio;
    }

    private static bool EsCeroDocumentoNumero(string? value)
    {
        // Text that is not numeric is treated as a real document number, not as zero. Blank text
        // counts as zero.
        if (string.IsNullOrWhiteSpace(value)) return true;
        // Tries an invariant integer first, then an invariant decimal, then a decimal in the
        // current culture, so "0", "0.00" and "0,00" all count as zero.
        if (int.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return n == 0;
        if (decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d == 0;
        return decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.CurrentCulture, out d) && d == 0;
    }

    /// <summary>
    /// Returns the text of the first candidate column that holds a value. A present but empty value
    /// still stops the search, so later candidates are not tried.
    /// </summary>
    private static string First(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value is not null)
                return value.ToString() ?? "";
        }

        return "";
    }

    private static DateTime? FirstDate(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (!row.TryGetValue(name, out var value) || value is null) continue;
            if (value is DateTime date) return date;
            // Non-DateTime values are parsed with the current culture's date rules. Unparseable
            // text moves on to the next candidate.
            if (DateTime.TryParse(value.ToString(), out var d)) return d;
        }

        return null;
    }

    /// <summary>
    /// Only the first present candidate is parsed: an unparseable value there gives 0 rather than
    /// trying the next name. The current culture is tried before the invariant one.
    /// </summary>
    private static decimal FirstDecimal(Dictionary<string, object?> row, params string[] names)
    {
        var text = First(row, names);
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, CultureInfo.CurrentCulture, out var value)) return value;
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return value;
        return 0;
    }

    /// <summary>
    /// Only the first present candidate is checked. bool.TryParse covers "True"/"False" in any
    /// case, and "1", "-1", "Sí" and "Si" also count as true. Anything else, including a missing
    /// column, is false.
    /// </summary>
    private static bool FirstBool(Dictionary<string, object?> row, params string[] names)
    {
        var text = First(row, names);
        if (bool.TryParse(text, out var value)) return value;
        return text == "1" || text == "-1" || text.Equals("Sí", StringComparison.OrdinalIgnoreCase) || text.Equals("Si", StringComparison.OrdinalIgnoreCase) || text.Equals("True", StringComparison.OrdinalIgnoreCase);
    }
}
