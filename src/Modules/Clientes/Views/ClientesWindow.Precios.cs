/*
 * Helpers for the Prices tab and the notices of the customer card: builders for buttons and
 * columns, a subscription to the view model's changes, loading of special prices, and opening
 * TarifaWindow. When CodigoCliente or CodGrupo changes, a refresh is posted. CargarPreciosRuntime
 * reads the codes from the DataContext by property name and fills _preciosClienteItems, the
 * collection shared with the grid. Saving a tariff reloads the list with the filter in
 * _preciosFiltroActual.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;

namespace SolvaDor.Modules.Clientes.Views
{
    // Lo que usan la pestaña de Precios (ConstruirTabPreciosRuntime) y los avisos de la ficha.
    public partial class ClientesWindow : Window
    {
        private Task MostrarAvisoAsync(string titulo, string mensaje) => Incidencia(mensaje, titulo);

        private Task<bool> ConfirmarOperacionDocumentoAsync(string titulo, string mensaje) => ConfirmarDialogoAsync(titulo, mensaje);

        private static Control MakeButton(string texto, EventHandler<RoutedEventArgs> alPulsar)
        {
            var boton = new Button { Content = texto, MinWidth = 90, Height = 28 };
            boton.Click += alPulsar;
            return boton;
        }

        private static DataGridColumn TextColumn(string cabecera, string propiedad, int ancho) =>
            new DataGridTextColumn
            {
                Header = cabecera,
                Binding = new Avalonia.Data.Binding(propiedad),
                Width = new DataGridLength(ancho)
            };

        private string GetStringFromDataContext(string[] nombres) => GetStringFromDataContextCrm(nombres);

        // Con el cambio de cliente se recargan los precios (PreciosVm_PropertyChanged).
        private void SuscribirCambiosClientePrecios()
        {
            // Unsubscribes from the previous view model first, so repeated calls never stack
            // handlers and a replaced view model stops triggering refreshes.
            if (_preciosVmSuscrito != null)
                _preciosVmSuscrito.PropertyChanged -= PreciosVm_PropertyChanged;

            // Null when the DataContext does not raise change notifications, and then nothing is
            // subscribed.
            _preciosVmSuscrito = DataContext as System.ComponentModel.INotifyPropertyChanged;
            if (_preciosVmSuscrito != null)
                _preciosVmSuscrito.PropertyChanged += PreciosVm_PropertyChanged;
        }

        private void PreciosVm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the customer and group codes matter here. The refresh is posted at background
            // priority instead of running inside the change notification.
            if (e.PropertyName is "CodigoCliente" or "CodGrupo")
                Avalonia.Threading.Dispatcher.UIThread.Post(RefrescarPreciosSiCambiaCliente, Avalonia.Threading.DispatcherPriority.Background);
        }

        // false: los del cliente; true: los de su grupo; null: todos.
        private void CargarPreciosRuntime(bool? soloGrupo)
        {
            // Cleared before the customer check, so with no customer the grid ends up empty.
            _preciosClienteItems.Clear();
            var codCliente = GetStringFromDataContext(["CodigoCliente", "CodCliente", "Cliente", "Codigo"]);
            var codGrupo = GetStringFromDataContext(["CodGrupo"]);
            // Recorded before the empty check, so a blank customer is remembered too.
            _ultimoCodigoClientePrecios = codCliente;

            if (string.IsNullOrWhiteSpace(codCliente))
            {
                if (_preciosInfo != null) _preciosInfo.Text = string.Empty;
                return;
            }

            try
            {
                // For example, null with customer C1 in group G1 asks for both C1's prices and
                // G1's prices, while true asks only for G1's prices and does not use C1.
                var precios = soloGrupo switch
                {
                    true => _preciosRepository.ObtenerPreciosSoloGrupo(codGrupo),
                    false => _preciosRepository.ObtenerPreciosCliente(codCliente, codGrupo, incluirGrupo: false),
                    null => _preciosRepository.ObtenerPreciosCliente(codCliente, codGrupo, incluirGrupo: true)
                };
                foreach (var precio in precios)
                    _preciosClienteItems.Add(precio);

                if (_preciosInfo != null)
                    _preciosInfo.Text = string.Format(TPrecios("Clientes.Precios.Info", "{0} precios especiales"), _preciosClienteItems.Count);
            }
            catch (Exception ex)
            {
                // Errors show only in the info line, and any prices added before the failure stay
                // in the grid.
                if (_preciosInfo != null)
                    _preciosInfo.Text = ex.Message;
            }
        }

        // Abre la tarifa elegida en la rejilla, o una nueva para el cliente, y guarda lo que devuelva.
        private async void AbrirTarifaRuntime(bool nueva)
        {
            // Needs a ClientesViewModel with a customer code, because a new tariff is filled from
            // its code and name.
            if (DataContext is not ClientesViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoCliente))
                return;

            // Edits the selected row unless a new one is asked for. Otherwise it starts a tariff
            // for this customer in EUR, dated today.
            var precio = !nueva && _preciosGrid?.SelectedItem is ClientePrecioEspecial elegido
                ? elegido
                : new ClientePrecioEspecial
                {
                    CodCliGru = vm.CodigoCliente,
                    NombreCliGru = vm.NombreCliente,
                    Origen = "Cliente",
                    CodMoneda = "EUR",
                    FechaUltModif = DateTime.Today
                };

            // The second argument is true for a new tariff or when nothing is selected. The window
            // gets a copy of the current list.
            var ventana = new TarifaWindow(precio, nueva || _preciosGrid?.SelectedItem is null, _preciosClienteItems.ToList())
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var resultado = await ventana.ShowDialog<object?>(this);
            // Anything other than a ClientePrecioEspecial, null included, means there is nothing
            // to save.
            if (resultado is not ClientePrecioEspecial guardado)
                return;

            try
            {
                // After the save, the list reloads with the filter that is currently applied.
                _preciosRepository.GuardarTarifa(guardado);
                CargarPreciosRuntime(_preciosFiltroActual);
            }
            catch (Exception ex)
            {
                // The method is async void, so save errors are caught here and shown as a notice
                // instead of escaping the click handler.
                await MostrarAvisoAsync(TPrecios("Clientes.Precios.Tarifa", "Tarifa"), "No se ha podido guardar la tarifa: " + ex.Message);
            }
        }
    }
}
