/*
 * Avalonia window for manual receipts of either clients or suppliers, driven by a
 * RecibosManualesViewModel that the window creates itself. It listens for the view model's
 * message, confirmation and save-success events and shows each one as a dialog owned by this
 * window. Opening the window and pressing Enter both run the view model's search command. The
 * event subscription is rebuilt whenever DataContext changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SolvaDor.Modules.Cartera.ViewModels;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Cartera.Views
{
    /// <summary>
    /// Ventana de mantenimiento de Recibos manuales.
    /// Layout patrón ERP: cabecera con título, barra inferior (Nuevo/Guardar/Borrar),
    /// con dos columnas — izquierda lista con filtros, derecha ficha del recibo.
    /// </summary>
    public partial class RecibosManualesWindow : Window
    {
        /// <summary>
        /// The view model whose events are hooked right now, kept so those handlers can be removed
        /// when DataContext is replaced.
        /// </summary>
        private RecibosManualesViewModel? _vmSuscrito;

        /// <summary>
        /// With no argument, the window opens on client receipts (true).
        /// </summary>
        public RecibosManualesWindow() : this(true)
        {
        }

        /// <summary>
        /// <paramref name="esCliente"/>: recibos manuales de clientes (true) o de proveedores (false).
        /// </summary>
        public RecibosManualesWindow(bool esCliente)
        {
            InitializeComponent();
            // Handlers are attached before DataContext is set, so the assignment below raises
            // DataContextChanged and subscribes the new view model.
            DataContextChanged += RecibosManualesWindow_DataContextChanged;
            Opened += RecibosManualesWindow_Opened;
            KeyDown += RecibosManualesWindow_KeyDown;
            DataContext = new RecibosManualesViewModel(esCliente);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void SuscribirViewModel()
        {
            // Unhooking first stops a repeated call or a swapped view model from leaving duplicate
            // handlers.
            if (_vmSuscrito != null)
            {
                _vmSuscrito.SolicitarMensaje -= ViewModel_SolicitarMensaje;
                _vmSuscrito.SolicitarConfirmacion -= ViewModel_SolicitarConfirmacion;
                _vmSuscrito.GuardadoConExito -= ViewModel_GuardadoConExito;
            }

            // A null DataContext, or one of another type, gets no subscription.
            if (DataContext is RecibosManualesViewModel vm)
            {
                _vmSuscrito = vm;
                vm.SolicitarMensaje += ViewModel_SolicitarMensaje;
                vm.SolicitarConfirmacion += ViewModel_SolicitarConfirmacion;
                vm.GuardadoConExito += ViewModel_GuardadoConExito;
            }
        }

        private async void ViewModel_SolicitarMensaje(object? sender, string mensaje)
        {
            await DialogoDeAviso.MostrarAsync(
                this,
                LanguageService.T("Cartera.Manuales.Titulo"),
                mensaje);
        }

        /// <summary>
        /// The view model sends a title, a message and a callback. OnSi runs only when the user
        /// answers yes.
        /// </summary>
        private async void ViewModel_SolicitarConfirmacion(object? sender, (string Titulo, string Mensaje, Action OnSi) peticion)
        {
            var ok = await DialogoDeAviso.PreguntarAsync(
                this,
                peticion.Titulo,
                peticion.Mensaje);
            if (ok) peticion.OnSi();
        }

        private async void ViewModel_GuardadoConExito(object? sender, string mensaje)
        {
            await DialogoDeAviso.MostrarAsync(
                this,
                LanguageService.T("Cartera.Manuales.Hecho"),
                mensaje);
        }

        private void RecibosManualesWindow_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is RecibosManualesViewModel vm)
                {
                    // Checking CanExecute first keeps Enter from searching while the command is
                    // disabled.
                    if (vm.BuscarCommand.CanExecute(null))
                        vm.BuscarCommand.Execute(null);
                }
            }
        }

        private void RecibosManualesWindow_DataContextChanged(object? sender, EventArgs e)
        {
            SuscribirViewModel();
        }

        /// <summary>
        /// Fills the list as soon as the window is shown.
        /// </summary>
        private void RecibosManualesWindow_Opened(object? sender, EventArgs e)
        {
            (DataContext as RecibosManualesViewModel)?.BuscarCommand.Execute(null);
        }
    }
}
