/*
 * Code-behind for the customers window. The constructor wires the record bar, the print button,
 * grid-layout saving, the customer-code shortcut and keyboard record selection. The Opened handler
 * applies translations, subscribes to the view model, queues CRM, prices and grid setup on the
 * dispatcher, and hooks the document buttons. Every document action reads the ClientesViewModel
 * from DataContext and returns quietly when DataContext is anything else. Confirm-then-run actions
 * go through EjecutarTransformacionDocumentosAsync, which asks first, shows the message the action
 * returns, and turns any exception into a warning. Boolean flags such as
 * _documentosClienteBotonesConectados stop hookup code from attaching handlers twice.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Crm;
using SolvaDor.Modules.Clientes.Dialogs;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using ClientesModels = SolvaDor.Modules.Clientes.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Presenters;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Styling;
using AvaloniaApp = Avalonia.Application;
using AvaloniaGrid = Avalonia.Controls.Grid;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow : Window
{
    /// <summary>
    /// Set once ConectarBotonesTransformarDocumentos has attached its handlers, so a later call
    /// returns at once instead of stacking duplicate Click handlers.
    /// </summary>
    private bool _documentosClienteBotonesConectados;
    private bool _altaYaEnfocada;
    private readonly ObservableCollection<ClientePrecioEspecial> _preciosClienteItems = new();
    private readonly SolvaDor.Modules.Clientes.Repositories.AccessClientePreciosRepository _preciosRepository = new();
    private DataGrid? _preciosGrid;
    private TextBlock? _preciosInfo;
    private bool? _preciosFiltroActual = false;
    private string _ultimoCodigoClientePrecios = string.Empty;
    private System.ComponentModel.INotifyPropertyChanged? _preciosVmSuscrito;
    private bool _crmTabsHookedDesdeWindow;
    private bool _preciosRuntimeInitialized;
    private bool _gridClientesTodosCamposAplicada;
    private SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel? _clientesVmNuevoUxSuscrito;

    private bool _crmRuntimeInitialized;
    private readonly ObservableCollection<CrmIncidencia> _crmItems = new();
    private readonly AccessCrmRepository _crmRepository = new();
    private DataGrid? _crmGrid;

    // CRM-PIPELINE: mini listado de oportunidades del cliente.
    private readonly ObservableCollection<OportunidadDelListado> _crmOportunidades = new();
    private readonly SolvaDor.Modules.Crm.Repositories.AccessCrmPipelineRepository _crmPipeline = new();
    private DataGrid? _crmRejillaOportunidades;
    private TextBlock? _crmResumen;
    private string _ultimoCodigoClienteCrm = string.Empty;
    private System.ComponentModel.INotifyPropertyChanged? _crmVmSuscrito;
    /// <summary>
    /// Compares entries ignoring case, so the same text differing only in case counts as a single
    /// entry.
    /// </summary>
    private readonly HashSet<string> _avisosMostradosCrm = new(StringComparer.OrdinalIgnoreCase);

    private bool _documentosRuntimeVisualFixInicializado;
    private bool _documentosRuntimeDefaultAplicado;
    private bool _documentosRuntimeTabsHooked;
    private int _documentosRuntimeLayoutPasses;
    private string? _documentosUltimoClienteRefrescado;
    private int _documentosRefreshVersion;
    private bool _nuevoClienteUxInicializado;
    private bool _nuevoClienteAutoNombreFiscal;
    private bool _sincronizandoNombreFiscal;
    private object? _nuevoClienteUxVmSuscrito;

    public ClientesWindow()
    {
        // Must run first: the named controls used below (BarraRegistro, CodigoClienteTextBox,
        // ClientesGrid, TabsPrincipal) are only created here.
        InitializeComponent();
        SolvaDor.Shared.Services.VentanasMaximizadas.AplicarSiProcede(this);
        // Setup that needs the shown window, such as dispatcher posts and FindControl lookups, is
        // deferred to ClientesWindow_Opened.
        Opened += ClientesWindow_Opened;
        SolvaDor.Modules.Seguridad.Services.PermisosDeLaFicha.Aplicar(this, SolvaDor.Modules.Seguridad.Models.CatalogoPermisos.FormularioClientes);
        BarraRegistro.LasDosCasillasFiltran();
        BarraRegistro.ConLaCasillaDeBaja(SolvaDor.Shared.I18n.LanguageService.T("Clientes.MostrarDeBaja", "Mostrar clientes de baja"));
        BarraRegistro.ConAspectoModerno(false);
        BarraRegistro.ImprimirButton.Click += async (_, _) =>
        {
            // Keys are case-insensitive; each value comes from the first matching property among
            // the listed candidate names on the DataContext.
            var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["CodCliente"] = GetStringFromDataContextCrm(new[] { "CodigoCliente", "CodCliente", "Cliente", "Codigo" }),
                ["Nombre"] = GetStringFromDataContextCrm(new[] { "Nombre", "NombreCliente", "RazonSocial", "NombreFiscal" })
            };
            await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Clientes", campos);
        };
        // Saves the customers grid column layout under a fixed key when the window closes.
        Closing += (_, _) => SolvaDor.Shared.Services.DataGridLayoutService.GuardarDiseno(ClientesGrid, "ClientesWindow.ClientesGrid");
        // The shortcut is expanded both on leaving the field and on Enter, so either way of
        // confirming the code triggers it.
        CodigoClienteTextBox.LostFocus += (_, _) => AplicarAtajoComaCodigoCliente();
        CodigoClienteTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                AplicarAtajoComaCodigoCliente();
            }
        };
        SolvaDor.Shared.Controls.TabuladorDeFicha.Enganchar(this, EnUnaPestanaDeFicha, new Control[] { CabeceraFicha, TabsPrincipal });
        // The last argument reports edit mode on each call. First() throws if no tab carries the
        // tag "PestanaDeSeleccion", so that tag must stay in the XAML.
        SolvaDor.Shared.Controls.ElegirRegistroConTeclado.Enganchar(
            this,
            BarraRegistro,
            TabsPrincipal,
            TabsPrincipal.Items.OfType<TabItem>().First(t => t.Tag as string == "PestanaDeSeleccion"),
            ClientesGrid,
            () => base.DataContext is SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm && vm.IsEnEdicion);
        CodDireccionEnvioTextBox.LostFocus += (_, _) =>
        {
            // The shipping address is resolved only while editing, so leaving the field while just
            // browsing changes nothing.
            if (base.DataContext is SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm && vm.IsEnEdicion)
            {
                vm.ResolverDireccionEnvio();
            }
        };
    }

    private bool EnUnaPestanaDeFicha()
    {
        // A missing tab or tag becomes "", which counts as a record tab. Only the selection tab
        // and the read-only tab are excluded.
        var tag = (TabsPrincipal.SelectedItem as TabItem)?.Tag as string ?? "";
        return tag != "PestanaDeSeleccion" && tag != "PestanaSoloConsulta";
    }

    private void AplicarAtajoComaCodigoCliente()
    {
        var expandido = SolvaDor.Modules.Tablas.Configuracion.CodigoContableAtajoHelper.ExpandirSiAplica(CodigoClienteTextBox.Text);
        // A null result means no expansion applies, and the typed text is left as it is.
        if (expandido is not null)
        {
            CodigoClienteTextBox.Text = expandido;
        }
    }

    private void ClientesWindow_Opened(object? sender, EventArgs e)
    {
        AplicarTraducciones();
        SuscribirViewModel();
        // These are posted rather than called so they run after Opened returns. In Avalonia,
        // Loaded outranks Background, so the CRM and prices setup run before the grid forcing.
        Dispatcher.UIThread.Post(ForzarGridClientesTodosCampos, DispatcherPriority.Background);
        Dispatcher.UIThread.Post(InicializarCrmRuntime, DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(InicializarPreciosRuntime, DispatcherPriority.Loaded);
        ConectarTabsCrmRuntime();
        ConectarBotonesOtrosDatos();
        ConectarBotonesTransformarDocumentos();
        ConectarBotonesRetrocederYNuevo();
    }

    /// <summary>
    /// Each handler is removed before it is added, so repeated calls leave exactly one handler per
    /// button. A missing button is skipped.
    /// </summary>
    private void ConectarBotonesOtrosDatos()
    {
        var btnCuentasBancarias = this.FindControl<Button>("BtnAbrirCuentasBancariasOtrosDatos");
        if (btnCuentasBancarias is not null)
        {
            btnCuentasBancarias.Click -= AbrirCuentasBancariasCliente_Click;
            btnCuentasBancarias.Click += AbrirCuentasBancariasCliente_Click;
        }
        var btnCarpetaDocumentos = this.FindControl<Button>("BtnCarpetaDocumentosOtrosDatos");
        if (btnCarpetaDocumentos is not null)
        {
            btnCarpetaDocumentos.Click -= AbrirCarpetaCliente_Click;
            btnCarpetaDocumentos.Click += AbrirCarpetaCliente_Click;
        }
    }
    // Cablea los botones de Mis Documentos Pendientes. Idempotente.
    private void ConectarBotonesTransformarDocumentos()
    {
        // Most handlers below are lambdas that cannot be detached later, so this flag is the only
        // thing preventing duplicate actions per click.
        if (_documentosClienteBotonesConectados)
        {
            return;
        }

        var documentosGrid = this.FindControl<DataGrid>("DocumentosClienteGrid");
        if (documentosGrid is not null)
        {
            // Passes the grid's multi-selection to the view model, which the transform actions and
            // DocumentosSeleccionadosPlural read.
            documentosGrid.SelectionChanged += DocumentosClienteGrid_SelectionChanged;
        }

        var btnTraspasarPedido = this.FindControl<Button>("BtnTraspasarPedido");
        if (btnTraspasarPedido is not null)
        {
            // The confirmation text is built at click time, so the count in the question matches
            // the current selection.
            btnTraspasarPedido.Click += async (_, _) => await EjecutarTransformacionDocumentosAsync(
                SolvaDor.Shared.I18n.LanguageService.T("Documentos.TraspasarPedido", "Traspasar Pedido"),
                string.Format(SolvaDor.Shared.I18n.LanguageService.T("Documentos.QuiereTraspasarDoc", "Quieres Traspasar {0}?"), DocumentosSeleccionadosPlural()),
                () => base.DataContext is SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm ? vm.TraspasarPresupuestosSeleccionadosAPedido() : string.Empty);
        }

        var btnTraspasarAlbaran = this.FindControl<Button>("BtnTraspasarAlbaran");
        if (btnTraspasarAlbaran is not null)
        {
            // Los pedidos se sirven en AceptarPedidoWindow, que pide las cantidades y avisa ella misma.
            btnTraspasarAlbaran.Click += async (_, _) => await TraspasarPedidosSeleccionadosAAlbaranAsync();
        }

        var btnFacturarAlbaranes = this.FindControl<Button>("BtnFacturarAlbaranes");
        if (btnFacturarAlbaranes is not null)
        {
            // The lambda is async, so this call resolves to the Func<Task<string>> overload, which
            // awaits the action.
            btnFacturarAlbaranes.Click += async (_, _) => await EjecutarTransformacionDocumentosAsync(
                SolvaDor.Shared.I18n.LanguageService.T("Documentos.FacturarAlbaranes", "Facturar Albaranes"),
                string.Format(SolvaDor.Shared.I18n.LanguageService.T("Documentos.QuiereFacturarDoc", "Quieres Facturar {0}?"), DocumentosSeleccionadosPlural()),
                async () =>
                {
                    var vm = base.DataContext as SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel;
                    if (vm is null) return string.Empty;
                    // This is the same view model as vm. If the confirmation window returns false,
                    // nothing is invoiced and an empty message is shown.
                    var confirmar = base.DataContext is ClientesViewModel cvm2
                        && await cvm2.ConfirmarEnVentanaAsync(new SolvaDor.Modules.Clientes.Dialogs.ConfirmarFacturaWindow(cvm2));
                    if (!confirmar) return string.Empty; // cancelado: no se factura
                    // With RevisarVencimientosAlFacturar on, receipt generation shows the due-date
                    // review for each invoice through this reviewer.
                    vm.GeneracionRecibosService.RevisorVencimientosAsync = async (numFactura, recibos) =>
                        await MostrarRevisionVencimientosAsync(numFactura, recibos);
                    // The reviewer set above has to be in place before invoicing, because receipt
                    // generation calls it during this step.
                    return await vm.FacturarAlbaranesSeleccionadosAsync();
                });
        }

        var btnDeshacerFactura = this.FindControl<Button>("BtnDeshacerFacturaDocs");
        if (btnDeshacerFactura is not null)
        {
            // Runs synchronously through the Func<string> overload after the fixed confirmation
            // question.
            btnDeshacerFactura.Click += async (_, _) => await EjecutarTransformacionDocumentosAsync(
                SolvaDor.Shared.I18n.LanguageService.T("Documentos.DeshacerFactura", "Deshacer Factura"),
                SolvaDor.Shared.I18n.LanguageService.T("Documentos.UnfacturarSeleccion", "¿Quieres Deshacer la factura de los albaranes seleccionados?"),
                () => base.DataContext is SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm ? vm.DeshacerFacturaSeleccionada() : string.Empty);
        }

        var btnContabilizarCobro = this.FindControl<Button>("BtnContabilizarCobro");
        if (btnContabilizarCobro is not null)
        {
            btnContabilizarCobro.Click += async (_, _) => await AbrirContabilizarCobroAsync();
        }


        var btnRectificarFactura = this.FindControl<Button>("BtnRectificarFacturaDocs");
        if (btnRectificarFactura is not null)
        {
            // Sacar Factura Rectificativa: usa la casilla MARCADA con "R"
            // (un único marcador; el azul solo sigue diciendo dónde estás).
            btnRectificarFactura.Click += async (_, _) => await RectificarFacturaSeleccionadaAsync();
        }

        var chkRevisarVencimientos = this.FindControl<CheckBox>("ChkRevisarVencimientosClientes");
        if (chkRevisarVencimientos is not null)
        {
            // The checkbox starts from the session setting and writes back on every change. An
            // indeterminate (null) state is stored as false.
            chkRevisarVencimientos.IsChecked = SolvaDor.Shared.Services.AppSession.RevisarVencimientosAlFacturar;
            chkRevisarVencimientos.IsCheckedChanged += (_, _) =>
                SolvaDor.Shared.Services.AppSession.RevisarVencimientosAlFacturar =
                    chkRevisarVencimientos.IsChecked == true;
        }

        // Set only at the end, after every button that was found has been wired.
        _documentosClienteBotonesConectados = true;
    }
    // Abre el asistente de Factura Rectificativa para la FACTURA MARCADA (R) en
    // Mis Documentos Pendientes de Facturar.
    private async Task RectificarFacturaSeleccionadaAsync()
    {
        if (base.DataContext is not SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm)
        {
            return;
        }
        // Null when no invoice is marked. The user is told to mark one and no service is created.
        var factura = vm.FacturaMarcadaParaRectificar;
        if (factura is null)
        {
            await MostrarAvisoAsync("Rectificar factura", "Marca UNA factura de la lista para rectificarla.");
            return;
        }

        var servicio = new SolvaDor.Modules.Documentos.Services.CreacionRectificativaService();
        Modules.Documentos.Models.FacturaRectificable cabecera;
        try
        {
            // A read failure shows the exception message and returns before the wizard opens.
            cabecera = servicio.Leer(factura.CodCliente, factura.Numero, factura.Seccion, false);
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync("Rectificar factura", ex.Message);
            return;
        }

        var ventana = new SolvaDor.Modules.Documentos.Views.RectificativaWindow(cabecera);
        // A null result means the wizard was cancelled.
        var solicitud = await ventana.ShowDialog<Modules.Documentos.Models.SolicitudRectificativa?>(this);
        if (solicitud is null)
        {
            return; // cancelada: no se ha creado nada
        }

        try
        {
            var resultado = await servicio.CrearAsync(solicitud);
            await MostrarAvisoAsync("Factura rectificativa creada", resultado.Mensaje);
            // The document list is reloaded only after a successful creation, so the new
            // rectifying invoice appears. On failure the list is left unchanged.
            vm.CargarDocumentosCliente(vm.CodigoCliente);
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync("Rectificar factura", "No se ha creado la rectificativa: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the object phrase for the confirmation questions. For example, 3 selected gives "los
    /// 3 documentos seleccionados", while 1, 0 or a missing view model gives the singular phrase.
    /// </summary>
    private string DocumentosSeleccionadosPlural()
    {
        var total = (base.DataContext as SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel)?.DocumentosClienteSeleccionados.Count ?? 0;
        return total > 1 ? $"los {total} documentos seleccionados" : "el documento seleccionado";
    }

    private void DocumentosClienteGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid || base.DataContext is not SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm)
        {
            return;
        }

        // OfType drops any selected item that is not a ClienteDocumentoResumen before the list
        // goes to the view model.
        var seleccionados = grid.SelectedItems
            .OfType<SolvaDor.Modules.Clientes.Models.ClienteDocumentoResumen>()
            .ToList();
        vm.ActualizarSeleccionMultipleDocumentos(seleccionados);
    }

    /// <summary>
    /// Overload for synchronous actions. It does nothing without a ClientesViewModel or when the
    /// user declines, and any exception from the action becomes a generic warning with its message
    /// appended.
    /// </summary>
    private async Task EjecutarTransformacionDocumentosAsync(string titulo, string mensajeConfirmacion, Func<string> accion)
    {
        if (base.DataContext is not SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel)
        {
            return;
        }

        if (!await ConfirmarOperacionDocumentoAsync(titulo, mensajeConfirmacion))
        {
            return;
        }

        try
        {
            // The action runs on the UI thread, and its returned string is shown as-is under the
            // given title, even when empty.
            var mensaje = accion();
            await MostrarAvisoAsync(titulo, mensaje);
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync("Aviso", "No se ha podido completar la operación: " + ex.Message);
        }
    }


    /// <summary>
    /// Same flow as the synchronous overload, but the action is awaited so it can open dialogs such
    /// as the invoice confirmation.
    /// </summary>
    private async Task EjecutarTransformacionDocumentosAsync(string titulo, string mensajeConfirmacion, Func<Task<string>> accion)
    {
        if (base.DataContext is not SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel)
        {
            return;
        }

        if (!await ConfirmarOperacionDocumentoAsync(titulo, mensajeConfirmacion))
        {
            return;
        }

        try
        {
            // Exceptions thrown after the first await are still caught here, because the whole
            // task is awaited inside the try.
            var mensaje = await accion();
            await MostrarAvisoAsync(titulo, mensaje);
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync("Aviso", "No se ha podido completar la operación: " + ex.Message);
        }
    }


    // Abre la ventana de revisión de vencimientos de la factura y devuelve
    // la propuesta final de recibos.
    private async Task<List<Modules.Cartera.Models.ReciboDocumento>> MostrarRevisionVencimientosAsync(
        string numFactura,
        List<Modules.Cartera.Models.ReciboDocumento> recibos)
    {
        // The dialog's bool result is ignored. The caller always gets RecibosResultado, whatever
        // the window left there when it closed.
        var ventana = new Modules.Cartera.Views.VencimientosManualesWindow(numFactura, recibos);
        await ventana.ShowDialog<bool>(this);
        return ventana.RecibosResultado;
    }

    // Contabilizar Cobro: abre la pantalla de cobros/efectos del cliente sobre
    // las facturas MARCADAS de "Mis Documentos" pendientes, en modo cobro.
    private async Task AbrirContabilizarCobroAsync()
    {
        if (base.DataContext is not SolvaDor.Modules.Clientes.ViewModels.ClientesViewModel vm)
        {
            return;
        }

        // An empty list means there is nothing left to collect on the marked invoices, so the
        // collections window is not opened.
        var facturasMarcadas = vm.FacturasParaContabilizarCobro();
        if (facturasMarcadas.Count == 0)
        {
            await MostrarAvisoAsync("Contabilizar Cobro",
                "Las facturas marcadas ya están cobradas del todo.");
            return;
        }

        // porCobrar: true opens the window in collection mode for this customer's marked invoices.
        var ventana = new Modules.Cartera.Views.EfectosWindow(
            vm.CodigoCliente, vm.NombreCliente, facturasMarcadas, porCobrar: true)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The dialog is awaited so the reload below runs only after it closes, picking up whatever
        // was collected.
        await ventana.ShowDialog(this);
        vm.CargarDocumentosCliente(vm.CodigoCliente); // refrescar lo ya cobrado
    }

}
