using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    public partial class AsientosViewModel : RegistroViewModelBase<AsientoCabecera>
    {
        protected override bool AbrirEnUltimoRegistro => true;

        private readonly AccessAsientoRepository _repository = new();
        private readonly AccessPredefinidosRepository _predefinidosRepository = new();
        private bool _asientoOriginalCargado;
        private DateTime _fechaOriginal;
        private int _asientoOriginal;
        private string _seccionOriginal = "0";

        /// <summary>
        /// Los rangos de cuentas que la analítica de la empresa tiene en cuenta.
        /// </summary>
        private static List<SolvaDor.Shared.Contabilidad.RangoDeCuentasAnaliticas> LosTramosDeLaEmpresa() => AccessAnaliticaRepository.RangosDeLaEmpresa();

        [ObservableProperty] private EjercicioContable? ejercicioSeleccionado;
        [ObservableProperty] private DateTimeOffset? fechaDesde;
        [ObservableProperty] private DateTimeOffset? fechaHasta;
        public ObservableCollection<EjercicioContable> Ejercicios { get; } = new();
        [ObservableProperty] private string seccionFiltro = "";
        [ObservableProperty] private string textoFiltro = "";
        [ObservableProperty] private bool filtroPorDescripcion = true;
        [ObservableProperty] private bool filtroPorCantidad;

        [ObservableProperty] private AsientoCabecera? asientoSeleccionadoGrid;

        [ObservableProperty] private DateTimeOffset fechaAsiento = DateTimeOffset.Now;
        [ObservableProperty] private int numeroAsiento;
        [ObservableProperty] private string seccionAsiento = "0";
        [ObservableProperty] private string tipoAsiento = "";

        public ObservableCollection<ApunteLinea> Lineas { get; } = new();

        [ObservableProperty] private decimal totalDebe;
        [ObservableProperty] private decimal totalHaber;
        [ObservableProperty] private decimal descuadre;

        [ObservableProperty] private ApunteLinea? lineaSeleccionada;
        [ObservableProperty] private bool editandoLineaPendiente;
        private ApunteLinea? _lineaNuevaPendiente;
        private ApunteLinea? _lineaOriginalAntesDeEditar;
        private bool _limpiandoLineaPendiente;
        private bool _cargandoLinea;
        private bool _creandoLineaSobreLaMarcha;
        private bool _noVolcarAlEditor;

        [ObservableProperty] private string codCuentaLinea = "";
        [ObservableProperty] private string tituloCuentaLinea = "";
        [ObservableProperty] private decimal saldoCuentaLinea;
        [ObservableProperty] private string codConceptoLinea = "";
        [ObservableProperty] private string descripcionLinea = "";
        [ObservableProperty] private decimal importeDebeLinea;
        [ObservableProperty] private decimal importeHaberLinea;
        [ObservableProperty] private string divisaLinea = "EUR";
        [ObservableProperty] private string nombreDivisaLinea = "";
        [ObservableProperty] private decimal cambioLinea = 1m;
        [ObservableProperty] private decimal importeDivisaLinea;
        [ObservableProperty] private string centroCosteLinea = "";
        [ObservableProperty] private string descripcionCentroCosteLinea = "";
        [ObservableProperty] private bool mostrarCentroCosteLinea;

        public ObservableCollection<(string Codigo, string Titulo)> Conceptos { get; } = new();
        public ObservableCollection<PlantillaPredefinida> PlantillasDisponibles { get; } = new();

        // ── Los ejes analíticos de la empresa y el centro que la línea lleva en cada eje ──
        private List<SolvaDor.Shared.Contabilidad.EjeAnalitico> _otrosEjes = new();
        private SolvaDor.Shared.Contabilidad.LoQueSeSabeDeLosEjes _ejes = new();

        // Los centros de la línea en los ejes 2 y 3, si la empresa los tiene.
        [ObservableProperty] private string centroEje2Linea = "";
        [ObservableProperty] private string descripcionCentroEje2Linea = "";
        [ObservableProperty] private string centroEje3Linea = "";
        [ObservableProperty] private string descripcionCentroEje3Linea = "";
        [ObservableProperty] private string avisoCentrosLinea = "";

        private bool RevisarElCentroDeLaLinea()
        {
            // Lines whose account has no analytic treatment, and lines without an account, are not
            // checked.
            if (!MostrarCentroCosteLinea || string.IsNullOrWhiteSpace(CodCuentaLinea)) return true;
            try
            {
                // El centro de la línea se mira con estas cuentas, descripción y sección, no solo con la cuenta.
                var fecha = FechaAsiento.DateTime;
                var repo = new SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository();
                // Only axis 1 is checked with the account, description and section. The checks
                // stop at the first message, so at most one problem is shown.
                var donde = repo.PorQueNoValeElCentro(CentroCosteLinea, fecha, CodCuentaLinea, DescripcionLinea, SeccionAsiento, true);
                // Y los de los otros ejes, que no miran cuenta ni sección.
                if (donde.Length == 0 && _otrosEjes.Count > 0) donde = repo.PorQueNoValeElCentro(CentroEje2Linea, fecha, null, null, null, false);
                if (donde.Length == 0 && _otrosEjes.Count > 1) donde = repo.PorQueNoValeElCentro(CentroEje3Linea, fecha, null, null, null, false);
                AvisoCentrosLinea = donde;
                return donde.Length == 0;
            }
            catch (Exception) { return true; } // Base antigua sin estas tablas: no estorba.
        }

        // ── La fecha analítica de la línea, a mano ──
        [ObservableProperty] private string fechaAnaliticaLinea = "";
        [ObservableProperty] private string avisoFechaAnaliticaLinea = "";
        [ObservableProperty] private string mesesAnaliticaLinea = "";

        private bool RevisarLaFechaAnalitica()
        {
            DateTime? fecha;
            if (!SolvaDor.Shared.Contabilidad.ReglasFechaAnalitica.SeEntiende(FechaAnaliticaLinea, out fecha))
            {
                AvisoFechaAnaliticaLinea = SolvaDor.Shared.I18n.LanguageService.T("Analitica.Fecha.NoSeEntiende", "Eso no es una fecha.");
                return false;
            }
            int meses;
            if (!SolvaDor.Shared.Contabilidad.ReglasRepartoEnMeses.SeEntiende(MesesAnaliticaLinea, out meses))
            {
                AvisoFechaAnaliticaLinea = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    SolvaDor.Shared.I18n.LanguageService.T("Analitica.Meses.NoSeEntiende", "Los meses tienen que ser un número del 1 al {0}."),
                    60);
                return false;
            }
            try
            {
                AvisoFechaAnaliticaLinea = new SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository()
                    .LoQueHayQueSaberDeLaFecha(FechaAsiento.DateTime, fecha, meses);
            }
            catch (Exception ex) { AvisoFechaAnaliticaLinea = ex.Message; }
            // Invalid text blocks acceptance. Anything the repository says is only shown as a
            // warning.
            return true; // Un aviso no impide nada: se guarda igual.
        }

        // Si esta base lleva analítica y si puede guardar la fecha analítica y los meses.
        private readonly Lazy<(bool MirarAparte, bool Escribir, bool Meses)> _comoEstaLaFechaAnalitica = new(() =>
        {
            try
            {
                using var conn = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
                conn.Open();
                var estado = SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.EstadoDeLaAnalitica(conn, null);
                return (estado != SolvaDor.Shared.Contabilidad.ComoEstaLaAnalitica.Apagada,
                        SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ApuntesConFechaAnalitica(conn),
                        SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ApuntesConMesesAnalitica(conn));
            }
            catch { return (false, false, false); }
        });

        /// <summary>Si se enseña la fecha analítica de la línea, con sus meses.</summary>
        public bool MostrarFechaAnaliticaLinea => MostrarCentroCosteLinea && _comoEstaLaFechaAnalitica.Value.MirarAparte;
        /// <summary>Si la fecha analítica se puede escribir.</summary>
        public bool SePuedeEscribirFechaAnalitica => _comoEstaLaFechaAnalitica.Value.Escribir;
        /// <summary>Si los meses se pueden escribir.</summary>
        public bool SePuedeEscribirMesesAnalitica => _comoEstaLaFechaAnalitica.Value.Meses;
        /// <summary>Y si falta alguna de las dos columnas, lo que queda por hacer.</summary>
        public string TextoFaltaActualizarFecha
        {
            get
            {
                if (!_comoEstaLaFechaAnalitica.Value.Escribir)
                    return SolvaDor.Shared.I18n.LanguageService.T("Analitica.Fecha.FaltaActualizar",
                        "Esta empresa todavía no tiene dónde guardar la fecha analítica: pulsa «Actualizar».");
                if (!_comoEstaLaFechaAnalitica.Value.Meses)
                    return SolvaDor.Shared.I18n.LanguageService.T("Analitica.Meses.FaltaActualizar",
                        "Para repartir un gasto entre varios meses: pulsa «Actualizar».");
                return "";
            }
        }

        /// <summary>
        /// Avisa de los centros de los ejes 2 y 3 de la línea que no son de su eje; en una empresa sin otros ejes, de nada.
        /// </summary>
        private void AvisarDeLosCentrosDeLaLinea()
        {
            var avisos = new List<string>();
            if (_otrosEjes.Count > 0)
            {
                // Axis 3 is checked only when the company has it, because CodEje(1) is empty
                // otherwise.
                Centro(CentroEje2Linea, CodEje(0), NombreEje2);
                Centro(CentroEje3Linea, CodEje(1), NombreEje3);
            }
            AvisoCentrosLinea = string.Join(" ", avisos);

            void Centro(string centro, string eje, string nombreEje)
            {
                var c = (centro ?? "").Trim();
                // An empty centre, or an axis the company lacks, produces no warning.
                if (c.Length == 0 || eje.Length == 0) return;
                if (_ejes.SiEsDelEje(eje, c).Length == 0)
                    avisos.Add(string.Format(
                        SolvaDor.Shared.I18n.LanguageService.T("Asientos.Aviso.CentroDeOtroEje", "El centro {0} no es del eje «{1}»: ahí no se guarda."),
                        c, nombreEje));
            }
        }

        /// <summary>
        /// Carga los ejes analíticos de la empresa con sus centros, y los dos primeros que no son el eje 1.
        /// </summary>
        private void CargarLosEjes()
        {
            try
            {
                var repo = new AccessAnaliticaRepository();
                var ejes = repo.ObtenerEjes();
                _ejes = SolvaDor.Shared.Contabilidad.LoQueSeSabeDeLosEjes.De(ejes, repo.ObtenerCentros());
                // Axis 1 has its own field. Only the first two other axes, in the order the
                // repository returns them, get fields 2 and 3.
                _otrosEjes = ejes.Where(e => !SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.EsDelEje(e.CodEje, "1")).Take(2).ToList();
            }
            catch (Exception) { _otrosEjes = new(); _ejes = new(); } // Base antigua sin estas tablas.
            // The labels are refreshed even when loading fails, so the screen falls back to the
            // text used when there is only one axis.
            OnPropertyChanged(nameof(NombreEje2));
            OnPropertyChanged(nameof(NombreEje3));
            OnPropertyChanged(nameof(EtiquetaCentroEje1));
            AvisarDeLosCentrosDeLaLinea();
        }

        /// <summary>
        /// El código del eje que ocupa el lugar indicado entre los otros ejes, tal y como lo da
        /// <see cref="SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos"/>.
        /// </summary>
        private string CodEje(int cual) => _otrosEjes.Count > cual
            ? SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.ElEje(_otrosEjes[cual].CodEje) : "";

        // El eje 1 —Centro de Coste— tiene su campo propio, no entre los demás.
        public string EtiquetaCentroEje1 => _otrosEjes.Count == 0
            ? SolvaDor.Shared.I18n.LanguageService.T("Asientos.Label.CCoste", "C.Coste")
            : SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.ComoSeLlama(
                _ejes.Ejes.FirstOrDefault(e => SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.EsDelEje(e.CodEje, "1")));
        // El eje 2, sin campo si la empresa no tiene eje.
        public string NombreEje2 => _otrosEjes.Count > 0 ? SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.ComoSeLlama(_otrosEjes[0]) : "";
        public bool MostrarCentroEje2Linea => MostrarCentroCosteLinea && _otrosEjes.Count > 0;
        // Y el eje 3, que lo tiene quien tiene los dos.
        public string NombreEje3 => _otrosEjes.Count > 1 ? SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.ComoSeLlama(_otrosEjes[1]) : "";
        public bool MostrarCentroEje3Linea => MostrarCentroCosteLinea && _otrosEjes.Count > 1;

        public AsientosViewModel()
        {
            CargarEjercicios();
            EjercicioSeleccionado = Ejercicios.FirstOrDefault();
            if (EjercicioSeleccionado == null)
            {
                FechaDesde = new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1));
                FechaHasta = new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31));
            }
            CargarConceptos();
            CargarLosEjes();
            BuscarAsientos();
        }

        // ── Navegación por fecha sin perder el contenido ──

        public DateTime? FechaDesdeDia
        {
            get => FechaDesde?.Date;
            // The date picker works with DateTime and the filter with DateTimeOffset. The time is
            // cut off so the range compares whole days.
            set => FechaDesde = value == null ? null : new DateTimeOffset(value.Value.Date);
        }

        public DateTime? FechaHastaDia
        {
            get => FechaHasta?.Date;
            set => FechaHasta = value == null ? null : new DateTimeOffset(value.Value.Date);
        }

        partial void OnFechaDesdeChanged(DateTimeOffset? value) => OnPropertyChanged(nameof(FechaDesdeDia));
        partial void OnFechaHastaChanged(DateTimeOffset? value) => OnPropertyChanged(nameof(FechaHastaDia));

        private void CargarEjercicios()
        {
            Ejercicios.Clear();
            foreach (var ej in _repository.ObtenerEjercicios()) Ejercicios.Add(ej);
        }

        // Al cambiar de ejercicio el buscador se actualiza solo a las fechas de ese ejercicio: es
        // solo un rango temporal, el número de asiento no depende del ejercicio.
        partial void OnEjercicioSeleccionadoChanged(EjercicioContable? value)
        {
            // Clearing the year leaves the current dates and results as they are.
            if (value == null) return;
            FechaDesde = new DateTimeOffset(value.FechaInicio);
            FechaHasta = new DateTimeOffset(value.FechaFin);
            BuscarAsientos();
        }

        [RelayCommand]
        private void BuscarAsientos()
        {
            // With no dates chosen, the current calendar year is searched.
            var fechaDesde = (FechaDesde ?? new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1))).Date;
            var fechaHasta = (FechaHasta ?? new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31))).Date;

            var lista = _repository.ObtenerAsientos(fechaDesde, fechaHasta, SeccionFiltro, TextoFiltro, FiltroPorCantidad);
            CargarRegistros(lista);
        }

        partial void OnAsientoSeleccionadoGridChanged(AsientoCabecera? value)
        {
            if (value != null) SeleccionarAsiento(value);
        }

        public void SeleccionarAsiento(AsientoCabecera asiento)
        {
            var idx = Registros.IndexOf(asiento);
            // Entries that are not in the loaded list are ignored.
            if (idx < 0) return;
            IndiceActual = idx;
            MostrarRegistroActual();
        }

        // Navega a un asiento concreto por fecha, número y sección (para el modal "Ir a Asiento").
        // Si el asiento no está en la lista cargada, añade temporalmente su fecha a la ventana de
        // consulta y vuelve a buscar, igual que Delphi al teclear una fecha fuera de la consulta.
        public void IrAAsiento(DateTime fecha, int numero, string seccion)
        {
            // An empty section means section "0", the same default used when saving.
            var seccionBuscada = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
            var encontrado = BuscarEnRegistros(fecha, numero, seccionBuscada);

            if (encontrado == null)
            {
                // The search range is only widened, never narrowed, so the entries already listed
                // stay in the results.
                if (FechaDesde == null || fecha.Date < FechaDesde.Value.Date)
                    FechaDesde = new DateTimeOffset(fecha.Date);
                if (FechaHasta == null || fecha.Date > FechaHasta.Value.Date)
                    FechaHasta = new DateTimeOffset(fecha.Date);
                // A section filter that would hide the target entry is removed, and so is the text
                // filter.
                if (!string.IsNullOrWhiteSpace(SeccionFiltro) &&
                    !string.Equals(SeccionFiltro.Trim(), seccionBuscada, StringComparison.OrdinalIgnoreCase))
                    SeccionFiltro = "";
                TextoBusqueda2 = "";
                BuscarAsientos();
                encontrado = BuscarEnRegistros(fecha, numero, seccionBuscada);
            }

            // If the entry is still not found after searching again, the selection stays where it
            // was.
            if (encontrado != null) SeleccionarAsiento(encontrado);
        }

        private AsientoCabecera? BuscarEnRegistros(DateTime fecha, int numero, string seccionBuscada) =>
            Registros.FirstOrDefault(r => r.FechaAsiento.Date == fecha.Date
                && r.Asiento == numero
                && string.Equals((r.Seccion ?? "0").Trim(), seccionBuscada, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Los botones de añadir una línea nueva solo se ven mientras no haya una línea pendiente de aceptar.
        /// </summary>
        public bool MostrarBotonesNuevaLinea => !EditandoLineaPendiente;

        /// <summary>Solo muestra el botón de aceptar la línea mientras haya una línea pendiente de aceptar.</summary>
        public bool MostrarBotonAceptarLinea => EditandoLineaPendiente;

        /// <summary>
        /// A line counts as empty only with no account, no amounts and no description.
        /// </summary>
        private static bool EsApunteVacio(ApunteLinea linea) =>
            string.IsNullOrWhiteSpace(linea.CodCuenta) && linea.CantidadD == 0 && linea.CantidadH == 0
            && string.IsNullOrWhiteSpace(linea.Descripcion);

        private void RecalcularNumerosApunte()
        {
            // Apunte numbers always follow the list order and start at 1. Every insert, removal or
            // replacement calls this method.
            for (var i = 0; i < Lineas.Count; i++) Lineas[i].Apunte = i + 1;
        }

        public event System.EventHandler? SolicitarElegirPlantilla;

        public void CargarPlantillasDisponibles()
        {
            PlantillasDisponibles.Clear();
            foreach (var p in _predefinidosRepository.ObtenerPlantillas()) PlantillasDisponibles.Add(p);
        }

        /// <summary>Copia las líneas de la plantilla indicada como líneas nuevas del asiento abierto. Lanzado por la ventana al elegir una plantilla.</summary>
        public void AplicarPlantilla(string codPredef)
        {
            if (string.IsNullOrWhiteSpace(codPredef)) return;
            foreach (var l in _predefinidosRepository.ObtenerLineas(codPredef))
            {
                var nueva = new ApunteLinea
                {
                    FechaAsiento = FechaAsiento.DateTime,
                    Asiento = NumeroAsiento,
                    Seccion = SeccionAsiento,
                    Apunte = Lineas.Count + 1,
                    CodCuenta = l.CodCuenta,
                    Descripcion = l.Titulo,
                    CantidadD = l.EsDebe ? l.Cantidad : 0,
                    CantidadH = l.EsDebe ? 0 : l.Cantidad
                };
                Lineas.Add(nueva);
            }
            // The template lines were numbered as they were added. Renumbering keeps the numbers
            // continuous, from 1 up to Lineas.Count. Any pending line is then treated as accepted.
            RecalcularNumerosApunte();
            _lineaNuevaPendiente = null;
            EditandoLineaPendiente = false;
            LineaSeleccionada = Lineas.LastOrDefault();
            RecalcularTotales();
        }

        // Cambiar cualquier dato de la línea la deja pendiente de aceptar. Si no hay ninguna línea
        // seleccionada, se crea una para lo que se está escribiendo en vez de perderlo.
        private void MarcarLineaPendientePorCambio()
        {
            // This does nothing while a line is being loaded into the editor or while the entry is
            // not in edit mode. Browsing entries therefore never creates lines or marks them as
            // pending.
            if (_cargandoLinea || !IsEnEdicion) return;
            if (LineaSeleccionada is null) CrearLineaParaLoQueSeEstaEscribiendo();
            else EditandoLineaPendiente = true;
        }

        private void CrearLineaParaLoQueSeEstaEscribiendo()
        {
            // The flag guards against re-entry, because adding and selecting the new line can set
            // off more field-change handlers.
            if (_creandoLineaSobreLaMarcha) return;
            _creandoLineaSobreLaMarcha = true;
            try
            {
                var nueva = CrearApunteVacio();
                Lineas.Add(nueva);
                RecalcularNumerosApunte();
                _lineaNuevaPendiente = nueva;
                _noVolcarAlEditor = true;
                // _noVolcarAlEditor keeps the selection handler from overwriting the editor with
                // the blank line. Without it, the first character typed with no line selected
                // would be wiped out.
                try { LineaSeleccionada = nueva; }
                finally { _noVolcarAlEditor = false; }
                EditandoLineaPendiente = true;
                RecalcularTotales();
            }
            finally { _creandoLineaSobreLaMarcha = false; }
        }

        /// <summary>Carga los conceptos del catálogo que alimentan los desplegables del editor de conceptos.</summary>
        private void CargarConceptos()
        {
            Conceptos.Clear();
            foreach (var c in _repository.ObtenerConceptos()) Conceptos.Add(c);
        }

        /// <summary>
        /// Centres on other axes are keyed by axis code with case ignored, matching the lookup in
        /// LoDelEje.
        /// </summary>
        private ApunteLinea CrearApunteVacio() => new()
        {
            FechaAsiento = FechaAsiento.DateTime,
            Asiento = NumeroAsiento,
            Seccion = SeccionAsiento,
            Apunte = Lineas.Count + 1,
            CentrosDeOtrosEjes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };

        /// <summary>
        /// El centro que la línea lleva en un eje que no es el Centro de Coste, buscado por el eje.
        /// </summary>
        private static string LoDelEje(ApunteLinea linea, string eje)
        {
            // The first matching key wins. A missing axis or missing dictionary gives an empty
            // string, never null.
            if (eje.Length == 0 || linea.CentrosDeOtrosEjes == null) return "";
            foreach (var par in linea.CentrosDeOtrosEjes)
                if (SolvaDor.Shared.Contabilidad.ReglasEjesAnaliticos.EsDelEje(par.Key, eje)) return (par.Value ?? "").Trim();
            return "";
        }

        [RelayCommand]
        private void NuevaLinea()
        {
            // Pressing "Nueva Línea" again while a blank pending line exists reselects that line
            // instead of piling up empty lines.
            if (_lineaNuevaPendiente is not null && EsApunteVacio(_lineaNuevaPendiente))
            {
                LineaSeleccionada = _lineaNuevaPendiente;
                EditandoLineaPendiente = true;
                return;
            }
            var nueva = CrearApunteVacio();
            Lineas.Add(nueva);
            RecalcularNumerosApunte();
            _lineaNuevaPendiente = nueva;
            LineaSeleccionada = nueva;
            EditandoLineaPendiente = true;
            RecalcularTotales();
        }

        /// <summary>
        /// Inserta una línea vacía justo donde está la línea (apunte) seleccionada actualmente y deja el botón de
        /// «Aceptar línea» activo igual que tras pulsar «Nueva Línea».
        /// </summary>
        [RelayCommand]
        private void InsertarLineaActual()
        {
            // A negative IndexOf result is raised to 0, so the insert is never given an invalid
            // index. With nothing selected, the line goes at the end.
            var indice = LineaSeleccionada == null ? Lineas.Count : Math.Max(0, Lineas.IndexOf(LineaSeleccionada));
            var nueva = CrearApunteVacio();
            Lineas.Insert(indice, nueva);
            RecalcularNumerosApunte();
            _lineaNuevaPendiente = nueva;
            LineaSeleccionada = nueva;
            EditandoLineaPendiente = true;
            RecalcularTotales();
        }

        [RelayCommand]
        private void UsarPlantilla()
        {
            CargarPlantillasDisponibles();
            SolicitarElegirPlantilla?.Invoke(this, System.EventArgs.Empty);
        }

        [RelayCommand]
        private void AceptarLineaActual()
        {
            if (LineaSeleccionada == null) return;

            // La fecha analítica se revisa también al aceptar, y si no se entiende, nada.
            if (!RevisarLaFechaAnalitica()) return;

            // Y el centro de coste de la línea, si lo lleva.
            if (!RevisarElCentroDeLaLinea()) return;

            // Si la línea nueva no se ha tocado nada (sigue en blanco), «Aceptar» solo la quita en vez de
            // guardarla vacía encima del asiento.
            if (EditandoLineaPendiente && _lineaNuevaPendiente is not null && _lineaNuevaPendiente == LineaSeleccionada
                && string.IsNullOrWhiteSpace(CodCuentaLinea) && ImporteDebeLinea == 0 && ImporteHaberLinea == 0)
            {
                CancelarLineaActual();
                return;
            }

            // «Aceptar línea» pasa los datos del editor a la línea seleccionada sin abandonar el
            // modo edición del apunte (no sale hasta pulsar «Aceptar» en el pie).
            VolcarEditorEnLineaSeleccionada();
            // Accepting a new line opens another blank one straight away, for entering lines one
            // after another. Accepting an existing line keeps it selected and takes a new
            // snapshot, so a later cancel goes back to what was just accepted.
            var crearOtra = _lineaNuevaPendiente is not null;
            _lineaNuevaPendiente = null;
            if (crearOtra)
            {
                var nueva = CrearApunteVacio();
                Lineas.Add(nueva);
                RecalcularNumerosApunte();
                _lineaNuevaPendiente = nueva;
                LineaSeleccionada = nueva;
                EditandoLineaPendiente = true;
            }
            else
            {
                EditandoLineaPendiente = false;
                _lineaOriginalAntesDeEditar = LineaSeleccionada?.Clone();
            }
            RecalcularTotales();
        }

        [RelayCommand]
        private void CancelarLineaActual()
        {
            if (_lineaNuevaPendiente is not null)
            {
                // La línea recién añadida se descarta entera (en vez de restaurar nada, porque no tenía valores anteriores).
                var descartada = _lineaNuevaPendiente;
                _lineaNuevaPendiente = null;
                EditandoLineaPendiente = false;
                var indiceEnLista = Lineas.IndexOf(descartada);
                Lineas.Remove(descartada);
                RecalcularNumerosApunte();
                // The selection moves to the line that took the removed line's place, or to the
                // new last line. For example, removing index 2 of 3 lines leaves 2 lines and
                // selects index 1.
                LineaSeleccionada = Lineas.Count == 0 ? null : Lineas[Math.Min(Math.Max(indiceEnLista, 0), Lineas.Count - 1)];
                RecalcularTotales();
                return;
            }

            // Línea ya existente en edición: restaura los valores que tenía antes de empezar a tocar la pantalla.
            EditandoLineaPendiente = false;
            // Without a snapshot there is nothing to restore, so only the pending state is
            // cleared.
            if (LineaSeleccionada == null || _lineaOriginalAntesDeEditar == null) return;
            var indice = Lineas.IndexOf(LineaSeleccionada);
            if (indice < 0) return;
            var restaurada = _lineaOriginalAntesDeEditar.Clone();
            // The snapshot is cloned again before it is put back, so that cancelling a second time
            // still has untouched values to restore.
            Lineas[indice] = restaurada;
            LineaSeleccionada = restaurada;
            RecalcularNumerosApunte();
            RecalcularTotales();
        }

        private void VolcarEditorEnLineaSeleccionada()
        {
            if (LineaSeleccionada == null) return;

            LineaSeleccionada.CodCuenta = CodCuentaLinea.Trim();
            LineaSeleccionada.Descripcion = DescripcionLinea.Trim();
            LineaSeleccionada.CantidadD = ImporteDebeLinea;
            LineaSeleccionada.CantidadH = ImporteHaberLinea;
            LineaSeleccionada.Divisa = string.IsNullOrWhiteSpace(DivisaLinea) ? "EUR" : DivisaLinea.Trim();
            // A rate of zero is saved as 1, so an amount converted with the rate is never
            // multiplied or divided by zero.
            LineaSeleccionada.Cambio = CambioLinea == 0 ? 1m : CambioLinea;

            LineaSeleccionada.CentroCoste = CentroCosteLinea?.Trim() ?? "";
            // La fecha analítica que se escribió en la casilla; la que se guarda la decide ReglasFechaAnalitica con la fecha del asiento.
            SolvaDor.Shared.Contabilidad.ReglasFechaAnalitica.SeEntiende(FechaAnaliticaLinea, out var fechaAnalitica);
            LineaSeleccionada.FechaAnalitica = SolvaDor.Shared.Contabilidad.ReglasFechaAnalitica.LaQueSeGuarda(FechaAsiento.DateTime, fechaAnalitica);
            SolvaDor.Shared.Contabilidad.ReglasRepartoEnMeses.SeEntiende(MesesAnaliticaLinea, out var meses);
            LineaSeleccionada.MesesAnalitica = meses;
            // Los centros de los otros ejes, cada uno por el código de su eje, si la empresa lo tiene.
            var centrosEjes = new Dictionary<string, string>((LineaSeleccionada.CentrosDeOtrosEjes ?? new()), StringComparer.OrdinalIgnoreCase);
            if (CodEje(0).Length > 0) centrosEjes[CodEje(0)] = CentroEje2Linea?.Trim() ?? "";
            if (CodEje(1).Length > 0) centrosEjes[CodEje(1)] = CentroEje3Linea?.Trim() ?? "";
            LineaSeleccionada.CentrosDeOtrosEjes = centrosEjes;

            // The edited line is replaced in Lineas by a clone, so that the grid sees a changed
            // item and redraws the row. If the line was the pending new one, the reference follows
            // the copy; otherwise the pending checks, which compare by reference, would stop
            // matching.
            var idx = Lineas.IndexOf(LineaSeleccionada);
            if (idx >= 0)
            {
                var copia = LineaSeleccionada.Clone();
                var esLineaPendiente = _lineaNuevaPendiente is not null && _lineaNuevaPendiente == LineaSeleccionada;
                Lineas[idx] = copia;
                LineaSeleccionada = copia;
                if (esLineaPendiente) _lineaNuevaPendiente = copia;
            }
        }

        [RelayCommand]
        private void EliminarLineaActual()
        {
            if (LineaSeleccionada == null) return;
            // Si la línea que se elimina es la nueva pendiente de aceptar, deja de estar pendiente.
            if (_lineaNuevaPendiente is not null && _lineaNuevaPendiente == LineaSeleccionada)
            {
                _lineaNuevaPendiente = null;
                EditandoLineaPendiente = false;
            }
            var indice = Lineas.IndexOf(LineaSeleccionada);
            Lineas.Remove(LineaSeleccionada);
            RecalcularNumerosApunte();
            // The clamp keeps the index inside the shortened list. Removing the last of 4 lines
            // selects the new last line, at index 2.
            LineaSeleccionada = Lineas.Count == 0 ? null : Lineas[Math.Min(Math.Max(indice, 0), Lineas.Count - 1)];
            RecalcularTotales();
        }

        private void RecalcularTotales()
        {
            TotalDebe = Lineas.Sum(l => l.CantidadD);
            TotalHaber = Lineas.Sum(l => l.CantidadH);
            Descuadre = TotalDebe - TotalHaber;
        }

        partial void OnLineaSeleccionadaChanged(ApunteLinea? value)
        {
            // Seleccionar otra línea (Anterior/Siguiente/doble clic en la tabla) abandona la línea nueva no confirmada,
            // borrándola igual que «Cancelar línea». Solo se limpia si seguía sin datos (en blanco) — una línea ya
            // escrita se queda (igual que en Delphi).
            if (!_limpiandoLineaPendiente && _lineaNuevaPendiente is not null && _lineaNuevaPendiente != value && EsApunteVacio(_lineaNuevaPendiente))
            {
                _limpiandoLineaPendiente = true;
                try
                {
                    var sobrante = _lineaNuevaPendiente;
                    _lineaNuevaPendiente = null;
                    EditandoLineaPendiente = false;
                    Lineas.Remove(sobrante);
                    RecalcularNumerosApunte();
                    RecalcularTotales();
                }
                finally { _limpiandoLineaPendiente = false; }
            }
            // Whatever line ends up selected, the pending new line stops being pending unless it
            // is the selection itself. This keeps _lineaNuevaPendiente pointing at the selected
            // line or at nothing, which AceptarLineaActual and CancelarLineaActual both rely on.
            if (!ReferenceEquals(_lineaNuevaPendiente, value)) { _lineaNuevaPendiente = null; EditandoLineaPendiente = false; }

            // The snapshot is taken on every selection change, even when the editor is not
            // refilled, so that "Cancelar línea" restores the line as it was when it was selected.
            _lineaOriginalAntesDeEditar = value?.Clone();
            if (_noVolcarAlEditor) return; // El editor ya está con lo que se está escribiendo: no volcarle encima el apunte de abajo.
            // While the editor fields are filled from the line, _cargandoLinea is set so that
            // their change handlers do not mark the line as pending or create a new line.
            _cargandoLinea = true;
            try
            {
                if (value == null)
                {
                    CodCuentaLinea = "";
                    DescripcionLinea = "";
                    ImporteDebeLinea = 0m;
                    ImporteHaberLinea = 0m;
                    DivisaLinea = "EUR";
                    CambioLinea = 1m;
                    CentroCosteLinea = "";
                    CentroEje2Linea = "";
                    CentroEje3Linea = "";
                    FechaAnaliticaLinea = "";
                    MesesAnaliticaLinea = "";
                    MostrarCentroCosteLinea = false;
                }
                else
                {
                    // CentroCosteLinea is set before CodCuentaLinea. When the account handler
                    // runs, it then sees the line's own centre, and it suggests the account's
                    // default centre only if the line had none.
                    CentroCosteLinea = value.CentroCoste;
                    FechaAnaliticaLinea = SolvaDor.Shared.Contabilidad.ReglasFechaAnalitica.ComoSeEnsena(value.FechaAnalitica);
                    MesesAnaliticaLinea = SolvaDor.Shared.Contabilidad.ReglasRepartoEnMeses.ComoSeEnsena(value.MesesAnalitica);
                    CentroEje2Linea = LoDelEje(value, CodEje(0));
                    CentroEje3Linea = LoDelEje(value, CodEje(1));
                    CodCuentaLinea = value.CodCuenta;
                    DescripcionLinea = value.Descripcion;
                    ImporteDebeLinea = value.CantidadD;
                    ImporteHaberLinea = value.CantidadH;
                    DivisaLinea = value.Divisa;
                    CambioLinea = value.Cambio;
                }
            }
            finally { _cargandoLinea = false; }
        }
        partial void OnEditandoLineaPendienteChanged(bool value)
        {
            OnPropertyChanged(nameof(MostrarBotonesNuevaLinea));
            OnPropertyChanged(nameof(MostrarBotonAceptarLinea));
        }

        partial void OnCodCuentaLineaChanged(string value)
        {
            MarcarLineaPendientePorCambio();
            if (string.IsNullOrWhiteSpace(value))
            {
                TituloCuentaLinea = "";
                SaldoCuentaLinea = 0m;
                MostrarCentroCosteLinea = false;
                return;
            }
            TituloCuentaLinea = _repository.ObtenerTituloCuenta(value);
            SaldoCuentaLinea = _repository.ObtenerSaldoCuenta(value);
            // The centre field is shown for any account the company's analytic ranges know how to
            // treat.
            MostrarCentroCosteLinea = SolvaDor.Shared.Contabilidad.ReglasAnalitica.QueHaceLaAnaliticaCon(value, LosTramosDeLaEmpresa())
                != SolvaDor.Shared.Contabilidad.UsoDeLaAnalitica.NoVaEnNingunRango;
            // Como en el referencial, al cambiar de subcuenta el centro de coste sugerido pasa a ser
            // el de esa cuenta (rellena el campo solo si está vacío; no pisa lo que ya se haya escrito).
            if (MostrarCentroCosteLinea && string.IsNullOrWhiteSpace(CentroCosteLinea))
            {
                var centroDefecto = _repository.ObtenerCentroCosteDefectoDeSubCuenta(value);
                if (!string.IsNullOrWhiteSpace(centroDefecto)) CentroCosteLinea = centroDefecto;
            }
        }

        partial void OnCodConceptoLineaChanged(string value)
        {
            MarcarLineaPendientePorCambio();
            if (string.IsNullOrWhiteSpace(value)) return;
            // The concept's description fills DescripcionLinea only when it is empty, so text that
            // was already typed is never overwritten. An unknown code gives a default tuple, with
            // a null Item2.
            var concepto = _repository.ObtenerConceptos().FirstOrDefault(c =>
                string.Equals(c.Item1, value, StringComparison.OrdinalIgnoreCase));
            if (concepto.Item2 != null && string.IsNullOrWhiteSpace(DescripcionLinea))
                DescripcionLinea = concepto.Item2;
        }

        partial void OnDescripcionLineaChanged(string value) => MarcarLineaPendientePorCambio();
        partial void OnImporteDebeLineaChanged(decimal value) => MarcarLineaPendientePorCambio();
        partial void OnImporteHaberLineaChanged(decimal value) => MarcarLineaPendientePorCambio();
        partial void OnDivisaLineaChanged(string value) => MarcarLineaPendientePorCambio();
        partial void OnCambioLineaChanged(decimal value) => MarcarLineaPendientePorCambio();
        partial void OnImporteDivisaLineaChanged(decimal value) => MarcarLineaPendientePorCambio();
        partial void OnCentroCosteLineaChanged(string value) => MarcarLineaPendientePorCambio();
        /// <summary>
        /// Changing a centre on axis 2 or 3 warns immediately if the centre belongs to another
        /// axis.
        /// </summary>
        partial void OnCentroEje2LineaChanged(string value) { MarcarLineaPendientePorCambio(); AvisarDeLosCentrosDeLaLinea(); }
        partial void OnCentroEje3LineaChanged(string value) { MarcarLineaPendientePorCambio(); AvisarDeLosCentrosDeLaLinea(); }
        /// <summary>
        /// The date and the months are checked together on every keystroke, so the warning always
        /// matches what is currently typed.
        /// </summary>
        partial void OnFechaAnaliticaLineaChanged(string value) { MarcarLineaPendientePorCambio(); RevisarLaFechaAnalitica(); }
        partial void OnMesesAnaliticaLineaChanged(string value) { MarcarLineaPendientePorCambio(); RevisarLaFechaAnalitica(); }
        partial void OnMostrarCentroCosteLineaChanged(bool value)
        {
            OnPropertyChanged(nameof(MostrarFechaAnaliticaLinea));
            OnPropertyChanged(nameof(MostrarCentroEje2Linea));
            OnPropertyChanged(nameof(MostrarCentroEje3Linea));
        }

        [RelayCommand] private void AbrirExtracto()
        {
            if (string.IsNullOrWhiteSpace(CodCuentaLinea)) return;
            SolicitarAbrirExtracto?.Invoke(this, CodCuentaLinea.Trim());
        }

        [RelayCommand] private void AbrirAcumulados()
        {
            if (string.IsNullOrWhiteSpace(CodCuentaLinea)) return;
            SolicitarAbrirAcumulados?.Invoke(this, CodCuentaLinea.Trim());
        }

        public event System.EventHandler<string>? SolicitarAbrirExtracto;
        public event System.EventHandler<string>? SolicitarAbrirAcumulados;

        // ── Carga / limpieza ──

        protected override void MostrarRegistro(AsientoCabecera registro)
        {
            // The original keys are kept at load time. Saving and deleting use them to find the
            // stored entry, even if the date, number or section are edited afterwards.
            _asientoOriginalCargado = true;
            _fechaOriginal = registro.FechaAsiento;
            _asientoOriginal = registro.Asiento;
            _seccionOriginal = registro.Seccion;

            FechaAsiento = new DateTimeOffset(registro.FechaAsiento);
            NumeroAsiento = registro.Asiento;
            SeccionAsiento = registro.Seccion;
            TipoAsiento = registro.Tipo;

            // Pending state is cleared before the lines are loaded, so that selecting the first
            // line does not treat a line from the previous entry as pending.
            Lineas.Clear();
            _lineaNuevaPendiente = null;
            EditandoLineaPendiente = false;
            foreach (var l in _repository.ObtenerApuntes(registro.FechaAsiento, registro.Asiento, registro.Seccion)) Lineas.Add(l);
            LineaSeleccionada = Lineas.FirstOrDefault();
            RecalcularTotales();
            // The grid selection is synced with the shown entry. OnAsientoSeleccionadoGridChanged
            // then finds the same index again.
            AsientoSeleccionadoGrid = registro;
        }

        protected override void LimpiarPantalla()
        {
            _asientoOriginalCargado = false;
            FechaAsiento = DateTimeOffset.Now;
            NumeroAsiento = 0;
            // A new entry starts in the section being filtered, or in "0" when no section is
            // filtered. NuevoRegistro takes the next number from this section.
            SeccionAsiento = string.IsNullOrWhiteSpace(SeccionFiltro) ? "0" : SeccionFiltro;
            TipoAsiento = "";
            Lineas.Clear();
            _lineaNuevaPendiente = null;
            EditandoLineaPendiente = false;
            LineaSeleccionada = null;
            AsientoSeleccionadoGrid = null;
            RecalcularTotales();
        }

        protected override void NuevoRegistro()
        {
            LimpiarPantalla();
            // The number is requested after the section is set, because numbering is per section.
            NumeroAsiento = _repository.ObtenerSiguienteNumeroAsiento(SeccionAsiento);
            FechaAsiento = DateTimeOffset.Now;
            IsEnEdicion = true;
        }

        /// <summary>
        /// Avisa a la vista de que el asiento se ha guardado sin cuadrar.
        /// </summary>
        public event System.EventHandler<string>? SolicitarAvisoIncidencia;

        /// <summary>
        /// El mensaje del rechazo si algo del asiento —la fecha nueva, o la de un asiento que ya está guardado— cayera en un
        /// ejercicio cerrado; <c>null</c> si se puede tocar.
        /// </summary>
        public string? PorQueNoSePuedeTocar(System.DateTime fechaNueva)
        {
            // An entry that was already saved is checked on both dates. Moving it out of a closed
            // year is rejected just like moving it into one.
            var fechas = _asientoOriginalCargado ? new[] { fechaNueva, _fechaOriginal } : new[] { fechaNueva };
            foreach (var f in fechas)
            {
                var cerrado = _repository.EjercicioCerradoDe(f);
                if (cerrado != null)
                    return string.Format(
                        SolvaDor.Shared.I18n.LanguageService.T("Ejercicios.Cerrado.RechazoManual",
                            "El ejercicio {0} está cerrado y el {1:dd/MM/yyyy} cae dentro. Para tocarlo hay que anular antes su cierre en Contabilidad → Ejercicio."),
                        cerrado, f);
            }
            return null;
        }

        // Un asiento que cae en un ejercicio cerrado no se guarda: se avisa y se queda en edición.
        protected override Task<bool> ConfirmarAntesDeGuardarAsync()
        {
            // Returning false cancels the save and keeps the screen in edit mode. The blocking
            // notice is shown without waiting for it to close.
            var motivo = PorQueNoSePuedeTocar(FechaAsiento.Date);
            if (motivo == null) return Task.FromResult(true);
            new SolvaDor.Shared.Views.AvisoBloqueanteWindow(
                SolvaDor.Shared.I18n.LanguageService.T("Ejercicios.Cerrado.Titulo", "Ejercicio cerrado"), motivo).Show();
            return Task.FromResult(false);
        }

        protected override void AceptarEdicion()
        {
            // Before the header is built, the line being edited is accepted if it has an account
            // or an amount, and discarded otherwise. Whatever is still pending after that is
            // cancelled, so the saved lines never include an unconfirmed line.
            if (EditandoLineaPendiente && LineaSeleccionada is not null)
            {
                if (!string.IsNullOrWhiteSpace(CodCuentaLinea) || ImporteDebeLinea != 0 || ImporteHaberLinea != 0)
                    AceptarLineaActual();
                else
                    CancelarLineaActual();
                // Lo que siga pendiente tras aceptar la línea no se guarda.
                if (EditandoLineaPendiente) CancelarLineaActual();
            }

            var cabecera = new AsientoCabecera
            {
                FechaAsiento = FechaAsiento.Date,
                Asiento = NumeroAsiento,
                Seccion = string.IsNullOrWhiteSpace(SeccionAsiento) ? "0" : SeccionAsiento.Trim(),
                Tipo = (TipoAsiento ?? "").Trim().ToUpperInvariant()
            };
            foreach (var l in Lineas) SolvaDor.Shared.Contabilidad.ReglasAnalitica.QueHaceLaAnaliticaCon(l.CodCuenta, LosTramosDeLaEmpresa());

            // For an entry that was already saved, the original date, number and section are
            // passed along, so the stored entry can be found even if these keys were changed on
            // screen.
            var esNuevo = !_asientoOriginalCargado;
            _repository.GuardarAsiento(cabecera, Lineas.ToList(), esNuevo,
                esNuevo ? null : _fechaOriginal,
                esNuevo ? null : _asientoOriginal,
                esNuevo ? null : _seccionOriginal);
            // Un asiento que no cuadra se guarda igual, pero queda registrada la incidencia y se avisa.
            if (Math.Round(Descuadre, 2) != 0)
            {
                var aviso = $"El asiento {cabecera.Asiento} (Sección {cabecera.Seccion}, {cabecera.FechaAsiento:dd/MM/yyyy}) se ha guardado, pero no cuadra: " +
                             $"Debe {TotalDebe:N2} distinto de Haber {TotalHaber:N2} " +
                             $"(diferencia {Descuadre:N2}). Revísalo y corrige el importe que falte cuando puedas.";
                SolvaDor.Shared.Services.IncidenciaHelper.Registrar(aviso);
                SolicitarAvisoIncidencia?.Invoke(this, aviso);
            }
            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro()
        {
            if (!_asientoOriginalCargado) return;
            // A delete in a closed year is refused with an exception carrying the message. The
            // actual delete runs only through the callback the view calls after the user confirms.
            var cerrado = PorQueNoSePuedeTocar(_fechaOriginal);
            if (cerrado != null) throw new InvalidOperationException(cerrado);
            SolicitarConfirmarEliminar?.Invoke(this, EjecutarEliminacionConfirmada);
        }

        /// <summary>
        /// Pide a la vista que confirme antes de borrar el asiento cargado; la vista ejecuta la acción si se confirma.
        /// </summary>
        public event System.EventHandler<System.Action>? SolicitarConfirmarEliminar;

        private void EjecutarEliminacionConfirmada()
        {
            // The entry is checked again because the view runs this callback later, and it deletes
            // using the original keys, not the fields on screen.
            if (!_asientoOriginalCargado) return;
            var cabecera = new AsientoCabecera { FechaAsiento = _fechaOriginal, Asiento = _asientoOriginal, Seccion = _seccionOriginal };
            _repository.EliminarAsiento(cabecera);
            RefrescarRegistros();
        }

        protected override void RefrescarRegistros() => BuscarAsientos();
    }
}
