/*
 * Loads, filters and totals the documents of the current supplier for a documents panel, and
 * converts them between stages. InicializarDocumentosProveedor fills in missing dates and sets the
 * type filter, then calls CargarDocumentosProveedor. That method fetches from the repository into
 * _documentosProveedorCompleto and passes the result to AplicarFiltrosColumnaDocumentosProveedor.
 * The column filters narrow that list into DocumentosProveedor, recompute the totals and reset the
 * selection to the first row. ActualizarSeleccionMultipleDocumentosProveedor then raises change
 * notifications for every computed button flag. The conversion methods call the document
 * repository and reload with CargarDocumentosProveedor, so their changes appear in the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels;

public partial class ProveedoresViewModel : RegistroViewModelBase<Models.Proveedor>
{
    /// <summary>
    /// Applies eight column filters to the full fetched list, which stays untouched, and combines
    /// them with AND. For example, FiltroColTipo "fac" and FiltroColEstado "pend" keep only
    /// documents whose Tipo contains "fac" and whose Estado contains "pend", ignoring case. Dates
    /// are matched as dd/MM/yyyy text. Total is formatted with the invariant culture, so a filter
    /// must use a period as the decimal separator.
    /// </summary>
    private void AplicarFiltrosColumnaDocumentosProveedor()
    {
        // The nested Where calls are lazy and only run when the foreach below enumerates them,
        // each time against the current filter values.
        var filtrados = FiltrarPorTextoColumna(
                FiltrarPorTextoColumna(
                    FiltrarPorTextoColumna(
                        FiltrarPorTextoColumna(
                            FiltrarPorTextoColumna(
                                FiltrarPorTextoColumna(
                                    FiltrarPorTextoColumna(
                                        FiltrarPorTextoColumna(
                                        _documentosProveedorCompleto,
                                        FiltroColTipo,
                                        d => d.Tipo),
                                    FiltroColSeccion,
                                    d => d.Seccion),
                                FiltroColNumero,
                                d => d.Numero),
                            FiltroColFecha,
                            d => d.Fecha?.ToString("dd/MM/yyyy")),
                        FiltroColRelacionado,
                        d => d.NumeroRelacionado),
                    FiltroColFechaRelacionado,
                    d => d.FechaRelacionada?.ToString("dd/MM/yyyy")),
                FiltroColEstado,
                d => d.Estado),
            FiltroColTotal,
            d => d.Total.ToString(global::System.Globalization.CultureInfo.InvariantCulture));

        // Refills the same collection instance rather than replacing it.
        DocumentosProveedor.Clear();

        foreach (var documento in filtrados)
            DocumentosProveedor.Add(documento);

        // Selects the first remaining row, or null when the filters leave nothing.
        DocumentoProveedorSeleccionado = DocumentosProveedor.FirstOrDefault();
        // These grand totals cover only the rows that pass the filters. The total with VAT is
        // BaseImponible plus CuotaIva, not Total plus CuotaIva.
        DocumentosTotal = DocumentosProveedor.Sum(d => d.Total);
        DocumentosTotalIva = DocumentosProveedor.Sum(d => d.CuotaIva);
        DocumentosTotalConIva = DocumentosProveedor.Sum(d => d.BaseImponible + d.CuotaIva);
        // The three selected totals are recomputed from the selection list by the call below,
        // which gives the same values for a single row or none.
        DocumentosTotalSeleccionado = DocumentoProveedorSeleccionado?.Total ?? 0;
        DocumentosTotalSeleccionadoIva = DocumentoProveedorSeleccionado?.CuotaIva ?? 0;
        DocumentosTotalSeleccionadoConIva = (DocumentoProveedorSeleccionado?.BaseImponible ?? 0) + (DocumentoProveedorSeleccionado?.CuotaIva ?? 0);
        // Reduces the multiple selection to the first row, or to nothing, so stale selections from
        // before filtering do not survive. This call also refreshes every button visibility flag.
        ActualizarSeleccionMultipleDocumentosProveedor(
    DocumentoProveedorSeleccionado == null
        ? Array.Empty<Models.ProveedorDocumentoResumen>()
        : new[] { DocumentoProveedorSeleccionado });

    }

    /// <summary>
    /// A blank filter returns the source as is. Otherwise it keeps rows whose selected text
    /// contains the trimmed filter, ignoring case. A null value is treated as empty, so it never
    /// matches a non-blank filter.
    /// </summary>
    private static IEnumerable<Models.ProveedorDocumentoResumen> FiltrarPorTextoColumna(
        IEnumerable<Models.ProveedorDocumentoResumen> origen,
        string? filtro,
        Func<Models.ProveedorDocumentoResumen, string?> selector)
    {
        if (string.IsNullOrWhiteSpace(filtro))
            return origen;

        return origen.Where<Models.ProveedorDocumentoResumen>(
            d => (selector(d) ?? "")
                    .Contains(filtro.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// These flags compare against the same three heights the commands below set, so any other
    /// height leaves all three false.
    /// </summary>
    public bool EsAlturaFilaPequena => AlturaFilaDocumentos == 18;
    public bool EsAlturaFilaNormal => AlturaFilaDocumentos == 22;
    public bool EsAlturaFilaGrande => AlturaFilaDocumentos == 32;

    /// <summary>
    /// Each size command only assigns the height and does no other work.
    /// </summary>
    [RelayCommand]
    private void TamanoFilaDocumentosPequena()
    {
        AlturaFilaDocumentos = 18;
    }

    [RelayCommand]
    private void TamanoFilaDocumentosNormal()
    {
        AlturaFilaDocumentos = 22;
    }

    [RelayCommand]
    private void TamanoFilaDocumentosGrande()
    {
        AlturaFilaDocumentos = 32;
    }
    // Cambiar filtro
    public bool EsFiltroPresupuestos => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.Presupuestos;
    /// <summary>
    /// The filter flags are computed from the single FiltroDocumentosProveedor value, so at most
    /// one of them is true at a time.
    /// </summary>
    public bool EsFiltroPedidosTodos => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.PedidosTodos;
    public bool EsFiltroPedidosPendientes => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.PedidosPendientes;
    public bool EsFiltroPedidosServidos => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.PedidosServidos;
    public bool EsFiltroAlbaranesTodos => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.AlbaranesTodos;
    public bool EsFiltroAlbaranesSinFacturar => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.AlbaranesSinFacturar;
    public bool EsFiltroAlbaranesFacturados => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.AlbaranesFacturados;
    public bool EsFiltroFacturasTodas => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.FacturasTodas;
    public bool EsFiltroFacturasContabilizadas => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.FacturasContabilizadas;
    public bool EsFiltroFacturasSinContabilizar => FiltroDocumentosProveedor == Models.ProveedorDocumentoFiltro.FacturasSinContabilizar;

    /// <summary>
    /// The flags have no backing fields, so bindings only learn of a new value when these
    /// notifications are raised. InicializarDocumentosProveedor calls this after setting the
    /// filter.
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
        OnPropertyChanged(nameof(EsFiltroFacturasContabilizadas));
        OnPropertyChanged(nameof(EsFiltroFacturasSinContabilizar));
    }

    /// <summary>
    /// Each Mostrar command only assigns the filter type and does not reload or notify from within
    /// this method.
    /// </summary>
    [RelayCommand]
    private void MostrarPresupuestos()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.Presupuestos;
    }
    [RelayCommand]
    private void MostrarPedidosTodos()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.PedidosTodos;
    }
    [RelayCommand]
    private void MostrarPedidosPendientes()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.PedidosPendientes;
    }
    [RelayCommand]
    private void MostrarPedidosServidos()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.PedidosServidos;
    }
    [RelayCommand]
    private void MostrarAlbaranesTodos()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.AlbaranesTodos;
    }
    [RelayCommand]
    private void MostrarAlbaranesSinFacturar()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.AlbaranesSinFacturar;
    }
    [RelayCommand]
    private void MostrarAlbaranesFacturados()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.AlbaranesFacturados;
    }
    [RelayCommand]
    private void MostrarFacturasTodas()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.FacturasTodas;
    }
    [RelayCommand]
    private void MostrarFacturasContabilizadas()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.FacturasContabilizadas;
    }
    [RelayCommand]
    private void MostrarFacturasSinContabilizar()
    {
        FiltroDocumentosProveedor = Models.ProveedorDocumentoFiltro.FacturasSinContabilizar;
    }

    /// <summary>
    /// Sets the range from January 1 to December 31 of the current year. Both bounds fall at
    /// midnight and are built from unspecified-kind DateTime values, so the local offset applies.
    /// </summary>
    [RelayCommand]
    private void FiltroAnioActualDocumentos()
    {
        DocumentosFechaDesde = new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1));
        DocumentosFechaHasta = new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31));
    }
    /// <summary>
    /// With both bounds null, the load passes no date limits to the repository.
    /// </summary>
    [RelayCommand]
    private void FiltroTodoHistoricoDocumentos()
    {
        DocumentosFechaDesde = null;
        DocumentosFechaHasta = null;
    }

    /// <summary>
    /// The ??= assignments keep any range the user already chose and only fill in current-year
    /// defaults. The type filter is always reset to AlbaranesSinFacturar before the load.
    /// </summary>
    public void InicializarDocumentosProveedor(
    string? codigoProveedorEsperado = null)
    {
        DocumentosFechaDesde ??= new DateTimeOffset(
            new DateTime(DateTime.Today.Year, 1, 1));

        DocumentosFechaHasta ??= new DateTimeOffset(
            new DateTime(DateTime.Today.Year, 12, 31));

        FiltroDocumentosProveedor =
            Models.ProveedorDocumentoFiltro.AlbaranesSinFacturar;

        NotificarFiltrosDocumentoActivos();

        CargarDocumentosProveedor(codigoProveedorEsperado);
    }

    /// <summary>
    /// When a code is passed, the load goes ahead only if it matches the current supplier, so a
    /// request made for a different supplier does nothing at all.
    /// </summary>
    public void CargarDocumentosProveedor(
        string? codigoProveedorEsperado = null)
    {
        // With no expected code the current supplier code is used; a null current code is treated
        // as empty.
        var codigoSolicitado =
            (string.IsNullOrWhiteSpace(codigoProveedorEsperado)
                ? CodigoProveedor ?? string.Empty
                : codigoProveedorEsperado)
            .Trim();

        // Both codes are trimmed and compared ignoring case, so an expected " p01 " matches a
        // current "P01".
        var codigoActual = (CodigoProveedor ?? string.Empty).Trim();

        // A mismatch returns before clearing, so the displayed list is left as it was.
        if (!string.IsNullOrWhiteSpace(codigoProveedorEsperado)
            && !string.Equals(
                codigoSolicitado,
                codigoActual,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Clears the list before fetching, so an empty code or a failed fetch leaves an empty grid
        // rather than the previous supplier's rows.
        DocumentosProveedor.Clear();
        _documentosProveedorCompleto = new List<Models.ProveedorDocumentoResumen>();

        // With no code, the totals and the single selection are zeroed, but
        // DocumentosProveedorSeleccionados is not cleared here.
        if (string.IsNullOrWhiteSpace(codigoSolicitado))
        {
            DocumentosTotal = 0;
            DocumentosTotalSeleccionado = 0;
            DocumentosTotalIva = 0;
            DocumentosTotalConIva = 0;
            DocumentosTotalSeleccionadoIva = 0;
            DocumentosTotalSeleccionadoConIva = 0;
            DocumentoProveedorSeleccionado = null;
            return;
        }

        try
        {
            // Only the date part of each bound is passed, so any time or offset is dropped.
            DateTime? desde = DocumentosFechaDesde?.Date;
            DateTime? hasta = DocumentosFechaHasta?.Date;

            // ToList materializes the query inside the try block, so errors raised while reading
            // the results are also caught below.
            var documentos = _proveedorDocumentoRepository.ObtenerDocumentos(
                    codigoSolicitado,
                    FiltroDocumentosProveedor,
                    desde,
                    hasta,
                    DocumentosSeccion)
                .ToList();

            // Reads the current code again after the fetch. If the supplier changed while it ran,
            // the results are discarded, and this check applies even when no expected code was
            // passed.
            codigoActual = (CodigoProveedor ?? string.Empty).Trim();

            if (!string.Equals(
                    codigoSolicitado,
                    codigoActual,
                    StringComparison.OrdinalIgnoreCase))
            {
                // Returning here leaves the grid cleared, because the list was emptied before the
                // fetch.
                return;
            }

            _documentosProveedorCompleto = documentos;
            AplicarFiltrosColumnaDocumentosProveedor();
        }
        catch (Exception)
        {
            // Any failure ends with an empty list and zero totals, and the exception is discarded
            // without a message.
            _documentosProveedorCompleto = new List<Models.ProveedorDocumentoResumen>();

            DocumentosTotal = 0;
            DocumentosTotalSeleccionado = 0;
            DocumentosTotalIva = 0;
            DocumentosTotalConIva = 0;
            DocumentosTotalSeleccionadoIva = 0;
            DocumentosTotalSeleccionadoConIva = 0;
            DocumentoProveedorSeleccionado = null;
        }
    }
    /// <summary>
    /// The transfer, invoice and step-back buttons need both the matching type filter and the right
    /// selection count. The "new" buttons depend only on the filter.
    /// </summary>
    public bool MostrarBotonTraspasarPedido =>
    EsFiltroPresupuestos && DocumentosProveedorSeleccionados.Count > 0;

    public bool MostrarBotonTraspasarAlbaran =>
        (EsFiltroPedidosTodos || EsFiltroPedidosPendientes)
        && DocumentosProveedorSeleccionados.Count > 0;

    public bool MostrarBotonFacturarAlbaranes =>
        (EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar)
        && DocumentosProveedorSeleccionados.Count > 0;

    /// <summary>
    /// This button is always hidden.
    /// </summary>
    public bool MostrarBotonDeshacerFacturaDocs => false;

    public bool MostrarCasillaRevisarVencimientos =>
        EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar;

    public bool MostrarBotonRetrocederPresupuesto =>
        (EsFiltroPedidosTodos || EsFiltroPedidosPendientes || EsFiltroPedidosServidos)
        && DocumentosProveedorSeleccionados.Count == 1;

    /// <summary>
    /// The getter calls the repository each time it is read. It returns true when the single
    /// selected delivery note has at least one line with a NumPedido that is not blank and not "0".
    /// Any error during the lookup gives false.
    /// </summary>
    public bool MostrarBotonRetrocederPedido
    {
        get
        {
            if (!(EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar) ||
                DocumentosProveedorSeleccionados.Count != 1)
                return false;
            try
            {
                // The summary row is turned into a header so the repository can look up its lines.
                var cabAlbaran = CrearCabeceraDesdeProveedor(DocumentosProveedorSeleccionados[0]);
                var lineasAlbaran = _documentoRepository.ObtenerLineas(
                    DocumentoConfig.AlbaranProveedor, cabAlbaran);
                return lineasAlbaran.Any(l =>
                    !string.IsNullOrWhiteSpace(l.NumPedido) &&
                    l.NumPedido.Trim() != "0");
            }
            catch { return false; }
        }
    }

    public bool MostrarBotonNuevoPresupuesto =>
        EsFiltroPresupuestos;

    public bool MostrarBotonNuevoPedido =>
        EsFiltroPedidosTodos || EsFiltroPedidosPendientes || EsFiltroPedidosServidos;

    public bool MostrarBotonNuevoAlbaran =>
        EsFiltroAlbaranesTodos || EsFiltroAlbaranesSinFacturar || EsFiltroAlbaranesFacturados;

    /// <summary>
    /// Shown when at least one selected invoice has Pagado false, even if others are already paid.
    /// </summary>
    public bool MostrarBotonContabilizarPago =>
        (EsFiltroFacturasTodas || EsFiltroFacturasContabilizadas || EsFiltroFacturasSinContabilizar) &&
        DocumentosProveedorSeleccionados.Any(d => !d.Pagado);

    public bool MostrarBotonPasarAInmovilizado =>
        (EsFiltroFacturasTodas || EsFiltroFacturasContabilizadas || EsFiltroFacturasSinContabilizar) &&
        DocumentosProveedorSeleccionados.Count == 1;

    /// <summary>
    /// Returns the only selected invoice, or null when zero or several are selected.
    /// </summary>
    public Models.ProveedorDocumentoResumen? LaFacturaParaInmovilizado() =>
        DocumentosProveedorSeleccionados.Count == 1 ? DocumentosProveedorSeleccionados[0] : null;

    /// <summary>
    /// True when any action button is visible, so the action area can be hidden as a whole.
    /// </summary>
    public bool MostrarAlgunaAccionDocumentos =>
        MostrarBotonTraspasarPedido ||
        MostrarBotonTraspasarAlbaran ||
        MostrarBotonFacturarAlbaranes ||
        MostrarBotonDeshacerFacturaDocs ||
        MostrarBotonContabilizarPago ||
        MostrarBotonPasarAInmovilizado ||
        MostrarBotonRetrocederPresupuesto ||
        MostrarBotonRetrocederPedido ||
        MostrarBotonNuevoPresupuesto ||
        MostrarBotonNuevoPedido ||
        MostrarBotonNuevoAlbaran;

    /// <summary>
    /// Copies the given selection into DocumentosProveedorSeleccionados and recomputes the selected
    /// totals. The total with VAT is again BaseImponible plus CuotaIva. Notifications are raised
    /// last, so the button flags read the new selection.
    /// </summary>
    public void ActualizarSeleccionMultipleDocumentosProveedor(
        IReadOnlyList<Models.ProveedorDocumentoResumen> seleccionados)
    {
        DocumentosProveedorSeleccionados.Clear();
        DocumentosProveedorSeleccionados.AddRange((IEnumerable<Models.ProveedorDocumentoResumen>)seleccionados);

        DocumentosTotalSeleccionado = DocumentosProveedorSeleccionados.Sum(d => d.Total);
        DocumentosTotalSeleccionadoIva = DocumentosProveedorSeleccionados.Sum(d => d.CuotaIva);
        DocumentosTotalSeleccionadoConIva = DocumentosProveedorSeleccionados.Sum(d => d.BaseImponible + d.CuotaIva);
        NotificarBotonesDocumentosProveedor();
    }

    /// <summary>
    /// All of these properties are computed from the filter flags and the selection, so each must
    /// be raised whenever either of them changes. Raising MostrarBotonRetrocederPedido can cause
    /// its getter to query the repository.
    /// </summary>
    private void NotificarBotonesDocumentosProveedor()
    {
        OnPropertyChanged(nameof(MostrarBotonTraspasarPedido));
        OnPropertyChanged(nameof(MostrarBotonTraspasarAlbaran));
        OnPropertyChanged(nameof(MostrarBotonFacturarAlbaranes));
        OnPropertyChanged(nameof(MostrarBotonDeshacerFacturaDocs));
        OnPropertyChanged(nameof(MostrarBotonContabilizarPago));
        OnPropertyChanged(nameof(MostrarBotonPasarAInmovilizado));
        OnPropertyChanged(nameof(MostrarBotonRetrocederPresupuesto));
        OnPropertyChanged(nameof(MostrarBotonRetrocederPedido));
        OnPropertyChanged(nameof(MostrarBotonNuevoPresupuesto));
        OnPropertyChanged(nameof(MostrarBotonNuevoPedido));
        OnPropertyChanged(nameof(MostrarBotonNuevoAlbaran));
        OnPropertyChanged(nameof(MostrarAlgunaAccionDocumentos));
        OnPropertyChanged(nameof(MostrarCasillaRevisarVencimientos));
    }

    /// <summary>
    /// Stores the supplier code in CodCliente. A non-numeric Numero becomes 0 (for example, "125"
    /// gives 125 and "A-7" gives 0), a blank Seccion becomes "0", and the name comes from the
    /// current supplier's NombreFiscal.
    /// </summary>
    private DocumentoCabecera CrearCabeceraDesdeProveedor(
        Models.ProveedorDocumentoResumen doc)
    {
        return new DocumentoCabecera
        {
            CodCliente = doc.CodProveedor,
            Numero = int.TryParse(doc.Numero, out var n) ? n : 0,
            Seccion = string.IsNullOrWhiteSpace(doc.Seccion) ? "0" : doc.Seccion,
            NombreCliente = NombreFiscal
        };
    }

    /// <summary>
    /// Converts each selected quote to an order one at a time. A failure is recorded and the loop
    /// moves on to the rest. With no selection it returns at once without reloading.
    /// </summary>
    public string TraspasarPresupuestosSeleccionadosAPedido()
    {
        if (DocumentosProveedorSeleccionados.Count == 0)
            return "No hay ningún presupuesto marcado.";

        int pasados = 0;
        var errores = new List<string>();

        // Loops over a copy, so the loop is not affected if the selection list changes during it.
        foreach (var doc in DocumentosProveedorSeleccionados.ToList())
        {
            try
            {
                var cab = CrearCabeceraDesdeProveedor(doc);
                var lineas = _documentoRepository.ObtenerLineas(
                    DocumentoConfig.PresupuestoProveedor, cab);
                _documentoRepository.ConvertirPresupuestoAPedido(
                    DocumentoConfig.PresupuestoProveedor, cab, lineas);
                pasados++;
            }
            catch (Exception ex)
            {
                errores.Add($"Presupuesto {doc.Numero}: {ex.Message}");
            }
        }

        // A single reload after the loop picks up every conversion and resets the selection to the
        // first row.
        CargarDocumentosProveedor(CodigoProveedor);

        // The singular message is used only for exactly one success and no errors. For example,
        // three selected with one failure gives "2 presupuesto(s)…" followed by the failed quote
        // and its error message.
        var mensaje = pasados == 1 && errores.Count == 0
            ? "El presupuesto se ha pasado a pedido correctamente."
            : $"{pasados} presupuesto(s) pasado(s) a pedido correctamente.";

        if (errores.Count > 0)
            mensaje += "\n\nNo se han podido pasar:\n" + string.Join("\n", errores);

        return mensaje;
    }

    // ── Crear albarán desde un pedido de proveedor ───────────────────────────

    /// <summary>
    /// Crea un albarán a partir de un pedido de proveedor y recarga los documentos.
    /// </summary>
    public int CrearAlbaranDesdePedidoUnico(
        DocumentoCabecera pedido,
        IReadOnlyList<DocumentoLinea> lineasAServir)
    {
        // Uses the shared delivery-note creation with esProveedor set to true and returns the new
        // number. If the repository throws, the exception propagates and no reload happens.
        int numero = _documentoRepository.CrearAlbaranClienteDesdePedido(
            pedido, lineasAServir, esProveedor: true);
        CargarDocumentosProveedor(CodigoProveedor);
        return numero;
    }

    /// <summary>
    /// Crea un único albarán combinando varios pedidos de proveedor.
    /// </summary>
    public int CrearAlbaranDesdeVariosPedidos(
        IReadOnlyList<(DocumentoCabecera Pedido, List<DocumentoLinea> LineasAServir)> grupos)
    {
        // Same as the single-order case, but all the groups go into one delivery note.
        int numero = _documentoRepository.CrearAlbaranClienteDesdeVariosPedidos(grupos, esProveedor: true);
        CargarDocumentosProveedor(CodigoProveedor);
        return numero;
    }

    /// <summary>
    /// Keeps only the lines with quantity still to serve. For example, Cantidad "10" and
    /// CantidadServida "4" leave 6 and the line is kept, while "5" and "5" leave 0 and the line is
    /// dropped.
    /// </summary>
    public List<DocumentoLinea> ObtenerLineasPedidoPendientes(DocumentoCabecera pedido)
    {
        var lineas = _documentoRepository.ObtenerLineas(DocumentoConfig.PedidoProveedor, pedido);
        return lineas
            .Where(l => Documentos.ViewModels.AceptarPedidoViewModel.ParseDecimal(l.Cantidad) -
                        Documentos.ViewModels.AceptarPedidoViewModel.ParseDecimal(l.CantidadServida) > 0)
            .ToList();
    }
}
