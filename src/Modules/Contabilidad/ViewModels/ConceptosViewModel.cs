/*
 * Maintains accounting concepts keyed by CodConcepto, using the entry repository and a list sorted
 * by code. Showing a record copies it into the bound fields and remembers its original code.
 * Saving passes that code, or null for a new record, so the repository can insert a row or update
 * one whose code changed. Deleting uses the remembered code, and each change reloads the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;
using System;
using System.Linq;

namespace SolvaDor.Modules.Contabilidad.ViewModels {
    public partial class ConceptosViewModel : RegistroViewModelBase<ConceptoContable> {
        private readonly AccessAsientoRepository _repository = new();
        private bool _esNuevo;
        /// <summary>
        /// This is the code as loaded, kept so that an edited CodConcepto still points at the
        /// stored row when saving or deleting.
        /// </summary>
        private string _codigoOriginal = "";

        [ObservableProperty] private string codConcepto = "";
        [ObservableProperty] private string descripcion = "";

        [ObservableProperty]
        private ConceptoContable? registroSeleccionadoEnGrid;
        /// <summary>
        /// A new grid selection goes through the base class SeleccionarRegistro.
        /// </summary>
        partial void OnRegistroSeleccionadoEnGridChanged(ConceptoContable? value)
            => SeleccionarRegistro(value);

        public ConceptosViewModel() => RefrescarRegistros();

        protected override void MostrarRegistro(ConceptoContable registro) {
            _codigoOriginal = registro.CodConcepto;
            // Any record taken from the list is an existing one, so the new flag is cleared.
            _esNuevo = false;
            CodConcepto = registro.CodConcepto;
            Descripcion = registro.Descripcion;
        }

        protected override void LimpiarPantalla() {
            _codigoOriginal = "";
            CodConcepto = "";
            Descripcion = "";
        }

        /// <summary>
        /// Clearing the screen first also empties _codigoOriginal, which turns off delete until a
        /// record is selected.
        /// </summary>
        protected override void NuevoRegistro() {
            LimpiarPantalla();
            _esNuevo = true;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion() {
            // The code is trimmed, and a null description becomes an empty string.
            var concepto = new ConceptoContable {
                CodConcepto = CodConcepto.Trim(),
                Descripcion = Descripcion?.Trim() ?? ""
            };
            _repository.GuardarConcepto(concepto, _esNuevo, _esNuevo ? null : _codigoOriginal);
            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro() {
            // A blank original code means no stored record is selected, so nothing is deleted.
            if (string.IsNullOrWhiteSpace(_codigoOriginal)) return;
            _repository.EliminarConcepto(_codigoOriginal);

            RefrescarRegistros();
        }

        protected override void RefrescarRegistros()
            => CargarRegistros(_repository.ObtenerConceptosCompletos()
                .OrderBy(c => c.CodConcepto).ToList());
    }
}
