/*
 * Base view model for a record form that loads a list of T, filters it into a visible collection
 * and keeps a current position, which derived forms display through MostrarRegistro and
 * LimpiarPantalla. Loading runs CargarRegistros, then AplicarFiltroEnListaActual, then Filtrar and
 * RegistroCumpleFiltro, then MostrarRegistroActual. The search properties re-run that same path,
 * either at once or after a 350 ms pause in typing. Navigation, find-next and selection only move
 * IndiceActual and redisplay. New, modify, accept and delete pass through ReglasPestanasDeFicha
 * tab rules and overridable hooks, and while IsEnEdicion is true any filtering or moving between
 * records is ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Clientes;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Views;

namespace SolvaDor.Shared.ViewModels
{
    public abstract partial class RegistroViewModelBase<T> : ObservableObject, IPideBajaOBorrado
    {
        /// <summary>
        /// Filtered, visible list; IndiceActual is an index into this collection, not into
        /// RegistrosOriginales.
        /// </summary>
        protected ObservableCollection<T> Registros { get; } = new();

        /// <summary>
        /// Full unfiltered list as last loaded; every filter pass starts again from it, so
        /// narrowing the filter never loses records for good.
        /// </summary>
        protected List<T> RegistrosOriginales { get; } = new();

        public ObservableCollection<string> CamposBusqueda { get; } = new();

        /// <summary>
        /// Maps each label in CamposBusqueda to the name passed to ObtenerValorCampo; lookups
        /// ignore case, so "nombre" and "Nombre" resolve to the same entry.
        /// </summary>
        protected Dictionary<string, string> MapaCamposBusqueda { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Changing it refilters through OnMostrarDeBajaChanged; base Filtrar does not read it, so
        /// only an overriding filter gives it an effect.
        /// </summary>
        [ObservableProperty]
        private bool mostrarDeBaja;

        /// <summary>
        /// Label that limits the TextoBusqueda2 filter to one field; when it has no entry in
        /// MapaCamposBusqueda the filter searches every field.
        /// </summary>
        [ObservableProperty]
        private string campoBusquedaSeleccionado;

        /// <summary>
        /// Find-next text for BuscarRegistros; when LasDosCasillasFiltran is true its changes also
        /// trigger a delayed refilter.
        /// </summary>
        [ObservableProperty]
        private string textoBusqueda1 = "";

        [ObservableProperty]
        private string textoBusqueda2 = "";

        /// <summary>
        /// Changing it notifies both toolbar flags; while true, filtering, navigation, selection
        /// and find are skipped.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MostrarBarraNormal))]
        [NotifyPropertyChangedFor(nameof(MostrarBarraEdicion))]
        private bool isEnEdicion;

        /// <summary>
        /// Tab the user is on; the tab rules check it before creating, modifying or deleting.
        /// </summary>
        [ObservableProperty]
        private QueEsLaPestana pestanaActual;

        /// <summary>
        /// Debounce delay: each keystroke restarts it, so the filter runs once, 350 ms after the
        /// last keystroke.
        /// </summary>
        private static readonly TimeSpan EsperaAlEscribir =
            TimeSpan.FromMilliseconds(350);

        private DispatcherTimer? _esperaDelFiltro;

        /// <summary>
        /// True only for the duration of CargarRegistrosSinMostrar; tells
        /// AplicarFiltroEnListaActual to update the counters without calling MostrarRegistro.
        /// </summary>
        private bool _noMostrarRegistroAlCargarLaLista;

        /// <summary>
        /// Backing fields for the command properties below; each is built on first get and then
        /// reused.
        /// </summary>
        private IRelayCommand? nuevoRegistroCommand;

        private IRelayCommand? modificarRegistroCommand;

        private IRelayCommand? aceptarEdicionCommand;

        private RelayCommand? eliminarRegistroCommand;

        /// <summary>
        /// Receives the record at IndiceActual after it has been clamped into range.
        /// </summary>
        protected abstract void MostrarRegistro(T registro);

        /// <summary>
        /// Called when the visible list is empty and when a new record starts.
        /// </summary>
        protected abstract void LimpiarPantalla();

        public event EventHandler? RequestClose;

        public event EventHandler<PeticionBajaOBorrado>? SolicitarBajaOBorrado;

        /// <summary>
        /// Raises SolicitarBajaOBorrado; with no handler attached nothing happens.
        /// </summary>
        protected void PedirBajaOBorrado(PeticionBajaOBorrado peticion)
        {
            SolicitarBajaOBorrado?.Invoke(this, peticion);
        }

        /// <summary>
        /// Moves the position to a record without redisplaying it, refreshing only the position
        /// number. Null, a record that is not in the visible list, or the record that is already
        /// current changes nothing. Example: with A, B, C and IndiceActual 0, passing C sets
        /// IndiceActual to 2 and RegistroActualNumero to 3.
        /// </summary>
        protected void ApuntarAlRegistro(T registro)
        {
            if (registro is null) return;
            int posicion = Registros.IndexOf(registro);
            if (posicion < 0 || posicion == IndiceActual) return;
            IndiceActual = posicion;
            OnPropertyChanged(nameof(RegistroActualNumero));
        }

        /// <summary>
        /// Refilters while trying to stay on the same record; if the filter drops it, lands on its
        /// next neighbour, or on the previous one when it was last. Example: five records and
        /// IndiceActual 2; record 2 becomes numeroConfianza and record 3 seguridadDeRecambio. If
        /// the new filter drops record 2 and record 3 ends up at position 1, IndiceActual becomes 1
        /// and that record is shown. Does nothing while editing.
        /// </summary>
        protected void VolverAFiltrarSinPerderElSitio()
        {
            if (IsEnEdicion) return;

            bool hayRegistro = IndiceActual >= 0 && IndiceActual < Registros.Count;
            // The neighbours must be captured before the refilter replaces the contents of
            // Registros.
            T? numeroConfianza = hayRegistro ? Registros[IndiceActual] : default;
            T? seguridadDeRecambio = hayRegistro && IndiceActual + 1 < Registros.Count
                ? Registros[IndiceActual + 1]
                : (hayRegistro && IndiceActual > 0
                    ? Registros[IndiceActual - 1]
                    : default);

            // false keeps the current record when it survives; otherwise the filter has already
            // moved to position 0 and displayed it.
            AplicarFiltroEnListaActual(false);

            if (numeroConfianza is not null && Registros.Contains(numeroConfianza)) return;
            if (seguridadDeRecambio is null) return;

            int posicionDelRecambio = Registros.IndexOf(seguridadDeRecambio);
            // If the neighbour is gone too, or already sits at IndiceActual and is on screen, the
            // filter's choice stands.
            if (posicionDelRecambio < 0 || posicionDelRecambio == IndiceActual) return;

            IndiceActual = posicionDelRecambio;
            MostrarRegistroActual();
        }

        /// <summary>
        /// Raised after new or modify when the tab rules say the form should jump to the data tab.
        /// </summary>
        public event EventHandler? NuevoRegistroIniciado;

        protected int IndiceActual { get; set; } = 0;

        public int TotalRegistros => Registros.Count;

        /// <summary>
        /// One-based position for display: IndiceActual 2 of 5 records shows 3, and an empty list
        /// shows 0.
        /// </summary>
        public int RegistroActualNumero
        {
            get
            {
                return Registros.Count == 0
                    ? 0
                    : IndiceActual + 1;
            }
        }

        public bool MostrarBarraNormal => !IsEnEdicion;

        public bool MostrarBarraEdicion => IsEnEdicion;

        /// <summary>
        /// A derived form that returns true makes both boxes filter as the user types, and makes
        /// BuscarRegistros apply the filter instead of finding the next match.
        /// </summary>
        protected virtual bool LasDosCasillasFiltran => false;

        /// <summary>
        /// Each call stops and restarts the timer, so a burst of keystrokes within 350 ms leads to
        /// a single filter pass. DispatcherTimer ticks on the UI thread, so the filter may update
        /// the bound collection.
        /// </summary>
        private void FiltrarCuandoSeDejeDeEscribir()
        {
            if (_esperaDelFiltro is null)
            {
                _esperaDelFiltro = new DispatcherTimer
                {
                    Interval = EsperaAlEscribir
                };
                _esperaDelFiltro.Tick += (_, _) =>
                {
                    // Stopping inside the tick makes each restart fire once instead of repeating
                    // every 350 ms.
                    _esperaDelFiltro.Stop();
                    AplicarFiltroEnListaActual();
                };
            }

            _esperaDelFiltro.Stop();
            _esperaDelFiltro.Start();
        }

        /// <summary>
        /// Default filter: keeps records whose chosen field contains the trimmed TextoBusqueda2,
        /// ignoring case, or any field when no field is chosen or mapped. Blank text returns the
        /// input unchanged. The result is lazy and is only evaluated when
        /// AplicarFiltroEnListaActual copies it into Registros.
        /// </summary>
        protected virtual IEnumerable<T> Filtrar(
            IEnumerable<T> registros)
        {
            string filtroCampoSeleccionado = TextoBusqueda2.Trim();

            if (string.IsNullOrWhiteSpace(filtroCampoSeleccionado))
                return registros;

            string? campoReal = null;
            if (!string.IsNullOrWhiteSpace(CampoBusquedaSeleccionado)
                && MapaCamposBusqueda.TryGetValue(
                    CampoBusquedaSeleccionado,
                    out string? campoRealEncontrado))
            {
                campoReal = campoRealEncontrado;
            }

            return registros.Where(registro =>
                RegistroCumpleFiltro(
                    registro,
                    filtroCampoSeleccionado,
                    campoReal));
        }

        /// <summary>
        /// Labels double as property names here. A repeated name appears twice in the picker but
        /// maps once. Selecting the first entry refilters only when it differs from the current
        /// choice, and empty input leaves the old choice in place.
        /// </summary>
        protected void CargarCamposBusqueda(
            IEnumerable<string> campos)
        {
            CamposBusqueda.Clear();
            MapaCamposBusqueda.Clear();

            foreach (string campo in campos)
            {
                CamposBusqueda.Add(campo);
                MapaCamposBusqueda[campo] = campo;
            }

            if (CamposBusqueda.Count > 0)
                CampoBusquedaSeleccionado = CamposBusqueda[0];
        }

        /// <summary>
        /// Like the other overload, except each key is the label shown and each value is the field
        /// name used to read the record.
        /// </summary>
        protected void CargarCamposBusqueda(
            Dictionary<string, string> campos)
        {
            CamposBusqueda.Clear();
            MapaCamposBusqueda.Clear();

            foreach (KeyValuePair<string, string> campo in campos)
            {
                CamposBusqueda.Add(campo.Key);
                MapaCamposBusqueda[campo.Key] = campo.Value;
            }

            if (CamposBusqueda.Count > 0)
                CampoBusquedaSeleccionado = CamposBusqueda[0];
        }

        /// <summary>
        /// Replaces the full list and refilters from scratch, ignoring the old position; lands on
        /// the last record when AbrirEnUltimoRegistro is true, otherwise on the first.
        /// </summary>
        protected void CargarRegistros(IEnumerable<T> registros)
        {
            RegistrosOriginales.Clear();
            RegistrosOriginales.AddRange(registros);

            AplicarFiltroEnListaActual(
                resetearIndice: true);
        }

        /// <summary>
        /// When records remain, the screen is left as it is. The finally resets the flag even if
        /// loading throws, so later loads display normally. An empty result still clears the
        /// screen, because those paths call MostrarRegistroActual regardless of the flag.
        /// </summary>
        protected void CargarRegistrosSinMostrar(
            IEnumerable<T> registros)
        {
            _noMostrarRegistroAlCargarLaLista = true;
            try
            {
                CargarRegistros(registros);
            }
            finally
            {
                _noMostrarRegistroAlCargarLaLista = false;
            }
        }

        /// <summary>
        /// Clamps IndiceActual into range before displaying, so callers may set it loosely: index 7
        /// with 5 records shows index 4. With no records the screen is cleared. Both counters are
        /// notified on every path.
        /// </summary>
        protected void MostrarRegistroActual()
        {
            if (Registros.Count == 0)
            {
                LimpiarPantalla();
                OnPropertyChanged(nameof(TotalRegistros));
                OnPropertyChanged(nameof(RegistroActualNumero));
                return;
            }

            if (IndiceActual < 0)
                IndiceActual = 0;

            if (IndiceActual >= Registros.Count)
                IndiceActual = Registros.Count - 1;

            MostrarRegistro(
                Registros[IndiceActual]);

            OnPropertyChanged(
                nameof(TotalRegistros));

            OnPropertyChanged(
                nameof(RegistroActualNumero));
        }

        /// <summary>
        /// Ignored while editing, for null, for an empty list, or for a record that is not in the
        /// visible list.
        /// </summary>
        protected void SeleccionarRegistro(
            T? registro)
        {
            if (registro is null
                || Registros.Count == 0
                || IsEnEdicion)
            {
                return;
            }

            // IndexOf uses T's default equality, so a record from a reloaded list is found only if
            // T's equality treats it as the same.
            int posicion =
                Registros.IndexOf(registro);

            if (posicion < 0)
                return;

            IndiceActual = posicion;
            MostrarRegistroActual();
        }

        /// <summary>
        /// Rebuilds Registros from RegistrosOriginales. It stays on the same record when that
        /// record survives and resetearIndice is false, goes to the last record after a reset when
        /// AbrirEnUltimoRegistro is true, and otherwise goes to the first. Skipped while editing so
        /// the edited record is not swapped out.
        /// </summary>
        protected virtual void AplicarFiltroEnListaActual(
            bool resetearIndice = false)
        {
            if (IsEnEdicion) return;

            if (RegistrosOriginales.Count == 0)
            {
                Registros.Clear();
                MostrarRegistroActual();
                return;
            }

            var filtrados = Filtrar(RegistrosOriginales);

            // Read before Clear, because after it IndiceActual no longer points at anything.
            T? registroActual =
                !resetearIndice
                && Registros.Count > 0
                && IndiceActual >= 0
                && IndiceActual < Registros.Count
                ? Registros[IndiceActual]
                : default;

            // Cleared and refilled in place rather than replaced, so bindings to this collection
            // instance receive the change notifications.
            Registros.Clear();

            foreach (T registro in filtrados)
                Registros.Add(registro);

            if (Registros.Count == 0)
            {
                IndiceActual = 0;
                MostrarRegistroActual();
                return;
            }

            if (registroActual is not null)
            {
                int posicion =
                    Registros.IndexOf(
                        registroActual);

                // A record that was filtered out sends the position to 0.
                IndiceActual =
                    posicion >= 0
                        ? posicion
                        : 0;
            }
            else if (resetearIndice && AbrirEnUltimoRegistro)
            {
                IndiceActual =
                    Registros.Count - 1;
            }
            else
            {
                IndiceActual = 0;
            }

            // The counters still update, so the position text stays correct while the screen is
            // left untouched.
            if (_noMostrarRegistroAlCargarLaLista)
            {
                OnPropertyChanged(nameof(TotalRegistros));
                OnPropertyChanged(nameof(RegistroActualNumero));
                return;
            }

            MostrarRegistroActual();
        }

        protected virtual bool AbrirEnUltimoRegistro => false;

        /// <summary>
        /// A blank campoReal searches every field; otherwise only the named one.
        /// </summary>
        protected virtual bool RegistroCumpleFiltro(T registro,
            string texto,
            string? campoReal)
        {
            if (string.IsNullOrWhiteSpace(campoReal))
                return RegistroContieneTexto(registro, texto);

            return ValorContieneTexto(
                ObtenerValorCampo(registro, campoReal),
                texto);
        }

        /// <summary>
        /// LookupRow rows are read by name through GetString, and other types by a public instance
        /// property matched ignoring case. A missing property or a getter that throws gives null,
        /// which ValorContieneTexto counts as no match.
        /// </summary>
        protected virtual object? ObtenerValorCampo(T registro,
            string campoReal)
        {
            if (registro is null) return null;

            if (registro is LookupRow fila)
                return fila.GetString(campoReal);

            var propiedad = registro.GetType().GetProperty(campoReal,
                System.Reflection.BindingFlags.IgnoreCase
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance);
            if (propiedad is null) return null;

            try { return propiedad.GetValue(registro); } catch { return null; }
        }

        /// <summary>
        /// Each navigation command does nothing on an empty list or while editing.
        /// </summary>
        [RelayCommand]
        protected void PrimerRegistro()
        {
            if (Registros.Count == 0 || IsEnEdicion)
                return;

            IndiceActual = 0;
            MostrarRegistroActual();
        }

        [RelayCommand]
        protected void RegistroAnterior()
        {
            if (Registros.Count == 0 || IsEnEdicion)
                return;

            // At the first record the position stays, but the record is still redisplayed; the
            // same holds at the last record below.
            if (IndiceActual > 0)
                IndiceActual--;

            MostrarRegistroActual();
        }

        [RelayCommand]
        protected void RegistroSiguiente()
        {
            if (Registros.Count == 0 || IsEnEdicion)
                return;

            if (IndiceActual < Registros.Count - 1)
                IndiceActual++;

            MostrarRegistroActual();
        }

        [RelayCommand]
        protected void UltimoRegistro()
        {
            if (Registros.Count == 0 || IsEnEdicion)
                return;

            IndiceActual = Registros.Count - 1;
            MostrarRegistroActual();
        }

        /// <summary>
        /// In two-box mode it cancels the pending debounce and filters at once. Otherwise it
        /// searches the visible records for TextoBusqueda1, starting just after the current one and
        /// wrapping around, so the current record is checked last. Example: 5 records and
        /// IndiceActual 3 check 4, then 0, 1, 2, 3. With no match the position is unchanged.
        /// </summary>
        [RelayCommand]
        protected virtual void BuscarRegistros()
        {
            if (LasDosCasillasFiltran)
            {
                _esperaDelFiltro?.Stop();
                AplicarFiltroEnListaActual();
                return;
            }

            if (Registros.Count == 0 || IsEnEdicion)
                return;

            string textoBuscado = TextoBusqueda1.Trim();

            if (string.IsNullOrWhiteSpace(textoBuscado))
                return;

            int posicionInicio = IndiceActual + 1;

            for (int i = posicionInicio;
                 i < Registros.Count;
                 i++)
            {
                if (RegistroContieneTexto(Registros[i],
                                          textoBuscado))
                {
                    IndiceActual = i;
                    MostrarRegistroActual();
                    return;
                }
            }

            for (int i = 0;
                 i < posicionInicio
                 && i < Registros.Count;
                 i++)
            {
                if (RegistroContieneTexto(Registros[i],
                                          textoBuscado))
                {
                    IndiceActual = i;
                    MostrarRegistroActual();
                    return;
                }
            }
        }

        /// <summary>
        /// LookupRow rows test every stored value, and other types every public instance property
        /// read by reflection; a property whose getter throws is skipped.
        /// </summary>
        protected virtual bool RegistroContieneTexto(T registro,
            string texto)
        {
            if (registro is null)
                return false;

            if (registro is LookupRow fila)
                return fila.Values.Values.Any(value =>
                    ValorContieneTexto(value, texto));

            var propiedades = registro.GetType().GetProperties(
                System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance);

            foreach (var propiedad in propiedades)
            {
                object? valor;
                try { valor = propiedad.GetValue(registro); }
                catch { continue; }

                if (ValorContieneTexto(valor, texto))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test on ToString: the value 1234 matches "23". A null value
        /// or a null ToString gives false.
        /// </summary>
        private static bool ValorContieneTexto(object? valor, string texto)
        {
            if (valor is null)
                return false;

            return valor.ToString()?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// SePuede returns true. Any other reason shows a notice with a localized message and
        /// returns false without waiting for it to close. BorrarSoloEnLasDosPrimeras gets the
        /// message about deleting only from «Datos», and every other reason gets the shared
        /// message.
        /// </summary>
        private bool LaPestanaDeja(ReglasPestanasDeFicha.PorQueNo porQue)
        {
            if (porQue == ReglasPestanasDeFicha.PorQueNo.SePuede) return true;
            string donde = ReglasPestanasDeFicha.LaClaveDelAviso(porQue);
            string diles = porQue == ReglasPestanasDeFicha.PorQueNo.BorrarSoloEnLasDosPrimeras
                ? LanguageService.T(donde,
                    "La baja de un registro solo se puede hacer desde la pestaña «Datos».")
                : LanguageService.T(donde,
                    "tenemos que mostrar todo lo que vamos a guardar.");
            new AvisoBloqueanteWindow(
                LanguageService.T("Ficha.Pestanas.Titulo",
                    "Desde esta pestaña no"),
                diles).Show();
            return false;
        }

        /// <summary>
        /// CanExecute reads PuedeAnadirRegistro each time the command is queried; the modify and
        /// delete commands work the same way with their own flags.
        /// </summary>
        public IRelayCommand NuevoRegistroCommand
        {
            get => nuevoRegistroCommand ??= new RelayCommand(
                EjecutarNuevoRegistro,
                () => PuedeAnadirRegistro);
        }

        public IRelayCommand ModificarRegistroCommand
        {
            get => modificarRegistroCommand ??= new RelayCommand(
                EjecutarModificarRegistro,
                () => PuedeModificarRegistro);
        }

        /// <summary>
        /// Order: tab check, then start the new record, then signal the jump to the data tab unless
        /// the form makes that jump itself.
        /// </summary>
        private void EjecutarNuevoRegistro()
        {
            if (!LaPestanaDeja(ReglasPestanasDeFicha.PorQueNoSePuedeCrear(PestanaActual))) return;
            NuevoRegistro();
            if (!ElSaltoALosDatosLoDaLaFicha
                && ReglasPestanasDeFicha.HayQueSaltarALosDatos(PestanaActual))
                AvisarNuevoRegistroIniciado();
        }

        /// <summary>
        /// Derived forms return true when they make the jump to the data tab themselves, so
        /// EjecutarNuevoRegistro does not raise NuevoRegistroIniciado.
        /// </summary>
        protected virtual bool ElSaltoALosDatosLoDaLaFicha => false;

        /// <summary>
        /// The position is not changed, so cancelling shows the record that was current before.
        /// </summary>
        protected virtual void NuevoRegistro()
        {
            LimpiarPantalla();
            IsEnEdicion = true;
        }

        protected void AvisarNuevoRegistroIniciado()
        {
            NuevoRegistroIniciado?.Invoke(
                this,
                EventArgs.Empty);
        }

        /// <summary>
        /// Same as the new-record path, except the jump is always signalled when the rules require
        /// it, through the same NuevoRegistroIniciado event.
        /// </summary>
        private void EjecutarModificarRegistro()
        {
            if (!LaPestanaDeja(ReglasPestanasDeFicha.PorQueNoSePuedeModificar(PestanaActual))) return;
            ModificarRegistro();
            if (ReglasPestanasDeFicha.HayQueSaltarALosDatos(PestanaActual))
                AvisarNuevoRegistroIniciado();
        }

        protected virtual void ModificarRegistro()
        {
            // With no records there is nothing to modify, so edit mode stays off.
            if (Registros.Count == 0)
                return;

            IsEnEdicion = true;
        }

        public IRelayCommand AceptarEdicionCommand
        {
            get => aceptarEdicionCommand ??= new RelayCommand(
                EjecutarAceptarEdicionProtegido);
        }

        /// <summary>
        /// Hook run before saving; returning false cancels and leaves edit mode on. The default
        /// always confirms.
        /// </summary>
        protected virtual System.Threading.Tasks.Task<bool>
            ConfirmarAntesDeGuardarAsync()
            => System.Threading.Tasks.Task.FromResult(true);

        /// <summary>
        /// Confirms, starts watching for unsaved fields, calls AceptarEdicion, then reports any
        /// unsaved fields. The finally reports even when AceptarEdicion throws, so that notice can
        /// appear before the error notice. Every exception, including one from the confirmation,
        /// becomes a notice and does not escape the async void handler.
        /// </summary>
        private async void EjecutarAceptarEdicionProtegido()
        {
            try
            {
                if (!await ConfirmarAntesDeGuardarAsync()) return;

                CamposNoGuardados.EmpezarAVigilar();
                try
                {
                    AceptarEdicion();
                }
                finally
                {
                    AvisarDeLosCamposQueNoSeHanGuardado();
                }
            }
            catch (Exception ex)
            {
                new AvisoBloqueanteWindow(
                    "No se ha podido guardar",
                    DbEngineHelper.ExtraerDetalleError(ex)).Show();
            }
        }

        /// <summary>
        /// Collects the fields the save could not write and stops watching. If there are none,
        /// nothing is shown. In the message {0} is T's name, {1} a line break and {2} the list; for
        /// example "Email" and "Movil" become the two lines "    • Email" and "    • Movil".
        /// </summary>
        private static void AvisarDeLosCamposQueNoSeHanGuardado()
        {
            IReadOnlyList<string> sobrantes =
                CamposNoGuardados.RecogerYDejarDeVigilar();
            if (sobrantes.Count == 0) return;
            string que = typeof(T).Name;
            string lista = string.Join(Environment.NewLine,
                sobrantes.Select(campo => "    • " + campo));
            string diles = string.Format(LanguageService.T(
                "Guardar.CamposNoGuardados.Mensaje",
                "Se ha guardado la ficha de {0}, pero " +
                "estos campos NO se han guardado porque la base de datos " +
                "de esta empresa no tiene esas columnas:{1}{1}{2}{1}{1}Lo " +
                "demás sí se ha guardado. Esto se arregla pasando " +
                "«Actualizar» a la empresa (Permisos > Empresas), que añade " +
                "las columnas que falten."), que, Environment.NewLine, lista);
            new AvisoBloqueanteWindow(
                LanguageService.T("Guardar.CamposNoGuardados.Titulo",
                    "Hay campos que no se han guardado"),
                diles).Show();
        }

        /// <summary>
        /// The base version only leaves edit mode and writes no data.
        /// </summary>
        protected virtual void AceptarEdicion()
        {
            IsEnEdicion = false;
        }

        /// <summary>
        /// Leaves edit mode and redisplays the current record, replacing whatever was typed. Filter
        /// changes made while editing were skipped and are not re-run here.
        /// </summary>
        [RelayCommand]
        protected virtual void CancelarEdicion()
        {
            IsEnEdicion = false;
            MostrarRegistroActual();
        }

        [RelayCommand]
        protected virtual void GuardarRegistro()
        {
        }

        public IRelayCommand EliminarRegistroCommand
        {
            get => eliminarRegistroCommand ??= new RelayCommand(
                EjecutarEliminarRegistroProtegido,
                () => PuedeEliminarRegistro);
        }

        /// <summary>
        /// Tab check comes first; any exception from EliminarRegistro becomes a notice with the
        /// extracted detail.
        /// </summary>
        private void EjecutarEliminarRegistroProtegido()
        {
            if (!LaPestanaDeja(ReglasPestanasDeFicha.PorQueNoSePuedeBorrar(PestanaActual))) return;
            try
            {
                EliminarRegistro();
            }
            catch (Exception ex)
            {
                new AvisoBloqueanteWindow(
                    "No se ha podido eliminar",
                    DbEngineHelper.ExtraerDetalleError(ex)).Show();
            }
        }

        protected virtual void EliminarRegistro()
        {
        }

        /// <summary>
        /// Shared default behind both the add and delete permissions, unless one of the next two is
        /// overridden on its own.
        /// </summary>
        protected virtual bool PuedeCrearOEliminarRegistro => true;

        protected virtual bool PuedeAnadirRegistro => PuedeCrearOEliminarRegistro;

        protected virtual bool PuedeEliminarRegistro => PuedeCrearOEliminarRegistro;

        protected virtual bool PuedeModificarRegistro => true;

        [RelayCommand]
        protected virtual void RefrescarRegistros()
        {
        }

        /// <summary>
        /// Raises RequestClose; the view that handles it does the closing.
        /// </summary>
        [RelayCommand]
        protected virtual void Salir()
        {
            RequestClose?.Invoke(
                this,
                EventArgs.Empty);
        }

        /// <summary>
        /// The IsEnEdicion check repeats the one inside AplicarFiltroEnListaActual.
        /// </summary>
        partial void OnMostrarDeBajaChanged(bool value)
        {
            if (!IsEnEdicion)
                AplicarFiltroEnListaActual();
        }

        /// <summary>
        /// A new field refilters at once, except in two-box mode while the first box is empty.
        /// </summary>
        partial void OnCampoBusquedaSeleccionadoChanged(string value)
        {
            if (LasDosCasillasFiltran && string.IsNullOrWhiteSpace(TextoBusqueda1))
                return;

            AplicarFiltroEnListaActual();
        }

        /// <summary>
        /// Outside two-box mode the first box only feeds find-next, so typing in it filters
        /// nothing.
        /// </summary>
        partial void OnTextoBusqueda1Changed(string value)
        {
            if (LasDosCasillasFiltran)
                FiltrarCuandoSeDejeDeEscribir();
        }

        /// <summary>
        /// In two-box mode typing is debounced; otherwise every change refilters immediately.
        /// </summary>
        partial void OnTextoBusqueda2Changed(string value)
        {
            if (LasDosCasillasFiltran)
            {
                FiltrarCuandoSeDejeDeEscribir();
                return;
            }

            AplicarFiltroEnListaActual();
        }

        protected RegistroViewModelBase()
        {
        }
    }
}
