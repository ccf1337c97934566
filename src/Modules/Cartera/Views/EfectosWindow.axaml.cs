using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.ViewModels;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Views;
using System.Windows.Input;

namespace SolvaDor.Modules.Cartera.Views;

public partial class EfectosWindow : Window
{
    // El ViewModel al que está suscrita la ventana (para poder desuscribirse al cambiar
    // de contexto y no "pegar" un escuchador nuevo cada vez).
    private EfectosViewModel? _vmSuscrito;

    public EfectosWindow() : this(true)
    {
    }

    // Efectos de ventas (true) o de compras (false): busca al abrirse con los filtros por defecto.
    public EfectosWindow(bool esCliente)
    {
        Preparar();
        DataContext = new EfectosViewModel(esCliente);
    }

    // Modo "recibo directo": cobrar (porCobrar) o pagar los recibos de unas facturas concretas
    // de un cliente o proveedor, abierto desde su ficha.
    public EfectosWindow(string codTercero, string nombreTercero,
        IReadOnlyList<(string Seccion, string NumFactura)> facturas, bool porCobrar)
    {
        Preparar();
        var vm = new EfectosViewModel(codTercero, nombreTercero, facturas, porCobrar);
        DataContext = vm;
        // En modo directo no hay criterios de búsqueda: se abre sobre la pestaña de los recibos.
        Tabs.SelectedIndex = 1;
        // El ViewModel en modo directo no busca al crearse: sus recibos se cargan al abrir.
        Opened += (_, _) => vm.CargarReciboDirecto();
    }

    private void Preparar()
    {
        InitializeComponent();
        DataContextChanged += EfectosWindow_DataContextChanged;
        Opened += EfectosWindow_Opened;
        KeyDown += EfectosWindow_KeyDown;
        RecordarColumnas();
        ConfigurarBuscadorCuentaBancaria();
    }

    // Recuerda los diseños de las dos rejillas de recibos y los guarda al cerrar.
    private void RecordarColumnas()
    {
        DataGridLayoutService.AplicarDiseno(RecibosGrid, "EfectosWindow.RecibosGrid");
        DataGridLayoutService.AplicarDiseno(RecibosDirectoGrid, "EfectosWindow.RecibosDirectoGrid");
        // Saving happens on Closing, while the grids still hold the user's column order and
        // widths; the keys must match the ones used in AplicarDiseno or the saved layout is never
        // read back.
        Closing += (_, _) =>
        {
            DataGridLayoutService.GuardarDiseno(RecibosGrid, "EfectosWindow.RecibosGrid");
            DataGridLayoutService.GuardarDiseno(RecibosDirectoGrid, "EfectosWindow.RecibosDirectoGrid");
        };
    }

    // El buscador de cuenta bancaria tiene búsqueda PROPIA (igual que en el cliente).
    private void ConfigurarBuscadorCuentaBancaria()
    {
        // Each lookup gets its own closure from a separate call, so the ordinary and
        // direct-receipt lookups don't share one delegate instance.
        CodCuentaDomiciliacionLookup.BuscadorPersonalizado = CrearBuscadorCuentaBancaria();
        CodCuentaDomiciliacionLookupDirecto.BuscadorPersonalizado = CrearBuscadorCuentaBancaria();
    }

    // BUSCADOR: las cuentas bancarias de la cuenta-banco seleccionada.
    // Eligiendo una fila se mete el IBAN y su sufijo.
    private Func<bool, string, Action<string, string>, Task> CrearBuscadorCuentaBancaria()
    {
        // The first two arguments of the search delegate are ignored: the list always comes from
        // the selected bank ledger account, not from typed text.
        return async (_, _, aplicarSeleccion) =>
        {
            // DataContext is read when the search runs, not when the lookup is configured, so it
            // follows later ViewModel changes.
            var vm = DataContext as EfectosViewModel;
            if (vm is null)
            {
                return;
            }
            // Without a bank ledger account there is nothing to list, because bank accounts are
            // stored linked to it; the user is told instead of getting an empty dialog.
            if (string.IsNullOrWhiteSpace(vm.CodCuentaBanco))
            {
                await MostrarMensajeAsync("Cuentas Bancarias", "Elige antes la \"Cuenta Banco\" de arriba: las cuentas bancarias se guardan ligadas a ella.");
                return;
            }

            var dialogo = new Clientes.Views.CuentasBancariasClienteWindow(
                vm.CodCuentaBanco,
                vm.NombreCuentaBanco,
                cuenta =>
                {
                    aplicarSeleccion(cuenta.CodCuenta, cuenta.IBAN);
                    // The suffix is written straight to the ViewModel because aplicarSeleccion
                    // only carries the code and the IBAN.
                    vm.SufijoDomiciliacion = cuenta.Sufijo;
                })
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            await dialogo.ShowDialog(this);
        };
    }

    private void SuscribirViewModel()
    {
        // Drops the handlers from the previous ViewModel before attaching to the new one, so an
        // old ViewModel no longer drives dialogs on this window and repeated calls don't stack
        // duplicate handlers.
        if (_vmSuscrito is not null)
        {
            _vmSuscrito.SolicitarMensaje -= ViewModel_SolicitarMensaje;
            _vmSuscrito.SolicitarImprimir -= ViewModel_SolicitarImprimir;
            _vmSuscrito.SolicitarConfirmacion -= ViewModel_SolicitarConfirmacion;
            _vmSuscrito.SolicitarModificar -= ViewModel_SolicitarModificar;
            _vmSuscrito.SolicitarFraccionar -= ViewModel_SolicitarFraccionar;
            _vmSuscrito.BusquedaTerminada -= ViewModel_BusquedaTerminada;
        }
        if (DataContext is EfectosViewModel vm)
        {
            // Remembered so the next call (DataContext change or Opened) can unsubscribe exactly
            // this instance; if the new DataContext is not an EfectosViewModel, the field keeps
            // the old reference.
            _vmSuscrito = vm;
            vm.SolicitarMensaje += ViewModel_SolicitarMensaje;
            vm.SolicitarImprimir += ViewModel_SolicitarImprimir;
            vm.SolicitarConfirmacion += ViewModel_SolicitarConfirmacion;
            vm.SolicitarModificar += ViewModel_SolicitarModificar;
            vm.SolicitarFraccionar += ViewModel_SolicitarFraccionar;
            vm.BusquedaTerminada += ViewModel_BusquedaTerminada;
        }
    }

    private void ViewModel_BusquedaTerminada(object? sender, int cuantos)
    {
        if (cuantos > 0)
        {
            // Jumps to the results tab only when the search returned rows; with zero the user
            // stays on the criteria tab to change them.
            Tabs.SelectedIndex = 1;
        }
    }

    // Intro = Buscar, estando sobre la cabecera.
    private void EfectosWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter only searches from the header tab and outside direct-receipt mode; elsewhere it is
        // left to the focused control, such as a grid edit.
        if (Tabs.SelectedIndex != 0)
        {
            return;
        }
        if (DataContext is not EfectosViewModel vm)
        {
            return;
        }
        if (vm.EsModoReciboDirecto)
        {
            return;
        }
        // Checking CanExecute keeps Enter from starting a search the button itself would not
        // allow.
        if (vm.BuscarCommand.CanExecute(null))
        {
            vm.BuscarCommand.Execute(null);
        }
    }

    // Doble clic sobre un recibo de la rejilla: diálogo de impresión.
    private void RecibosGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not EfectosViewModel vm || sender is not DataGrid grid
            || grid.SelectedItem is not ReciboDocumento recibo)
        {
            return;
        }
        vm.AbrirImpresion(recibo);
    }

    // El check "Sel" confirma en cuanto pulsas, sin esperar a salir de la celda: los
    // totales se recalculan al instante.
    private void SeleccionadoCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is EfectosViewModel vm)
        {
            vm.ActualizarTotales();
        }
    }

    private void RecibosGrid_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        if (DataContext is EfectosViewModel vm)
        {
            // Recalculates after any cell edit, covering edits other than the "Sel" checkbox
            // handled on click.
            vm.ActualizarTotales();
        }
    }

    // Imprimir de un recibo: el documento oficial del servicio de impresión del legado.
    private async void ViewModel_SolicitarImprimir(object? sender, ReciboDocumento recibo)
    {
        if (DataContext is not EfectosViewModel vm)
        {
            return;
        }
        // The official document type depends on whether the screen handles customers or suppliers.
        var tipoOficial = vm.EsCliente ? "Recibo Cliente" : "Recibo Proveedor";
        await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService.ImprimirDocumentoAsync(
            this, tipoOficial, recibo.NumFactura, recibo.Seccion, recibo.CodTercero);
    }

    // Avisos en diálogo propio.
    private async void ViewModel_SolicitarMensaje(object? sender, string mensaje)
    {
        await MostrarMensajeAsync("Efectos", mensaje);
    }

    // Pregunta-respuesta en diálogo propio y, si responden que sí, la acción embebida.
    private async void ViewModel_SolicitarConfirmacion(
        object? sender, (string Titulo, string Mensaje, Action AlConfirmar) datos)
    {
        var respuesta = await MostrarConfirmacionAsync(datos.Titulo, datos.Mensaje);
        if (respuesta)
        {
            datos.AlConfirmar();
        }
    }

    // Modificar un recibo pendiente: si se acepta el diálogo, el ViewModel aplica el cambio.
    private async void ViewModel_SolicitarModificar(object? sender, ReciboDocumento recibo)
    {
        if (DataContext is not EfectosViewModel vm)
        {
            return;
        }
        var dialogo = new ModificarReciboWindow(recibo);
        // A closed or cancelled dialog returns false, so the receipt is left unchanged.
        if (await dialogo.ShowDialog<bool>(this))
        {
            vm.AplicarModificacion(recibo, dialogo.ReciboResultado);
        }
    }

    // Fraccionar un recibo pendiente: pide el importe antes de aplicar la fracción.
    private async void ViewModel_SolicitarFraccionar(object? sender, ReciboDocumento recibo)
    {
        if (DataContext is not EfectosViewModel vm)
        {
            return;
        }
        var dialogo = new FraccionarReciboWindow(recibo.Importe);
        var resultado = await dialogo.ShowDialog<decimal?>(this);
        // Null means the split was cancelled; only a confirmed amount is passed on.
        if (resultado is not null)
        {
            vm.AplicarFraccion(recibo, resultado.Value);
        }
    }

    private Task MostrarMensajeAsync(string titulo, string mensaje)
    {
        return DialogoDeAviso.MostrarAsync(this, titulo, mensaje);
    }

    private Task<bool> MostrarConfirmacionAsync(string titulo, string mensaje)
    {
        return DialogoDeAviso.PreguntarAsync(this, titulo, mensaje);
    }

    private void EfectosWindow_DataContextChanged(object? sender, EventArgs e)
    {
        SuscribirViewModel();
    }

    private void EfectosWindow_Opened(object? sender, EventArgs e)
    {
        // Runs on open as well as on DataContext change; the unsubscribe step in
        // SuscribirViewModel keeps the double call from attaching handlers twice.
        SuscribirViewModel();
    }
}
