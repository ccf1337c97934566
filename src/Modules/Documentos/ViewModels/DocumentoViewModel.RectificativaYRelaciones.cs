/*
 * Fills the parts of the document editor that depend on how the open document relates to other
 * documents: the origin lines under an invoice, the header band for corrective and corrected
 * invoices, and a tree of related documents. CargarLineasOrigenFactura clears LineasOrigenFactura
 * and refreshes the band. It then either lists the lines of the delivery notes that produced the
 * invoice, or, for a corrective invoice, hands off to CargarLineasDeLaFacturaRectificada.
 * ConstruirArbolRelaciones builds a RelacionDocumentoNodo tree rooted at the open document,
 * following invoices, delivery notes, orders, quotations, accounting entries and receipts. Most
 * repository failures are swallowed, which leaves a branch empty instead of raising.
 */
using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

// Comportamiento compartido por los documentos de venta/compra (facturas, albaranes,
// pedidos y presupuestos).
public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// The order matters: the list is cleared and the band refreshed before the invoice check, so
    /// every exit path, including the early non-invoice return, leaves no stale rows or band from
    /// the previous document.
    /// </summary>
    private void CargarLineasOrigenFactura(DocumentoCabecera? cabecera)
    {
        LineasOrigenFactura.Clear();
        RefrescarBandaRectificativa(cabecera);
        // This runs for every document type because it comes before the invoice check; a null
        // header passes an empty client code.
        ComprobarRiesgoDelCliente(cabecera?.CodCliente ?? string.Empty);
        // For a document that is not an invoice, only MostrarOrigenFactura is raised here;
        // MostrarAvisoOrigenFactura is not.
        if (!EsFacturaDeCualquierTipo) { AvisoOrigenFactura = string.Empty; OnPropertyChanged(nameof(MostrarOrigenFactura)); return; }

        try
        {
            // Una factura rectificativa se resuelve aparte, con las líneas de la factura que anula.
            if (EsRectificativaCargada(cabecera!))
            {
                // Returning here skips the notifications at the end of this method, so the called
                // method raises them itself on each of its exits. If it throws instead, the catch
                // below sets the notice and the notifications still run.
                CargarLineasDeLaFacturaRectificada(cabecera!);
                return;
            }

            string? nota;
            // The repository sets nota to a reason text, which is appended to the warning when no
            // delivery note is found.
            var albaranes = _repository.ObtenerAlbaranesOrigenDeFactura(cabecera!, ContextoEsProveedor, out nota);
            if (albaranes.Count == 0)
            {
                // Aviso detallado: el repositorio explica el porqué.
                AvisoOrigenFactura = $"No se ha encontrado ningún albarán de origen para esta factura (buscando el número de factura {cabecera!.Numero}). {nota}";
            }
            else
            {
                // Tells apart two cases: finding delivery notes that are all empty, and finding no
                // delivery notes at all. Each case gets its own notice.
                bool hayAlgunaLinea = false;
                foreach (var albaran in albaranes)
                {
                    var lineasAlbaran = _repository.ObtenerLineas(
                        ContextoEsProveedor ? DocumentoConfig.AlbaranProveedor : DocumentoConfig.AlbaranCliente,
                        albaran);
                    if (lineasAlbaran.Count > 0) hayAlgunaLinea = true;

                    // Reset for each delivery note, so only the first row of each group carries
                    // its number.
                    bool primeraDeEste = true;
                    foreach (var l in lineasAlbaran)
                    {
                        LineasOrigenFactura.Add(new FacturaOrigenLineaVisual
                        {
                            // El nº de albarán solo en la primera línea de cada grupo:
                            // así la tabla se lee como varios bloques y no repite un
                            // número en cada fila.
                            NumAlbaran = primeraDeEste ? albaran.Numero.ToString(CultureInfo.InvariantCulture) : string.Empty,
                            CodArticulo = l.CodArticulo,
                            Descripcion = l.Descripcion,
                            Cantidad = l.Cantidad,
                            Precio = l.Precio,
                            Total = l.Total,
                        });
                        primeraDeEste = false;
                    }
                }
                // For example, two delivery notes found with no lines between them give the notice
                // "Se han encontrado 2 albarán(es)…", and the table stays empty.
                AvisoOrigenFactura = hayAlgunaLinea
                    ? string.Empty
                    : $"Se han encontrado {albaranes.Count} albarán(es) de origen para esta factura, pero ninguno tiene líneas guardadas.";
            }
        }
        catch (Exception ex)
        {
            // Rows added before the failure stay in LineasOrigenFactura, because the catch does
            // not clear the list.
            AvisoOrigenFactura = "No se ha podido comprobar el origen de esta factura: " + ex.Message;
        }

        // Avisa a la vista de que el bloque de origen ha cambiado.
        OnPropertyChanged(nameof(MostrarOrigenFactura));
        OnPropertyChanged(nameof(MostrarAvisoOrigenFactura));
    }

    /// <summary>
    /// The setter also raises the three flags derived from the text. It returns early when the text
    /// is unchanged, so _bandaEsAviso must already hold its new value when the text is assigned.
    /// </summary>
    public string? BandaRectificativa
    {
        get => _bandaRectificativa;
        private set
        {
            if (_bandaRectificativa == value) return;
            _bandaRectificativa = value;
            OnPropertyChanged(nameof(BandaRectificativa));
            OnPropertyChanged(nameof(MostrarBandaRectificativa));
            OnPropertyChanged(nameof(BandaRectificativaEsAviso));
            OnPropertyChanged(nameof(MostrarBandaEsUnaRectificativa));
        }
    }

    public bool MostrarBandaRectificativa => !string.IsNullOrEmpty(BandaRectificativa);

    /// <summary>
    /// This flag and BandaRectificativaEsAviso never both hold. The first picks the corrective
    /// style, the second the warning style of a corrected invoice.
    /// </summary>
    public bool MostrarBandaEsUnaRectificativa => MostrarBandaRectificativa && !BandaRectificativaEsAviso;
    public bool BandaRectificativaEsAviso => _bandaEsAviso && MostrarBandaRectificativa;

    // Banda de la cabecera: indica si la factura es una rectificativa o si ha sido rectificada.
    private void RefrescarBandaRectificativa(DocumentoCabecera? cabecera)
    {
        // Reset first, so a band left from a previous document cannot keep the warning style.
        _bandaEsAviso = false;
        if (cabecera == null || !EsFacturaDeCualquierTipo) { BandaRectificativa = ""; return; }

        // A loaded corrective shows which invoice it corrects and never checks for correctives of
        // itself.
        if (EsRectificativaCargada(cabecera))
        {
            _bandaEsAviso = false;
            BandaRectificativa = string.Format(CultureInfo.CurrentCulture,
                "↩  FACTURA RECTIFICATIVA  ·  rectifica a la factura nº {0}",
                cabecera.DocRelacionadoEC!.Trim());
            return;
        }

        try
        {
            // Looks up the correctives that point at this invoice. The invoice number is passed as
            // invariant text.
            var padres = _repository.ObtenerRectificativasDeFactura(cabecera.CodCliente,
                cabecera.Numero.ToString(CultureInfo.InvariantCulture), cabecera.Seccion, ContextoEsProveedor);
            if (padres.Count == 0) { BandaRectificativa = ""; return; }

            _bandaEsAviso = true;
            string nums = string.Join(", ", padres.Select(r => "nº " + r.Numero));
            // The date is added only when exactly one corrective exists and it has a date.
            string fecha = padres.Count == 1 && padres[0].Fecha != null
                ? " de " + padres[0].Fecha!.Value.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) : "";
            // With correctives 15 and 18, for example, the band reads "por 2 rectificativas: nº
            // 15, nº 18", with no date.
            BandaRectificativa = padres.Count == 1
                ? string.Format(CultureInfo.CurrentCulture, "⚠  FACTURA RECTIFICADA  ·  por la rectificativa {0}{1}", nums, fecha)
                : string.Format(CultureInfo.CurrentCulture, "⚠  FACTURA RECTIFICADA  ·  por {0} rectificativas: {1}", padres.Count, nums);
        }
        catch (Exception) { BandaRectificativa = ""; }      // el aviso nunca tumba la ventana
    }

    // Es rectificativa y trae la factura que rectifica.
    private static bool EsRectificativaCargada(DocumentoCabecera cabecera)
        => cabecera.Rectificativa && !string.IsNullOrWhiteSpace(cabecera.DocRelacionadoEC);

    // Muestra en negativo las líneas de los albaranes de la factura anulada, solo si la
    // rectificativa la anula entera: una rectificación parcial rectifica un importe, no
    // unidades concretas.
    private void CargarLineasDeLaFacturaRectificada(DocumentoCabecera rectificativa)
    {
        // The cancelled invoice's number comes from DocRelacionadoEC. For a corrective,
        // EsRectificativaCargada has already checked that it is not blank.
        string numAnulada = (rectificativa.DocRelacionadoEC ?? "").Trim();
        // The third party is CliProRelacionadoEC when it is filled in, and otherwise the
        // corrective's own client.
        string codTercero = string.IsNullOrWhiteSpace(rectificativa.CliProRelacionadoEC)
            ? rectificativa.CodCliente : rectificativa.CliProRelacionadoEC.Trim();
        decimal totalRectificativa = ParseDecimalSeguro(rectificativa.Total);
        // El total de la anulada, para saber si esta factura la anula entera o solo en parte.
        // Si la anulada no se puede leer, el total se queda en 0.
        decimal totalAnulada = 0m;
        try { totalAnulada = _repository.LeerFacturaRectificable(codTercero, numAnulada, rectificativa.Seccion).Total; }
        catch (Exception) { }

        // Whether the correction counts as whole is decided by
        // LineasDeLaRectificativa.AnulaLaFacturaEntera from the two totals alone.
        if (!global::SolvaDor.Modules.Impresos.Engine.LineasDeLaRectificativa.AnulaLaFacturaEntera(totalRectificativa, totalAnulada))
        {
            // Math.Abs shows both amounts unsigned. A -40 corrective against a 100 invoice, for
            // example, reads "40,00 € de los 100,00 €" under a Spanish culture.
            AvisoOrigenFactura = string.Format(CultureInfo.CurrentCulture,
                "Esta rectificativa NO anula la factura nº {0} entera: rectifica {1:N2} € de los {2:N2} € que sumaba. Por eso no se enseñan aquí las líneas del albarán en negativo — una rectificación parcial rectifica un importe, no unidades concretas, y pintarlas todas diría que se ha devuelto todo.",
                numAnulada, Math.Abs(totalRectificativa), Math.Abs(totalAnulada));
            OnPropertyChanged(nameof(MostrarOrigenFactura));
            OnPropertyChanged(nameof(MostrarAvisoOrigenFactura));
            return;
        }

        // Builds a minimal header with only client, section and number, which is all the origin
        // lookup receives. A number that is not numeric becomes 0.
        var anuladaCabecera = new DocumentoCabecera
        {
            CodCliente = codTercero,
            Seccion = rectificativa.Seccion,
            Numero = int.TryParse(numAnulada, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0,
        };
        // This call is not guarded here. An exception reaches the catch in
        // CargarLineasOrigenFactura, which shows it as a notice.
        var albaranes = _repository.ObtenerAlbaranesOrigenDeFactura(anuladaCabecera, ContextoEsProveedor, out string? nota);

        if (albaranes.Count == 0)
        {
            AvisoOrigenFactura = string.Format(CultureInfo.CurrentCulture,
                "Esta factura rectificativa anula la factura nº {0} por completo, pero esa factura no viene de ningún albarán (es una factura directa), así que no hay líneas que enseñar en negativo. {1}",
                numAnulada, nota);
            OnPropertyChanged(nameof(MostrarOrigenFactura));
            OnPropertyChanged(nameof(MostrarAvisoOrigenFactura));
            return;
        }

        // Counts rows across all delivery notes, so the "no lines" notice appears only when every
        // note is empty.
        int totalLineas = 0;
        foreach (var albaran in albaranes)
        {
            var lineas = _repository.ObtenerLineas(
                ContextoEsProveedor ? DocumentoConfig.AlbaranProveedor : DocumentoConfig.AlbaranCliente, albaran);
            bool primeraDeEste = true;
            foreach (var l in lineas)
            {
                LineasOrigenFactura.Add(new FacturaOrigenLineaVisual
                {
                    NumAlbaran = primeraDeEste ? albaran.Numero.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    CodArticulo = l.CodArticulo,
                    Descripcion = l.Descripcion,
                    Cantidad = EnNegativo(l.Cantidad),
                    Precio = l.Precio,
                    Total = EnNegativo(l.Total),
                });
                primeraDeEste = false;
                totalLineas++;
            }
        }

        // An empty notice hides the warning and leaves only the negated rows.
        AvisoOrigenFactura = totalLineas > 0 ? string.Empty :
            string.Format(CultureInfo.CurrentCulture,
                "Esta factura rectificativa anula la factura nº {0} por completo, pero su albarán o albaranes no tienen líneas guardadas.",
                numAnulada);
        OnPropertyChanged(nameof(MostrarOrigenFactura));
        OnPropertyChanged(nameof(MostrarAvisoOrigenFactura));
    }

    // Cambia el signo de un texto de importe. Si no se entiende o vale cero, se devuelve
    // el texto tal cual entró.
    private static string EnNegativo(string? valor)
    {
        string t = (valor ?? "").Trim();
        // Blank input is returned as an empty string, not as zero.
        if (t.Length == 0) return t;
        // A plain dot-decimal number without group separators is tried first, then the current
        // culture, then the invariant culture. So "12.5" reads as 12.5 under a Spanish locale, and
        // "12,5" still reads as 12.5 there through the current culture.
        if (!decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            && !decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out n)
            && !decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out n))
            return t;
        // Zero is returned exactly as typed.
        if (n == 0m) return t;
        // The result has no group separators and at most four decimals. Under es-ES, for example,
        // "1.234,50" fails the invariant parse, reads as 1234.50 through the current culture, and
        // becomes "-1234,5".
        return (-n).ToString("0.####", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Here it reads the corrective's total, which AnulaLaFacturaEntera then compares with the
    /// cancelled invoice's total.
    /// </summary>
    private static decimal ParseDecimalSeguro(string? valor)
    {
        string t = (valor ?? "").Trim();
        if (t.Length == 0) return 0m;
        // Same order as EnNegativo: plain dot-decimal first, then current culture, then invariant.
        // Empty or unreadable text counts as 0, so a corrective with an unreadable total is
        // treated as a zero-amount rectification.
        if (decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return n;
        if (decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out n)) return n;
        if (decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out n)) return n;
        return 0m;
    }

    /// <summary>
    /// Returns null when no header is loaded. The root type is chosen by checking invoice, then
    /// delivery note, then order, and anything else is shown as a quotation.
    /// </summary>
    public RelacionDocumentoNodo? ConstruirArbolRelaciones()
    {
        var cabecera = _cabeceraActual;
        if (cabecera == null) return null;

        // The four configurations are chosen once from the customer or supplier context, so every
        // node in the tree belongs to the same side.
        bool esProveedor = ContextoEsProveedor;
        var cAlb = esProveedor ? DocumentoConfig.AlbaranProveedor : DocumentoConfig.AlbaranCliente;
        var cPed = esProveedor ? DocumentoConfig.PedidoProveedor : DocumentoConfig.PedidoCliente;
        var cFac = esProveedor ? DocumentoConfig.FacturaProveedor : DocumentoConfig.FacturaCliente;
        var cPre = esProveedor ? DocumentoConfig.PresupuestoProveedor : DocumentoConfig.PresupuestoCliente;

        if (EsFacturaDeCualquierTipo)
        {
            var root = new RelacionDocumentoNodo
            {
                Tipo = LanguageService.T("Docs.Type.Factura"),
                Numero = NumeroDocumento,
                Fecha = Fecha,
                CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(cFac),
                Seccion = cabecera.Seccion,
                CodTercero = cabecera.CodCliente,
                NombreTercero = cabecera.NombreCliente,
            };
            try
            {
                // Each origin delivery note brings its own orders, quotations and converted
                // invoice as a subtree.
                var albaranes = _repository.ObtenerAlbaranesOrigenDeFactura(cabecera, esProveedor);
                foreach (var alb in albaranes)
                    root.Hijos.Add(ConstruirNodoRelacionAlbaran(cAlb, cPed, cFac, cPre, alb));
            }
            catch (Exception) { }

            // Substitution children are added before the accounting entry and receipts, so they
            // appear first under the invoice.
            AgregarHijosDeLaSustitucion(root);

            // Asientos y recibos de la factura abierta en el editor.
            AgregarHijosContablesYCobro(root, esProveedor, cabecera.CodCliente, NumeroDocumento, cabecera.Seccion);
            return root;
        }

        if (EsAlbaranDeCualquierTipo)
        {
            // The open delivery note is the root and is built with the view model's own Config,
            // not cAlb.
            return ConstruirNodoRelacionAlbaran(Config, cPed, cFac, cPre, cabecera);
        }

        if (EsPedidoDeCualquierTipo)
        {
            // The order node already carries its origin quotation. The delivery notes served from
            // it are added after it.
            var pedNodo = ConstruirNodoRelacionPedido(cPed, cPre, cabecera);
            try
            {
                // Destination delivery notes use ConstruirNodoRelacionAlbaranDestino, which omits
                // the order branch.
                var albsDestino = _repository.ObtenerAlbaranesDestinoDePedido(cAlb, cabecera.CodCliente, cabecera);
                foreach (var alb in albsDestino)
                    pedNodo.Hijos.Add(ConstruirNodoRelacionAlbaranDestino(cAlb, cFac, alb));
            }
            catch (Exception) { }
            return pedNodo;
        }

        // The fallback has no children, so a quotation's tree is a single node.
        return new RelacionDocumentoNodo
        {
            Tipo = LanguageService.T("Docs.Type.Presupuesto"),
            Numero = NumeroDocumento,
            Fecha = Fecha,
            CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(cPre),
            Seccion = cabecera.Seccion,
            CodTercero = cabecera.CodCliente,
            NombreTercero = cabecera.NombreCliente,
        };
    }

    /// <summary>
    /// Cuelga del nodo de la factura la factura con la que se sustituye este documento y
    /// las que él sustituye.
    /// </summary>
    private void AgregarHijosDeLaSustitucion(RelacionDocumentoNodo raiz)
    {
        try
        {
            var documento = NumeroOficialCrudo;
            // With no official number there is nothing to match, and no substitution children are
            // added.
            if (documento.Length == 0) return;
            var repo = new global::SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessSustitucionesRepository();

            // La factura con que se sustituye este ticket.
            var sustituta = repo.SustitutaDeTicket(documento);
            // An empty result means no invoice replaces this document.
            if (sustituta.Length > 0)
            {
                raiz.Hijos.Add(new RelacionDocumentoNodo
                {
                    Tipo = LanguageService.T("Docs.Type.Factura"),
                    Numero = sustituta,
                    Aviso = LanguageService.T("Docs.Relaciones.SustituidoPorEstaFactura"),
                });
            }

            // Each document this one replaces becomes a child. A missing date is shown as an empty
            // string.
            foreach (var (numero, fecha) in repo.SustituidasPor(documento))
            {
                raiz.Hijos.Add(new RelacionDocumentoNodo
                {
                    Tipo = LanguageService.T("Docs.Type.Factura"),
                    Numero = numero,
                    Fecha = fecha?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? "",
                    Aviso = LanguageService.T("Docs.Relaciones.TicketQueSustituye"),
                });
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Cuelga del nodo de la factura su asiento contable y sus recibos de cobro o pago.
    /// </summary>
    private void AgregarHijosContablesYCobro(RelacionDocumentoNodo nodoFactura,
        bool esProveedor, string codTercero, string numFactura, string seccion)
    {
        // Asiento contable de la factura.
        try
        {
            // The entry and the receipts sit in separate try blocks, so a failure reading one
            // still lets the other load.
            var (existe, numCon, fecha) = _repository.ObtenerEstadoContableFactura(
                codTercero, numFactura, seccion, esProveedor);
            // An entry flagged as existing but with a blank number adds no node.
            if (existe && !string.IsNullOrWhiteSpace(numCon))
                nodoFactura.Hijos.Add(new RelacionDocumentoNodo
                {
                    Tipo = LanguageService.T("Docs.Type.Asiento"), Numero = numCon, Fecha = fecha,
                });
        }
        catch (Exception) { }

        try
        {
            // The same invoice number is used as both the lower and upper bound, which narrows the
            // search to one invoice within the given third party and section.
            var filtroRec = new EfectosFiltro
            {
                CodTercero = codTercero, Seccion = seccion,
                // Acota a los recibos de esta factura.
                NumFacturaDesde = numFactura, NumFacturaHasta = numFactura,
                EstadoCobroPago = 2,
                EstadoImpresion = 2,
            };
            foreach (var rec in new AccessReciboRepository().Buscar(!esProveedor, filtroRec))
            {
                nodoFactura.Hijos.Add(new RelacionDocumentoNodo
                {
                    Tipo = LanguageService.T("Docs.Type.Recibo"),
                    Numero = rec.NumRecibo.ToString(CultureInfo.InvariantCulture),
                    Fecha = rec.FechaVencimiento?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? string.Empty,
                    // "Contabilizado" en BD significa que el recibo YA ESTÁ COBRADO/PAGADO.
                    Estado = esProveedor
                        ? (rec.Contabilizado ? LanguageService.T("Docs.Relaciones.Pagado") : LanguageService.T("Docs.Relaciones.PendientePago"))
                        : (rec.Contabilizado ? LanguageService.T("Docs.Relaciones.Cobrado") : LanguageService.T("Docs.Relaciones.PendienteCobro")),
                    ColorEstado = rec.Contabilizado ? "#16A34A" : "#6B7280",
                });
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds a delivery note node with the orders that fed its lines and the invoice it was turned
    /// into, each invoice with its own entry and receipts.
    /// </summary>
    private RelacionDocumentoNodo ConstruirNodoRelacionAlbaran(
        DocumentoConfig configAlbaran, DocumentoConfig configPedido,
        DocumentoConfig configFactura, DocumentoConfig configPresupuesto,
        DocumentoCabecera albaran)
    {
        var alb = new RelacionDocumentoNodo
        {
            Tipo = LanguageService.T("Docs.Type.Albaran"),
            Numero = albaran.Numero.ToString(CultureInfo.InvariantCulture),
            Fecha = albaran.Fecha,
            CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configAlbaran),
            Seccion = albaran.Seccion,
            CodTercero = albaran.CodCliente,
            NombreTercero = albaran.NombreCliente,
        };

        // Cuelga del albarán los pedidos de los que viene.
        try
        {
            var lineasAlbaran = _repository.ObtenerLineas(configAlbaran, albaran);
            // Origin orders are found from the delivery note's lines, so a note without lines gets
            // no order children.
            var pedidos = _repository.ObtenerPedidosOrigenDeAlbaran(configPedido, albaran.CodCliente, lineasAlbaran);
            foreach (var ped in pedidos)
                alb.Hijos.Add(ConstruirNodoRelacionPedido(configPedido, configPresupuesto, ped));
        }
        catch (Exception) { }

        // The invoice node comes only from the delivery note's NumFactura field. It is not looked
        // up as a document.
        if (!string.IsNullOrWhiteSpace(albaran.NumFactura))
        {
            var facNodo = new RelacionDocumentoNodo
            {
                Tipo = LanguageService.T("Docs.Type.Factura"),
                Numero = albaran.NumFactura,
                Fecha = albaran.FechaFactura,
                Aviso = LanguageService.T("Docs.Relaciones.ConvertidoEnFactura"),
                CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configFactura),
                Seccion = albaran.Seccion,
                CodTercero = albaran.CodCliente,
                NombreTercero = albaran.NombreCliente,
            };
            AgregarHijosContablesYCobro(facNodo, ContextoEsProveedor, albaran.CodCliente, albaran.NumFactura, albaran.Seccion);
            alb.Hijos.Add(facNodo);
        }
        return alb;
    }

    /// <summary>
    /// Builds the same node as ConstruirNodoRelacionAlbaran but without the order branch, for
    /// delivery notes reached from an order.
    /// </summary>
    private RelacionDocumentoNodo ConstruirNodoRelacionAlbaranDestino(
        DocumentoConfig configAlbaran, DocumentoConfig configFactura,
        DocumentoCabecera albaran)
    {
        var alb = new RelacionDocumentoNodo
        {
            Tipo = LanguageService.T("Docs.Type.Albaran"),
            Numero = albaran.Numero.ToString(CultureInfo.InvariantCulture),
            Fecha = albaran.Fecha,
            CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configAlbaran),
            Seccion = albaran.Seccion,
            CodTercero = albaran.CodCliente,
            NombreTercero = albaran.NombreCliente,
        };
        if (!string.IsNullOrWhiteSpace(albaran.NumFactura))
        {
            var facNodo = new RelacionDocumentoNodo
            {
                Tipo = LanguageService.T("Docs.Type.Factura"),
                Numero = albaran.NumFactura,
                Fecha = albaran.FechaFactura,
                Aviso = LanguageService.T("Docs.Relaciones.ConvertidoEnFactura"),
                CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configFactura),
                Seccion = albaran.Seccion,
                CodTercero = albaran.CodCliente,
                NombreTercero = albaran.NombreCliente,
            };
            AgregarHijosContablesYCobro(facNodo, ContextoEsProveedor, albaran.CodCliente, albaran.NumFactura, albaran.Seccion);
            alb.Hijos.Add(facNodo);
        }
        return alb;
    }

    private RelacionDocumentoNodo ConstruirNodoRelacionPedido(
        DocumentoConfig configPedido, DocumentoConfig configPresupuesto,
        DocumentoCabecera pedido)
    {
        // When the state cannot be read, the order is shown as Pendiente.
        EstadoServidoPedido estado = EstadoServidoPedido.Pendiente;
        try
        {
            estado = _repository.ObtenerEstadoServidoPedido(configPedido, pedido);
        }
        catch (Exception) { }
        var ped = new RelacionDocumentoNodo
        {
            Tipo = LanguageService.T("Docs.Type.Pedido"),
            Numero = pedido.Numero.ToString(CultureInfo.InvariantCulture),
            Fecha = pedido.Fecha,
        };
        // Any state other than the two mapped ones falls back to the Pendiente label and colour.
        ped.Estado = estado switch
        {
            EstadoServidoPedido.ServidoParcial => LanguageService.T("Docs.Relaciones.ServidoParcial"),
            EstadoServidoPedido.Servido => LanguageService.T("Docs.Relaciones.Servido"),
            _ => LanguageService.T("Docs.Relaciones.Pendiente"),
        };
        ped.ColorEstado = estado switch
        {
            EstadoServidoPedido.ServidoParcial => "#D97706",
            EstadoServidoPedido.Servido => "#16A34A",
            _ => "#6B7280",
        };
        ped.CodigoTipoDocumento = AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configPedido);
        ped.Seccion = pedido.Seccion;
        ped.CodTercero = pedido.CodCliente;
        ped.NombreTercero = pedido.NombreCliente;

        try
        {
            // The origin quotation is looked up by client and order number. Null, zero or a
            // negative number means there is none, and no child is added.
            int? presNum = _repository.BuscarNumeroPresupuestoOrigenEnVitacora(configPedido,
                pedido.CodCliente, pedido.Numero);
            if (presNum.HasValue && presNum.Value > 0)
            {
                ped.Hijos.Add(new RelacionDocumentoNodo
                {
                    Tipo = LanguageService.T("Docs.Type.Presupuesto"),
                    Numero = presNum.Value.ToString(CultureInfo.InvariantCulture),
                    Aviso = LanguageService.T("Docs.Relaciones.AvisoPresupuesto"),
                    CodigoTipoDocumento =
                        AccessVitacoraRepository.ObtenerCodigoTipoDocumento(configPresupuesto),
                    Seccion = pedido.Seccion,
                    CodTercero = pedido.CodCliente,
                    NombreTercero = pedido.NombreCliente,
                });
            }
        }
        catch (Exception) { }

        return ped;
    }

    private void CargarDireccionesYContactos()
    {
        DireccionesEnvio.Clear();
        foreach (var d in _repository.ObtenerDireccionesCliente(CodCliente))
            DireccionesEnvio.Add(d);
        // Prefers the shipping address code, then falls back to the main address code, and leaves
        // the selection null if neither matches.
        DireccionEnvioSeleccionada = DireccionesEnvio.FirstOrDefault(d => d.CodDireccion == CodDireccionEnvio)
            ?? DireccionesEnvio.FirstOrDefault(d => d.CodDireccion == CodDireccion);

        Contactos.Clear();
        foreach (var c in _repository.ObtenerContactosCliente(CodCliente))
            Contactos.Add(c);
        // Null when the stored contact code is not among the client's contacts.
        ContactoSeleccionado = Contactos.FirstOrDefault(c => c.CodContacto == CodContacto);
    }

    private void CargarAgencia()
    {
        // An agency that is not found clears all three fields to empty strings.
        var ag = _repository.ObtenerAgencia(CodAgenciaTransporte);
        DescripcionAgenciaTransporte = ag?.Descripcion ?? "";
        AgenciaTelefono = ag?.Telefono ?? "";
        AgenciaPersonaContacto = ag?.PersonaContacto ?? "";
    }
}
