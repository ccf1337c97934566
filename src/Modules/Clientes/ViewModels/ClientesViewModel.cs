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
        public GeneracionRecibosAlFacturarService GeneracionRecibosService => _generacionRecibosService;

        public bool HayAvisoTipoIva => AvisoTipoIva.Length > 0;

        private void RefrescarAvisoTipoIva()
        {
            // Prefers the province code and falls back to the province name only when the code is
            // blank or whitespace, so the hint still works for records that carry just a name.
            AvisoTipoIva = ReglasTipoIvaTercero.SugerenciaTerritorio(
                CodProvincia.Trim().Length > 0 ? CodProvincia : Provincia,
                CodPostal,
                TerritorioSinIva,
                Comunitario,
                ExtraComunitario,
                SujetoPasivo);

            // The hint text is assigned through the generated AvisoTipoIva property, but
            // HayAvisoTipoIva is computed and raises no notification of its own, so it is
            // announced here for the view to show or hide the warning.
            OnPropertyChanged(nameof(HayAvisoTipoIva));
        }

        /// <summary>
        /// Keeps the five VAT-regime flags mutually exclusive: turning one on clears the other
        /// four. Turning a flag off never touches the rest, so all five may end up false.
        /// </summary>
        private void AplicarTipoIvaExclusivo(string propiedadActiva, bool value)
        {
            // Setting the other flags to false calls back into their change handlers; the
            // reentrancy flag stops those nested calls from starting another round, and a false
            // value is ignored because clearing one flag needs no exclusion.
            if (_sincronizandoTipoIvaCliente || !value)
            {
                return;
            }

            // The finally block resets the flag even if a setter throws, otherwise every later
            // exclusion would be skipped for good.
            try
            {
                _sincronizandoTipoIvaCliente = true;

                // Modolva is used exactly as declared below, as one of the exclusive flags.
                if (propiedadActiva != nameof(Modolva)) Modolva = false;
                if (propiedadActiva != nameof(Comunitario)) Comunitario = false;
                if (propiedadActiva != nameof(ExtraComunitario)) ExtraComunitario = false;
                if (propiedadActiva != nameof(SujetoPasivo)) SujetoPasivo = false;
                if (propiedadActiva != nameof(TerritorioSinIva)) TerritorioSinIva = false;
            }
            finally
            {
                _sincronizandoTipoIvaCliente = false;
            }
        }

        private readonly AccessClienteRepository _clienteRepository = new();
        private readonly GenericAccessLookupRepository _lookupRepository = new();
        private readonly AccessClienteDocumentoRepository _riesgoDocumentoRepository = new();
        private readonly AccessDocumentoRepository _documentoRepository = new();
        private readonly GeneracionRecibosAlFacturarService _generacionRecibosService = new();
        private string _codClienteOriginal = "";
        private string _clienteCompletoCargadoParaCodigo = "";
        private bool _permitirCambioClienteDesdeGrid = true;
        /// <summary>
        /// Lookup descriptions are cached with case-insensitive keys, so codes that differ only in
        /// letter case share one entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _lookupDescripcionCache = new(StringComparer.OrdinalIgnoreCase);
        private string _codigoClienteContextoDocumentos = "";
        private string _codigoClienteBloqueadoFueraSeleccion = "";
        private DateTime _protegerCambioClienteHastaUtc = DateTime.MinValue;
        public ObservableCollection<LookupField> ClienteGridFields { get; } = [];
        /// <summary>
        /// Rows actually shown in the client grid; the complete unfiltered set is kept apart in
        /// _clienteGridRowsCompletas so filtering can always start again from every row.
        /// </summary>
        public SolvaDor.Shared.Interfaz.ListaQueSeCambiaDeGolpe<LookupRow> ClienteGridRows { get; } = [];
        private readonly System.Collections.Generic.List<LookupRow> _clienteGridRowsCompletas = [];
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

        [ObservableProperty] private bool personaJuridica = true;
        [ObservableProperty] private string apellidos = "";
        [ObservableProperty] private string nombrePersonaFisica = "";

        [ObservableProperty] private string oficinaContable = "";
        [ObservableProperty] private string organoGestor = "";
        [ObservableProperty] private string unidadTramitadora = "";

        [ObservableProperty] private string codDireccion = "";

        [ObservableProperty] private bool modolva;

        [ObservableProperty] private bool reEquivalencia;

        [ObservableProperty] private bool puntoVerde;

        [ObservableProperty] private bool albaranInverso;

        [ObservableProperty] private bool sujetoPasivo;

        [ObservableProperty] private bool comunitario;

        [ObservableProperty] private bool extraComunitario;

        [ObservableProperty] private bool territorioSinIva;

        [ObservableProperty] private bool criterioCaja;

        [ObservableProperty] private bool impresoRiesgo;

        [ObservableProperty] private bool bloquearPorRiesgo;

        [ObservableProperty] private bool bloqueoPreventivo;

        [ObservableProperty] private bool usaIrpf;

        [ObservableProperty] private bool retencionGarantia;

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
        [ObservableProperty] private string poblacion = "";
        [ObservableProperty] private string codProvincia = "";
        [ObservableProperty] private string provincia = "";
        [ObservableProperty] private string codPais = "";
        [ObservableProperty] private string pais = "";

        /// <summary>
        /// The tariff starts at "1"; the choices offered come from ReglasTarifaDeCliente.LasCuatro.
        /// </summary>
        [ObservableProperty] private string tipoTarifa = "1";
        public ObservableCollection<string> OpcionesDeTarifa { get; } =
            new(SolvaDor.Shared.Clientes.ReglasTarifaDeCliente.LasCuatro);

        [ObservableProperty] private string descuentoEnLinea = "";
        [ObservableProperty] private string descuentoComercial = "";
        [ObservableProperty] private string descuentoPP = "";
        [ObservableProperty] private string codGrupo = "";
        [ObservableProperty] private string descripcionGrupo = "";
        [ObservableProperty] private string codRepresentante = "";
        [ObservableProperty] private string descripcionRepresentante = "";
        [ObservableProperty] private string codAgenciaTransporte = "";
        [ObservableProperty] private string codZona = "";
        [ObservableProperty] private string codFormaPago = "";
        [ObservableProperty] private string descripcionFormaPago = "";
        [ObservableProperty] private string codTipoPago = "";
        [ObservableProperty] private string dia1Pago = "";
        [ObservableProperty] private string dia2Pago = "";
        [ObservableProperty] private string codMoneda = "";
        [ObservableProperty] private string descripcionMoneda = "";
        [ObservableProperty] private string riesgo = "";
        [ObservableProperty] private string riesgoUsado = "";
        [ObservableProperty] private string codIva = "";
        [ObservableProperty] private string descripcionIva = "";
        [ObservableProperty] private string contrapartida = "";
        [ObservableProperty] private string codCuentaBancaria = "";
        [ObservableProperty] private string bic = "";
        [ObservableProperty] private string iban = "";
        [ObservableProperty] private string refMandato = "";
        [ObservableProperty] private string inicioVacaciones = "";
        [ObservableProperty] private string finVacaciones = "";
        [ObservableProperty] private string fechaFirma = "";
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
        [ObservableProperty] private string seccionDefecto = "";
        [ObservableProperty] private string almacenDefecto = "";
        [ObservableProperty] private string porcentajeRetenGarantia = "";
        [ObservableProperty] private string avisoTipoIva = "";

        private readonly AccessTerceroRepository _terceroRepository = new();
        private readonly AccessBajaYBorradoRepository _bajaRepository = new();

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

        private readonly IClienteDocumentoRepository _clienteDocumentoRepository = new AccessClienteDocumentoRepository();
        private System.Collections.Generic.List<ClienteDocumentoResumen> _documentosClienteCompleto = [];

        public ObservableCollection<ClienteDocumentoResumen> DocumentosCliente { get; } = [];
        public System.Collections.Generic.List<ClienteDocumentoResumen> DocumentosClienteSeleccionados { get; } = [];
        [ObservableProperty] private ClienteDocumentoResumen? documentoClienteSeleccionado;
        [ObservableProperty] private decimal documentosTotalSeleccionado;
        [ObservableProperty] private decimal documentosTotal;
        [ObservableProperty] private decimal documentosTotalIva;
        [ObservableProperty] private decimal documentosTotalConIva;
        [ObservableProperty] private decimal documentosTotalSeleccionadoIva;
        [ObservableProperty] private decimal documentosTotalSeleccionadoConIva;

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

        [ObservableProperty] private ClienteDocumentoFiltro filtroDocumentosCliente = ClienteDocumentoFiltro.AlbaranesSinFacturar;
        /// <summary>
        /// The document range defaults to the current calendar year, from January 1 to December 31,
        /// taken from the machine's date when the view model is built.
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
        /// Construction order matters: the search fields are configured first, then the full grid
        /// is loaded, and only then are the records built from the grid rows, so the record list
        /// never runs ahead of the grid.
        /// </summary>
        public ClientesViewModel()
        {
            var totalStopwatch = Stopwatch.StartNew();

            ConfigurarCamposBusquedaClientes();
            CargarGridClientesCompleta();
            // Each Cliente is built from whichever column holds a value first, trying
            // "CodCliente", "CodigoCliente" and "Cliente" for the code and "Nombre" then
            // "NombreFiscal" for the name, so grids with different column names still yield the
            // same records.
            CargarRegistros(ClienteGridRows.Select(row => new Cliente
            {
                Codigo = FirstValue(row, "CodCliente", "CodigoCliente", "Cliente"),
                Nombre = FirstValue(row, "Nombre", "NombreFiscal")
            }).ToList());

        }

        private void ConfigurarCamposBusquedaClientes()
        {
            CargarCamposBusqueda(SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.CamposDeUnTercero("CodCliente"));
        }

        /// <summary>
        /// Tells the base class that both search boxes take part in filtering, not just the first.
        /// </summary>
        protected override bool LasDosCasillasFiltran => true;

        /// <summary>
        /// When no filtered row set has been computed, every record passes. Otherwise a record
        /// passes only if its code appears among the filtered rows, compared without regard to
        /// case; a null code is matched as an empty string.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<Cliente> Filtrar(
            System.Collections.Generic.IEnumerable<Cliente> registros)
        {
            if (_filasQuePasan is null)
            {
                return registros;
            }

            // A hash set keeps each lookup constant time, so filtering does not grow with rows
            // times records.
            var codigos = _filasQuePasan
                .Select(fila => FirstValue(fila, "CodCliente", "CodigoCliente", "Cliente"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return registros.Where(c => codigos.Contains(c.Codigo ?? ""));
        }

        /// <summary>
        /// Null means no filter has run yet; this is different from an empty list, which lets no
        /// record through.
        /// </summary>
        private System.Collections.Generic.List<LookupRow>? _filasQuePasan;

        /// <summary>
        /// Works out the grid rows that match the two search texts, hiding clients marked as
        /// withdrawn unless MostrarDeBaja is set. An empty or unmapped search field leaves the
        /// per-row selector null.
        /// </summary>
        private System.Collections.Generic.List<LookupRow> LasFilasQuePasan()
        {
            var campo = !string.IsNullOrWhiteSpace(CampoBusquedaSeleccionado) &&
                        MapaCamposBusqueda.TryGetValue(CampoBusquedaSeleccionado, out var c)
                ? c : null;

            // The population map is read only for the "(Poblacion)" field when text has been
            // entered, and only once; later searches reuse the cached map instead of reading the
            // Direcciones and CodigosPostales tables again.
            if (campo == "(Poblacion)" && !string.IsNullOrWhiteSpace(TextoBusqueda1) && _poblacionesParaFiltrar is null)
            {
                // Links each client to its towns through its addresses' postal codes, keyed by
                // "CodCliente"; one client can have several addresses and therefore several towns.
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

            // The second search text goes through without a selector, so how it is matched is
            // decided by LasQuePasan.
            return SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.LasQuePasan(
                _clienteGridRowsCompletas,
                TextoBusqueda1,
                campo is null ? null : fila => SolvaDor.Shared.Interfaz.ReglasFiltroDeDosCasillas.LoQueSeMiraDeUnTercero(fila, campo, "CodCliente", _poblacionesParaFiltrar),
                TextoBusqueda2,
                !MostrarDeBaja);
        }

        /// <summary>
        /// Client code mapped to the towns of its addresses; null until the first search by town.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>? _poblacionesParaFiltrar;

        private bool _sincronizarNombreFiscalNuevoCliente;
        private bool _actualizandoNombreFiscalDesdeNombre;
        private bool _sincronizandoSeleccionGridCliente;

        /// <summary>
        /// Counter rather than a boolean, so nested suspensions of grid selection changes each need
        /// their own matching release before handling resumes.
        /// </summary>
        private int _suspenderCambioSeleccionGridClientes;

        private bool _restaurandoCodigoClienteBloqueado;
    }
}
