/*
 * Shows one document (a header and its lines), lets the user edit it, and saves or cancels the
 * edit. MostrarRegistro copies a DocumentoCabecera into observable text properties and then
 * reloads addresses, contacts, the agency and the lines. A document can be locked to one client,
 * section and number so that other records are not shown. ModificarRegistro, AceptarEdicion and
 * CancelarEdicion share the current header and two flags, _documentoEraNuevoAlAbrir and
 * _cabeceraGuardadaFisicamente. These flags decide whether a new number is reserved before saving
 * and whether a cancel deletes a header that was already written. Each path ends by refreshing the
 * action visibility or the edit-mode bindings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Formatting;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// Raises change notifications for the computed action, number and corrective-banner properties
    /// so that bindings read them again. Halfway through the list it re-reads the supplier-invoice
    /// situation, before the rectify-invoice button is notified. It is called at the end of
    /// MostrarRegistro and of LimpiarEstadoVisualDelDocumento.
    /// </summary>
    private void RefrescarVisibilidadAccionesDocumento()
    {
        OnPropertyChanged(nameof(EsFacturaCliente));
        OnPropertyChanged(nameof(EsPresupuestoCliente));
        OnPropertyChanged(nameof(EsPedidoCliente));
        OnPropertyChanged(nameof(EsAlbaranCliente));
        OnPropertyChanged(nameof(MostrarBotonPasarPedido));
        OnPropertyChanged(nameof(MostrarBotonAceptarPedido));
        OnPropertyChanged(nameof(MostrarMarcaPedidoServido));
        OnPropertyChanged(nameof(MostrarBotonFacturarAlbaran));
        OnPropertyChanged(nameof(MostrarBotonCobrarTpv));
        OnPropertyChanged(nameof(MostrarBotonDuplicar));
        OnPropertyChanged(nameof(MostrarBotonVerRegistro));
        OnPropertyChanged(nameof(MostrarBotonDeshacerFactura));
        ReleerLaSituacionDeLaFacturaDeProveedor();
        OnPropertyChanged(nameof(MostrarBotonRectificarFactura));
        OnPropertyChanged(nameof(NumeroOficialTexto));
        OnPropertyChanged(nameof(NumeroOficialCorto));
        OnPropertyChanged(nameof(MostrarNumeroOficial));
        OnPropertyChanged(nameof(NumeroOficialCrudo));
        OnPropertyChanged(nameof(MostrarBotonRelaciones));
        OnPropertyChanged(nameof(MostrarBotonAdjuntos));
        OnPropertyChanged(nameof(BandaRectificativa));
        OnPropertyChanged(nameof(MostrarBandaRectificativa));
        OnPropertyChanged(nameof(BandaRectificativaEsAviso));
        OnPropertyChanged(nameof(MostrarBandaEsUnaRectificativa));
        OnPropertyChanged(nameof(EsTicketSimplificado));
        OnPropertyChanged(nameof(MostrarBotonFacturarANombreDelCliente));
        OnPropertyChanged(nameof(MostrarBotonGuardarXmlRegistro));
        OnPropertyChanged(nameof(MostrarBotonCanjearTicketsDesdeTpv));
    }

    /// <summary>
    /// Each view model creates its own repository and services with new(), so every window works
    /// with separate instances.
    /// </summary>
    private readonly AccessDocumentoRepository _repository = new();
    private readonly SolvaDorNumberFormatService _numberFormatService = new();
    private readonly GeneracionRecibosAlFacturarService _generacionRecibosService = new();
    /// <summary>
    /// Lock criteria set by ActivarBloqueoCabeceraDocumentoCliente. An empty value means
    /// RegistroCoincideConBloqueoCliente does not check that criterion.
    /// </summary>
    private string _bloqueoCodCliente = string.Empty;
    private string _bloqueoSeccion = string.Empty;
    private string _bloqueoNumero = string.Empty;
    private string _stockCodArticuloOriginal = string.Empty;
    private string _stockCodAlmacenOriginal = string.Empty;
    private string _lineaRecargoActual = string.Empty;

    /// <summary>
    /// Lines of the shown document. AceptarEdicion saves a snapshot of this collection, and
    /// ReservarNumeroSiEsNuevo renumbers its items in place.
    /// </summary>
    public ObservableCollection<DocumentoLinea> Lineas { get; } = [];
    public ObservableCollection<string> LineaPreciosTarifaDisponibles { get; } = [];
    public ObservableCollection<DireccionDocumento> DireccionesEnvio { get; } = [];
    public ObservableCollection<ContactoDocumento> Contactos { get; } = [];

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property that raises change
    /// notifications. Values are kept as text, numeric ones included, exactly as they are bound and
    /// shown.
    /// </summary>
    [ObservableProperty] private string tituloVentana = "";
    [ObservableProperty] private string etiquetaNumero = "";
    [ObservableProperty] private string textoTipoDocumento = "";
    [ObservableProperty] private string codCliente = "";
    [ObservableProperty] private string nombreCliente = "";
    [ObservableProperty] private string numeroDocumento = "";
    [ObservableProperty] private string fecha = "";
    [ObservableProperty] private string referencia = "";
    [ObservableProperty] private string seccion = "";
    [ObservableProperty] private string codAlmacen = "";
    [ObservableProperty] private string descripcionAlmacen = "";
    [ObservableProperty] private string codRepresentante = "";
    [ObservableProperty] private string descripcionRepresentante = "";
    [ObservableProperty] private string codTecnico = "";
    [ObservableProperty] private string descripcionTecnico = "";
    [ObservableProperty] private string tipoTarifa = "";
    [ObservableProperty] private string descuentoEnLinea = "";
    [ObservableProperty] private string descuentoComercial = "";
    [ObservableProperty] private string descuentoPP = "";
    [ObservableProperty] private string codFormaPago = "";
    [ObservableProperty] private string codTipoPago = "";
    [ObservableProperty] private string codMoneda = "";
    [ObservableProperty] private string descripcionMoneda = "";
    [ObservableProperty] private string codIva = "";
    [ObservableProperty] private string porcentajeRetencionGarantia = "";
    [ObservableProperty] private string codDireccion = "";
    [ObservableProperty] private string codDireccionEnvio = "";
    [ObservableProperty] private string destinatario = "";
    [ObservableProperty] private string direccion = "";
    [ObservableProperty] private string codPostal = "";
    [ObservableProperty] private string poblacion = "";
    [ObservableProperty] private string provincia = "";
    [ObservableProperty] private string codPais = "";
    [ObservableProperty] private string codAgenciaTransporte = "";
    [ObservableProperty] private string descripcionAgenciaTransporte = "";
    [ObservableProperty] private string agenciaTelefono = "";
    [ObservableProperty] private string agenciaPersonaContacto = "";
    [ObservableProperty] private string tipoPortes = "";
    [ObservableProperty] private string importePorte = "";
    [ObservableProperty] private string bultos = "";
    [ObservableProperty] private string peso = "";
    [ObservableProperty] private string volumen = "";
    [ObservableProperty] private string codContacto = "";
    [ObservableProperty] private string lineaCodAlmacen = "";
    [ObservableProperty] private string lineaLote = "";
    [ObservableProperty] private string lineaCaducidad = "";
    private string _stockLoteOriginal = string.Empty;
    [ObservableProperty] private string lineaCodTalla = "";
    [ObservableProperty] private string lineaCodColor = "";
    private string _stockTallaOriginal = string.Empty;
    private string _stockColorOriginal = string.Empty;
    [ObservableProperty] private string lineaCodArticulo = "";
    [ObservableProperty] private string lineaDescripcion = "";
    [ObservableProperty] private string lineaCantidad = "";
    [ObservableProperty] private string lineaPrecio = "";
    [ObservableProperty] private string lineaCodIva = "";
    [ObservableProperty] private string lineaDescripcionIva = "";
    [ObservableProperty] private string lineaIva = "";
    [ObservableProperty] private string lineaComision = "";
    [ObservableProperty] private string lineaTotal = "";
    [ObservableProperty] private string lineaCodDescuento = "";
    [ObservableProperty] private string lineaDescripcionDescuento = "";
    [ObservableProperty] private string lineaDescuento1 = "";
    [ObservableProperty] private string lineaDescuento2 = "";
    [ObservableProperty] private string lineaDescuento3 = "";
    // Campos de modo edición de línea pendiente de guardar
    [ObservableProperty] private string lineaCodEstado = "";
    [ObservableProperty] private string lineaDescripcionEstado = "";
    [ObservableProperty] private string lineaFechaEntrega = "";
    [ObservableProperty] private string lineaCodCentroCoste = "";
    [ObservableProperty] private string articuloAvisoColor = "#000000";
    // Campos de stock informativo del artículo de la línea pendiente
    [ObservableProperty] private string lineaStock = "";
    private IReadOnlyCollection<string> _columnasDeLaCabecera = Array.Empty<string>();
    // Totales calculados de toda la cabecera
    [ObservableProperty] private string totalDocumento = "0";
    [ObservableProperty] private string totalBaseImponibleDocumento = "0";
    [ObservableProperty] private string totalCuotaIvaDocumento = "0";
    [ObservableProperty] private string totalConIvaDocumento = "0";
    [ObservableProperty] private string totalIrpfDocumento = "0";
    [ObservableProperty] private string etiquetaIrpfDocumento = "IRPF";
    [ObservableProperty] private string totalRecargoDocumento = "0";
    [ObservableProperty] private string etiquetaRecargoDocumento = "R.E.";
    [ObservableProperty] private string observaciones = "";
    [ObservableProperty] private string articuloAviso = "";
    [ObservableProperty] private string fechaFactura = "";
    [ObservableProperty] private string numFactura = "";
    [ObservableProperty] private string aCuenta = "";
    [ObservableProperty] private string asientoAC = "";
    [ObservableProperty] private string fechaAC = "";
    [ObservableProperty] private string docRelacionadoEC = "";

    /// <summary>
    /// Setting AvisoRiesgoCliente also raises a notification for MostrarAvisoRiesgoCliente, so the
    /// warning's visibility follows its text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoRiesgoCliente))]
    private string avisoRiesgoCliente = "";

    private string _avisoDeLotesPendiente = string.Empty;
    /// <summary>
    /// Keyed by representative code and compared case-insensitively, so "r01" and "R01" share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, (decimal, bool)> _comisionesDeRepresentantes = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<FacturaOrigenLineaVisual> LineasOrigenFactura { get; } = [];

    private string _bandaRectificativa = "";

    [ObservableProperty] private string descripcionOperacion = "";
    [ObservableProperty] private string cliProRelacionadoEC = "";
    [ObservableProperty] private string fechaFacturaRelacionadoEC = "";

    /// <summary>
    /// Copies the labels from the config and normalizes the optional client: a blank value becomes
    /// null, and anything else is trimmed, so " 430 " becomes "430". It then loads either every
    /// header or only that client's headers.
    /// </summary>
    public DocumentoViewModel(DocumentoConfig config, string? codClienteInicial = null)
    {
        Config = config;
        TituloVentana = config.TituloVentana;
        EtiquetaNumero = config.EtiquetaNumero;
        TextoTipoDocumento = config.TextoTipoDocumento;
        _codClienteInicial = string.IsNullOrWhiteSpace(codClienteInicial) ? null : codClienteInicial.Trim();
        ReleerLasColumnasDeLaCabecera();
        CargarCamposBusqueda(new[] { "Número", "Cliente", "Nombre", "Fecha" });
        CargarRegistrosSinMostrar(_codClienteInicial == null
            ? _repository.ObtenerCabeceras(config)
            : _repository.ObtenerCabecerasDeCliente(config, _codClienteInicial));
        // Opens on the last header in the order the repository returned. With no headers, no
        // record is shown and the screen keeps its initial values.
        if (Registros.Count > 0)
        {
            IndiceActual = Registros.Count - 1;
            MostrarRegistroActual();
        }
    }

    /// <summary>
    /// Always leaves pending-line editing first. When the lock is active and the record does not
    /// match, it returns without changing the shown header or fields.
    /// </summary>
    protected override void MostrarRegistro(DocumentoCabecera registro)
    {
        EditandoLineaPendiente = false;
        if (_bloquearCabeceraDocumentoCliente && !RegistroCoincideConBloqueoCliente(registro))
        {
            return;
        }

        _cabeceraActual = registro;
        // The number properties are notified right after the current header changes, so bindings
        // read them again against the new header.
        OnPropertyChanged(nameof(NumeroOficialTexto));
        OnPropertyChanged(nameof(NumeroOficialCorto));
        OnPropertyChanged(nameof(MostrarNumeroOficial));
        OnPropertyChanged(nameof(NumeroOficialCrudo));
        // A shown record counts as already written and not new. ReservarNumeroSiEsNuevo therefore
        // does nothing for it, and CancelarEdicion never deletes it.
        _documentoEraNuevoAlAbrir = false;
        _cabeceraGuardadaFisicamente = true;
        CodCliente = registro.CodCliente;
        NombreCliente = registro.NombreCliente;
        NumeroDocumento = registro.Numero.ToString();
        Fecha = registro.Fecha;
        Seccion = registro.Seccion;
        CodAlmacen = registro.CodAlmacen;
        CodRepresentante = registro.CodRepresentante;
        CodTecnico = registro.CodTecnico;
        TipoTarifa = registro.TipoTarifa;
        DescuentoEnLinea = registro.DescuentoEnLinea;
        DescuentoComercial = registro.DescuentoComercial;
        DescuentoPP = registro.DescuentoPP;
        CodFormaPago = registro.CodFormaPago;
        CodTipoPago = registro.CodTipoPago;
        CodMoneda = registro.CodMoneda;
        CodIva = registro.CodIva;
        Comunitario = registro.Comunitario;
        SujetoPasivo = registro.SujetoPasivo;
        RetencionGarantia = registro.RetencionGarantia;
        PorcentajeRetencionGarantia = registro.PorCientoRetenGarantia;
        CodDireccion = registro.CodDireccion;
        CodDireccionEnvio = registro.CodDireccionEnvio;
        Destinatario = registro.Destinatario;
        Direccion = registro.Direccion;
        CodPostal = registro.CodPostal;
        Poblacion = string.Empty;
        Provincia = registro.Provincia;
        CodPais = registro.CodPais;
        CodAgenciaTransporte = registro.CodAgenciaTransporte;
        TipoPortes = registro.TipoPortes;
        ImportePorte = registro.ImportePorte;
        Bultos = registro.Bultos;
        Peso = registro.Peso;
        Volumen = registro.Volumen;
        CodContacto = registro.CodContacto;
        TotalDocumento = registro.Total;
        Observaciones = registro.Observacions;
        NumFactura = registro.NumFactura;
        ACuenta = registro.ACuenta;
        AsientoAC = registro.AsientoAC;
        FechaAC = registro.FechaAC;
        // Showing a record writes nothing back: the corrective fields are assigned under the guard
        // of their own load, which then reads this note's stored values.
        _cargandoRectificativa = true;
        try
        {
            Rectificativa = registro.Rectificativa;
            CliProRelacionadoEC = registro.CliProRelacionadoEC;
            DocRelacionadoEC = registro.DocRelacionadoEC;
            FechaFacturaRelacionadoEC = registro.FechaFacturaRelacionadoEC;
        }
        finally
        {
            _cargandoRectificativa = false;
        }
        // Loaded after the guarded block so that it runs once the stored corrective values are in
        // place.
        CargarRectificativaAlbaranDesdeAccess();
        DescripcionOperacion = registro.DescripcionOperacion;
        // The invoice date is kept only when the invoice number counts as informed. A NumFactura
        // of "0" or blank empties FechaFactura.
        FechaFactura = ValorFacturaInformado(NumFactura) ? registro.FechaFactura : string.Empty;
        // Related data and the lines load before the visibility refresh, so the computed flags see
        // the complete record.
        CargarDireccionesYContactos();
        CargarAgencia();
        CargarLineas(registro);
        ActualizarEstadoServidoVisual(registro);
        RefrescarVisibilidadAccionesDocumento();
    }

    /// <summary>
    /// Each criterion matches when its lock value is blank, or when it equals the record's value
    /// after trimming, ignoring case. A null record never matches. With a lock of client "C01",
    /// section "" and number "12", a record C01/A/12 matches because the section is not checked.
    /// The non-short-circuit &amp; evaluates all three criteria, but the result is the same as with
    /// &amp;&amp;.
    /// </summary>
    private bool RegistroCoincideConBloqueoCliente(DocumentoCabecera registro)
    {
        if (registro == null)
        {
            return false;
        }

        var coincideCliente = string.IsNullOrWhiteSpace(_bloqueoCodCliente)
            || string.Equals((registro.CodCliente ?? string.Empty).Trim(), _bloqueoCodCliente.Trim(), StringComparison.OrdinalIgnoreCase);
        var coincideSeccion = string.IsNullOrWhiteSpace(_bloqueoSeccion)
            || string.Equals((registro.Seccion ?? string.Empty).Trim(), _bloqueoSeccion.Trim(), StringComparison.OrdinalIgnoreCase);
        var coincideNumero = string.IsNullOrWhiteSpace(_bloqueoNumero)
            || string.Equals(registro.Numero.ToString().Trim(), _bloqueoNumero.Trim(), StringComparison.OrdinalIgnoreCase);
        return coincideCliente & coincideSeccion & coincideNumero;
    }

    /// <summary>
    /// Acts only on a header that was new when opened and has not been written yet. The repository
    /// returns the number to use. If it matches the current number, nothing changes. Otherwise the
    /// header, the number field, a lock that pointed at the old number, and the lines carrying the
    /// old number all move to the new one, and a warning is shown. For example, new document 57
    /// whose number another station took becomes 58: lines with NumDocumento 57 become 58, and a
    /// lock of "57" becomes "58", so the record still passes the lock when shown again.
    /// </summary>
    private void ReservarNumeroSiEsNuevo()
    {
        if (_cabeceraActual == null || !_documentoEraNuevoAlAbrir || _cabeceraGuardadaFisicamente)
        {
            return;
        }

        var numeroAnterior = _cabeceraActual.Numero;
        var numeroReservado = _repository.ReservarNumeroDeDocumentoNuevo(Config, _cabeceraActual);
        if (numeroReservado == numeroAnterior)
        {
            return;
        }

        _cabeceraActual.Numero = numeroReservado;
        var textoNumero = numeroReservado.ToString(CultureInfo.InvariantCulture);
        NumeroDocumento = textoNumero;
        // Compares the trimmed lock value with the old number in invariant text, ordinal and
        // case-sensitive.
        if (string.Equals(_bloqueoNumero.Trim(), numeroAnterior.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            _bloqueoNumero = textoNumero;
        }

        // Only lines still carrying the old number are changed. Lines with any other NumDocumento
        // keep it.
        foreach (var linea in Lineas)
        {
            if (linea.NumDocumento == numeroAnterior)
            {
                linea.NumDocumento = numeroReservado;
            }
        }

        ArticuloAviso = $"El número {numeroAnterior} lo acaba de usar otro puesto: este documento pasa a ser el {numeroReservado}.";
        ArticuloAvisoColor = "#B45309";
    }

    /// <summary>
    /// Does nothing unless both the client and the number are non-blank, so an earlier lock stays
    /// in force. A null or blank section is stored as empty, which means the section is not
    /// checked. All values are trimmed.
    /// </summary>
    public void ActivarBloqueoCabeceraDocumentoCliente(string codCliente, string seccion, string numero)
    {
        if (string.IsNullOrWhiteSpace(codCliente) || string.IsNullOrWhiteSpace(numero))
        {
            return;
        }

        _bloquearCabeceraDocumentoCliente = true;
        _bloqueoCodCliente = codCliente.Trim();
        _bloqueoSeccion = seccion?.Trim() ?? string.Empty;
        _bloqueoNumero = numero.Trim();
    }

    /// <summary>
    /// Clears the main header fields and all three collections. The remaining header fields are
    /// left as they are, and the invoice, served and origin state is reset by
    /// LimpiarEstadoVisualDelDocumento.
    /// </summary>
    protected override void LimpiarPantalla()
    {
        CodCliente = NombreCliente = NumeroDocumento = Fecha = Referencia = Seccion = "";
        Lineas.Clear();
        DireccionesEnvio.Clear();
        Contactos.Clear();
        LimpiarEstadoVisualDelDocumento();
    }

    /// <summary>
    /// Resets the served, invoice, corrective and invoice-origin state, notifies the origin
    /// properties derived from it, and then refreshes every action's visibility.
    /// </summary>
    private void LimpiarEstadoVisualDelDocumento()
    {
        DocumentoServido = false;
        NumFactura = string.Empty;
        FechaFactura = string.Empty;
        BandaRectificativa = string.Empty;
        AvisoOrigenFactura = string.Empty;
        LineasOrigenFactura.Clear();
        OnPropertyChanged(nameof(TextoOrigenDocumento));
        OnPropertyChanged(nameof(MostrarOrigenDocumento));
        OnPropertyChanged(nameof(MostrarOrigenFactura));
        OnPropertyChanged(nameof(MostrarAvisoOrigenFactura));
        RefrescarVisibilidadAccionesDocumento();
    }

    /// <summary>
    /// Runs three checks in order, and the first one that fails shows its message and keeps the
    /// record read-only. First, an invoiced document is refused, but only when the config asks for
    /// it. Next, an invoice that can no longer change is refused. Last, a supplier invoice is
    /// refused whenever there is a reason it cannot be edited.
    /// </summary>
    protected override void ModificarRegistro()
    {
        if (Config.BloquearSiFacturado && DocumentoRealmenteFacturado())
        {
            ArticuloAviso = "No se puede modificar el documento porque consta como facturado.";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        if (FacturaActualInmutable())
        {
            ArticuloAviso = "Esta factura ya está emitida y no se puede modificar (VERI*FACTU: una factura emitida es inalterable). Si hay que corregirla, usa \"Rectificar factura\".";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        if (EsFacturaDeProveedor)
        {
            // Re-reads the situation before reading the reason, so the decision uses the current
            // state. An empty reason means editing is allowed.
            ReleerLaSituacionDeLaFacturaDeProveedor();
            var motivo = MotivoParaNoEditarLaFacturaDeProveedor;
            if (motivo.Length > 0)
            {
                ArticuloAviso = motivo;
                ArticuloAvisoColor = "#C00000";
                return;
            }
        }

        // Clears any pending-line state so edit mode starts without a half-edited line.
        EditandoLineaPendiente = false;
        _lineaPendienteEsNueva = false;
        _numLineaPendienteOriginal = 0;
        IsEnEdicion = true;
        OnPropertyChanged(nameof(IsEnEdicion));
        OnPropertyChanged(nameof(DetalleSoloLectura));
        AvisarDeLosRecuadrosSinSitio();
        ArticuloAviso = "Modo edición";
        ArticuloAvisoColor = "#0000CC";
    }

    private bool DocumentoRealmenteFacturado()
    {
        return NumeroFacturaBloqueaDocumento(NumFactura);
    }

    /// <summary>
    /// An uninformed invoice number never blocks. For a client delivery note without an informed
    /// invoice date, an invoice number equal to the document's own number does not block either.
    /// Delivery note 120 with NumFactura "120" and no date is editable. With "121", or with any
    /// informed date, it is blocked.
    /// </summary>
    private bool NumeroFacturaBloqueaDocumento(string value)
    {
        if (!ValorFacturaInformado(value))
        {
            return false;
        }

        if (EsAlbaranCliente && !ValorFacturaInformado(FechaFactura))
        {
            if (string.Equals((value ?? string.Empty).Trim(), (NumeroDocumento ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Blank text and the listed zero amounts and zero or minimum-date texts count as not informed.
    /// Only these exact forms are treated this way: " 15 " and "0,0" both count as informed. The
    /// prefix checks also cover a minimum date followed by a time.
    /// </summary>
    private static bool ValorFacturaInformado(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var texto = value.Trim();
        if (texto.Equals("0", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("0,00", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("0.00", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("00/00/0000", StringComparison.OrdinalIgnoreCase)
            || texto.Equals("01/01/0001", StringComparison.OrdinalIgnoreCase)
            || texto.StartsWith("01/01/0001", StringComparison.OrdinalIgnoreCase)
            || texto.StartsWith("1/1/0001", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds a context of client, number, section and line count to the database error detail. When
    /// the detail mentions a zero-length string, in Spanish or English, it also appends a hint
    /// naming the optional codes to check.
    /// </summary>
    private string CrearMensajeErrorDocumento(Exception ex)
    {
        var detalle = DbEngineHelper.ExtraerDetalleError(ex);
        var contexto = $"Cliente={CodCliente}, Num={NumeroDocumento}, Seccion={Seccion}, Lineas={Lineas.Count}";
        var pista = string.Empty;
        if (detalle.Contains("longitud cero", StringComparison.OrdinalIgnoreCase) || detalle.Contains("zero-length", StringComparison.OrdinalIgnoreCase))
        {
            pista = " | Pista: Access no acepta cadena vacía en algún campo. Revisar campos opcionales vacíos como CodTecnico, CodRepresentante, CodIVA, CodDescuento o CodEstado.";
        }

        return detalle + " | " + contexto + pista;
    }

    /// <summary>
    /// Turns blank text into null and trims anything else, so "  " becomes null and " A1 " becomes
    /// "A1".
    /// </summary>
    private static string? NullIfWhiteSpaceDocumento(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A pending line blocks saving, unless it is a new, empty line; that one is dropped and the
    /// save goes on.
    /// </summary>
    protected override void AceptarEdicion()
    {
        if (EditandoLineaPendiente)
        {
            if (_lineaPendienteEsNueva && EsLineaVacia(LineaSeleccionada))
            {
                QuitarLineaPendienteVaciaEnMemoria();
                EditandoLineaPendiente = false;
                _lineaPendienteEsNueva = false;
                _numLineaPendienteOriginal = 0;
            }
            else
            {
                ArticuloAviso = "Acepta o cancela la línea antes de guardar el documento.";
                ArticuloAvisoColor = "#C00000";
                return;
            }
        }

        // Any exception from the steps below is shown as an error message. The assignments after
        // the saves are then skipped, so the document stays in edit mode.
        try
        {
            if (_cabeceraActual != null)
            {
                RecalcularTotalDocumentoBruto();
                ActualizarCabeceraDesdePantalla(_cabeceraActual);
                // ToList copies references to the same line objects. The renumbering done by
                // ReservarNumeroSiEsNuevo below therefore also reaches this snapshot.
                var lineas = Lineas.ToList();
                if (!_cabeceraGuardadaFisicamente)
                {
                    ReservarNumeroSiEsNuevo();
                }

                // The header is saved before the lines, so the lines are written against the
                // final, possibly reserved, number. The saved flag flips right after the header
                // write and the new flag after the lines. If GuardarLineas then throws, the header
                // counts as saved: a later cancel deletes it, and a later accept does not reserve again.
                _repository.GuardarCabecera(Config, _cabeceraActual, true, _documentoEraNuevoAlAbrir);
                _cabeceraGuardadaFisicamente = true;
                _repository.GuardarLineas(Config, _cabeceraActual, lineas);
                _documentoEraNuevoAlAbrir = false;
                PersistirTotalDocumentoBruto();
            }

            // Reached only when everything above succeeded. It leaves edit mode and refreshes the
            // read-only bindings.
            IsEnEdicion = false;
            OnPropertyChanged(nameof(IsEnEdicion));
            OnPropertyChanged(nameof(DetalleSoloLectura));
            AvisarDeLosRecuadrosSinSitio();
            ArticuloAviso = "Documento guardado correctamente";
            ArticuloAvisoColor = "#008000";
        }
        catch (Exception ex)
        {
            var mensaje = CrearMensajeErrorDocumento(ex);
            ArticuloAviso = "Error guardando documento: " + mensaje;
            ArticuloAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// Uses the same pending-line rule as AceptarEdicion: a new, empty line is dropped, and any
    /// other pending line blocks the cancel.
    /// </summary>
    protected override void CancelarEdicion()
    {
        if (EditandoLineaPendiente)
        {
            if (_lineaPendienteEsNueva && EsLineaVacia(LineaSeleccionada))
            {
                QuitarLineaPendienteVaciaEnMemoria();
                EditandoLineaPendiente = false;
                _lineaPendienteEsNueva = false;
                _numLineaPendienteOriginal = 0;
            }
            else
            {
                ArticuloAviso = "Acepta o cancela la línea antes de cancelar el documento.";
                ArticuloAvisoColor = "#C00000";
                return;
            }
        }

        // Applies to a new document whose header was already written, for example when the line
        // save failed in an earlier accept. Deletion errors are ignored. The flag is reset in
        // every case, so a later accept writes and reserves again.
        if (_documentoEraNuevoAlAbrir && _cabeceraGuardadaFisicamente && _cabeceraActual != null)
        {
            try
            {
                _repository.EliminarDocumento(Config, _cabeceraActual, Lineas.ToList(), false);
            }
            catch (Exception)
            {
            }
            finally
            {
                _cabeceraGuardadaFisicamente = false;
            }
        }

        // Leaves edit mode and shows the current record again. MostrarRegistro then resets the new
        // and written flags to those of a shown record.
        IsEnEdicion = false;
        OnPropertyChanged(nameof(DetalleSoloLectura));
        AvisarDeLosRecuadrosSinSitio();
        MostrarRegistroActual();
    }
}
