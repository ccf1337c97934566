/*
 * Turns one or more albaranes of a customer or supplier into a single invoice, and also lists
 * albaranes still pending invoicing and looks up third-party names. Both invoicing paths follow
 * the same order: validate the input, resolve the physical tables from lists of candidate names,
 * check or choose a free invoice number, read and check each albarán row and its lines, and
 * compute a fiscal summary. They then insert the invoice, post the accounting entry, mark each
 * albarán as invoiced and update the section counter, all in one transaction. Any failure rolls
 * back and rethrows. Only after commit are the in-memory headers updated, the log written and, for
 * purchases, the non-deductible VAT rule applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository
{
    /// <summary>
    /// Invoices one albarán and returns the invoice number actually used. When
    /// numeroLoPoneElPrograma is true on a sale, that number can differ from numeroFactura.
    /// </summary>
    public int CrearFacturaClienteDesdeAlbaran(DocumentoConfig config, DocumentoCabecera albaran, IReadOnlyList<DocumentoLinea> lineas, int numeroFactura, DateTime fechaFactura, string seccionFactura, bool numeroLoPoneElPrograma = false)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (albaran == null) throw new ArgumentNullException(nameof(albaran));
        // Only a config for which EsEliminacionAlbaran holds is accepted. The message says
        // invoicing must start from an albarán.
        if (!EsEliminacionAlbaran(config)) throw new InvalidOperationException("Solo se puede facturar desde un albarán.");
        // esProveedor selects the Com* tables instead of the Ven* ones. It also turns on the
        // purchase-only steps: caller-supplied lines, no number check and the non-deductible VAT
        // rule.
        var esProveedor = EsDocumentoProveedor(config);
        if (numeroFactura <= 0) throw new InvalidOperationException("El número de factura no es válido.");
        // The invoice date is checked only for sales. Purchases accept any date.
        if (!esProveedor) ExigirLaFechaDeLaFacturaDeCliente(fechaFactura);

        // An explicit section wins, trimmed. Otherwise the albarán's own section is used, and a
        // blank one becomes "0". For example, null and " 2 " gives "2", and null and "" gives "0".
        // This value is also used to find the physical albarán, so it must match the albarán's
        // stored section.
        var seccionFacturaFinal = string.IsNullOrWhiteSpace(seccionFactura)
            ? (string.IsNullOrWhiteSpace(albaran.Seccion) ? "0" : albaran.Seccion.Trim())
            : seccionFactura.Trim();

        using var conexion = CrearConexion();
        conexion.Open();

        // The third party's addresses and the invoice config are obtained before the transaction
        // opens. Neither call receives the connection or the transaction.
        var direccionesTercero = ObtenerDireccionesTercero(albaran.CodCliente);
        var configFactura = CrearConfigFacturaDesdeAlbaran(config);

        // The official numbering context is prepared outside the transaction. The same context
        // object is later handed to CogerElTurnoSiEsVenta and to the invoice insert.
        var contextoNumeracionOficial = PrepararNumeracionOficial(conexion, esProveedor);
        var tablaFacturasPrevia = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComFacturas", "ComFactura", "ComFact" } : new[] { "VenFacturas", "VenFactura", "VenFact" });
        // The CodCuentaBancaria length is adjusted on the open connection before BeginTransaction,
        // so a later rollback does not undo it. If no invoice table exists, this step is simply
        // skipped.
        if (!string.IsNullOrWhiteSpace(tablaFacturasPrevia)) DbEngineHelper.AsegurarLongitudCampoTexto(conexion, tablaFacturasPrevia, "CodCuentaBancaria", 20);

        using var transaccion = conexion.BeginTransaction();
        try
        {
            // The turn is taken first inside the transaction, before any number check or read, so
            // those checks happen with the turn already held.
            CogerElTurnoSiEsVenta(conexion, transaccion, contextoNumeracionOficial);
            var tablaAlbanes = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComAlba" } : new[] { "VenAlba" });
            var tablaLineasAlbanes = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComAlbaLin" } : new[] { "VenAlbaLin" });
            // The invoice table is resolved again inside the transaction with the same candidate
            // names used above. This time a missing table is an error.
            var tablaFacturas = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComFacturas", "ComFactura", "ComFact" } : new[] { "VenFacturas", "VenFactura", "VenFact" });

            // A missing table aborts the invoice. The message names only the first candidate.
            if (string.IsNullOrWhiteSpace(tablaAlbanes)) throw new InvalidOperationException("No se ha encontrado la tabla " + (esProveedor ? "ComAlba" : "VenAlba") + ".");
            if (string.IsNullOrWhiteSpace(tablaLineasAlbanes)) throw new InvalidOperationException("No se ha encontrado la tabla " + (esProveedor ? "ComAlbaLin" : "VenAlbaLin") + ".");
            if (string.IsNullOrWhiteSpace(tablaFacturas)) throw new InvalidOperationException("No se ha encontrado la tabla " + (esProveedor ? "ComFacturas" : "VenFacturas") + ".");

            if (!esProveedor)
            {
                // Purchases skip both number checks. For sales, numeroLoPoneElPrograma true treats
                // numeroFactura as a starting point and replaces it with the first free number.
                // False requires the given number to be free, otherwise the call throws.
                if (numeroLoPoneElPrograma)
                    numeroFactura = PrimerNumeroDeFacturaLibreConElTurno(conexion, transaccion, tablaFacturas, seccionFacturaFinal, numeroFactura);
                else
                    ExigirNumeroDeFacturaLibre(conexion, transaccion, tablaFacturas, seccionFacturaFinal, numeroFactura);
            }

            // The row is looked up by third party, albarán number and the final invoice section. A
            // row that is not found aborts with the three key values in the message.
            var filaAlbaran = LeerAlbaranFisico(conexion, transaccion, tablaAlbanes, albaran.CodCliente, albaran.Numero, seccionFacturaFinal)
                ?? throw new InvalidOperationException($"No se ha encontrado el albarán físico. Cliente={albaran.CodCliente}, NumAlbaran={albaran.Numero}, Seccion={seccionFacturaFinal}.");

            // A reserved albarán can never be invoiced, whatever its invoice fields say.
            if (ToBool(FirstValue(filaAlbaran, "Reservado"))) throw new InvalidOperationException("Este albarán está reservado y no puede facturarse.");

            var yaFacturadoTexto = FirstValue(filaAlbaran, "Facturado");
            var facturaAlbaranTexto = FirstValue(filaAlbaran, "NumFactura", "NFactura");
            // The albarán counts as already invoiced when Facturado is true, or when NumFactura is
            // non-zero and either differs from the albarán's own number or FechaFact is non-zero.
            // For example, albarán 15 with NumFactura "15" and an empty FechaFact passes.
            // NumFactura "16", or "15" with a date, throws. ObtenerAlbaranesPendientesFacturar
            // applies the same test.
            if (ToBool(yaFacturadoTexto) || (!EsCeroDocumento(facturaAlbaranTexto) && (!string.Equals(facturaAlbaranTexto.Trim(), albaran.Numero.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) || !EsCeroDocumento(FirstValue(filaAlbaran, "FechaFact", "FechaFactura"))))) throw new InvalidOperationException(string.IsNullOrWhiteSpace(facturaAlbaranTexto) ? "Este albarán ya está facturado y no puede volver a facturarse." : "Este albarán ya está facturado. Factura: " + facturaAlbaranTexto + ".");

            // Caller-supplied lines are used only for purchases, and only when there is at least
            // one. Sales always reread the lines from the albarán lines table inside the
            // transaction.
            var lineasAlbaran = esProveedor && lineas != null && lineas.Count > 0
                ? lineas.ToList()
                : LeerLineasAlbaranFisicas(conexion, transaccion, tablaLineasAlbanes, albaran.CodCliente, albaran.Numero, seccionFacturaFinal);

            if (lineasAlbaran.Count == 0) throw new InvalidOperationException("No se puede facturar un albarán sin líneas.");

            // The single row is passed both as the reference row and as the only element of the
            // list of rows. The last argument is a text label for this invoice.
            var cuadro = CalcularCuadroFiscalDeAlbaranes(conexion, transaccion, esProveedor, albaran.CodCliente, filaAlbaran, new[] { filaAlbaran }, lineasAlbaran, $"factura del albaran {albaran.Numero}");
            var cliente = cuadro.Cliente;
            var resumenIva = cuadro.Resumen;
            var dto1 = cuadro.Dto1; var dto2 = cuadro.Dto2; var dto3 = cuadro.Dto3;
            var descuentoPP = cuadro.DescuentoPP; var aCuenta = cuadro.ACuenta;
            var retencionGarantia = cuadro.RetencionGarantia; var totalRetencionGarantia = cuadro.TotalRetencionGarantia;
            var porcentajeIrpf = cuadro.PorcentajeIrpf; var totalIrpf = cuadro.TotalIrpf;
            var totalFactura = cuadro.TotalFactura;
            var comunitario = cuadro.Comunitario; var extraComunitario = cuadro.ExtraComunitario;
            var sujetoPasivo = cuadro.SujetoPasivo; var baseServicios = cuadro.BaseServicios;

            // La fecha de operación de la factura se toma de la fecha del albarán.
            InsertarFacturaClienteDesdeAlbaran(conexion, transaccion, tablaFacturas, configFactura, albaran, filaAlbaran, cliente, direccionesTercero, numeroFactura, fechaFactura,
                resumenIva, dto1, dto2, dto3, descuentoPP, aCuenta, retencionGarantia, totalRetencionGarantia, porcentajeIrpf, totalIrpf, totalFactura, comunitario, extraComunitario, sujetoPasivo, baseServicios, contextoNumeracionOficial, lineasAlbaran,
                FechaOperacionVerifactu.DeAlbaranes(new DateTime?[] { FechaDeFila(filaAlbaran, "FechaAlbaran", "Fecha") }, fechaFactura));

            // The accounting entry is posted in the same transaction as the invoice insert. If
            // posting fails, the invoice row is rolled back too.
            CrearAsientoFacturaClienteConDescuentos(conexion, transaccion, tablaFacturas, albaran, filaAlbaran, cliente, numeroFactura, fechaFactura, seccionFacturaFinal, resumenIva, totalFactura, porcentajeIrpf, totalIrpf, esProveedor, lineasAlbaran);
            // Marking the albarán and advancing the section counter come last before Commit.
            // Either all the steps persist or none do.
            MarcarAlbaranFacturado(conexion, transaccion, tablaAlbanes, albaran.CodCliente, albaran.Numero, seccionFacturaFinal, numeroFactura, fechaFactura);
            ActualizarNumeradorSeccionSiProcedeTransaccion(conexion, transaccion, configFactura, numeroFactura, seccionFacturaFinal);
            transaccion.Commit();

            // The in-memory header is changed only after Commit, so a failed invoice never leaves
            // it showing an invoice. The date is formatted dd/MM/yyyy using the current culture.
            albaran.NumFactura = numeroFactura.ToString(CultureInfo.InvariantCulture);
            albaran.FechaFactura = fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            // The log entry is written after Commit. If this call or the VAT rule below throws,
            // the catch still runs Rollback on an already committed transaction, and the exception
            // propagates.
            _vitacora.Registrar(VitacoraAccion.Alta, configFactura, $"Traspasa Albarán Nº {albaran.Numero} a Factura Nº {numeroFactura} (Cliente {albaran.CodCliente})");

            // Sólo en factura de compra se aplica la regla de IVA no deducible
            // si la empresa lo pide.
            if (esProveedor)
                SolvaDor.Modules.Contabilidad.Repositories.AccessIvaNoDeducibleRepository.AplicarSiLaEmpresaLoPide(albaran.CodCliente ?? string.Empty, numeroFactura.ToString(CultureInfo.InvariantCulture), seccionFacturaFinal);

            // Returns the number actually written, which may have been replaced by the first free
            // one.
            return numeroFactura;
        }
        catch
        {
            // Rollback errors are swallowed so that the original exception is the one rethrown.
            try { transaccion.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Convenience overload that picks the number and the date itself. It always asks for the first
    /// free number when calling the full overload.
    /// </summary>
    public int CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig config, IReadOnlyList<DocumentoCabecera> albaranes)
    {
        if (albaranes == null || albaranes.Count == 0)
            throw new InvalidOperationException("No se ha indicado ningún albarán a facturar.");

        // A single albarán is sent to single-albarán invoicing with an empty lines list, so its
        // lines are read from the table.
        if (albaranes.Count == 1)
            return CrearFacturaClienteDesdeAlbaran(config, albaranes[0], Array.Empty<DocumentoLinea>());

        // Same customer and same section are checked before any connection is opened. The section
        // returned here is the first albarán's section, normalised.
        var seccionFactura = ValidarAlbaranesParaFusion(albaranes);

        using var conexionN = CrearConexion();
        conexionN.Open();
        var configN = CrearConfigFacturaDesdeAlbaran(config);
        // The next number is read on its own connection, outside any transaction. The full
        // overload, called with numeroLoPoneElPrograma true, moves it to the first free number
        // under the turn. conexionN stays open until this method returns, while the nested call
        // opens its own connection.
        var numeroN = ObtenerSiguienteNumeroDocumentoDesdeConexion(conexionN, configN, seccionFactura);
        // La fecha no se pregunta: hoy en compra y la de hoy de la factura de cliente en venta.
        var fechaN = EsDocumentoProveedor(config) ? DateTime.Today : FechaDeLaFacturaDeCliente.LaDeHoy();
        // Purchases get DateTime.Today. Sales get the date that FechaDeLaFacturaDeCliente.LaDeHoy
        // returns.
        return CrearFacturaClienteDesdeVariosAlbaranes(config, albaranes, numeroN, fechaN, seccionFactura, numeroLoPoneElPrograma: true);
    }

    /// <summary>
    /// Merges several albaranes of one third party and one section into one invoice. It returns the
    /// number used and follows the same steps, in the same order, as the single-albarán method.
    /// </summary>
    public int CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig config, IReadOnlyList<DocumentoCabecera> albaranes, int numeroFactura, DateTime fechaFactura, string seccionFactura, bool numeroLoPoneElPrograma = false)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (albaranes == null || albaranes.Count == 0) throw new InvalidOperationException("No se ha indicado ningún albarán a facturar.");
        // With exactly one albarán every argument is forwarded, so the single path does its own
        // config and date checks.
        if (albaranes.Count == 1) return CrearFacturaClienteDesdeAlbaran(config, albaranes[0], Array.Empty<DocumentoLinea>(), numeroFactura, fechaFactura, seccionFactura, numeroLoPoneElPrograma);
        if (!EsEliminacionAlbaran(config)) throw new InvalidOperationException("Solo se puede facturar desde un albarán.");

        var esProveedor = EsDocumentoProveedor(config);
        if (numeroFactura <= 0) throw new InvalidOperationException("El número de factura no es válido.");
        if (!esProveedor) ExigirLaFechaDeLaFacturaDeCliente(fechaFactura);

        // The check runs again even when the convenience overload already ran it, because callers
        // can reach this overload directly.
        var seccionAlbaranValidada = ValidarAlbaranesParaFusion(albaranes);
        // An explicit section overrides the albaranes' own section. Every albarán is then looked
        // up in that section and fails if it is stored under another.
        var seccionFacturaFinal = string.IsNullOrWhiteSpace(seccionFactura) ? seccionAlbaranValidada : seccionFactura.Trim();
        // The first albarán's third party stands for all of them. This holds because
        // ValidarAlbaranesParaFusion rejects mixed third parties, case-insensitively.
        var codCliente = albaranes[0].CodCliente;

        using var conexion = CrearConexion();
        conexion.Open();

        var direccionesTercero = ObtenerDireccionesTercero(codCliente);
        var configFactura = CrearConfigFacturaDesdeAlbaran(config);
        var contextoNumeracionOficial = PrepararNumeracionOficial(conexion, esProveedor);
        var tablaFacturasPrevia = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComFacturas", "ComFactura", "ComFact" } : new[] { "VenFacturas", "VenFactura", "VenFact" });
        if (!string.IsNullOrWhiteSpace(tablaFacturasPrevia)) DbEngineHelper.AsegurarLongitudCampoTexto(conexion, tablaFacturasPrevia, "CodCuentaBancaria", 20);

        using var transaccion = conexion.BeginTransaction();
        try
        {
            CogerElTurnoSiEsVenta(conexion, transaccion, contextoNumeracionOficial);
            var tablaAlbanes = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComAlba" } : new[] { "VenAlba" });
            var tablaLineasAlbanes = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComAlbaLin" } : new[] { "VenAlbaLin" });
            var tablaFacturas = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComFacturas", "ComFactura", "ComFact" } : new[] { "VenFacturas", "VenFactura", "VenFact" });

            if (string.IsNullOrWhiteSpace(tablaAlbanes)) throw new InvalidOperationException("No se ha encontrado la tabla " + (esProveedor ? "ComAlba" : "VenAlba") + ".");
            if (string.IsNullOrWhiteSpace(tablaLineasAlbanes)) throw new InvalidOperationException("No se ha encontrado la tabla " + (esProveedor ? "ComAlbaLin" : "VenAlbaLin") + ".");
            if (string.IsNullOrWhiteSpace(tablaFacturas)) throw new InvalidOperationException("No se ha encontrado la tabla " + (esProveedor ? "ComFacturas" : "VenFacturas") + ".");

            if (!esProveedor)
            {
                if (numeroLoPoneElPrograma)
                    numeroFactura = PrimerNumeroDeFacturaLibreConElTurno(conexion, transaccion, tablaFacturas, seccionFacturaFinal, numeroFactura);
                else
                    ExigirNumeroDeFacturaLibre(conexion, transaccion, tablaFacturas, seccionFacturaFinal, numeroFactura);
            }

            var filasAlbaran = new List<Dictionary<string, object?>>();
            var lineasAlbaran = new List<DocumentoLinea>();
            // Each albarán is read and checked before anything is written. One reserved, invoiced,
            // missing or empty albarán aborts the whole invoice. Lines are concatenated in the
            // order the albaranes were given.
            foreach (var albaranOrigen in albaranes)
            {
                var filaAlbaran = LeerAlbaranFisico(conexion, transaccion, tablaAlbanes, albaranOrigen.CodCliente, albaranOrigen.Numero, seccionFacturaFinal)
                    ?? throw new InvalidOperationException($"No se ha encontrado el albarán físico {albaranOrigen.Numero}. Cliente={albaranOrigen.CodCliente}, Seccion={seccionFacturaFinal}.");
                if (ToBool(FirstValue(filaAlbaran, "Reservado"))) throw new InvalidOperationException($"El albarán {albaranOrigen.Numero} está reservado y no puede facturarse.");
                var yaFacturado = ToBool(FirstValue(filaAlbaran, "Facturado"));
                var facturaAlbaran = FirstValue(filaAlbaran, "NumFactura", "NFactura");
                if (yaFacturado || (!EsCeroDocumento(facturaAlbaran) && (!string.Equals(facturaAlbaran.Trim(), albaranOrigen.Numero.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) || !EsCeroDocumento(FirstValue(filaAlbaran, "FechaFact", "FechaFactura")))))
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(facturaAlbaran) ? $"El albarán {albaranOrigen.Numero} ya está facturado y no puede volver a facturarse." : $"El albarán {albaranOrigen.Numero} ya está facturado. Factura: {facturaAlbaran}.");
                // Lines are always reread from the table here. This overload has no
                // caller-supplied lines, unlike the single path for purchases.
                var lineasEseAlbaran = LeerLineasAlbaranFisicas(conexion, transaccion, tablaLineasAlbanes, albaranOrigen.CodCliente, albaranOrigen.Numero, seccionFacturaFinal);
                if (lineasEseAlbaran.Count == 0) throw new InvalidOperationException($"El albarán {albaranOrigen.Numero} no tiene líneas y no se puede facturar.");
                filasAlbaran.Add(filaAlbaran);
                lineasAlbaran.AddRange(lineasEseAlbaran);
            }

            // The first albarán and its row supply the header data for the insert and the
            // accounting entry. All rows and all lines feed the fiscal summary.
            var albaranReferencia = albaranes[0];
            var filaAlbaranReferencia = filasAlbaran[0];
            // EsDocumentoProveedor(config) gives the same value as esProveedor above.
            var cuadro = CalcularCuadroFiscalDeAlbaranes(conexion, transaccion, EsDocumentoProveedor(config), codCliente, filaAlbaranReferencia, filasAlbaran, lineasAlbaran, $"factura de {albaranes.Count} albaranes");
            var cliente = cuadro.Cliente;
            var resumenIva = cuadro.Resumen;
            var dto1 = cuadro.Dto1; var dto2 = cuadro.Dto2; var dto3 = cuadro.Dto3;
            var descuentoPP = cuadro.DescuentoPP; var aCuenta = cuadro.ACuenta;
            var retencionGarantia = cuadro.RetencionGarantia; var totalRetencionGarantia = cuadro.TotalRetencionGarantia;
            var porcentajeIrpf = cuadro.PorcentajeIrpf; var totalIrpf = cuadro.TotalIrpf;
            var totalFactura = cuadro.TotalFactura;
            var comunitario = cuadro.Comunitario; var extraComunitario = cuadro.ExtraComunitario;
            var sujetoPasivo = cuadro.SujetoPasivo; var baseServicios = cuadro.BaseServicios;

            // The operation date is derived from the dates of all albarán rows, read from
            // FechaAlbaran or Fecha, together with the invoice date.
            InsertarFacturaClienteDesdeAlbaran(conexion, transaccion, tablaFacturas, configFactura, albaranReferencia, filaAlbaranReferencia, cliente, direccionesTercero, numeroFactura, fechaFactura,
                resumenIva, dto1, dto2, dto3, descuentoPP, aCuenta, retencionGarantia, totalRetencionGarantia, porcentajeIrpf, totalIrpf, totalFactura, comunitario, extraComunitario, sujetoPasivo, baseServicios, contextoNumeracionOficial, lineasAlbaran,
                FechaOperacionVerifactu.DeAlbaranes(filasAlbaran.Select(filaDelAlbaran => FechaDeFila(filaDelAlbaran, "FechaAlbaran", "Fecha")), fechaFactura));

            CrearAsientoFacturaClienteConDescuentos(conexion, transaccion, tablaFacturas, albaranReferencia, filaAlbaranReferencia, cliente, numeroFactura, fechaFactura, seccionFacturaFinal, resumenIva, totalFactura, porcentajeIrpf, totalIrpf, esProveedor, lineasAlbaran);
            // Every albarán is marked with the same invoice number and date inside the
            // transaction.
            foreach (var albaranOrigen in albaranes)
                MarcarAlbaranFacturado(conexion, transaccion, tablaAlbanes, albaranOrigen.CodCliente, albaranOrigen.Numero, seccionFacturaFinal, numeroFactura, fechaFactura);
            ActualizarNumeradorSeccionSiProcedeTransaccion(conexion, transaccion, configFactura, numeroFactura, seccionFacturaFinal);
            transaccion.Commit();

            foreach (var albaranOrigen in albaranes)
            {
                albaranOrigen.NumFactura = numeroFactura.ToString(CultureInfo.InvariantCulture);
                albaranOrigen.FechaFactura = fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            }

            // Builds the list for the log message. For example, albaranes 3, 7 and 9 give "3, 7,
            // 9".
            var numerosAlbaranes = string.Join(", ", albaranes.Select(a => a.Numero.ToString(CultureInfo.InvariantCulture)));
            _vitacora.Registrar(VitacoraAccion.Alta, configFactura, $"Traspasa Albaranes Nº {numerosAlbaranes} a Factura Nº {numeroFactura} (Cliente {albaranes[0].CodCliente})");

            if (esProveedor)
                SolvaDor.Modules.Contabilidad.Repositories.AccessIvaNoDeducibleRepository.AplicarSiLaEmpresaLoPide(codCliente ?? string.Empty, numeroFactura.ToString(CultureInfo.InvariantCulture), seccionFacturaFinal);
            return numeroFactura;
        }
        catch
        {
            try { transaccion.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Requires every albarán to share the first one's third party and section, and returns that
    /// section. Codes are compared case-insensitively without trimming. Sections are trimmed,
    /// case-insensitive, and a blank section becomes "0". For example, "A" and " a " match and "A"
    /// is returned. The list must not be empty: albaranes[0] is read without a check.
    /// </summary>
    private static string ValidarAlbaranesParaFusion(IReadOnlyList<DocumentoCabecera> albaranes)
    {
        var codCliente = albaranes[0].CodCliente;
        var seccion = string.IsNullOrWhiteSpace(albaranes[0].Seccion) ? "0" : albaranes[0].Seccion.Trim();
        foreach (var albaranOrigen in albaranes)
        {
            if (!string.Equals(albaranOrigen.CodCliente, codCliente, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Todos los albaranes deben ser del mismo cliente para poder facturarlos juntos.");
            var seccionActual = string.IsNullOrWhiteSpace(albaranOrigen.Seccion) ? "0" : albaranOrigen.Seccion.Trim();
            if (!string.Equals(seccionActual, seccion, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Todos los albaranes deben ser de la misma sección para poder facturarlos juntos.");
        }

        return seccion;
    }

    /// <summary>
    /// Lists albaranes not yet invoiced and not reserved, on a plain connection with no
    /// transaction. A missing albarán table or number column gives an empty list instead of an
    /// error. Each filter is optional and each bound is inclusive.
    /// </summary>
    public List<AlbaranPendienteFacturar> ObtenerAlbaranesPendientesFacturar(DocumentoConfig config, string? codDesde, string? codHasta, int? numeroDesde, int? numeroHasta, DateTime? fechaDesde, DateTime? fechaHasta, string? seccion)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        var esProveedor = EsDocumentoProveedor(config);
        using var conexion = CrearConexion();
        conexion.Open();

        var tabla = ResolverTablaExistente(conexion, esProveedor ? new[] { "ComAlba" } : new[] { "VenAlba" });
        if (string.IsNullOrWhiteSpace(tabla)) return new List<AlbaranPendienteFacturar>();
        // Columns are resolved from candidate names, so the query adapts to whichever names the
        // table uses. Optional columns that are absent simply disable their filter or field.
        var campos = ObtenerCamposTabla(conexion, tabla);
        var campoTercero = ResolverCampoTercero(campos);
        var campoNumero = ResolverCampoOpcional(campos, "NumAlbaran", "NAlbaran", "Numero");
        if (campoNumero == null) return new List<AlbaranPendienteFacturar>();
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var campoFecha = ResolverCampoOpcional(campos, "FechaAlbaran", "FAlbaran", "Fecha", "F.Albaran");
        var campoTotal = ResolverCampoOpcional(campos, "Total", "Bruto", "TotalDocumento", "Importe");
        var campoFacturado = ResolverCampoOpcional(campos, "Facturado");
        var campoFactura = ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura");
        var campoFechaFactura = ResolverCampoOpcional(campos, "FechaFact", "FechaFactura");
        var campoReservado = ResolverCampoOpcional(campos, "Reservado");

        // Conditions and parameters are appended in step. Their order must match because
        // placeholders are numbered by position below.
        var condiciones = new List<string>();
        var parametros = new List<object?>();
        if (!string.IsNullOrWhiteSpace(codDesde)) { condiciones.Add(C(campoTercero) + " >= ?"); parametros.Add(codDesde.Trim()); }
        if (!string.IsNullOrWhiteSpace(codHasta)) { condiciones.Add(C(campoTercero) + " <= ?"); parametros.Add(codHasta.Trim()); }
        if (numeroDesde.HasValue) { condiciones.Add(C(campoNumero) + " >= ?"); parametros.Add(numeroDesde.Value); }
        if (numeroHasta.HasValue) { condiciones.Add(C(campoNumero) + " <= ?"); parametros.Add(numeroHasta.Value); }
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion)) { condiciones.Add(C(campoSeccion) + " = ?"); parametros.Add(seccion.Trim()); }
        // Only the date part of each bound is kept, so the time of day passed in is ignored.
        if (campoFecha != null && fechaDesde.HasValue) { condiciones.Add(C(campoFecha) + " >= ?"); parametros.Add(fechaDesde.Value.Date); }
        if (campoFecha != null && fechaHasta.HasValue) { condiciones.Add(C(campoFecha) + " <= ?"); parametros.Add(fechaHasta.Value.Date); }

        var sql = "SELECT * FROM " + C(tabla);
        if (condiciones.Count > 0) sql += " WHERE " + string.Join(" AND ", condiciones);
        // Rows are sorted by third party, then by date when there is a date column, otherwise by
        // albarán number.
        sql += campoFecha != null ? " ORDER BY " + C(campoTercero) + ", " + C(campoFecha) : " ORDER BY " + C(campoTercero) + ", " + C(campoNumero);

        using var comando = conexion.CreateCommand();
        // Each ? is numbered and parameters are named from 1 in the same order, which keeps
        // placeholders and values aligned.
        comando.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        var indice = 1;
        foreach (var parametro in parametros)
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(indice++), parametro ?? DBNull.Value);

        var resultado = new List<AlbaranPendienteFacturar>();
        using var lector = comando.ExecuteReader();
        while (lector != null && lector.Read())
        {
            var fila = ReaderToDictionary(lector);
            var numeroAlbaran = FirstValue(fila, campoNumero);
            var facturado = campoFacturado != null && ToBool(FirstValue(fila, campoFacturado));
            var numero = campoFactura == null ? string.Empty : FirstValue(fila, campoFactura);
            // alDia marks the albarán as pending: Facturado is false, NumFactura equals the
            // albarán's own number, and FechaFact is empty or the column is missing. Such a row is
            // listed, matching the rule the invoicing methods accept.
            var alDia = !facturado && !EsCeroDocumento(numero) && string.Equals(numero.Trim(), numeroAlbaran.Trim(), StringComparison.OrdinalIgnoreCase)
                && (campoFechaFactura == null || EsCeroDocumento(FirstValue(fila, campoFechaFactura)));
            // Skipped rows are those flagged Facturado, or with a non-zero NumFactura that is not
            // the alDia case. For example, albarán 15 with NumFactura "16" is skipped, and one
            // with an empty NumFactura and Facturado false is listed.
            var facturadoAntiguo = !alDia && (facturado || !EsCeroDocumento(numero));
            var reservado = campoReservado != null && ToBool(FirstValue(fila, campoReservado));
            if (facturadoAntiguo || reservado)
                continue;

            // Missing section or date columns give empty strings, and a missing total column gives
            // 0.
            resultado.Add(new AlbaranPendienteFacturar
            {
                CodCliente = FirstValue(fila, campoTercero),
                Numero = ToInt(numeroAlbaran),
                Seccion = campoSeccion == null ? string.Empty : FirstValue(fila, campoSeccion),
                Fecha = campoFecha == null ? string.Empty : FirstValue(fila, campoFecha),
                Total = campoTotal == null ? 0m : ParseDecimalEliminar(FirstValue(fila, campoTotal))
            });
        }
        return resultado;
    }

    /// <summary>
    /// Returns names keyed by trimmed code, case-insensitively. Blank codes and duplicates are
    /// dropped before querying. Codes that are not found, or a table without a code or name column,
    /// are simply absent from the result.
    /// </summary>
    public Dictionary<string, string> ObtenerNombresTerceros(DocumentoConfig config, IEnumerable<string> codigos)
    {
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lista = codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (lista.Count == 0) return resultado;
        var esProveedor = EsDocumentoProveedor(config);
        using var conexion = CrearConexion();
        conexion.Open();
        var tabla = ResolverTablaExistente(conexion, esProveedor ? new[] { "Proveedores" } : new[] { "Clientes" });
        if (string.IsNullOrWhiteSpace(tabla)) return resultado;
        var campos = ObtenerCamposTabla(conexion, tabla);
        // The code column is looked up first by the proveedor or cliente specific name, then by
        // generic names. The name column is looked up from the fiscal, commercial and other name
        // candidates.
        var campoCodigo = ResolverCampoOpcional(campos, esProveedor ? "CodProveedor" : "CodCliente", "Codigo", "CodigoCliente", "CodigoProveedor");
        var campoNombre = ResolverCampoOpcional(campos, "NombreFiscal", "NombreComercial", "RazonSocial", "Nombre", "DescripcionCliente", "DescripcionProveedor");
        if (campoCodigo == null || campoNombre == null) return resultado;
        // One parameterised query runs per distinct code on the same open connection.
        foreach (var codigo in lista)
        {
            using var comando = conexion.CreateCommand();
            comando.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 {C(campoCodigo)}, {C(campoNombre)} FROM {C(tabla)} WHERE {C(campoCodigo)} = ?", 1));
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(1), codigo);
            using var lector = comando.ExecuteReader();
            if (lector != null && lector.Read())
            {
                var fila = ReaderToDictionary(lector);
                // The key is the trimmed code, so a lookup with the caller's untrimmed code can
                // miss even though the dictionary ignores case.
                resultado[codigo] = FirstValue(fila, campoNombre);
            }
        }
        return resultado;
    }
}
