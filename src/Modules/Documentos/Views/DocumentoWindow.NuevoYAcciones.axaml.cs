/*
 * Handles the document window's toolbar and action buttons: creating a new document, turning a
 * presupuesto into a pedido and a pedido into an albarán, printing, choosing addresses, and the
 * TPV actions of charging and issuing replacement invoices for tickets. Actions that create a
 * document first call NoSePuedeCrearAsync, then ask for confirmation, then call the view model. On
 * success they open the generated document in a new window and close this one; on failure they
 * show the view model's ArticuloAviso. While the view model generates an albarán or charges a
 * sale, the shared flag _laAccionEnCursoPoneSuPropioAviso is set, so that notice goes through this
 * window's own message box. The print and exit buttons of the RegistroBar are wired once, guarded
 * by their own flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

public partial class DocumentoWindow
{
    /// <summary>
    /// Looks up the bar's "new record" button. It first tries public properties of the RegistroBar
    /// with each candidate name, in list order, by reflection, and returns the first one that holds
    /// a Button. Failing that, it searches the bar's visual tree for a button whose name, content
    /// text or tooltip contains "Nuevo", ignoring case. If none matches it takes the first button,
    /// and it returns null when the bar has no buttons in its visual tree yet.
    /// </summary>
    private static Button? ResolverBotonNuevoRegistro(RegistroBar barra)
    {
        foreach (string nombre in new[] { "NuevoRegistroButton", "NuevoButton", "AgregarRegistroButton", "AgregarButton", "AnadirRegistroButton", "AñadirRegistroButton" })
        {
            // A missing property gives null from GetProperty, and the ?. chain then skips it; a
            // property that holds null or something other than a Button is skipped too.
            if (barra.GetType().GetProperty(nombre)?.GetValue(barra) is Button propiedad)
            {
                return propiedad;
            }
        }

        // The list is built once because it is searched twice: once for a "Nuevo" match and once
        // for the fallback to the first button.
        List<Button> botones = barra.GetVisualDescendants().OfType<Button>().ToList();
        // For example, a button with no Name but with Content "Nuevo registro" matches on its
        // content, and the tooltip is only checked after name and content fail.
        return botones.FirstOrDefault(b => (b.Name ?? string.Empty).Contains("Nuevo", StringComparison.OrdinalIgnoreCase)
            || (b.Content?.ToString() ?? string.Empty).Contains("Nuevo", StringComparison.OrdinalIgnoreCase)
            || (ToolTip.GetTip(b)?.ToString() ?? string.Empty).Contains("Nuevo", StringComparison.OrdinalIgnoreCase))
            ?? botones.FirstOrDefault();
    }

    private async void NuevoDocumento_Click(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled stops it from bubbling further up the tree once this window
        // has dealt with it.
        e.Handled = true;

        // El cliente del que se pregunta: el cliente de la ventana (Clientes → ventas),
        // o el del documento si no hay ventana de por medio y puede cambiarse.
        if (DataContext is not DocumentoViewModel vm) return;
        // The window's client takes priority; the document's own client is used only when the
        // window has none.
        string miCliente = vm.ClienteDeLaVentana ?? vm.CodCliente;
        // The name is passed only when the chosen code is the document's client, compared ignoring
        // case ("C001" and "c001" count as equal); otherwise the dialog gets an empty name rather
        // than another client's name.
        string miNombre = string.Equals(miCliente, vm.CodCliente, StringComparison.OrdinalIgnoreCase) ? vm.NombreCliente : string.Empty;

        NuevoDocumentoDialog dialogo = new(vm.Config, miCliente, miNombre);
        // A null result means the dialog was cancelled, and nothing is prepared.
        NuevoDocumentoRequest? solicitud = await dialogo.ShowDialog<NuevoDocumentoRequest?>(this);
        if (solicitud is null) return;

        // The check uses the third party chosen in the dialog, not miCliente, because the dialog
        // returns its own CodTercero.
        if (await NoSePuedeCrearAsync(vm.Config, solicitud.CodTercero))
        {
            return;
        }

        vm.PrepararNuevoDocumentoDesdeSolicitud(solicitud);
    }

    /// <summary>
    /// Comprueba si el documento se puede crear; si no, avisa del motivo.
    /// </summary>
    private async Task<bool> NoSePuedeCrearAsync(DocumentoConfig config, string? codCliente)
    {
        // PorQueNoSePuedeCrear returns null when creation is allowed and the reason text
        // otherwise. The method's result is inverted (true means blocked), so callers return as
        // soon as it is true.
        string? aviso = AccessDocumentoRepository.PorQueNoSePuedeCrear(config, codCliente);
        if (aviso is null)
        {
            return false;
        }

        // The title comes from the localisation key, with the Spanish text as the fallback.
        await MostrarMensajeDocumentoAsync(SolvaDor.Shared.I18n.LanguageService.T("Clientes.Bloqueo.Titulo", "No se puede crear el documento"), aviso);
        return true;
    }

    /// <summary>
    /// Ventana del documento que <b>nace de ésta al traspasarlo</b>.
    /// </summary>
    public DocumentoWindow? VentanaDelTraspaso { get; private set; }

    /// <summary>
    /// Abre el documento generado en una ventana nueva y cierra ésta.
    /// </summary>
    private void AbrirElNuevoYCerrarEste(DocumentoConfig config, string numero, string seccion, string tercero, string aviso, string colorAviso, object? resultado = null)
    {
        // The new window is created for the same third party, and its view model loads the
        // generated document from the header table of the target config, not the current one.
        DocumentoWindow nueva = new(config, tercero);
        if (nueva.DataContext is DocumentoViewModel generada)
        {
            generada.CargarDocumentoDeCliente(config.TablaCabecera, seccion, numero, tercero);
            // The outcome notice from the conversion is copied across, so the new window shows it
            // with its colour.
            generada.ArticuloAviso = aviso;
            generada.ArticuloAvisoColor = colorAviso;
        }

        // Set before Close so that code reacting to this window closing can already reach the new
        // window.
        VentanaDelTraspaso = nueva;
        nueva.Show();
        // When this window was opened as a dialog, resultado becomes the value its ShowDialog
        // caller receives; the pedido conversion passes the new number and the albarán path passes
        // null.
        Close(resultado);
    }

    private void ConectarBotonImprimirDocumento()
    {
        // The flag is only set once the bar has been found, so a call made before the bar exists
        // in the visual tree can be repeated later and still connect.
        if (_imprimirLegacyHooked)
        {
            return;
        }

        // Only the first RegistroBar in this window's visual tree is wired.
        RegistroBar? barra = this.GetVisualDescendants().OfType<RegistroBar>().FirstOrDefault();
        if (barra is null)
        {
            return;
        }

        _imprimirLegacyHooked = true;
        // Removing before adding keeps exactly one subscription of this handler on the button.
        barra.ImprimirButton.Click -= ImprimirLegacyAlbCliDiv_Click;
        barra.ImprimirButton.Click += ImprimirLegacyAlbCliDiv_Click;
    }

    private void ConectarBotonSalirDocumento()
    {
        if (_salirDocumentoHooked)
        {
            return;
        }

        RegistroBar? barra = this.GetVisualDescendants().OfType<RegistroBar>().FirstOrDefault();
        if (barra is null)
        {
            return;
        }

        // Same pattern as the print button: set the flag only after the bar is found, and
        // unsubscribe before subscribing to avoid a double handler.
        _salirDocumentoHooked = true;
        barra.SalirRegistroButton.Click -= SalirDocumento_Click;
        barra.SalirRegistroButton.Click += SalirDocumento_Click;
    }

    private void SalirDocumento_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Closes without a result, so a ShowDialog caller receives the default value.
        Close();
    }

    private async void ImprimirLegacyAlbCliDiv_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm)
        {
            await DocumentoImpresionLegacyService.MostrarMensajeAsync(this, "Impresión", "No hay DocumentoViewModel asociado a la ventana.");
            return;
        }

        // Values are trimmed and null becomes empty text, so the print service always receives
        // non-null strings.
        string numeroFormateado = vm.NumeroDocumento?.Trim() ?? string.Empty;
        string seccion = vm.Seccion?.Trim() ?? string.Empty;
        string codigoTercero = vm.CodCliente?.Trim() ?? string.Empty;

        // El TPV solo tiene ticket cuando ya se ha cobrado y se ha facturado: imprimir toca el
        // mismo ticket que el cobro. Antes de cobrar no hay ticket que sacar — se explica.
        if (vm.EsTpv)
        {
            string numeroFactura = vm.NumFactura?.Trim() ?? string.Empty;
            // "0" counts as no invoice number, the same as blank.
            if (string.IsNullOrWhiteSpace(numeroFactura) || numeroFactura == "0")
            {
                await DocumentoImpresionLegacyService.MostrarMensajeAsync(
                    this,
                    LanguageService.T("Tpv.Aviso.Titulo", "TPV"),
                    LanguageService.T("Tpv.Imprimir.SinFacturar",
                        "Esta venta todavía no está cobrada, así que no hay ticket que imprimir. Pulsa «Cobrar y facturar» y el ticket sale con su número y su QR."));
                return;
            }

            // TPV sales print by invoice number, not document number, using the fixed "Ticket
            // Cliente" print type.
            await DocumentoImpresionLegacyService.ImprimirDocumentoAsync(this, "Ticket Cliente", numeroFactura, seccion, codigoTercero);
            return;
        }

        string tipoDocumentoVisual = ResolverTipoDocumentoVisual(vm);
        await DocumentoImpresionLegacyService.ImprimirDocumentoAsync(this, tipoDocumentoVisual, numeroFormateado, seccion, codigoTercero);
    }

    /// <summary>
    /// Builds the print type name from what the window shows. It joins the window title, the view
    /// model's titles and labels and the enum name into one text, lowercases it, strips acute
    /// accents, and searches for keywords. For example, a header table starting with "Com" and a
    /// title containing "Albarán" gives "albaran", which matches "albar" and returns "Albaran
    /// Proveedor".
    /// </summary>
    private string ResolverTipoDocumentoVisual(DocumentoViewModel vm)
    {
        string textoVisual = string.Join(" ", new[]
        {
            Title ?? string.Empty,
            vm.TituloVentana ?? string.Empty,
            vm.EtiquetaNumero ?? string.Empty,
            vm.TextoTipoDocumento ?? string.Empty,
            vm.Config.TipoDocumento.ToString()
        });

        if (vm.EsTpv)
        {
            return "Ticket Cliente";
        }

        // ToLowerInvariant runs first, so uppercase accented vowels such as "Á" are already
        // lowercase when the replacements run.
        string texto = textoVisual.ToLowerInvariant()
            .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");

        // A document counts as a purchase if its header table name starts with "Com" (ignoring
        // case) or its text mentions "proveedor".
        bool esCompra = (vm.Config.TablaCabecera ?? string.Empty).StartsWith("Com", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("proveedor");

        string esCliente = esCompra ? "Proveedor" : "Cliente";

        // Checks run in this order and the first hit wins: a text mentioning both "albarán" and
        // "pedido" gives an albarán.
        if (texto.Contains("albar")) return $"Albaran {esCliente}";
        if (texto.Contains("pedido")) return $"Pedido {esCliente}";
        if (texto.Contains("factura")) return $"Factura {esCliente}";
        if (texto.Contains("presupuesto")) return $"Presupuesto {esCliente}";

        // When no keyword matches, the enum name is returned unchanged.
        return vm.Config.TipoDocumento.ToString();
    }

    private async void AbrirDireccionComercial_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        // The dialog receives the shipping-address list and the current commercial address code,
        // which it can use to preselect a row.
        DireccionesDocumentoWindow dialog = new(vm.DireccionesEnvio, vm.CodDireccion);
        DireccionDocumento? seleccion = await dialog.ShowDialog<DireccionDocumento?>(this);

        // A chosen address is applied only while the document is in edit mode; a cancelled dialog
        // or a read-only document changes nothing.
        if (seleccion is not null && vm.IsEnEdicion)
        {
            vm.SeleccionarDireccionComercial(seleccion);
        }
    }

    private async void AbrirDireccionEnvio_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        // Same flow as the commercial address, but it preselects and applies the shipping address
        // code.
        DireccionesDocumentoWindow dialog = new(vm.DireccionesEnvio, vm.CodDireccionEnvio);
        DireccionDocumento? seleccion = await dialog.ShowDialog<DireccionDocumento?>(this);

        if (seleccion is not null && vm.IsEnEdicion)
        {
            vm.SeleccionarDireccionEnvio(seleccion);
        }
    }

    private async void PasarPresupuestoAPedido_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        // The target config follows the window's supplier context, so creation is checked against
        // the pedido type that will actually be created.
        DocumentoConfig configPedido = vm.ContextoEsProveedor ? DocumentoConfig.PedidoProveedor : DocumentoConfig.PedidoCliente;
        if (await NoSePuedeCrearAsync(configPedido, vm.CodCliente))
        {
            return;
        }

        // This number is only shown in the confirmation; a value of 0 or less is shown as
        // "pendiente de calcular". The pedido's real number is the one the conversion returns.
        int siguiente = vm.ObtenerSiguienteNumeroPedidoParaPresupuestoActual();
        string textoNuevoPedido = siguiente > 0 ? siguiente.ToString() : "pendiente de calcular";

        bool confirmado = await ConfirmarOperacionDocumentoAsync(
            "Pasar presupuesto a pedido",
            $"¿Seguro que quieres convertir el presupuesto {vm.NumeroDocumento} del cliente {vm.CodCliente} en pedido?\n\nNuevo Nº Pedido: {textoNuevoPedido}\n\nSe marcará como Pedido, se cambiará la numeración y se actualizará la previsión de ventas.");
        if (!confirmado)
        {
            return;
        }

        // La conversión refresca la lista y deja la ventana en otro presupuesto: el pedido nuevo
        // es del cliente y la sección del presupuesto convertido.
        string seccion = vm.Seccion, tercero = vm.CodCliente;
        // A value greater than 0 is the new pedido number; anything else means the conversion
        // failed and ArticuloAviso holds the reason.
        int numeroPedido = vm.ConvertirPresupuestoActualAPedido();

        if (numeroPedido > 0)
        {
            // The section and client captured before the conversion are passed on, and the pedido
            // number also becomes this window's close result.
            AbrirElNuevoYCerrarEste(configPedido, numeroPedido.ToString(CultureInfo.InvariantCulture), seccion, tercero, vm.ArticuloAviso, vm.ArticuloAvisoColor, numeroPedido);
            return;
        }

        await MostrarMensajeDocumentoAsync("Pasar presupuesto a pedido", vm.ArticuloAviso);
    }

    private async void AceptarPedido_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        DocumentoConfig configAlbaran = vm.ContextoEsProveedor ? DocumentoConfig.AlbaranProveedor : DocumentoConfig.AlbaranCliente;
        if (await NoSePuedeCrearAsync(configAlbaran, vm.CodCliente))
        {
            return;
        }

        int siguiente = vm.ObtenerSiguienteNumeroAlbaranParaPedidoActual();
        // As with the pedido, the number shown is informative; the albarán's real number comes
        // from ConfirmarAceptacionPedido.
        string textoNuevoAlbaran = siguiente > 0 ? siguiente.ToString() : "pendiente de calcular";

        bool confirmado = await ConfirmarOperacionDocumentoAsync(
            "Pasar pedido a albarán",
            $"¿Seguro que quieres pasar el pedido {vm.NumeroDocumento} del cliente {vm.CodCliente} a albarán?\n\nNuevo Nº Albarán: {textoNuevoAlbaran}\n\nDespués podrás indicar las cantidades a servir para permitir entregas parciales.");
        if (!confirmado)
        {
            return;
        }

        // The dialog receives the pedido's lines and the expected albarán number, and returns the
        // confirmed lines with the quantities to serve, or null if cancelled.
        AceptarPedidoWindow dialogoAceptar = new(vm.CodCliente, vm.NombreCliente, vm.NumeroDocumento, vm.Fecha, vm.Seccion, textoNuevoAlbaran, vm.Lineas, vm.ContextoEsProveedor);
        IReadOnlyList<AceptarPedidoLineaViewModel>? lineasConfirmadas = await dialogoAceptar.ShowDialog<IReadOnlyList<AceptarPedidoLineaViewModel>?>(this);

        if (lineasConfirmadas is null)
        {
            return;
        }

        // Mientras el albarán se genera, sus avisos van por nuestro propio cuadro
        // de "Aviso de albarán" y no por el que muestra el ViewModel.
        _laAccionEnCursoPoneSuPropioAviso = true;
        int numeroAlbaran;

        // The finally block clears the flag even if ConfirmarAceptacionPedido throws, so it is
        // never left set after this action.
        try
        {
            numeroAlbaran = vm.ConfirmarAceptacionPedido(lineasConfirmadas);
        }
        finally
        {
            _laAccionEnCursoPoneSuPropioAviso = false;
        }

        if (numeroAlbaran > 0)
        {
            // El albarán sustituye al pedido: este se cierra.
            AbrirElNuevoYCerrarEste(configAlbaran, numeroAlbaran.ToString(CultureInfo.InvariantCulture), vm.Seccion, vm.CodCliente, vm.ArticuloAviso, vm.ArticuloAvisoColor);
            return;
        }

        await MostrarMensajeDocumentoAsync("Aviso de albarán", vm.ArticuloAviso);
    }

    private async void FacturarTicket_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        // The replacement invoice copies the ticket's official number and total. Its issue date is
        // vm.Fecha parsed with the current culture, falling back to today when parsing fails, and
        // its type code is "F2".
        SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.TicketParaSustituir parametros = new()
        {
            NumSerieFactura = vm.NumeroOficialCrudo,
            FechaExpedicion = DateTime.TryParse(vm.Fecha, out DateTime fecha) ? fecha.Date : DateTime.Today,
            TipoFactura = "F2",
            ImporteTotal = vm.TotalDocumentoConImpuestos
        };

        FacturarTicketWindow ventana = new(parametros, vm.Seccion);
        await ventana.ShowDialog(this);

        // An empty NumeroOficialCreado means no invoice was issued, for example because the window
        // was closed without issuing one.
        if (ventana.NumeroOficialCreado.Length == 0)
        {
            return;
        }

        // More than one ticket uses the plural text with {1} replaced by the count; for example, 3
        // gives "sustituye a 3 tickets". A single ticket uses the singular text. {0} is filled in
        // for both below.
        string texto = ventana.TicketsCanjeados > 1
            ? LanguageService.T("Tpv.Sustitutiva.HechaTextoVarios",
                "Se ha emitido la factura {0}, que sustituye a {1} tickets.\n\nLos tickets no se han anulado y siguen siendo válidos: quedan marcados como sustituidos y ya no se pueden volver a canjear. No se ha cobrado ni contabilizado nada otra vez — el dinero entró con cada ticket.")
                .Replace("{1}", ventana.TicketsCanjeados.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal)
            : LanguageService.T("Tpv.Sustitutiva.HechaTexto",
                "Se ha emitido la factura {0}, que sustituye a este ticket.\n\nEl ticket no se ha anulado y sigue siendo válido: queda marcado como sustituido y ya no se puede volver a canjear. No se ha cobrado ni contabilizado nada otra vez — el dinero entró con el ticket.");

        await MostrarMensajeDocumentoAsync(
            LanguageService.T("Tpv.Sustitutiva.Hecha", "Factura emitida"),
            texto.Replace("{0}", ventana.NumeroOficialCreado, StringComparison.Ordinal));
    }

    private async void CanjearTicketsDesdeTpv_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        // Created with only the section, so the window starts without a preselected ticket.
        FacturarTicketWindow ventana = new(vm.Seccion);
        await ventana.ShowDialog(this);

        if (ventana.NumeroOficialCreado.Length == 0)
        {
            return;
        }

        // Always uses the plural text, even when a single ticket was redeemed.
        await MostrarMensajeDocumentoAsync(
            LanguageService.T("Tpv.Sustitutiva.Hecha", "Factura emitida"),
            LanguageService.T("Tpv.Sustitutiva.HechaTextoVarios",
                "Se ha emitido la factura {0}, que sustituye a {1} tickets.\n\nLos tickets no se han anulado y siguen siendo válidos: quedan marcados como sustituidos y ya no se pueden volver a canjear. No se ha cobrado ni contabilizado nada otra vez — el dinero entró con cada ticket.")
                .Replace("{1}", ventana.TicketsCanjeados.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal)
                .Replace("{0}", ventana.NumeroOficialCreado, StringComparison.Ordinal));
    }

    private async void CobrarTpv_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not DocumentoViewModel vm)
        {
            return;
        }

        // Se cobra lo que se ve: si se estaba corrigiendo un renglón, se confirma
        // antes de sacar la ventana de cobro, no se abandona a medias.
        if (vm.IsEnEdicion)
        {
            // If the document is still in edit mode after running the accept command, the edit was
            // rejected; ArticuloAviso holds the reason and nothing is charged.
            vm.AceptarEdicionCommand.Execute(null);
            if (vm.IsEnEdicion)
            {
                await MostrarMensajeDocumentoAsync(LanguageService.T("Tpv.Aviso.Titulo", "TPV"), vm.ArticuloAviso);
                return;
            }
        }

        // La comprobación corre en segundo plano para que el TPV no parezca congelado.
        List<string> problemas = await Task.Run(() => vm.ProblemasParaCobrarTpv());

        // Each problem is shown with a bullet and separated from the next by a blank line; nothing
        // has been charged or invoiced at this point.
        if (problemas.Count > 0)
        {
            await MostrarMensajeDocumentoAsync(
                LanguageService.T("Tpv.Aviso.NoSePuedeCobrar", "Esta venta no se puede facturar"),
                LanguageService.T("Tpv.Aviso.NoSePuedeCobrarTexto", "No se ha cobrado nada y no se ha creado ninguna factura. Arregla esto y vuelve a pulsar:")
                + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine + Environment.NewLine, problemas.Select(x => "• " + x)));
            return;
        }

        // Las dos cuentas configuradas se pasan a la ventana de cobro.
        var (cuentaCobro, cuentaPago) = DocumentoViewModel.CuentasTpvConfiguradas;
        // The payment window receives the total including taxes and both configured accounts.
        CobroTpvWindow ventanaCobro = new(vm.TotalDocumentoConImpuestos, cuentaCobro, cuentaPago);
        CobroTpvWindow.ResultadoCobroTpv? cobro = await ventanaCobro.ShowDialog<CobroTpvWindow.ResultadoCobroTpv?>(this);

        // Null means the payment was cancelled, and the sale is left as it was.
        if (cobro is null)
        {
            return;
        }

        // Antes de grabar, se revisan los vencimientos de la factura que se va a generar.
        vm.GeneracionRecibosService.RevisorVencimientosAsync = (numFactura, recibos) => MostrarRevisionVencimientosAsync(numFactura, recibos);

        // Same flag pattern as the albarán path, cleared in finally even if the await throws.
        _laAccionEnCursoPoneSuPropioAviso = true;
        int numeroFactura;

        try
        {
            // Only the account code chosen in the payment window is passed on; a result greater
            // than 0 is the new invoice number.
            numeroFactura = await vm.CobrarYFacturarTpvAsync(cobro.CodCuenta);
        }
        finally
        {
            _laAccionEnCursoPoneSuPropioAviso = false;
        }

        if (numeroFactura > 0)
        {
            await SacarTicketYAvisarAsync(vm, cobro, numeroFactura);
        }
        else
        {
            // On failure, the document number replaces {0}, and the view model's notice is
            // appended after a blank line.
            await MostrarMensajeDocumentoAsync(
                LanguageService.T("Tpv.Aviso.NoFacturada", "La venta NO se ha facturado"),
                LanguageService.T("Tpv.Aviso.NoFacturadaTexto", "La venta sigue guardada como albarán de TPV número {0}, sin facturar. Arregla lo que dice el aviso y vuelve a pulsar «Cobrar y facturar» sobre esta misma venta.").Replace("{0}", vm.NumeroDocumento)
                + Environment.NewLine + Environment.NewLine
                + vm.ArticuloAviso);
        }
    }

    /// <summary>
    /// Runs after a successful charge. It builds the payment summary, prepares the ticket viewer,
    /// tries to print directly, reports everything in one message and, if sending failed, then
    /// opens the viewer. The optional enviar delegate is handed unchanged to ImprimirDirecta.
    /// </summary>
    private async Task SacarTicketYAvisarAsync(DocumentoViewModel vm, CobroTpvWindow.ResultadoCobroTpv cobro, int numeroFactura, Func<string, string, SolvaDor.Modules.Impresos.Views.LegacyImpresoPreviewWindow.ResultadoImpresionDirecta?>? enviar = null)
    {
        // Cobrar en efectivo sin dar cambio: la entrega es opcional.
        string textoCambio = cobro.FormaEfectivo && cobro.Entregado > 0
            ? Environment.NewLine + LanguageService.T("Tpv.Cobro.Entregado", "Entrega") + ": " + cobro.Entregado.ToString("N2", CultureInfo.CurrentCulture) + "   " + LanguageService.T("Tpv.Cobro.Cambio", "Cambio") + ": " + cobro.Cambio.ToString("N2", CultureInfo.CurrentCulture)
            : string.Empty;

        // Cash with an amount handed over adds a change line; for example, Entregado 20 and Cambio
        // 4.5 show as "Entrega: 20.00   Cambio: 4.50", with separators from the current culture.
        // The payment line notes when no account was set, because the receipt then stays pending.
        string textoCobro = Environment.NewLine + (cobro.FormaEfectivo ? LanguageService.T("Tpv.Cobro.Efectivo", "Efectivo") : LanguageService.T("Tpv.Cobro.Tarjeta", "Tarjeta")) + " → " + (string.IsNullOrWhiteSpace(cobro.CodCuenta) ? LanguageService.T("Tpv.Aviso.SinCuenta", "SIN cuenta puesta, así que el recibo queda PENDIENTE (Tablas → Valores por defecto → Configuraciones)") : LanguageService.T("Tpv.Aviso.ConCuenta", "cuenta") + " " + cobro.CodCuenta);

        // El ticket se prepara ANTES de mostrar nada y se prueba su impresión ANTES de avisar:
        // así el aviso ya dice lo que ha pasado con el ticket.
        SolvaDor.Modules.Impresos.Views.LegacyImpresoPreviewWindow? ticket = null;
        // Any exception while preparing the viewer is treated as "no viewer", because the invoice
        // already exists and the message must still be shown.
        try
        {
            ticket = await DocumentoImpresionLegacyService.PrepararVisorAsync(this, "Ticket Cliente", numeroFactura.ToString(CultureInfo.InvariantCulture), vm.Seccion?.Trim() ?? string.Empty, vm.CodCliente?.Trim() ?? string.Empty);
        }
        catch (Exception)
        {
            ticket = null;
        }

        // Se describe lo que ha pasado con el ticket al enviarlo a la impresora.
        SolvaDor.Modules.Impresos.Views.LegacyImpresoPreviewWindow.ResultadoImpresionDirecta? envio = ticket?.ImprimirDirecta(enviar);

        // The cases are tested in order. Null means the viewer could not be prepared; Enviado
        // false reports the error and the viewer opens afterwards. The last two cases are reached
        // only when sending succeeded, and they differ only by whether a printer name came back.
        string resultado = envio switch
        {
            null => LanguageService.T("Tpv.Aviso.TicketNoSale", "La venta está cobrada y la factura {0} está hecha: esto solo es que no se ha podido abrir el ticket. Se saca cuando quieras con el botón de imprimir. Comprueba que en Tablas → Secciones → Impresos el «Ticket Cliente» apunta a ticket.txt.").Replace("{0}", numeroFactura.ToString(CultureInfo.InvariantCulture)),
            { Enviado: false } => LanguageService.T("Tpv.Aviso.TicketNoEnviado", "El ticket no ha salido por la impresora ({0}). Al cerrar este aviso se abre en pantalla para imprimirlo desde allí.").Replace("{0}", envio.Error),
            _ when string.IsNullOrWhiteSpace(envio.Impresora) => LanguageService.T("Tpv.Aviso.TicketEnviadoPredeterminada", "Ticket enviado a la impresora predeterminada."),
            _ => LanguageService.T("Tpv.Aviso.TicketEnviado", "Ticket enviado a la impresora {0}.").Replace("{0}", envio.Impresora)
        };

        // The data notice from the viewer and the view model's notice are appended only when they
        // are not blank, each after a blank line.
        await MostrarMensajeDocumentoAsync(
            LanguageService.T("Tpv.Aviso.Cobrado", "Venta cobrada"),
            LanguageService.T("Tpv.Aviso.CobradoTexto", "Factura") + ": " + numeroFactura.ToString()
            + textoCobro + textoCambio
            + Environment.NewLine + Environment.NewLine
            + resultado
            + (string.IsNullOrWhiteSpace(ticket?.AvisoDeDatos) ? string.Empty : Environment.NewLine + Environment.NewLine + ticket.AvisoDeDatos)
            + (string.IsNullOrWhiteSpace(vm.ArticuloAviso) ? string.Empty : Environment.NewLine + Environment.NewLine + vm.ArticuloAviso));

        // Si no ha salido, el ticket se abre en pantalla para imprimirlo desde allí:
        // así nunca se queda un vale cobrado sin papel y sin saberlo.
        if (ticket is not null && envio is { Enviado: false })
        {
            // Shown as a dialog only after the message has been closed, and only when the viewer
            // exists and sending failed.
            await ticket.ShowDialog(this);
        }
    }
}
