/*
 * Event handlers for the client window: each reads the ClientesViewModel in DataContext or calls
 * helpers elsewhere in the partial class. Prices and CRM data load on demand, often posted to the
 * UI dispatcher at Background priority so the click or focus change finishes first. The price tabs
 * share one filter value, _preciosFiltroActual, that every later reload reuses. Document reversals
 * hand a title, a question text and a view-model action to one shared async routine. View-model
 * property changes are routed to a visual adjustment, a client refresh, or both.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Crm;

namespace SolvaDor.Modules.Clientes.Views
{
    public partial class ClientesWindow : Window
    {
        private void AtajoComaCodigoCliente_KeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter triggers the shortcut; other keys pass through untouched.
            if (e.Key == Key.Enter)
                AplicarAtajoComaCodigoCliente();
        }

        /// <summary>
        /// Returns false when DataContext is missing or is not a ClientesViewModel, so callers need
        /// no null check.
        /// </summary>
        private bool EstaEnEdicion() => DataContext is ClientesViewModel vm && vm.IsEnEdicion;

        private void ResolverDireccionEnvio_FocusChanged(object? sender, FocusChangedEventArgs e)
        {
            // Address resolution runs only while editing, so a focus change while browsing leaves
            // the record unchanged.
            if (DataContext is ClientesViewModel vm && vm.IsEnEdicion)
                vm.ResolverDireccionEnvio();
        }
        // ── Retroceder documentos ──────────────────────

        private async void RetrocederPedidoAPresupuesto_Click(object? sender, RoutedEventArgs e)
        {
            // The lambda casts DataContext only when invoked, so the view model is read at the
            // moment the action runs.
            await EjecutarTransformacionDocumentosAsync(
                "Retroceder a presupuesto",
                "¿Retroceder este pedido a presupuesto? Se regularizará la previsión de ventas.\n\nEsta acción no se puede deshacer.",
                () => ((ClientesViewModel)DataContext!).RetrocederPedidoAPresupuesto());
        }

        private async void RetrocederAlbaranAPedido_Click(object? sender, RoutedEventArgs e)
        {
            await EjecutarTransformacionDocumentosAsync(
                "Retroceder a pedido",
                "¿Retroceder este albarán a pedido? Se regularizará el stock y el pedido de origen volverá a quedar pendiente de servir.\n\nEsta acción no se puede deshacer.",
                () => ((ClientesViewModel)DataContext!).RetrocederAlbaranAPedido());
        }

        private void NuevoPresupuesto_Click(object? sender, RoutedEventArgs e) => AbrirNuevoDocumentoDeCliente(DocumentoConfig.PresupuestoCliente);
        private void NuevoPedido_Click(object? sender, RoutedEventArgs e) => AbrirNuevoDocumentoDeCliente(DocumentoConfig.PedidoCliente);
        private void NuevoAlbaran_Click(object? sender, RoutedEventArgs e) => AbrirNuevoDocumentoDeCliente(DocumentoConfig.AlbaranCliente);
        /// <summary>
        /// Posting at Background priority defers the load until pending input and layout work is
        /// done, reusing the last chosen filter.
        /// </summary>
        private void TabPrecios_PointerPressed(object? sender, PointerPressedEventArgs e) => Dispatcher.UIThread.Post(() => CargarPreciosRuntime(_preciosFiltroActual), DispatcherPriority.Background);
        private void PreciosDelCliente_Click(object? sender, RoutedEventArgs e)
        {
            // The filter has three states: false for the client's own prices, true for the group's
            // prices, and null for all; the value is kept for refreshes.
            _preciosFiltroActual = false;
            CargarPreciosRuntime(false);
        }

        private void PreciosDelGrupo_Click(object? sender, RoutedEventArgs e)
        {
            _preciosFiltroActual = true;
            CargarPreciosRuntime(true);
        }

        private void PreciosTodos_Click(object? sender, RoutedEventArgs e)
        {
            _preciosFiltroActual = null;
            CargarPreciosRuntime(null);
        }

        private void AbrirTarifa_Click(object? sender, RoutedEventArgs e) => AbrirTarifaRuntime(false);
        private void NuevaTarifa_Click(object? sender, RoutedEventArgs e) => AbrirTarifaRuntime(true);
        private void RefrescarPrecios_Click(object? sender, RoutedEventArgs e) => CargarPreciosRuntime(_preciosFiltroActual);
        private void PreciosGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e) => AbrirTarifaRuntime(false);

        private void RefrescarPreciosSiCambiaCliente()
        {
            // The first call only initializes and returns, so there is no earlier client code to
            // compare against.
            if (!_preciosRuntimeInitialized)
            {
                InicializarPreciosRuntime();
                return;
            }

            // Several candidate property names are passed because the bound view model may expose
            // the client code under any of them.
            var codigoCliente = GetStringFromDataContext([
                "CodigoCliente",
                "CodCliente",
                "Cliente",
                "Codigo"
            ]);

            // The comparison ignores case, so "c001" and "C001" count as the same client and
            // trigger no reload.
            if (!string.Equals(_ultimoCodigoClientePrecios, codigoCliente, StringComparison.OrdinalIgnoreCase))
                CargarPreciosRuntime(_preciosFiltroActual);
        }

        private void InicializarPrecios()
        {
            InicializarPreciosRuntime();
        }

        // ── CRM ────────────────────────────────────────────────────────────────

        private void NuevaIncidenciaCrm_Click(object? sender, RoutedEventArgs e) => AbrirCrmWindow(true);

        private void AbrirCrm_Click(object? sender, RoutedEventArgs e) => AbrirCrmWindow(false);
        private void CrmGrid_DoubleTapped(object? sender, TappedEventArgs e) => AbrirCrmWindow(false);
        /// <summary>
        /// Both the pointer press and the focus change queue the same load, so reaching the tab
        /// either way loads CRM data.
        /// </summary>
        private void TabCrm_PointerPressed(object? sender, PointerPressedEventArgs e) => Dispatcher.UIThread.Post(CargarCrmRuntime, DispatcherPriority.Background);
        private void TabCrm_GotFocus(object? sender, FocusChangedEventArgs e) => Dispatcher.UIThread.Post(CargarCrmRuntime, DispatcherPriority.Background);

        private async void NuevaOportunidad_Click(object? sender, RoutedEventArgs e) => await NuevaOportunidadDelCliente();
        private async void AbrirOportunidad_Click(object? sender, RoutedEventArgs e) => await AbrirOportunidadEnElCrm();
        private async void OportunidadesGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e) => await AbrirOportunidadEnElCrm();

        private void OportunidadesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The button may not exist yet; when it does, it is enabled only while the selected
            // row is an OportunidadDelListado, so no selection disables it.
            if (_crmBtnAbrirOportunidad is not null)
                _crmBtnAbrirOportunidad.IsEnabled = _crmRejillaOportunidades?.SelectedItem is OportunidadDelListado;
        }

        private void NuevoCliente_Click(object? sender, RoutedEventArgs e) => ProgramarEntradaNuevoCliente();

        private void ClientesViewModel_DocumentosPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            // A null property name becomes empty so the string checks below receive a value.
            var propiedad = args.PropertyName ?? string.Empty;

            // The two checks are independent: one property name can queue the visual adjustment
            // and also schedule the client refresh.
            if (EsCambioVisualDocumentos(propiedad))
                Dispatcher.UIThread.Post(AplicarDocumentosRuntimeVisualFix, DispatcherPriority.Background);

            if (EsCambioClienteDocumentos(propiedad))
                ProgramarRefrescoDocumentosCliente();
        }

    }
}
