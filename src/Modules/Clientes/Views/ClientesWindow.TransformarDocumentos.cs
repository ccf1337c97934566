/*
 * Wires the client window's buttons for converting selected documents (quote to order, order to
 * delivery note, delivery note to invoice, undoing an invoice) to view-model operations.
 * ConfirmarDialogoAsync builds a modal yes/no window in code and reports whether Aceptar closed
 * it. Several handlers pass a title, a message and a delegate to
 * EjecutarTransformacionDocumentosAsync. Others hand off to separate async helpers. Invoicing also
 * installs a due-date review callback on the receipt service before it starts.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow : Window
{
    /// <summary>
    /// Returns true only when the user presses Aceptar. Any other way of closing the dialog returns
    /// false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmarDialogoAsync(string titulo, string mensaje)
    {
        var dialogo = new Window
        {
            Title = titulo,
            Width = 460,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Avalonia.Media.Brushes.White
        };

        // This stays false unless the Aceptar handler runs. Cancelar and the window's close button
        // both leave it false.
        bool confirmado = false;

        var btnAceptar = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB")),
            Foreground = Avalonia.Media.Brushes.White
        };
        btnAceptar.Click += (_, _) =>
        {
            confirmado = true;
            dialogo.Close();
        };

        var btnCancelar = new Button
        {
            Content = "Cancelar",
            Width = 100,
            Height = 32
        };
        btnCancelar.Click += (_, _) => dialogo.Close();

        dialogo.Content = new Border
        {
            Padding = new Avalonia.Thickness(18),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = titulo,
                        FontSize = 16,
                        FontWeight = Avalonia.Media.FontWeight.Bold
                    },
                    new TextBlock
                    {
                        Text = mensaje,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { btnCancelar, btnAceptar }
                    }
                }
            }
        };

        // ShowDialog completes only when the dialog closes, so confirmado is read after the user's
        // choice. Passing this as owner is what lets CenterOwner position the dialog.
        await dialogo.ShowDialog(this);
        return confirmado;
    }

    private async void TraspasarPedidoSeleccionado_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The action is passed as a lambda rather than called here, so the helper decides when it
        // runs. DataContext is cast at that moment and must then be a ClientesViewModel, or the
        // cast throws.
        await EjecutarTransformacionDocumentosAsync(
            "Traspasar a pedido",
            "¿Pasar a pedido " + DocumentosSeleccionadosPlural() + "?",
            () => ((ClientesViewModel)DataContext!).TraspasarPresupuestosSeleccionadosAPedido());
    }

    private async void TraspasarAAlbaran_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await TraspasarPedidosSeleccionadosAAlbaranAsync();
    }


    private async void FacturarAlbaran_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When more than one document is selected, the message adds a note that they merge into a
        // single invoice. The date line uses localized text, with the fallback format dd/MM/yyyy,
        // filled with today's invoice date under the current culture.
        await EjecutarTransformacionDocumentosAsync(
            "Facturar albarán",
            "¿Facturar " + DocumentosSeleccionadosPlural() + "?" +
            (DataContext is ClientesViewModel cvm && cvm.DocumentosClienteSeleccionados.Count > 1 ? "\n\nSe fusionarán en una única factura." : "") + "\n\n" +
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SolvaDor.Shared.I18n.LanguageService.T("Factura.Fecha.LaDeHoy", "La factura llevará la fecha de hoy, {0:dd/MM/yyyy}."),
                SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.LaDeHoy()),
            () =>
            {
                var viewModel = (ClientesViewModel)DataContext!;
                // The callback is assigned again on every invoicing, replacing any earlier one.
                // This lets the receipt service open the due-date review window for the invoice
                // number and its receipts.
                viewModel.GeneracionRecibosService.RevisorVencimientosAsync = async (numFactura, recibos) =>
                    await MostrarRevisionVencimientosAsync(numFactura, recibos);
                return viewModel.FacturarAlbaranesSeleccionadosAsync();
            });
    }

    private async void DeshacerFactura_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await EjecutarTransformacionDocumentosAsync(
            "Deshacer factura",
            "¿Deshacer la factura seleccionada? Esta acción no se puede deshacer.",
            () => ((ClientesViewModel)DataContext!).DeshacerFacturaSeleccionada());
    }

    private async void CobrarFactura_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await AbrirContabilizarCobroAsync();
    }

    private async void RectificarFactura_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await RectificarFacturaSeleccionadaAsync();
    }

        private void ChkRevisarVencimientos_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // IsChecked is nullable, so only an explicit true turns the setting on. A null,
            // unchecked or non-toggle sender stores false in the session flag.
            SolvaDor.Shared.Services.AppSession.RevisarVencimientosAlFacturar = (sender as Avalonia.Controls.Primitives.ToggleButton)?.IsChecked == true;
        }
}
