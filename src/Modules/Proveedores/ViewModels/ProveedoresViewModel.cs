/*
 * View model for the supplier maintenance screen. At construction it loads the search fields, the
 * full supplier grid rows and the supplier records. Each filter pass first works out which grid
 * rows match the two search boxes. It then refreshes the visible grid and lets the base class
 * narrow the records to the codes of those rows. Showing a record looks up its row in the visible
 * grid and loads the full details from that row. The five tax-type flags are kept mutually
 * exclusive under a reentrancy guard, and a combined NIF and territory warning is rebuilt on
 * demand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Interfaz;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels;

public partial class ProveedoresViewModel : RegistroViewModelBase<Proveedor>
{
    /// <summary>
    /// Grid row matching the record currently shown; MostrarRegistro sets it when it finds the
    /// supplier's row in ProveedorGridRows.
    /// </summary>
    [ObservableProperty]
    private LookupRow? proveedorGridSeleccionado;
    [ObservableProperty]
    private Proveedor? proveedorSeleccionado;

    [ObservableProperty]
    private bool modoIva;
    private bool _sincronizarNombreFiscalNuevoProveedor;
    private bool _actualizandoNombreFiscalDesdeNombre;
    private bool _pendienteCrearDireccionInicialDesdeDatosExternos;

    [ObservableProperty]
    private bool sujetoPasivo;

    [ObservableProperty]
    private bool comunitario;

    [ObservableProperty]
    private bool extraComunitario;
    [ObservableProperty]
    private bool territorioSinIva;
    /// <summary>
    /// Reentrancy guard for AplicarTipoIvaExclusivo. While it is true, the flags that method clears
    /// do not start another exclusive pass.
    /// </summary>
    private bool _sincronizandoTipoIvaProveedor;
    /// <summary>
    /// Population lookup per supplier. It is built lazily only when searching by "(Poblacion)" with
    /// text in the first box, and reset to null whenever the grid rows are reloaded so it is
    /// rebuilt against the new rows.
    /// </summary>
    private Dictionary<string, List<string>>? _poblacionesParaFiltrar;
    /// <summary>
    /// Rows that passed the last filter pass. While it is null, Filtrar returns every record
    /// unchanged and the grid shows all rows.
    /// </summary>
    private List<LookupRow>? _filasQuePasan;

    [ObservableProperty]
    private bool reEquivalencia;
    [ObservableProperty]
    private bool criterioCaja;
    [ObservableProperty]
    private bool dadoDeBaja;
    [ObservableProperty]
    private bool usaIrpf;

    /// <summary>
    /// Derived from AvisoTipoIva, so it has no change notification of its own;
    /// RefrescarAvisoTipoIva raises it explicitly.
    /// </summary>
    public bool HayAvisoTipoIva => AvisoTipoIva.Length > 0;

    public SolvaDor.Modules.Cartera.Services.GeneracionRecibosAlFacturarService GeneracionRecibosService => _generacionRecibosService;

    public ObservableCollection<Proveedor> Proveedores => Registros;

    public event EventHandler? NuevoProveedorIniciado;
    private void RefrescarAvisoTipoIva()
    {
        // Warning about the NIF for the current EU or non-EU flags, with VerifactuQr.EsNifValido
        // passed in as the validity check.
        var aviso = ReglasTipoIvaTercero.Aviso(
            Nif,
            Comunitario,
            ExtraComunitario,
            nif => VerifactuQr.EsNifValido(nif));
        // The province code is preferred when it is non-blank after trimming; otherwise the
        // province name is used, e.g. CodProvincia "  " falls back to Provincia.
        var sugerencia = ReglasTipoIvaTercero.SugerenciaTerritorio(
            CodProvincia.Trim().Length > 0 ? CodProvincia : Provincia,
            CodPostal,
            TerritorioSinIva,
            Comunitario,
            ExtraComunitario,
            SujetoPasivo);
        // A newline is inserted only when both parts are present. If either is empty,
        // concatenation yields just the other or an empty string, which makes HayAvisoTipoIva
        // false.
        AvisoTipoIva = aviso.Length > 0 && sugerencia.Length > 0
            ? aviso + Environment.NewLine + sugerencia
            : aviso + sugerencia;
        OnPropertyChanged(nameof(HayAvisoTipoIva));
    }

    /// <summary>
    /// Keeps at most one of ModoIva, Comunitario, ExtraComunitario, SujetoPasivo and
    /// TerritorioSinIva true. Called with the name of the flag that changed and its new value, e.g.
    /// Comunitario set to true clears the other four.
    /// </summary>
    private void AplicarTipoIvaExclusivo(string propiedadActiva, bool value)
    {
        // Setting a flag to false changes nothing else, so clearing one never clears the rest. The
        // guard stops the setters below from starting a nested pass through their own change
        // handlers.
        if (_sincronizandoTipoIvaProveedor || !value)
        {
            return;
        }

        try
        {
            _sincronizandoTipoIvaProveedor = true;
            if (propiedadActiva != nameof(ModoIva)) ModoIva = false;
            if (propiedadActiva != nameof(Comunitario)) Comunitario = false;
            if (propiedadActiva != nameof(ExtraComunitario)) ExtraComunitario = false;
            if (propiedadActiva != nameof(SujetoPasivo)) SujetoPasivo = false;
            if (propiedadActiva != nameof(TerritorioSinIva)) TerritorioSinIva = false;
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave the guard stuck and block later
            // exclusive updates.
            _sincronizandoTipoIvaProveedor = false;
        }
    }
    private readonly AccessProveedorRepository _proveedorRepository = new();
    private readonly GenericAccessLookupRepository _lookupRepository = new();
    private readonly AccessDocumentoRepository _documentoRepository = new();
    private readonly GeneracionRecibosAlFacturarService _generacionRecibosService = new();
    private string _codProveedorOriginal = "";
    /// <summary>
    /// Column definitions for the supplier grid, refilled from the repository by
    /// CargarGridProveedoresCompleta.
    /// </summary>
    public ObservableCollection<LookupField> ProveedorGridFields { get; } = [];
    /// <summary>
    /// Visible, filtered grid rows. They are replaced as a whole through CambiarTodo rather than
    /// edited row by row.
    /// </summary>
    public ListaQueSeCambiaDeGolpe<LookupRow> ProveedorGridRows { get; } = [];

    [ObservableProperty]
    private string codigoProveedor = "";
    [ObservableProperty]
    private string nombreProveedor = "";
    [ObservableProperty]
    private string nombreFiscal = "";
    [ObservableProperty]
    private string nif = "";
    [ObservableProperty]
    private string telefono = "";
    [ObservableProperty]
    private string fax = "";
    [ObservableProperty]
    private string email = "";
    [ObservableProperty]
    private string emailEnvio = "";
    [ObservableProperty]
    private string web = "";
    [ObservableProperty]
    private string personaContacto = "";
    [ObservableProperty]
    private string cargoContacto = "";
    [ObservableProperty]
    private string observaciones = "";
    [ObservableProperty]
    private string fechaBaja = "";
    [ObservableProperty]
    private string codDireccion = "";
    [ObservableProperty]
    private string codDireccionEnvio = "";
    [ObservableProperty]
    private string destinatario = "";
    [ObservableProperty]
    private string direccion = "";
    [ObservableProperty]
    private string codPostal = "";
    [ObservableProperty]
    private string poblacion = "";
    [ObservableProperty]
    private string codProvincia = "";
    [ObservableProperty]
    private string provincia = "";
    [ObservableProperty]
    private string codPais = "";
    [ObservableProperty]
    private string pais = "";
    [ObservableProperty]
    private string tipoTarifa = "";
    [ObservableProperty]
    private string codGrupo = "";
    [ObservableProperty]
    private string descuentoEnLinea = "";
    [ObservableProperty]
    private string descuentoComercial = "";
    [ObservableProperty]
    private string descuentoLineaArticulos = "";
    [ObservableProperty]
    private string descuentoPP = "";
    [ObservableProperty]
    private string codRepresentante = "";
    [ObservableProperty]
    private string descripcionRepresentante = "";
    [ObservableProperty]
    private string codAgenciaTransporte = "";
    [ObservableProperty]
    private string descripcionAgenciaTransporte = "";
    [ObservableProperty]
    private string centroCosteDefecto = "";
    [ObservableProperty]
    private string descripcionCentroCosteDefecto = "";
    [ObservableProperty]
    private string codFormaPago = "";
    [ObservableProperty]
    private string descripcionFormaPago = "";
    [ObservableProperty]
    private string codTipoPago = "";
    [ObservableProperty]
    private string descripcionTipoPago = "";
    [ObservableProperty]
    private string dia1Pago = "";
    [ObservableProperty]
    private string dia2Pago = "";
    [ObservableProperty]
    private string codMoneda = "";
    [ObservableProperty]
    private string descripcionMoneda = "";
    [ObservableProperty]
    private string riesgo = "";
    [ObservableProperty]
    private string codIva = "";
    [ObservableProperty]
    private string descripcionIva = "";
    [ObservableProperty]
    private string contrapartida = "";
    [ObservableProperty]
    private string descripcionContrapartida = "";
    [ObservableProperty]
    private string cuentaPago = "";
    [ObservableProperty]
    private string descripcionCuentaPago = "";
    [ObservableProperty]
    private string codCuentaBancaria = "";
    [ObservableProperty]
    private string descripcionCuentaBancaria = "";
    [ObservableProperty]
    private string bic = "";
    [ObservableProperty]
    private string iban = "";
    [ObservableProperty]
    private string fechaFirma = "";
    [ObservableProperty]
    private string porcentajeIrpf = "";
    [ObservableProperty]
    private string tipoNif = "";
    [ObservableProperty]
    private string descripcionTipoNif = "";
    [ObservableProperty]
    private string codCondEntrega = "";
    [ObservableProperty]
    private string descripcionCondEntrega = "";
    [ObservableProperty]
    private string codNaturalezaTrans = "";
    [ObservableProperty]
    private string descripcionNaturalezaTrans = "";
    [ObservableProperty]
    private string codModoTransporte = "";
    [ObservableProperty]
    private string descripcionModoTransporte = "";
    [ObservableProperty]
    private string codPuerto = "";
    [ObservableProperty]
    private string descripcionPuerto = "";
    [ObservableProperty]
    private string seccionDefecto = "";
    [ObservableProperty]
    private string almacenDefecto = "";

    [ObservableProperty]
    private string avisoTipoIva = "";

    /// <summary>
    /// Unfiltered copy of every supplier grid row; the source that each filter pass reads from.
    /// </summary>
    private readonly List<LookupRow> _proveedorGridFilasOriginal = [];
    private readonly AccessTerceroRepository _terceroRepository = new();
    private readonly AccessBajaYBorradoRepository _bajaRepository = new();
    private readonly IProveedorDocumentoRepository _proveedorDocumentoRepository = new AccessProveedorDocumentoRepository();
    private List<ProveedorDocumentoResumen> _documentosProveedorCompleto = [];

    public ObservableCollection<ProveedorDocumentoResumen> DocumentosProveedor { get; } = [];

    [ObservableProperty]
    private ProveedorDocumentoResumen? documentoProveedorSeleccionado;
    [ObservableProperty]
    private decimal documentosTotalSeleccionado;
    [ObservableProperty]
    private decimal documentosTotal;
    [ObservableProperty]
    private decimal documentosTotalIva;
    [ObservableProperty]
    private decimal documentosTotalConIva;
    [ObservableProperty]
    private decimal documentosTotalSeleccionadoIva;
    [ObservableProperty]
    private decimal documentosTotalSeleccionadoConIva;

    [ObservableProperty]
    private string filtroColTipo = "";
    [ObservableProperty]
    private string filtroColSeccion = "";
    [ObservableProperty]
    private string filtroColNumero = "";
    [ObservableProperty]
    private string filtroColFecha = "";
    [ObservableProperty]
    private string filtroColRelacionado = "";
    [ObservableProperty]
    private string filtroColFechaRelacionado = "";
    [ObservableProperty]
    private string filtroColEstado = "";
    [ObservableProperty]
    private string filtroColTotal = "";

    [ObservableProperty]
    private double alturaFilaDocumentos = 22.0;


    // ── Documentos del proveedor ─────────────────────────────────────────────────
    [ObservableProperty]
    private ProveedorDocumentoFiltro filtroDocumentosProveedor = ProveedorDocumentoFiltro.AlbaranesSinFacturar;
    /// <summary>
    /// The default document date range runs from 1 January to 31 December of the year current when
    /// the view model is created.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? documentosFechaDesde = new(new DateTime(DateTime.Today.Year, 1, 1));
    [ObservableProperty]
    private DateTimeOffset? documentosFechaHasta = new(new DateTime(DateTime.Today.Year, 12, 31));
    [ObservableProperty]
    private string documentosSeccion = "";
    public List<ProveedorDocumentoResumen> DocumentosProveedorSeleccionados { get; } = [];


    /// <summary>
    /// Grid rows are loaded before the records. Filtering and MostrarRegistro both look up
    /// suppliers in the grid rows by code.
    /// </summary>
    public ProveedoresViewModel()
    {
        ConfigurarCamposBusquedaProveedores();
        CargarGridProveedoresCompleta();
        CargarRegistros(_proveedorRepository.ObtenerTodos());
    }

    private void ConfigurarCamposBusquedaProveedores() => CargarCamposBusqueda(ReglasFiltroDeDosCasillas.CamposDeUnTercero("CodProveedor"));

    /// <summary>
    /// Both search boxes take part in filtering.
    /// </summary>
    protected override bool LasDosCasillasFiltran => true;

    /// <summary>
    /// Clears the columns, the original rows and the population cache before reloading, so no stale
    /// rows or lookups survive a reload.
    /// </summary>
    private void CargarGridProveedoresCompleta()
    {
        ProveedorGridFields.Clear();
        _proveedorGridFilasOriginal.Clear();
        _poblacionesParaFiltrar = null;
        var campos = _proveedorRepository.ObtenerCamposProveedores();
        foreach (var campo in campos)
        {
            ProveedorGridFields.Add(campo);
        }
        foreach (var fila in _proveedorRepository.ObtenerFilasProveedores(campos))
        {
            _proveedorGridFilasOriginal.Add(fila);
        }
    }

    /// <summary>
    /// Filtrar reads _filasQuePasan, so the passing rows are computed and the grid refreshed before
    /// the base filtering step runs.
    /// </summary>
    protected override void AplicarFiltroEnListaActual(bool resetearIndice = false)
    {
        _filasQuePasan = LasFilasQuePasan();
        AplicarFiltroFilasGridProveedor();
        base.AplicarFiltroEnListaActual(resetearIndice);
    }

    /// <summary>
    /// Collects the codes of the passing rows, taking the value FirstValue gives for CodProveedor,
    /// CodigoProveedor or Proveedor. Records match case-insensitively, so row "p001" keeps record
    /// "P001"; a null record code is compared as "".
    /// </summary>
    protected override IEnumerable<Proveedor> Filtrar(IEnumerable<Proveedor> registros)
    {
        if (_filasQuePasan == null) return registros;
        var codigos = _filasQuePasan.Select(fila => FirstValue(fila, "CodProveedor", "CodigoProveedor", "Proveedor")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return registros.Where(p => codigos.Contains(p.Codigo ?? ""));
    }

    private List<LookupRow> LasFilasQuePasan()
    {
        // Turns the selected search caption into its column name through MapaCamposBusqueda. It is
        // null when nothing is selected or the caption is unknown, and then no column selector is
        // passed below.
        var campo = !string.IsNullOrWhiteSpace(CampoBusquedaSeleccionado) && MapaCamposBusqueda.TryGetValue(CampoBusquedaSeleccionado, out var c) ? c : null;
        // The population join needs two extra table reads, so it is built once and reused until
        // the grid is reloaded. Only the Direcciones columns CodCliente, CodDireccion and
        // CodPostal and the CodigosPostales columns CodPostal and Ciudad are read.
        if (campo == "(Poblacion)" && !string.IsNullOrWhiteSpace(TextoBusqueda1) && _poblacionesParaFiltrar == null)
        {
            _poblacionesParaFiltrar = ReglasFiltroDeDosCasillas.PoblacionesDeCadaTercero(_proveedorGridFilasOriginal, "CodProveedor",
                _lookupRepository.ObtenerRegistros("Direcciones", CamposParaLeer("CodCliente", "CodDireccion", "CodPostal")),
                _lookupRepository.ObtenerRegistros("CodigosPostales", CamposParaLeer("CodPostal", "Ciudad")));
        }
        // Both box texts are passed, and the selector picks which value of a row is compared. The
        // final argument asks to exclude discharged suppliers unless MostrarDeBaja is set.
        return ReglasFiltroDeDosCasillas.LasQuePasan(_proveedorGridFilasOriginal, TextoBusqueda1,
            campo == null ? null : (fila => ReglasFiltroDeDosCasillas.LoQueSeMiraDeUnTercero(fila, campo, "CodProveedor", _poblacionesParaFiltrar)),
            TextoBusqueda2, !MostrarDeBaja);
    }

    /// <summary>
    /// Builds plain text field descriptors whose caption equals the name, used to read only the
    /// listed columns.
    /// </summary>
    private static List<LookupField> CamposParaLeer(params string[] nombres) => [.. nombres.Select(n => new LookupField { Name = n, Caption = n, DataType = "Text" })];

    private void AplicarFiltroFilasGridProveedor()
    {
        // Falls back to all rows when no filter pass has run yet.
        var filas = _filasQuePasan ?? _proveedorGridFilasOriginal;
        // Skips the refresh when the visible rows already form the same sequence, so the grid is
        // not rebuilt needlessly.
        if (filas.Count == ProveedorGridRows.Count && filas.SequenceEqual(ProveedorGridRows)) return;
        ProveedorGridRows.CambiarTodo(filas);
    }

    /// <summary>
    /// The row is searched case-insensitively by CodProveedor in the visible, filtered grid. If the
    /// supplier is not visible there, only code and name are updated and the grid selection stays
    /// as it was.
    /// </summary>
    protected override void MostrarRegistro(Proveedor proveedor)
    {
        CodigoProveedor = proveedor.Codigo;
        NombreProveedor = proveedor.Nombre;
        var filaProveedor = ProveedorGridRows.FirstOrDefault(fila => string.Equals(fila.GetString("CodProveedor"), proveedor.Codigo, StringComparison.OrdinalIgnoreCase));
        if (filaProveedor != null)
        {
            ProveedorGridSeleccionado = filaProveedor;
            CargarProveedorCompletoDesdeFila(filaProveedor);
        }
    }
        /// <summary>
        /// Add, delete and modify rights all come from the supplier form entry in the permission
        /// catalogue.
        /// </summary>
        protected override bool PuedeAnadirRegistro => PermisosContexto.PuedeAnadir(CatalogoPermisos.FormularioProveedores);
        protected override bool PuedeEliminarRegistro => PermisosContexto.PuedeBorrar(CatalogoPermisos.FormularioProveedores);
        protected override bool PuedeModificarRegistro => PermisosContexto.PuedeModificar(CatalogoPermisos.FormularioProveedores);

    private bool _cargandoProveedorDesdeFila;
    private bool _resolviendoDescripcionesSubtablas;

    public event EventHandler<string>? SolicitarAvisoDeTercero;

    /// <summary>
    /// Asks the repository to create the supplier's ledger subaccount when needed. A result
    /// starting with "AVISO" (any case) is raised through SolicitarAvisoDeTercero. Otherwise a
    /// missing-subaccount warning is raised when ReglasBorrarTercero returns one. If anything
    /// throws, it is caught and no warning is raised.
    /// </summary>
    private void AvisarDeLaSubcuentaDelTercero(string codigo, string nombre)
    {
        try
        {
            var aviso = _terceroRepository.CrearLaSubcuentaSiHaceFalta(QueEsUnTercero.Proveedor, codigo, nombre);
            if (aviso.StartsWith("AVISO", StringComparison.OrdinalIgnoreCase))
            {
                SolicitarAvisoDeTercero?.Invoke(this, aviso);
            }
            else
            {
                var avisoRetirada = ReglasBorrarTercero.ElAvisoDeQueNoHaySubcuenta(QueEsUnTercero.Proveedor, codigo);
                if (avisoRetirada.Length > 0) SolicitarAvisoDeTercero?.Invoke(this, avisoRetirada);
            }
        }
        catch (Exception)
        {
        }
    }
}
