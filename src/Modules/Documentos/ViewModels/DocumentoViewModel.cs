using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

/// <summary>
/// ViewModel de un documento (presupuesto, pedido, albarán o factura) de venta o de compra.
/// </summary>
public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    // Cliente con el que se ha abierto la ventana.
    private readonly string? _codClienteInicial;
    public string? ClienteDeLaVentana => _codClienteInicial;

    private bool _cargandoLinea;
    private DocumentoCabecera? _cabeceraActual;
    private bool _bloquearCabeceraDocumentoCliente;
    private decimal _stockCantidadOriginal;
    private bool _lineaPendienteEsNueva;
    private int _numLineaPendienteOriginal;
    private bool _documentoEraNuevoAlAbrir;
    private bool _cabeceraGuardadaFisicamente;
    private bool _permitirCorregirSeleccionEspuria;

    [ObservableProperty] private bool comunitario;
    [ObservableProperty] private bool sujetoPasivo;
    [ObservableProperty] private bool retencionGarantia;
    
    /// <summary>
    /// Holds the whole address object, while CodDireccionEnvio holds only a code. Each raises its
    /// own change notification.
    /// </summary>
    [ObservableProperty] private DireccionDocumento? direccionEnvioSeleccionada;
    [ObservableProperty] private ContactoDocumento? contactoSeleccionado;
    
    [ObservableProperty] private DocumentoLinea? lineaSeleccionada;

    // Solo se ven en las compras con lote. En una venta no se toca.
    [ObservableProperty] private bool mostrarLoteLinea;
    private HashSet<string>? _articulosConLotes;

    // Solo se ven en un documento que lleve talla o color, y con las tallas activas.
    [ObservableProperty] private bool mostrarTallasLinea;
    private HashSet<string>? _articulosConTallas;

    /// <summary>
    /// Flags whether the pending-line fields are in edit mode; the line-edit fields below only
    /// matter while this is true.
    /// </summary>
    [ObservableProperty] private bool editandoLineaPendiente;
    [ObservableProperty] private bool hayIrpfDocumento;
    [ObservableProperty] private bool hayRecargoDocumento;
    [ObservableProperty] private bool rectificativa;
    [ObservableProperty] private bool documentoServido;

    private SolvaDor.Shared.Documentos.SituacionFacturaDeProveedor? _situacionFacturaProveedor;

    public const string TipoPagoContado = "C";

    private bool _aceptandoLinea;
    private (string Codigo, (decimal, decimal, decimal) Porcentajes)? _descuentoComercialRecordado;
    private (string Codigo, decimal Porcentaje)? _ivaPortesRecordado;
    private (string Cod, decimal Pct, bool Comunitario, bool Extra, bool Obligatorio, bool Sini)? _irpfClienteRecordado;
    private DateTime? _caducidadDeLaLinea;
    private bool _bandaEsAviso;
    private bool _cargandoRectificativa;
    private bool _autocompletandoRectificativa;

    public SolvaDor.Modules.Cartera.Services.GeneracionRecibosAlFacturarService GeneracionRecibosService => _generacionRecibosService;

    public DocumentoConfig Config { get; }

    public bool EsCompraConLotes => MostrarLoteLinea && ContextoEsProveedor;

    // Tallas y colores: solo en presupuestos y albaranes (de venta o de compra),
    // nunca en una factura.
    public bool DocumentoConTallas => EsDocumentoConTallas && AccessVariantesRepository.EstaActivo();

    private bool EsDocumentoConTallas =>
        !EsFacturaDeCualquierTipo
        && (string.Equals(Config.TablaLineas, "VenPrevLin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Config.TablaLineas, "ComPrevLin", StringComparison.OrdinalIgnoreCase)
            || EsAlbaranConLotes);   // un albaran de una compra o de una venta: tallas y color

    private HashSet<string> ArticulosConTallas()
    {
        // The list is read once per view model and cached; a failed read caches an empty set, so
        // no article shows sizes until the screen is opened again.
        if (_articulosConTallas != null) return _articulosConTallas;

        try
        {
            using var conexion = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
            conexion.Open();
            // Outside presupuestos and albaranes the set stays empty without touching the
            // database, so MostrarTallasLinea is always false there.
            _articulosConTallas = EsDocumentoConTallas
                ? AccessVariantesRepository.LosQueLlevanTallas(conexion)
                : new HashSet<string>();
        }
        catch (Exception)
        {
            _articulosConTallas = new HashSet<string>();
        }

        return _articulosConTallas;
    }

    private bool ComprobarTallasYColores(out string aviso)
    {
        aviso = string.Empty;
        // With the size and colour boxes hidden there is nothing to check and the line is
        // accepted.
        if (!MostrarTallasLinea) return true;

        string talla = LineaCodTalla?.Trim() ?? string.Empty;
        string color = LineaCodColor?.Trim() ?? string.Empty;
        // A line with neither size nor colour is still accepted; only the warning is filled in.
        if (talla.Length == 0 && color.Length == 0)
        {
            aviso = SolvaDor.Shared.I18n.LanguageService.T("Tallas.Aviso.SinTalla");
            return true;
        }

        try
        {
            using var conexion = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
            conexion.Open();

            // Que la talla y el color existan en sus tablas, y que haya stock vendible.
            string? problema = talla.Length > 0 && !AccessVariantesRepository.ExisteElCodigo(conexion, "Tallas", "CodTalla", talla)
                ? SolvaDor.Shared.I18n.LanguageService.T("Tallas.Aviso.NoExisteTalla").Replace("{0}", talla)
                : color.Length > 0 && !AccessVariantesRepository.ExisteElCodigo(conexion, "Colores", "CodColor", color)
                    ? SolvaDor.Shared.I18n.LanguageService.T("Tallas.Aviso.NoExisteColor").Replace("{0}", color)
                    : null;
            // An unknown size or colour is the only case that rejects the line; it is checked
            // before stock, and size before colour, so only the first problem is shown.
            if (problema != null)
            {
                ArticuloAviso = problema;
                ArticuloAvisoColor = "#C00000";
                return false;
            }

            // Only a sales delivery note checks variant stock; quotes and purchases stop after the
            // existence check.
            if (!EsAlbaranConLotes || ContextoEsProveedor) return true;   // una compra no mira el stock de la variante

            string articulo = LineaCodArticulo?.Trim() ?? string.Empty;
            string almacen = LineaCodAlmacen?.Trim() ?? string.Empty;
            decimal disponible = AccessVariantesRepository.Cantidad(conexion, null, articulo, almacen, talla, color);

            // La propia linea de una linea existente ya cuenta: lo que se le pide como
            // mucho es lo que hay mas lo que ella misma habia gastado.
            if (string.Equals(_stockCodArticuloOriginal?.Trim(), articulo, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_stockCodAlmacenOriginal?.Trim(), almacen, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_stockTallaOriginal?.Trim(), talla, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_stockColorOriginal?.Trim(), color, StringComparison.OrdinalIgnoreCase))
            {
                disponible += _stockCantidadOriginal;
            }

            // Asking for more than is available only sets a warning and still returns true; the
            // line is not blocked.
            if (ParseDecimalLinea(LineaCantidad) > disponible)
            {
                aviso = SolvaDor.Shared.I18n.LanguageService.T("Tallas.Aviso.NoLlega")
                    .Replace("{0}", disponible.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture));
            }
        }
        catch (Exception) { /* sin parar el documento por esto */ }

        return true;
    }

    /// <summary>
    /// Mueve el stock de la talla y el color de la línea cuando se mueve el
    /// StockActual de un artículo que lleva tallas.
    /// </summary>
    private void MoverVarianteDeLaLinea(string codArticulo, string codAlmacen, string talla, string color, string campo, decimal delta)
    {
        // Only moves of StockActual carry the variant stock along; any other stock field leaves
        // sizes and colours untouched.
        if (!string.Equals(campo, "StockActual", StringComparison.OrdinalIgnoreCase)) return;
        // Articles without sizes have no variant rows, so nothing is moved for them.
        if (!ArticulosConTallas().Contains(codArticulo.Trim())) return;

        try
        {
            using var conexion = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
            conexion.Open();
            AccessVariantesRepository.Mover(conexion, null, codArticulo, codAlmacen, talla, color, delta);
        }
        catch (Exception ex)
        {
            ArticuloAviso = SolvaDor.Shared.I18n.LanguageService.T("Tallas.Aviso.NoSeHaMovido") + " " + ex.Message;
            ArticuloAvisoColor = "#C00000";
        }
    }

    private bool EsAlbaranConLotes => string.Equals(Config.TablaLineas, "VenAlbaLin", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(Config.TablaLineas, "ComAlbaLin", StringComparison.OrdinalIgnoreCase);

    private HashSet<string> ArticulosConLotes()
    {
        // Cached like the size list: read once, and an error leaves an empty set until the screen
        // is reopened.
        if (_articulosConLotes != null) return _articulosConLotes;

        try
        {
            using var conexion = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
            conexion.Open();
            // Lots only apply to delivery notes of sale or purchase; other documents get an empty
            // set without querying.
            _articulosConLotes = EsAlbaranConLotes
                ? AccessLotesRepository.LosQueLlevanLotes(conexion)
                : new HashSet<string>();
        }
        catch (Exception)
        {
            _articulosConLotes = new HashSet<string>();
        }

        return _articulosConLotes;
    }

    private void ActualizarVisibilidadLote()
    {
        // Both visibilities are recomputed from the line's article, so a change of article must
        // call this again.
        MostrarLoteLinea = ArticulosConLotes().Contains(LineaCodArticulo?.Trim() ?? string.Empty);
        MostrarTallasLinea = ArticulosConTallas().Contains(LineaCodArticulo?.Trim() ?? string.Empty);

        // Si el lote ya esta en las existencias, se trae su caducidad.
        LoteDisponible? lote = ElLoteDeLaLinea();
        // The expiry is always overwritten here, so an unknown lot clears any date typed before.
        LineaCaducidad = lote == null ? string.Empty : TextoCaducidad(lote);
    }

    /// <summary>
    /// La caducidad del lote como texto dd/MM/yyyy, o vacío si no tiene.
    /// </summary>
    private static string TextoCaducidad(LoteDisponible lote)
        => lote.Caducidad?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// El lote de la linea en el almacen de la linea, si ya esta en las existencias.
    /// </summary>
    private LoteDisponible? ElLoteDeLaLinea()
    {
        string lote = LineaLote?.Trim() ?? string.Empty;
        string almacen = LineaCodAlmacen?.Trim() ?? string.Empty;
        // Lots are only looked up in a purchase with lots and when both lot and warehouse are
        // filled; otherwise null, meaning unknown.
        if (!EsCompraConLotes || lote.Length == 0 || almacen.Length == 0) return null;

        try
        {
            using var conexion = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
            conexion.Open();
            // The lot is matched ignoring case; the first match wins if the same lot appears more
            // than once.
            return AccessLotesRepository.Disponibles(conexion, null, LineaCodArticulo!.Trim(), almacen)
                .FirstOrDefault(l => string.Equals(l.Lote, lote, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Cuando la casilla del lote y el almacen de la linea tienen algo, se mira si el
    /// lote ya existe alli y se trae su caducidad. Solo se mira cuando hay lote y
    /// almacen juntos, porque sin los dos no se sabe que lote es.
    /// </summary>
    private void TraerLaCaducidadSiElLoteExiste()
    {
        LoteDisponible? lote = ElLoteDeLaLinea();
        // Unlike ActualizarVisibilidadLote, a lot that is not found leaves the typed expiry as it
        // is.
        if (lote != null) LineaCaducidad = TextoCaducidad(lote);
    }

    public bool MostrarBotonesNuevaLinea => !EditandoLineaPendiente;
    public bool MostrarBotonAceptarLinea => EditandoLineaPendiente;
    public bool DetalleSoloLectura => !IsEnEdicion;

    /// <summary>
    /// Por qué un recuadro de la cabecera no se puede tocar: su tabla no tiene dónde
    /// guardar el dato.
    /// </summary>
    public string AvisoRecuadroSinSitio => Config.EsFactura
        ? "En una factura este dato no se guarda: es del albarán del que sale la factura. La tabla de facturas no tiene esa columna."
        : "Este tipo de documento no tiene dónde guardar este dato: su tabla no tiene esa columna. Se arregla pasando «Actualizar» a la empresa (Permisos > Empresas), si esa columna existe ya.";

    /// <summary>
    /// Vuelve a leer las columnas de la cabecera y avisa de los recuadros que dependen
    /// de ellas.
    /// </summary>
    private void ReleerLasColumnasDeLaCabecera()
    {
        _columnasDeLaCabecera = _repository.ColumnasDeLaCabecera(Config);
        AvisarDeLosRecuadrosSinSitio();
    }

    // Si hay dónde guardar un dato de la cabecera. Vacío = aún no ha llegado la lista
    // de columnas: se deja editar.
    private bool HaySitioPara(string campo)
        => _columnasDeLaCabecera.Count == 0
           || SolvaDor.Shared.Data.PerdidaAlGuardar.TieneSitioDondeGuardarse(campo, _columnasDeLaCabecera);

    /// <summary>
    /// A box is read-only either outside edit mode or when its table cannot store the field.
    /// </summary>
    private bool SoloLectura(string campo) => DetalleSoloLectura || !HaySitioPara(campo);

    // Una propiedad por recuadro de la cabecera que puede perderse: es de solo lectura
    // si no se está editando o si su tabla no tiene dónde guardar el dato.
    public bool SoloLecturaAlmacen => SoloLectura("CodAlmacen");
    public bool SoloLecturaTecnico => SoloLectura("CodTecnico");
    public bool SoloLecturaTipoTarifa => SoloLectura("TipoTarifa");
    public bool SoloLecturaDescuentoEnLinea => SoloLectura("DescuentoEnLinea");
    public bool SoloLecturaDescuentoComercial => SoloLectura("DescuentoComercial");
    public bool SoloLecturaIva => SoloLectura("CodIva");
    public bool SoloLecturaAgenciaTransporte => SoloLectura("CodAgenciaTransporte");
    public bool SoloLecturaTipoPortes => SoloLectura("TipoPortes");
    public bool SoloLecturaImportePorte => SoloLectura("ImportePorte");
    public bool SoloLecturaBultos => SoloLectura("Bultos");
    public bool SoloLecturaPeso => SoloLectura("Peso");
    public bool SoloLecturaVolumen => SoloLectura("Volumen");
    public bool SoloLecturaProvincia => SoloLectura("Provincia");
    public bool SoloLecturaObservaciones => SoloLectura("Observacions");
    public bool SoloLecturaComunitario => SoloLectura("Comunitario");

    /// <summary>
    /// Recuadros cuya tabla no tiene dónde guardar el dato, se esté editando o no.
    /// </summary>
    public bool BloqueadoAlmacen => !HaySitioPara("CodAlmacen");
    public bool BloqueadoTecnico => !HaySitioPara("CodTecnico");
    public bool BloqueadoIva => !HaySitioPara("CodIva");
    public bool BloqueadoAgenciaTransporte => !HaySitioPara("CodAgenciaTransporte");

    private void AvisarDeLosRecuadrosSinSitio()
    {
        // These properties are computed, so bindings only refresh when notified; any new
        // SoloLectura or Bloqueado property must be added to this list.
        foreach (string propiedad in new[]
                 {
                     nameof(SoloLecturaAlmacen), nameof(SoloLecturaTecnico), nameof(SoloLecturaTipoTarifa),
                     nameof(SoloLecturaDescuentoEnLinea), nameof(SoloLecturaDescuentoComercial), nameof(SoloLecturaIva),
                     nameof(SoloLecturaAgenciaTransporte), nameof(SoloLecturaTipoPortes), nameof(SoloLecturaImportePorte),
                     nameof(SoloLecturaBultos), nameof(SoloLecturaPeso), nameof(SoloLecturaVolumen),
                     nameof(SoloLecturaProvincia), nameof(SoloLecturaObservaciones), nameof(SoloLecturaComunitario),
                     nameof(BloqueadoAlmacen), nameof(BloqueadoTecnico), nameof(BloqueadoIva),
                     nameof(BloqueadoAgenciaTransporte), nameof(AvisoRecuadroSinSitio)
                 })
        {
            OnPropertyChanged(propiedad);
        }
    }

    /// <summary>
    /// Si el número de factura del documento lo bloquea.
    /// </summary>
    public bool DocumentoFacturado => NumeroFacturaBloqueaDocumento(NumFactura);

    /// <summary>
    /// The type is guessed from the visible texts and table names, lower-cased and without accents,
    /// so «Albarán» and "albaran" both match.
    /// </summary>
    private string ContextoTipoDocumentoVisual =>
        string.Join(" ",
            TituloVentana ?? string.Empty,
            EtiquetaNumero ?? string.Empty,
            TextoTipoDocumento ?? string.Empty,
            Config.TipoDocumento.ToString(),
            Config.TablaCabecera ?? string.Empty,
            Config.TablaLineas ?? string.Empty)
        .ToLowerInvariant()
        .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");

    private bool ContextoEsAlbaran => ContextoTipoDocumentoVisual.Contains("albar");
    private bool ContextoEsPedido => ContextoTipoDocumentoVisual.Contains("pedido");
    /// <summary>
    /// "prev" also catches the VenPrevLin and ComPrevLin table names.
    /// </summary>
    private bool ContextoEsPresupuesto => ContextoTipoDocumentoVisual.Contains("presup")
                                       || ContextoTipoDocumentoVisual.Contains("prev");

    public bool MostrarAvisoRiesgoCliente => !string.IsNullOrWhiteSpace(AvisoRiesgoCliente);

    /// <summary>
    /// Any header table starting with "Com" counts as purchase, even if the type enum says
    /// otherwise.
    /// </summary>
    public bool ContextoEsProveedor => ContextoTipoDocumentoVisual.Contains("proveedor")
              || Config.TipoDocumento == TipoDocumento.PresupuestoProveedor
              || Config.TipoDocumento == TipoDocumento.PedidoProveedor
              || Config.TipoDocumento == TipoDocumento.AlbaranProveedor
              || Config.TablaCabecera.StartsWith("Com", StringComparison.OrdinalIgnoreCase);

    public bool EsFacturaCliente => !ContextoEsProveedor && (Config.EsFactura
              || ContextoTipoDocumentoVisual.Contains("factura"));

    /// <summary>
    /// Order matters: a text that mentions both pedido and presupuesto is treated as a pedido,
    /// never as a presupuesto.
    /// </summary>
    public bool EsPresupuestoCliente => !Config.EsFactura
              && !EsFacturaCliente
              && !ContextoEsPedido
              && !ContextoEsAlbaran
              && (ContextoEsPresupuesto || Config.TipoDocumento == TipoDocumento.PresupuestoCliente);

    public bool EsPedidoCliente => !Config.EsFactura
              && !EsFacturaCliente
              && (ContextoEsPedido || (Config.TipoDocumento == TipoDocumento.PedidoCliente
                  && !ContextoEsPresupuesto
                  && !ContextoEsAlbaran));

    public bool EsAlbaranCliente => !Config.EsFactura
              && !EsFacturaCliente
              && (ContextoEsAlbaran || Config.TipoDocumento == TipoDocumento.AlbaranCliente);

    /// <summary>Tipo de documento que la clase de reglas reconoce.</summary>
    private string TipoParaLasReglas => !Config.EsFactura
        ? Config.TipoDocumento.ToString()
        : (ContextoEsProveedor ? "FacturaProveedor" : "FacturaCliente");

    /// <summary>Si este tipo de documento se puede duplicar.</summary>
    public bool MostrarBotonDuplicar => SolvaDor.Shared.Documentos.ReglasDuplicarDocumento.SePuedeDuplicar(
        TipoParaLasReglas, EsTpv, EsVentaDeMostrador);

    public SolvaDor.Shared.Documentos.QueSeDuplica LoQueSeEstaDuplicando =>
        SolvaDor.Shared.Documentos.ReglasDuplicarDocumento.LoQueSeDuplica(TipoParaLasReglas);

    /// <summary>Sección de la que nace el duplicado: la del documento abierto, o 0 si no
    /// tiene ninguna.</summary>
    public string LaSeccionConLaQueNaceElDuplicado => string.IsNullOrWhiteSpace(_cabeceraActual?.Seccion)
        ? "0"
        : _cabeceraActual!.Seccion!.Trim();

    public int ElNumeroDelOriginalParaDuplicar => _cabeceraActual?.Numero ?? 0;

    public SolvaDor.Shared.Documentos.LoQueHayQueSaberAlDuplicar LoQueHayQueSaberAntesDeDuplicar(
        string codTerceroNuevo, DateTime fechaNueva)
    {
        // Blank codes are skipped and repeated ones counted once, ignoring case.
        var articulos = Lineas.Select(l => l.CodArticulo ?? "")
                              .Where(c => c.Trim().Length > 0)
                              .Distinct(StringComparer.OrdinalIgnoreCase)
                              .ToList();

        // Con más de 200 artículos no se mira ninguno: se dice cuántos quedan sin
        // mirar, en vez de decir que no hay ninguno descatalogado sin haberlo mirado.
        bool hayMasDelTope = articulos.Count > 200;

        return new SolvaDor.Shared.Documentos.LoQueHayQueSaberAlDuplicar
        {
            CambiaElTercero = !string.Equals((codTerceroNuevo ?? "").Trim(),
                                             (CodCliente ?? "").Trim(),
                                             StringComparison.OrdinalIgnoreCase),
            
            ArticulosQueYaNoValen = hayMasDelTope
                ? new List<string>()
                : _repository.LosArticulosQueYaNoValen(articulos),
       
            ArticulosSinMirar = hayMasDelTope ? articulos.Count : 0,
            EjercicioDelOriginal = SolvaDor.Shared.Documentos.ReglasDuplicarDocumento
                .ElEjercicioDe(_cabeceraActual?.Fecha),
            EjercicioDeLaFechaNueva = fechaNueva.Year
        };
    }

    /// <summary>
    /// Por qué no se puede duplicar ahora mismo, para que el motivo esté en criterio y no
    /// repetido a mano en la ventana. Vacío = se puede.
    /// </summary>
    public string PorQueNoSePuedeDuplicarAhora()
    {
        // The duplicate is built from the saved data, so an unsaved edit is refused before the
        // shared rules are asked.
        if (IsEnEdicion)
        {
            return SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.GuardaPrimero",
                "Este documento está en edición. Acepta o cancela los cambios antes de duplicarlo: lo que se duplica es lo que está guardado.");
        }

        return SolvaDor.Shared.Documentos.ReglasDuplicarDocumento.PorQueNoSePuedeDuplicar(
            TipoParaLasReglas, EsTpv, EsVentaDeMostrador,
            _cabeceraActual?.Numero ?? 0, Lineas.Count);
    }

    /// <summary>
    /// El siguiente número libre del documento que se duplica, en la sección elegida, para
    /// proponerlo en el recuadro. 0 si la consulta falla.
    /// </summary>
    public int ElSiguienteNumeroParaDuplicar(string seccion)
    {
        // 0 is returned on any error, so the box must treat 0 as no proposal.
        try { return _repository.ObtenerSiguienteNumeroDocumento(Config, seccion); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Si el número que la ventana propone no lo usa ya otro documento.
    /// </summary>
    public bool EstaLibreElNumeroParaDuplicar(string seccion, int numero)
        => _repository.EstaLibreElNumero(Config, seccion, numero);

    /// <summary>
    /// El duplicado va desde este mismo documento.
    ///
    /// Cliente/proveedor, número, fecha y sección los decide la ventana y se los pasa.
    /// El fallo de no poder duplicar lanza excepción.
    /// </summary>
    public int DuplicarElDocumentoActual(string codTercero, string nombreTercero,
        int numero, bool elNumeroLoPoneElPrograma, DateTime fecha, string seccion,
        DateTime? fechaEntrega)
    {
        if (_cabeceraActual == null)
        {
            throw new InvalidOperationException("No hay ningún documento abierto.");
        }

        // No se duplica un documento cuya situación no permite partir de él.
        if (!MostrarBotonDuplicar)
        {
            throw new InvalidOperationException("Este tipo de documento no se puede duplicar.");
        }

        // Las líneas se pasan desde esta ventana.
        return _repository.DuplicarDocumento(Config, _cabeceraActual, Lineas.ToList(), codTercero, nombreTercero,
                                             numero, elNumeroLoPoneElPrograma, fecha, seccion, fechaEntrega);
    }

    /// <summary>
    /// Siempre visible en un presupuesto de cliente.
    /// </summary>
    public bool MostrarBotonPasarPedido => EsPresupuestoCliente;

    /// <summary>
    /// Aceptar un pedido solo se ofrece mientras todavía no está servido.
    /// </summary>
    public bool MostrarBotonAceptarPedido => EsPedidoCliente && !DocumentoServido;

    /// <summary>Marca visual para cuando el pedido sí está ya servido: en vez de
    /// esconder el botón sin más, deja claro el motivo.</summary>
    public bool MostrarMarcaPedidoServido => EsPedidoCliente && DocumentoServido;

    // Si la ventana es la del tpv.
    public bool EsTpv => Config.EsTpv;

    // Facturar un albarán de cliente todavía sin facturar, fuera del tpv.
    public bool MostrarBotonFacturarAlbaran
        => EsAlbaranCliente && !DocumentoFacturado && !EsTpv;

    // En el tpv, cobrar un albarán de cliente que todavía no está facturado.
    public bool MostrarBotonCobrarTpv => EsTpv && EsAlbaranCliente && !DocumentoFacturado;

    // Solo se pregunta antes de facturar si la empresa lo tiene marcado y no es el tpv.
    public bool PreguntarAntesDeFacturarEnEstaVentana =>
        PreguntarAntesDeFacturar && !EsTpv;

    // El antiguo "deshacer factura" se elimina de esta ventana. La rectificativa se
    // lanza aparte y deja intacto el documento bloqueado.
    public bool MostrarBotonDeshacerFactura => false;
        
    /// <summary>
    /// Si el documento es una factura de proveedor.
    /// </summary>
    public bool EsFacturaDeProveedor => ContextoEsProveedor && Config.EsFactura;

    /// <summary>
    /// Lee de dónde sale la factura de proveedor cargada y refresca
    /// <see cref="FacturaDeProveedorVieneDeAlbaran"/> y el botón de deshacer.
    /// </summary>
    private void ReleerLaSituacionDeLaFacturaDeProveedor()
    {
        // Cleared first so a failed read leaves it null and the undo button hidden, never the
        // previous invoice's state.
        _situacionFacturaProveedor = null;
        try
        {
            // A new invoice with number 0 has no origin to read yet.
            if (EsFacturaDeProveedor && _cabeceraActual != null && _cabeceraActual.Numero > 0)
            {
                _situacionFacturaProveedor = _repository.SituacionDeLaFacturaDeProveedor(Config, _cabeceraActual);
            }
        }
        catch (Exception)
        {
            // Si no se puede leer, la situación queda sin saber y no se deshace nada.
        }

        // These properties depend on the field just reread, so they are refreshed even when the
        // read failed.
        OnPropertyChanged(nameof(MostrarBotonDeshacerFacturaProveedor));
        OnPropertyChanged(nameof(FacturaDeProveedorVieneDeAlbaran));
        OnPropertyChanged(nameof(MotivoParaNoEditarLaFacturaDeProveedor));
    }

    /// <summary>
    /// Si la factura de proveedor cargada viene de un albarán.
    /// </summary>
    public bool FacturaDeProveedorVieneDeAlbaran =>
        _situacionFacturaProveedor != null
        && _situacionFacturaProveedor.Origen == SolvaDor.Shared.Documentos.OrigenFacturaProveedor.DeAlbaran;

    /// <summary>
    /// El botón de deshacer sale solo si la factura viene de un albarán.
    /// </summary>
    public bool MostrarBotonDeshacerFacturaProveedor => FacturaDeProveedorVieneDeAlbaran;

    /// <summary>
    /// Por qué no se puede editar la factura de proveedor cargada. Vacío = se puede, o
    /// no se sabe de dónde sale.
    /// </summary>
    public string MotivoParaNoEditarLaFacturaDeProveedor
    {
        get
        {
            // Unknown origin returns empty, which here means editable; callers cannot tell it
            // apart from an allowed edit.
            if (_situacionFacturaProveedor == null) return "";

            var decision = SolvaDor.Shared.Documentos.ReglasFacturaDeProveedor.PuedeEditarse(_situacionFacturaProveedor);
            return decision.SePuede ? "" : decision.PorQueNo;
        }
    }

    /// <summary>
    /// El mismo veredicto que se da al pulsar «Deshacer esta factura», sin tocar nada.
    /// Vacío = se puede.
    /// </summary>
    public string ValidarDeshacerFacturaDeProveedor()
    {
        if (!this.EsFacturaDeProveedor)
        {
            return "Esto solo vale para una factura de proveedor.";
        }

        // Se relee aquí mismo, y no lo que hubiera en el campo: la factura se puede
        // haber guardado justo antes.
        ReleerLaSituacionDeLaFacturaDeProveedor();
        if (_situacionFacturaProveedor == null)
        {
            return "No se ha podido averiguar de dónde sale esta factura, así que no se deshace nada.";
        }

        var decision = SolvaDor.Shared.Documentos.ReglasFacturaDeProveedor.PuedeDeshacerse(_situacionFacturaProveedor);
        return decision.SePuede ? "" : decision.PorQueNo;
    }

    /// <summary>
    /// El texto de la confirmación: enumera lo que se va a borrar.
    /// </summary>
    public string TextoConfirmacionDeshacerFacturaDeProveedor()
    {
        // Uses the state left by the last reread, so ValidarDeshacerFacturaDeProveedor should run
        // first.
        return _situacionFacturaProveedor == null
            ? ""
            : SolvaDor.Shared.Documentos.ReglasFacturaDeProveedor.TextoDeLaConfirmacion(
                _situacionFacturaProveedor, _cabeceraActual?.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
    }

    public string DeshacerFacturaDeProveedorConfirmado()
    {
        if (_cabeceraActual == null)
        {
            throw new InvalidOperationException("No hay ninguna factura abierta.");
        }

        // No validation is repeated here; the caller is expected to have validated and confirmed.
        return _repository.DeshacerFacturaDeProveedor(Config, _cabeceraActual);
    }

    // ===================== RECTIFICATIVA VERI*FACTU =====================

    /// <summary>Solo en una factura de cliente: la rectificativa es una factura nueva que
    /// anula una que ya tiene número oficial. En presupuestos, pedidos y albaranes no
    /// tiene sentido y no se ofrece.</summary>
    public bool MostrarBotonRectificarFactura => EsFacturaCliente;

    /// <summary>Ver el registro en una factura de cliente o en un albarán que se
    /// puede facturar.</summary>
    public bool MostrarBotonVerRegistro => EsFacturaCliente || MostrarBotonFacturarAlbaran;
    
    // Una factura de cliente ya cargada no se modifica: se corrige con una rectificativa.
    private bool FacturaActualInmutable() => EsFacturaCliente && _cabeceraActual != null;

    /// <summary>El número oficial guardado, sin recortar, con su título.</summary>
    public string NumeroOficialTexto => string.IsNullOrWhiteSpace(_cabeceraActual?.NumSerieFactura)
        ? ""
        : "Nº de factura (VERI*FACTU): " + _cabeceraActual.NumSerieFactura.Trim();

    /// <summary>El mismo número pero en una sola línea y con el título pegado, para la
    /// franja de estado de la ventana.</summary>
    public string NumeroOficialCorto => string.IsNullOrWhiteSpace(_cabeceraActual?.NumSerieFactura)
        ? ""
        : "VERI*FACTU  " + _cabeceraActual.NumSerieFactura.Trim();

    /// <summary>
    /// The official number and the XML button only show on a customer invoice that already has a
    /// number.
    /// </summary>
    public bool MostrarNumeroOficial => EsFacturaCliente && NumeroOficialTexto.Length > 0;
    public bool MostrarBotonGuardarXmlRegistro => EsFacturaCliente && NumeroOficialTexto.Length > 0;

    // El número oficial tal y como está guardado, sin título, para mirar su formato.
    // Vacío si no hay número.
    public string NumeroOficialCrudo => (_cabeceraActual?.NumSerieFactura ?? "").Trim();

    /// <summary>Si el número oficial de esta factura es de la serie S, la de un ticket
    /// simplificado.</summary>
    public bool EsTicketSimplificado
    {
        get
        {
            // Anything that does not parse as an official number counts as not simplified.
            return SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.TryParse(
                this.NumeroOficialCrudo, out _, out var serie, out _, out _)
                && serie == 'S';
        }
    }

    /// <summary>Si esta factura es un ticket simplificado S, se puede volver a facturar
    /// a nombre del cliente.</summary>
    public bool MostrarBotonFacturarANombreDelCliente => EsFacturaCliente && EsTicketSimplificado;
    /// <summary>
    /// A counter sale already invoiced in the POS that is not a simplified S ticket can be
    /// exchanged instead of reinvoiced.
    /// </summary>
    public bool MostrarBotonCanjearTicketsDesdeTpv => EsTpv && EsVentaDeMostrador && DocumentoFacturado && !MostrarBotonFacturarANombreDelCliente;
}
