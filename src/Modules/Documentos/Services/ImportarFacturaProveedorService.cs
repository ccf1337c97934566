/*
 * Imports supplier invoices read from Facturae XML in two steps. Preparar parses the XML or takes
 * already parsed data, rejects non-euro currency, finds the supplier by tax id, detects an earlier
 * import of the same external number, and lists pending orders whose amount is close to the
 * invoice total, all without writing anything. Confirmar takes that preparation plus an optional
 * chosen order number. It either turns the order into a delivery note and invoices it, or creates
 * a direct invoice. Afterwards it generates receipts and fills in address and bank data. Non-fatal
 * problems are gathered as warnings and incidents on the result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Facturae;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Documentos;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// Caso de uso «Importar factura de proveedor» a partir de un XML de Facturae:
    /// <see cref="Preparar(string,string)"/> identifica el proveedor por su NIF, comprueba duplicados y busca
    /// Pedidos pendientes cuyo importe total encuadre con el de la factura (candidatos a casar);
    /// <see cref="Confirmar"/> da de alta la Factura.
    ///
    /// Caso sin Pedido casado: se crea con <c>CrearFacturaProveedorDirecta</c>.
    /// Caso con Pedido casado: el Pedido se sirve entero como Albarán de proveedor
    /// (<c>CrearAlbaranClienteDesdePedido</c>) y se factura ese Albarán con
    /// <c>CrearFacturaClienteDesdeAlbaran</c>, con el número que da
    /// <c>ObtenerSiguienteNumeroFacturaParaAlbaran</c>, la fecha del XML y la referencia del proveedor.
    ///
    /// En ambos casos, si el documento importado trae dirección o código postal, se da de alta la dirección
    /// del proveedor cuando en la ficha no hay ninguna, y si trae un IBAN nuevo se da de alta la cuenta bancaria.
    /// </summary>
    public sealed class ImportarFacturaProveedorService
    {
        /// <summary>
        /// Only the first three repositories can be supplied through the constructor; the receipts
        /// service and the address and bank account repositories below are always created here with
        /// new().
        /// </summary>
        private readonly AccessDocumentoRepository _documentoRepository;
        private readonly AccessProveedorRepository _proveedorRepository;
        private readonly AccessProveedorDocumentoRepository _proveedorDocumentoRepository;
        private readonly GeneracionRecibosAlFacturarService _recibosService = new();
        private readonly AccessDireccionClienteRepository _direccionRepository = new();
        private readonly AccessCuentaBancariaClienteRepository _cuentaBancariaRepository = new();

        /// <summary>
        /// Parameterless constructor that builds the three concrete repositories itself and
        /// delegates to the injecting constructor.
        /// </summary>
        public ImportarFacturaProveedorService()
            : this(new AccessDocumentoRepository(), new AccessProveedorRepository(),
                   new AccessProveedorDocumentoRepository())
        {
        }

        /// <summary>
        /// Lets callers pass their own repositories; each of the three must be non-null or
        /// construction fails with ArgumentNullException.
        /// </summary>
        public ImportarFacturaProveedorService(AccessDocumentoRepository documentoRepository,
            AccessProveedorRepository proveedorRepository,
            AccessProveedorDocumentoRepository proveedorDocumentoRepository)
        {
            _documentoRepository = documentoRepository ?? throw new ArgumentNullException(nameof(documentoRepository));
            _proveedorRepository = proveedorRepository ?? throw new ArgumentNullException(nameof(proveedorRepository));
            _proveedorDocumentoRepository = proveedorDocumentoRepository
                ?? throw new ArgumentNullException(nameof(proveedorDocumentoRepository));
        }

        /// <summary>Paso 1: lee el XML y resuelve todo (sin escribir nada en la base de datos).</summary>
        public ImportarFacturaProveedorPreparacion Preparar(string xmlContenido, string seccion = "0")
        {
            FacturaeImportadaData datos;
            try
            {
                // Only InvalidOperationException from the parser is turned into a preparation with
                // Error set; any other exception type propagates to the caller.
                datos = FacturaeImportParser.Leer(xmlContenido);
            }
            catch (InvalidOperationException exception)
            {
                return new ImportarFacturaProveedorPreparacion { Error = exception.Message };
            }

            // Parsing succeeded, so the work continues in the overload that takes parsed data;
            // both entry points therefore share the same checks.
            return Preparar(datos, seccion);
        }

        /// <summary>Paso 1: identifica el proveedor y busca candidatos, a partir de datos ya disponibles en memoria.</summary>
        public ImportarFacturaProveedorPreparacion Preparar(FacturaeImportadaData datos, string seccion = "0")
        {
            // The parser's warnings are copied into a new list, so adding warnings here leaves
            // datos.Avisos itself unchanged.
            List<string> avisos = new(datos.Avisos);
            // A null or blank section becomes "0" and any other value is trimmed, e.g. " 3 "
            // becomes "3"; every result below carries this resolved value.
            string seccionResuelta = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

            // Regla de divisa: estas facturas van en euros; aquí no hay cambio que valga.
            string? motivoMoneda = MotivoMonedaNoAdmitida(datos);
            if (motivoMoneda != null)
            {
                // Even the blocking result keeps the parsed data, warnings and section, so the
                // caller can still show what was read.
                return new ImportarFacturaProveedorPreparacion { Error = motivoMoneda, DatosImportados = datos, Avisos = avisos, Seccion = seccionResuelta };
            }

            ProveedorEncontradoPorNif? proveedor = _proveedorRepository.BuscarPorNif(datos.NifEmisor);
            // A supplier found with a blank code counts the same as no supplier, because every
            // later step needs that code.
            if (proveedor == null || string.IsNullOrWhiteSpace(proveedor.Codigo))
            {
                return new ImportarFacturaProveedorPreparacion
                {
                    ProveedorNoEncontrado = true,
                    DatosImportados = datos,
                    Avisos = avisos,
                    Seccion = seccionResuelta
                };
            }

            // Duplicate check by supplier code and the supplier's own invoice number; when it
            // hits, no order candidates are searched and the result only flags the earlier import.
            if (_documentoRepository.ExisteFacturaProveedorConNumeroExterno(proveedor.Codigo, datos.NumeroFacturaProveedor))
            {
                return new ImportarFacturaProveedorPreparacion
                {
                    YaImportadaAntes = true,
                    CodProveedor = proveedor.Codigo,
                    DatosImportados = datos,
                    Avisos = avisos,
                    Seccion = seccionResuelta
                };
            }

            // Candidate orders are searched only after the currency, supplier and duplicate checks
            // pass; search failures come back as an empty list plus a warning, never as an
            // exception.
            List<CandidatoPedidoImportacion> candidatos =
                BuscarCandidatosPorImporte(proveedor.Codigo, datos, seccionResuelta, avisos);

            // Descuadre no bloqueante (2026): la factura se da de alta TAL CUAL la trae el documento (el contable
            // la corrige a mano si hace falta); aquí solo se advierte en la pregunta de confirmación final.
            decimal baseMasIva = Math.Round(datos.BaseImponible + datos.ImporteIva, 2, MidpointRounding.AwayFromZero);
            // Both sides are rounded to cents before comparing. Example: base 100.004 plus VAT
            // 21.001 gives 121.005, which rounds away from zero to 121.01; with a total of 121.00
            // the mismatch is 0.01.
            decimal totalFactura = Math.Round(datos.Total, 2, MidpointRounding.AwayFromZero);
            // A mismatch does not block: the flag and message only feed the final confirmation
            // prompt, and the invoice is later created with the imported figures unchanged.
            bool totalNoCuadra = baseMasIva != totalFactura;
            string mensajeTotalNoCuadra = totalNoCuadra
                ? string.Format(
                    "Esta factura importada no cuadra: la Base Imponible ({0:N2} €) más la Cuota de IVA ({1:N2} €) " +
                  "suman {2:N2} €, pero el Total que trae la factura es {3:N2} € (diferencia de {4:N2} €). " +
                  "Puede deberse a un redondeo distinto del proveedor, o a un dato mal leído (sobre todo si viene de la vía PDF/imagen con IA). " +
                  "Si continúas, la factura se dará de alta tal cual, con estos mismos importes; si cancelas, no se creará nada y podrás revisar el documento original antes de reintentarlo.",
                    datos.BaseImponible, datos.ImporteIva, baseMasIva, totalFactura,
                    Math.Abs(baseMasIva - totalFactura))
                : string.Empty;

            // Normal outcome: a confirmable preparation; MensajeTotalNoCuadra is an empty string
            // when the amounts agree.
            return new ImportarFacturaProveedorPreparacion
            {
                CodProveedor = proveedor.Codigo,
                Seccion = seccionResuelta,
                DatosImportados = datos,
                Avisos = avisos,
                Candidatos = candidatos,
                TotalNoCuadra = totalNoCuadra,
                MensajeTotalNoCuadra = mensajeTotalNoCuadra
            };
        }

        /// <summary>
        /// Regla de divisa de estas importaciones: o la factura va en euros (o no declara divisa), o no se
        /// importa nada. Devuelve el motivo para bloquear, traducido al idioma en curso, o null si la moneda
        /// va bien. Lo consumen <see cref="Preparar(FacturaeImportadaData,string)"/> y <see cref="Confirmar"/>.
        /// </summary>
        public static string? MotivoMonedaNoAdmitida(FacturaeImportadaData datos)
        {
            // A non-null result is the foreign currency to name in the message; null lets the
            // import through.
            string? divisa = ReglasMonedaDeLaFactura.MonedaExtranjera(datos.CodigoMoneda);
            if (divisa == null)
            {
                return null;
            }

            // The text comes from the language service, with the Spanish sentence as the default,
            // and {0} is replaced by the currency using the current culture.
            return string.Format(CultureInfo.CurrentCulture,
                SolvaDor.Shared.I18n.LanguageService.T("ImportarFacturaProveedor.MonedaNoEuro",
                    "Esta factura está en {0} y DorneMex solo trabaja en euros: no se ha importado nada (ni proveedor, ni albarán, ni factura, ni stock, ni asiento, ni recibos). Métela a mano, como factura directa de proveedor, con los importes en euros: el equivalente que te dé el proveedor o el banco."),
                divisa);
        }

        /// <summary>
        /// Every incident is also a warning, so incidencias is always a subset of avisos, and each
        /// one is also passed to the shared incident registry.
        /// </summary>
        private static void AgregarIncidencia(List<string> avisos, List<string> incidencias, string mensaje)
        {
            avisos.Add(mensaje);
            incidencias.Add(mensaje);
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(mensaje);
        }

        /// <summary>
        /// Paso 2: da de alta la Factura. Con <paramref name="numeroPedidoElegido"/> se casa con ese Pedido
        /// (ver clase); sin él, se crea directamente.
        /// </summary>
        public ImportarFacturaProveedorResultado Confirmar(
            ImportarFacturaProveedorPreparacion preparacion, int? numeroPedidoElegido)
        {
            // Relies on the preparation's own PuedeConfirmar flag plus the presence of imported
            // data; a null preparation is also rejected here instead of throwing.
            if (preparacion == null || !preparacion.PuedeConfirmar || preparacion.DatosImportados == null)
            {
                return new ImportarFacturaProveedorResultado
                {
                    Error = "No se puede confirmar esta importación (falta información de la preparación)."
                };
            }

            // Defensa en profundidad: estas facturas van en euros; aquí NO se crea nada si no lo están.
            string? motivoMoneda = MotivoMonedaNoAdmitida(preparacion.DatosImportados);
            if (motivoMoneda != null)
            {
                return new ImportarFacturaProveedorResultado
                {
                    Error = motivoMoneda,
                    DatosImportados = preparacion.DatosImportados
                };
            }

            // The using declaration keeps whatever this call returns alive until Confirmar exits
            // by any path, so every document write below runs inside it.
            using var _ = AccessDocumentoRepository.ConLaFechaAnalitica(
                preparacion.DatosImportados.FechaAnalitica,
                preparacion.DatosImportados.MesesAnalitica);

            FacturaeImportadaData datos = preparacion.DatosImportados;
            // The warnings are copied, so confirming the same preparation twice does not pile
            // warnings into the preparation object.
            List<string> avisos = new List<string>(preparacion.Avisos);
            List<string> incidencias = new List<string>();
            string codProveedor = preparacion.CodProveedor;
            string seccion = preparacion.Seccion;

            // With a chosen order, the matching branch either returns its own result or, when the
            // order cannot be reread or has no lines, falls out of the try into the direct-invoice
            // path further down.
            if (numeroPedidoElegido.HasValue)
            {
                // Al casar con un Pedido, manda el IRPF de la ficha del proveedor, no el indicado en la revisión.
                if (datos.ProveedorUsaIrpf)
                {
                    avisos.Add("Esta factura se ha casado con un Pedido existente: el IRPF " +
                        "indicado a mano en la revisión no se ha usado en este caso -- se ha aplicado el IRPF " +
                        "automático de la ficha del proveedor (si lo tiene configurado). Revísalo en la factura resultante.");
                }

                // These two record how far the matching got, so the catch can tell apart nothing
                // created, delivery note only, and invoice created.
                int? numeroAlbaranCreado = null;
                int? numeroFacturaInternaCreada = null;
                try
                {
                    // The order header is reread by type, supplier and number with no section
                    // filter; null means it no longer exists and leads to a direct invoice.
                    DocumentoCabecera? cabeceraPedido = _documentoRepository.ObtenerCabeceraPorNumero(
                        DocumentoConfig.PedidoProveedor, codProveedor, numeroPedidoElegido.Value, null);
                    if (cabeceraPedido == null)
                    {
                        AgregarIncidencia(avisos, incidencias,
                            $"El Pedido Nº {numeroPedidoElegido} ya no se ha podido volver a leer -- se ha dado de alta como factura directa, sin relacionarla con ningún pedido.");
                    }
                    else
                    {
                        List<DocumentoLinea> lineasPedido = _documentoRepository.ObtenerLineas(
                            DocumentoConfig.PedidoProveedor, cabeceraPedido);
                        // An order without lines is not converted; an incident is left and control
                        // falls through to the direct invoice.
                        if (lineasPedido.Count == 0)
                        {
                            AgregarIncidencia(avisos, incidencias,
                                $"El Pedido Nº {numeroPedidoElegido} no tiene líneas -- se ha dado de alta como factura directa, sin relacionarla con ese pedido.");
                        }
                        else
                        {
                            // Pedido → Albarán: se marcan todas las líneas como recibidas.
                            int numeroAlbaran = _documentoRepository.CrearAlbaranClienteDesdePedido(
                                cabeceraPedido, lineasPedido, esProveedor: true);
                            // Recorded straight after creation so that, if anything later throws,
                            // the catch knows a delivery note already exists.
                            numeroAlbaranCreado = numeroAlbaran;

                            // The delivery note is looked up in the order's trimmed section, or in
                            // the prepared section when the order has none.
                            string seccionAlbaran = string.IsNullOrWhiteSpace(cabeceraPedido.Seccion)
                                ? seccion : cabeceraPedido.Seccion.Trim();
                            // The new delivery note is reread to get its header; if that fails,
                            // the code after this block reports a delivery note without an
                            // invoice.
                            DocumentoCabecera? cabeceraAlbaran = _documentoRepository.ObtenerCabeceraPorNumero(
                                DocumentoConfig.AlbaranProveedor, codProveedor, numeroAlbaran, seccionAlbaran);

                            if (cabeceraAlbaran != null)
                            {
                                // The delivery note's own section, when it has one, decides both
                                // the invoice number series and the section of the invoice.
                                string seccionDelAlbaran = string.IsNullOrWhiteSpace(cabeceraAlbaran.Seccion)
                                    ? seccionAlbaran : cabeceraAlbaran.Seccion.Trim();

                                // Mismo número que daría "Facturar" en la pantalla de Albaranes de proveedor.
                                int numeroFactura = _documentoRepository.ObtenerSiguienteNumeroFacturaParaAlbaran(
                                    DocumentoConfig.AlbaranProveedor, seccionDelAlbaran);

                                // The invoice is created from the delivery note header with an
                                // empty line array, the number obtained just above and the date
                                // taken from the XML via FechaDeLaFactura.
                                int numeroFacturaCreada = _documentoRepository.CrearFacturaClienteDesdeAlbaran(
                                    DocumentoConfig.AlbaranProveedor, cabeceraAlbaran,
                                    Array.Empty<DocumentoLinea>(), numeroFactura,
                                    FechaDeLaFactura(datos), seccionDelAlbaran, false);

                                // From here on a failure is reported as a created invoice with
                                // problems, not as a failed import.
                                numeroFacturaInternaCreada = numeroFacturaCreada;
                                // The section is replaced so the reference, receipts, observations
                                // and address steps below all target the invoice in the section
                                // where it was actually created.
                                seccion = seccionDelAlbaran;

                                // La referencia del proveedor se escribe sobre la factura creada.
                                if (!string.IsNullOrWhiteSpace(datos.NumeroFacturaProveedor))
                                {
                                    // Skipped when the XML brought no supplier invoice number,
                                    // leaving the created invoice without an external reference.
                                    _documentoRepository.EstablecerNumFacturaProveedor(
                                        codProveedor, numeroFacturaCreada, seccion, datos.NumeroFacturaProveedor);
                                }

                                avisos.Add(
                                    $"Esta factura se ha casado con el Pedido Nº {numeroPedidoElegido} de este proveedor: se ha servido entero como Albarán Nº {numeroAlbaran} y se ha facturado ese albarán.");

                                // Receipts, observations, address and bank account follow the same
                                // order as in the direct path; each helper catches its own
                                // failures, so none of them undoes the invoice.
                                GenerarRecibosSiProcede(codProveedor, seccion, numeroFacturaCreada,
                                    datos.NumeroFacturaProveedor, avisos, incidencias);

                                // Observations are written only if the invoice has none yet, so
                                // text set while creating it from the delivery note is kept.
                                _documentoRepository.EstablecerObservacionesFacturaProveedorSiVacia(
                                    codProveedor, numeroFacturaCreada, seccion, ConstruirObservaciones(datos));

                                AsegurarDireccionProveedorYFactura(codProveedor, numeroFacturaCreada, seccion,
                                    datos, avisos, incidencias);
                                AsegurarCuentaBancariaProveedor(codProveedor, datos, avisos, incidencias);

                                // Successful match: CasadaConPedido is true, and this return skips
                                // the direct-invoice path entirely.
                                return new ImportarFacturaProveedorResultado
                                {
                                    Ok = true,
                                    CasadaConPedido = true,
                                    NumeroFacturaCreada = numeroFacturaCreada,
                                    NumeroPedidoCasado = numeroPedidoElegido,
                                    CodProveedor = codProveedor,
                                    DatosImportados = datos,
                                    Avisos = avisos,
                                    Incidencias = incidencias
                                };
                            }

                            // Reached only when the delivery note was created but could not be
                            // reread; the localized text is used as the reason.
                            return AlbaranSinFactura(numeroPedidoElegido.Value, numeroAlbaran,
                                SolvaDor.Shared.I18n.LanguageService.T("ImportarFacturaProveedor.Casar.AlbaranNoReleido"),
                                codProveedor, datos, avisos, incidencias);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Checked first: once the invoice exists the result is still Ok, with an
                    // incident naming the invoice number, the error and the external number, so
                    // the caller does not treat the import as failed and repeat it.
                    if (numeroFacturaInternaCreada.HasValue)
                    {
                        AgregarIncidencia(avisos, incidencias,
                            string.Format(
                                SolvaDor.Shared.I18n.LanguageService.T("ImportarFacturaProveedor.Casar.FacturaCreadaConFallo"),
                                numeroFacturaInternaCreada.Value, exception.Message,
                                datos.NumeroFacturaProveedor));
                        return new ImportarFacturaProveedorResultado
                        {
                            Ok = true,
                            CasadaConPedido = true,
                            NumeroFacturaCreada = numeroFacturaInternaCreada,
                            NumeroPedidoCasado = numeroPedidoElegido,
                            CodProveedor = codProveedor,
                            DatosImportados = datos,
                            Avisos = avisos,
                            Incidencias = incidencias
                        };
                    }

                    // The delivery note exists but no invoice does; the result carries an error
                    // built by AlbaranSinFactura with the exception message as the reason.
                    if (numeroAlbaranCreado.HasValue)
                    {
                        return AlbaranSinFactura(numeroPedidoElegido.Value, numeroAlbaranCreado.Value,
                            exception.Message, codProveedor, datos, avisos, incidencias);
                    }

                    // Nothing was created yet, so the result is an error stating that no invoice
                    // was registered; the incident tells the user how to continue by hand.
                    AgregarIncidencia(avisos, incidencias,
                        $"No se ha podido casar con el Pedido Nº {numeroPedidoElegido} ({exception.Message}) -- factúralo a mano desde Proveedores > Albaranes si corresponde y no reimportes este XML.");
                    return new ImportarFacturaProveedorResultado
                    {
                        Error = $"No se ha podido casar la factura con el Pedido Nº {numeroPedidoElegido} ({exception.Message}). No se ha dado de alta ninguna factura.",
                        CodProveedor = codProveedor,
                        DatosImportados = datos,
                        Avisos = avisos,
                        Incidencias = incidencias
                    };
                }
            }

            // Sin Pedido casado (o con uno que ya no se ha podido leer o no tiene líneas): factura directa.
            DateTime fecha = FechaDeLaFactura(datos);
            // Direct path, reached with no order chosen or after the two fall-through cases; the
            // date falls back to today when the XML date cannot be read.
            string observaciones = ConstruirObservaciones(datos);

            (int numero, string? error) resultado = _documentoRepository.CrearFacturaProveedorDirecta(
                codProveedor,
                datos.NumeroFacturaProveedor,
                fecha,
                datos.BaseImponible,
                datos.ImporteIva,
                datos.Total,
                seccion,
                observaciones,
                datos.ProveedorUsaIrpf ? true : null,
                datos.ProveedorUsaIrpf ? datos.PorcentajeIrpf : null,
                datos.ProveedorUsaIrpf ? datos.TotalIrpf : null,
                datos.Lineas,
                datos.PorcentajeRecargo,
                datos.ImporteRecargo);
            // When the supplier does not use withholding, the three withholding arguments are
            // passed as null rather than false or zero; lines and surcharge always go through as
            // read.
            int numeroFacturaInternaCreadaDirecta = resultado.numero;

            // An error text does not stop the flow: it becomes an incident and the receipt,
            // address and bank steps below still run with the returned number.
            if (!string.IsNullOrWhiteSpace(resultado.error))
            {
                AgregarIncidencia(avisos, incidencias, resultado.error!);
            }

            if (datos.ProveedorUsaIrpf)
            {
                // The amount suffix appears only when the withheld total is non-zero, e.g. 15
                // gives " -- 15.00 €" and 0 gives nothing.
                string importeIrpf = datos.TotalIrpf != 0m ? $" -- {datos.TotalIrpf:0.00} €" : string.Empty;
                avisos.Add($"Se ha aplicado el IRPF indicado en la revisión ({datos.PorcentajeIrpf:0.##}%{importeIrpf}), descontado del importe a pagar al proveedor.");
            }

            // Receipts are generated only after the invoice exists, using the number returned by
            // the direct creation.
            GenerarRecibosSiProcede(codProveedor, seccion, numeroFacturaInternaCreadaDirecta,
                datos.NumeroFacturaProveedor, avisos, incidencias);

            AsegurarDireccionProveedorYFactura(codProveedor, numeroFacturaInternaCreadaDirecta, seccion,
                datos, avisos, incidencias);
            AsegurarCuentaBancariaProveedor(codProveedor, datos, avisos, incidencias);

            return new ImportarFacturaProveedorResultado
            {
                Ok = true,
                CasadaConPedido = false,
                NumeroFacturaCreada = numeroFacturaInternaCreadaDirecta,
                CodProveedor = codProveedor,
                DatosImportados = datos,
                Avisos = avisos,
                Incidencias = incidencias
            };
        }

        /// <summary>
        /// Genera los recibos de la factura creada y añade la respuesta de texto, si la hay, a los avisos de
        /// importación; si falla, deja una incidencia sin deshacer la factura.
        /// </summary>
        private void GenerarRecibosSiProcede(string codProveedor, string seccion, int numeroFacturaInterno,
            string numeroFacturaProveedorExterno, List<string> avisos, List<string> incidencias)
        {
            try
            {
                // The internal invoice number, formatted with the invariant culture, is the
                // reference handed to the receipts service.
                string ref1 = numeroFacturaInterno.ToString(CultureInfo.InvariantCulture);
                // The asynchronous call is waited on synchronously so Confirmar stays synchronous;
                // GetResult rethrows the original exception, which the catch below turns into an
                // incident.
                string respuesta = _recibosService.GenerarRecibosFacturaProveedorAsync(
                    codProveedor, seccion, ref1).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(respuesta))
                {
                    avisos.Add(respuesta);
                }
            }
            catch (Exception exception)
            {
                AgregarIncidencia(avisos, incidencias,
                    "La factura se ha creado correctamente, " +
                    "pero no se han podido generar sus recibos. Motivo: " + exception.Message);
            }
        }

        /// <summary>
        /// Si el documento importado traía dirección o código postal: da de alta la dirección del proveedor
        /// (código "1") cuando no tiene ninguna, y la asigna en la ficha si estaba vacía; después rellena la
        /// dirección de la cabecera de la factura si estaba vacía. Los fallos se dejan como incidencias.
        /// </summary>
        private void AsegurarDireccionProveedorYFactura(string codProveedor, int numeroFacturaCreada,
            string seccion, FacturaeImportadaData datos, List<string> avisos, List<string> incidencias)
        {
            // With neither an address nor a postal code in the XML there is nothing to store, and
            // both the supplier record and the invoice header are left as they are.
            if (string.IsNullOrWhiteSpace(datos.Direccion) && string.IsNullOrWhiteSpace(datos.CodigoPostal))
            {
                return;
            }

            // Stays empty unless an address is created below; the invoice header is then updated
            // with an empty address code.
            string codDireccion = string.Empty;

            try
            {
                // An address is created only when the supplier has none at all; existing addresses
                // are never changed, even if they differ from the XML.
                if (_direccionRepository.ObtenerPorCliente(codProveedor).Count == 0)
                {
                    // Los datos se guardan tal como los trae la factura.
                    DireccionCliente direccion = new()
                    {
                        CodCliente = codProveedor,
                        CodDireccion = "1",
                        Destinatario = datos.NombreEmisor,
                        Direccion = datos.Direccion,
                        CodPais = datos.CodigoPais,
                        CodPostal = datos.CodigoPostal,
                        Poblacion = datos.Poblacion,
                        Provincia = datos.Provincia
                    };

                    // Se acortan los campos a lo que admiten las columnas en lugar de rechazar el alta.
                    DireccionCliente saneado = _direccionRepository.SanearLongitudesParaAltaAutomatica(direccion);

                    _direccionRepository.InsertarDireccion(saneado);

                    // The new code "1" is passed for both address arguments of the supplier
                    // record.
                    _proveedorRepository.AsignarDireccionesSiVacias(codProveedor, "1", "1");
                    codDireccion = "1";
                }
            }
            catch (Exception exception)
            {
                AgregarIncidencia(avisos, incidencias,
                    "No se ha podido dar de alta la dirección del proveedor a partir de " +
                    "esta factura (" + exception.Message + ") -- se puede crear a mano desde Proveedores > Direcciones.");
            }

            // Runs even if the address creation above failed, so the invoice header can still get
            // the address text.
            try
            {
                string direccionFactura = datos.Direccion;
                // The town is appended to the street: Direccion "A" and Poblacion "B" give "A, B";
                // with an empty street the result is just "B".
                if (!string.IsNullOrWhiteSpace(datos.Poblacion))
                {
                    direccionFactura = string.IsNullOrWhiteSpace(direccionFactura)
                        ? datos.Poblacion
                        : direccionFactura + ", " + datos.Poblacion;
                }

                // Only fills the header when it is empty, using the issuer name, combined street
                // and town, postal code, country, province and the address code from above.
                _documentoRepository.ActualizarDireccionFacturaProveedorSiVacia(
                    codProveedor, numeroFacturaCreada, seccion,
                    datos.NombreEmisor, direccionFactura, datos.CodigoPostal,
                    datos.CodigoPais, datos.Provincia, codDireccion);
            }
            catch (Exception exception)
            {
                AgregarIncidencia(avisos, incidencias, "La factura se ha creado correctamente, " +
                    "pero no se ha podido rellenar su dirección (" + exception.Message + ").");
            }
        }

        /// <summary>
        /// Paralelo a <see cref="AsegurarDireccionProveedorYFactura"/> para la cuenta bancaria: si el XML
        /// trajo un IBAN y ninguna de las cuentas que ya tiene el proveedor lo tiene dado de alta, crea una
        /// cuenta nueva (siguiente código disponible) y la asigna en la ficha si estaba vacía.
        /// </summary>
        private void AsegurarCuentaBancariaProveedor(string codProveedor, FacturaeImportadaData datos,
            List<string> avisos, List<string> incidencias)
        {
            // Spaces are removed and letters upper-cased before comparing, e.g. " ab 12 cd"
            // becomes "AB12CD"; an absent IBAN ends the method with nothing done.
            string ibanNuevo = (datos.Iban ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(ibanNuevo))
            {
                return;
            }

            try
            {
                // Existing accounts are normalized the same way before an ordinal comparison, so
                // spacing or letter case alone never causes a second account to be created.
                bool yaExiste = _cuentaBancariaRepository.ObtenerPorPropietario(codProveedor)
                    .Any(c => string.Equals((c.IBAN ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant(),
                        ibanNuevo, StringComparison.Ordinal));
                if (yaExiste)
                {
                    return;
                }

                // The code is requested just before inserting; the new account stores the IBAN
                // exactly as the XML wrote it, not the normalized form.
                string codCuenta = _cuentaBancariaRepository.SiguienteCodCuenta(codProveedor);
                _cuentaBancariaRepository.InsertarCuenta(new CuentaBancariaCliente
                {
                    CodCliente = codProveedor,
                    CodCuenta = codCuenta,
                    IBAN = datos.Iban,
                    BIC = datos.Bic
                });

                avisos.Add("Se ha dado de alta una cuenta bancaria nueva (código " + codCuenta +
                    ") para este proveedor, a partir del IBAN que traía la factura importada.");

                // The warning is added before this assignment, so if the assignment throws, both
                // the warning and an incident appear.
                _proveedorRepository.AsignarCuentaBancariaSiVacia(codProveedor, codCuenta);
            }
            catch (Exception exception)
            {
                AgregarIncidencia(avisos, incidencias,
                    "La factura se ha creado correctamente, pero no se ha podido dar de alta la cuenta bancaria " +
                    $"detectada en ella (IBAN {datos.Iban}). Motivo: {exception.Message}. " +
                    "Puedes crearla a mano desde Proveedores > Cuentas bancarias.");
            }
        }

        private List<CandidatoPedidoImportacion> BuscarCandidatosPorImporte(string codProveedor,
            FacturaeImportadaData datos, string seccion, List<string> avisos)
        {
            try
            {
                // Pending orders of the supplier in the section are filtered by amount, mapped to
                // candidates, and sorted closest first. An order's amount is base plus VAT, or its
                // Total when that sum is zero. An order number that does not parse as an integer
                // becomes 0 and is dropped by the filter below.
                List<CandidatoPedidoImportacion> candidatos = _proveedorDocumentoRepository.ObtenerDocumentos(
                        codProveedor, ProveedorDocumentoFiltro.PedidosPendientes, null, null, seccion)
                    // Importe del pedido: Base Imponible + Cuota de IVA; si esa suma es 0, se usa su Total.
                    .Select(p => (resumen: p, importe: p.BaseImponible + p.CuotaIva != 0m ? p.BaseImponible + p.CuotaIva : p.Total))
                    .Where(x => ImportesCoinciden(x.importe, datos.Total))
                    .Select(x => new CandidatoPedidoImportacion
                    {
                        Numero = int.TryParse(x.resumen.Numero, NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out int n) ? n : 0,
                        Fecha = x.resumen.Fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                        Total = x.importe,
                        Diferencia = x.importe - datos.Total
                    })
                    .Where(c => c.Numero > 0)
                    .OrderBy(c => Math.Abs(c.Diferencia))
                    .ToList();

                // The choice warning appears only with two or more candidates; with a single one
                // the caller simply receives it in the list.
                if (candidatos.Count > 1)
                {
                    avisos.Add(
                        $"Esta factura casa por importe con {candidatos.Count} pedidos pendientes de este " +
                        $"proveedor (números {string.Join(", ", candidatos.Select(c => c.Numero))}) -- elige con cuál casarla, " +
                        $"o \"Ninguno\" para darla de alta directa.");
                }

                return candidatos;
            }
            catch (Exception exception)
            {
                avisos.Add(
                    $"No se ha podido comprobar si esta factura casa con algún pedido pendiente ({exception.Message}) -- se dará de alta como factura directa.");
                // On failure no candidate is offered, so confirming without a chosen order creates
                // a direct invoice.
                return new List<CandidatoPedidoImportacion>();
            }
        }

        private static bool ImportesCoinciden(decimal totalPedido, decimal totalFactura)
        {
            // Zero or negative amounts on either side never match, so such orders or invoices
            // produce no candidates.
            if (totalPedido <= 0m || totalFactura <= 0m)
            {
                return false;
            }

            // The tolerance is 1% of the invoice total with a 0.50 floor: a total of 120 allows
            // 1.20 of difference, a total of 30 allows 0.50.
            decimal tolerancia = Math.Max(0.50m, totalFactura * 0.01m);
            return Math.Abs(totalPedido - totalFactura) <= tolerancia;
        }

        private static DateTime FechaDeLaFactura(FacturaeImportadaData datos)
        {
            // Only the exact yyyy-MM-dd form is accepted; anything else, including empty text or a
            // time part, makes the invoice take today's date.
            if (!DateTime.TryParseExact(datos.FechaEmisionIso, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
            {
                return DateTime.Today;
            }

            return fecha;
        }

        private static ImportarFacturaProveedorResultado AlbaranSinFactura(int numeroPedido, int numeroAlbaran,
            string motivo, string codProveedor, FacturaeImportadaData datos, List<string> avisos,
            List<string> incidencias)
        {
            // Builds the localized message from the order number, the delivery note number and the
            // reason, records it as an incident, and returns an error result that still carries
            // the warnings and incidents.
            string error = string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("ImportarFacturaProveedor.Casar.AlbaranSinFactura"),
                numeroPedido, numeroAlbaran, motivo);
            AgregarIncidencia(avisos, incidencias, error);
            return new ImportarFacturaProveedorResultado
            {
                Error = error,
                CodProveedor = codProveedor,
                DatosImportados = datos,
                Avisos = avisos,
                Incidencias = incidencias
            };
        }

        private static string ConstruirObservaciones(FacturaeImportadaData datos)
        {
            // The count shows every line but only the first ten are written, e.g. with 12 lines
            // the text says "(12)" and lists ten.
            string lineas = datos.Lineas.Count > 0
                ? " Líneas del XML (" + datos.Lineas.Count + "): " +
                    string.Join(" | ", datos.Lineas.Take(10).Select(l =>
                        $"{l.Descripcion} x{l.Cantidad:0.##} = {l.Total:0.00}"))
                : string.Empty;

            string cp = string.IsNullOrWhiteSpace(datos.CondicionesPagoTexto)
                ? string.Empty
                : " Condiciones de pago detectadas: " + datos.CondicionesPagoTexto + ".";

            // The payment terms and line parts begin with a space and are empty when absent, so
            // they can be appended directly after the supplier's invoice number.
            return $"Importada automáticamente desde Facturae. Factura del proveedor: {datos.NumeroFacturaProveedor}.{cp}{lineas}".Trim();
        }
    }
}
