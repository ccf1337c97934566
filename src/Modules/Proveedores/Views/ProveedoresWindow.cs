/*
 * Turns the supplier orders selected in this window into one albarán, and builds a PRM incidents
 * tab at runtime. The order path reads each order's pending lines from the view model and lets the
 * user confirm quantities in AceptarPedidoWindow. The confirmed rows are turned back into
 * DocumentoLinea copies that carry the quantity to serve, and the view model creates the albarán.
 * The PRM path finds or adds a tab in the window's first TabControl and fills a read-only grid
 * from the incident repository for the current supplier code. The grid reloads on tab click or
 * focus, after the incident dialog closes, and when the view model reports a supplier change. The
 * PRM methods share the init flag, the grid, the item list, the last loaded code and the set of
 * shown avisos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Styles;

namespace SolvaDor.Modules.Proveedores.Views;

public partial class ProveedoresWindow : Window
{
    /// <summary>
    /// Genera un albarán desde los pedidos seleccionados en la pestaña de pedidos.
    ///
    /// - Si hay un pedido marcado, AceptarPedidoWindow actuará en "forzar" y el usuario podrá ajustar
    ///   las líneas pendientes de ese pedido antes de crear el albarán.
    /// - Si hay varios pedidos marcados, envía esos pedidos como orígenes multipedido y se genera un solo albarán.
    /// </summary>
    private async Task TraspasarPedidosSeleccionadosAAlbaranProveedorAsync()
    {
        // Without a ProveedoresViewModel or with nothing selected the method returns silently,
        // with no message.
        if (DataContext is not ProveedoresViewModel vm || vm.DocumentosProveedorSeleccionados.Count == 0)
            return;

        // Snapshot of the selection, so later changes to the view model's collection do not affect
        // the loops below.
        var pedidosSeleccionados = vm.DocumentosProveedorSeleccionados.ToList();

        try
        {
            // ---- UN SOLO PEDIDO: FORZAR LÍNEAS ----
            if (pedidosSeleccionados.Count == 1)
            {
                var resumen = pedidosSeleccionados[0];

                // A header is rebuilt from the summary row. A number that does not parse becomes
                // 0, a blank section becomes "0", and a missing date becomes an empty string;
                // otherwise the date is formatted dd/MM/yyyy.
                var pedido = new SolvaDor.Modules.Documentos.Models.DocumentoCabecera
                {
                    CodCliente = resumen.CodProveedor,
                    Numero = int.TryParse(resumen.Numero, out int numUnico) ? numUnico : 0,
                    Seccion = string.IsNullOrWhiteSpace(resumen.Seccion) ? "0" : resumen.Seccion,
                    NombreCliente = vm.NombreFiscal,
                    Fecha = resumen.Fecha?.ToString("dd/MM/yyyy") ?? ""
                };

                var lineasPendientes = vm.ObtenerLineasPedidoPendientes(pedido);

                // Stops before opening the dialog when the order has nothing left to serve.
                if (lineasPendientes.Count == 0)
                {
                    await MostrarAvisoProveedorAsync("Aviso", "Este pedido no tiene ninguna línea pendiente de servir.");
                    return;
                }

                var confirmarForzar = new AceptarPedidoWindow(
                    pedido.CodCliente,
                    vm.NombreFiscal,
                    pedido.Numero.ToString(),
                    pedido.Fecha,
                    pedido.Seccion,
                    "(se asignará al confirmar)",
                    lineasPendientes,
                    esProveedor: true);

                var lineasAlmacen = await confirmarForzar.ShowDialog<IReadOnlyList<SolvaDor.Modules.Documentos.ViewModels.AceptarPedidoLineaViewModel>>(this);

                // A null or empty result means the user cancelled or confirmed no lines, so no
                // albarán is created.
                if (lineasAlmacen is null || lineasAlmacen.Count == 0)
                    return;

                // Each confirmed row becomes a DocumentoLinea whose Cantidad is the amount the
                // user chose to serve.
                int numAlbaranForzado = vm.CrearAlbaranDesdePedidoUnico(
                    pedido,
                    lineasAlmacen.Select(ConvertirLineaConCantidadProveedor).ToList());

                await MostrarAvisoProveedorAsync("Albarán generado", $"Se ha generado el albarán: {numAlbaranForzado}");
                return;
            }

            // ---- VARIOS PEDIDOS: MULTIPEDIDO ----
            var pedidosConLineas = new List<(SolvaDor.Modules.Documentos.Models.DocumentoCabecera pedido, List<SolvaDor.Modules.Documentos.Models.DocumentoLinea> lineas)>();
            // The per-order number, date and lines feed the multi-order constructor of
            // AceptarPedidoWindow, which lists the orders separately.
            var resumenPedidos = new List<(string Numero, string Fecha, IEnumerable<SolvaDor.Modules.Documentos.Models.DocumentoLinea> Lineas)>();
            // The supplier code shown in the dialog is taken from the first selected order.
            var codigo = pedidosSeleccionados[0].CodProveedor;

            foreach (var resumen in pedidosSeleccionados)
            {
                var pedido = new SolvaDor.Modules.Documentos.Models.DocumentoCabecera
                {
                    CodCliente = resumen.CodProveedor,
                    Numero = int.TryParse(resumen.Numero, out int numMulti) ? numMulti : 0,
                    Seccion = string.IsNullOrWhiteSpace(resumen.Seccion) ? "0" : resumen.Seccion,
                    NombreCliente = vm.NombreFiscal,
                    Fecha = resumen.Fecha?.ToString("dd/MM/yyyy") ?? ""
                };

                var lineas = vm.ObtenerLineasPedidoPendientes(pedido);

                // Orders with no pending lines are dropped here, so they never reach the dialog or
                // the albarán.
                if (lineas.Count == 0)
                    continue;

                pedidosConLineas.Add((pedido, lineas));
                resumenPedidos.Add((pedido.Numero.ToString(), pedido.Fecha, lineas));
            }

            if (pedidosConLineas.Count == 0)
            {
                await MostrarAvisoProveedorAsync("Aviso", "Ninguno de los pedidos marcados tiene líneas pendientes de servir.");
                return;
            }

            var confirmarMulti = new AceptarPedidoWindow(
                codigo,
                vm.NombreFiscal,
                pedidosConLineas[0].pedido.Seccion,
                "(se asignará al confirmar)",
                resumenPedidos,
                esProveedor: true);

            var lineasMultiConfirmadas = await confirmarMulti.ShowDialog<IReadOnlyList<SolvaDor.Modules.Documentos.ViewModels.AceptarPedidoLineaViewModel>>(this);

            if (lineasMultiConfirmadas is null || lineasMultiConfirmadas.Count == 0)
                return;

            // Confirmed rows are grouped by the order number they came from, as a string.
            var lineasPorPedido = lineasMultiConfirmadas
                .ToLookup(l => l.NumPedidoOrigen);

            var pedidosMulticonfirmados = new List<(SolvaDor.Modules.Documentos.Models.DocumentoCabecera pedido, List<SolvaDor.Modules.Documentos.Models.DocumentoLinea> lineas)>();

            foreach (var item in pedidosConLineas)
            {
                var pedido = item.pedido;

                // The lookup key is the header number as text, so order 1203 picks up the rows
                // whose NumPedidoOrigen is "1203". A key with no rows yields an empty sequence,
                // not an error.
                var lineasPedido = lineasPorPedido[pedido.Numero.ToString()]
                    .Select(l => ConvertirLineaConCantidadProveedor(l))
                    .ToList();

                // Orders whose rows were all removed in the dialog are left out of the albarán.
                if (lineasPedido.Count > 0)
                    pedidosMulticonfirmados.Add((pedido, lineasPedido));
            }

            // Nothing is created if no order kept at least one confirmed row.
            if (pedidosMulticonfirmados.Count == 0)
                return;

            int numAlbaran = vm.CrearAlbaranDesdeVariosPedidos(pedidosMulticonfirmados);

            // The message mentions merging only when more than one order went into the albarán.
            await MostrarAvisoProveedorAsync(
                "Albarán generado",
                pedidosMulticonfirmados.Count == 1
                    ? $"Se ha generado el albarán: {numAlbaran}"
                    : $"Se ha generado el albarán: {numAlbaran}, fusionando {pedidosMulticonfirmados.Count} pedidos.");
        }
        catch (Exception ex)
        {
            // Any exception in either path, including one thrown while creating the albarán, ends
            // as a warning showing its message.
            await MostrarAvisoProveedorAsync("Aviso", "No se ha podido generar el albarán: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies every field of the original order line except two: Cantidad takes the confirmed
    /// AServir and NumPedido takes the origin order number.
    /// </summary>
    private static SolvaDor.Modules.Documentos.Models.DocumentoLinea ConvertirLineaConCantidadProveedor(AceptarPedidoLineaViewModel l)
    {
        var linea = l.LineaOriginal;

        return new SolvaDor.Modules.Documentos.Models.DocumentoLinea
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
            Total = linea.Total,
            PrecioCosteMedio = linea.PrecioCosteMedio,
            CodEstado = linea.CodEstado,
            CodTalla = linea.CodTalla,
            CodColor = linea.CodColor
        };
    }

    /// <summary>
    /// Idempotent while the grid is still attached. If the grid was built but has since lost its
    /// parent, the flag is cleared and the tab is rebuilt.
    /// </summary>
    public void InicializarPrmRuntime()
    {
        if (_prmRuntimeInitialized)
        {
            if (_prmGrid is null || _prmGrid.Parent is null)
                _prmRuntimeInitialized = false;
            else
                return;
        }

        // The tab cannot be built until a TabControl is in the visual tree. The call is then
        // re-posted at Loaded priority and retried until building succeeds.
        if (!ConstruirTabPrmRuntime())
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_prmRuntimeInitialized)
                    InicializarPrmRuntime();
            }, DispatcherPriority.Loaded);
            return;
        }

        _prmRuntimeInitialized = true;
        // Subscribes to supplier changes only once the tab exists, so the handler always has a
        // grid to reload.
        SuscribirCambiosProveedorPrm();
    }

    private bool ConstruirTabPrmRuntime()
    {
        // Returns false while the window's visual tree holds no TabControl, which triggers the
        // retry in InicializarPrmRuntime.
        var tabs = this.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
        if (tabs is null)
            return false;

        const string header = "PRM";

        // Reuses any tab whose header matches "PRM" or "CRM" and retitles it "PRM".
        var tab = BuscarTabPrmPorCabecera(tabs, "PRM", "CRM");
        if (tab is null)
        {
            tab = new TabItem { Header = ErpTabTitleStyle.Header(header) };
            // Items cannot be edited while ItemsSource is set. In that case the bound list is
            // copied, extended with the new tab and assigned back.
            if (tabs.ItemsSource is null)
                tabs.Items.Add(tab);
            else
            {
                var original = tabs.ItemsSource.OfType<object>().ToList();
                original.Add(tab);
                tabs.ItemsSource = original;
            }
        }
        else
        {
            tab.Header = ErpTabTitleStyle.Header(header);
        }

        var panel = new DockPanel { Margin = new Thickness(8) };

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The first argument is icon path geometry for the button, not text.
        var nuevoButton = IconosDeCodigo.Boton("M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h6v-2H6V4h7v5h5v1.1l2-2V8l-6-6m6.1 8.9-1.2 1.2 2 2 1.2-1.2a.5.5 0 0 0 0-.7l-1.3-1.3a.5.5 0 0 0-.7 0M14 17.1V19h1.9l5.6-5.6-1.9-1.9L14 17.1Z", "Nueva incidencia", "Nueva incidencia PRM");
        nuevoButton.Click += (_, _) => AbrirPrmWindow(true);

        var mantButton = IconosDeCodigo.Boton("M3 5h12v2H3V5m0 4h12v2H3V9m0 4h7v2H3v-2m0 4h7v2H3v-2m16.4-2.1.9-.7a.3.3 0 0 0 .1-.4l-.9-1.5a.3.3 0 0 0-.4-.1l-1.1.4a3.3 3.3 0 0 0-.8-.5l-.2-1.1a.3.3 0 0 0-.3-.3h-1.7a.3.3 0 0 0-.3.3l-.2 1.1a3.3 3.3 0 0 0-.8.5l-1.1-.4a.3.3 0 0 0-.4.1l-.9 1.5a.3.3 0 0 0 .1.4l.9.7a3.4 3.4 0 0 0 0 1l-.9.7a.3.3 0 0 0-.1.4l.9 1.5a.3.3 0 0 0 .4.1l1.1-.4c.2.2.5.4.8.5l.2 1.1a.3.3 0 0 0 .3.3h1.7a.3.3 0 0 0 .3-.3l.2-1.1c.3-.1.6-.3.8-.5l1.1.4a.3.3 0 0 0 .4-.1l.9-1.5a.3.3 0 0 0-.1-.4l-.9-.7a3.4 3.4 0 0 0 0-1m-3.6 2.1a1.6 1.6 0 1 1 0-3.2 1.6 1.6 0 0 1 0 3.2Z", "Mantenimiento", "Mantenimiento PRM");
        mantButton.Click += (_, _) => AbrirPrmWindow(false);

        buttonsPanel.Children.Add(nuevoButton);
        buttonsPanel.Children.Add(mantButton);
        DockPanel.SetDock(buttonsPanel, Dock.Top);
        panel.Children.Add(buttonsPanel);

        // The grid is bound to the shared _prmItems collection. Reloads change that collection in
        // place and never replace the grid's source.
        _prmGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _prmItems,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 360
        };

        _prmGrid.Columns.Add(PrmCol("C.Proveedor", nameof(CrmIncidencia.CodCliente), 110));
        _prmGrid.Columns.Add(PrmCol("Tip", nameof(CrmIncidencia.Tipo), 45));
        _prmGrid.Columns.Add(PrmCol("Crea", nameof(CrmIncidencia.Crea), 90));
        _prmGrid.Columns.Add(PrmCol("Fecha", nameof(CrmIncidencia.Fecha), 100));
        _prmGrid.Columns.Add(PrmCol("Hora", nameof(CrmIncidencia.Hora), 80));
        _prmGrid.Columns.Add(PrmCol("Duración", nameof(CrmIncidencia.Duracion), 80));
        _prmGrid.Columns.Add(PrmCol("Est", nameof(CrmIncidencia.Estado), 50));
        _prmGrid.Columns.Add(PrmCol("Asunto", nameof(CrmIncidencia.Asunto), 320));
        _prmGrid.DoubleTapped += (_, _) => AbrirPrmWindow(false);

        panel.Children.Add(_prmGrid);

        ((ContentControl)tab).Content = panel;
        // Removes the other PRM or CRM tabs so only the one just filled remains.
        EliminarTabsPrmDuplicadas(tabs, tab);
        ErpTabTitleStyle.ApplyTo(tabs);

        // Reloads on pointer press, on focus and once right away. Background priority lets pending
        // layout and input finish first.
        tab.PointerPressed += (_, _) => Dispatcher.UIThread.Post(CargarPrmRuntime, DispatcherPriority.Background);
        tab.GotFocus += (_, _) => Dispatcher.UIThread.Post(CargarPrmRuntime, DispatcherPriority.Background);
        Dispatcher.UIThread.Post(CargarPrmRuntime, DispatcherPriority.Background);

        return true;
    }

    private void CargarPrmRuntime()
    {
        // The supplier code is read from the first of these DataContext properties that yields a
        // value.
        var codigoProveedor = GetStringFromDataContextPrm("CodigoProveedor", "CodProveedor", "Proveedor", "Codigo");
        // With no code the previous rows stay in the grid unchanged.
        if (string.IsNullOrWhiteSpace(codigoProveedor))
            return;

        _prmItems.Clear();
        foreach (var inc in _prmRepository.ObtenerIncidenciasCliente(codigoProveedor))
            _prmItems.Add(inc);

        // Remembers the loaded code so the PropertyChanged handler can skip reloads for the same
        // supplier.
        _ultimoCodigoProveedorPrm = codigoProveedor;
        MostrarAvisosPrm(codigoProveedor);
    }

    private void AbrirPrmWindow(bool nuevo)
    {
        var codigoProveedor = GetStringFromDataContextPrm("CodigoProveedor", "CodProveedor", "Proveedor", "Codigo");
        var nombreProveedor = GetStringFromDataContextPrm("NombreProveedor", "Nombre", "RazonSocial", "NombreFiscal");
        var usuarioActual = DetectarUsuarioActualPrm();
        var win = new CrmIncidenciasWindow(codigoProveedor, nombreProveedor, usuarioActual) { Title = "PRM proveedor" };
        // ContinueWith may run off the UI thread, so the reload is posted back to the dispatcher
        // once the dialog closes.
        _ = win.ShowDialog<bool?>(this).ContinueWith(_ => Dispatcher.UIThread.Post(CargarPrmRuntime));
    }

    private void MostrarAvisosPrm(string codProveedor)
    {
        var usuario = DetectarUsuarioActualPrm();
        foreach (var aviso in _prmRepository.ObtenerAvisosActivos(codProveedor, usuario))
        {
            // The key joins code, user, date, time and subject, for example
            // "P01|usr1|20240105|10:30|Call". An aviso is shown only when Add accepts this key as
            // new, so it does not pop up again on later reloads of this window.
            var clave = $"{codProveedor}|{usuario}|{aviso.Fecha?.ToString("yyyyMMdd") ?? string.Empty}|{aviso.Hora}|{aviso.Asunto}";
            if (!_avisosMostradosPrm.Add(clave))
                continue;

            // Each aviso opens its own modal window, posted at Background priority so the grid
            // reload finishes first.
            Dispatcher.UIThread.Post(async () =>
            {
                var dialog = new Window
                {
                    Title = "Aviso PRM",
                    Width = 460,
                    Height = 180,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new TextBlock
                    {
                        Text = aviso.Asunto,
                        Margin = new Thickness(20),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 16
                    }
                };
                await dialog.ShowDialog(this);
            }, DispatcherPriority.Background);
        }
    }
    private void SuscribirCambiosProveedorPrm()
    {
        // The handler is detached from the previous view model first, so repeated initialisation
        // never leaves two subscriptions. The subscription then follows whatever DataContext is
        // present at call time.
        if (_prmVmSuscrito is not null)
            _prmVmSuscrito.PropertyChanged -= ProveedoresPrm_PropertyChanged;

        _prmVmSuscrito = DataContext as INotifyPropertyChanged;
        if (_prmVmSuscrito is not null)
            _prmVmSuscrito.PropertyChanged += ProveedoresPrm_PropertyChanged;
    }

    private void ProveedoresPrm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var prop = e.PropertyName ?? string.Empty;
        // A null or empty property name, which signals that every property may have changed,
        // passes through. So do the four supplier-related names, compared case-insensitively; any
        // other property is ignored.
        if (!string.IsNullOrWhiteSpace(prop) &&
            !prop.Equals("CodigoProveedor", StringComparison.OrdinalIgnoreCase) &&
            !prop.Equals("CodProveedor", StringComparison.OrdinalIgnoreCase) &&
            !prop.Equals("ProveedorActual", StringComparison.OrdinalIgnoreCase) &&
            !prop.Equals("RegistroActual", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            var codigo = GetStringFromDataContextPrm("CodigoProveedor", "CodProveedor", "Proveedor", "Codigo");
            // Reloads only when the code actually differs from the last one loaded, ignoring case.
            if (!string.Equals(codigo, _ultimoCodigoProveedorPrm, StringComparison.OrdinalIgnoreCase))
                CargarPrmRuntime();
        }, DispatcherPriority.Background);
    }

    private static void EliminarTabsPrmDuplicadas(TabControl tabs, TabItem tabValida)
    {
        // Only tabs held directly in Items are removed; a bound ItemsSource is left untouched.
        if (tabs.ItemsSource is not null)
            return;

        // ToList takes a copy of the matches before removal, so Items is not modified while it is
        // being enumerated.
        foreach (var tab in tabs.Items.OfType<TabItem>().Where(t => !ReferenceEquals(t, tabValida) && TextosCoincidenPrm(t.Header, "PRM", "CRM")).ToList())
            tabs.Items.Remove(tab);
    }

    private static TabItem? BuscarTabPrmPorCabecera(TabControl tabs, params string[] textos)
    {
        // Search order is Items, then ItemsSource, then any TabItem in the visual tree, and the
        // first header match wins.
        foreach (var item in tabs.Items)
            if (item is TabItem tab && TextosCoincidenPrm(tab.Header, textos))
                return tab;

        if (tabs.ItemsSource is not null)
            foreach (var item in tabs.ItemsSource)
                if (item is TabItem tab && TextosCoincidenPrm(tab.Header, textos))
                    return tab;

        foreach (var tab in tabs.GetVisualDescendants().OfType<TabItem>())
            if (TextosCoincidenPrm(tab.Header, textos))
                return tab;

        return null;
    }

    private static bool TextosCoincidenPrm(object? header, params string[] textos)
    {
        var valor = ObtenerTextoHeaderPrm(header);
        // Blank search texts are ignored. A header matches when its trimmed text equals a search
        // text or merely contains it, so "Incidencias CRM" matches "CRM".
        return textos.Any(t => !string.IsNullOrWhiteSpace(t) &&
            (string.Equals(valor.Trim(), t.Trim(), StringComparison.OrdinalIgnoreCase) ||
             valor.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }
}
