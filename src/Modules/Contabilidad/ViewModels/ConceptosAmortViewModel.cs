/*
 * Maintains the list of amortization concepts, each identified by the pair Tipo and Concepto, and
 * loads them from the fixed-asset repository sorted by type and then by concept. When a record is
 * shown, its fields are copied into the bound properties and its key is remembered. Saving sends
 * the edited values together with that remembered key, so the repository can tell an insert from
 * an update that may rename the key. Deleting uses the same remembered key, and every change
 * reloads the list.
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
    public partial class ConceptosAmortViewModel : RegistroViewModelBase<ConceptoAmortizacion> {

        private readonly AccessInmovilizadoRepository _repository = new();
        private bool _esNuevo;
        /// <summary>
        /// These hold the key as it was loaded, so a save or delete still finds the stored row
        /// after the user edits Tipo or Concepto on screen.
        /// </summary>
        private string _tipoOriginal = "";
        private string _conceptoOriginal = "";

        [ObservableProperty] private string tipo = "";
        [ObservableProperty] private string concepto = "";
        [ObservableProperty] private string textoConcepto = "";

        [ObservableProperty]
        private ConceptoAmortizacion? registroSeleccionadoEnGrid;
        /// <summary>
        /// A change of row in the grid is passed to the base class selection logic.
        /// </summary>
        partial void OnRegistroSeleccionadoEnGridChanged(ConceptoAmortizacion? value)
            => SeleccionarRegistro(value);

        public ConceptosAmortViewModel() => RefrescarRegistros();

        protected override void MostrarRegistro(ConceptoAmortizacion registro) {
            _tipoOriginal = registro.Tipo;
            _conceptoOriginal = registro.Concepto;
            // Showing an existing record always leaves the new-record flag off, so the next save
            // is treated as an update.
            _esNuevo = false;
            Tipo = registro.Tipo;
            Concepto = registro.Concepto;
            TextoConcepto = registro.TextoConcepto;
        }

        protected override void LimpiarPantalla() {
            _tipoOriginal = "";
            _conceptoOriginal = "";
            Tipo = "";
            Concepto = "";
            TextoConcepto = "";
        }

        /// <summary>
        /// LimpiarPantalla also empties the remembered key, so EliminarRegistro does nothing while
        /// a new record is being entered.
        /// </summary>
        protected override void NuevoRegistro() {
            LimpiarPantalla();
            _esNuevo = true;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion() {
            // Key fields are trimmed, and a null TextoConcepto is stored as an empty string.
            var c = new ConceptoAmortizacion {
                Tipo = Tipo.Trim(),
                Concepto = Concepto.Trim(),
                TextoConcepto = TextoConcepto?.Trim() ?? ""
            };
            // A new record passes null for both original key parts, because there is no existing
            // row to replace.
            _repository.GuardarConceptoAmort(c, _esNuevo, _esNuevo ? null : _tipoOriginal, _esNuevo ? null : _conceptoOriginal);
            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro() {
            // With no remembered Tipo, no record is loaded and nothing is deleted.
            if (string.IsNullOrWhiteSpace(_tipoOriginal)) return;
            _repository.EliminarConceptoAmort(_tipoOriginal, _conceptoOriginal);
            RefrescarRegistros();
        }

        protected override void RefrescarRegistros()
            => CargarRegistros(_repository.ObtenerConceptosAmort()
                .OrderBy(c => c.Tipo).ThenBy(c => c.Concepto).ToList());
    }
}
