/*
 * Lets the customer window turn selected customer orders into a delivery note, reverse documents
 * one step back in their cycle, open new customer documents, pick bank accounts, open the customer
 * folder, and react to tab and view-model events. The order-to-delivery-note path works in fixed
 * steps. It copies the selection, builds an order header per row and checks whether the document
 * can be created. It then loads the pending lines and shows an acceptance dialog. Finally it turns
 * the accepted rows into lines with the quantity to serve and hands them to the view model, which
 * creates the delivery note. The fields _clientesVmNuevoUxSuscrito and _altaYaEnfocada carry state
 * between event handlers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Clientes.Views;

/// <summary>
/// Ventana de Clientes.
/// </summary>
public partial class ClientesWindow : Window
{
    // ==========================================================
    // Transformaciones de documentos
    // ==========================================================

    private async System.Threading.Tasks.Task TraspasarPedidosSeleccionadosAAlbaranAsync()
    {
        // With no customer view model or an empty selection the method returns without any
        // message.
        if (DataContext is not ClientesViewModel vm || vm.DocumentosClienteSeleccionados.Count == 0)
        {
            return;
        }

        // Se toma una "foto" síncrona de la selección antes del primer await.
        var seleccionados = vm.DocumentosClienteSeleccionados.ToList();

        // Any exception thrown by the view model, the repository or a dialog is caught below and
        // shown as a notice with its message, so nothing propagates to the caller.
        try
        {
            // A single order uses the dialog constructor that shows that order's number and date.
            // Several orders use the merged presentation further down.
            if (seleccionados.Count == 1)
            {
                var doc = seleccionados[0];

                // Diagnostic trace of the selected row before it is turned into a header.
                EscribirLogRetroceder($"TraspasarPedidosSeleccionadosAAlbaranAsync: doc.CodCliente={doc.CodCliente}, doc.Tipo={doc.Tipo}, doc.Numero='{doc.Numero}', doc.Seccion='{doc.Seccion}'");

                // A non-numeric Numero becomes 0 and a blank Seccion becomes "0". For example, a
                // row with Numero "A7" and Seccion "" gives Numero 0 and Seccion "0". A null date
                // becomes an empty string, otherwise it is formatted dd/MM/yyyy.
                var pedido = new DocumentoCabecera
                {
                    CodCliente = doc.CodCliente,
                    Numero = int.TryParse(doc.Numero, out var numPedido) ? numPedido : 0,
                    Seccion = string.IsNullOrWhiteSpace(doc.Seccion) ? "0" : doc.Seccion,
                    NombreCliente = vm.NombreCliente,
                    Fecha = doc.Fecha?.ToString("dd/MM/yyyy") ?? ""
                };

                EscribirLogRetroceder($"    pedido construido: Numero={pedido.Numero}, CodCliente={pedido.CodCliente}, Seccion={pedido.Seccion}");

                // El cliente del documento se toma del pedido de origen.
                var motivo = AccessDocumentoRepository.PorQueNoSePuedeCrear(DocumentoConfig.AlbaranCliente, pedido.CodCliente);
                // A non-null reason means creation is blocked, and that text is shown to the user
                // unchanged.
                if (motivo != null)
                {
                    await MostrarAvisoAsync(LanguageService.T("Clientes.Bloqueo.Titulo", "No se puede crear el documento"), motivo);
                    return;
                }

                // Only lines still pending delivery are returned, so an empty list means the order
                // is fully served.
                var lineasSrv = vm.ObtenerLineasPedidoPendientes(pedido);
                if (lineasSrv.Count == 0)
                {
                    await MostrarAvisoAsync("Aviso", "Este pedido no tiene ninguna línea pendiente de servir.");
                    return;
                }

                // The delivery note number is not known yet, so placeholder text is shown in its
                // place.
                var ventanaSrv = new AceptarPedidoWindow(
                    pedido.CodCliente,
                    vm.NombreCliente,
                    pedido.Numero.ToString(),
                    pedido.Fecha,
                    pedido.Seccion,
                    "(se asignará al confirmar)",
                    lineasSrv,
                    esProveedor: false);

                // A null result (dialog dismissed) and an empty list both end the method without
                // creating anything.
                var aceptadoSrv = await ventanaSrv.ShowDialog<IReadOnlyList<AceptarPedidoLineaViewModel>?>(this);
                if (aceptadoSrv == null || aceptadoSrv.Count == 0)
                {
                    return;
                }

                // Each accepted row is copied so that its Cantidad becomes the quantity the user
                // chose to serve.
                int nuevoAlbaranSrv = vm.CrearAlbaranDesdePedidoUnico(
                    pedido,
                    aceptadoSrv.Select(ConvertirLineaConCantidad).ToList());

                // Logs the header number again after creation so it can be compared with the trace
                // written before the call.
                EscribirLogRetroceder($"    Tras crear albarán: numeroAlbaran={nuevoAlbaranSrv}, pedido.Numero (después de la llamada)={pedido.Numero}");

                await MostrarAvisoAsync("Albarán generado", $"Se ha generado el albarán: {nuevoAlbaranSrv}");
                return;
            }

            // Varios pedidos.
            var pedidosConLineas = new List<(DocumentoCabecera Pedido, List<DocumentoLinea> LineasPendientes)>();
            // Kept in the same order as pedidosConLineas: it is the per-order data the merged
            // dialog displays.
            var presentacion = new List<(string Numero, string Fecha, IEnumerable<DocumentoLinea> Lineas)>();

            // El cliente del cabecero se toma del primer pedido seleccionado.
            string codClientePresentacion = seleccionados[0].CodCliente;

            // Orders without pending lines are skipped silently. A notice appears only when every
            // selected order is skipped.
            foreach (var doc in seleccionados)
            {
                var pedido = new DocumentoCabecera
                {
                    CodCliente = doc.CodCliente,
                    Numero = int.TryParse(doc.Numero, out var numPedido) ? numPedido : 0,
                    Seccion = string.IsNullOrWhiteSpace(doc.Seccion) ? "0" : doc.Seccion,
                    NombreCliente = vm.NombreCliente,
                    Fecha = doc.Fecha?.ToString("dd/MM/yyyy") ?? ""
                };

                var lineas = vm.ObtenerLineasPedidoPendientes(pedido);
                if (lineas.Count == 0)
                {
                    continue;
                }

                pedidosConLineas.Add((pedido, lineas));
                presentacion.Add((pedido.Numero.ToString(), pedido.Fecha, lineas));
            }

            if (pedidosConLineas.Count == 0)
            {
                await MostrarAvisoAsync("Aviso", "Ninguno de los pedidos marcados tiene líneas pendientes de servir.");
                return;
            }

            // The section shown in the dialog header is the one of the first order that has
            // pending lines.
            var ventana = new AceptarPedidoWindow(
                codClientePresentacion,
                vm.NombreCliente,
                pedidosConLineas[0].Pedido.Seccion,
                "(se asignará al confirmar)",
                presentacion,
                false);

            var aceptadas = await ventana.ShowDialog<IReadOnlyList<AceptarPedidoLineaViewModel>?>(this);
            if (aceptadas == null || aceptadas.Count == 0)
            {
                return;
            }

            // Groups the accepted rows by origin order number. A lookup returns an empty sequence
            // for a missing key, so an order with no accepted rows yields an empty list.
            var porPedido = aceptadas.ToLookup(l => l.NumPedidoOrigen);

            var seleccionFinal = new List<(DocumentoCabecera Pedido, List<DocumentoLinea> Lineas)>();
            foreach (var (pedido, _) in pedidosConLineas)
            {
                // The key is the header number as text, so it matches only when NumPedidoOrigen
                // uses the same text form, for example "42" for order 42.
                var lineasAceptadas = porPedido[pedido.Numero.ToString()]
                    .Select(l => ConvertirLineaConCantidad(l))
                    .ToList();

                // Un pedido cuyas líneas el usuario ha desmarcado todas no aporta nada
                if (lineasAceptadas.Count > 0)
                {
                    seleccionFinal.Add((pedido, lineasAceptadas));
                }
            }

            // If the user unchecked every line, the method returns without creating anything or
            // showing a notice.
            if (seleccionFinal.Count == 0)
            {
                return;
            }

            // The message mentions the merge count only when more than one order contributed
            // lines.
            int numeroAlbaran = vm.CrearAlbaranDesdeVariosPedidos(seleccionFinal);
            await MostrarAvisoAsync(
                "Albarán generado",
                seleccionFinal.Count == 1
                    ? $"Se ha generado el albarán: {numeroAlbaran}"
                    : $"Se ha generado el albarán: {numeroAlbaran}, fusionando {seleccionFinal.Count} pedidos.");
        }
        catch (Exception ex)
        {
            // The exception text is appended to a fixed prefix.
            await MostrarAvisoAsync("Aviso", "No se ha podido generar el albarán: " + ex.Message);
        }
    }

    /// <summary>Traza de diagnóstico en un fichero junto al ejecutable.</summary>
    private static void EscribirLogRetroceder(string texto)
    {
        // Write failures are swallowed so that diagnostics can never interrupt the document flow.
        try
        {
            string ruta = System.IO.Path.Combine(AppContext.BaseDirectory, "diagnostico_retroceder.txt");
            // Appends one line prefixed with the time down to milliseconds to a file in the
            // application's base directory; AppendAllText creates the file if it does not exist.
            System.IO.File.AppendAllText(ruta, $"{DateTime.Now:HH:mm:ss.fff} [CLIENTES] {texto}{Environment.NewLine}");
        }
        catch { /* no interrumpir si no se puede escribir */ }
    }

    /// <summary>Copia la línea original con la cantidad aceptada a servir.</summary>
    private static DocumentoLinea ConvertirLineaConCantidad(AceptarPedidoLineaViewModel l)
    {
        // The dialog row keeps the source line; only the quantity and origin order come from the
        // row itself.
        var linea = l.LineaOriginal;
        // OriginalNumLinea falls back to NumLinea when it is not positive, for example 0 with
        // NumLinea 3 gives 3. Cantidad takes the accepted AServir, and NumPedido takes the
        // dialog's origin order number.
        return new DocumentoLinea
        {
            CodCliente = linea.CodCliente,
            NumDocumento = linea.NumDocumento,
            NumLinea = linea.NumLinea,
            OriginalNumLinea = linea.OriginalNumLinea > 0 ? linea.OriginalNumLinea : linea.NumLinea,
            LineaNeta = linea.LineaNeta,
            Seccion = linea.Seccion,
            CodAlmacen = linea.CodAlmacen,
            CodArticulo = linea.CodArticulo,
            Descripcion = linea.Descripcion,
            Cantidad = l.AServir,
            CantidadServida = linea.CantidadServida,
            Precio = linea.Precio,
            NumPedido = l.NumPedidoOrigen,
            Comision = linea.Comision,
            CodDescuento = linea.CodDescuento,
            Descuento1 = linea.Descuento1,
            Descuento2 = linea.Descuento2,
            Descuento3 = linea.Descuento3,
            CodIVA = linea.CodIVA,
            Iva = linea.Iva,
            Recargo = linea.Recargo,
            Total = linea.Cantidad,
            PrecioCosteMedio = linea.PrecioCosteMedio,
            CodEstado = linea.CodEstado,
            CodTalla = linea.CodTalla,
            CodColor = linea.CodColor,
        };
    }

    // ==========================================================
    // Retroceder en ciclo
    // ==========================================================

    private void ConectarBotonesRetrocederYNuevo()
    {
        // Each button is looked up by name and skipped when absent, so a layout without it still
        // loads.
        var btnRetrocederPresupuesto = this.FindControl<Button>("BtnRetrocederPresupuesto");
        if (btnRetrocederPresupuesto != null)
        {
            // DataContext is read when the click runs, not when the handler is attached. The
            // shared helper receives the confirmation title and text plus the view-model action to
            // execute.
            btnRetrocederPresupuesto.Click += async (_, _) =>
                await EjecutarTransformacionDocumentosAsync(
                    "Retroceder a presupuesto",
                    "¿Retroceder este pedido a presupuesto? Se regularizará la previsión de ventas.\n\nEsta acción no se puede deshacer.",
                    () => ((ClientesViewModel)DataContext!).RetrocederPedidoAPresupuesto());
        }

        // Same pattern for reverting a delivery note back to an order.
        var btnRetrocederPedido = this.FindControl<Button>("BtnRetrocederPedido");
        if (btnRetrocederPedido != null)
        {
            btnRetrocederPedido.Click += async (_, _) =>
                await EjecutarTransformacionDocumentosAsync(
                    "Retroceder a pedido",
                    "¿Retroceder este albarán a pedido? Se regularizará el stock y el pedido de origen volverá a quedar pendiente de servir.\n\nEsta acción no se puede deshacer.",
                    () => ((ClientesViewModel)DataContext!).RetrocederAlbaranAPedido());
        }

        var btnNuevoPresupuesto = this.FindControl<Button>("BtnNuevoPresupuesto");
        if (btnNuevoPresupuesto != null)
        {
            // The three "new" buttons differ only in the document configuration passed.
            btnNuevoPresupuesto.Click += (_, _) => AbrirNuevoDocumentoDeCliente(DocumentoConfig.PresupuestoCliente);
        }

        var btnNuevoPedido = this.FindControl<Button>("BtnNuevoPedido");
        if (btnNuevoPedido != null)
        {
            btnNuevoPedido.Click += (_, _) => AbrirNuevoDocumentoDeCliente(DocumentoConfig.PedidoCliente);
        }

        var btnNuevoAlbaran = this.FindControl<Button>("BtnNuevoAlbaran");
        if (btnNuevoAlbaran != null)
        {
            btnNuevoAlbaran.Click += (_, _) => AbrirNuevoDocumentoDeCliente(DocumentoConfig.AlbaranCliente);
        }
    }

    /// <summary>
    /// Abre un documento nuevo del tipo indicado para el cliente de la ficha actual,
    /// pidiendo antes sección, número y fecha.
    /// </summary>
    private async void AbrirNuevoDocumentoDeCliente(DocumentoConfig config)
    {
        // Without a customer view model nothing opens.
        if (DataContext is not ClientesViewModel vmOrigen)
        {
            return;
        }

        string codCliente = vmOrigen.CodigoCliente;
        string nombreCliente = vmOrigen.NombreCliente;
        // The proposed date is the session working date.
        DateTime fecha = ObtenerFechaTrabajoPorDefecto();

        // The section starts at "0". Each callback creates a fresh repository to propose the next
        // number for a section, or to check whether a number is free for that section and this
        // customer.
        var solicitud = new NuevoDocumentoWindow(
            config.TituloVentana,
            codCliente,
            nombreCliente,
            "0",
            fecha,
            seccion => new AccessDocumentoRepository().ObtenerSiguienteNumeroDocumento(config, seccion),
            (seccion, numero) => new AccessDocumentoRepository().EstaLibreElNumero(config, seccion, numero, codCliente));

        // A null result means the user cancelled the request dialog.
        var nuevoDocumento = await solicitud.ShowDialog<NuevoDocumentoClienteRequest?>(this);
        if (nuevoDocumento == null)
        {
            return;
        }

        // The block check uses the customer code returned by the request dialog.
        var motivo = AccessDocumentoRepository.PorQueNoSePuedeCrear(config, nuevoDocumento.CodCliente);
        if (motivo != null)
        {
            await MostrarAvisoAsync(LanguageService.T("Clientes.Bloqueo.Titulo", "No se puede crear el documento"), motivo);
            return;
        }

        var documentoWindow = new DocumentoWindow(config, codCliente);

        // Prefilling happens only when the window's DataContext is a DocumentoViewModel; otherwise
        // the window opens without the requested section, number and date.
        if (documentoWindow.DataContext is DocumentoViewModel documentoVm)
        {
            documentoVm.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest
            {
                CodTercero = nuevoDocumento.CodCliente,
                NombreTercero = nuevoDocumento.NombreCliente,
                Seccion = nuevoDocumento.Seccion,
                NumeroDocumento = nuevoDocumento.Numero,
                Fecha = nuevoDocumento.Fecha.ToString("dd/MM/yyyy")
            });
        }

        // Cuando se cierre la ventana del nuevo documento, recargamos la lista
        // para que se vea el documento recién creado.
        documentoWindow.Closed += (_, _) => vmOrigen.CargarDocumentosCliente(codCliente);

        // The window is modeless, so this method returns at once and the list reload depends on
        // the Closed handler above.
        documentoWindow.Show();
    }

    /// <summary>
    /// Returns the working date held by the session.
    /// </summary>
    private static DateTime ObtenerFechaTrabajoPorDefecto()
    {
        return AppSession.FechaTrabajo;
    }

    /// <summary>
    /// Abre las cuentas bancarias del cliente y, al elegir una, la vuelca
    /// en la ficha (código de cuenta, BIC, IBAN y fecha de firma).
    /// </summary>
    private async void AbrirCuentasBancariasCliente_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ClientesViewModel vm)
        {
            return;
        }

        // A customer without a code has nothing to look up, so the click is ignored.
        if (string.IsNullOrWhiteSpace(vm.CodigoCliente))
        {
            return;
        }

        // The callback runs only when an account is chosen, and copies its code, BIC, IBAN and
        // signing date into the form.
        var ventana = new CuentasBancariasClienteWindow(vm.CodigoCliente, vm.NombreCliente, cuenta =>
        {
            vm.CodCuentaBancaria = cuenta.CodCuenta;
            vm.Bic = cuenta.BIC;
            vm.Iban = cuenta.IBAN;
            vm.FechaFirma = cuenta.FechaFirma;
        })
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Modal, so the form stays blocked until the accounts window closes.
        await ventana.ShowDialog(this);
    }

    private async void AbrirCarpetaCliente_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ClientesViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoCliente))
        {
            return;
        }

        string carpeta;
        // An empty company or a null file path makes the path building throw. That case is
        // reported as a notice instead of opening anything.
        try
        {
            // The folder is <company file path>/Clientes/<customer code>.
            carpeta = System.IO.Path.Combine(AppSession.CurrentCompany.PathFicheros, "Clientes", vm.CodigoCliente);
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync("Aviso", "No hay ninguna empresa seleccionada, o no tiene ruta configurada: " + ex.Message);
            return;
        }

        // A null return means the folder was created or found and opened; otherwise the returned
        // text is shown.
        var error = ExploradorArchivosService.CrearYAbrirCarpeta(carpeta);
        if (error != null)
        {
            await MostrarAvisoAsync("Aviso", error);
        }
    }

    /// <summary>
    /// Pasa al VM la pestaña seleccionada, según el Tag de la pestaña.
    /// </summary>
    private void TabsPrincipal_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Without a customer view model the tab change is not reported.
        ClientesViewModel? vm = DataContext as ClientesViewModel;
        if (vm is not null)
        {
            // A tab with no string Tag passes an empty string, and the shared rules decide what
            // that maps to.
            string tag = (TabsPrincipal.SelectedItem as TabItem)?.Tag as string ?? "";
            vm.PestanaActual = SolvaDor.Shared.Clientes.ReglasPestanasDeFicha.LoQueEs(tag);
        }
    }

    private void SuscribirViewModel()
    {
        // Detaches these two handlers from the previously subscribed view model so each event is
        // handled once after DataContext changes.
        if (_clientesVmNuevoUxSuscrito is not null)
        {
            _clientesVmNuevoUxSuscrito.NuevoClienteIniciado -= ClientesViewModel_NuevoClienteIniciado;
            _clientesVmNuevoUxSuscrito.SolicitarAvisoDeTercero -= ClientesViewModel_SolicitarAvisoDeTercero;
        }

        if (DataContext is ClientesViewModel vm)
        {
            // Remembers the view model so the next call can detach from it.
            _clientesVmNuevoUxSuscrito = vm;
            vm.RequestClose += (_, _) => Close();
            vm.NuevoClienteIniciado += ClientesViewModel_NuevoClienteIniciado;
            vm.SolicitarAvisoDeTercero += ClientesViewModel_SolicitarAvisoDeTercero;
        }
    }

    /// <summary>
    /// Muestra el aviso que solicita el VM.
    /// </summary>
    private async void ClientesViewModel_SolicitarAvisoDeTercero(object? sender, string mensaje)
    {
        // The title comes from a translation key with "Clientes" as the fallback.
        await MostrarAvisoAsync(SolvaDor.Shared.I18n.LanguageService.T(
            "Clientes.Tercero.Aviso.Titulo", "Clientes"), mensaje);
    }

    /// <summary>
    /// Al entrar en alta, lleva el cursor al Nombre en el encabezado y selecciona
    /// la pestaña de datos. Se reintenta varias veces por si la vista aún no está lista.
    /// </summary>
    private void ClientesViewModel_NuevoClienteIniciado(object? sender, EventArgs e)
    {
        // Clearing the flag guarantees the first attempt always applies focus.
        _altaYaEnfocada = false;
        // One background-priority post plus timers at 80, 200 and 400 ms all call the same method;
        // later calls stop early once focus is already in a form field.
        Dispatcher.UIThread.Post(PrepararAltaNuevoCliente, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(PrepararAltaNuevoCliente, TimeSpan.FromMilliseconds(80));
        DispatcherTimer.RunOnce(PrepararAltaNuevoCliente, TimeSpan.FromMilliseconds(200));
        DispatcherTimer.RunOnce(PrepararAltaNuevoCliente, TimeSpan.FromMilliseconds(400));
    }

    private void PrepararAltaNuevoCliente()
    {
        // After the first attempt, a retry does nothing if focus is already in one of the header
        // or tab text boxes. This keeps a field the user has just moved to from being overridden.
        if (_altaYaEnfocada
            && TabuladorDeFicha.Casillas(CabeceraFicha, TabsPrincipal)
                .Contains(FocusManager?.GetFocusedElement() as TextBox))
        {
            return;
        }

        _altaYaEnfocada = true;
        // Selects the tab tagged "PestanaDeDatos" only if such a tab exists.
        if (TabsPrincipal.Items.OfType<TabItem>()
            .FirstOrDefault(t => t.Tag as string == "PestanaDeDatos") is { } pestana)
        {
            TabsPrincipal.SelectedItem = pestana;
        }

        // Selecting all the text lets typing replace whatever the name box holds.
        NombreClienteTextBox.Focus();
        NombreClienteTextBox.SelectAll();
    }

    /// <summary>Convierte el Header de una pestaña a texto.</summary>
    private static string TextoHeaderCliente(object? header) => header switch
    {
        null => string.Empty,
        string texto => texto,
        TextBlock texto => texto.Text ?? string.Empty,
        ContentControl control => TextoHeaderCliente(control.Content),
        Border borde => TextoHeaderCliente(borde.Child),
        Panel panel => string.Join(" ", panel.Children.Select(TextoHeaderCliente)),
        _ => header.ToString() ?? string.Empty
    };

    /// <summary>
    /// Only the window title is translated here, with "Clientes" as the fallback.
    /// </summary>
    private void AplicarTraducciones()
    {
        Title = LanguageService.T("Clientes.Form.Title", "Clientes");
    }
}
