/*
 * Builds the accounting entry of a purchase invoice, in two ways: from the VAT summary of
 * delivery-note invoices (with commercial discount, prompt-payment discount and IRPF), or from the
 * lines of a direct invoice, each line with its own account and cost-centre analysis. Both
 * builders first check that the "Asientos" and "Apuntes" tables and the needed purchase accounts
 * exist. If any check fails, they call PrepararEstadoContableFacturaCliente and stop before
 * creating an entry header. Otherwise they create the header with CrearAsientoContable, write the
 * lines while carrying one running line number, and finish with ActualizarFacturaContabilizada.
 * The remaining helpers read the purchase and sales accounts and the company IRPF percentage from
 * the first row of "Configuracion", and build the IRPF warning.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        /// <summary>
        /// Asiento de una factura de Compras de varios albaranes, desglosada por tipo de IVA,
        /// con descuento comercial, descuento por pronto pago e IRPF.
        /// </summary>
        private static void CrearAsientoFacturaProveedorConDescuentos(DbConnection connection, DbTransaction transaction, string tablaFacturas, DocumentoCabecera albaran, Dictionary<string, object?> albRow, Dictionary<string, object?> proveedor, int numeroFactura, DateTime fechaFactura, string seccion, DesgloseIvaDocumento resumen, decimal totalFactura, decimal porcentajeIrpf, decimal totalIrpf, IReadOnlyList<DocumentoLinea>? lineas = null)
        {
            // A null line list becomes an empty array, so the article lookups and the VAT tramos
            // below can still run, only with no article codes.
            var lineasCompletas = lineas ?? Array.Empty<DocumentoLinea>();

            // Both table names must resolve. If either is blank, the invoice is left pending and
            // nothing is written, not even the entry header. Throughout this method the supplier
            // code is albaran.CodCliente.
            var tablaAsientos = ResolverTablaExistente(connection, "Asientos");
            var tablaApuntes = ResolverTablaExistente(connection, "Apuntes");
            if (string.IsNullOrWhiteSpace(tablaAsientos) || string.IsNullOrWhiteSpace(tablaApuntes))
            {
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
                return;
            }

            // All purchase accounts come from the first row of "Configuracion". With no table or
            // no row, every account is unset, so the blank-account checks below leave the invoice
            // pending.
            var config = LeerCuentasContablesCompras(connection, transaction);
            var codProveedor = albaran.CodCliente?.Trim() ?? string.Empty;
            // La cuenta de la ficha del tercero
            var cuentasFactura = SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.DeLaFactura(
                FirstValue(proveedor, "Contrapartida"), config.ContrapartidaCompras, config.SubCuentaCompras,
                SolvaDor.Shared.Datos.DatosInicialesEmpresa.ValorDeFabrica("SubCuentaCompras"), codProveedor);
            // Si la cuenta no sirve, el asiento queda pendiente en vez de errar
            if (AvisoSiLaCuentaNoSirve(cuentasFactura, numeroFactura, true).Length > 0)
            {
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
                return;
            }
            // cuentaProveedor is only passed to the article postings. The final credit line of the
            // supplier uses codProveedor as its account.
            var cuentaProveedor = cuentasFactura.Cuenta;
            var cuentaIvaCompras = config.IvaCompras;
            var cuentaIrpfCompras = config.IrpfCompras;
            var cuentaDescuentosCompras = config.DescuentosCompras;
            var cuentaDescuentosComercCompras = config.DescuentosComercCompras;
            // The checks run in this order: third-party account, VAT account, IRPF account. The
            // first one that fails leaves the invoice pending.
            if (string.IsNullOrWhiteSpace(cuentaIvaCompras))
            {
                // Sin cuenta de IVA no se asienta: la factura queda pendiente de
                // contabilizar a mano.
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
                return;
            }
            // FaltaLaCuenta decides from the IRPF amount and the account whether the account is
            // needed and missing. AvisoSinCuentaDeIrpf registers the incidence, and its returned
            // text is dropped because this method returns nothing.
            if (SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.FaltaLaCuenta(totalIrpf, cuentaIrpfCompras))
            {
                AvisoSinCuentaDeIrpf(numeroFactura, Redondear2(totalIrpf), esCompra: true);
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
                return;
            }

            // Every amount is rounded to cents first, so the zero tests and the 0.02 tolerance
            // below compare cents and not longer decimals.
            var bruto = Redondear2(resumen.Bruto);
            var descComercial = Redondear2(resumen.DescuentoComercialTotal);
            var descPP = Redondear2(resumen.DescuentoPPTotal);
            var ivaMasRe = Redondear2(resumen.IvaTotal + resumen.RecargoTotal);
            var baseMasCuotasSinIrpf = Redondear2(resumen.BaseTotal + resumen.IvaTotal + resumen.RecargoTotal);
            var baseMasCuotasConIrpf = Redondear2(baseMasCuotasSinIrpf - totalIrpf);
            var totalLiquidoContable = Redondear2(totalFactura);
            // VAT plus equivalence surcharge is posted only when the invoice total matches base
            // plus quotas, with or without the IRPF, within 0.02. Example: base 100, VAT 21, IRPF
            // 15 gives 121 and 106. A total of 106.01 posts 21, while a total of 90 posts 0 as the
            // VAT amount handed to ResolverApuntesDeIva.
            var ivaContable = Math.Abs(totalLiquidoContable - baseMasCuotasSinIrpf) <= 0.02m
                              || Math.Abs(totalLiquidoContable - baseMasCuotasConIrpf) <= 0.02m
                              ? ivaMasRe
                              : 0m;
            // Each flag is true only when its account is configured and the discount is not zero,
            // so a zero discount never gets its own line.
            var tieneCuentaDescComercial = !string.IsNullOrWhiteSpace(cuentaDescuentosComercCompras) && descComercial != 0m;
            var tieneCuentaDtosPP = !string.IsNullOrWhiteSpace(cuentaDescuentosCompras) && descPP != 0m;
            // Sin cuenta de dto. comercial, el descuento se resta de las líneas de artículos.
            var lineasCompras = tieneCuentaDescComercial ? bruto : Redondear2(bruto - descComercial);
            // Example: gross 200, commercial discount 10 with no account, prompt-payment discount
            // 5 with an account. The articles get 190, and the 5 is credited on its own line.
            if (!tieneCuentaDtosPP && descPP != 0m)
            {
                // Sin cuenta de pronto pago, ese descuento también se resta de las líneas de artículos.
                lineasCompras = Redondear2(lineasCompras - descPP);
            }
            // When articles, VAT and total are all zero there is nothing to post, so the invoice
            // stays pending without a header. Discounts and IRPF are not looked at in this test.
            if (lineasCompras == 0 && ivaContable == 0 && totalLiquidoContable == 0)
            {
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion);
                return;
            }

            // The currency comes from the document's CodMoneda, then from the configuration, then
            // "EUR", in that order.
            var codMoneda = FirstValue(albRow, "CodMoneda");
            if (string.IsNullOrWhiteSpace(codMoneda))
            {
                codMoneda = config.CodMoneda;
            }
            if (string.IsNullOrWhiteSpace(codMoneda))
            {
                codMoneda = "EUR";
            }
            // An exchange rate of zero is replaced by 1 before it is stored on the header and on
            // every line.
            var cambioMoneda = ParseDecimalEliminar(FirstValue(albRow, "Cambio"));
            if (cambioMoneda == 0m) cambioMoneda = 1m;

            // FirstValue takes the first of these supplier columns that it finds. If none gives a
            // name, the document's own name is used.
            var nombreProveedor = FirstValue(proveedor, "NombreFiscal", "Nombre", "RazonSocial", "RazónSocial");
            if (string.IsNullOrWhiteSpace(nombreProveedor)) nombreProveedor = albaran.NombreCliente;
            // The concept template "FP" uses # for the invoice number, @ for the date as
            // dd/MM/yyyy, % for the supplier name and ¬ for the supplier code. With the default
            // template and invoice 57, it starts "N.Fra.Prov Nº 57 Fecha ".
            var textoFactura = ObtenerDescripcionConcepto(connection, transaction, "FP");
            if (string.IsNullOrWhiteSpace(textoFactura)) textoFactura = "N.Fra.Prov Nº # Fecha @ De %";
            textoFactura = textoFactura
                .Replace("#", numeroFactura.ToString(CultureInfo.InvariantCulture))
                .Replace("@", fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
                .Replace("%", nombreProveedor ?? string.Empty)
                .Replace("¬", codProveedor);

            // The header is created before any line. numeroLinea starts at 0, and each writer
            // returns the last number it used, so the lines are numbered in the order written:
            // articles, VAT, commercial discount, prompt payment, IRPF, supplier.
            var numeroAsiento = CrearAsientoContable(connection, transaction, tablaAsientos, fechaFactura, seccion, codMoneda, cambioMoneda);
            var numeroLinea = 0;
            // The invoice's analytic pieces are worked out once from all lines and reused for both
            // discount lines.
            var tramosContables = TrozosDeTodaLaFacturaV774(connection, transaction, lineasCompletas);

            // =============== Artículos ===============
            if (lineasCompras != 0)
            {
                // Article accounts are resolved for each line's article and filtered against the
                // supplier code. The article and third-party cost centres go along, and the net
                // lineasCompras amount is passed to be posted on the debit side.
                var cuentas = SoloLasCuentasDeArticuloQueSirven(
                    ResolverContrapartidasArticulos(connection, transaction, lineasCompletas.Select(l => l.CodArticulo), true),
                    codProveedor, true);
                var centros = CentrosPorDefectoDeLosArticulos(connection, transaction,
                    lineasCompletas.Select(l => l.CodArticulo));
                var centroTercero = CentroPorDefectoDelTercero(connection, transaction, albaran.CodCliente, true);
                numeroLinea = CrearApuntesPorArticulo(
                    connection,
                    transaction,
                    tablaApuntes,
                    fechaFactura,
                    numeroAsiento,
                    numeroLinea,
                    seccion,
                    lineasCompletas,
                    cuentas,
                    cuentaProveedor,
                    textoFactura,
                    lineasCompras,
                    esDebe: true,
                    codMoneda: codMoneda,
                    cambio: cambioMoneda,
                    centroPorArticulo: centros,
                    centroDelTercero: centroTercero,
                    codTercero: albaran.CodCliente ?? string.Empty);
            }

            // =============== IVA de compras y recargo de equivalencia ===============
            var apIva = ResolverApuntesDeIva(connection, transaction,
                TramosConSuCodigoDeIva(resumen, lineasCompletas), cuentaIvaCompras, ivaContable, true);
            // The VAT and surcharge lines come from the summary tramos with their VAT codes and
            // the ivaContable amount. Numbering continues from the last article line.
            numeroLinea = EscribirApuntesDeIva(connection, transaction, tablaApuntes, fechaFactura, numeroAsiento, numeroLinea, seccion,
                textoFactura, apIva, esCompra: true, codMoneda, cambioMoneda);

            // =============== Descuentos comercial y por pronto pago (HABER) ===============
            if (descComercial != 0m && tieneCuentaDescComercial)
            {
                // The pre-increment hands the next line number to CrearApunteContable, and the
                // returned number is kept. The discount is a credit, so its analysis is written
                // with the negated amount.
                numeroLinea = CrearApunteContable(
                    connection,
                    transaction,
                    tablaApuntes,
                    fechaFactura,
                    numeroAsiento,
                    ++numeroLinea,
                    seccion,
                    cuentaDescuentosComercCompras,
                    textoFactura + " Dto. comercial",
                    0m,
                    descComercial,
                    codMoneda,
                    cambioMoneda);
                EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, numeroAsiento, seccion, numeroLinea,
                    cuentaDescuentosComercCompras, -descComercial, tramosContables);
            }
            // The same pattern as the commercial discount: a credit line to the prompt-payment
            // account with negated analysis, written only when the account exists.
            if (descPP != 0m && tieneCuentaDtosPP)
            {
                numeroLinea = CrearApunteContable(
                    connection,
                    transaction,
                    tablaApuntes,
                    fechaFactura,
                    numeroAsiento,
                    ++numeroLinea,
                    seccion,
                    cuentaDescuentosCompras,
                    textoFactura + " Dto. pronto pago",
                    0m,
                    descPP,
                    codMoneda,
                    cambioMoneda);
                EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, numeroAsiento, seccion, numeroLinea,
                    cuentaDescuentosCompras, -descPP, tramosContables);
            }

            // =============== IRPF ===============
            if (Redondear2(totalIrpf) != 0m)
            {
                // The withheld IRPF is credited to the purchase IRPF account. This line gets no
                // analysis.
                numeroLinea = CrearApunteContable(
                    connection,
                    transaction,
                    tablaApuntes,
                    fechaFactura,
                    numeroAsiento,
                    ++numeroLinea,
                    seccion,
                    cuentaIrpfCompras,
                    textoFactura + " IRPF",
                    0m,
                    totalIrpf,
                    codMoneda,
                    cambioMoneda);
            }

            // =============== Proveedor (HABER) -- total líquido a pagar ===============
            if (totalLiquidoContable != 0m)
            {
                // The supplier is credited with the net amount to pay. Worked balance: articles
                // 100 plus VAT 21 on the debit side equals IRPF 15 plus supplier 106 on the credit
                // side, both 121.
                numeroLinea = CrearApunteContable(
                    connection,
                    transaction,
                    tablaApuntes,
                    fechaFactura,
                    numeroAsiento,
                    ++numeroLinea,
                    seccion,
                    codProveedor,
                    textoFactura,
                    0m,
                    totalLiquidoContable,
                    codMoneda,
                    cambioMoneda);
            }

            // Reached only after every line is written. It records the entry number and date on
            // the invoice.
            ActualizarFacturaContabilizada(connection, transaction, tablaFacturas, albaran.CodCliente, numeroFactura, seccion, numeroAsiento, fechaFactura);
        }

        /// <summary>
        /// Returns an object with no accounts set when the table is missing or has no row. The
        /// callers treat this like missing configuration.
        /// </summary>
        private static CuentaContableCompras LeerCuentasContablesCompras(DbConnection connection, DbTransaction? transaction)
        {
            var tabla = ResolverTablaExistente(connection, "Configuracion");
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return new CuentaContableCompras();
            }

            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {C(tabla)}", 1));
            command.Transaction = transaction;
            using var reader = command.ExecuteReader();
            if (reader == null || !reader.Read())
            {
                return new CuentaContableCompras();
            }
            var row = ReaderToDictionary(reader);
            return new CuentaContableCompras
            {
                SubCuentaCompras = FirstValue(row, "SubCuentaCompras"),
                IvaCompras = FirstValue(row, "IvaCompras"),
                IrpfCompras = FirstValue(row, "IRPFCompras", "IrpfCompras"),
                DescuentosCompras = FirstValue(row, "DescuentosCompras"),
                DescuentosComercCompras = FirstValue(row, "DescuentosComercCompras"),
                ContrapartidaCompras = FirstValue(row, "ContrapartidaCompras"),
                CodMoneda = FirstValue(row, "CodMoneda")
            };
        }

        /// <summary>
        /// El centro del apunte y los trozos de analítica de un tramo de una factura
        /// directa, según las reglas de imputación. Un centro manual en blanco deja el
        /// tramo sin analítica.
        /// </summary>
        private static (string CentroDelApunte, List<SolvaDor.Shared.Contabilidad.TrozoDeLaFactura> Trozos) LaAnaliticaDeUnTramoDirecto(
            string cuenta, decimal importe, string? centroManual, string? codTercero, string? centroDelTercero, string descripcion,
            IReadOnlyDictionary<string, string> centroPorSubcuenta,
            SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.LoQueHaceFaltaParaLasReglas loDeLasReglas)
        {
            // A manual centre that is present but blank means "no analysis": an empty centre and
            // no pieces. A null manual centre instead falls through to the rules, passed on as an
            // empty string.
            if (centroManual != null && centroManual.Trim().Length == 0)
            {
                return (string.Empty, new List<SolvaDor.Shared.Contabilidad.TrozoDeLaFactura>());
            }
            // The default centre of the account is looked up by its trimmed code. An account that
            // is not in the map gives an empty default.
            var centroDefecto = centroPorSubcuenta.TryGetValue((cuenta ?? string.Empty).Trim(), out var cSub) ? cSub : string.Empty;
            // First one centre is chosen for each axis from the rules, the manual centre, the
            // third-party centre and the account default. Then the amount is split into pieces
            // using the lines of each template.
            var trozos = SolvaDor.Shared.Contabilidad.ReglasImputacionAutomatica.LosTrozosEnCadaEje(
                SolvaDor.Shared.Contabilidad.ReglasCentroDeCoste.ElDeUnaLineaDeFacturaEnCadaEje(
                    loDeLasReglas.Ejes,
                    new SolvaDor.Shared.Contabilidad.LoQueSeSabeParaLasReglas
                    {
                        Cuenta = cuenta,
                        CodTercero = (codTercero ?? string.Empty).Trim(),
                        Descripcion = descripcion ?? string.Empty
                    },
                    loDeLasReglas.Reglas,
                    loDeLasReglas.LineasPorPlantilla.Keys,
                    centroManual ?? string.Empty,
                    null,
                    string.Empty,
                    centroDelTercero,
                    centroDefecto),
                importe,
                loDeLasReglas.LineasPorPlantilla);
            // The line's single centre column is derived from the pieces by
            // CentroDeLaColumnaVieja, and the pieces themselves are returned as a list.
            return (SolvaDor.Shared.Contabilidad.ReglasAnaliticaDeLaFactura.CentroDeLaColumnaVieja(trozos), trozos.ToList());
        }

        /// <summary>
        /// Returns null when the entry is written, or when there is nothing to post. Otherwise it
        /// returns the message that explains why the invoice is left pending.
        /// </summary>
        private static string? CrearAsientoFacturaProveedorDirecta(DbConnection connection, DbTransaction transaction, string tablaFacturas, string codProveedor, Dictionary<string, object?> proveedor, int numeroFactura, DateTime fechaFactura, string seccion, IReadOnlyList<FacturaDirectaDesglose> tramos, decimal importeIva, decimal total, string codMoneda, decimal totalIrpf = 0m, decimal aranceles = 0m)
        {
            // Same table check as the summary builder, but here the reason goes back to the caller
            // as text.
            var tablaAsientos = ResolverTablaExistente(connection, "Asientos");
            var tablaApuntes = ResolverTablaExistente(connection, "Apuntes");
            if (string.IsNullOrWhiteSpace(tablaAsientos) || string.IsNullOrWhiteSpace(tablaApuntes))
            {
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion);
                return "Factura pendiente de contabilizar: no se han encontrado las tablas de contabilidad (Asientos/Apuntes).";
            }

            var config = LeerCuentasContablesCompras(connection, transaction);
            var codProv = codProveedor?.Trim() ?? string.Empty;
            var cuentaIvaCompras = config.IvaCompras;
            var cuentaIrpfCompras = config.IrpfCompras;
            // Cada línea lleva su cuenta manual o, si no sirve, la del tercero
            var cuentasFactura = SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.DeLaFactura(
                FirstValue(proveedor, "Contrapartida"), config.ContrapartidaCompras, config.SubCuentaCompras,
                SolvaDor.Shared.Datos.DatosInicialesEmpresa.ValorDeFabrica("SubCuentaCompras"), codProv);
            // Tramos with a base of exactly zero are dropped, and a null list counts as empty.
            // Each kept tramo uses its manual subaccount when SiSirveOVacia accepts it, otherwise
            // the invoice's account.
            var tramosConCuenta = new List<(FacturaDirectaDesglose T, string Cuenta)>();
            foreach (var t in tramos ?? new List<FacturaDirectaDesglose>())
            {
                if (t.Base == 0m)
                {
                    continue;
                }
                var cuentaLinea = SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.SiSirveOVacia(t.SubcuentaManual, codProv);
                tramosConCuenta.Add((t, cuentaLinea.Length > 0 ? cuentaLinea : cuentasFactura.Cuenta));
            }
            // Los centros por defecto de esas cuentas
            var centrosPorSubcuenta = ResolverCentrosCosteDefectoDeSubcuentas(connection, transaction,
                tramosConCuenta.Select(x => x.Cuenta));
            // The third-party centre and the analytic rules are loaded once here and reused for
            // every line and for the tariffs.
            var centroTercero = CentroPorDefectoDelTercero(connection, transaction, codProveedor, true);
            var reglasJson = SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.LoDeLasReglas(connection, transaction);
            // There are two reasons: tramos were given but all had base zero, or no tramos were
            // given at all.
            if (tramosConCuenta.Count == 0)
            {
                var motivo = tramos != null && tramos.Count > 0
                    ? "Factura pendiente de contabilizar: el importe \"Base\" de esta factura es 0 (o no se ha podido leer bien al importarla) -- revisa el desglose de IVA de la factura original y corrige la Base a mano si hace falta."
                    : "Factura pendiente de contabilizar: no se ha informado ningún importe (\"Base\") con el que generar el asiento de Compras.";
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion);
                return motivo;
            }
            // If any tramo ends up without an account, the invoice is left pending with the text
            // from AvisoSiLaCuentaNoSirve.
            if (tramosConCuenta.Any(x => string.IsNullOrWhiteSpace(x.Cuenta)))
            {
                var avisoCero = AvisoSiLaCuentaNoSirve(cuentasFactura, numeroFactura, true);
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion);
                return avisoCero;
            }
            // When the account can be used, AvisoSiLaCuentaNoSirve is still called, its text is
            // ignored, and posting goes ahead.
            if (cuentasFactura.SePuedeContabilizar)
            {
                AvisoSiLaCuentaNoSirve(cuentasFactura, numeroFactura, true);
            }
            // A missing purchase VAT account stops posting with a message that says where to fill
            // it in.
            if (string.IsNullOrWhiteSpace(cuentaIvaCompras))
            {
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion);
                return "Factura pendiente de contabilizar: falta la cuenta de IVA de Compras en \"Tablas > Configuración de empresa > Contabilidad > Compras\". Rellénala y contabiliza esta factura a mano; las siguientes ya se contabilizarán solas.";
            }
            // Unlike the summary builder, the IRPF warning text is returned to the caller here.
            if (SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.FaltaLaCuenta(totalIrpf, cuentaIrpfCompras))
            {
                var avisoIrpf = AvisoSinCuentaDeIrpf(numeroFactura, Redondear2(totalIrpf), esCompra: true);
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion);
                return avisoIrpf;
            }

            var ivaContable = Redondear2(importeIva);
            var totalContable = Redondear2(total);
            var irpfContable = Redondear2(totalIrpf);
            // The sum of the bases is rounded before the zero test. A nothing-to-post invoice is
            // left pending and returns null, with no message.
            if (Redondear2(tramosConCuenta.Sum(x => x.T.Base)) == 0 && ivaContable == 0 && totalContable == 0 && irpfContable == 0)
            {
                PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion);
                return null;
            }

            // Direct invoices always use an exchange rate of 1. A blank currency code becomes
            // "EUR".
            var cambioMoneda = 1m;
            var monedaAsiento = string.IsNullOrWhiteSpace(codMoneda) ? "EUR" : codMoneda;
            // Only NombreFiscal and Nombre are tried here, and there is no fallback name, so % can
            // be replaced by an empty string.
            var nombreProveedor = FirstValue(proveedor, "NombreFiscal", "Nombre");
            var textoFactura = ObtenerDescripcionConcepto(connection, transaction, "FP");
            if (string.IsNullOrWhiteSpace(textoFactura)) textoFactura = "N.Fra.Prov Nº # Fecha @ De %";
            textoFactura = textoFactura.Replace("#", numeroFactura.ToString(CultureInfo.InvariantCulture))
                .Replace("@", fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
                .Replace("%", nombreProveedor ?? string.Empty)
                .Replace("¬", codProv);

            var numeroAsiento = CrearAsientoContable(connection, transaction, tablaAsientos, fechaFactura, seccion, monedaAsiento, cambioMoneda);
            var numeroLinea = 0;

            // Cada línea con su cuenta y con su propia analítica
            foreach (var linea in tramosConCuenta)
            {
                // The base is rounded again, so a tramo with base 0.004 passes the exact-zero
                // filter above but is skipped here. Each remaining tramo is debited with its base.
                var @base = Redondear2(linea.T.Base);
                if (@base == 0m)
                {
                    continue;
                }
                // Each line gets its own centre and pieces, and the analysis is written with the
                // same account and amount as the line.
                var (centroDelApunte, trozos) = LaAnaliticaDeUnTramoDirecto(linea.Cuenta, @base, linea.T.CentroCosteManual,
                    codProveedor, centroTercero, textoFactura, centrosPorSubcuenta, reglasJson);
                numeroLinea = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, numeroAsiento, ++numeroLinea, seccion, linea.Cuenta, textoFactura,
                    @base, 0m, monedaAsiento, cambioMoneda, centroDelApunte);
                EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, numeroAsiento, seccion, numeroLinea, linea.Cuenta, @base, trozos);
            }

            // The VAT lines are built from each tramo's VAT rate, surcharge rate, rounded base,
            // rounded quota plus surcharge quota, and VAT code.
            var apIva = ResolverApuntesDeIva(connection, transaction,
                tramosConCuenta.Select(x => (x.T.TipoIva, x.T.TipoRecargo, Redondear2(x.T.Base), Redondear2(x.T.Cuota + x.T.CuotaRecargo), x.T.CodIva)),
                cuentaIvaCompras, ivaContable, true);
            numeroLinea = EscribirApuntesDeIva(connection, transaction, tablaApuntes, fechaFactura, numeroAsiento, numeroLinea, seccion,
                textoFactura, apIva, esCompra: true, monedaAsiento, cambioMoneda);

            // Tariffs are debited to the first tramo's account and analysed with that tramo's
            // manual centre. The count check above ensures a first tramo exists.
            var arancelVal = Redondear2(aranceles);
            if (arancelVal != 0m)
            {
                var cuentaGastoSimple = tramosConCuenta[0].Cuenta;
                var (centroDelApunte, trozos) = LaAnaliticaDeUnTramoDirecto(cuentaGastoSimple, arancelVal, tramosConCuenta[0].T.CentroCosteManual,
                    codProveedor, centroTercero, textoFactura + " Aranceles", centrosPorSubcuenta, reglasJson);
                numeroLinea = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, numeroAsiento, ++numeroLinea, seccion,
                    cuentaGastoSimple, textoFactura + " Aranceles", arancelVal, 0m, monedaAsiento, cambioMoneda, centroDelApunte);
                EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, numeroAsiento, seccion, numeroLinea, cuentaGastoSimple, arancelVal, trozos);
            }

            // =============== IRPF (HABER) -- única línea de IRPF de la factura ===============
            if (irpfContable != 0m)
            {
                // The IRPF is credited on one line for the whole invoice.
                numeroLinea = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, numeroAsiento, ++numeroLinea, seccion,
                    cuentaIrpfCompras, textoFactura + " IRPF", 0m, irpfContable, monedaAsiento, cambioMoneda);
            }

            // The supplier's code is the account credited with the invoice total.
            if (totalContable != 0m)
            {
                numeroLinea = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, numeroAsiento, ++numeroLinea, seccion,
                    codProv, textoFactura, 0m, totalContable, monedaAsiento, cambioMoneda);
            }
            // The invoice is marked as posted only after every line has been written.
            ActualizarFacturaContabilizada(connection, transaction, tablaFacturas, codProveedor, numeroFactura, seccion, numeroAsiento, fechaFactura);
            // Null tells the caller that no warning needs to be shown.
            return null;
        }

        /// <summary>
        /// Mirrors the purchase reader for sales accounts. It also copies DescuentosComercCompras,
        /// and it accepts three spellings of the IRPF column.
        /// </summary>
        private static CuentaContableVentas LeerCuentasContablesVentas(DbConnection connection, DbTransaction? transaction)
        {
            var tabla = ResolverTablaExistente(connection, "Configuracion");
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return new CuentaContableVentas();
            }

            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {C(tabla)}", 1));
            command.Transaction = transaction;
            using var reader = command.ExecuteReader();
            if (reader == null || !reader.Read())
            {
                return new CuentaContableVentas();
            }
            var row = ReaderToDictionary(reader);
            return new CuentaContableVentas
            {
                SubCuentaVentas = FirstValue(row, "SubCuentaVentas"),
                IvaVentas = FirstValue(row, "IvaVentas"),
                IrpfVentas = FirstValue(row, "IRPFVentas", "IrpfVentas", "IRPFVenta"),
                DescuentosVentas = FirstValue(row, "DescuentosVentas"),
                DescuentosComercVentas = FirstValue(row, "DescuentosComercVentas"),
                DescuentosComercCompras = FirstValue(row, "DescuentosComercCompras"),
                ContrapartidaVentas = FirstValue(row, "ContrapartidaVentas"),
                CodMoneda = FirstValue(row, "CodMoneda")
            };
        }

        /// <summary>
        /// El porcentaje de IRPF de la empresa, leído de la tabla "Configuracion" (campo IRPF).
        /// </summary>
        private static decimal PorcentajeIrpfDeLaEmpresaV0311(DbConnection connection, DbTransaction? transaction)
        {
            // Any failure while resolving, querying or reading is swallowed, and the result is 0.
            try
            {
                var tabla = ResolverTablaExistente(connection, "Configuracion");
                if (string.IsNullOrWhiteSpace(tabla))
                {
                    return 0m;
                }
                using var command = connection.CreateCommand();
                command.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {C(tabla)}", 1));
                // The transaction is attached only when one is passed, so the public wrapper can
                // run the query on a connection with no transaction.
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                using var reader = command.ExecuteReader();
                if (reader == null || !reader.Read())
                {
                    return 0m;
                }
                // ReglasIrpfPorDefecto.Leer turns the raw IRPF field of the first row into the
                // percentage.
                return SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.Leer(FirstValue(ReaderToDictionary(reader), "IRPF"));
            }
            catch (Exception)
            {
                return 0m;
            }
        }

        /// <summary>
        /// El porcentaje de IRPF de la empresa, con una conexión propia.
        /// </summary>
        public decimal PorcentajeIrpfDeLaEmpresa()
        {
            // The connection is owned and disposed here. A failure to create or open it also
            // yields 0.
            try
            {
                using var connection = CrearConexion();
                connection.Open();
                return PorcentajeIrpfDeLaEmpresaV0311(connection, null);
            }
            catch (Exception)
            {
                return 0m;
            }
        }

        /// <summary>
        /// El aviso que se devuelve a la pantalla por dejar la factura sin contabilizar
        /// al faltar la cuenta de IRPF de Compras o de Ventas. Se registra como incidencia.
        /// </summary>
        private static string AvisoSinCuentaDeIrpf(int numeroFactura, decimal totalIrpf, bool esCompra)
        {
            // The text comes from LanguageService by key, with the Spanish text as fallback. The
            // amount is formatted with two decimals in the current culture, so 15 shows as 15.00
            // or 15,00.
            var aviso = string.Format(
                CultureInfo.CurrentCulture,
                esCompra
                    ? SolvaDor.Shared.I18n.LanguageService.T("Irpf.Aviso.SinCuentaCompras", "Factura {0} pendiente de contabilizar: lleva una retención de IRPF de {1:0.00} € y falta la cuenta de IRPF de Compras en «Tablas > Empresas > Contabilidad». Rellénala y contabiliza esta factura a mano; las siguientes ya se contabilizarán solas.")
                    : SolvaDor.Shared.I18n.LanguageService.T("Irpf.Aviso.SinCuentaVentas", "Factura {0} pendiente de contabilizar: lleva una retención de IRPF de {1:0.00} € y falta la cuenta de IRPF de Ventas en «Tablas > Empresas > Contabilidad». Rellénala y contabiliza esta factura a mano; las siguientes ya se contabilizarán solas."),
                numeroFactura, totalIrpf);
            // The warning is registered as an incidence before it is returned, whether or not the
            // caller shows it.
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(aviso);
            return aviso;
        }
    }
}
