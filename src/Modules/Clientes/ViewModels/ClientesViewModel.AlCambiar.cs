/*
 * Handles the property-change hooks that the MVVM toolkit generates for the client view model.
 * Edits to any column filter go to one shared method. Row height changes and document date changes
 * re-raise notifications for their dependent boolean properties, and selecting a document
 * recomputes the displayed totals. Changes to the document filter, dates or section reload the
 * client's documents unless _suspenderRecargaDocumentos is set.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.ViewModels;


namespace SolvaDor.Modules.Clientes.ViewModels
{
    public partial class ClientesViewModel : RegistroViewModelBase<SolvaDor.Modules.Clientes.Models.Cliente>
    {
        /// <summary>
        /// Every column filter delegates to the same method, so the filtering logic lives in one
        /// place.
        /// </summary>
        partial void OnFiltroColCodClienteChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColTipoChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColSeccionChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColNumeroChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColFechaChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColRelacionadoChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColFechaRelacionadoChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColEstadoChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColTotalChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColSerieChanged(string value) => AplicarFiltrosColumnaSiProcede();
        partial void OnFiltroColObservacionesChanged(string value) => AplicarFiltrosColumnaSiProcede();

        partial void OnAlturaFilaDocumentosChanged(double value)
        {
            // The three size flags are derived from AlturaFilaDocumentos, so the view only sees
            // them change when they are raised here.
            OnPropertyChanged(nameof(EsAlturaFilaPequena));
            OnPropertyChanged(nameof(EsAlturaFilaNormal));
            OnPropertyChanged(nameof(EsAlturaFilaGrande));
        }

        partial void OnDocumentoClienteSeleccionadoChanged(ClienteDocumentoResumen? value)
        {
            // With no selection, every total falls back to zero.
            DocumentosTotalSeleccionado = value?.Total ?? 0m;
            DocumentosTotalSeleccionadoIva = value?.CuotaIva ?? 0m;
            // This total is the base plus the tax, not Total; for example, base 100 and cuota 21
            // give 121.
            DocumentosTotalSeleccionadoConIva = (value?.BaseImponible ?? 0m) + (value?.CuotaIva ?? 0m);
        }

        partial void OnFiltroDocumentosClienteChanged(ClienteDocumentoFiltro value)
        {
            // This is raised before the suspension check, so the active-filter state refreshes
            // even while reloading is suspended.
            NotificarFiltrosDocumentoActivos();

            // While the flag is set, several properties can change without each one starting a
            // separate document load.
            if (_suspenderRecargaDocumentos)
                return;

            CargarDocumentosCliente();
        }

        partial void OnDocumentosFechaDesdeChanged(DateTimeOffset? value)
        {
            OnPropertyChanged(nameof(EsFiltroAnioActual));
            OnPropertyChanged(nameof(EsFiltroHistorico));

            if (_suspenderRecargaDocumentos)
                return;

            CargarDocumentosCliente();
        }

        partial void OnDocumentosFechaHastaChanged(DateTimeOffset? value)
        {
            OnPropertyChanged(nameof(EsFiltroAnioActual));
            OnPropertyChanged(nameof(EsFiltroHistorico));

            if (_suspenderRecargaDocumentos)
                return;

            CargarDocumentosCliente();
        }

        partial void OnDocumentosSeccionChanged(string value)
        {
            if (_suspenderRecargaDocumentos)
                return;

            CargarDocumentosCliente();
        }
    }
}
