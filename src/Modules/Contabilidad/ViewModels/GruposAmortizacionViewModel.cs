/*
 * Edits amortization groups through a record-screen base class. MostrarRegistro copies a stored
 * group into the bound fields and looks up each subaccount's title. NuevoRegistro clears the
 * screen for a blank entry. AceptarEdicion builds a record from the fields and saves it through
 * the repository. _codigoOriginal and _esNuevo carry state between these steps: the code the
 * record was loaded with, and whether the next save is an insert.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.ViewModels;
using System.Linq;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    public partial class GruposAmortizacionViewModel : RegistroViewModelBase<Models.GrupoAmortizacion>
    {
        private readonly AccessInmovilizadoRepository _repository = new();
        private readonly SolvaDor.Shared.Repositories.GenericAccessLookupRepository _titulos = new();
        /// <summary>
        /// Holds the code the shown record was loaded with, so save and delete still target it
        /// after Grupo is edited; empty means no stored record is shown.
        /// </summary>
        private string _codigoOriginal = "";
        /// <summary>
        /// Set true only by NuevoRegistro and false by MostrarRegistro; LimpiarPantalla leaves it
        /// unchanged.
        /// </summary>
        private bool _esNuevo;

        // Propiedades principales
        [ObservableProperty] private string grupo = "";
        [ObservableProperty] private string titulo = "";
        [ObservableProperty] private int porcentajeAmortizacion;
        [ObservableProperty] private int meses;
        [ObservableProperty] private string subCuentaAmortizacion = "";
        [ObservableProperty] private string tituloSubCuentaAmortizacion = "";
        [ObservableProperty] private string subCuentaDotacion = "";
        [ObservableProperty] private string tituloSubCuentaDotacion = "";
        [ObservableProperty] private Models.GrupoAmortizacion registroSeleccionadoEnGrid;

        /// <summary>
        /// Passes each grid selection to the base class's SeleccionarRegistro.
        /// </summary>
        partial void OnRegistroSeleccionadoEnGridChanged(Models.GrupoAmortizacion value) => SeleccionarRegistro(value);

        /// <summary>
        /// Loads the list as soon as the view model is created.
        /// </summary>
        public GruposAmortizacionViewModel() => RefrescarRegistros();

        protected override void MostrarRegistro(Models.GrupoAmortizacion registro)
        {
            _codigoOriginal = registro.Grupo;
            _esNuevo = false;

            Grupo = registro.Grupo;
            Titulo = registro.Titulo;
            PorcentajeAmortizacion = registro.PorcentajeAmortizacion;
            Meses = registro.Meses;
            SubCuentaAmortizacion = registro.SubCuentaAmortizacion;
            // Los títulos no vienen en el registro: se leen de SubCuentas08 para no dejar los del anterior.
            TituloSubCuentaAmortizacion = _titulos.ObtenerDescripcion("SubCuentas08", "CodCuenta", registro.SubCuentaAmortizacion, "Titulo");
            SubCuentaDotacion = registro.SubCuentaDotacion;
            TituloSubCuentaDotacion = _titulos.ObtenerDescripcion("SubCuentas08", "CodCuenta", registro.SubCuentaDotacion, "Titulo");
        }

        protected override void LimpiarPantalla()
        {
            _codigoOriginal = "";
            Grupo = "";
            Titulo = "";
            PorcentajeAmortizacion = 0;
            Meses = 0;
            SubCuentaAmortizacion = "";
            TituloSubCuentaAmortizacion = "";
            SubCuentaDotacion = "";
            TituloSubCuentaDotacion = "";
        }

        protected override void NuevoRegistro()
        {
            // Clearing also empties _codigoOriginal, so EliminarRegistro does nothing while an
            // unsaved new entry is on screen.
            LimpiarPantalla();
            _esNuevo = true;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion()
        {
            // Text fields are trimmed, and a null title or subaccount is stored as an empty
            // string.
            var grupoAmortizacion = new Models.GrupoAmortizacion
            {
                Grupo = Grupo.Trim(),
                Titulo = Titulo?.Trim() ?? "",
                PorcentajeAmortizacion = PorcentajeAmortizacion,
                Meses = Meses,
                SubCuentaAmortizacion = SubCuentaAmortizacion?.Trim() ?? "",
                SubCuentaDotacion = SubCuentaDotacion?.Trim() ?? ""
            };

            // A new record is saved with no original code. An edited one is saved with its loaded
            // code, so renaming group "A1" to "A2" sends the "A2" record with "A1" as the
            // original.
            _repository.GuardarGrupo(grupoAmortizacion, _esNuevo, _esNuevo ? null : _codigoOriginal);

            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro()
        {
            if (string.IsNullOrWhiteSpace(_codigoOriginal))
                return;

            _repository.EliminarGrupo(_codigoOriginal);
            RefrescarRegistros();
        }

        protected override void RefrescarRegistros()
        {
            // Sorts group codes as text, so "10" comes before "9".
            var lista = _repository.ObtenerGrupos()
                .OrderBy(g => g.Grupo)
                .ToList();

            CargarRegistros(lista);
        }
    }
}
