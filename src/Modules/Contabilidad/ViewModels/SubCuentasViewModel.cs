/*
 * Handles editing of sub-accounts over the shared Access entry repository. The list is loaded
 * sorted by code, and the selected entry is copied into the bound fields. New, save and delete go
 * back to the repository, and each save or delete reloads the list. The private key and new-record
 * flag link the display and new-record steps to the later save and delete.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    public partial class SubCuentasViewModel : RegistroViewModelBase<SubCuentaContable>
    {
        private readonly AccessAsientoRepository _repository = new();
        /// <summary>
        /// Set to true only by NuevoRegistro and reset by MostrarRegistro; LimpiarPantalla leaves
        /// it as it was.
        /// </summary>
        private bool _esNuevo;
        /// <summary>
        /// Code of the entry as it was loaded, kept apart from the editable CodCuenta so that save
        /// and delete still address the stored row after the code is edited; empty after clearing.
        /// </summary>
        private string _codigoOriginal = "";

        [ObservableProperty]
        private string codCuenta = "";

        [ObservableProperty]
        private string titulo = "";

        [ObservableProperty]
        private string debeHaber = "";

        [ObservableProperty]
        private bool cuentaExplotacion;

        [ObservableProperty]
        private string tipoTercero = "";

        [ObservableProperty]
        private string cuentaNV = "";

        [ObservableProperty]
        private string centroCosteDefecto = "";

        [ObservableProperty]
        private string descripcionCentroCosteDefecto = "";

        [ObservableProperty]
        private SubCuentaContable? registroSeleccionadoEnGrid;

        public SubCuentasViewModel()
        {
            RefrescarRegistros();
        }

        partial void OnRegistroSeleccionadoEnGridChanged(SubCuentaContable? value)
        {
            SeleccionarRegistro(value);
        }

        protected override void MostrarRegistro(SubCuentaContable registro)
        {
            _codigoOriginal = registro.CodCuenta;
            _esNuevo = false;

            CodCuenta = registro.CodCuenta;
            Titulo = registro.Titulo;
            DebeHaber = registro.DebeHaber;
            CuentaExplotacion = registro.CuentaExplotacion;
            TipoTercero = registro.TipoTercero;
            CuentaNV = registro.CuentaNV;
            CentroCosteDefecto = registro.CentroCosteDefecto;
        }

        protected override void LimpiarPantalla()
        {
            _codigoOriginal = "";
            CodCuenta = "";
            Titulo = "";
            DebeHaber = "";
            CuentaExplotacion = false;
            TipoTercero = "";
            CuentaNV = "";
            CentroCosteDefecto = "";
        }

        protected override void NuevoRegistro()
        {
            // Clearing runs before the flag is set, which also empties _codigoOriginal, so a new
            // entry has no previous key.
            LimpiarPantalla();
            _esNuevo = true;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion()
        {
            // Every text field is trimmed, and the optional ones turn null into an empty string.
            var registro = new SubCuentaContable
            {
                CodCuenta = CodCuenta.Trim(),
                Titulo = Titulo?.Trim() ?? "",
                DebeHaber = DebeHaber?.Trim() ?? "",
                CuentaExplotacion = CuentaExplotacion,
                TipoTercero = TipoTercero?.Trim() ?? "",
                CuentaNV = CuentaNV?.Trim() ?? "",
                CentroCosteDefecto = CentroCosteDefecto?.Trim() ?? ""
            };

            // A new entry passes null as its previous key; otherwise, an entry loaded as "4300001"
            // and edited to "4300002" is saved with "4300001" as the key to replace.
            _repository.GuardarSubCuenta(registro, _esNuevo, _esNuevo ? null : _codigoOriginal);
            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro()
        {
            // With nothing shown, or right after starting a new entry, the key is empty and no
            // delete is sent.
            if (string.IsNullOrWhiteSpace(_codigoOriginal))
            {
                return;
            }

            _repository.EliminarSubCuenta(_codigoOriginal);
            RefrescarRegistros();
        }

        protected override void RefrescarRegistros()
        {
            // Codes are sorted as text, so "10" comes before "9".
            var registros = _repository.ObtenerSubCuentas()
                .OrderBy(s => s.CodCuenta)
                .ToList();

            CargarRegistros(registros);
        }
    }
}
