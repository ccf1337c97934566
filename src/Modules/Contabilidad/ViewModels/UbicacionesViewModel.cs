/*
 * Maintains the list of fixed-asset locations through AccessInmovilizadoRepository. A grid
 * selection goes through SeleccionarRegistro into MostrarRegistro, which records the shown
 * location's code in _codigoOriginal. Saving and deleting use that recorded code, so a location
 * whose code was edited still updates the row it was loaded from. After each save or delete, the
 * list is reloaded from the repository.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    public partial class UbicacionesViewModel : RegistroViewModelBase<UbicacionInmovilizado>
    {
        private readonly AccessInmovilizadoRepository _repository = new();
        private bool _esNuevo;
        /// <summary>
        /// Holds the code of the record as loaded. It is empty after clearing or while creating,
        /// which makes EliminarRegistro do nothing.
        /// </summary>
        private string _codigoOriginal = "";

        [ObservableProperty] private UbicacionInmovilizado? registroSeleccionadoEnGrid;
        [ObservableProperty] private string ubicacion = "";
        [ObservableProperty] private string direccion = "";
        [ObservableProperty] private string situacion = "";

        /// <summary>
        /// Fills the grid as soon as the view model is built.
        /// </summary>
        public UbicacionesViewModel() { RefrescarRegistros(); }

        protected override void MostrarRegistro(UbicacionInmovilizado registro)
        {
            _codigoOriginal = registro.Ubicacion;
            _esNuevo = false;
            Ubicacion = registro.Ubicacion;
            Direccion = registro.Direccion;
            Situacion = registro.Situacion;
        }

        protected override void LimpiarPantalla()
        {
            _codigoOriginal = "";
            Ubicacion = ""; Direccion = ""; Situacion = "";
        }

        protected override void NuevoRegistro()
        {
            // LimpiarPantalla also empties _codigoOriginal, so the new record carries no key from
            // the previous selection.
            LimpiarPantalla();
            _esNuevo = true;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion()
        {
            var reg = new UbicacionInmovilizado
            {
                Ubicacion = Ubicacion.Trim(),
                Direccion = (Direccion ?? "").Trim(),
                Situacion = (Situacion ?? "").Trim(),
            };

            // For an existing record the old code is passed so the stored row can be found even if
            // Ubicacion changed. For a new record null is passed.
            _repository.GuardarUbicacion(reg, _esNuevo, _esNuevo ? null : _codigoOriginal);
            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro()
        {
            if (string.IsNullOrWhiteSpace(_codigoOriginal)) return;
            _repository.EliminarUbicacion(_codigoOriginal);
            RefrescarRegistros();
        }

        protected override void RefrescarRegistros()
        {
            // Sorted by location code before loading into the grid.
            var lista = _repository.ObtenerUbicaciones().OrderBy(u => u.Ubicacion).ToList();
            CargarRegistros(lista);
        }

        /// <summary>
        /// Runs when the grid selection changes and hands the selected item, possibly null, to the
        /// base class.
        /// </summary>
        partial void OnRegistroSeleccionadoEnGridChanged(UbicacionInmovilizado? value) => SeleccionarRegistro(value);
    }
}
