/*
 * Turns one or more served orders into a single albarán and keeps the database in step with it:
 * the served quantities on the source order lines, the stock and forecast columns of the stock
 * table, lot and size/colour stock, and the activity log. CrearAlbaranClienteDesdeVariosPedidos
 * drives the flow. For customer albaranes it first splits lines by lot through PartirPorLotes,
 * whose queue per article and warehouse is shared across all orders. It then saves the header and
 * lines, and calls RegularizarStockOPrevisionDocumentoSinTransaccion twice: once to move real
 * stock and once to release the order reservation. CalcularImportesLinea derives each line's
 * amounts with cascaded discounts, and ReemplazarLineasDocumento rewrites a document's lines
 * inside one transaction.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using static SolvaDor.Shared.Data.DbEngineHelper;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Returns the number of the new albarán. With several groups, all must share customer and
    /// section and each must carry at least one line; their lines go into one albarán numbered from
    /// one sequence. esProveedor switches to the supplier albarán configuration, skips lot
    /// splitting and reverses the stock sign.
    /// </summary>
    public int CrearAlbaranClienteDesdeVariosPedidos(
        IReadOnlyList<(DocumentoCabecera cabecera, List<DocumentoLinea> lineas)> grupos,
        bool esProveedor = false)
    {
        // Null or empty input is rejected before any database work, so nothing is numbered or
        // saved.
        if (grupos is null || grupos.Count == 0)
            throw new InvalidOperationException("No hay líneas con cantidad a servir para generar el albarán.");

        // Un único pedido sigue por la ruta de un solo pedido.
        if (grupos.Count == 1)
            return CrearAlbaranClienteDesdePedido(grupos[0].cabecera, grupos[0].lineas, esProveedor);

        // The first order's header is the template for the whole albarán; header fields of later
        // orders other than customer, section and number are not used.
        var cliente0  = grupos[0].cabecera;
        var codCliente = cliente0.CodCliente;
        // A blank section counts as "0" and values are trimmed, so "" and " 0 " both match "0";
        // the loop applies the same normalisation to every order before comparing.
        var seccion    = string.IsNullOrWhiteSpace(cliente0.Seccion) ? "0" : cliente0.Seccion.Trim();
        foreach (var (cab, lin) in grupos)
        {
            // The comparison ignores case, so "c001" and "C001" count as the same customer.
            if (!string.Equals(cab.CodCliente, codCliente, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Todos los pedidos deben ser del mismo cliente para poder traspasarlos juntos.");
            if (!string.Equals(string.IsNullOrWhiteSpace(cab.Seccion) ? "0" : cab.Seccion.Trim(),
                               seccion, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Todos los pedidos deben ser de la misma sección para poder traspasarlos juntos.");
            if (lin is null || lin.Count == 0)
                throw new InvalidOperationException($"El pedido {cab.Numero} no tiene ninguna línea con cantidad a servir.");
        }

        var config   = esProveedor ? DocumentoConfig.AlbaranProveedor : DocumentoConfig.AlbaranCliente;
        // The number comes from the albarán sequence of the normalised section and is drawn before
        // anything is written.
        var numAlbaran = ObtenerSiguienteNumeroDocumento(config, seccion);

        // Total is left out here and set once all lines are known.
        var cabAlbaran = new DocumentoCabecera
        {
            CodCliente          = cliente0.CodCliente,
            NombreCliente       = cliente0.NombreCliente,
            Numero              = numAlbaran,
            Fecha               = DateTime.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture),
            Seccion             = seccion,
            CodAlmacen          = cliente0.CodAlmacen,
            CodRepresentante    = cliente0.CodRepresentante,
            CodTecnico          = cliente0.CodTecnico,
            TipoTarifa          = cliente0.TipoTarifa,
            DescuentoEnLinea    = cliente0.DescuentoEnLinea,
            DescuentoComercial  = cliente0.DescuentoComercial,
            DescuentoPP         = cliente0.DescuentoPP,
            CodFormaPago        = cliente0.CodFormaPago,
            CodTipoPago         = cliente0.CodTipoPago,
            CodMoneda           = cliente0.CodMoneda,
            CodIva              = cliente0.CodIva,
            CodDireccion        = cliente0.CodDireccion,
            CodDireccionEnvio   = cliente0.CodDireccionEnvio,
            Destinatario        = cliente0.Destinatario,
            Direccion           = cliente0.Direccion,
            CodPostal           = cliente0.CodPostal,
            CodPais             = cliente0.CodPais,
            CodAgenciaTransporte= cliente0.CodAgenciaTransporte,
            TipoPortes          = cliente0.TipoPortes,
            ImportePorte        = cliente0.ImportePorte,
            Bultos              = cliente0.Bultos,
            Peso                = cliente0.Peso,
            Volumen             = cliente0.Volumen,
            CodContacto         = cliente0.CodContacto,
            Observacions        = cliente0.Observacions,
            Comunitario         = cliente0.Comunitario,
            SujetoPasivo        = cliente0.SujetoPasivo,
            RetencionGarantia   = cliente0.RetencionGarantia,
            PorCientoRetenGarantia = cliente0.PorCientoRetenGarantia,
        };

        // lineasAlbaran holds the new rows written to the albarán, lineasFisicas the served lines
        // exactly as received (unsplit), and todasServidas the lot-split pieces. Stock moves use
        // the pieces, while the header total and the reservation release use the unsplit lines.
        var lineasAlbaran = new List<DocumentoLinea>();
        var lineasFisicas = new List<DocumentoLinea>();
        var todasServidas = new List<DocumentoLinea>();

        // Only customer albaranes go through this check; supplier ones skip it.
        if (!esProveedor)
            ComprobarQueSePuedeCrear(DocumentoConfig.AlbaranCliente, cliente0.CodCliente);

        // La ficha del representante manda para todo el albarán:
        // un albarán entra en el cálculo de la comisión entero o no entra.
        bool comisionSobreTotal = !esProveedor && ComisionDelRepresentante(cliente0.CodRepresentante).baseComision;

        // La cola de lotes se comparte entre todos los pedidos: lo que se lleva uno
        // ya no está disponible para el siguiente.
        var queda = new Dictionary<string, List<SolvaDor.Shared.Articulos.LoteDisponible>>(StringComparer.OrdinalIgnoreCase);
        // Line numbers run on across all orders: if the first order yields two pieces they become
        // 1 and 2, and the first piece of the next order becomes 3.
        int siguienteLinea = 1;
        foreach (var (cab, servidas) in grupos)
        {
            // For suppliers the list is copied without splitting; for customers each lot piece
            // becomes its own albarán line.
            var trozos = esProveedor ? servidas.ToList() : PartirPorLotes(servidas, queda);
            todasServidas.AddRange(trozos);

            foreach (var servida in trozos)
            {
                // NumPedido keeps each line's source order, since one albarán mixes several.
                // OriginalNumLinea equals the new line number, and CantidadServida starts at "0".
                var linea = new DocumentoLinea
                {
                    CodCliente               = cabAlbaran.CodCliente,
                    NumDocumento             = numAlbaran,
                    NumLinea                 = siguienteLinea,
                    OriginalNumLinea         = siguienteLinea,
                    LineaNeta                = servida.LineaNeta,
                    Seccion                  = seccion,
                    CodAlmacen               = servida.CodAlmacen,
                    CodArticulo              = servida.CodArticulo,
                    Descripcion              = servida.Descripcion,
                    Cantidad                 = servida.Cantidad,
                    CantidadServida          = "0",
                    Precio                   = servida.Precio,
                    NumPedido                = cab.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Comision                 = servida.Comision,
                    CodDescuento             = servida.CodDescuento,
                    Descuento1               = servida.Descuento1,
                    Descuento2               = servida.Descuento2,
                    Descuento3               = servida.Descuento3,
                    CodIVA                   = servida.CodIVA,
                    Iva                      = servida.Iva,
                    Recargo                  = servida.Recargo,
                    Total                    = CalcularTotalLineaTexto(servida.Cantidad, servida.Precio),
                    PrecioCosteMedio         = servida.PrecioCosteMedio,
                    CodEstado                = servida.CodEstado,
                    FechaEntrega             = servida.FechaEntrega,
                    CodCentroCoste           = servida.CodCentroCoste,
                    Lote                     = servida.Lote,
                    CodTalla                 = servida.CodTalla,
                    CodColor                 = servida.CodColor,
                    ComisionSobreTotal       = comisionSobreTotal,
                };
                // Fills the gross, discount, base, VAT, surcharge and commission amounts from the
                // fields set above, so it must run after ComisionSobreTotal is assigned.
                CalcularImportesLinea(linea);
                lineasAlbaran.Add(linea);
                siguienteLinea++;
            }

            // The unsplit lines of this order are kept for the total, the reservation release and
            // the served-quantity update.
            lineasFisicas.AddRange(servidas);
        }

        // The header total is quantity times price summed over the unsplit lines, with no
        // discounts or taxes.
        cabAlbaran.Total = CalcularTotalLineasComoTexto(lineasFisicas);
        // The header is saved first, then the lines; the breakdown written by
        // GrabarDesgloseCabeceraDesdeLineas is built from the in-memory lines after both are
        // saved.
        GuardarCabecera(config, cabAlbaran, false);

        GuardarLineas(config, cabAlbaran, lineasAlbaran);

        // Supplier purchases are recorded with each line's price and today's date.
        if (esProveedor)
            ApuntarCompras(cabAlbaran.CodCliente, lineasAlbaran);

        GrabarDesgloseCabeceraDesdeLineas(config, cabAlbaran, lineasAlbaran);

        // Solo si todos los grupos son del mismo pedido se vincula el albarán a ese pedido de origen.
        var numerosPedido = grupos.Select(g => g.cabecera.Numero).Distinct().ToArray();
        // Several groups that share one order number still link to that order; different numbers
        // leave the albarán with no single origin.
        if (numerosPedido.Length == 1)
            ActualizarPedidoOrigenAlbaran(config, cabAlbaran, numerosPedido[0], grupos[0].cabecera.Fecha);

        // Each order's served quantities are updated from that order's own unsplit lines.
        foreach (var (cab, lin) in grupos)
            ActualizarCantidadServidaPedidoCliente(cab, lin, esProveedor);

        var refPedidos = string.Join(", ", grupos.Select(g => g.cabecera.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Customer albaranes subtract the served pieces from real stock (sign -1) and supplier
        // ones add them (+1). Each piece carries its lot, so lot stock moves per piece.
        RegularizarStockOPrevisionDocumentoSinTransaccion(
            "StockActual",
            esProveedor ? 1 : -1,
            todasServidas,
            $"Servidos Pedidos Nº {refPedidos} como Albarán Nº {numAlbaran}",
            numAlbaran,
            cabAlbaran.Seccion,
            AccessVitacoraRepository.ObtenerNombreTipoDocumento(config));

        // Both directions release the reservation the order made, so the forecast sign is -1 on
        // either side, the reverse of the +1 applied by ApuntarPrevisionDePedidoNuevo.
        string campoPrevision = esProveedor ? "PrevisionCompras" : "PrevisionVentas";
        int signoPrevision    = -1;

        RegularizarStockOPrevisionDocumentoSinTransaccion(
            campoPrevision,
            signoPrevision,
            lineasFisicas,
            $"Cancelada reserva de Pedidos Nº {refPedidos} al servir Albarán Nº {numAlbaran}",
            seccion: cabAlbaran.Seccion,
            tipoDocumento: AccessVitacoraRepository.ObtenerNombreTipoDocumento(
                esProveedor ? DocumentoConfig.PedidoProveedor : DocumentoConfig.PedidoCliente));

        _vitacora.Registrar(VitacoraAccion.Alta, config, $"Traspasa Pedidos Nº {refPedidos} a Albarán Nº {numAlbaran} (Cliente {cabAlbaran.CodCliente})");

        return numAlbaran;
    }

    // Suma lo servido a cada línea del pedido de origen.
    private static void ActualizarCantidadServidaPedidoCliente(
        DocumentoCabecera pedido,
        IReadOnlyList<DocumentoLinea> lineasAServir,
        bool esProveedor = false)
    {
        // The method opens its own connection, so these updates run outside any transaction of the
        // caller.
        using var conn = CrearConexion();
        conn.Open();

        var configLineas = esProveedor ? DocumentoConfig.PedidoProveedor : DocumentoConfig.PedidoCliente;
        // Column names are resolved against the actual table: the served column may be
        // CantidadServida, Servida or CantidadAlbaranada, and the line column NumLinea or Linea.
        var campos = ObtenerCamposTabla(conn, configLineas.TablaLineas);
        var campoTercero     = ResolverCampoTercero(campos);
        var campoNumLinea    = CampoNumeroLinea(configLineas);
        var campoCantServida = ResolverCampoOpcional(campos, "CantidadServida", "Servida", "CantidadAlbaranada");
        var campoLinea       = ResolverCampoOpcional(campos, "NumLinea", "Linea");

        // If any needed column is missing, the method returns without error and updates nothing.
        if (campoCantServida is null || campoLinea is null || !campos.Contains(campoNumLinea))
            return;

        foreach (var linea in lineasAServir)
        {
            // Lines whose quantity parses to zero are skipped, so no UPDATE runs for them.
            var cant = ParseDecimalEliminar(linea.Cantidad); if (cant == decimal.Zero) continue;
            using var cmdLinea = conn.CreateCommand();
            // The zero-if-null expression makes a NULL served quantity count as 0, so serving 3
            // stores 3 rather than NULL. The row is matched by customer, order number and line
            // number.
            cmdLinea.CommandText = DbEngineHelper.NumerarPlaceholders($@"UPDATE {C(configLineas.TablaLineas)} SET {C(campoCantServida)} = {DbEngineHelper.ExpresionCeroSiNulo(campoCantServida)} + ?
                WHERE {C(campoTercero)} = ? AND {C(campoNumLinea)} = ? AND {C(campoLinea)} = ?");
            int i2 = 1;
            // The decimal quantity is sent as a double, converted with the invariant culture.
            DbEngineHelper.AgregarParametro(cmdLinea, DbEngineHelper.NombreParametro(i2++), Convert.ToDouble(cant, CultureInfo.InvariantCulture));
            DbEngineHelper.AgregarParametro(cmdLinea, DbEngineHelper.NombreParametro(i2++), pedido.CodCliente);
            DbEngineHelper.AgregarParametro(cmdLinea, DbEngineHelper.NombreParametro(i2++), pedido.Numero);
            // El pedido « de origen » de la línea puede desdoblarse por lotes: el servido se imputa al original.
            DbEngineHelper.AgregarParametro(cmdLinea, DbEngineHelper.NombreParametro(i2++), linea.OriginalNumLinea > 0 ? linea.OriginalNumLinea : linea.NumLinea);
            cmdLinea.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds a new order's line quantities to PrevisionVentas (customer) or PrevisionCompras
    /// (supplier) with sign +1. Invoices and any type other than the two order types throw before
    /// touching the database.
    /// </summary>
    public void ApuntarPrevisionDePedidoNuevo(DocumentoConfig config, DocumentoCabecera pedido, IReadOnlyList<DocumentoLinea> lineas)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(pedido);
        if (config.EsFactura
            || (config.TipoDocumento != TipoDocumento.PedidoProveedor && config.TipoDocumento != TipoDocumento.PedidoCliente))
            throw new InvalidOperationException("Solo un pedido compromete la previsión de stock.");

        bool esProveedor = config.TipoDocumento == TipoDocumento.PedidoProveedor;
        string nombreTipo = AccessVitacoraRepository.ObtenerNombreTipoDocumento(config);
        // Null lines become an empty array, on which the callee returns at once.
        RegularizarStockOPrevisionDocumentoSinTransaccion(
            esProveedor ? "PrevisionCompras" : "PrevisionVentas",
            1,
            lineas ?? Array.Empty<DocumentoLinea>(),
            $"{nombreTipo} Nº {pedido.Numero}",
            pedido.Numero,
            pedido.Seccion,
            nombreTipo);
    }

    // Mueve el stock (o la previsión) de cada línea, con sus lotes y tallas cuando es stock real.
    private static void RegularizarStockOPrevisionDocumentoSinTransaccion(
        string campo,
        int signo,
        IReadOnlyList<DocumentoLinea> lineas,
        string origen,
        int? numDocumento = null,
        string? seccion = null,
        string? tipoDocumento = null)
    {
        // The method returns early, without error, when there are no lines, when neither a Stocks
        // nor a Stock table exists, or when the quantity, article or warehouse column is missing.
        // campo names the column to move, such as StockActual, PrevisionVentas or
        // PrevisionCompras.
        if (lineas.Count == 0)
            return;

        using var conn = CrearConexion();
        conn.Open();

        string tablaStock = ResolverTablaExistente(conn, "Stocks", "Stock");
        if (string.IsNullOrWhiteSpace(tablaStock))
            return;

        var campos = ObtenerCamposTabla(conn, tablaStock);
        var campoCantidad = ResolverCampoOpcional(campos, campo);
        var campoArticulo = ResolverCampoOpcional(campos, "CodArticulo", "CodigoArticulo", "Articulo");
        var campoAlmacen  = ResolverCampoOpcional(campos, "CodAlmacen", "Almacen", "CodigoAlmacen", "CodAlm");
        if (campoCantidad is null || campoArticulo is null || campoAlmacen is null)
            return;

        // Lot and size sets are loaded only for StockActual; for forecast columns they stay empty,
        // so forecasts never move lot or size stock.
        bool esStockActual = string.Equals(campo, "StockActual", StringComparison.OrdinalIgnoreCase);
        // Articles in this set are skipped entirely, movement record included.
        var sinStock  = SolvaDor.Modules.Articulos.Repositories.AccessStockRepository.LosQueNoLlevanStock(conn, null);
        var conLotes  = esStockActual ? SolvaDor.Modules.Articulos.Repositories.AccessLotesRepository.LosQueLlevanLotes(conn, null) : new HashSet<string>();
        var conTallas = esStockActual ? SolvaDor.Modules.Articulos.Repositories.AccessVariantesRepository.LosQueLlevanTallas(conn, null) : new HashSet<string>();

        foreach (var linea in lineas)
        {
            string codArticulo = linea.CodArticulo?.Trim() ?? string.Empty;
            if (sinStock.Contains(codArticulo))
                continue;

            // The trimmed warehouse code goes through RecortarTextoEliminar with a limit of 3
            // before matching.
            string codAlmacen = RecortarTextoEliminar(linea.CodAlmacen?.Trim() ?? string.Empty, 3);
            decimal cantidad = ParseDecimalEliminar(linea.Cantidad);
            // Lines with a blank article, a blank warehouse or a zero quantity are skipped.
            if (string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codAlmacen) || cantidad == decimal.Zero)
                continue;

            // A quantity of 5 with sign -1 moves -5, meaning five units leave.
            decimal movimiento = cantidad * signo;
            double valor = Convert.ToDouble(movimiento, CultureInfo.InvariantCulture);

            // An article may carry both lots and sizes; each is moved on its own, and the main
            // stock row is updated as well.
            if (conLotes.Contains(codArticulo))
                SolvaDor.Modules.Articulos.Repositories.AccessLotesRepository.Mover(conn, null, codArticulo, codAlmacen, linea.Lote, movimiento, null, null);
            if (conTallas.Contains(codArticulo))
                SolvaDor.Modules.Articulos.Repositories.AccessVariantesRepository.Mover(conn, null, codArticulo, codAlmacen, linea.CodTalla, linea.CodColor, movimiento);

            using var cmd = conn.CreateCommand();
            // The row is matched by warehouse and article, and NULL counts as zero.
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders($@"UPDATE {C(tablaStock)} SET {C(campoCantidad)} = {DbEngineHelper.ExpresionCeroSiNulo(campoCantidad)} + ?
                WHERE {C(campoAlmacen)} = ? AND {C(campoArticulo)} = ?");
            int idx = 1;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(idx++), valor);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(idx++), codAlmacen);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(idx++), codArticulo);
            cmd.ExecuteNonQuery();

            // Each moved line leaves one movement record with its origin text, document number,
            // section and type.
            SolvaDor.Modules.Articulos.Repositories.AccessStockRepository.RegistrarMovimientoDocumento(
                conn, null, codArticulo, codAlmacen, campo, movimiento, origen, numDocumento, seccion, tipoDocumento);
        }
    }

    /// <summary>
    /// Gross total. Lines of 2 × 1.5 and 1 × 0.25 sum to 3.25, written "3,25" with the Spanish
    /// comma, at most four decimals and no trailing zeros.
    /// </summary>
    private static string CalcularTotalLineasComoTexto(IEnumerable<DocumentoLinea> lineas)
        => lineas.Sum(l => ParseDecimalEliminar(l.Cantidad) * ParseDecimalEliminar(l.Precio))
            .ToString($"0.####", new CultureInfo("es-ES"));

    /// <summary>
    /// One line in the same format: 3 × 0.5 gives "1,5", and 2 × 2.5 gives "5".
    /// </summary>
    private static string CalcularTotalLineaTexto(string cantidad, string precio)
        => (ParseDecimalEliminar(cantidad) * ParseDecimalEliminar(precio))
            .ToString($"0.####", new CultureInfo("es-ES"));

    // Parte cada línea de un artículo con lotes en un trozo por lote.
    //
    // No se mira cada línea sola, sino la cola DEL ARTÍCULO+ALMACÉN entera: cada trozo descuenta
    // del lote del que sale, y si dos líneas del mismo artículo partieran la cola por su cuenta
    // la segunda acabaría mirando lotes que la primera ya se ha llevado (o ya agotados).
    private static List<DocumentoLinea> PartirPorLotes(
        IReadOnlyList<DocumentoLinea> lineas,
        Dictionary<string, List<LoteDisponible>> queda)
    {
        // Opens its own connection to read which articles carry lots and what each lot holds.
        using var conn = CrearConexion();
        conn.Open();
        var lleva = SolvaDor.Modules.Articulos.Repositories.AccessLotesRepository.LosQueLlevanLotes(conn, null);
        var partidas = new List<DocumentoLinea>();
        foreach (var linea in lineas)
        {
            string codArticulo = linea.CodArticulo?.Trim() ?? string.Empty;
            string codAlmacen  = linea.CodAlmacen?.Trim() ?? string.Empty;

            // Sin lotes (o sin almacén) la línea no se parte: es la misma que se sirve.
            if (!lleva.Contains(codArticulo) || codAlmacen.Length == 0)
            {
                partidas.Add(linea);
                continue;
            }

            // The key is article|warehouse. The queue is read from the database only the first
            // time a key appears; after that the in-memory, already reduced queue is reused,
            // across orders too, because the caller passes the same dictionary.
            var clave = codArticulo + "|" + codAlmacen;
            if (!queda.TryGetValue(clave, out var pilas))
            {
                pilas = SolvaDor.Modules.Articulos.Repositories.AccessLotesRepository.Disponibles(conn, null, codArticulo, codAlmacen);
                queda[clave] = pilas;
            }

            // ReglasLotes.Repartir receives the line quantity, the queue and the line's lot; each
            // piece it yields becomes a copy of the line made by TrozoCon, with that piece's
            // quantity and lot.
            foreach (var trozo in ReglasLotes.Repartir(
                         ParseDecimalEliminar(linea.Cantidad), pilas, linea.Lote))
            {
                partidas.Add(linea.TrozoCon(trozo.Cantidad.ToString("0.####", CultureInfo.CurrentCulture), trozo.Lote));

                // Lo que se traga el pedido ya no está disponible para el siguiente.
                int i = pilas.FindIndex(l => string.Equals(l.Lote, trozo.Lote, StringComparison.OrdinalIgnoreCase));
                // A lot not found in the queue is left as it is. If lot A holds 10, a piece of 4
                // from A leaves 6 for the next line.
                if (i >= 0)
                    pilas[i] = pilas[i] with { Cantidad = pilas[i].Cantidad - trozo.Cantidad };
            }
        }
        return partidas;
    }

    /// <summary>
    /// Records each line's article code and parsed price against the supplier with today's date; a
    /// null article code becomes an empty string.
    /// </summary>
    public static void ApuntarCompras(string codProveedor, IEnumerable<DocumentoLinea> lineas)
        => SolvaDor.Modules.Articulos.Repositories.AccessArticuloProveedoresRepository.RegistrarCompras(
               codProveedor,
               lineas.Select(l => (l.CodArticulo ?? string.Empty, ParseDecimalEliminar(l.Precio))),
               DateTime.Today);

    // Recalcula el total y los importes de una línea.
    public static void RecalcularImportesDeLinea(DocumentoLinea linea)
    {
        // Total here is the gross quantity × price; the discounted amounts are computed next.
        linea.Total = CalcularTotalLineaTexto(linea.Cantidad, linea.Precio);
        CalcularImportesLinea(linea);
    }

    private static void CalcularImportesLinea(DocumentoLinea linea)
    {
        decimal c  = ParseDecimalEliminar(linea.Cantidad);
        decimal pr = ParseDecimalEliminar(linea.Precio);
        decimal dt1 = ParseDecimalEliminar(linea.Descuento1);
        decimal dt2 = ParseDecimalEliminar(linea.Descuento2);
        decimal dt3 = ParseDecimalEliminar(linea.Descuento3);
        decimal iv = ParseDecimalEliminar(linea.Iva);
        decimal rc = ParseDecimalEliminar(linea.Recargo);
        decimal cm = ParseDecimalEliminar(linea.Comision);

        // Discounts cascade rather than add. Quantity 2 at 50 gives 100; 10% leaves 90, a further
        // 10% leaves 81 and 0% keeps 81, so the discount is 19, not 20. With 21% VAT the VAT
        // amount is 17.01.
        decimal bruto       = c * pr;
        decimal tras1       = bruto - (bruto * dt1 / 100m);
        decimal tras2       = tras1 - (tras1 * dt2 / 100m);
        decimal baseNeta    = tras2 - (tras2 * dt3 / 100m);
        decimal impDescuento= bruto - baseNeta;

        linea.ImporteBruto     = FormatearImporteLineaTexto(bruto);
        linea.ImporteDescuento = FormatearImporteLineaTexto(impDescuento);
        linea.BaseImponible    = FormatearImporteLineaTexto(baseNeta);
        // VAT and surcharge are percentages of the discounted base. The commission receives both
        // the base and the VAT amount, plus the ComisionSobreTotal flag, to pick its basis.
        linea.CuotaIva      = FormatearImporteLineaTexto(baseNeta * iv / 100m);
        linea.CuotaRecargo  = FormatearImporteLineaTexto(baseNeta * rc / 100m);
        linea.ImporteComision = FormatearImporteLineaTexto(
            ReglasComisionYMargen.ImporteDeLaLinea(baseNeta, baseNeta * iv / 100m, cm, linea.ComisionSobreTotal));
    }

    /// <summary>
    /// The value goes through Redondear2 before being formatted in es-ES style with up to four
    /// decimals.
    /// </summary>
    private static string FormatearImporteLineaTexto(decimal value)
        => Redondear2(value).ToString($"0.####", new CultureInfo("es-ES"));

    /// <summary>
    /// Checks that the albarán can still be modified and widens Descripcion if needed. Then, in one
    /// transaction, it deletes the document's lines and inserts the given ones renumbered from 1.
    /// </summary>
    public void ReemplazarLineasDocumento(DocumentoConfig config, DocumentoCabecera cabecera, IReadOnlyList<DocumentoLinea> lineas)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(cabecera);
        // A configuration with no lines table is skipped without error.
        if (string.IsNullOrWhiteSpace(config.TablaLineas)) return;

        using var conn = CrearConexion();
        conn.Open();
        ComprobarAlbaranVentaModificable(conn, config, cabecera);

        // The column is made to fit the larger of 60 and the longest description, before the
        // transaction starts; descriptions of 45 and 80 characters ensure 80.
        int maxLongitud = Math.Max(60, lineas.Count == 0 ? 0 : lineas.Max(l => (l.Descripcion ?? string.Empty).Length));
        DbEngineHelper.AsegurarLongitudCampoTexto(conn, config.TablaLineas, "Descripcion", maxLongitud);

        using var tx = conn.BeginTransaction();
        try
        {
            var campos = ObtenerCamposTabla(conn, config.TablaLineas);
            string campoNumLinea = CampoNumeroLinea(config);
            string campoTercero = ResolverCampoTercero(campos);
            // If the configured number column is absent, Numero is tried; if neither exists the
            // method throws, and the catch rolls back.
            if (!campos.Contains(campoNumLinea))
                campoNumLinea = campos.Contains("Numero") ? "Numero" : campoNumLinea;
            if (!campos.Contains(campoNumLinea))
                throw new InvalidOperationException("No se ha encontrado el campo número en " + config.TablaLineas + " para reemplazar líneas.");

            // Deleting by customer and number removes every existing line of the document,
            // including lines that are not in the new list.
            using (var deleteCmd = conn.CreateCommand())
            {
                deleteCmd.CommandText = DbEngineHelper.NumerarPlaceholders($@"DELETE FROM {C(config.TablaLineas)}
                WHERE {C(campoTercero)} = ? AND {C(campoNumLinea)} = ?");
                int idx = 1;
                deleteCmd.Transaction = tx;
                DbEngineHelper.AgregarParametro(deleteCmd, DbEngineHelper.NombreParametro(idx++), cabecera.CodCliente);
                DbEngineHelper.AgregarParametro(deleteCmd, DbEngineHelper.NombreParametro(idx++), cabecera.Numero);
                deleteCmd.ExecuteNonQuery();
            }

            // Lines are renumbered by position and the objects passed in are changed: the third
            // entry gets NumLinea and OriginalNumLinea 3.
            for (int i = 0; i < lineas.Count; i++)
            {
                var linea = lineas[i];
                int lineNo = i + 1;
                linea.NumLinea = lineNo;
                linea.OriginalNumLinea = lineNo;
                InsertarLineaFisica(conn, config, campos, campoTercero, campoNumLinea, cabecera, linea, lineNo, tx);
            }

            tx.Commit();
        }
        catch
        {
            // A failed rollback is swallowed, so the original exception is rethrown unchanged.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }
}
