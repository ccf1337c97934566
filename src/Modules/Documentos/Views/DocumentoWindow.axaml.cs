using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Window del módulo de documentos (pedidos, albaranes, facturas...). No contiene nada
/// de documentos "a piñón": cabecera, almacén, líneas, pagos y totales los pone un
/// <see cref="DocumentoViewModel"/> según la configuración que se le pase.
/// </summary>
public partial class DocumentoWindow : Window
{
    private bool _imprimirLegacyHooked;
    private bool _salirDocumentoHooked;
    private bool _articuloLineaHooked;
    private bool _nuevoDocumentoHooked;
    private bool _eliminarDocumentoHooked;
    private bool _navegacionRapidaLineaHooked;
    private bool _autoScrollNuevaLineaEnCurso;
    private int _ultimaLineaAutoScroll;
    private DocumentoViewModel? _vmErroresConectado;
    private bool _mostrandoDialogoError;
    private bool _shiftPulsadoActualmente;
    private bool _enfocarArticuloAlAbrir;
    private bool _ventanaAbierta;
    private bool _laAccionEnCursoPoneSuPropioAviso;
    private Dictionary<Control, (Sitio Estrecho, Sitio Ancho)>? _sitiosDetalle;
    private bool _detalleAncho;
    private bool _repartoPendiente;
    private string _ultimoErrorMostrado = string.Empty;

    public DocumentoWindow()
    {
        InitializeComponent();
        InicializarEventos();
    }

    public DocumentoWindow(SolvaDor.Modules.Documentos.Models.DocumentoConfig config)
    {
        InitializeComponent();
        DataContext = new DocumentoViewModel(config);
        InicializarEventos();
    }

    /// <summary>Al abrirse, prepara un documento nuevo.</summary>
    public bool EmpezarConUnoNuevo { get; init; }

    /// <summary>
    /// El cliente con el que se crea el documento, que ya viene puesto.
    /// </summary>
    public DocumentoWindow(SolvaDor.Modules.Documentos.Models.DocumentoConfig config,
                           string codClienteInicial)
    {
        InitializeComponent();
        DataContext = new DocumentoViewModel(config, codClienteInicial);
        InicializarEventos();
    }

    /// <summary>
    /// La cabecera de la ventana, que dice en qué mundo y sección se está: el icono del
    /// tipo de documento, el de cliente o proveedor en la insignia, y la frase de
    /// contexto (<c>Documento.Subtitulo.Tpv</c> / <c>Proveedores</c> / por defecto
    /// "Documentos de clientes").
    /// Se queda en blanco si la ventana no trae datos o la cabecera no está montada.
    /// </summary>
    private void PonerLaCabecera()
    {
        // Called from the constructor path and on every DataContextChanged, so it must tolerate no
        // view model and an unbuilt header.
        if (DataContext is not DocumentoViewModel vm || CabeceraDocumento == null)
            return;

        var config = vm.Config;
        bool proveedores = vm.ContextoEsProveedor;

        // El icono es el del tipo de documento, y la insignia el de la sección (cliente
        // o proveedor): así se reconoce de un vistazo si es un pedido, un albarán, una
        // factura o un TPV, y de qué lado se está.
        string claveIcono = config.EsTpv ? "IconoTpv"
                            : config.EsFactura ? "IconoFactura"
                            : config.TipoDocumento switch
                            {
                                TipoDocumento.PedidoCliente => "IconoPedido",
                                TipoDocumento.PedidoProveedor => "IconoPedidoProveedor",
                                TipoDocumento.AlbaranCliente => "IconoAlbaran",
                                TipoDocumento.AlbaranProveedor => "IconoAlbaranProveedor",
                                _ => "IconoPresupuesto",
                            };

        // A missing resource or one that is not a Geometry leaves the icon empty instead of
        // failing.
        CabeceraDocumento.Icono = this
            .TryFindResource(claveIcono, out var recurso) ? recurso as Geometry : null;
        CabeceraDocumento.Insignia = this
            .TryFindResource(proveedores ? "IconoProveedores" : "IconoClientes",
                             out var insignia) ? insignia as Geometry : null;
        CabeceraDocumento.Subtitulo = config.EsTpv
            ? SolvaDor.Shared.I18n.LanguageService.T("Documento.Subtitulo.Tpv", "Venta en caja")
            : proveedores
                ? SolvaDor.Shared.I18n.LanguageService.T("Documento.Subtitulo.Proveedores", "Documentos de proveedores")
                : SolvaDor.Shared.I18n.LanguageService.T("Documento.Subtitulo.Clientes", "Documentos de clientes");
    }

    private void InicializarEventos()
    {
        LoteLineaLookup.BuscadorPersonalizado = async (editando, txt, aplicar) =>
        {
            // Without an article there is nothing to look up lots for, so no dialog opens.
            if (DataContext is not DocumentoViewModel vm || string.IsNullOrWhiteSpace(vm.LineaCodArticulo)) return;
            var ventana = new SolvaDor.Modules.Articulos.Views.ElegirLoteWindow(vm.LineaCodArticulo, vm.LineaCodAlmacen);
            await ventana.ShowDialog(this);
            // The chosen lot is applied only when editing and something was actually chosen.
            if (editando)
            {
                if (!string.IsNullOrWhiteSpace(ventana.Elegido))
                    aplicar(ventana.Elegido, string.Empty);
            }
        };
        
        // Ventana dimensionada como un programa de Windows: propone tamaño y lugar,
        // recuerda cuál le ha puesto el usuario y abre maximizada la última vez.
        SolvaDor.Shared.Services.VentanasMaximizadas.AplicarSiProcede(this);
        DataContextChanged += (_, _) => ConectarErroresDocumentoViewModel();
        DataContextChanged += (_, _) => PonerLaCabecera();
        PonerLaCabecera();
        DataContextChanged += (_, _) => AplicarColumnasOpcionales();
        AplicarColumnasOpcionales();
        BarraRegistro.ConAspectoModerno(false);

        // La cabecera de la ventana se esconde cuando la ventana se hace baja: es
        // decorativa, y en una pantalla pequeña se come el sitio de las líneas.
        SizeChanged += (_, e) => { CabeceraDocumento.IsVisible = e.NewSize.Height >= 860; };
        
        // El documento donde se pulsan CTRL+teclas, vengan de donde vengan.
        AddHandler(KeyDownEvent, DocumentoWindow_KeyDown, RoutingStrategies.Tunnel);
        // Both key down and key up refresh the Shift state, so releasing Shift on its own also
        // clears the extended-description mode.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            _shiftPulsadoActualmente = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (DataContext is DocumentoViewModel vm)
                vm.ShiftPulsadoParaDescripcionAmpliada = _shiftPulsadoActualmente;
        }, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) =>
        {
            _shiftPulsadoActualmente = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (DataContext is DocumentoViewModel vm)
                vm.ShiftPulsadoParaDescripcionAmpliada = _shiftPulsadoActualmente;
        }, RoutingStrategies.Tunnel);

        Opened += (_, _) =>
        {
            // Posted so the new document is prepared after the rest of this Opened handler has run
            // and the window is laid out.
            if (EmpezarConUnoNuevo)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => NuevoDocumento_Click(this, new RoutedEventArgs()));
                
            LineasGrid.AddHandler(KeyDownEvent, LineasGrid_KeyDown, RoutingStrategies.Tunnel);
            PrepararDetalleAdaptable();

            ConectarBotonImprimirDocumento();
            ConectarBotonSalirDocumento();
            ConectarBotonArticuloLinea();
            ConectarBotonNuevoDocumento();
            ConectarBotonEliminarDocumento();
            ConectarNavegacionRapidaLinea();
            ConectarErroresDocumentoViewModel();

            if (DataContext is DocumentoViewModel viewModel)
                SeleccionarLineaEnGridDesdeViewModel(viewModel);

            // Se hace al final del Opened, que es cuando las columnas del grid ya están puestas:
            // antes no, y se recordaba la anchura de antes.
            SolvaDor.Shared.Services.DataGridLayoutService.AplicarDiseno(
                LineasGrid, "DocumentoWindow.LineasGrid");

            // Set only after everything is wired, so a new-document event arriving earlier defers
            // the focus instead of using unready controls.
            _ventanaAbierta = true;
            if (_enfocarArticuloAlAbrir)
            {
                _enfocarArticuloAlAbrir = false;
                EnfocarArticuloNuevaLinea();
            }
        };

        // Antes de cerrar se guarda el diseño.
        Closing += (_, _) =>
            SolvaDor.Shared.Services.DataGridLayoutService.GuardarDiseno(
                LineasGrid, "DocumentoWindow.LineasGrid");
            
        // Handlers are removed on close so the view model does not keep calling a closed window.
        Closed += (_, _) => DesconectarErroresDocumentoViewModel();
    }

    private void ConectarErroresDocumentoViewModel()
    {
        // DataContextChanged and Opened both call this; the reference check keeps the handlers
        // from being attached twice to the same view model.
        if (ReferenceEquals(_vmErroresConectado, DataContext))
            return;

        // Handlers are removed from any previous view model before attaching, so an old document
        // cannot drive this window.
        DesconectarErroresDocumentoViewModel();

        if (DataContext is DocumentoViewModel vm)
        {
            _vmErroresConectado = vm;
            vm.PropertyChanged += DocumentoViewModel_PropertyChanged;
            vm.DocumentoEliminadoConExito += DocumentoViewModel_DocumentoEliminadoConExito;
            vm.DocumentoNuevoPreparado += DocumentoViewModel_DocumentoNuevoPreparado;
            _ = RefrescarMarcaDeAguaAsync(vm.NumeroOficialCrudo);
        }
    }

    private void DesconectarErroresDocumentoViewModel()
    {
        if (_vmErroresConectado != null)
        {
            _vmErroresConectado.PropertyChanged -= DocumentoViewModel_PropertyChanged;
            _vmErroresConectado.DocumentoEliminadoConExito -= DocumentoViewModel_DocumentoEliminadoConExito;
            _vmErroresConectado.DocumentoNuevoPreparado -= DocumentoViewModel_DocumentoNuevoPreparado;
            _vmErroresConectado = null;
        }
    }

    private void DocumentoViewModel_DocumentoEliminadoConExito(object sender, EventArgs e)
    {
        // La pantalla se cierra sola: el documento ya no existe y seguir con él delante
        // solo despista con algo que ya no está.
        Close();
    }

    private void DocumentoViewModel_DocumentoNuevoPreparado(object sender, EventArgs e)
    {
        // Si la ventana aún no está abierta, el foco se pone al abrirse.
        _ultimaLineaAutoScroll = 0;
        // Before Opened the controls may not be ready, so focusing is deferred and done at the end
        // of Opened.
        if (!_ventanaAbierta)
        {
            _enfocarArticuloAlAbrir = true;
            return;
        }
        EnfocarArticuloNuevaLinea();
    }

    private void DocumentoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not DocumentoViewModel vm) return;

        if (e.PropertyName is nameof(DocumentoViewModel.EditandoLineaPendiente)
            or nameof(DocumentoViewModel.LineaSeleccionada)
            or nameof(DocumentoViewModel.Lineas))
        {
            AutoScrollLineaNuevaSiProcede(vm);
        }
        if (e.PropertyName is nameof(DocumentoViewModel.MostrarLoteLinea)
            or nameof(DocumentoViewModel.MostrarTallasLinea)
            or nameof(DocumentoViewModel.EsCompraConLotes))
        {
            ProgramarReparto();
        }
        // El aviso rojo del artículo se enseña en un diálogo en cuanto se pone.
        if (e.PropertyName is nameof(DocumentoViewModel.ArticuloAviso)
            or nameof(DocumentoViewModel.ArticuloAvisoColor))
        {
            _ = MostrarErrorSiProcedeAsync(vm);
        }

        // La marca de agua del papel según esté o no el documento enviado a Hacienda.
        if (e.PropertyName == nameof(DocumentoViewModel.NumeroOficialCrudo))
        {
            _ = RefrescarMarcaDeAguaAsync(vm.NumeroOficialCrudo);
        }
    }

    private async System.Threading.Tasks.Task RefrescarMarcaDeAguaAsync(string? numeroOficial)
    {
        var marca = this.FindControl<TextBlock>("MarcaDeAguaPantalla");
        if (marca == null) return;

        // The marker is hidden first so an empty number, an empty text or a failure leaves no
        // stale marker from the previous document.
        marca.IsVisible = false;
        string numero = (numeroOficial ?? "").Trim();
        if (numero.Length == 0) return;

        try
        {
            string texto = await System.Threading.Tasks.Task.Run(() =>
            {
                var registrosTodos = new SolvaDor.Modules.Tablas.Configuracion.Repositories.RegistrosOficialesRepository();
                var situacion = registrosTodos.SituacionDeLaFactura(numero);
                var sustituciones = new SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessSustitucionesRepository();
                bool sustituido = sustituciones.SustitutaDeTicket(numero).Length > 0;
                var repoOficial = new SolvaDor.Modules.Tablas.Configuracion.Repositories.RegistroOficialRepository();
                var oficial = repoOficial.Leer();
                bool pruebas = oficial.Entorno == SolvaDor.Shared.Fiscal.Oficial.EntornoAeat.Pruebas;

                return SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.MarcaDeAguaDocumento.TextoDeLaMarca(situacion, sustituido, pruebas);
            }).ConfigureAwait(true);

            if (texto.Length == 0)
            {
                return;
            }

            var vm = DataContext as SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel;
            // The lookup runs off the UI thread, so the number on screen may have changed
            // meanwhile; only the result for the number still shown is applied, and a late answer
            // for an old number never overwrites a newer one.
            if (vm != null && !string.Equals(vm.NumeroOficialCrudo.Trim(), numero, StringComparison.Ordinal))
            {
                // Ha cambiado el número oficial en pantalla antes de acabar; no se enseña.
                return;
            }

            // The marker text is compared literally; if the marker helper ever changes this
            // wording, the smaller two-line layout stops applying and the test text gets the
            // 96-point size.
            bool esSoloPrueba = texto == "DOCUMENTO DE PRUEBA - SIN VALIDEZ FISCAL";
            marca.Text = esSoloPrueba ? texto.Replace(" - ", Environment.NewLine) : texto;
            marca.FontSize = esSoloPrueba ? 48 : 96;
            marca.RenderTransform = new RotateTransform(-30);
            marca.IsVisible = true;
        }
        catch (Exception)
        {
            // Si falla, se deja la pantalla sin marca antes que tumbar la ventana.
        }
    }

    private async System.Threading.Tasks.Task MostrarErrorSiProcedeAsync(DocumentoViewModel vm)
    {
        string mensaje = vm.ArticuloAviso?.Trim() ?? string.Empty;
        string color = vm.ArticuloAvisoColor?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(mensaje)) return;
        // Only the red colour counts; the comparison ignores case, so "#c00000" also matches, but
        // any other colour or an empty colour never opens a dialog.
        if (!color.Equals("#C00000", StringComparison.OrdinalIgnoreCase)) return; // solo rojo = error duro/listas
        
        // Si es el aviso preliminar propio de la acción en curso, no se duplica porque
        // la propia acción mostrará su resultado inmediatamente a continuación.
        if (_laAccionEnCursoPoneSuPropioAviso)
        {
            // The message is still recorded as last shown, so when the same text arrives again
            // after the action ends it does not pop a second dialog.
            _ultimoErrorMostrado = mensaje;
            return;
        }

        // Whether a message is an error is decided by its wording; a red message without any of
        // these fragments is left on screen and never gets a dialog.
        bool pareceError = mensaje.Contains("No se ha podido", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("No se puede", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("Error", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("cantidad no puede", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("Falta", StringComparison.OrdinalIgnoreCase);
        if (!pareceError) return;

        // Only one error dialog at a time; messages arriving while one is open are dropped rather
        // than queued, and they are not recorded as shown.
        if (_mostrandoDialogoError) return;

        // The same text twice in a row is shown once; it only shows again after a different
        // message has been shown in between.
        if (string.Equals(_ultimoErrorMostrado, mensaje, StringComparison.Ordinal))
        {
            return;
        }
        
        _ultimoErrorMostrado = mensaje;
        _mostrandoDialogoError = true;

        try
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                bool esLinea = mensaje.Contains("línea", StringComparison.OrdinalIgnoreCase);
                string titulo = esLinea ? "Aviso de línea" : "Aviso";
                string? submensaje = esLinea ? "La línea no se ha guardado. Revisa el motivo y pulsa Cerrar para volver al documento." : null;

                var dialog = new DocumentoErrorDialog(titulo, mensaje, submensaje);
                await dialog.ShowDialog(this);
            });
        }
        finally
        {
            // The flag is cleared in finally so a failing dialog cannot block every later error
            // dialog.
            _mostrandoDialogoError = false;
        }
    }

    private void ConectarBotonEliminarDocumento()
    {
        // The flag makes this idempotent; it is set only once a button is found, so a later call
        // can still retry.
        if (_eliminarDocumentoHooked) return;

        var barra = this.GetVisualDescendants().OfType<RegistroBar>().FirstOrDefault();
        if (barra == null) return;

        Button? botonEliminar = ResolverBotonEliminarRegistro(barra);

        if (botonEliminar == null) return;

        _eliminarDocumentoHooked = true;
        // The bar's own command is removed so pressing the button runs only this window's checks
        // and confirmation; removing the handler before adding it avoids a double subscription.
        botonEliminar.Command = null;
        botonEliminar.Click -= EliminarDocumento_Click;
        botonEliminar.Click += EliminarDocumento_Click;
    }

    private static Button? ResolverBotonEliminarRegistro(RegistroBar barra)
    {
        // Known property names are tried first; only if none holds a Button does it fall back to
        // matching names, content and tooltips by text.
        foreach (var nombrePropiedad in new[] { "EliminarRegistroButton", "EliminarButton", "BorrarRegistroButton", "BorrarButton", "DeleteRegistroButton", "DeleteButton" })
        {
            if (barra.GetType().GetProperty(nombrePropiedad)?.GetValue(barra) is Button p && p != null) return p;
        }

        return barra.GetVisualDescendants()
            .OfType<Button>()
            .ToList()
            .FirstOrDefault(b =>
            {
                string name = b.Name ?? string.Empty;
                string contenido = b.Content?.ToString() ?? string.Empty;
                string tooltip = ToolTip.GetTip(b)?.ToString() ?? string.Empty;

                return name.Contains("Eliminar", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Borrar", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Delete", StringComparison.OrdinalIgnoreCase)
                    || contenido.Contains("Eliminar", StringComparison.OrdinalIgnoreCase)
                    || contenido.Contains("Borrar", StringComparison.OrdinalIgnoreCase)
                    || contenido.Contains("Delete", StringComparison.OrdinalIgnoreCase)
                    || tooltip.Contains("Eliminar", StringComparison.OrdinalIgnoreCase)
                    || tooltip.Contains("Borrar", StringComparison.OrdinalIgnoreCase)
                    || tooltip.Contains("Delete", StringComparison.OrdinalIgnoreCase);
            });
    }

    private async void EliminarDocumento_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled before any await so the event does not keep routing to other handlers.
        e.Handled = true;

        if (DataContext is not DocumentoViewModel vm)
            return;

        // If deletion is not allowed, the reason is shown and nothing is asked or deleted.
        if (!vm.PuedeEliminarDocumentoActual(out var motivo))
        {
            await MostrarMensajeDocumentoAsync("Eliminar documento", motivo);
            return;
        }

        if (!await ConfirmarEliminacionDocumentoAsync(vm))
            return;

        // On success the view model raises DocumentoEliminadoConExito, which closes this window.
        vm.EliminarDocumentoActual();
    }

    private async System.Threading.Tasks.Task MostrarMensajeDocumentoAsync(string titulo, string mensaje)
    {
        var dialog = new DocumentoErrorDialog(titulo, mensaje);
        await dialog.ShowDialog(this);
    }

    private async void DuplicarDocumento_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not DocumentoViewModel vm)
            return;

        // Si ahora no se puede duplicar, se dice el motivo y la ventana no se abre.
        string porQue = vm.PorQueNoSePuedeDuplicarAhora();
        // An empty reason means duplication is allowed.
        if (porQue.Length > 0)
        {
            await MostrarMensajeDocumentoAsync(
                SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.Titulo", "Duplicar documento"),
                porQue);
            return;
        }

        // These values are read before the dialog so the final message uses the line count of the
        // document as it was when duplication started.
        int modoAntes = vm.ElNumeroDelOriginalParaDuplicar;
        int cuantasLineas = vm.Lineas.Count;
        var dialog = new DuplicarDocumentoWindow(
            vm.Config,
            vm.LoQueSeEstaDuplicando,
            modoAntes,
            cuantasLineas,
            vm.CodCliente,
            vm.NombreCliente,
            vm.LaSeccionConLaQueNaceElDuplicado,
            AppSession.FechaTrabajo,
            vm.ElSiguienteNumeroParaDuplicar,
            vm.EstaLibreElNumeroParaDuplicar,
            vm.LoQueHayQueSaberAntesDeDuplicar);
        
        var request = await dialog.ShowDialog<DuplicarDocumentoRequest?>(this);
        // A null result means the user cancelled the dialog; nothing is changed.
        if (request == null)
            return;

        // While duplicating, red warnings raised by the view model are recorded but not shown,
        // because this method reports the outcome itself; finally resets the flag even when
        // duplication throws.
        _laAccionEnCursoPoneSuPropioAviso = true;

        int numeroNuevo;
        try
        {
            numeroNuevo = vm.DuplicarElDocumentoActual(
                request.CodTercero,
                request.NombreTercero,
                request.Numero,
                request.ElNumeroLoPoneElPrograma,
                request.Fecha,
                request.Seccion,
                request.FechaEntrega);
        }
        catch (Exception ex)
        {
            await MostrarMensajeDocumentoAsync(
                SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.Titulo", "Duplicar documento"),
                SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.NoSeHaPodido", "No se ha podido duplicar el documento: ") + ex.Message);
            return;
        }
        finally
        {
            _laAccionEnCursoPoneSuPropioAviso = false;
        }

        // A zero or negative number means nothing was created without an exception, and is
        // reported as such.
        if (numeroNuevo <= 0)
        {
            await MostrarMensajeDocumentoAsync(
                SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.Titulo", "Duplicar documento"),
                SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.NoSeHaCreado", "No se ha creado el duplicado. El documento original no se ha tocado."));
            return;
        }

        await MostrarMensajeDocumentoAsync(
            SolvaDor.Shared.I18n.LanguageService.T("Documento.Duplicar.Hecho", "Documento duplicado"),
            SolvaDor.Shared.Documentos.ReglasDuplicarDocumento.ComoSeDiceLoDuplicado(
                vm.LoQueSeEstaDuplicando, numeroNuevo, cuantasLineas));
    }

    /// <summary>
    /// El plan de cobros tal y como saldrá de <c>ReciboDocumentoRepository</c> al guardar
    /// la factura, para enseñárselo al usuario y dejarle cambiarlo antes. No decide nada
    /// por sí solo.
    /// </summary>
    private async System.Threading.Tasks.Task<List<SolvaDor.Modules.Cartera.Models.ReciboDocumento>?>
        MostrarRevisionVencimientosAsync(string numFactura,
            List<SolvaDor.Modules.Cartera.Models.ReciboDocumento> recibos)
    {
        var ventana = new SolvaDor.Modules.Cartera.Views.VencimientosManualesWindow(numFactura, recibos);
        await ventana.ShowDialog<bool>(this);
        // The result comes from the window's RecibosResultado, not from the bool the dialog
        // returns.
        return ventana.RecibosResultado;
    }

    private void ConectarBotonNuevoDocumento()
    {
        if (_nuevoDocumentoHooked) return;

        var barra = this.GetVisualDescendants().OfType<RegistroBar>().FirstOrDefault();
        if (barra == null) return;

        Button? botonNuevo = ResolverBotonNuevoRegistro(barra);

        if (botonNuevo == null) return;

        _nuevoDocumentoHooked = true;
        // As with delete, the bar's command is removed so only NuevoDocumento_Click runs on press.
        botonNuevo.Command = null;
        botonNuevo.Click -= NuevoDocumento_Click;
        botonNuevo.Click += NuevoDocumento_Click;
    }

    // ────────────────────────────────────────────────────────────────────
    // GRID ADAPTABLE
    // ────────────────────────────────────────────────────────────────────

    private const string ColumnasEstrecho = "Auto,230,Auto,262,Auto,*";

    /// <summary>
    /// Thirteen columns for the wide layout against six for the narrow one.
    /// </summary>
    private const string ColumnasAncho = "Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*";

    private const double MargenParaPasarAAncho = 8d;
}
