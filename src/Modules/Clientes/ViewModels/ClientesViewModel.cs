/*
 * Backs a customer maintenance screen built on RegistroViewModelBase<Cliente>. The constructor
 * loads the whole customer grid once, turns each grid row into a lightweight Cliente for the base
 * class, and Filtrar later narrows that list to the codes of the rows in _filasQuePasan.
 * Toolkit-generated observable properties hold the editable customer data, the IVA-type flags,
 * payment, risk and bank fields, and the documents tab's filters, date range and totals. Within
 * the IVA-type flags, AplicarTipoIvaExclusivo keeps one active at a time, and
 * RefrescarAvisoTipoIva recomputes a territory warning from the address and those flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels
{
    public partial class ClientesViewModel : RegistroViewModelBase<Cliente>
    {
        public event EventHandler? NuevoClienteIniciado;
        /// <summary>
        /// Exposes the single service instance created for this view model, so callers work with
        /// the same object rather than building their own.
        /// </summary>
        public GeneracionRecibosAlFacturarService GeneracionRecibosService => _generacionRecibosService;

        /// <summary>
        /// Derived from AvisoTipoIva, which starts as "", so it is false until a warning text is
        /// produced; being computed, it gets no notification of its own from the generated setter.
        /// </summary>
        public bool HayAvisoTipoIva => AvisoTipoIva.Length > 0;

        private void RefrescarAvisoTipoIva()
        {
            // The province code is preferred whenever it has non-blank content, otherwise the
            // province description is passed instead; for example CodProvincia "  " trims to
            // length 0, so Provincia is used.
            AvisoTipoIva = ReglasTipoIvaTercero.SugerenciaTerritorio(
                CodProvincia.Trim().Length > 0 ? CodProvincia : Provincia,
                CodPostal,
                TerritorioSinIva,
                Comunitario,
                ExtraComunitario,
                SujetoPasivo);

            // Raised explicitly because bindings on HayAvisoTipoIva would otherwise not learn that
            // AvisoTipoIva changed; it fires even when the warning text is unchanged.
            OnPropertyChanged(nameof(HayAvisoTipoIva));
        }

        /// <summary>
        /// Makes Modolva, Comunitario, ExtraComunitario, SujetoPasivo and TerritorioSinIva mutually
        /// exclusive: when the property named by propiedadActiva turns true, the other four are set
        /// to false. ReEquivalencia and the remaining flags are not part of this group.
        /// propiedadActiva must be a generated property name such as nameof(Comunitario), not the
        /// backing field name, or no flag will be skipped.
        /// </summary>
        private void AplicarTipoIvaExclusivo(string propiedadActiva, bool value)
        {
            // Unticking a flag does nothing to the others, so all five may end up false; the guard
            // also stops a nested call while the other flags are being cleared from here.
            if (_sincronizandoTipoIvaCliente || !value)
            {
                return;
            }

            try
            {
                _sincronizandoTipoIvaCliente = true;

                // Example: propiedadActiva "Comunitario" with value true sets Modolva,
                // ExtraComunitario, SujetoPasivo and TerritorioSinIva to false and leaves
                // Comunitario true.
                if (propiedadActiva != nameof(Modolva)) Modolva = false;
                if (propiedadActiva != nameof(Comunitario)) Comunitario = false;
                if (propiedadActiva != nameof(ExtraComunitario)) ExtraComunitario = false;
                if (propiedadActiva != nameof(SujetoPasivo)) SujetoPasivo = false;
                if (propiedadActiva != nameof(TerritorioSinIva)) TerritorioSinIva = false;
            }
            finally
            {
                // Reset in finally so that an exception from a setter cannot leave the guard on,
                // which would make every later call return early.
                _sincronizandoTipoIvaCliente = false;
            }
        }

        /// <summary>
        /// Each view model instance creates its own repositories and service; nothing here shares
        /// them between screens.
        /// </summary>
        private readonly AccessClienteRepository _clienteRepository = new();
        private readonly GenericAccessLookupRepository _lookupRepository = new();
        private readonly AccessClienteDocumentoRepository _riesgoDocumentoRepository = new();
        private readonly AccessDocumentoRepository _documentoRepository = new();
        private readonly GeneracionRecibosAlFacturarService _generacionRecibosService = new();
        private string _codClienteOriginal = "";
        private string _clienteCompletoCargadoParaCodigo = "";
        private bool _permitirCambioClienteDesdeGrid = true;
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "abc" and "ABC" share one cached description.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _lookupDescripcionCache = new(StringComparer.OrdinalIgnoreCase);
        private string _codigoClienteContextoDocumentos = "";
        private string _codigoClienteBloqueadoFueraSeleccion = "";
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any current UTC time.
        /// </summary>
        private DateTime _protegerCambioClienteHastaUtc = DateTime.MinValue;
        public ObservableCollection<LookupField> ClienteGridFields { get; } = [];
        /// <summary>
        /// Holds the rows on display, while _clienteGridRowsCompletas keeps the full unfiltered set
        /// that LasFilasQuePasan searches.
        /// </summary>
        public SolvaDor.Shared.Interfaz.ListaQueSeCambiaDeGolpe<LookupRow> ClienteGridRows { get; } = [];
        private readonly System.Collections.Generic.List<LookupRow> _clienteGridRowsCompletas = [];
        /// <summary>
        /// Each [ObservableProperty] field generates a public PascalCase property with change
        /// notification and partial On…Changed hooks; the field itself should not be assigned
        /// directly if bindings must update.
        /// </summary>
        [ObservableProperty] private string codigoCliente = "";
        [ObservableProperty] private string nombreCliente = "";
        [ObservableProperty] private string nombreFiscal = "";
        [ObservableProperty] private string nif = "";
        [ObservableProperty] private string tipoNif = "";
        [ObservableProperty] private string descripcionTipoNif = "";
        [ObservableProperty] private LookupRow? clienteGridSeleccionado;
        [ObservableProperty] private Cliente? clienteSeleccionado;
        [ObservableProperty] private bool dadoDeBaja;
        [ObservableProperty] private string telefono = "";
        [ObservableProperty] private string fax = "";
        [ObservableProperty] private string email = "";
        [ObservableProperty] private string emailEnvio = "";
        [ObservableProperty] private string web = "";
        [ObservableProperty] private string personaContacto = "";
        [ObservableProperty] private string cargoContacto = "";
        [ObservableProperty] private string observaciones = "";
        [ObservableProperty] private string fechaBaja = "";

        private bool _laFilaTraeMailEnvio;
        [ObservableProperty] private bool personaFisica;
        private bool _nombrePersonaFisicaModificadoManualmente;
        private bool _autorellenandoNombrePersonaFisica;

        /// <summary>
        /// Starts true while PersonaFisica starts false, so a fresh instance is a legal entity.
        /// </summary>
        [ObservableProperty] private bool personaJuridica = true;
        [ObservableProperty] private string apellidos = "";
        [ObservableProperty] private string nombrePersonaFisica = "";

        [ObservableProperty] private string oficinaContable = "";
        [ObservableProperty] private string organoGestor = "";
        [ObservableProperty] private string unidadTramitadora = "";

        [ObservableProperty] private string codDireccion = "";

        // Identificación y tipo
        [ObservableProperty] private bool modolva;

        /// <summary>
        /// Not included in the exclusive IVA-type group, so it can be combined with any of those
        /// flags.
        /// </summary>
        [ObservableProperty] private bool reEquivalencia;

        [ObservableProperty] private bool puntoVerde;

        [ObservableProperty] private bool albaranInverso;

        [ObservableProperty] private bool sujetoPasivo;

        [ObservableProperty] private bool comunitario;

        [ObservableProperty] private bool extraComunitario;

        [ObservableProperty] private bool territorioSinIva;

        // Avisos
        [ObservableProperty] private bool criterioCaja;

        [ObservableProperty] private bool impresoRiesgo;

        [ObservableProperty] private bool bloquearPorRiesgo;

        [ObservableProperty] private bool bloqueoPreventivo;

        // Documentos
        [ObservableProperty] private bool usaIrpf;

        [ObservableProperty] private bool retencionGarantia;

        /// <summary>
        /// Reentrancy guard used only by AplicarTipoIvaExclusivo.
        /// </summary>
        private bool _sincronizandoTipoIvaCliente;

        [ObservableProperty] private string codDireccionEnvio = "";
        [ObservableProperty] private string destinatarioEnvio = "";
        [ObservableProperty] private string direccionEnvio = "";
        [ObservableProperty] private string codPostalEnvio = "";
        [ObservableProperty] private string poblacionEnvio = "";
        [ObservableProperty] private string provinciaEnvio = "";
        [ObservableProperty] private string codPaisEnvio = "";

        [ObservableProperty] private string destinatario = "";
        [ObservableProperty] private string direccion = "";
        [ObservableProperty] private string codPostal = "";
        //------------------------------------------------------------
        // 📄 Vista «frmClientes» – Gestión de Clientes
        // Equivalente en Avalonia/C# :  ClientesView.axaml
        //------------------------------------------------------------
        // ──────────────────────────
        // Datos del Cliente principal
        // ──────────────────────────
        [ObservableProperty] private string poblacion = "";
        // Al cambiar el código de provincia, actualiza la descripción
        [ObservableProperty] private string codProvincia = "";
        // Descripción de la provincia
        [ObservableProperty] private string provincia = "";
        [ObservableProperty] private string codPais = "";
        // Descripción del país
        [ObservableProperty] private string pais = "";

        /// <summary>
        /// Defaults to "1"; OpcionesDeTarifa is a new ObservableCollection filled with the elements
        /// of ReglasTarifaDeCliente.LasCuatro, so adding to it does not alter that source.
        /// </summary>
        [ObservableProperty] private string tipoTarifa = "1";
        public ObservableCollection<string> OpcionesDeTarifa { get; } =
            new(SolvaDor.Shared.Clientes.ReglasTarifaDeCliente.LasCuatro);

        /// <summary>
        /// Discounts are kept as text, not numbers, so parsing and validation happen wherever they
        /// are read.
        /// </summary>
        [ObservableProperty] private string descuentoEnLinea = ""; // se guarda como %
        [ObservableProperty] private string descuentoComercial = ""; // se guarda como %
        [ObservableProperty] private string descuentoPP = ""; // se guarda como %
        [ObservableProperty] private string codGrupo = "";
        [ObservableProperty] private string descripcionGrupo = "";
        [ObservableProperty] private string codRepresentante = "";
        // Descripción del representante:  se recupera de la tabla Representantes
        [ObservableProperty] private string descripcionRepresentante = "";
        // ───── CAMPOS TABLA Empresas ─────
        [ObservableProperty] private string codAgenciaTransporte = "";
        [ObservableProperty] private string codZona = "";
        // ───── CAMPOS TABLA Formas_pago ─────
        [ObservableProperty] private string codFormaPago = "";
        [ObservableProperty] private string descripcionFormaPago = "";
        // Tipo de pago
        [ObservableProperty] private string codTipoPago = "";
        // Días de pago 1 y 2
        [ObservableProperty] private string dia1Pago = ""; // Día 1 … 31
        [ObservableProperty] private string dia2Pago = ""; // Día 1 … 31
        // ───── CAMPOS TABLA Monedas ─────
        // Moneda
        [ObservableProperty] private string codMoneda = "";
        // Descripción moneda
        [ObservableProperty] private string descripcionMoneda = "";
        // ───── CAMPOS TABLA Empresas ─────
        // Riesgo (editable)
        [ObservableProperty] private string riesgo = ""; // en VB6: Text1.Riesgo.Text
        // Riesgo usado (solo lectura)
        [ObservableProperty] private string riesgoUsado = "";
        // ───── CAMPOS TABLA Clientes ─────
        // IVA ( se lee de la tabla IVA )
        [ObservableProperty] private string codIva = "";
        // Descripción IVA
        [ObservableProperty] private string descripcionIva = "";
        [ObservableProperty] private string contrapartida = "";
        // ───── CAMPOS TABLA CuentasBNC ─────
        [ObservableProperty] private string codCuentaBancaria = "";
        [ObservableProperty] private string bic = "";
        [ObservableProperty] private string iban = "";
        // Referencia de mandato
        [ObservableProperty] private string refMandato = "";
        // Información sobre vacaciones del cliente
        [ObservableProperty] private string inicioVacaciones = "";
        [ObservableProperty] private string finVacaciones = "";
        [ObservableProperty] private string fechaFirma = "";
        // Campos de pestaña "Datos"
        [ObservableProperty] private string suProveedor = "";
        [ObservableProperty] private string horario = "";
        [ObservableProperty] private string seccion = "";
        [ObservableProperty] private string almacen = "";
        [ObservableProperty] private string numCopiasFactura = "";
        [ObservableProperty] private string numCopiasAlbaran = "";
        [ObservableProperty] private string numCopiasAlbaranSinValor = "";
        [ObservableProperty] private string observaciones1 = "";
        [ObservableProperty] private string desgloseRiesgoUsado = "";
        [ObservableProperty] private string porcentajeIrpf = "";
        [ObservableProperty] private string numDocPresupuesto = "";
        [ObservableProperty] private string numDocPedido = "";
        [ObservableProperty] private string numDocAlbaran = "";
        [ObservableProperty] private string numDocFactura = "";
        // Valores por defecto
        [ObservableProperty] private string seccionDefecto = "";
        [ObservableProperty] private string almacenDefecto = "";
        [ObservableProperty] private string porcentajeRetenGarantia = "";
        /// <summary>
        /// Starts empty, so HayAvisoTipoIva is false until RefrescarAvisoTipoIva assigns a warning.
        /// </summary>
        [ObservableProperty] private string avisoTipoIva = "";

        private readonly AccessTerceroRepository _terceroRepository = new();
        private readonly AccessBajaYBorradoRepository _bajaRepository = new();

        /// <summary>
        /// Plain private fields, not [ObservableProperty], so changing them raises no notification
        /// for any binding.
        /// </summary>
        private string descripcionTipoPago = "";
        private string descripcionAgenciaTransporte = "";
        private string descripcionZona = "";

        private string centroCosteDefecto = "";
        private string descripcionCentroCosteDefecto = "";

        private string codPropio1 = "";
        private string descripcionPropio1 = "";
        private string codPropio2 = "";
        private string descripcionPropio2 = "";
        private string codPropio3 = "";
        private string descripcionPropio3 = "";

        private string codCondEntrega = "";
        private string descripcionCondEntrega = "";

        private string codNaturalezaTrans = "";
        private string descripcionNaturalezaTrans = "";

        private string codModoTransporte = "";
        private string descripcionModoTransporte = "";

        private string codPuerto = "";
        private string descripcionPuerto = "";

        private string descripcionContrapartida = "";
        private string descripcionCuentaBancaria = "";

        /// <summary>
        /// Typed as the interface but built as a separate AccessClienteDocumentoRepository
        /// instance, distinct from _riesgoDocumentoRepository.
        /// </summary>
        private readonly IClienteDocumentoRepository _clienteDocumentoRepository = new AccessClienteDocumentoRepository();
        /// <summary>
        /// The full document list, kept apart from DocumentosCliente, the collection the view
        /// shows.
        /// </summary>
        private System.Collections.Generic.List<ClienteDocumentoResumen> _documentosClienteCompleto = [];

        public ObservableCollection<ClienteDocumentoResumen> DocumentosCliente { get; } = [];
        /// <summary>
        /// A plain List, so adding or removing selected documents notifies nothing by itself.
        /// </summary>
        public System.Collections.Generic.List<ClienteDocumentoResumen> DocumentosClienteSeleccionados { get; } = [];
        [ObservableProperty] private ClienteDocumentoResumen? documentoClienteSeleccionado;
        [ObservableProperty] private decimal documentosTotalSeleccionado;
        [ObservableProperty] private decimal documentosTotal;
        [ObservableProperty] private decimal documentosTotalIva;
        [ObservableProperty] private decimal documentosTotalConIva;
        [ObservableProperty] private decimal documentosTotalSeleccionadoIva;
        [ObservableProperty] private decimal documentosTotalSeleccionadoConIva;

        /// <summary>
        /// One text filter per column of the documents grid.
        /// </summary>
        [ObservableProperty] private string filtroColCodCliente = "";
        [ObservableProperty] private string filtroColTipo = "";
        [ObservableProperty] private string filtroColSeccion = "";
        [ObservableProperty] private string filtroColNumero = "";
        [ObservableProperty] private string filtroColFecha = "";
        [ObservableProperty] private string filtroColRelacionado = "";
        [ObservableProperty] private string filtroColFechaRelacionado = "";
        [ObservableProperty] private string filtroColEstado = "";
        [ObservableProperty] private string filtroColTotal = "";
        [ObservableProperty] private string filtroColSerie = "";
        [ObservableProperty] private string filtroColObservaciones = "";

        [ObservableProperty] private double alturaFilaDocumentos = 22d;

        /// <summary>
        /// The documents tab opens on delivery notes not yet invoiced.
        /// </summary>
        [ObservableProperty] private ClienteDocumentoFiltro filtroDocumentosCliente = ClienteDocumentoFiltro.AlbaranesSinFacturar;
        /// <summary>
        /// Field initializers run when the instance is built, so the range covers 1 January to 31
        /// December of the year the view model is created; the DateTime has unspecified kind, so
        /// DateTimeOffset gives it the local offset.
        /// </summary>
        [ObservableProperty] private DateTimeOffset? documentosFechaDesde =
            new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1));
        [ObservableProperty] private DateTimeOffset? documentosFechaHasta =
            new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31));
        [ObservableProperty] private string documentosSeccion = "";
        private int _vezDelRiesgo;
        private bool _resolviendoDescripcionesSubtablas;
        private bool _sincronizandoTipoPersona;
        private bool _documentosClienteInicializados;
        private bool _suspenderRecargaDocumentos;

        /// <summary>
        /// Order matters: search fields are configured first, then the grid is filled, then the
        /// records are built from ClienteGridRows, which must already hold the loaded rows.
        /// </summary>
        public ClientesViewModel()
        {
            var totalStopwatch = Stopwatch.StartNew();

            ConfigurarCamposBusquedaClientes();
            CargarGridClientesCompleta();
            // Each grid row becomes a Cliente carrying only Codigo and Nombre, with several
            // candidate column names handed to FirstValue for each.
            CargarRegistros(ClienteGridRows.Select(row => new Cliente
            {
                Codigo = FirstValue(row, "CodCliente", "CodigoCliente", "Cliente"),
                Nombre = FirstValue(row, "Nombre", "NombreFiscal")
            }).ToList());

        }

        private void ConfigurarCamposBusquedaClientes()
        {
            // The search fields come from the shared two-box rules for a third party whose key
            // column is "CodCliente".
            CargarCamposBusqueda(SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.CamposDeUnTercero("CodCliente"));
        }

        /// <summary>
        /// Tells the base class that both search boxes take part in filtering.
        /// </summary>
        protected override bool LasDosCasillasFiltran => true;

        /// <summary>
        /// Narrows the base class records to the customers whose codes appear in _filasQuePasan.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<Cliente> Filtrar(
            System.Collections.Generic.IEnumerable<Cliente> registros)
        {
            // A null list means no search filter is active, so every record passes unchanged.
            if (_filasQuePasan is null)
            {
                return registros;
            }

            // Codes are collected case-insensitively and rebuilt on every call; for example
            // passing rows "c001" and "C002" keep Cliente "C001" and drop "C003".
            var codigos = _filasQuePasan
                .Select(fila => FirstValue(fila, "CodCliente", "CodigoCliente", "Cliente"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A null Codigo is compared as "", and the Where is deferred, so matching happens when
            // the result is enumerated.
            return registros.Where(c => codigos.Contains(c.Codigo ?? ""));
        }

        /// <summary>
        /// Null means no filter; set to the rows that passed the last search.
        /// </summary>
        private System.Collections.Generic.List<LookupRow>? _filasQuePasan;

        /// <summary>
        /// Returns the full-grid rows that pass both search boxes, with the first box applied to
        /// the selected search field.
        /// </summary>
        private System.Collections.Generic.List<LookupRow> LasFilasQuePasan()
        {
            // The selected label is mapped through MapaCamposBusqueda; a blank or unknown label
            // yields null, and then no field predicate is passed to LasQuePasan.
            var campo = !string.IsNullOrWhiteSpace(CampoBusquedaSeleccionado) &&
                        MapaCamposBusqueda.TryGetValue(CampoBusquedaSeleccionado, out var c)
                ? c : null;

            // The town lookup is built only for a "(Poblacion)" search with text in the first box,
            // and only once: while _poblacionesParaFiltrar is non-null, later calls reuse it
            // without reading the Direcciones and CodigosPostales tables again.
            if (campo == "(Poblacion)" && !string.IsNullOrWhiteSpace(TextoBusqueda1) && _poblacionesParaFiltrar is null)
            {
                _poblacionesParaFiltrar = SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.PoblacionesDeCadaTercero(
                    _clienteGridRowsCompletas,
                    "CodCliente",
                    _lookupRepository.ObtenerRegistros(
                        "Direcciones",
                        CamposParaLeer("CodCliente", "CodDireccion", "CodPostal")),
                    _lookupRepository.ObtenerRegistros(
                        "CodigosPostales",
                        CamposParaLeer("CodPostal", "Ciudad")));
            }

            // The last argument is the negation of MostrarDeBaja, and the rows searched are always
            // the full set, never the currently displayed ones.
            return SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.LasQuePasan(
                _clienteGridRowsCompletas,
                TextoBusqueda1,
                campo is null ? null : fila => SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.LoQueSeMiraDeUnTercero(fila, campo, "CodCliente", _poblacionesParaFiltrar),
                TextoBusqueda2,
                !MostrarDeBaja);
        }

        /// <summary>
        /// Cache for the town search, keyed per customer code; stays null until the first town
        /// search that has text.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>? _poblacionesParaFiltrar;

        private bool _sincronizarNombreFiscalNuevoCliente;
        private bool _actualizandoNombreFiscalDesdeNombre;
        private bool _sincronizandoSeleccionGridCliente;

        private int _suspenderCambioSeleccionGridClientes;

        private bool _restaurandoCodigoClienteBloqueado;
    }
}
