/*
 * Creates a customer or supplier "factura directa" from up to three tax lines in a single
 * transaction. The lines are filtered and totalled, the invoice number is reserved and the IRPF is
 * resolved, and the row is inserted using whichever known column names the invoice table offers.
 * The section numerator and the accounting entry are then done before the commit, and the log only
 * after it. The two methods after it patch a supplier invoice that already exists: one sets the
 * supplier's own invoice number, and one fills the observations only when they are blank. Both
 * locate the row by supplier, internal number and, when given, section. They return quietly when
 * data, table or columns are missing, and they swallow any exception.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    public (int NOrden, string? IdAsiento) CrearFacturaDirecta(
        bool esProveedor,
        string codTercero,
        string seccion,
        DateTime fechaFactura,
        IReadOnlyList<FacturaDirectaDesglose> desglose,
        string? numFacturaExterno,
        string? codFormaPago,
        string? codTipoPago,
        string? observaciones,
        string tipoOperacion347 = "N",
        decimal aranceles = 0m,
        string numDua = "",
        // El IRPF de una línea se lo tecleas, y es el que queda guardado: no lo vuelve a buscar por detrás.
        // Lo pones con el teclado, o lo dejas como te lo ofrece la ficha del cliente o del proveedor. null =
        // el que diga la ficha; 0 = sin IRPF esta vez.
        decimal? porcentajeIrpfManual = null)
    {
        // Una factura directa se emite a un cliente o a un proveedor concreto: sin el código no hay nada que
        // guardar.
        //
        // Si el código llega en blanco, la búsqueda del turno y del número de factura ni siquiera lo mira
        // —el WHERE quedaría vacío y compararía el NumOrden de TODOS los terceros de la sección—. Si el
        // código llega aquí vacío, algo va mal antes de llegar aquí, y no se tapa armando otro número.
        if (string.IsNullOrWhiteSpace(codTercero))
            throw new InvalidOperationException(
                $"No se puede crear la factura: falta el código de {(esProveedor ? "proveedor" : "cliente")}.");

        // Only customer invoices have their date checked here; supplier invoices skip this check.
        if (!esProveedor)
            ExigirLaFechaDeLaFacturaDeCliente(fechaFactura);

        // Si todas las líneas vienen en cero, no hay nada que facturar. Una línea con IVA en cero
        // (exenta/no sujeta) no aborta la factura.
        var lineas = (desglose ?? new List<FacturaDirectaDesglose>())
            .Where(d => d.Base != 0m || d.Cuota != 0m || d.CuotaRecargo != 0m)
            .Take(3)
            .ToList();
        // A line survives only if its base, VAT amount or surcharge is non-zero, and at most three
        // survive. For example, lines (100, 21, 0), (0, 0, 0) and (50, 5, 0) keep the first and
        // third, so a fourth non-zero line would never reach the totals or the slots.
        if (lineas.Count == 0)
            throw new InvalidOperationException(
                "No se puede crear la factura: no hay ningún importe informado en Totales.");
        // Each total is summed first and rounded afterwards. With the example lines, baseT is 150,
        // cuotaT is 26 and reT is 0.
        var baseT = Redondear2(lineas.Sum(t => t.Base));
        var cuotaT = Redondear2(lineas.Sum(t => t.Cuota));
        var reT = Redondear2(lineas.Sum(t => t.CuotaRecargo));
        // El total sí tiene que ser positivo: una factura de cero euros no es una factura, tenga o no líneas.
        decimal aranceresAplicados = Redondear2(aranceles);
        // Customs duties are added to the gross total but not to the base. With aranceles at 10,
        // the example gives 150 + 26 + 0 + 10 = 186.
        var totalTotal = Redondear2(baseT + cuotaT + reT + aranceresAplicados);
        if (totalTotal <= 0m)
            throw new InvalidOperationException(
                "No se puede crear la factura: el importe total no es válido.");

        // A blank section becomes "0", and every later read, insert and numerator update uses this
        // normalised value.
        var seccionNorm = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        string NOMBRE_TABLA_TERCERO = esProveedor ? "Proveedores" : "Clientes";
        string? codField = esProveedor ? "CodProveedor" : "CodCliente";

        DocumentoConfig config = esProveedor ? DocumentoConfig.FacturaProveedor : DocumentoConfig.FacturaCliente;

        using DbConnection conn = CrearConexion();
        conn.Open();

        string? tablaFacturas = esProveedor
            ? ResolverTablaExistente(conn, "ComFacturas", "ComFactura", "ComFact")
            : ResolverTablaExistente(conn, "VenFacturas", "VenFactura", "VenFact");
            
        if (string.IsNullOrWhiteSpace(tablaFacturas))
            throw new InvalidOperationException("No se ha encontrado la tabla de facturas.");

        // The number is read on the connection before the transaction starts. A result of zero or
        // less stops everything before any row is touched.
        int nOrden = ObtenerSiguienteNumeroDocumentoDesdeConexion(conn, config, seccionNorm);
        if (nOrden <= 0)
            throw new InvalidOperationException("No se ha podido calcular el siguiente número de factura.");

        // The official-numbering context is prepared once here and is needed later by the turn
        // taking and by AsignarNumeroOficial.
        var ctxNum = PrepararNumeracionOficial(conn, esProveedor);            

        // El campo CodCuentaBancaria tiene que admitir 20 caracteres.
        var tablaOperacion = ResolverTablaExistente(conn, new[]
        {
            esProveedor ? "ComFacturas" : "VenFacturas",
            esProveedor ? "ComFactura" : "VenFactura",
            esProveedor ? "ComFact" : "VenFact"
        });
        // The width of CodCuentaBancaria is adjusted outside the transaction, before the insert
        // that may write a bank account code into it.
        if (!string.IsNullOrWhiteSpace(tablaOperacion))
            DbEngineHelper.AsegurarLongitudCampoTexto(conn, tablaOperacion, "CodCuentaBancaria", 20);

        // The third party's addresses are fetched through a separate call that is not handed this
        // connection or transaction.
        var direccionesTercero = ObtenerDireccionesTercero(codTercero);

        using DbTransaction tx = conn.BeginTransaction();
        try
        {
            // The turn has to be taken inside the transaction and before the sales number is
            // recalculated, because that recalculation works with the turn held.
            CogerElTurnoSiEsVenta(conn, tx, ctxNum);

            // For customers, the number computed earlier is passed in as a starting point and
            // replaced by what this call returns. Suppliers keep the earlier number.
            if (!esProveedor) nOrden = PrimerNumeroDeFacturaLibreConElTurno(conn, tx, tablaFacturas, seccionNorm, nOrden);

            // If the third party's row is missing, an empty case-insensitive dictionary stands in,
            // so the lookups below work on an empty row instead of a null.
            var terceroFila = LeerTerceroFisico(conn, tx, NOMBRE_TABLA_TERCERO, codField, codTercero) ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            string? nombreFiscal = FirstValue(terceroFila, "NombreFiscal", "Nombre", "RazonSocial");
            
            string? codMoneda = FirstValue(terceroFila, "CodMoneda");
            // A blank currency on the record falls back to EUR, and that value is later handed to
            // the accounting entry.
            if (string.IsNullOrWhiteSpace(codMoneda)) codMoneda = "EUR";

            bool aplicarIrpf = ToBool(FirstValue(terceroFila, "IRPF", "Irpf", "AplicarIRPF"));
            decimal porcentajeIrpf = aplicarIrpf
                ? ParseDecimalEliminar(FirstValue(terceroFila, "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF"))
                    : 0m;
            // Si la ficha aplica IRPF pero no trae porcentaje, se tiene en cuenta el de la empresa.
            decimal aplicado = ReglasIrpfPorDefecto.ElPorcentaje(aplicarIrpf, porcentajeIrpf,
                aplicarIrpf && porcentajeIrpf <= 0m ? PorcentajeIrpfDeLaEmpresaV0311(conn, tx) : 0m);

            // El que ha tecleado la persona manda sobre el de la ficha. Se comprueba antes de tocar nada.
            decimal porcentajeIrpfAplicado = porcentajeIrpfManual ?? aplicado;
            // The check runs inside the try block, so an out-of-range percentage such as 120 rolls
            // the transaction back before anything is inserted.
            if (porcentajeIrpfAplicado < 0m || porcentajeIrpfAplicado > 100m)
                throw new InvalidOperationException($"El % de IRPF de la factura ({porcentajeIrpfAplicado:0.##}) no es válido: tiene que estar entre 0 y 100.");

            // IRPF is worked out on the base alone, not on VAT, surcharge or duties. In the
            // example, 15% of 150 is 22.50, so the final total is 186 − 22.50 = 163.50.
            decimal totalIrpf = porcentajeIrpfAplicado != 0m ? Redondear2(baseT * porcentajeIrpfAplicado / 100m) : 0m;
            decimal totalFinal = Redondear2(totalTotal - totalIrpf);

            var cols = ObtenerCamposTabla(conn, tablaFacturas!);
            var insertCols = new List<string>();
            var insertVals = new List<object?>();

            // A supplier invoice with an external number stores that text as NumFactura. In every
            // other case NumFactura holds the internal order number as invariant text.
            string numDocumentoTexto = esProveedor && !string.IsNullOrWhiteSpace(numFacturaExterno)
                ? numFacturaExterno!.Trim()
                : nOrden.ToString(CultureInfo.InvariantCulture);

            // TipoFactura siempre 'N'.
            AddInsertIfExists(cols, insertCols, insertVals, "TipoFactura", "N");
            AddInsertIfExists(cols, insertCols, insertVals, codField!, codTercero.Trim());
            AddInsertIfExists(cols, insertCols, insertVals, "NumFactura", numDocumentoTexto);
            AddInsertIfExists(cols, insertCols, insertVals, "NFactura", nOrden.ToString(CultureInfo.InvariantCulture));
            AddInsertIfExists(cols, insertCols, insertVals, "NOrden", nOrden.ToString(CultureInfo.InvariantCulture));
            AddInsertIfExists(cols, insertCols, insertVals, "Seccion", seccionNorm);
            AddInsertIfExists(cols, insertCols, insertVals, "FechaFactura", fechaFactura);

            // The same fiscal name is offered under every name column a table of this kind might
            // use. ValidarSinCamposDuplicados later rejects the insert if the same column ends up
            // listed twice.
            AddInsertIfExists(cols, insertCols, insertVals, "NombreFiscal", nombreFiscal);
            AddInsertIfExists(cols, insertCols, insertVals, "NombreCliente", nombreFiscal);
            AddInsertIfExists(cols, insertCols, insertVals, "NombreProveedor", nombreFiscal);
            AddInsertIfExists(cols, insertCols, insertVals, "RazonSocial", nombreFiscal);
            AddInsertIfExists(cols, insertCols, insertVals, "NIF", FirstValue(terceroFila, "NIF", "CIF"));

            // Each address field prefers the record's own column and then falls back, through
            // Primero, to the address chosen as the default by the record's CodDireccion.
            var dBase = SeleccionarDireccionPorDefecto(direccionesTercero, FirstValue(terceroFila, "CodDireccion"));
            AddInsertIfExists(cols, insertCols, insertVals, "Direccion", Primero(FirstValue(terceroFila, "Direccion", "Dirección", "Domicilio", "DireccionFiscal"), dBase?.Direccion));
            AddInsertIfExists(cols, insertCols, insertVals, "CodigoPostal", Primero(FirstValue(terceroFila, "CodPostal", "CodigoPostal", "CP"), dBase?.CodPostal));
            AddInsertIfExists(cols, insertCols, insertVals, "Poblacion", Primero(FirstValue(terceroFila, "Poblacion", "Población", "Ciudad"), dBase?.Poblacion));
            AddInsertIfExists(cols, insertCols, insertVals, "Provincia", Primero(FirstValue(terceroFila, "Provincia"), dBase?.Provincia));
            // One value feeds both Pais and CodPais, so the two columns cannot disagree.
            var paisF = Primero(FirstValue(terceroFila, "Pais", "CodPais"), dBase?.CodPais);
            AddInsertIfExists(cols, insertCols, insertVals, "Pais", paisF);
            AddInsertIfExists(cols, insertCols, insertVals, "CodPais", paisF);

            AddInsertIfExists(cols, insertCols, insertVals, "CodMoneda", codMoneda);
            // The exchange rate is written as 1 whatever the value of codMoneda.
            AddInsertIfExists(cols, insertCols, insertVals, "Cambio", 1d);
            // Payment method and payment type typed by the user win over the ones on the record. A
            // blank argument falls back to the record's value.
            AddInsertIfExists(cols, insertCols, insertVals, "CodFormaPago", string.IsNullOrWhiteSpace(codFormaPago) ? FirstValue(terceroFila, "CodFormaPago") : codFormaPago.Trim());
            AddInsertIfExists(cols, insertCols, insertVals, "CodTipoPago", string.IsNullOrWhiteSpace(codTipoPago) ? FirstValue(terceroFila, "CodTipoPago") : codTipoPago.Trim());
            AddInsertIfExists(cols, insertCols, insertVals, "CodCuentaBancaria", FirstValue(terceroFila, "CodCuentaBancaria"));

            // Amounts are converted from decimal to double before being bound, which means the
            // columns receive floating-point values.
            AddInsertIfExists(cols, insertCols, insertVals, "Bruto", Convert.ToDouble(baseT, CultureInfo.InvariantCulture));
            AddInsertIfExists(cols, insertCols, insertVals, "Total", Convert.ToDouble(totalFinal, CultureInfo.InvariantCulture));

            // The percentage and the amount are each written under two alternative column names.
            AddInsertIfExists(cols, insertCols, insertVals, "IRPF", Convert.ToDouble(porcentajeIrpfAplicado, CultureInfo.InvariantCulture)); 
            AddInsertIfExists(cols, insertCols, insertVals, "TIRPF", Convert.ToDouble(totalIrpf, CultureInfo.InvariantCulture));
            AddInsertIfExists(cols, insertCols, insertVals, "TotalIRPF", Convert.ToDouble(totalIrpf, CultureInfo.InvariantCulture));
            AddInsertIfExists(cols, insertCols, insertVals, "PorcentajeIRPF", Convert.ToDouble(porcentajeIrpfAplicado, CultureInfo.InvariantCulture));

            AddInsertIfExists(cols, insertCols, insertVals, "TipoOperacion347", NormalizarTipoOperacion347(tipoOperacion347));
            AddInsertIfExists(cols, insertCols, insertVals, "NumDua", (numDua ?? string.Empty).Trim());
            // Zero customs duties are stored as NULL rather than 0.
            AddInsertIfExists(cols, insertCols, insertVals, "Aranceles", aranceresAplicados == 0m ? DBNull.Value : Convert.ToDouble(aranceresAplicados, CultureInfo.InvariantCulture));
            AddInsertIfExists(cols, insertCols, insertVals, "Contabilizada", false);
            AddInsertIfExists(cols, insertCols, insertVals, "Observaciones1", observaciones ?? string.Empty);
            AddInsertIfExists(cols, insertCols, insertVals, "Observaciones", observaciones ?? string.Empty);

            // Hasta tres tipos de IVA; se rellenan todos los que vengan.
            // NULL (no 0) en los slots vacíos, para que la salida 349/347/303 no los lea como líneas reales con 0 %.
            for (int s = 0; s < 3; s++)
            {
                // Slots are numbered 1 to 3 and used as a column suffix, so slot 2 fills
                // BaseImponible2, Iva2, TIva2, RE2 and TRE2.
                int slot = s + 1;
                // Slots with no surviving line take a new FacturaDirectaDesglose. With two lines,
                // slot 3 is built from that empty object.
                var lin = s < lineas.Count ? lineas[s] : new FacturaDirectaDesglose();
                string p = slot.ToString(CultureInfo.InvariantCulture);

                // Every zero field, whether amount or rate, is written as NULL. That means an
                // exempt line with a base of 100 and a 0% rate stores BaseImponible but leaves Iva
                // NULL.
                AddInsertIfExists(cols, insertCols, insertVals, "BaseImponible" + p, lin.Base == 0m ? DBNull.Value : Convert.ToDouble(lin.Base, CultureInfo.InvariantCulture));
                AddInsertIfExists(cols, insertCols, insertVals, "Iva" + p, lin.TipoIva == 0m ? DBNull.Value : Convert.ToDouble(lin.TipoIva, CultureInfo.InvariantCulture));
                AddInsertIfExists(cols, insertCols, insertVals, "TIva" + p, lin.Cuota == 0m ? DBNull.Value : Convert.ToDouble(lin.Cuota, CultureInfo.InvariantCulture));
                AddInsertIfExists(cols, insertCols, insertVals, "RE" + p, lin.TipoRecargo == 0m ? DBNull.Value : Convert.ToDouble(lin.TipoRecargo, CultureInfo.InvariantCulture));
                AddInsertIfExists(cols, insertCols, insertVals, "TRE" + p, lin.CuotaRecargo == 0m ? DBNull.Value : Convert.ToDouble(lin.CuotaRecargo, CultureInfo.InvariantCulture));
            }

            // Numeración oficial.
            AsignarNumeroOficial(conn, tx, ctxNum, tablaFacturas!, cols, insertCols, insertVals, seccionNorm, 'N', fechaFactura);

            // The duplicate check and the empty check come before any SQL is built, so neither
            // failure sends a statement to the database.
            ValidarSinCamposDuplicados(insertCols, $"INSERT factura directa ({(esProveedor ? "proveedor" : "cliente")})");

            if (insertCols.Count == 0)
                throw new InvalidOperationException("No hay campos válidos para insertar la factura.");

            // There is one positional marker per column. Values are bound in insertCols order
            // starting at parameter 1, so the two lists must stay in step.
            string valuesSql = string.Join(", ", insertCols.Select(_ => "?"));
            string insertSql = $"INSERT INTO {C(tablaFacturas!)} ({string.Join(", ", insertCols)}) VALUES ({valuesSql})";

            using (DbCommand insertCmd = conn.CreateCommand())
            {
                insertCmd.CommandText = DbEngineHelper.NumerarPlaceholders(insertSql);
                insertCmd.Transaction = tx;
                int pi = 1;
                foreach (var val in insertVals)
                    DbEngineHelper.AgregarParametro(insertCmd, DbEngineHelper.NombreParametro(pi++), val ?? DBNull.Value);
                try { insertCmd.ExecuteNonQuery(); }
                catch (DbException ex)
                {
                    // The rethrown error lists every field as name=value with the value's type
                    // name, and shows NULL or DBNull as <NULL>.
                    var detalle = string.Join(" | ", insertCols.Zip(insertVals,
                        (f, v) => $"{f}={(v == null || v == DBNull.Value ? "<NULL>" : $"{v} ({v.GetType().Name})")}"));
                    throw new InvalidOperationException($"No se ha podido insertar la factura directa. Campos/valores: {detalle}", ex);
                }
            }

            // The section numerator is advanced inside the same transaction, after the insert, so
            // a later failure also undoes the advance.
            ActualizarNumeradorSeccionSiProcedeTransaccion(conn, tx, config, nOrden, seccionNorm);

            // Both kinds of entry receive VAT plus surcharge rounded together, the final total
            // after IRPF, and the IRPF amount. Only the supplier entry also receives the customs
            // duties.
            string? idAsiento = esProveedor
                ? CrearAsientoFacturaProveedorDirecta(
                    conn,
                    tx,
                    tablaFacturas!,
                    codTercero.Trim(),
                    terceroFila,
                    nOrden,
                    fechaFactura,
                    seccionNorm,
                    lineas,
                    Redondear2(cuotaT + reT),
                    totalFinal,
                    codMoneda!,
                    totalIrpf,
                    aranceresAplicados)
                : CrearAsientoFacturaClienteDirecta(
                    conn,
                    tx,
                    tablaFacturas!,
                    codTercero.Trim(),
                    terceroFila,
                    nOrden,
                    fechaFactura,
                    seccionNorm,
                    lineas,
                    Redondear2(cuotaT + reT),
                    totalFinal,
                    codMoneda!,
                    totalIrpf);

            // Only after the commit are the log entry written and the incidence recorded.
            tx.Commit();

            // The log text appends the IRPF and the surcharge only when they are non-zero. It also
            // appends a note when a manual percentage was given that differs from the record's
            // percentage, for example 7 typed against 15 on the record.
            _vitacora.Registrar(VitacoraAccion.Alta, config, $"Alta de Factura Directa Nº {nOrden} ({(esProveedor ? "Proveedor" : "Cliente")} {codTercero}). Total: {totalFinal:0.00}.{(totalIrpf != 0m ? $" (IRPF {porcentajeIrpfAplicado:0.##}%: -{totalIrpf:0.00})" : string.Empty)}{(reT != 0m ? $" (Recargo de equivalencia: {reT:0.00})" : string.Empty)}{(porcentajeIrpfManual.HasValue && porcentajeIrpfManual.Value != aplicado ? $" IRPF puesto a mano en esta factura ({porcentajeIrpfManual.Value:0.##}%); la ficha dice {aplicado:0.##}%." : string.Empty)}");
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(idAsiento);
            // Si no se ha creado asiento, se aplica el IVA no deducible cuando la empresa lo pide.
            if (esProveedor && idAsiento == null)
                idAsiento = SolvaDor.Modules.Contabilidad.Repositories.AccessIvaNoDeducibleRepository
                                 .AplicarSiLaEmpresaLoPide(codTercero.Trim(),
                                                           nOrden.ToString(CultureInfo.InvariantCulture),
                                                           seccionNorm);
            return (nOrden, idAsiento);
        }
        catch
        {
            // A failure while rolling back is discarded, so the exception that is rethrown is the
            // one that caused the rollback.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// This method writes the supplier's own invoice number onto a purchase invoice that is already
    /// saved. Blank inputs or a number of zero or less leave it without any effect.
    /// </summary>
    public void EstablecerNumFacturaProveedor(string codProveedor, int numeroFactura, string? seccion, string numFacturaProveedor)
    {
        if (string.IsNullOrWhiteSpace(codProveedor) || numeroFactura <= 0 || string.IsNullOrWhiteSpace(numFacturaProveedor))
            return;

        try
        {
            using DbConnection conn = CrearConexion();
            conn.Open();

            var tablaCompras = ResolverTablaExistente(conn, "ComFacturas", "ComFactura", "ComFact");
            if (string.IsNullOrWhiteSpace(tablaCompras)) return;

            var cols = ObtenerCamposTabla(conn, tablaCompras);
            var campoNum = ResolverCampoOpcional(cols, "NumFactura");
            // A table without NumFactura, or without any of the internal-number columns, is left
            // untouched.
            if (campoNum == null) return;

            var campoTercero = ResolverCampoTercero(cols);
            var campoNOrden = ResolverCampoOpcional(cols, "NOrden", "NFactura", "Factura", "Numero");
            if (campoNOrden == null) return;

            // El numero de factura del proveedor no puede ser un identificador unico: un mismo proveedor
            // puede tener varias facturas o abonos con el MISMO numero, uno en cada serie del año.
            // Se acota a la serie que toca. Sin serie la factura se busca por su numero interno.
            var campoSeccion = ResolverCampoOpcional(cols, "Seccion", "Sección");
            var condiciones = new List<string>
            {
                $"{C(campoTercero!)} = ?",
                $"{DbEngineHelper.ExpresionTextoTolerante(campoNOrden!)} = ?"
            };
            // The internal number is compared as text through ExpresionTextoTolerante. For
            // example, invoice 42 is matched with the parameter "42".
            var parametros = new List<object?> { codProveedor.Trim(), numeroFactura.ToString(CultureInfo.InvariantCulture) };
            // The section narrows the match only when the table has a section column and a section
            // was passed. Otherwise every row of that supplier with that internal number is
            // updated.
            if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
            {
                condiciones.Add($"{C(campoSeccion)} = ?");
                parametros.Add(seccion.Trim());
            }
            // The SET marker comes before the WHERE markers, so the new number is bound first and
            // the filter values follow in the same order.
            var sql = $"UPDATE {C(tablaCompras!)} SET {C(campoNum)} = ? WHERE {string.Join(" AND ", condiciones)}";

            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int i = 1;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), numFacturaProveedor.Trim());
            foreach (var p in parametros)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), p ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// This method copies the observations into Observaciones and Observaciones1 of an existing
    /// purchase invoice, but only into columns that are currently blank. Blank input leaves it
    /// without any effect.
    /// </summary>
    public void EstablecerObservacionesFacturaProveedorSiVacia(string codProveedor, int numeroFactura, string? seccion, string? observaciones)
    {
        if (string.IsNullOrWhiteSpace(codProveedor) || numeroFactura <= 0 || string.IsNullOrWhiteSpace(observaciones))
            return;

        try
        {
            using DbConnection conn = CrearConexion();
            conn.Open();

            var tablaCompras = ResolverTablaExistente(conn, "ComFacturas", "ComFactura", "ComFact");
            if (string.IsNullOrWhiteSpace(tablaCompras)) return;

            var cols = ObtenerCamposTabla(conn, tablaCompras);
            var campoTercero = ResolverCampoTercero(cols);
            var campoNOrden = ResolverCampoOpcional(cols, "NOrden", "NFactura", "Factura", "Numero");
            if (campoNOrden == null) return;
            var campoSeccion = ResolverCampoOpcional(cols, "Seccion", "Sección");
            var campoObs = ResolverCampoOpcional(cols, "Observaciones");
            var campoObs1 = ResolverCampoOpcional(cols, "Observaciones1");
            // At least one of the two observation columns must exist, otherwise there is nothing
            // to fill.
            if (campoObs == null && campoObs1 == null) return;

            // Mismo encaje que en EstablecerNumFacturaProveedor (tercero + factura interna + serie).
            var condiciones = new List<string>
            {
                $"{C(campoTercero!)} = ?",
                $"{DbEngineHelper.ExpresionTextoTolerante(campoNOrden!)} = ?"
            };
            var parametros = new List<object?> { codProveedor.Trim(), numeroFactura.ToString(CultureInfo.InvariantCulture) };
            if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
            {
                condiciones.Add($"{C(campoSeccion)} = ?");
                parametros.Add(seccion.Trim());
            }
            var whereBase = string.Join(" AND ", condiciones);

            var selectCols = new List<string>();
            if (campoObs != null) selectCols.Add(campoObs);
            if (campoObs1 != null) selectCols.Add(campoObs1);

            // The current values are read with the same filter the update uses, so the check and
            // the write look at the same rows.
            string selectSql = $"SELECT {string.Join(", ", selectCols.Select(C))} FROM {C(tablaCompras!)} WHERE {whereBase}";

            Dictionary<string, string> valoresActuales;
            using (DbCommand selectCmd = conn.CreateCommand())
            {
                selectCmd.CommandText = DbEngineHelper.NumerarPlaceholders(selectSql);
                int i = 1;
                foreach (var p in parametros)
                    DbEngineHelper.AgregarParametro(selectCmd, DbEngineHelper.NombreParametro(i++), p ?? DBNull.Value);

                using DbDataReader rd = selectCmd.ExecuteReader();
                // With no matching invoice, nothing is written. Only the first matching row is
                // read to decide which columns are empty.
                if (!rd.Read()) return;

                valoresActuales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var campoSel in selectCols)
                {
                    int ord = rd.GetOrdinal(campoSel);
                    // NULL becomes an empty string and the values are trimmed, so a value made
                    // only of spaces counts as empty.
                    valoresActuales[campoSel] = rd.IsDBNull(ord) ? string.Empty : (rd.GetValue(ord)?.ToString()?.Trim() ?? string.Empty);
                }
            }

            var sets = new List<string>();
            var setParametros = new List<object?>();

            // This local helper adds a SET clause only for a column that exists and is blank. It
            // collects the new value in the same order as the clauses.
            void AddSetSiProcede(string? campo, string valorEntrante)
            {
                if (campo == null) return;
                var actual = valoresActuales.TryGetValue(campo, out var v) ? v : string.Empty;
                if (!string.IsNullOrWhiteSpace(actual)) return; // No pisa valor existente.
                sets.Add($"{C(campo)} = ?");
                setParametros.Add(valorEntrante);
            }

            AddSetSiProcede(campoObs, observaciones!);
            AddSetSiProcede(campoObs1, observaciones!);

            // When both columns already hold text, no update is sent.
            if (sets.Count == 0) return;

            string sql = $"UPDATE {C(tablaCompras!)} SET {string.Join(", ", sets)} WHERE {whereBase}";

            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int j = 1;
            // The SET values are bound before the WHERE values, which matches the order of the
            // markers in the SQL text.
            foreach (var p in setParametros)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(j++), p ?? DBNull.Value);
            foreach (var p in parametros)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(j++), p ?? DBNull.Value);

            cmd.ExecuteNonQuery();
        }
        catch (Exception) { }
    }
}
