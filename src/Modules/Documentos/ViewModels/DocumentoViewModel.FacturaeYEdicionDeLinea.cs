/*
 * Builds the Facturae electronic invoice for the open customer invoice and handles several
 * document-screen tasks: the customer risk warning, setting up a new document from a request, and
 * line editing (pending-edit tracking, moving lines, applying an article to a line).
 * GenerarFacturae runs a fixed sequence. It validates the context, picks the lines (the invoice's
 * own, or its source delivery notes when the invoice's own are all blank), then reads the
 * customer, the company, the date, the stored totals and the official VERI*FACTU data. It throws
 * at the first missing piece, and only then hands everything to FacturaeXmlBuilder. The
 * line-editing methods share _cabeceraActual, Lineas, LineaSeleccionada and the pending-edit state
 * (_cargandoLinea, EditandoLineaPendiente, _lineaPendienteEsNueva, _numLineaPendienteOriginal),
 * which decide when a line's stock snapshot is taken or kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Facturae;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels
{
    public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
    {
        /// <summary>
        /// Genera la factura electrónica (Facturae) de la factura de cliente que hay abierta
        /// en la pantalla.
        ///
        /// Los importes salen de los totales guardados de la factura, no de un cálculo nuevo.
        /// Requisitos para generarla (si falta cualquiera, se lanza una excepción que explica
        /// qué falta):
        /// - Estar en una factura de cliente, no de proveedor.
        /// - Que la factura tenga líneas (propias o de sus albaranes de origen).
        /// - El cliente de la factura, con NIF/CIF guardado en su ficha.
        /// - El NIF de tu propia empresa (Tablas → Empresas), que es el emisor.
        /// - Una fecha de factura interpretable.
        /// - Si tiene número oficial de VERI*FACTU con base de verificación, la dirección de
        ///   su código QR.
        /// </summary>
        public FacturaeGenerationResult GenerarFacturae()
        {
            // The document-type check comes before the header check, so on a supplier or
            // non-invoice screen the type message is shown even when no document is open.
            if (ContextoEsProveedor || !EsFacturaCliente)
            {
                throw new InvalidOperationException("La Factura electrónica (Facturae) solo se genera para Facturas de Cliente.");
            }
            if (_cabeceraActual == null)
            {
                throw new InvalidOperationException("No hay ninguna factura abierta para generar su Facturae.");
            }

            // Si todas las líneas están vacías, las líneas y los portes salen de los
            // albaranes de origen de la factura.
            List<DocumentoLinea> lineas = Lineas.ToList();
            // A line counts as blank when it has no description and zero quantity and total. All
            // returns true on an empty list, so an invoice with no lines in memory also falls back
            // to its delivery notes.
            bool portesDeAlbaranes = lineas.All(l =>
                string.IsNullOrWhiteSpace(l.Descripcion)
                && ParseDecimalLinea(l.Cantidad) == 0m
                && ParseDecimalLinea(l.Total) == 0m);
            // Freight starts as the header's own amount. It is replaced through the out parameter
            // by the sum of the delivery notes' freight only when the lines come from them.
            decimal portes = ParseDecimalLinea(_cabeceraActual.ImportePorte);
            if (portesDeAlbaranes)
            {
                lineas = ObtenerLineasDesdeAlbaranesOrigenFactura(_cabeceraActual, out portes);
            }
            // The blank-line test is applied again so that blank rows mixed in with real ones do
            // not become Facturae lines. For example, three lines with one blank row give two
            // invoice lines.
            List<DocumentoLinea> lineasAFacturar = lineas
                .Where(l => !(string.IsNullOrWhiteSpace(l.Descripcion)
                              && ParseDecimalLinea(l.Cantidad) == 0m
                              && ParseDecimalLinea(l.Total) == 0m))
                .ToList();
            // This also catches source delivery notes that had no lines, or a null header passed
            // to the delivery-note reader.
            if (lineasAFacturar.Count == 0)
            {
                throw new InvalidOperationException(
                    "Esta factura no tiene líneas -- no se puede generar su Facturae.");
            }

            // The customer record is looked up with the screen's CodCliente property and the
            // current Config, not with _cabeceraActual.CodCliente.
            DocumentoTerceroInfo? tercero = _repository.ObtenerTerceroDocumento(Config, CodCliente);
            if (tercero == null || string.IsNullOrWhiteSpace(tercero.Nif))
            {
                throw new InvalidOperationException(
                    $"El cliente {CodCliente} no tiene NIF/CIF guardado en su ficha -- hace falta "
                    + "para generar la Facturae. Rellénalo en Clientes y vuelve a intentarlo.");
            }

            // The issuer is always the active company from the runtime context, never a value
            // taken from the document.
            EmpresaActivaContext empresa = SolvaDorRuntimeContext.Empresa;
            if (string.IsNullOrWhiteSpace(empresa.Nif))
            {
                throw new InvalidOperationException(
                    "Los datos fiscales de tu propia empresa (NIF) no están rellenos en Tablas → "
                    + "Empresas -- hacen falta para generar la Facturae.");
            }

            // Uses the bound Fecha property. On success, fechaIso holds the date as yyyy-MM-dd
            // with any time part dropped.
            if (!TryConvertirFechaIso(Fecha, out string fechaIso))
            {
                throw new InvalidOperationException(
                    $"La fecha de esta factura (\"{Fecha}\") no se ha podido interpretar -- revísala "
                    + "antes de generar la Facturae.");
            }

            // FacturaePersonType decides from the company NIF alone whether the issuer is a
            // natural person or a legal entity.
            bool emisorFisico = FacturaePersonType.DetectarTipoPersona(empresa.Nif).EsPersonaFisica;
            // A blank fiscal name falls back to the commercial name, and a blank country falls
            // back to "ES".
            FacturaeParteData emisor = new FacturaeParteData
            {
                Nif = empresa.Nif,
                NombreORazonSocial = string.IsNullOrWhiteSpace(empresa.NombreFiscal)
                    ? empresa.NombreComercial
                    : empresa.NombreFiscal,
                Direccion = empresa.Domicilio,
                CodigoPostal = empresa.CodigoPostal,
                Poblacion = empresa.Poblacion,
                Provincia = empresa.Provincia,
                CodigoPais = string.IsNullOrWhiteSpace(empresa.Pais) ? "ES" : empresa.Pais,
                Telefono = empresa.Telefono1,
                Email = empresa.Email,
                EsPersonaFisica = emisorFisico,
            };

            // The precedence differs by field. The name prefers the screen's NombreCliente over
            // the stored one, while the address and postal code prefer the stored record over the
            // screen. The country goes record, then screen CodPais, then "ES". Town and province
            // come only from the record.
            FacturaeParteData receptor = new FacturaeParteData
            {
                Nif = tercero.Nif,
                NombreORazonSocial = string.IsNullOrWhiteSpace(NombreCliente) ? tercero.Nombre : NombreCliente,
                Direccion = string.IsNullOrWhiteSpace(tercero.Direccion) ? Direccion : tercero.Direccion,
                CodigoPostal = string.IsNullOrWhiteSpace(tercero.CodPostal) ? CodPostal : tercero.CodPostal,
                Poblacion = tercero.Poblacion,
                Provincia = tercero.Provincia,
                CodigoPais = string.IsNullOrWhiteSpace(tercero.CodPais)
                    ? (string.IsNullOrWhiteSpace(CodPais) ? "ES" : CodPais)
                    : tercero.CodPais,
                EsPersonaFisica = tercero.PersonaFisica,
                Apellidos = tercero.Apellidos,
                Nombre = tercero.NombrePersonaFisica,
                Dir3 = new CodigosDir3(tercero.OficinaContable, tercero.OrganoGestor, tercero.UnidadTramitadora),
            };

            // Each line's taxable base comes from
            // AccessDocumentoRepository.ImporteDeLineaParaFacturar, not from quantity times price
            // computed here. The three discount percentages keep their order 1, 2, 3.
            List<FacturaeLineaData> lineasFacturae = lineasAFacturar.Select(l => new FacturaeLineaData
            {
                Descripcion = l.Descripcion,
                Cantidad = ParseDecimalLinea(l.Cantidad),
                PrecioUnitarioSinImpuestos = ParseDecimalLinea(l.Precio),
                BaseImponibleLinea = AccessDocumentoRepository.ImporteDeLineaParaFacturar(l),
                PorcentajesDescuento = new[] { ParseDecimalLinea(l.Descuento1), ParseDecimalLinea(l.Descuento2), ParseDecimalLinea(l.Descuento3) },
                TipoIva = ParseDecimalLinea(l.Iva),
                TipoRecargo = ParseDecimalLinea(l.Recargo),
            }).ToList();

            // Los importes exactos guardados de la factura, para no recalcular el redondeo.
            ImportesGuardadosFactura importes = _repository.LeerImportesGuardadosFacturaCliente(
                _cabeceraActual.CodCliente,
                _cabeceraActual.Numero,
                _cabeceraActual.Seccion);
            // Each stored tax tranche maps one-to-one to a Facturae tranche. Portes is the locally
            // chosen freight (header or summed delivery notes), while every other amount comes
            // from the stored invoice figures.
            FacturaeTotalesGuardados totalesGuardados = new FacturaeTotalesGuardados
            {
                Tramos = importes.Tramos.Select(t => new FacturaeTramoGuardado
                {
                    TipoIva = t.Iva,
                    TipoRecargo = t.Re,
                    BaseImponible = t.Base,
                    CuotaIva = t.CuotaIva,
                    CuotaRecargo = t.CuotaRe,
                }).ToList(),
                DescuentoComercial = importes.TotalDescuentoComercial,
                PorcentajesDescuentoComercial = new[] { importes.Descuento1, importes.Descuento2, importes.Descuento3 },
                DescuentoProntoPago = importes.TotalDescuentoPP,
                PorcentajeProntoPago = importes.DescuentoPP,
                Portes = portes,
                PorcentajeIrpf = importes.PorcentajeIrpf,
                RetencionIrpf = importes.TotalIrpf,
                PorcentajeRetencionGarantia = importes.PorcentajeRetencionGarantia,
                RetencionGarantia = importes.TotalRetencionGarantia,
                Total = importes.Total,
            };

            // A separate AccessDocumentoRepository instance reads the official data, rather than
            // _repository.
            AccessDocumentoRepository repoFacturae = new AccessDocumentoRepository();
            // The invariant culture keeps the number free of group separators, so 1234 becomes
            // "1234" whatever the user's culture.
            string numeroDocumento = _cabeceraActual.Numero.ToString(CultureInfo.InvariantCulture);
            (string numeroOficial, string urlQrVerifactu, bool verifactuBase) = repoFacturae.LeerDatosOficialesFactura(
                CodCliente,
                numeroDocumento,
                _cabeceraActual.Seccion);

            // VERI*FACTU: si la factura lleva número oficial y base de verificación pero no
            // trae guardada la dirección de su QR, no se genera un fichero sin ella.
            if (numeroOficial.Length > 0 && urlQrVerifactu.Length == 0 && verifactuBase)
            {
                throw new InvalidOperationException(
                    $"La factura {numeroOficial} tiene número oficial de VERI*FACTU pero no tiene guardada "
                    + "la dirección de su código QR, y una factura electrónica tiene que llevarla. "
                    + "No se genera la Facturae. Avisa a soporte con el número de la factura.");
            }
            // The currency comes from the bound CodMoneda property, passed through
            // MonedaIso.Normalizar. Number and Serie come from the header, and NumeroOficial may
            // be empty when the invoice has none.
            FacturaeInvoiceData factura = new FacturaeInvoiceData
            {
                Emisor = emisor,
                Receptor = receptor,
                Lineas = lineasFacturae,
                Numero = _cabeceraActual.Numero,
                Serie = _cabeceraActual.Seccion,
                NumeroOficial = numeroOficial,
                UrlQrVerifactu = urlQrVerifactu,
                FechaEmisionIso = fechaIso,
                CodigoMoneda = MonedaIso.Normalizar(CodMoneda),
                TotalesGuardados = totalesGuardados,
            };

            // The builder's result is returned unchanged. Every failure found above surfaces as an
            // InvalidOperationException before this call.
            return FacturaeXmlBuilder.Generar(factura);
        }

        /// <summary>
        /// Coge las líneas de los albaranes de origen (no provisionales) de la factura y
        /// devuelve, además, la suma de los portes de esos albaranes.
        /// </summary>
        private List<DocumentoLinea> ObtenerLineasDesdeAlbaranesOrigenFactura(DocumentoCabecera factura, out decimal portes)
        {
            // With a null invoice, the caller receives an empty list and zero freight, and
            // GenerarFacturae then reports that there are no lines.
            List<DocumentoLinea> lineas = new List<DocumentoLinea>();
            portes = 0m;
            if (factura == null)
            {
                return lineas;
            }

            try
            {
                // Lines are appended in the order the delivery notes are returned, each read with
                // the AlbaranCliente config. Freight adds up across notes: notes with 10 and 5.50
                // give 15.50.
                foreach (DocumentoCabecera albaran in _repository.ObtenerAlbaranesOrigenDeFactura(factura))
                {
                    lineas.AddRange(_repository.ObtenerLineas(DocumentoConfig.AlbaranCliente, albaran));
                    portes += ParseDecimalLinea(albaran.ImportePorte);
                }
            }
            catch (Exception ex)
            {
                // Si falla la lectura de los albaranes no se devuelven líneas a medias.
                throw new InvalidOperationException(
                    "No se han podido leer las líneas de los albaranes de origen de esta factura -- no se puede generar su Facturae.",
                    ex);
            }

            // The lines are returned as read. GenerarFacturae does its own blank-line filtering
            // afterwards.
            return lineas;
        }

        /// <summary>
        /// Convierte la fecha de la factura a "yyyy-MM-dd": primero con los formatos
        /// conocidos y, si no, con la cultura actual. Devuelve false si no se entiende.
        /// </summary>
        private static bool TryConvertirFechaIso(string fecha, out string fechaIso)
        {
            // The out value is empty on every false return, so callers never see a partial date.
            fechaIso = string.Empty;
            if (string.IsNullOrWhiteSpace(fecha))
            {
                return false;
            }

            // The exact formats are day-first and parsed with the invariant culture, so a value
            // such as "3/7" with a four-digit year is read as day 3 of month 7. Formats with a
            // time are accepted, but the time is discarded.
            string[] formatos = [
                "dd/MM/yyyy",
                "d/M/yyyy",
                "yyyy-MM-dd",
                "dd/MM/yyyy HH:mm:ss",
                "d/M/yyyy H:mm:ss",
            ];
            // Only when no exact format matches is the current culture tried, which may accept
            // other layouts and separators. Both attempts work on the trimmed text.
            if (!DateTime.TryParseExact(fecha.Trim(), formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fechaLeida)
                && !DateTime.TryParse(fecha.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out fechaLeida))
            {
                return false;
            }

            // The output format is fixed and invariant, so it never depends on the user's culture.
            fechaIso = fechaLeida.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Fills AvisoRiesgoCliente when the customer has a risk limit and the used risk exceeds
        /// it; otherwise the warning stays empty. Clearing the warning first means a warning about
        /// a previous customer never survives a call.
        /// </summary>
        private void ComprobarRiesgoDelCliente(string codCliente)
        {
            // No es un bloqueo y no puede impedir abrir un documento:
            // - En documentos de proveedor no hay riesgo que comparar, y se limpia el aviso
            //   anterior.
            // - Sin cliente, nada que mirar.
            // - Si el cálculo falla por lo que sea, el aviso se omite.
            AvisoRiesgoCliente = string.Empty;
            if (ContextoEsProveedor || string.IsNullOrWhiteSpace(codCliente))
            {
                return;
            }

            try
            {
                // The whole calculation runs inside a timing trace, so TrazaTiempos records how
                // long it takes.
                using (TrazaTiempos.Medir("Documento", "comprobar riesgo del cliente"))
                {
                    AccessClienteDocumentoRepository repositorioClientes = new AccessClienteDocumentoRepository();
                    decimal limite = repositorioClientes.LeerLimiteRiesgo(codCliente);
                    // Without a limit, the used risk is not even calculated, which skips the
                    // breakdown query.
                    if (!RiesgoDelCliente.TieneLimite(limite))
                    {
                        TrazaTiempos.Nota("Documento", $"cliente {codCliente} sin límite de riesgo: no se calcula el usado");
                        return;
                    }

                    // The used risk comes back split into pending orders, unbilled delivery notes
                    // and pending receipts, plus their Total.
                    RiesgoUsadoCliente usado = repositorioClientes.CalcularRiesgoUsadoDesglosado(codCliente);
                    // Within the limit, the method returns with the warning still empty from the
                    // start.
                    if (!RiesgoDelCliente.SePasaDelLimite(limite, usado.Total))
                    {
                        return;
                    }

                    // El tope, el usado y el exceso, y su desglose. Con bloqueo de pedidos,
                    // el aviso lo indica.
                    bool bloqueaPedidos = repositorioClientes.LeerBloqueos(codCliente).Item1;
                    // The first translated message takes the limit, the used amount and the excess
                    // as N2 figures in the current culture, with the excess coming from
                    // RiesgoDelCliente.Exceso. The breakdown message is appended after two spaces.
                    // LeerBloqueos' first tuple item selects the wording that mentions order
                    // blocking.
                    AvisoRiesgoCliente = string.Format(
                        CultureInfo.CurrentCulture,
                        bloqueaPedidos
                            ? LanguageService.T("Documento.Riesgo.SePasaDelLimiteConBloqueo", "RIESGO SUPERADO · Este cliente tiene un límite de {0} y lleva {1} ({2} de más). No se le pueden crear pedidos ni albaranes.")
                            : LanguageService.T("Documento.Riesgo.SePasaDelLimite", "RIESGO SUPERADO · Este cliente tiene un límite de {0} y lleva {1} ({2} de más). No se bloquea nada: el documento se puede hacer igual."),
                        limite.ToString("N2", CultureInfo.CurrentCulture),
                        usado.Total.ToString("N2", CultureInfo.CurrentCulture),
                        RiesgoDelCliente.Exceso(limite, usado.Total).ToString("N2", CultureInfo.CurrentCulture))
                        + "  "
                        + string.Format(
                            CultureInfo.CurrentCulture,
                            LanguageService.T("Clientes.Riesgo.Desglose", "Pedidos pendientes {0} + albaranes sin facturar {1} + recibos pendientes {2}"),
                            usado.PedidosPendientes.ToString("N2", CultureInfo.CurrentCulture),
                            usado.AlbaranesSinFacturar.ToString("N2", CultureInfo.CurrentCulture),
                            usado.RecibosPendientes.ToString("N2", CultureInfo.CurrentCulture));
                }
            }
            catch (Exception ex)
            {
                // Only the trace records the failure. Clearing again keeps the warning empty
                // whichever step threw, including a translated format string that does not match
                // its arguments.
                TrazaTiempos.Nota("Documento", "no se ha podido comprobar el riesgo del cliente: " + ex.Message);
                AvisoRiesgoCliente = string.Empty;
            }
        }

        /// <summary>
        /// Builds an unsaved header from the request, the customer record and the runtime defaults,
        /// copies it into the bound properties, and leaves the screen in edit mode with a blank
        /// line ready. A null request changes nothing.
        /// </summary>
        public void PrepararNuevoDocumentoDesdeSolicitud(NuevoDocumentoRequest? solicitud)
        {
            if (solicitud == null)
            {
                return;
            }

            // The request may carry the customer data already; only when it doesn't is the record
            // looked up by code.
            DocumentoTerceroInfo? tercero = solicitud.Tercero ?? _repository.ObtenerTerceroDocumento(Config, solicitud.CodTercero);
            // A positive number in the request is used as given. Otherwise the next number is
            // asked for with solicitud.Seccion as it stands, before the default section below is
            // applied.
            int numero = solicitud.NumeroDocumento > 0
                ? solicitud.NumeroDocumento
                : _repository.ObtenerSiguienteNumeroDocumento(Config, solicitud.Seccion);
            string seccion = string.IsNullOrWhiteSpace(solicitud.Seccion) ? SolvaDorRuntimeContext.ValoresDefecto.Seccion : solicitud.Seccion.Trim();
            // In the custom format, "/" is replaced by the current culture's date separator, so
            // the default date text follows that culture.
            string fecha = string.IsNullOrWhiteSpace(solicitud.Fecha)
                ? DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
                : solicitud.Fecha.Trim();

            // The previous document's lines, addresses, contacts and visual state are cleared
            // before the new header exists, so nothing from the previous document carries over.
            Lineas.Clear();
            DireccionesEnvio.Clear();
            Contactos.Clear();
            LimpiarEstadoVisualDelDocumento();

            // Code fields come from the customer when filled and otherwise from the runtime
            // defaults (the currency from the active company). The shipping address code starts
            // equal to the commercial address code, and the total is the formatted zero.
            _cabeceraActual = new DocumentoCabecera
            {
                CodCliente = solicitud.CodTercero.Trim(),
                NombreCliente = solicitud.NombreTercero.Trim(),
                Numero = numero,
                Fecha = fecha,
                Seccion = seccion,
                CodAlmacen = SolvaDorRuntimeContext.ValoresDefecto.CodAlmacen,
                CodRepresentante = tercero?.CodRepresentante ?? string.Empty,
                DescuentoEnLinea = tercero?.DescuentoEnLinea ?? string.Empty,
                DescuentoComercial = tercero?.DescuentoComercial ?? string.Empty,
                DescuentoPP = tercero?.DescuentoPP ?? string.Empty,
                CodFormaPago = !string.IsNullOrWhiteSpace(tercero?.CodFormaPago) ? tercero.CodFormaPago : SolvaDorRuntimeContext.ValoresDefecto.CodFormaPago,
                CodTipoPago = !string.IsNullOrWhiteSpace(tercero?.CodTipoPago) ? tercero.CodTipoPago : SolvaDorRuntimeContext.ValoresDefecto.CodTipoPago,
                CodMoneda = !string.IsNullOrWhiteSpace(tercero?.CodMoneda) ? tercero.CodMoneda : SolvaDorRuntimeContext.Empresa.CodMoneda,
                CodIva = !string.IsNullOrWhiteSpace(tercero?.CodIva) ? tercero.CodIva : SolvaDorRuntimeContext.ValoresDefecto.TipoIva,
                CodPais = !string.IsNullOrWhiteSpace(tercero?.CodPais) ? tercero.CodPais : SolvaDorRuntimeContext.ValoresDefecto.CodPais,
                CodAgenciaTransporte = !string.IsNullOrWhiteSpace(tercero?.CodAgencia) ? tercero.CodAgencia : SolvaDorRuntimeContext.ValoresDefecto.CodAgencia,
                Direccion = tercero?.Direccion ?? string.Empty,
                CodPostal = tercero?.CodPostal ?? string.Empty,
                Provincia = tercero?.Provincia ?? string.Empty,
                CodDireccion = tercero?.CodDireccion ?? string.Empty,
                CodDireccionEnvio = tercero?.CodDireccion ?? string.Empty,
                Destinatario = solicitud.NombreTercero.Trim(),
                TipoTarifa = tercero?.TipoTarifa ?? string.Empty,
                Comunitario = tercero?.Comunitario ?? false,
                ExtraComunitario = tercero?.ExtraComunitario ?? false,
                SujetoPasivo = tercero?.SujetoPasivo ?? false,
                Total = FormatearTotalDocumento(0m)
            };

            // These flags mark the document as new and not yet written to storage.
            _documentoEraNuevoAlAbrir = true;
            _cabeceraGuardadaFisicamente = false;
            // The risk check runs against the new header's customer before the bound properties
            // are updated.
            ComprobarRiesgoDelCliente(_cabeceraActual.CodCliente);

            // Header values are copied into the bound properties. Fields the header doesn't carry,
            // such as Poblacion and the rectification, retention and account fields, are reset
            // explicitly so they do not keep the previous document's values.
            CodCliente = _cabeceraActual.CodCliente;
            NombreCliente = _cabeceraActual.NombreCliente;
            NumeroDocumento = numero.ToString(CultureInfo.InvariantCulture);
            Fecha = fecha;
            Seccion = seccion;
            CodAlmacen = _cabeceraActual.CodAlmacen;
            CodRepresentante = _cabeceraActual.CodRepresentante;
            DescuentoEnLinea = _cabeceraActual.DescuentoEnLinea;
            DescuentoComercial = _cabeceraActual.DescuentoComercial;
            DescuentoPP = _cabeceraActual.DescuentoPP;
            CodFormaPago = _cabeceraActual.CodFormaPago;
            CodTipoPago = _cabeceraActual.CodTipoPago;
            CodMoneda = _cabeceraActual.CodMoneda;
            CodIva = _cabeceraActual.CodIva;
            CodPais = _cabeceraActual.CodPais;
            CodAgenciaTransporte = _cabeceraActual.CodAgenciaTransporte;
            Direccion = _cabeceraActual.Direccion;
            CodPostal = _cabeceraActual.CodPostal;
            Provincia = _cabeceraActual.Provincia;
            Poblacion = string.Empty;
            CodDireccion = _cabeceraActual.CodDireccion;
            CodDireccionEnvio = _cabeceraActual.CodDireccionEnvio;
            Destinatario = _cabeceraActual.Destinatario;
            TipoTarifa = _cabeceraActual.TipoTarifa;
            TotalDocumento = _cabeceraActual.Total;
            Comunitario = _cabeceraActual.Comunitario;
            SujetoPasivo = _cabeceraActual.SujetoPasivo;
            RetencionGarantia = false;
            PorcentajeRetencionGarantia = string.Empty;
            Rectificativa = false;
            DocRelacionadoEC = string.Empty;
            DescripcionOperacion = string.Empty;
            CliProRelacionadoEC = string.Empty;
            FechaFacturaRelacionadoEC = string.Empty;
            Observaciones = string.Empty;
            FechaFactura = string.Empty;
            NumFactura = string.Empty;
            ACuenta = string.Empty;
            AsientoAC = string.Empty;
            FechaAC = string.Empty;
            LineaSeleccionada = null;
            EditandoLineaPendiente = false;

            LimpiarDetalleLineaParaNuevaEntrada();
            // The line's warehouse defaults to the document's warehouse, which was just set from
            // the runtime default.
            LineaCodAlmacen = CodAlmacen;
            LineaSeleccionada = null;
            // The change notification is raised directly, whether or not the assignment above
            // changed the value.
            OnPropertyChanged(nameof(LineaSeleccionada));

            // Addresses, contacts and the transport agency are loaded only after CodCliente and
            // the agency code hold the new values.
            CargarDireccionesYContactos();
            CargarAgencia();

            IsEnEdicion = true;
            // DetalleSoloLectura is notified along with IsEnEdicion, because both change when edit
            // mode starts.
            OnPropertyChanged(nameof(IsEnEdicion));
            OnPropertyChanged(nameof(DetalleSoloLectura));
            AvisarDeLosRecuadrosSinSitio();
            // A blank final line is added so the user can start typing straight away. Lineas is
            // then notified for the grid.
            NuevaLineaFinal();
            OnPropertyChanged(nameof(Lineas));

            ArticuloAviso = $"Nuevo documento preparado. Cliente={CodCliente}, Sección={Seccion}, Número={NumeroDocumento}. Linea nueva preparada.";
            ArticuloAvisoColor = "#008000";
            // The event fires last, once the header, the bound properties and the blank line are
            // all in place.
            DocumentoNuevoPreparado?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes the stock snapshot of a line when it becomes the current one. Nothing happens
        /// while a line is being accepted.
        /// </summary>
        private void ApuntarLoQueHabiaEnLaLinea(DocumentoLinea linea)
        {
            if (_aceptandoLinea)
            {
                return;
            }

            // Returning to the line already being edited keeps its snapshot from before the edit.
            // A pending new line has no original, so its snapshot is reset to null.
            if (EditandoLineaPendiente && linea.NumLinea == _numLineaPendienteOriginal)
            {
                // Vuelta a la misma línea que se estaba editando: se conserva su snapshot,
                // salvo si es una línea nueva, que no tiene original que guardar.
                if (_lineaPendienteEsNueva)
                {
                    CapturarSnapshotStockLinea(null);
                }

                return;
            }

            // Any other line replaces the snapshot with its own current state.
            CapturarSnapshotStockLinea(linea);
        }

        private void PermitirCorregirSeleccionDeLaRejilla()
        {
            // Permite corregir la selección de la rejilla hasta que la aplicación quede
            // ociosa.
            _permitirCorregirSeleccionEspuria = true;
            // The flag is reset at ApplicationIdle priority, so it lasts until all UI work already
            // queued, such as grid selection events, has been handled.
            Dispatcher.UIThread.Post(
                () => _permitirCorregirSeleccionEspuria = false,
                DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Only the first change of a pending edit records whether the line is new, its original
        /// number and its snapshot, so later edits never overwrite the state from before the edit.
        /// Changes made while a line is being loaded, outside edit mode or with no selection are
        /// ignored.
        /// </summary>
        private void MarcarLineaPendientePorCambio(bool esNueva = false)
        {
            if (_cargandoLinea || !IsEnEdicion || LineaSeleccionada == null)
            {
                return;
            }

            if (!EditandoLineaPendiente)
            {
                _lineaPendienteEsNueva = esNueva;
                _numLineaPendienteOriginal = LineaSeleccionada.NumLinea;
                CapturarSnapshotStockLinea(LineaSeleccionada);
            }

            EditandoLineaPendiente = true;
        }

        private bool PuedeModificarDetalleLinea()
        {
            // The same three conditions as the guard in MarcarLineaPendientePorCambio: no
            // programmatic loading, edit mode, and a selected line.
            return !_cargandoLinea && IsEnEdicion && LineaSeleccionada != null;
        }

        public void SeleccionarDireccionComercial(DireccionDocumento direccion)
        {
            // Every field of the commercial address overwrites the header properties, country
            // included.
            CodDireccion = direccion.CodDireccion;
            Destinatario = direccion.Destinatario;
            Direccion = direccion.Direccion;
            CodPostal = direccion.CodPostal;
            Provincia = direccion.Provincia;
            Poblacion = direccion.Poblacion;
            CodPais = direccion.CodPais;
        }

        public void SeleccionarDireccionEnvio(DireccionDocumento direccion)
        {
            // Only the shipping selection property is set here; the header address fields are left
            // unchanged.
            DireccionEnvioSeleccionada = direccion;
        }

        public void MoverLineaArriba()
        {
            // -1 moves the line one position toward the start of the list.
            MoverLineaSeleccionada(-1);
        }

        public void MoverLineaAbajo()
        {
            // +1 moves the line one position toward the end of the list.
            MoverLineaSeleccionada(1);
        }

        private void MoverLineaSeleccionada(int direccion)
        {
            if (!IsEnEdicion)
            {
                ArticuloAviso = "Para mover líneas primero debes entrar en modo edición.";
                ArticuloAvisoColor = "#C00000";
                return;
            }

            if (LineaSeleccionada == null)
            {
                ArticuloAviso = "Selecciona una línea antes de moverla.";
                ArticuloAvisoColor = "#C00000";
                return;
            }

            // La línea nueva en blanco pendiente no se mueve: si es la seleccionada no se
            // hace nada, y si no, se quita antes de mover para no guardarla.
            DocumentoLinea? lineaPendiente = _lineaPendienteEsNueva
                ? Lineas.LastOrDefault(l => l.NumLinea == _numLineaPendienteOriginal && EsLineaVacia(l))
                : null;
            // The last blank line matching the pending new line's number is dropped before the
            // move. The lines are then renumbered and the pending state is fully reset, so it does
            // not point at a removed row.
            if (lineaPendiente != null)
            {
                if (ReferenceEquals(lineaPendiente, LineaSeleccionada))
                {
                    return;
                }

                Lineas.Remove(lineaPendiente);
                RecalcularNumerosLinea();
                EditandoLineaPendiente = false;
                _lineaPendienteEsNueva = false;
                _numLineaPendienteOriginal = 0;
                _permitirCorregirSeleccionEspuria = false;
            }

            // IndexOf looks for the selected object in the list, so the lookup can fail if the
            // list was rebuilt.
            int indexOriginal = Lineas.IndexOf(LineaSeleccionada);
            if (indexOriginal < 0)
            {
                ArticuloAviso = "No se ha encontrado la línea seleccionada en la lista.";
                ArticuloAvisoColor = "#C00000";
                return;
            }

            // A move past either end does nothing and shows no message: the first line moved up
            // gives index -1, which returns here.
            int nuevoIndex = indexOriginal + direccion;
            if (nuevoIndex < 0 || nuevoIndex >= Lineas.Count)
            {
                return;
            }

            DocumentoLinea lineaMovida = LineaSeleccionada;
            Lineas.Move(indexOriginal, nuevoIndex);
            // Lines are renumbered in memory right after the move, so each NumLinea matches its
            // new position before saving.
            RenumerarLineasEnMemoria();
            LineaSeleccionada = lineaMovida;
            OnPropertyChanged(nameof(Lineas));

            // El orden se guarda siempre, no solo al salir del modo edición, junto con el
            // total bruto del documento.
            try
            {
                if (_cabeceraActual != null)
                {
                    // All lines are saved in their new order, then the gross document total. This
                    // needs an open header; without one, only the in-memory order changes.
                    _repository.GuardarLineas(Config, _cabeceraActual, Lineas.ToList());
                    PersistirTotalDocumentoBruto();

                    // Se vuelven a leer las líneas guardadas y se selecciona la movida: por
                    // su nuevo número de línea o, si no, por artículo y descripción.
                    CargarLineas(_cabeceraActual);
                    DocumentoLinea? lineaTraslado = Lineas.FirstOrDefault(l => l.NumLinea == nuevoIndex + 1)
                        ?? Lineas.FirstOrDefault(l =>
                            string.Equals(l.CodArticulo, lineaMovida.CodArticulo, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(l.Descripcion, lineaMovida.Descripcion, StringComparison.OrdinalIgnoreCase));
                    LineaSeleccionada = lineaTraslado ?? Lineas.ElementAtOrDefault(nuevoIndex);
                    OnPropertyChanged(nameof(Lineas));
                }

                ArticuloAviso = direccion < 0 ? "Línea subida correctamente." : "Línea bajada correctamente.";
                ArticuloAvisoColor = "#008000";
            }
            catch (Exception ex)
            {
                // The error shows in the article message, but the in-memory move has already
                // happened.
                ArticuloAviso = "Error moviendo línea: " + ex.Message;
                ArticuloAvisoColor = "#C00000";
            }
        }

        private void AplicarArticuloLinea(string codArticulo)
        {
            if (!IsEnEdicion || LineaSeleccionada == null || string.IsNullOrWhiteSpace(codArticulo))
            {
                return;
            }

            // The article is read with the document's customer and tariff type, which the
            // repository uses for the price and for OrigenPrecio.
            DocumentoArticuloLineaInfo? articulo = _repository.ObtenerArticuloParaLinea(codArticulo, CodCliente, TipoTarifa);
            if (articulo == null)
            {
                // Only the message is set here; the message colour stays whatever it was.
                ArticuloAviso = "Artículo no encontrado: " + codArticulo;
                return;
            }

            try
            {
                // While this flag is set, MarcarLineaPendientePorCambio and
                // PuedeModificarDetalleLinea treat field changes as loading rather than user
                // edits. The finally block clears it even when a step throws.
                _cargandoLinea = true;
                LineaCodArticulo = articulo.CodArticulo;
                LineaDescripcion = articulo.Descripcion;
                LineaCodIva = articulo.CodIva;
                // The IVA description field receives the article's IVA code.
                LineaDescripcionIva = articulo.CodIva;
                LineaIva = articulo.Iva;
                LineaPrecio = NormalizarPrecioVisible(articulo.Precio);
                PrepararPreciosTarifaLinea(articulo);
                LineaCodTalla = string.Empty;
                LineaCodColor = string.Empty;
                ActualizarVisibilidadLote();

                // La comisión de la línea según ReglasComisionYMargen: si difiere de la del
                // artículo se usa la calculada; si no, la del artículo cuando la tiene.
                decimal comisionDelArticulo = ParseDecimalLinea(articulo.Comision);
                // The representative's commission (first tuple item) goes into the rule. A result
                // different from the article's commission wins; otherwise the article's own text
                // is kept when present.
                decimal comisionDeLaLinea = ReglasComisionYMargen.PorcentajeDeLaLinea(comisionDelArticulo, ComisionDelRepresentanteActual().Item1);
                if (comisionDeLaLinea != comisionDelArticulo)
                {
                    // The "0.####" format keeps up to four decimals and drops trailing zeros, so
                    // 2.50 shows as 2.5 with the culture's decimal separator.
                    LineaComision = comisionDeLaLinea.ToString("0.####", CultureInfo.CurrentCulture);
                }
                else if (!string.IsNullOrWhiteSpace(articulo.Comision))
                {
                    LineaComision = articulo.Comision;
                }

                // Si el artículo trae su propio centro de coste, se usa.
                if (!string.IsNullOrWhiteSpace(articulo.CodCentroCoste))
                {
                    LineaCodCentroCoste = articulo.CodCentroCoste;
                }

                // Stock is read for the line's warehouse, which may differ from the document's.
                LineaStock = ObtenerStockArticuloDesdeAccess(articulo.CodArticulo, LineaCodAlmacen);
                ArticuloAviso = articulo.OrigenPrecio;
                ArticuloAvisoColor = "#000000";

                // En un documento de proveedor, si el artículo tiene coste para el proveedor
                // del documento, ese es el precio de la línea.
                if (ContextoEsProveedor)
                {
                    // In supplier context, CodCliente is passed as the supplier code. A stored
                    // cost replaces the tariff price and the message.
                    decimal? costeProveedor = AccessArticuloProveedoresRepository.CosteDe(articulo.CodArticulo, CodCliente);
                    if (costeProveedor.HasValue)
                    {
                        decimal coste = costeProveedor.GetValueOrDefault();
                        LineaPrecio = NormalizarPrecioVisible(coste.ToString(CultureInfo.CurrentCulture));
                        ArticuloAviso = LanguageService.T("Articulos.Proveedores.CosteDeEsteProveedor");
                    }
                }
            }
            finally
            {
                _cargandoLinea = false;
            }

            // Once loading has finished, the line total is recalculated and the edited values are
            // pushed into the selected line.
            RecalcularTotalLinea();
            ActualizarLineaSeleccionada();
        }

        public bool ShiftPulsadoParaDescripcionAmpliada { get; set; }
    }
}
