/*
 * Code-behind for the supplier window. It opens the shared address, bank account and contact
 * dialogs for the current supplier, opens or creates supplier documents from the documents grid,
 * and runs document transformations, payment, fixed-asset and non-deductible VAT actions. Most
 * handlers read the ProveedoresViewModel from DataContext and return quietly when it is absent,
 * or, for the dialogs, when the supplier code is blank. Transformations share a confirm, run and
 * report path, with one overload for synchronous actions and one for asynchronous ones, and errors
 * are shown as a notice instead of escaping the handler. Payment, fixed-asset and VAT actions, and
 * closing a new document's editor, reload the supplier's documents through
 * CargarDocumentosProveedor.
 */
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Modules.Clientes.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Proveedores.Views;

public partial class ProveedoresWindow : Window
{
    private async void AbrirDireccionEnvio_Click(object? sender, RoutedEventArgs e)
    {
        // A supplier with a blank code has nothing to attach addresses to, so the dialog is not
        // opened.
        if (DataContext is not ProveedoresViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoProveedor))
            return;

        // Runs before the dialog is built so that the address list it loads can already contain
        // the address derived from the commercial data.
        vm.AsegurarDireccion1DesdeDatosComerciales();
        // Unlike the full address list, this call passes the shipping address code, true, and the
        // view model's AsignarDireccionEnvio as a callback. The other call passes CodDireccion,
        // false and no callback.
        var ventana = new DireccionesClienteWindow(
            vm.CodigoProveedor,
            vm.NombreProveedor,
            vm.CodDireccionEnvio,
            true,
            vm.AsignarDireccionEnvio,
            "Proveedor")
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "Direcciones del proveedor"
        };

        await ventana.ShowDialog(this);
    }

    private async void AbrirDirecciones_Click(object? sender, RoutedEventArgs e)
    {
        await AbrirVentanaDireccionesCompleta();
    }

    private async Task AbrirVentanaDireccionesCompleta()
    {
        if (DataContext is not ProveedoresViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoProveedor))
            return;

        vm.AsegurarDireccion1DesdeDatosComerciales();
        // Same dialog as the shipping-address button, but started from the main address code and
        // given no callback. Nothing chosen here is written back to the view model.
        var ventana = new DireccionesClienteWindow(
            vm.CodigoProveedor,
            vm.NombreProveedor,
            vm.CodDireccion,
            false,
            null,
            "Proveedor")
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "Direcciones del proveedor"
        };

        await ventana.ShowDialog(this);
    }

    private async void AbrirCuentasBancarias_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoProveedor))
            return;

        // The callback copies the chosen account's code, BIC, IBAN and signature date into the
        // view model in a single step, so all four fields come from the same account.
        var ventana = new CuentasBancariasClienteWindow(
            vm.CodigoProveedor,
            vm.NombreProveedor,
            cuenta =>
            {
                vm.CodCuentaBancaria = cuenta.CodCuenta;
                vm.Bic = cuenta.BIC;
                vm.Iban = cuenta.IBAN;
                vm.FechaFirma = cuenta.FechaFirma;
            })
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        await ventana.ShowDialog(this);
    }

    private async void AbrirContactos_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoProveedor))
            return;

        var ventana = new ContactosClienteWindow(
            vm.CodigoProveedor,
            vm.NombreProveedor)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "Contactos del proveedor"
        };

        await ventana.ShowDialog(this);
    }

    private void DocumentosProveedorGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts only when the grid has a selected summary row. A double tap on an empty area does
        // nothing.
        if (DataContext is not ProveedoresViewModel vm ||
            vm.DocumentoProveedorSeleccionado is not { } documento)
            return;

        AbrirDocumentoProveedor(documento);
        // Marks the routed event as handled once a document has been opened, so it does not bubble
        // further up the tree.
        e.Handled = true;
    }

    private void AbrirDocumentoProveedor(SolvaDor.Modules.Proveedores.Models.ProveedorDocumentoResumen documento)
    {
        // Every field is trimmed and null becomes empty. A row without a type or a number cannot
        // identify a document, so the method stops there.
        var tipo = NormalizarTipoDocumentoProveedor(documento.Tipo);
        var numero = documento.Numero?.Trim() ?? string.Empty;
        var seccion = documento.Seccion?.Trim() ?? string.Empty;
        var codProveedor = documento.CodProveedor?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(tipo) || string.IsNullOrWhiteSpace(numero))
            return;

        var config = CrearConfigDocumentoProveedor(tipo);
        var ventana = new DocumentoWindow(config, codProveedor)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // The document is loaded once before the window is shown.
        if (ventana.DataContext is DocumentoViewModel vmDocumento)
            vmDocumento.CargarDocumentoDeCliente(tipo, seccion, numero, codProveedor);

        ventana.Show();
        // It is loaded again after Show, posted at Background priority. That priority makes the
        // second load run only after the dispatcher has handled the higher-priority work queued
        // while the window opened.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ventana.DataContext is DocumentoViewModel vmActualizado)
                vmActualizado.CargarDocumentoDeCliente(tipo, seccion, numero, codProveedor);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private static string NormalizarTipoDocumentoProveedor(string? tipo)
    {
        // Accents are dropped only from the letter a. For example, " Albarán " becomes "Albaran".
        // Any type outside the four known ones is returned trimmed but otherwise unchanged.
        var limpio = (tipo ?? string.Empty).Trim().Replace("á", "a").Replace("Á", "A");
        return limpio switch
        {
            "Presupuesto" => "Presupuesto",
            "Pedido" => "Pedido",
            "Albaran" => "Albaran",
            "Factura" => "Factura",
            _ => limpio
        };
    }

    /// <summary>
    /// Maps the normalised type to its supplier document configuration. An unrecognised type such
    /// as "Abono" falls back to the order configuration.
    /// </summary>
    private static DocumentoConfig CrearConfigDocumentoProveedor(string tipo) => tipo switch
    {
        "Presupuesto" => DocumentoConfig.PresupuestoProveedor,
        "Pedido" => DocumentoConfig.PedidoProveedor,
        "Albaran" => DocumentoConfig.AlbaranProveedor,
        "Factura" => DocumentoConfig.FacturaProveedor,
        _ => DocumentoConfig.PedidoProveedor
    };

    private void DocumentosProveedorGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm || sender is not DataGrid grid)
            return;

        // Sends the grid's whole current selection as a fresh list on every change, not just the
        // rows that were added or removed.
        vm.ActualizarSeleccionMultipleDocumentosProveedor(
            grid.SelectedItems.Cast<SolvaDor.Modules.Proveedores.Models.ProveedorDocumentoResumen>().ToList());
    }

    private async void NuevoDocumentoProveedor_Click(object? sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the DocumentoConfig of the document kind to create. An item
        // without one is ignored.
        if (sender is not MenuItem { Tag: DocumentoConfig config })
            return;

        await AbrirNuevoDocumentoDeProveedor(config);
    }

    private async Task AbrirNuevoDocumentoDeProveedor(DocumentoConfig config)
    {
        if (DataContext is not ProveedoresViewModel vmOrigen)
            return;

        var codProveedor = vmOrigen.CodigoProveedor;
        // The fiscal name is used here, not NombreProveedor. The carrier is fixed at "0" and the
        // date defaults to the session's working date.
        var nombreProveedor = vmOrigen.NombreFiscal;
        var transportista = "0";
        var fecha = AppSession.FechaTrabajo;

        // Both callbacks build a new repository on each call. The number-availability check also
        // receives the supplier code, so freeness is checked against this supplier.
        var ventanaNuevo = new NuevoDocumentoWindow(
            config.TituloVentana,
            codProveedor,
            nombreProveedor,
            transportista,
            fecha,
            seccion => new AccessDocumentoRepository().ObtenerSiguienteNumeroDocumento(config, seccion),
            (seccion, numero) => new AccessDocumentoRepository().EstaLibreElNumero(config, seccion, numero, codProveedor));

        // A null result means the dialog was closed without confirming, so no editor is opened.
        var solicitud = await ventanaNuevo.ShowDialog<NuevoDocumentoClienteRequest?>(this);
        if (solicitud is null)
            return;

        var ventanaEditor = new DocumentoWindow(config, codProveedor);
        if (ventanaEditor.DataContext is DocumentoViewModel vmEditor)
        {
            // The dialog's client-named fields are mapped onto the party-neutral request. The date
            // is formatted as two-digit day, two-digit month and four-digit year.
            vmEditor.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest
            {
                CodTercero = solicitud.CodCliente,
                NombreTercero = solicitud.NombreCliente,
                Seccion = solicitud.Seccion,
                NumeroDocumento = solicitud.Numero,
                Fecha = solicitud.Fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture)
            });
        }

        // Captures the supplier code read before the dialogs opened, so closing the editor
        // refreshes that supplier's document list. The editor is shown non-modally.
        ventanaEditor.Closed += (_, _) => vmOrigen.CargarDocumentosProveedor(codProveedor);
        ventanaEditor.Show();
    }

    private async void TraspasarPedidosSeleccionadosAAlbaran_Click(object? sender, RoutedEventArgs e)
    {
        await TraspasarPedidosSeleccionadosAAlbaranProveedorAsync();
    }

    private async void PasarAPedido_Click(object? sender, RoutedEventArgs e)
    {
        // The wording follows the selection count. See DocumentosProveedorSeleccionadosPlural.
        var mensaje = "¿Pasar a pedido " + DocumentosProveedorSeleccionadosPlural() + "?";
        await EjecutarTransformacionDocumentosProveedorAsync("Pasar a pedido", mensaje,
            () => ((ProveedoresViewModel)DataContext!).TraspasarPresupuestosSeleccionadosAPedido());
    }

    private async void Facturar_Click(object? sender, RoutedEventArgs e)
    {
        // With more than one selected delivery note, the confirmation adds a line warning that
        // they will be merged into one invoice.
        var mensaje = "¿Facturar " + DocumentosProveedorSeleccionadosPlural() + "?" +
            (DataContext is ProveedoresViewModel vm && vm.DocumentosProveedorSeleccionados.Count > 1
                ? "\n\nSe fusionarán en una única factura."
                : "");
        await EjecutarTransformacionDocumentosProveedorAsync("Facturar albarán", mensaje,
            () =>
            {
                var vmLocal = (ProveedoresViewModel)DataContext!;
                // The reviewer is attached right before invoicing. This lets the receipts service
                // pause and show the due-dates review dialog, owned by this window, while it
                // computes receipts.
                vmLocal.GeneracionRecibosService.RevisorVencimientosAsync = (num, recs) =>
                    MostrarRevisionVencimientosProveedorAsync(num, recs);
                return vmLocal.FacturarAlbaranesSeleccionadosAsync();
            });
    }

    private async void DeshacerFactura_Click(object? sender, RoutedEventArgs e)
    {
        await EjecutarTransformacionDocumentosProveedorAsync("Deshacer factura",
            "¿Deshacer la factura seleccionada? Esta acción no se puede deshacer.",
            () => ((ProveedoresViewModel)DataContext!).DeshacerFacturaSeleccionada());
    }

    private async void Pagar_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm) return;
        // An empty list means every marked invoice is already fully paid. Only a notice is shown
        // and the payments window is not opened.
        var facturas = vm.FacturasParaContabilizarPago();
        if (facturas.Count == 0)
        {
            await MostrarAvisoProveedorAsync("Contabilizar Pago",
                "Las facturas marcadas ya están pagadas del todo.");
            return;
        }

        // Opens the payments window modally with the pending invoices and false as its last
        // argument. The reload below waits for it to close.
        var ventana = new SolvaDor.Modules.Cartera.Views.EfectosWindow(
            vm.CodigoProveedor, vm.NombreProveedor, facturas, false)
        {
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner
        };
        await ventana.ShowDialog(this);
        // Refrescar el estado de cobro/pago de la ficha.
        vm.CargarDocumentosProveedor(vm.CodigoProveedor);
    }

    private async void EsInmovilizado_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm) return;
        string titulo = LanguageService.T("Inmovilizado.Factura.Titulo",
            "Pasar la factura a inmovilizado");
        try
        {
            // A null selection means there is no suitable invoice marked, and the handler exits
            // without a message.
            var facturaSel = vm.LaFacturaParaInmovilizado();
            if (facturaSel == null) return;

            var repo = new Contabilidad.Repositories.AccessInmovilizadoRepository();
            // Checks that the company can record fixed-asset invoices before the invoice is read
            // or any change is attempted.
            if (!repo.TieneSitioParaLasFacturasDeInmovilizado())
            {
                await MostrarAvisoProveedorAsync(titulo,
                    "Esta empresa todavía no tiene dónde apuntarlo: pasa «Actualizar» (Permisos > Empresas).");
                return;
            }

            var factura = repo.LeerFacturaDeProveedor(
                facturaSel.CodProveedor, facturaSel.Numero, facturaSel.Seccion);

            // An empty reason means the invoice may be converted. Any other text is shown as-is
            // and the operation stops.
            string motivo = Contabilidad.Repositories.AccessInmovilizadoRepository
                .PorQueNoSePuedePasar(factura);
            if (motivo.Length > 0)
            {
                await MostrarAvisoProveedorAsync(titulo, motivo);
                return;
            }

            var ventana = new Contabilidad.Views.FacturaAInmovilizadoWindow(repo, factura);
            // The dialog returns the code of the fixed-asset record it created, or null when
            // cancelled, in which case nothing is reported or reloaded.
            string? codigo = await ventana.ShowDialog<string?>(this);
            if (codigo == null) return;

            await MostrarAvisoProveedorAsync(titulo,
                $"Hecho. El asiento nº {factura.Asiento} va ahora a la cuenta del bien y a la 523, " +
                $"y se ha creado la ficha de inmovilizado {codigo}. Sus recibos se pagan por cartera, " +
                "como siempre, contra la 523.");

            vm.CargarDocumentosProveedor(vm.CodigoProveedor);
        }
        catch (Exception ex)
        {
            // Any failure in the lookup, the checks or the dialog is shown under the same title
            // instead of escaping the async void handler.
            await MostrarAvisoProveedorAsync(titulo, ex.Message);
        }
    }

    private async void IvaNoDeducible_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm) return;
        string titulo = LanguageService.T("IvaNoDeducible.Titulo", "IVA deducible / no deducible");
        try
        {
            var facturaSel = vm.LaFacturaParaInmovilizado();   // factura marcada (aquí vale cualquier factura)
            if (facturaSel == null) return;

            var repo = new Contabilidad.Repositories.AccessIvaNoDeducibleRepository();
            if (!repo.TieneSitio())
            {
                await MostrarAvisoProveedorAsync(titulo,
                    LanguageService.T("IvaNoDeducible.SinSitio",
                        "Esta empresa todavía no tiene dónde apuntarlo: pasa «Actualizar» (Permisos > Empresas)."));
                return;
            }

            // The invoice is read through the fixed-asset repository even though the change itself
            // is applied by the VAT repository.
            var factura = new Contabilidad.Repositories.AccessInmovilizadoRepository().LeerFacturaDeProveedor(
                facturaSel.CodProveedor, facturaSel.Numero, facturaSel.Seccion);

            // As with fixed assets, a non-empty reason blocks the change and is shown to the user.
            string motivo = Contabilidad.Repositories.AccessIvaNoDeducibleRepository.PorQueNoSePuedeCambiar(factura);
            if (motivo.Length > 0)
            {
                await MostrarAvisoProveedorAsync(titulo, motivo);
                return;
            }

            // Sentido del cambio: si ahora NO se deduce, pasa a deducir; si ahora se deduce, pasa a no deducir.
            bool ahoraNoDeduce = ReglasIvaNoDeducible.NoDeduce(factura.IvaNoDeducible);
            string pregunta = ahoraNoDeduce
                ? string.Format(LanguageService.T("IvaNoDeducible.PreguntaDeducir",
                    "La factura {0} tiene ahora el IVA NO deducible ({1:N2} € metidos en el gasto o en el bien).\n\n" +
                    "¿Volver a DEDUCIRLO? Su asiento nº {2} lleva otra vez el IVA a la 472 y el 303 lo contará en el deducible."),
                    factura.NOrden, ReglasIvaNoDeducible.ElIvaNoDeducido(factura.IvaNoDeducible), factura.Asiento)
                : string.Format(LanguageService.T("IvaNoDeducible.PreguntaNoDeducir",
                    "La factura {0} deduce ahora su IVA.\n\n" +
                    "¿Dejar de deducirlo? Su asiento nº {1} lleva el IVA de la 472 a la cuenta del gasto o del bien, " +
                    "y el 303 ya no lo contará en el deducible. La factura conserva su base, su % y su cuota."),
                    factura.NOrden, factura.Asiento);

            // Nothing is changed unless the user confirms the direction described in the question.
            if (!await ConfirmarOperacionDocumentoProveedorAsync(titulo, pregunta))
                return;

            // Applies the toggle in the direction chosen by ahoraNoDeduce and returns the VAT
            // amount moved, which is then shown in the result message.
            decimal meIvaProrrata = repo.Cambiar(factura, ahoraNoDeduce);
            string hecho = ahoraNoDeduce
                ? string.Format(LanguageService.T("IvaNoDeducible.HechoDeducir",
                    "Hecho. Se vuelven a deducir {0:N2} € de IVA (asiento nº {1})."), meIvaProrrata, factura.Asiento)
                : string.Format(LanguageService.T("IvaNoDeducible.HechoNoDeducir",
                    "Hecho. {0:N2} € de IVA ya no se deducen: están en el gasto o en el bien (asiento nº {1})."),
                    meIvaProrrata, factura.Asiento);

            await MostrarAvisoProveedorAsync(titulo, hecho);
            vm.CargarDocumentosProveedor(vm.CodigoProveedor);   // refresca el puntito
        }
        catch (Exception ex)
        {
            // Errors from reading, checking or applying the change end up in a notice with the
            // dialog's title.
            await MostrarAvisoProveedorAsync(titulo, ex.Message);
        }
    }

    private async void RetrocederAPresupuesto_Click(object? sender, RoutedEventArgs e)
    {
        // The message and title assume a single selected order.
        await EjecutarTransformacionDocumentosProveedorAsync("Retroceder a presupuesto",
            "¿Retroceder el pedido seleccionado a presupuesto?",
            () => ((ProveedoresViewModel)DataContext!).RetrocederPedidoAPresupuesto());
    }

    private async void RetrocederAPedido_Click(object? sender, RoutedEventArgs e)
    {
        await EjecutarTransformacionDocumentosProveedorAsync("Retroceder a pedido",
            "¿Retroceder el albarán seleccionado a pedido?",
            () => ((ProveedoresViewModel)DataContext!).RetrocederAlbaranAPedido());
    }

    private string DocumentosProveedorSeleccionadosPlural()
    {
        // Returns the plural phrase only for two or more documents. For example, 3 gives "los 3
        // documentos seleccionados", while 0 or 1 gives the singular phrase.
        int n = (DataContext as ProveedoresViewModel)?.DocumentosProveedorSeleccionados.Count ?? 0;
        return n > 1 ? $"los {n} documentos seleccionados" : "el documento seleccionado";
    }

    private async Task EjecutarTransformacionDocumentosProveedorAsync(string titulo, string mensajeConfirmacion, Func<string> accion)
    {
        // This check is what makes the DataContext casts inside the callers' lambdas hold when the
        // action runs.
        if (DataContext is not ProveedoresViewModel)
            return;

        if (!await ConfirmarOperacionDocumentoProveedorAsync(titulo, mensajeConfirmacion))
            return;

        try
        {
            // The action's returned text is shown as the result, under the operation's own title.
            var resultado = accion();
            await MostrarAvisoProveedorAsync(titulo, resultado);
        }
        catch (Exception ex)
        {
            // Failures are reported under a generic title, with the exception message appended.
            await MostrarAvisoProveedorAsync("Aviso", "No se ha podido completar la operación: " + ex.Message);
        }
    }

    // Sobrecarga para acciones asíncronas: la facturación puede mostrar
    // la revisión de vencimientos (VencimientosManualesWindow) durante el cálculo de recibos.
    private async Task EjecutarTransformacionDocumentosProveedorAsync(string titulo, string mensajeConfirmacion,
        Func<Task<string>> accion)
    {
        if (DataContext is not ProveedoresViewModel)
            return;

        if (!await ConfirmarOperacionDocumentoProveedorAsync(titulo, mensajeConfirmacion))
            return;

        try
        {
            // The await keeps exceptions thrown while the action runs asynchronously inside this
            // try block, so they reach the same notice path as synchronous failures.
            var resultado = await accion();
            await MostrarAvisoProveedorAsync(titulo, resultado);
        }
        catch (Exception ex)
        {
            await MostrarAvisoProveedorAsync("Aviso", "No se ha podido completar la operación: " + ex.Message);
        }
    }

    private async Task<List<SolvaDor.Modules.Cartera.Models.ReciboDocumento>?> MostrarRevisionVencimientosProveedorAsync(
        string numFactura, List<SolvaDor.Modules.Cartera.Models.ReciboDocumento> recibos)
    {
        // Shows the review dialog modally and ignores its boolean result. The caller receives
        // whatever RecibosResultado holds after the dialog closes, which may be null.
        var ventana = new SolvaDor.Modules.Cartera.Views.VencimientosManualesWindow(numFactura, recibos);
        await ventana.ShowDialog<bool>(this);
        return ventana.RecibosResultado;
    }

    private async Task<bool> ConfirmarOperacionDocumentoProveedorAsync(string titulo, string mensaje)
    {
        // Delegates to the document window's shared confirmation helper, with this window as the
        // owner.
        return await SolvaDor.Modules.Documentos.Views.DocumentoWindow.MostrarConfirmacionDocumentoSeleccionadoAsync(this, titulo, mensaje);
    }
}
