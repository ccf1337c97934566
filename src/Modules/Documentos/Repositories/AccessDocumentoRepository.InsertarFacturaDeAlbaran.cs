/*
 * Builds and runs one parameterised INSERT that turns a delivery note (albarán) into an invoice
 * row, then posts that invoice as a double-entry accounting entry.
 * InsertarFacturaClienteDesdeAlbaran reads the invoice table's columns first. It collects matching
 * column/value pairs from the albarán row, the customer record, the default address and the
 * precomputed VAT summary. It lets AsignarNumeroOficial extend the same lists before the SQL is
 * built. CrearAsientoFacturaClienteConDescuentos takes the same totals and writes one Asientos
 * header and its ordered Apuntes lines. When the accounting tables, accounts or amounts are
 * unusable, it only calls PrepararEstadoContableFacturaCliente.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{

    /// <summary>
    /// Inserts one invoice row inside the caller's transaction. It builds two parallel lists,
    /// campos and valores, whose positions must stay aligned, because the values become positional
    /// parameters in that same order. Totals, discounts and VAT groups arrive precomputed, so this
    /// method only maps and formats them. numeracionOficial, lineas and fechaOperacion are optional
    /// and only add the official number, the commission total and the operation date.
    /// </summary>
    private static void InsertarFacturaClienteDesdeAlbaran(DbConnection connection, DbTransaction transaction, string tablaFacturas, DocumentoConfig facturaConfig, DocumentoCabecera albaran, Dictionary<string,object?> albRow, Dictionary<string,object?> cliente, List<DireccionCliente> direccionesTercero, int numeroFactura, DateTime fechaFactura, DesgloseIvaDocumento resumen, decimal dto1, decimal dto2, decimal dto3, decimal descuentoPP, decimal aCuenta, bool retencionGarantia, decimal totalRetencionGarantia, decimal porcentajeIrpf, decimal totalIrpf, decimal totalFactura, bool clienteComunitario, bool clienteExtraComunitario, bool sujetoPasivo, decimal baseServicios, ContextoNumeracionOficial? numeracionOficial = null, IReadOnlyList<DocumentoLinea>? lineas = null, DateTime? fechaOperacion = null)
    {
        // The table's column set is read once and passed to every AddInsertIfExists call, so the
        // INSERT is matched against the columns this table actually has.
        var columnas = ObtenerCamposTabla(connection, tablaFacturas);
        var campos = new List<string>();
        var valores = new List<object?>();
        var codigoCliente = albaran.CodCliente;
        // The fiscal name is the first value found among four customer keys. If all are blank, it
        // falls back to the name on the albarán. The same text is then offered to four name
        // columns below.
        var nombreFiscal = FirstValue(cliente, "NombreFiscal", "RazonSocial", "Nombre", "NombreComercial");
        if (string.IsNullOrWhiteSpace(nombreFiscal)) nombreFiscal = albaran.NombreCliente;
        var moneda = FirstValue(albRow, "CodMoneda");
        // The currency comes from the albarán row first and from the customer record only when the
        // row has none.
        if (string.IsNullOrWhiteSpace(moneda)) moneda = FirstValue(cliente, "CodMoneda");

        AddInsertIfExists(columnas, campos, valores, "TipoFactura", "N");
        // Supplier documents store the same party code under CodProveedor instead of CodCliente,
        // chosen from the invoice configuration.
        AddInsertIfExists(columnas, campos, valores, EsDocumentoProveedor(facturaConfig) ? "CodProveedor" : "CodCliente", codigoCliente);
        // The invoice number is offered under three alternative column names as invariant-culture
        // text, so whichever of them the table has receives it.
        AddInsertIfExists(columnas, campos, valores, "NumFactura", numeroFactura.ToString(System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "NFactura", numeroFactura.ToString(System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "NOrden", numeroFactura.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A blank section becomes "0" and any other value is trimmed. The same rule is repeated
        // for AsignarNumeroOficial so both use one section value.
        AddInsertIfExists(columnas, campos, valores, "Seccion", string.IsNullOrWhiteSpace(albaran.Seccion) ? "0" : albaran.Seccion.Trim());
        AddInsertIfExists(columnas, campos, valores, "FechaFactura", fechaFactura);
        AddInsertIfExists(columnas, campos, valores, "NombreFiscal", nombreFiscal);
        AddInsertIfExists(columnas, campos, valores, "NombreCliente", nombreFiscal);
        AddInsertIfExists(columnas, campos, valores, "NombreProveedor", nombreFiscal);
        AddInsertIfExists(columnas, campos, valores, "RazonSocial", nombreFiscal);
        AddInsertIfExists(columnas, campos, valores, "NIF", FirstValue(cliente, "NIF", "CIF", "CifNif"));

        // The default address is chosen once from the third party's addresses, guided by the
        // customer's CodDireccion. It is the last fallback for every address field below.
        var direccionPorDefecto = SeleccionarDireccionPorDefecto(direccionesTercero, FirstValue(cliente, "CodDireccion"));
        // Each address field tries the albarán row, then the customer record, then the default
        // address, and ends as an empty string. For example, with no Direccion on the albarán but
        // a Domicilio on the customer, the Domicilio text is used.
        var dirFactura = FirstValue(albRow, "Direccion", "Dirección"); if (string.IsNullOrWhiteSpace(dirFactura)) dirFactura = FirstValue(cliente, "Direccion", "Dirección", "Domicilio", "DireccionFiscal"); if (string.IsNullOrWhiteSpace(dirFactura)) dirFactura = direccionPorDefecto?.Direccion ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "Direccion", dirFactura);
        var cpFactura = FirstValue(albRow, "CodPostal"); if (string.IsNullOrWhiteSpace(cpFactura)) cpFactura = FirstValue(cliente, "CodPostal", "CodigoPostal", "CP"); if (string.IsNullOrWhiteSpace(cpFactura)) cpFactura = direccionPorDefecto?.CodPostal ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "CodigoPostal", cpFactura);
        // Unlike its neighbours, the town is not read from the albarán row. It comes only from the
        // customer keys or the default address.
        var poblacionFactura = FirstValue(cliente, "Poblacion", "Población", "Ciudad"); if (string.IsNullOrWhiteSpace(poblacionFactura)) poblacionFactura = direccionPorDefecto?.Poblacion ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "Poblacion", poblacionFactura);
        var provinciaFactura = FirstValue(albRow, "Provincia"); if (string.IsNullOrWhiteSpace(provinciaFactura)) provinciaFactura = FirstValue(cliente, "Provincia"); if (string.IsNullOrWhiteSpace(provinciaFactura)) provinciaFactura = direccionPorDefecto?.Provincia ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "Provincia", provinciaFactura);
        var paisFactura = FirstValue(albRow, "CodPais"); if (string.IsNullOrWhiteSpace(paisFactura)) paisFactura = FirstValue(cliente, "Pais", "CodPais"); if (string.IsNullOrWhiteSpace(paisFactura)) paisFactura = direccionPorDefecto?.CodPais ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "Pais", paisFactura);
        // Recipient, address code and shipping address code skip the customer record and go
        // straight from the albarán row to the default address.
        var destinatarioFactura = FirstValue(albRow, "Destinatario"); if (string.IsNullOrWhiteSpace(destinatarioFactura)) destinatarioFactura = direccionPorDefecto?.Destinatario ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "Destinatario", destinatarioFactura);
        var codDirFactura = FirstValue(albRow, "CodDireccion"); if (string.IsNullOrWhiteSpace(codDirFactura)) codDirFactura = direccionPorDefecto?.CodDireccion ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "CodDireccion", codDirFactura);
        // With no CodDireccionEnvio on the albarán, the shipping code reuses the default address
        // code, so both address codes may end up equal.
        var codDirEnvio = FirstValue(albRow, "CodDireccionEnvio"); if (string.IsNullOrWhiteSpace(codDirEnvio)) codDirEnvio = direccionPorDefecto?.CodDireccion ?? string.Empty; AddInsertIfExists(columnas, campos, valores, "CodDireccionEnvio", codDirEnvio);

        AddInsertIfExists(columnas, campos, valores, "CodMoneda", moneda);
        // The exchange rate is always written as 1, whatever currency was chosen above.
        AddInsertIfExists(columnas, campos, valores, "Cambio", 1d);
        AddInsertIfExists(columnas, campos, valores, "CodFormaPago", FirstValue(albRow, "CodFormaPago"));
        AddInsertIfExists(columnas, campos, valores, "CodTipoPago", FirstValue(albRow, "CodTipoPago"));
        AddInsertIfExists(columnas, campos, valores, "CodCuentaBancaria", FirstValue(albRow, "CodCuentaBancaria"));
        AddInsertIfExists(columnas, campos, valores, "CodRepresentante", FirstValue(albRow, "CodRepresentante"));
        // The commission total is the rounded sum of each line's ImporteComision. When no lines
        // are passed, it is 0.
        AddInsertIfExists(columnas, campos, valores, "TComision", Convert.ToDouble(Redondear2(lineas?.Sum(l => ParseDecimalEliminar(l.ImporteComision)) ?? 0m), System.Globalization.CultureInfo.InvariantCulture));
        // Decimal amounts are stored as double via invariant-culture conversion. From here on,
        // each money or percentage column follows this pattern.
        AddInsertIfExists(columnas, campos, valores, "Descuento1", Convert.ToDouble(dto1, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "Descuento2", Convert.ToDouble(dto2, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "Descuento3", Convert.ToDouble(dto3, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "TDesCo", Convert.ToDouble(resumen.DescuentoComercialTotal, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "DescuentoPP", Convert.ToDouble(descuentoPP, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "TDesPP", Convert.ToDouble(resumen.DescuentoPPTotal, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "Bruto", Convert.ToDouble(resumen.Bruto, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "IRPF", Convert.ToDouble(porcentajeIrpf, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "TIRPF", Convert.ToDouble(totalIrpf, System.Globalization.CultureInfo.InvariantCulture));
        // The IRPF total and rate are each offered under two column names, like ACuenta/aCuenta
        // below, so either spelling the table uses gets the value.
        AddInsertIfExists(columnas, campos, valores, "TotalIRPF", Convert.ToDouble(totalIrpf, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "PorcentajeIRPF", Convert.ToDouble(porcentajeIrpf, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "ACuenta", Convert.ToDouble(aCuenta, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "aCuenta", Convert.ToDouble(aCuenta, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "Total", Convert.ToDouble(totalFactura, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "Contabilizada", false);
        AddInsertIfExists(columnas, campos, valores, "RetencionGarantia", retencionGarantia);
        AddInsertIfExists(columnas, campos, valores, "TotalRetenGarantia", Convert.ToDouble(totalRetencionGarantia, System.Globalization.CultureInfo.InvariantCulture));
        // CriterioCaja and Rectificativa are copied from the albarán row through ToBool, while
        // ModoIva comes from the customer record.
        AddInsertIfExists(columnas, campos, valores, "CriterioCaja", ToBool(FirstValue(albRow, "CriterioCaja")));
        AddInsertIfExists(columnas, campos, valores, "SujetoPasivo", sujetoPasivo);
        AddInsertIfExists(columnas, campos, valores, "IntraComunitario", clienteComunitario);
        AddInsertIfExists(columnas, campos, valores, "Intracomunitario", clienteComunitario);
        AddInsertIfExists(columnas, campos, valores, "Comunitario", clienteComunitario);
        // A zero service base is stored as NULL rather than 0.
        AddInsertIfExists(columnas, campos, valores, "BaseServicios", baseServicios == 0m ? DBNull.Value : Convert.ToDouble(baseServicios, System.Globalization.CultureInfo.InvariantCulture));
        AddInsertIfExists(columnas, campos, valores, "ExtraComunitario", clienteExtraComunitario);
        AddInsertIfExists(columnas, campos, valores, "ModoIva", ToBool(FirstValue(cliente, "ModoIva")));
        AddInsertIfExists(columnas, campos, valores, "Rectificativa", ToBool(FirstValue(albRow, "Rectificativa")));
        AddInsertIfExists(columnas, campos, valores, "CliProRelacionadoEC", FirstValue(albRow, "CliProRelacionadoEC"));
        AddInsertIfExists(columnas, campos, valores, "DocRelacionadoEC", FirstValue(albRow, "DocRelacionadoEC"));
        // The albarán note is looked up under both spellings, Observacions and Observaciones, and
        // offered to both invoice note columns.
        AddInsertIfExists(columnas, campos, valores, "Observaciones1", FirstValue(albRow, "Observacions", "Observaciones"));
        AddInsertIfExists(columnas, campos, valores, "Observaciones", FirstValue(albRow, "Observacions", "Observaciones"));

        // Exactly three VAT slots are written, numbered 1 to 3. Any summary group beyond the third
        // is not stored in these columns.
        for (var idx = 1; idx <= 3; idx++)
        {
            // A missing group is replaced by a new TramoIvaDocumento, so the loop still offers all
            // five columns for that slot.
            var grupo = resumen.Grupos.ElementAtOrDefault(idx - 1) ?? new TramoIvaDocumento();
            AddInsertIfExists(columnas, campos, valores, $"BaseImponible{idx}", grupo.Base == 0m ? DBNull.Value : Convert.ToDouble(grupo.Base, System.Globalization.CultureInfo.InvariantCulture));
            AddInsertIfExists(columnas, campos, valores, $"Iva{idx}", grupo.Iva == 0m ? DBNull.Value : Convert.ToDouble(grupo.Iva, System.Globalization.CultureInfo.InvariantCulture));
            // Zero amounts become NULL. Intra-EU, non-EU and reverse-charge invoices keep the VAT
            // rate but write 0 as the VAT amount; a nonzero PtasIva then stores 0.0 rather than
            // NULL. RE amounts below follow the same rule.
            AddInsertIfExists(columnas, campos, valores, $"TIva{idx}", grupo.PtasIva == 0m ? DBNull.Value : Convert.ToDouble(clienteComunitario || clienteExtraComunitario || sujetoPasivo ? 0m : grupo.PtasIva, System.Globalization.CultureInfo.InvariantCulture));
            AddInsertIfExists(columnas, campos, valores, $"RE{idx}", grupo.Re == 0m ? DBNull.Value : Convert.ToDouble(grupo.Re, System.Globalization.CultureInfo.InvariantCulture));
            AddInsertIfExists(columnas, campos, valores, $"TRE{idx}", grupo.PtasRE == 0m ? DBNull.Value : Convert.ToDouble(clienteComunitario || clienteExtraComunitario || sujetoPasivo ? 0m : grupo.PtasRE, System.Globalization.CultureInfo.InvariantCulture));
        }

        // En venta de mostrador la factura se guarda como simplificada (Simplificada = S).
        var simplificadaFactura = EsVentaDeMostrador(numeracionOficial, codigoCliente) ? 'S' : 'N';
        // The S/N flag is stored as a boolean, while the char form is passed on to the official
        // numbering.
        AddInsertIfExists(columnas, campos, valores, "Simplificada", simplificadaFactura == 'S');
        // The operation date column is only added when a date is supplied. Otherwise the column is
        // left to the table default.
        if (fechaOperacion.HasValue) AddInsertIfExists(columnas, campos, valores, CampoFechaOperacion, fechaOperacion.Value);

        // This runs before the duplicate check and the SQL build, so any field it adds to campos
        // and valores is part of the INSERT and is covered by that check.
        AsignarNumeroOficial(connection, transaction, numeracionOficial, tablaFacturas, columnas, campos, valores, string.IsNullOrWhiteSpace(albaran.Seccion) ? "0" : albaran.Seccion.Trim(), simplificadaFactura, fechaFactura);

        // This runs after every field has been gathered, so a name added twice by any earlier step
        // is caught before the statement exists.
        ValidarSinCamposDuplicados(campos, "INSERT factura desde albarán");
        // If none of the candidate names exist in the table, the method stops here instead of
        // running an INSERT with no columns.
        if (campos.Count == 0) throw new InvalidOperationException("No hay campos válidos para insertar la factura.");
        // One "?" per field. NumerarPlaceholders then rewrites them into the engine's numbered
        // form, matching parameter names 1..n.
        var placeholders = string.Join(", ", campos.Select(_ => "?"));
        var sql = $@"INSERT INTO {C(tablaFacturas)} ({string.Join(", ", campos)}) VALUES ({placeholders})";
        using var command = connection.CreateCommand();
        command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(sql);
        // Parameter numbering starts at 1 and follows the order of valores, which must match the
        // order of campos.
        var index = 1;
        command.Transaction = transaction;
        // Null values are sent as DBNull.Value, so nullable fields bind as SQL NULL.
        foreach (var value in valores)
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(index++), value ?? DBNull.Value);
        try
        {
            // This runs inside the caller's transaction; committing or rolling back is left to the
            // caller.
            command.ExecuteNonQuery();
        }
        catch (DbException ex)
        {
            // The diagnostic pairs each field with its value and runtime type, and marks null or
            // DBNull as <NULL>. It is added to the wrapped exception so a type or size mismatch
            // can be spotted from the message.
            var diagnostico = string.Join(" | ", campos.Zip(valores, (f, v) => $"{f}={(v is null || ReferenceEquals(v, DBNull.Value) ? "<NULL>" : $"{v} ({v.GetType().Name})")}"));
            throw new InvalidOperationException($"No se ha podido insertar la factura en VenFacturas. Campos/valores: {diagnostico}", ex);
        }
    }

    /// <summary>
    /// Posts a customer invoice as an accounting entry. The customer is on the Debe side for the
    /// total, with IRPF and separate discount accounts also on the Debe side. Articles and VAT go
    /// on the Haber side, and the invoice is then marked as posted. Each early exit calls
    /// PrepararEstadoContableFacturaCliente instead of writing an entry. Supplier invoices are
    /// delegated as a whole.
    /// </summary>
    private static void CrearAsientoFacturaClienteConDescuentos(
        DbConnection connection,
        DbTransaction? transaction,
        string tablaFacturas,
        DocumentoCabecera albaran,
        Dictionary<string, object?> albRow,
        Dictionary<string, object?> cliente,
        int numeroFactura,
        DateTime fechaFactura,
        string seccion,
        DesgloseIvaDocumento resumen,
        decimal totalFactura,
        decimal porcentajeIrpf,
        decimal totalIrpf,
        bool esProveedor = false,
        IReadOnlyList<DocumentoLinea>? lineas = null)
    {
        // A null line list becomes empty, so the later Select calls and per-article steps need no
        // null checks.
        var lineasFactura = lineas ?? Array.Empty<DocumentoLinea>();

        // Las facturas de proveedor generan su asiento con la lógica propia de proveedor.
        if (esProveedor)
        {
            // The first existing table among three supplier invoice names is used. If none exists,
            // the supplier path falls back to the table that was passed in.
            var tablaOperacionFactura = ResolverTablaExistente(connection, "ComFacturas", "ComFactura", "ComFact");
            var tablaFacturaOperacion = string.IsNullOrWhiteSpace(tablaOperacionFactura) ? tablaFacturas : tablaOperacionFactura;
            CrearAsientoFacturaProveedorConDescuentos(connection, transaction, tablaFacturaOperacion, albaran, albRow, cliente, numeroFactura, fechaFactura, seccion, resumen, totalFactura, porcentajeIrpf, totalIrpf, lineasFactura);
            return;
        }

        // Both the Asientos and Apuntes tables are required. If either is missing, the invoice
        // only gets its accounting state prepared.
        var tablaAsientos = ResolverTablaExistente(connection, "Asientos");
        var tablaApuntes = ResolverTablaExistente(connection, "Apuntes");
        if (string.IsNullOrWhiteSpace(tablaAsientos) || string.IsNullOrWhiteSpace(tablaApuntes))
        {
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
            return;
        }

        // Configured sales accounts are read once and supply the VAT, IRPF, discount and fallback
        // customer accounts used below.
        var cuentasContables = LeerCuentasContablesVentas(connection, transaction);
        var codigoClienteContable = albaran.CodCliente?.Trim() ?? string.Empty;
        // The customer account is resolved from the customer's own Contrapartida, the configured
        // sales accounts, a factory default and the customer code.
        var laCuentaDelCliente = SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.DeLaFactura(
            FirstValue(cliente, "Contrapartida"),
            cuentasContables.ContrapartidaVentas,
            cuentasContables.SubCuentaVentas,
            SolvaDor.Shared.Datos.DatosInicialesEmpresa.ValorDeFabrica("SubCuentaVentas"), // el valor de fábrica que se usa si faltan los datos.
            codigoClienteContable);

        // Si la cuenta va mal, ni se abre el asiento y se avisa a quien usa la aplicación.
        if (AvisoSiLaCuentaNoSirve(laCuentaDelCliente, numeroFactura, false).Length > 0)
        {
            // If the account check yields a warning, no entry is opened and only the invoice's
            // accounting state is prepared.
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
            return;
        }

        // elige la cuenta de cliente y los apuntes de artículos, IVA e IRPF con sus reglas puras.
        var cuentaClienteContable = laCuentaDelCliente.Cuenta;

        var cuentaIvaV62i = cuentasContables.IvaVentas;
        var cuentaIrpfV62i = cuentasContables.IrpfVentas;
        var cuentaDescuentoProntoPago = cuentasContables.DescuentosVentas;
        var cuentaDescuentoComercial = cuentasContables.DescuentosComercVentas;

        // si la factura tiene IRPF, su cuenta de IRPF de ventas es obligatoria
        // para generar un asiento cuadrado.
        if (SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.FaltaLaCuenta(totalIrpf, cuentaIrpfV62i))
        {
            // The rounded IRPF amount is reported in the warning, and no entry is created, so an
            // unbalanced entry is never written.
            AvisoSinCuentaDeIrpf(numeroFactura, Redondear2(totalIrpf), false);
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
            return;
        }

        // All amounts are rounded to two decimals before comparing and posting, so the entry lines
        // add up at cent precision.
        var baseImponibleBruta = Redondear2(resumen.Bruto);
        var descuentoComercialV62i = Redondear2(resumen.DescuentoComercialTotal);
        var descuentoProntoPagoV62i = Redondear2(resumen.DescuentoPPTotal);
        Redondear2(descuentoComercialV62i + descuentoProntoPagoV62i); // total de descuentos.

        // IVA y RE calculados como prueba. Se elige la opción que cuadre con el total.
        var totalIvaRe = Redondear2(resumen.IvaTotal + resumen.RecargoTotal);
        // There are two ways to check the total: base plus VAT plus RE, with and without IRPF
        // subtracted.
        var baseIvaRe = Redondear2(resumen.BaseTotal + resumen.IvaTotal + resumen.RecargoTotal); // prueba sin restar el IRPF.
        var baseIvaReSinIrpf = Redondear2(baseIvaRe - totalIrpf); // prueba restando el IRPF.
        var totalFacturaRedondeado = Redondear2(totalFactura);

        // si el total no cuadra con ninguna prueba, el IVA del asiento queda a cero.
        var totalFacturaUsaIvaRe = Math.Abs(totalFacturaRedondeado - baseIvaRe) <= 0.02m
            || Math.Abs(totalFacturaRedondeado - baseIvaReSinIrpf) <= 0.02m;

        // The VAT posted is the VAT plus RE only if the total is within 0.02 of either check.
        // Example: base 100, VAT 21, IRPF 15, total 106. This gives 121 and 106; the second
        // matches, so 21 is posted. A total of 110 matches neither, so the VAT posted is 0.
        var ivaVisual = totalFacturaUsaIvaRe ? totalIvaRe : 0m;
        // A discount gets its own line only when its account is configured and the amount is
        // nonzero.
        var usarCuentaDescuentoComercial = !string.IsNullOrWhiteSpace(cuentaDescuentoComercial) && descuentoComercialV62i != 0m;
        var usarCuentaDescuentoProntoPago = !string.IsNullOrWhiteSpace(cuentaDescuentoProntoPago) && descuentoProntoPagoV62i != 0m;
        // The articles amount is netted by each discount that has no account of its own. Example:
        // gross 200, commercial discount 20, prompt-payment 9. With only the commercial account
        // set, 200 becomes 191. With neither set, it becomes 171.
        var articulosV62i = usarCuentaDescuentoComercial ? baseImponibleBruta : Redondear2(baseImponibleBruta - descuentoComercialV62i);
        if (!usarCuentaDescuentoProntoPago && descuentoProntoPagoV62i != 0m) articulosV62i = Redondear2(articulosV62i - descuentoProntoPagoV62i);

        // Nunca se puede insertar en Apuntes una línea sin su cuenta contable.
        if (string.IsNullOrWhiteSpace(codigoClienteContable))
            throw new InvalidOperationException("No se puede crear el asiento: falta la cuenta del cliente.");

        // Si el asiento saldría a cero, solo se prepara el estado contable de la factura.
        if (articulosV62i == 0m && ivaVisual == 0m && totalFacturaRedondeado == 0m)
        {
            // An invoice whose articles, posted VAT and total are all zero gets no entry, only its
            // accounting state.
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
            return;
        }

        // The entry currency falls back from the albarán to the configured currency, and then to
        // "EUR".
        var monedaAsientoV62i = FirstValue(albRow, "CodMoneda");
        if (string.IsNullOrWhiteSpace(monedaAsientoV62i)) monedaAsientoV62i = cuentasContables.CodMoneda;
        if (string.IsNullOrWhiteSpace(monedaAsientoV62i)) monedaAsientoV62i = "EUR";
        var cambioAsientoV62i = ParseDecimalEliminar(FirstValue(albRow, "Cambio"));
        // A rate that parses to zero is treated as 1, so converted amounts are never multiplied by
        // zero.
        if (cambioAsientoV62i == 0m) cambioAsientoV62i = 1m;
        var conceptoNombreV62i = FirstValue(cliente, "NombreFiscal", "Nombre", "RazonSocial", "RazónSocial");
        if (string.IsNullOrWhiteSpace(conceptoNombreV62i)) conceptoNombreV62i = albaran.NombreCliente;
        var conceptoAsiento = ObtenerDescripcionConcepto(connection, transaction, "FC");
        // If no FC concept text is configured, this built-in template is used.
        if (string.IsNullOrWhiteSpace(conceptoAsiento)) conceptoAsiento = "N.Fra. Nº # Fecha @ De %";
        // The template markers are replaced by the invoice number (#), the date as dd/MM/yyyy (@),
        // the customer name (%) and the customer code (¬). For example, number 57 gives "N.Fra. Nº
        // 57 Fecha …".
        conceptoAsiento = conceptoAsiento
            .Replace("#", numeroFactura.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("@", fechaFactura.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture))
            .Replace("%", conceptoNombreV62i ?? string.Empty)
            .Replace("¬", codigoClienteContable);
        // One entry header is created, and every line below is attached to its identifier.
        var asientoV62i = CrearAsientoContable(connection, transaction, tablaAsientos, fechaFactura, seccion, monedaAsientoV62i, cambioAsientoV62i);
        // CrearApunteContable is given ++orden and returns the order it used, so the lines get
        // consecutive numbers starting at 1.
        var ordenV62i = 0;

        // 1) Debe cliente.
        ordenV62i = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asientoV62i, ++ordenV62i, seccion, codigoClienteContable, conceptoAsiento, totalFacturaRedondeado, 0m, monedaAsientoV62i, cambioAsientoV62i);

        // 2) Debe IRPF, si existe.
        if (Redondear2(totalIrpf) != 0m)
            ordenV62i = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asientoV62i, ++ordenV62i, seccion, cuentaIrpfV62i, conceptoAsiento + " IRPF", totalIrpf, 0m, monedaAsientoV62i, cambioAsientoV62i);

        // Lo que lleva cada apunte a la analítica. Se lee del artículo y de la línea
        // una sola vez y sirve para los apuntes de arriba (final) y los de cada artículo.
        var todaLaFactura = TrozosDeTodaLaFacturaV774(connection, transaction, lineasFactura);

        // 3/4) Descuentos en cuentas separadas, si existen y realmente se usan.
        // los apuntes de descuento deben registrarse en el Debe del asiento para cuadrar el Haber de artículos.
        if (descuentoComercialV62i != 0m && usarCuentaDescuentoComercial)
        {
            // This discount line goes on the Debe side so the larger gross articles amount on the
            // Haber side balances.
            ordenV62i = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asientoV62i, ++ordenV62i, seccion, cuentaDescuentoComercial, conceptoAsiento + " Dto. comercial", descuentoComercialV62i, 0m, monedaAsientoV62i, cambioAsientoV62i);
            // The cost-centre split is written for the line just created, using its returned order
            // and the data read once from all invoice lines.
            EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, asientoV62i, seccion, ordenV62i, cuentaDescuentoComercial, descuentoComercialV62i, todaLaFactura);
        }

        // This follows the same pattern as the commercial discount, with its own account and
        // amount.
        if (descuentoProntoPagoV62i != 0m && usarCuentaDescuentoProntoPago)
        {
            ordenV62i = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asientoV62i, ++ordenV62i, seccion, cuentaDescuentoProntoPago, conceptoAsiento + " Dto. pronto pago", descuentoProntoPagoV62i, 0m, monedaAsientoV62i, cambioAsientoV62i);
            EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, asientoV62i, seccion, ordenV62i, cuentaDescuentoProntoPago, descuentoProntoPagoV62i, todaLaFactura);
        }

        // 5) Haber artículos.
        // si algún artículo tiene su cuenta de ventas propia, cada línea suya entra en el apunte
        // de su cuenta y va con su departamento y su centro. El resto de líneas siguen en el apunte
        // de artículos de siempre.
        if (articulosV62i != 0m)
        {
            // Sales accounts are looked up per article code. Only the accounts that pass the
            // filter below keep their lines on a separate per-account credit.
            var contrapartidasArticulos = ResolverContrapartidasArticulos(
                connection,
                transaction,
                lineasFactura.Select(l => l.CodArticulo),
                esProveedor);

            // De las cuentas de ventas del artículo solo se usan las que sirven.
            contrapartidasArticulos = SoloLasCuentasDeArticuloQueSirven(
                contrapartidasArticulos,
                codigoClienteContable,
                esProveedor);

            // The current order is passed without incrementing, because this call numbers its own
            // lines and returns the last order used. Per-article and customer default centres go
            // with the lines.
            ordenV62i = CrearApuntesPorArticulo(
                connection, transaction, tablaApuntes, fechaFactura, asientoV62i, ordenV62i, seccion,
                lineasFactura, contrapartidasArticulos, cuentaClienteContable, conceptoAsiento, articulosV62i,
                esProveedor, monedaAsientoV62i, cambioAsientoV62i,
                centroPorArticulo: CentrosPorDefectoDeLosArticulos(connection, transaction, lineasFactura.Select(l => l.CodArticulo)),
                centroDelTercero: CentroPorDefectoDelTercero(connection, transaction, albaran.CodCliente, false),
                codTercero: albaran.CodCliente ?? string.Empty);
        }

        // IVA/RE en apuntes separados por cuenta.
        var apuntesIvaV62i = ResolverApuntesDeIva(connection, transaction, TramosConSuCodigoDeIva(resumen, lineasFactura), cuentaIvaV62i, ivaVisual, false);
        // VAT lines are resolved per rate code from the summary and the lines, based on the posted
        // VAT, which is zero when the total matched neither check.
        ordenV62i = EscribirApuntesDeIva(connection, transaction, tablaApuntes, fechaFactura, asientoV62i, ordenV62i, seccion, conceptoAsiento, apuntesIvaV62i, false, monedaAsientoV62i, cambioAsientoV62i);

        // This runs only after every line is written, marking the invoice as posted and linking it
        // to the entry and date.
        ActualizarFacturaContabilizada(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion, asientoV62i, fechaFactura);
    }
}
