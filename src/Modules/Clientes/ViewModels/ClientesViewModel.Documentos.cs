/*
 * Drives the documents panel of the customer screen: its estimates, orders, delivery notes and
 * invoices. Read-only flags derived from FiltroDocumentosCliente, the date range and
 * DocumentosClienteSeleccionados decide which action buttons the view shows, and the two notify
 * helpers raise change events for them whenever the selection or the filter moves. Each action
 * builds document headers from the selected summaries through CrearCabeceraDesde, calls
 * _documentoRepository, then reloads the list with CargarDocumentosCliente. That loader resolves
 * the customer code from an explicit argument, the stored context or CodigoCliente. It drops its
 * result if the context code changes while the query runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels;

public partial class ClientesViewModel : RegistroViewModelBase<Cliente>
{
    // ----------------------------------------------------------
    // Calculados de filtro
    // ----------------------------------------------------------

    public bool EsFiltroFacturasSinCobrar => FiltroDocumentosCliente == ClienteDocumentoFiltro.FacturasSinCobrar;

    /// <summary>
    /// True only when both bounds are set and span exactly 1 January to 31 December of the current
    /// year. Only the date parts are compared. For example, today in year Y with a range of Y-01-01
    /// to Y-12-31 gives true, while Y-01-01 to Y-12-30 gives false.
    /// </summary>
    public bool EsFiltroAnioActual =>
        DocumentosFechaDesde.HasValue
        && DocumentosFechaHasta.HasValue
        && DocumentosFechaDesde.Value.Year == DateTime.Today.Year
        && DocumentosFechaDesde.Value.Month == 1
        && DocumentosFechaDesde.Value.Day == 1
        && DocumentosFechaHasta.Value.Year == DateTime.Today.Year
        && DocumentosFechaHasta.Value.Month == 12
        && DocumentosFechaHasta.Value.Day == 31;

    /// <summary>
    /// Needs both bounds empty; a range with only one bound set is neither historic nor
    /// current-year.
    /// </summary>
    public bool EsFiltroHistorico =>
        !DocumentosFechaDesde.HasValue
        && !DocumentosFechaHasta.HasValue;

    // ----------------------------------------------------------
    // Booleanos de acción — controlan la visibilidad de botones
    // ----------------------------------------------------------

    public bool MostrarBotonTraspasarPedido => EsFiltroPresupuestos && DocumentosClienteSeleccionados.Count > 0;
    /// <summary>
    /// Shown only for the all and unbilled delivery-note filters, not the billed one, and only with
    /// at least one row marked.
    /// </summary>
    public bool MostrarBotonFacturarAlbaranes => (EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar) && DocumentosClienteSeleccionados.Count > 0;
    /// <summary>
    /// Shown for the all and pending order filters, but not the served one, whenever at least one
    /// order is marked.
    /// </summary>
    public bool MostrarBotonTraspasarAlbaran  => (EsFiltroPedidosTodos || EsFiltroPedidosPendientes) && DocumentosClienteSeleccionados.Count > 0;

    /// <summary>
    /// Stepping back is per document, so exactly one marked order is required under any order
    /// filter.
    /// </summary>
    public bool MostrarBotonRetrocederPresupuesto =>
        (EsFiltroPedidosTodos || EsFiltroPedidosPendientes || EsFiltroPedidosServidos)
        && DocumentosClienteSeleccionados.Count == 1;

    /// <summary>
    /// Unlike the other flags, this getter queries the repository on every read, so each change
    /// notification for it costs a fetch of the delivery note's lines.
    /// </summary>
    public bool MostrarBotonRetrocederPedido
    {
        get
        {
            // Both cheap checks run first, so the repository is only queried for a single marked
            // delivery note.
            if (!EsFiltroAlbaranesTodos && !EsFiltroAlbaranesSinFacturar)
                return false;
            if (DocumentosClienteSeleccionados.Count != 1)
                return false;

            try
            {
                // A summary whose number does not parse gets header number 0 from
                // CrearCabeceraDesde, so the lines lookup then targets document 0.
                var albaran = CrearCabeceraDesde(DocumentosClienteSeleccionados[0]);
                var lineas = _documentoRepository.ObtenerLineas(DocumentoConfig.AlbaranCliente, albaran);
                // si tiene NumPedido, sí tiene pedido origen
                return lineas.Any(l => !string.IsNullOrWhiteSpace(l.NumPedido) && l.NumPedido.Trim() != "0");
            }
            catch
            {
                // Any failure while reading the lines hides the button rather than surfacing an
                // error.
                return false;
            }
        }
    }

    /// <summary>
    /// The new-document buttons depend on the filter alone, so they show even with nothing marked.
    /// </summary>
    public bool MostrarBotonNuevoPresupuesto => EsFiltroPresupuestos;
    public bool MostrarBotonNuevoPedido => EsFiltroPedidosTodos || EsFiltroPedidosPendientes || EsFiltroPedidosServidos;
    public bool MostrarBotonNuevoAlbaran => EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar || EsFiltroAlbaranesFacturados;
    public bool MostrarBotonDeshacerFacturaDocs => false;

    /// <summary>
    /// Like the new-document buttons, this depends only on the filter. It is notified from
    /// NotificarFiltrosDocumentoActivos, not from selection changes.
    /// </summary>
    public bool MostrarCasillaRevisarVencimientos =>
        EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar;

    /// <summary>
    /// Needs an invoice filter and at least one marked invoice that is not collected; a selection
    /// made up only of collected invoices hides it.
    /// </summary>
    public bool MostrarBotonContabilizarCobro =>
        (EsFiltroFacturasTodas || EsFiltroFacturasCobradas || EsFiltroFacturasSinCobrar)
        && DocumentosClienteSeleccionados.Any(d => !d.Cobrado);

    /// <summary>
    /// Whether an invoice filter is active and how many rows are marked are passed to
    /// ReglasRectificativa, which makes the final decision.
    /// </summary>
    public bool MostrarBotonRectificarFacturaDocs =>
        ReglasRectificativa.SeVeElBotonRectificar(
            EsFiltroFacturasTodas || EsFiltroFacturasCobradas || EsFiltroFacturasSinCobrar,
            DocumentosClienteSeleccionados.Count);

    /// <summary>
    /// Reads the first marked row, so it relies on the rectify rule being true only when the
    /// selection is non-empty.
    /// </summary>
    public ClienteDocumentoResumen? FacturaMarcadaParaRectificar
        => MostrarBotonRectificarFacturaDocs ? DocumentosClienteSeleccionados[0] : null;

    /// <summary>
    /// Aggregate flag the view can use to show or hide the whole action area at once.
    /// </summary>
    public bool MostrarAlgunaAccionDocumentos =>
        MostrarBotonTraspasarPedido || MostrarBotonTraspasarAlbaran ||
        MostrarBotonFacturarAlbaranes || MostrarBotonDeshacerFacturaDocs ||
        MostrarBotonContabilizarCobro || MostrarBotonRectificarFacturaDocs ||
        MostrarBotonRetrocederPresupuesto || MostrarBotonRetrocederPedido ||
        MostrarBotonNuevoPresupuesto || MostrarBotonNuevoPedido || MostrarBotonNuevoAlbaran;

    // ----------------------------------------------------------
    // Selección múltiple y acciones
    // ----------------------------------------------------------

    public void ActualizarSeleccionMultipleDocumentos(IReadOnlyList<ClienteDocumentoResumen> seleccionados)
    {
        // Replaces the whole selection with the view's current list rather than merging into it.
        DocumentosClienteSeleccionados.Clear();
        DocumentosClienteSeleccionados.AddRange(seleccionados);

        // Rows replaced by another invoice are left out of the totals. For example, marking a 100
        // + 21 VAT invoice and a replaced 50 + 10.50 one gives 121 total, 21 VAT and 121 with VAT.
        // The with-VAT figure is rebuilt from base plus VAT, not taken from Total.
        var auxValidos = DocumentosClienteSeleccionados.Where(d => !d.SustituidaPorOtraFactura).ToList();
        DocumentosTotalSeleccionado     = auxValidos.Sum(d => d.Total);
        DocumentosTotalSeleccionadoIva  = auxValidos.Sum(d => d.CuotaIva);
        DocumentosTotalSeleccionadoConIva = auxValidos.Sum(d => d.BaseImponible + d.CuotaIva);

        // Every selection-dependent flag is re-raised, since they are computed properties with no
        // backing field to signal their own changes.
        OnPropertyChanged(nameof(MostrarBotonTraspasarPedido));
        OnPropertyChanged(nameof(MostrarBotonFacturarAlbaranes));
        OnPropertyChanged(nameof(MostrarBotonDeshacerFacturaDocs));
        OnPropertyChanged(nameof(MostrarBotonContabilizarCobro));
        OnPropertyChanged(nameof(MostrarBotonRectificarFacturaDocs));
        OnPropertyChanged(nameof(MostrarBotonTraspasarAlbaran));
        OnPropertyChanged(nameof(MostrarAlgunaAccionDocumentos));
        OnPropertyChanged(nameof(MostrarBotonRetrocederPresupuesto));
        OnPropertyChanged(nameof(MostrarBotonRetrocederPedido));
        OnPropertyChanged(nameof(MostrarBotonNuevoPresupuesto));
        OnPropertyChanged(nameof(MostrarBotonNuevoPedido));
        OnPropertyChanged(nameof(MostrarBotonNuevoAlbaran));
    }

    /// <summary>
    /// Shows the confirmation window modal over the active window; closing it counts as no.
    /// </summary>
    public async Task<bool> ConfirmarEnVentanaAsync(SolvaDor.Modules.Clientes.Dialogs.ConfirmarFacturaWindow ventana)
        => await ventana.ShowDialog<bool>(SolvaDor.Shared.Services.DialogService.VentanaActiva()!);

    /// <summary>
    /// Pairs of section and number for the uncollected marked invoices; a null section becomes an
    /// empty string.
    /// </summary>
    public List<(string Seccion, string Numero)> FacturasParaContabilizarCobro()
        => DocumentosClienteSeleccionados
            .Where(d => !d.Cobrado)
            .Select(d => (Seccion: d.Seccion ?? "", Numero: d.Numero))
            .ToList();

    /// <summary>
    /// Maps a list row to the minimal header the repository needs. A non-numeric number leaves 0,
    /// because TryParse outputs 0 on failure. A blank section becomes "0". The customer name comes
    /// from the view model, not from the row.
    /// </summary>
    private DocumentoCabecera CrearCabeceraDesde(ClienteDocumentoResumen doc)
    {
        _ = int.TryParse(doc.Numero, out var numero);
        return new DocumentoCabecera
        {
            CodCliente    = doc.CodCliente,
            Numero        = numero,
            Seccion       = string.IsNullOrWhiteSpace(doc.Seccion) ? "0" : doc.Seccion,
            NombreCliente = NombreCliente
        };
    }

    /// <summary>
    /// Converts each marked estimate independently, so one failure does not stop the rest. Failures
    /// are listed in the returned message rather than thrown.
    /// </summary>
    public string TraspasarPresupuestosSeleccionadosAPedido()
    {
        if (DocumentosClienteSeleccionados.Count == 0)
            return "No hay ningún presupuesto marcado.";

        int ok = 0;
        List<string> errores = new();

        // Copiamos la lista por seguridad porque la UI o las recargas pueden modificar DocumentosClienteSeleccionados
        foreach (var doc in DocumentosClienteSeleccionados.ToList())
        {
            try
            {
                var cabecera = CrearCabeceraDesde(doc);
                var lineas   = _documentoRepository.ObtenerLineas(DocumentoConfig.PresupuestoCliente, cabecera);
                _documentoRepository.ConvertirPresupuestoAPedido(DocumentoConfig.PresupuestoCliente, cabecera, lineas);
                ok++;
            }
            catch (Exception ex)
            {
                errores.Add($"Presupuesto {doc.Numero}: {ex.Message}");
            }
        }

        // The list is reloaded once, after the whole batch, not after each conversion.
        CargarDocumentosCliente(CodigoCliente);

        // The singular wording is used only for exactly one success with no errors. Three marked
        // with one failing gives "2 presupuesto(s) pasado(s) a pedido correctamente." followed by
        // the failed estimate.
        var mensaje = ok == 1 && errores.Count == 0
            ? "El presupuesto se ha pasado a pedido correctamente."
            : $"{ok} presupuesto(s) pasado(s) a pedido correctamente.";

        if (errores.Count > 0)
            mensaje += "\n\nNo se han podido pasar:\n" + string.Join("\n", errores);

        return mensaje;
    }

    public async Task<string> FacturarAlbaranesSeleccionadosAsync()
    {
        if (DocumentosClienteSeleccionados.Count == 0)
            return "No hay ningún albarán marcado.";

        // All marked delivery notes are merged into a single invoice. Repository errors are not
        // caught here and propagate to the caller.
        var albaranes    = DocumentosClienteSeleccionados.Select(CrearCabeceraDesde).ToList();
        var numeroFactura = _documentoRepository.CrearFacturaClienteDesdeVariosAlbaranes(
            DocumentoConfig.AlbaranCliente, albaranes);

        // The list is reloaded before receipt generation, so it reflects the new invoice even if
        // the receipts later report an incident.
        CargarDocumentosCliente(CodigoCliente);

        // Receipts use the first delivery note's section. Blank sections are already "0" after
        // CrearCabeceraDesde, so this mainly trims it.
        var seccion    = string.IsNullOrWhiteSpace(albaranes[0].Seccion) ? "0" : albaranes[0].Seccion.Trim();
        // The invoice number is formatted with the invariant culture so the receipt service gets
        // plain digits regardless of locale.
        var incidencia = await _generacionRecibosService
            .GenerarRecibosFacturaClienteAsync(CodigoCliente, seccion, numeroFactura.ToString(CultureInfo.InvariantCulture));
        var mensajeBase = albaranes.Count == 1
            ? $"Se ha generado la factura: {numeroFactura}"
            : $"Se ha generado la factura: {numeroFactura}, fusionando {albaranes.Count} albaranes.";
        // Any incident text from receipt generation is merged into the success message via
        // IncidenciaHelper.Combinar.
        return SolvaDor.Shared.Services.IncidenciaHelper.Combinar(mensajeBase, incidencia);
    }

    /// <summary>
    /// Needs exactly one marked row. It passes the delivery-note configuration together with the
    /// invoice header to the repository, and returns the repository's message after reloading.
    /// </summary>
    public string DeshacerFacturaSeleccionada()
    {
        if (DocumentosClienteSeleccionados.Count != 1)
            return "Selecciona una sola factura para deshacerla.";

        var factura    = CrearCabeceraDesde(DocumentosClienteSeleccionados[0]);
        var resultado  = _documentoRepository.DeshacerFacturaClienteDesdeFactura(
            DocumentoConfig.AlbaranCliente, factura);

        CargarDocumentosCliente(CodigoCliente);
        return resultado;
    }

    public string RetrocederPedidoAPresupuesto()
    {
        if (DocumentosClienteSeleccionados.Count != 1)
            return "Selecciona un solo pedido para retrocederlo a presupuesto.";

        var cabecera = CrearCabeceraDesde(DocumentosClienteSeleccionados[0]);
        var lineas   = _documentoRepository.ObtenerLineas(DocumentoConfig.PedidoCliente, cabecera);

        // Stepping back is refused once any line has a served quantity above zero. Lines are
        // parsed with AceptarPedidoViewModel.ParseDecimal.
        if (lineas.Any(l => AceptarPedidoViewModel.ParseDecimal(l.CantidadServida) > 0))
        {
            // Chooses between the fully and partially served messages. Lines of 5 ordered / 5
            // served and 3 ordered / 0 served give the partial message, since the second line
            // fails the check.
            bool todosServidos = lineas.All(l =>
                AceptarPedidoViewModel.ParseDecimal(l.CantidadServida)
                >= AceptarPedidoViewModel.ParseDecimal(l.Cantidad));

            return todosServidos
                ? "No se puede retroceder: este pedido ya está totalmente servido. Deshaz primero el albarán correspondiente (Retroceder a Pedido)."
                : "No se puede retroceder: este pedido está parcialmente servido. Deshaz primero el/los albarán(es) correspondiente(s) (Retroceder a Pedido).";
        }

        // convertirPedidoAPresupuesto: true marks that removing the order restores the estimate it came
        // from.
        var resultado = _documentoRepository.EliminarDocumento(DocumentoConfig.PedidoCliente, cabecera, lineas, convertirPedidoAPresupuesto: true);
        // Reloaded after the deletion so the order disappears from the list; the repository's
        // result text is returned as is.
        CargarDocumentosCliente(CodigoCliente);
        return resultado;
    }

    /// <summary>
    /// Unlike the order step-back, there is no served-quantity check. Deleting the delivery note
    /// with convertirPedidoAPresupuesto false is handed straight to the repository.
    /// </summary>
    public string RetrocederAlbaranAPedido()
    {
        if (DocumentosClienteSeleccionados.Count != 1)
            return "Selecciona un solo albarán para retrocederlo a pedido.";

        var cabecera  = CrearCabeceraDesde(DocumentosClienteSeleccionados[0]);
        var lineas    = _documentoRepository.ObtenerLineas(DocumentoConfig.AlbaranCliente, cabecera);
        var resultado = _documentoRepository.EliminarDocumento(DocumentoConfig.AlbaranCliente, cabecera, lineas, convertirPedidoAPresupuesto: false);

        CargarDocumentosCliente(CodigoCliente);
        return resultado;
    }

    /// <summary>
    /// Keeps lines with quantity still to serve. For example, 10 ordered and 4 served is kept with
    /// 6 pending, 5 and 5 is dropped, and an over-served line goes negative and is dropped.
    /// </summary>
    public List<DocumentoLinea> ObtenerLineasPedidoPendientes(DocumentoCabecera pedido)
        => _documentoRepository.ObtenerLineas(DocumentoConfig.PedidoCliente, pedido)
            .Where(l =>
                AceptarPedidoViewModel.ParseDecimal(l.Cantidad) -
                AceptarPedidoViewModel.ParseDecimal(l.CantidadServida) > 0)
            .ToList();

    /// <summary>
    /// Serves the given lines of one order into a new delivery note, reloads the list and returns
    /// the new delivery note's number.
    /// </summary>
    public int CrearAlbaranDesdePedidoUnico(DocumentoCabecera pedido, IReadOnlyList<DocumentoLinea> lineasAServir)
    {
        var numAlb = _documentoRepository.CrearAlbaranClienteDesdePedido(pedido, lineasAServir, esProveedor: false);
        CargarDocumentosCliente(CodigoCliente);
        return numAlb;
    }

    /// <summary>
    /// Same as the single-order case, but each group pairs an order with the lines to serve from
    /// it, and all groups go into one delivery note.
    /// </summary>
    public int CrearAlbaranDesdeVariosPedidos(
        IReadOnlyList<(DocumentoCabecera Pedido, List<DocumentoLinea> Lineas)> grupos)
    {
        var numAlb = _documentoRepository.CrearAlbaranClienteDesdeVariosPedidos(grupos, esProveedor: false);
        CargarDocumentosCliente(CodigoCliente);
        return numAlb;
    }

    /// <summary>
    /// Raises every filter flag and every button flag, including the vencimientos checkbox, which
    /// selection changes do not notify.
    /// </summary>
    private void NotificarFiltrosDocumentoActivos()
    {
        OnPropertyChanged(nameof(EsFiltroPresupuestos));
        OnPropertyChanged(nameof(EsFiltroPedidosTodos));
        OnPropertyChanged(nameof(EsFiltroPedidosPendientes));
        OnPropertyChanged(nameof(EsFiltroPedidosServidos));
        OnPropertyChanged(nameof(EsFiltroAlbaranesTodos));
        OnPropertyChanged(nameof(EsFiltroAlbaranesSinFacturar));
        OnPropertyChanged(nameof(EsFiltroAlbaranesFacturados));
        OnPropertyChanged(nameof(EsFiltroFacturasTodas));
        OnPropertyChanged(nameof(EsFiltroFacturasCobradas));
        OnPropertyChanged(nameof(EsFiltroFacturasSinCobrar));

        OnPropertyChanged(nameof(MostrarBotonTraspasarPedido));
        OnPropertyChanged(nameof(MostrarBotonTraspasarAlbaran));
        OnPropertyChanged(nameof(MostrarBotonFacturarAlbaranes));
        OnPropertyChanged(nameof(MostrarBotonDeshacerFacturaDocs));
        OnPropertyChanged(nameof(MostrarBotonContabilizarCobro));
        OnPropertyChanged(nameof(MostrarBotonRectificarFacturaDocs));
        OnPropertyChanged(nameof(MostrarAlgunaAccionDocumentos));
        OnPropertyChanged(nameof(MostrarBotonRetrocederPresupuesto));
        OnPropertyChanged(nameof(MostrarBotonRetrocederPedido));
        OnPropertyChanged(nameof(MostrarBotonNuevoPresupuesto));
        OnPropertyChanged(nameof(MostrarBotonNuevoPedido));
        OnPropertyChanged(nameof(MostrarBotonNuevoAlbaran));
        OnPropertyChanged(nameof(MostrarCasillaRevisarVencimientos));
    }

    // ----------------------------------------------------------
    // Comandos de cambio de filtro
    // ----------------------------------------------------------

    [RelayCommand]
    private void MostrarPresupuestos() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.Presupuestos);

    /// <summary>
    /// Each filter command only forwards its filter value to CambiarFiltroDocumentos.
    /// </summary>
    [RelayCommand]
    private void MostrarPedidosTodos() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.PedidosTodos);

    [RelayCommand]
    private void MostrarPedidosPendientes() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.PedidosPendientes);

    [RelayCommand]
    private void MostrarPedidosServidos() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.PedidosServidos);

    [RelayCommand]
    private void MostrarAlbaranesTodos() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.AlbaranesTodos);

    [RelayCommand]
    private void MostrarAlbaranesSinFacturar() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.AlbaranesSinFacturar);

    [RelayCommand]
    private void MostrarAlbaranesFacturados() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.AlbaranesFacturados);

    [RelayCommand]
    private void MostrarFacturasTodas() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.FacturasTodas);

    [RelayCommand]
    private void MostrarFacturasCobradas() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.FacturasCobradas);

    [RelayCommand]
    private void MostrarFacturasSinCobrar() => CambiarFiltroDocumentos(ClienteDocumentoFiltro.FacturasSinCobrar);

    /// <summary>
    /// When the requested filter is already active, it re-notifies the flags and reloads directly.
    /// Otherwise it only assigns the property, leaving any refresh to whatever reacts to that
    /// assignment.
    /// </summary>
    private void CambiarFiltroDocumentos(ClienteDocumentoFiltro filtro)
    {
        if (FiltroDocumentosCliente == filtro)
        {
            NotificarFiltrosDocumentoActivos();
            CargarDocumentosCliente();
            return;
        }

        FiltroDocumentosCliente = filtro;
    }

    // ----------------------------------------------------------
    // Botones de rango de fechas
    // ----------------------------------------------------------

    [RelayCommand]
    private void FiltroAnioActualDocumentos()
    {
        // Sets the exact range EsFiltroAnioActual checks for. The local DateTime picks up the
        // machine's current offset.
        DocumentosFechaDesde = new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1));
        DocumentosFechaHasta = new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31));
    }

    [RelayCommand]
    private void FiltroTodoHistoricoDocumentos()
    {
        // Clearing both bounds makes EsFiltroHistorico true, and the loader then passes null dates
        // to the repository.
        DocumentosFechaDesde = null;
        DocumentosFechaHasta = null;
    }

    // ----------------------------------------------------------
    // Inicializacion
    // ----------------------------------------------------------

    public void InicializarDocumentosCliente()
    {
        // The suspension flag is raised while the defaults are assigned and lowered in finally, so
        // it cannot stay set if an assignment throws.
        try
        {
            _suspenderRecargaDocumentos = true;

            // Defaults apply only on the first call. Later calls keep whatever range and filter
            // the user has chosen.
            if (!_documentosClienteInicializados)
            {
                DocumentosFechaDesde = new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1));
                DocumentosFechaHasta = new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31));

                // On first entry, an unbilled delivery-note filter is widened to all delivery
                // notes.
                if (FiltroDocumentosCliente == ClienteDocumentoFiltro.AlbaranesSinFacturar)
                    FiltroDocumentosCliente = ClienteDocumentoFiltro.AlbaranesTodos;

                _documentosClienteInicializados = true;
            }
        }
        finally
        {
            _suspenderRecargaDocumentos = false;
        }

        // Notification and loading run once, after the suspension is lifted, on every call.
        NotificarFiltrosDocumentoActivos();
        CargarDocumentosCliente();
    }

    // ----------------------------------------------------------
    // Metodo principal de carga
    // ----------------------------------------------------------
    private string ResolverCodigoClienteParaDocumentos(string? codigoClienteEsperado)
    {
        // The customer code is chosen in priority order: the explicit code trimmed, then the
        // stored context code, then CodigoCliente trimmed, or an empty string if all are missing.
        if (!string.IsNullOrWhiteSpace(codigoClienteEsperado))
            return codigoClienteEsperado.Trim();

        var contexto = ObtenerCodigoClienteContextoDocumentos();
        if (!string.IsNullOrWhiteSpace(contexto))
            return contexto;

        return (CodigoCliente ?? string.Empty).Trim();
    }

    public void CargarDocumentosCliente(string? codigoClienteEsperado = null)
    {
        // The resolved code is stored as context and then read back. If an explicit code was given
        // and the context reports a different one, the load is abandoned before the list is
        // touched.
        var codigoClienteConsulta = ResolverCodigoClienteParaDocumentos(codigoClienteEsperado);
        FijarCodigoClienteContextoDocumentos(codigoClienteConsulta);
        var codigoClienteActual = ResolverCodigoClienteParaDocumentos(null);
        if (!string.IsNullOrWhiteSpace(codigoClienteEsperado) &&
            !string.Equals(codigoClienteConsulta, codigoClienteActual, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The list is cleared before the query, so failures and empty codes never leave the
        // previous customer's rows on screen.
        _documentosClienteCompleto = new List<ClienteDocumentoResumen>();
        DocumentosCliente.Clear();

        // With no customer code, all totals are zeroed and the current document cleared, without
        // querying.
        if (string.IsNullOrWhiteSpace(codigoClienteConsulta))
        {
            DocumentosTotal                  = 0m;
            DocumentosTotalSeleccionado      = 0m;
            DocumentosTotalIva               = 0m;
            DocumentosTotalConIva            = 0m;
            DocumentosTotalSeleccionadoIva   = 0m;
            DocumentosTotalSeleccionadoConIva = 0m;
            DocumentoClienteSeleccionado     = null;
            return;
        }

        try
        {
            // Only the date part of each bound is sent; time and offset are dropped.
            var fechaDesde = DocumentosFechaDesde?.Date;
            var fechaHasta = DocumentosFechaHasta?.Date;

            var registrosCompletos = _clienteDocumentoRepository.ObtenerDocumentos(
                    codCliente: codigoClienteConsulta,
                    filtro: FiltroDocumentosCliente,
                    fechaDesde: fechaDesde,
                    fechaHasta: fechaHasta,
                    seccion: DocumentosSeccion)
                .ToList();

            // If the context customer changed while the query ran, the result belongs to a stale
            // customer and is discarded. The comparison is case-insensitive.
            var codigoClienteFinal = ResolverCodigoClienteParaDocumentos(null);
            if (!string.Equals(codigoClienteConsulta, codigoClienteFinal, StringComparison.OrdinalIgnoreCase))
                return;

            _documentosClienteCompleto = registrosCompletos;
            // The full result is stored in _documentosClienteCompleto before
            // AplicarFiltrosColumnaDocumentosCliente runs, so that step works on the new data.
            AplicarFiltrosColumnaDocumentosCliente();
        }
        catch (Exception)
        {
            // Any query failure is swallowed. Totals are zeroed and the current document cleared,
            // and the list stays empty from the earlier clear.
            DocumentosTotal                  = 0m;
            DocumentosTotalSeleccionado      = 0m;
            DocumentosTotalIva               = 0m;
            DocumentosTotalConIva            = 0m;
            DocumentosTotalSeleccionadoIva   = 0m;
            DocumentosTotalSeleccionadoConIva = 0m;
            DocumentoClienteSeleccionado     = null;
        }
    }
}
