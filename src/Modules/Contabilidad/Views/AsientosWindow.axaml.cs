using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.ViewModels;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class AsientosWindow : Window
{
    private AsientosViewModel? _vmSuscrito;

    public AsientosWindow()
    {
        InitializeComponent();
        this.DataContext = new AsientosViewModel();
        SuscribirViewModel();
        this.DataContextChanged += (_, _) => SuscribirViewModel();

        BarraRegistro.ConAspectoModerno(false);
        BarraRegistro.ImprimirButton.Click += async (_, _) =>
            await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Contabilidad");

        // El Intro del lookup de cuentas salta al campo de concepto. Aquí
        // (igual que en el Debe y en el Haber) capturamos el Intro para entrar
        // directamente en esos campos y crear asientos con fluidez.
        CuentaLineaLookup.KeyDown += (_, e) =>
        {
            // Enter is only intercepted while editing; outside edit mode the lookup keeps its
            // default Enter behaviour.
            if (e.Key == Key.Enter && DataContext is AsientosViewModel vm && vm.IsEnEdicion)
            {
                e.Handled = true;
                ConceptoLineaLookup.EnfocarDescripcion();
            }
        };

        // El Intro del lookup de conceptos va al Debe — la siguiente etapa del alta
        // rápida de apuntes tras el concepto.
        ConceptoLineaLookup.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is AsientosViewModel vm && vm.IsEnEdicion)
            {
                e.Handled = true;
                DebeLineaTextBox.Focus();
                // SelectAll means typing replaces the amount already shown instead of appending to
                // it.
                DebeLineaTextBox.SelectAll();
            }
        };
    }

    /// <summary>
    /// Abre el listado general de Asientos ya posicionado en el asiento indicado y
    /// muestra su pestaña de detalle.
    /// </summary>
    public AsientosWindow(DateTime fechaIrA, int numeroIrA, string seccionIrA) : this()
    {
        if (DataContext is AsientosViewModel vm)
        {
            // Positioning has to happen after the parameterless constructor has created the view
            // model and subscribed to it.
            vm.IrAAsiento(fechaIrA, numeroIrA, seccionIrA);
            // 0=Registro | 1=Detalle | 2=Títulos | 3=Importes.
            TabsPrincipal.SelectedIndex = 1;
        }
    }

    private void SuscribirViewModel()
    {
        // Detaches the previous view model's handlers before attaching the new one, so events from
        // an old view model don't reach this window.
        if (_vmSuscrito is not null)
        {
            _vmSuscrito.RequestClose -= (_, _) => Close();
            _vmSuscrito.SolicitarAbrirExtracto -= ViewModel_SolicitarAbrirExtracto;
            _vmSuscrito.SolicitarAbrirAcumulados -= ViewModel_SolicitarAbrirAcumulados;
            _vmSuscrito.SolicitarConfirmarEliminar -= ViewModel_SolicitarConfirmarEliminar;
            _vmSuscrito.SolicitarElegirPlantilla -= ViewModel_SolicitarElegirPlantilla;
            _vmSuscrito.PropertyChanged -= ViewModel_PropertyChanged;
            _vmSuscrito.SolicitarAvisoIncidencia -= ViewModel_SolicitarAvisoIncidencia;
            _vmSuscrito.NuevoRegistroIniciado -= ViewModel_NuevoRegistroIniciado;
        }

        // Called from the constructor and again on every DataContext change, so each new view
        // model gets its handlers attached and the window reacts to whichever view model is
        // current.
        if (DataContext is AsientosViewModel vm)
        {
            _vmSuscrito = vm;
            vm.RequestClose += (_, _) => Close();
            vm.SolicitarAbrirExtracto += ViewModel_SolicitarAbrirExtracto;
            vm.SolicitarAbrirAcumulados += ViewModel_SolicitarAbrirAcumulados;
            vm.SolicitarConfirmarEliminar += ViewModel_SolicitarConfirmarEliminar;
            vm.SolicitarElegirPlantilla += ViewModel_SolicitarElegirPlantilla;
            vm.PropertyChanged += ViewModel_PropertyChanged;
            vm.SolicitarAvisoIncidencia += ViewModel_SolicitarAvisoIncidencia;
            vm.NuevoRegistroIniciado += ViewModel_NuevoRegistroIniciado;
        }
    }

    /// <summary>
    /// Al pulsar "+ Nuevo Registro" el VM ya abrió una cabecera nueva, así que
    /// saltamos a la pestaña Detalle y dejamos el cursor en el campo cuenta,
    /// listo para escribir la primera línea.
    /// </summary>
    private void ViewModel_NuevoRegistroIniciado(object? sender, EventArgs e)
    {
        // Posting at Background priority lets the view model's own property changes and the grid's
        // layout finish before the tab switches and the account field takes focus; focusing at
        // once could be undone by that later work.
        Dispatcher.UIThread.Post(() =>
        {
            TabsPrincipal.SelectedIndex = 1;
            EnfocarCuentaLinea();
        }, DispatcherPriority.Background);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Cambio de cabecera seleccionada en el listado: aseguramos que la fila
        // queda visible dentro del scroll del DataGrid (facilita la navegación
        // con flecha arriba / flecha abajo cuando hay muchos registros).
        if (e.PropertyName == nameof(AsientosViewModel.AsientoSeleccionadoGrid) &&
            DataContext is AsientosViewModel vmActual && vmActual.AsientoSeleccionadoGrid is not null)
        {
            AsientosGrid.ScrollIntoView(vmActual.AsientoSeleccionadoGrid, null);
        }

        // Línea pendiente en edición: si llega seleccionada y aún está vacía,
        // devolvemos el cursor al campo cuenta.
        if (e.PropertyName == nameof(AsientosViewModel.LineaSeleccionada) &&
            DataContext is AsientosViewModel vmActual2 &&
            vmActual2.IsEnEdicion && vmActual2.EditandoLineaPendiente &&
            vmActual2.LineaSeleccionada is { } lineaPendiente &&
            string.IsNullOrWhiteSpace(lineaPendiente.CodCuenta) && lineaPendiente.CantidadD == 0 && lineaPendiente.CantidadH == 0)
        {
            EnfocarCuentaLinea();
        }
    }

    private async void ViewModel_SolicitarElegirPlantilla(object? sender, EventArgs e)
    {
        if (DataContext is not AsientosViewModel vm) return;

        // With no templates there is nothing to choose from, so an informational dialog is shown
        // instead of an empty selector.
        if (vm.PlantillasDisponibles.Count == 0)
        {
            await MostrarConfirmacionAsync("Asientos Predefinidos", "No hay ninguna plantilla creada todavía. Créala desde el menú Contabilidad → Predefinidos.");
            return;
        }

        string? nombreElegido = await MostrarSelectorPlantillaAsync(vm.PlantillasDisponibles);
        // A null name means the selector was cancelled, and the entry is left unchanged.
        if (nombreElegido is not null)
        {
            vm.AplicarPlantilla(nombreElegido);
        }
    }

    private async void ViewModel_SolicitarConfirmarEliminar(object? sender, Action confirmarAccion)
    {
        bool confirmado = await MostrarConfirmacionAsync("Eliminar asiento", "¿Seguro que quieres eliminar este asiento y todos sus apuntes? Esta acción no se puede deshacer.");
        if (confirmado)
        {
            // The deletion runs only after confirmation, and any exception is shown through the
            // same notice path the view model uses instead of escaping this async void handler.
            try
            {
                confirmarAccion();
            }
            catch (Exception ex)
            {
                ViewModel_SolicitarAvisoIncidencia(this, ex.Message);
            }
        }
    }

    private void ViewModel_SolicitarAbrirExtracto(object? sender, string codCuenta)
    {
        // The statement receives a callback so that choosing a movement there can bring this
        // window back to that entry.
        var ventana = new ExtractoWindow(codCuenta, IrAAsientoDesdeExtracto);
        ventana.Show(this);
    }

    /// <summary>
    /// Desde el extracto: lleva Asientos a ese registro (pestaña Detalle) y trae
    /// la ventana al frente.
    /// </summary>
    private void IrAAsientoDesdeExtracto(DateTime fecha, int numero, string seccion)
    {
        if (DataContext is not AsientosViewModel vm)
        {
            return;
        }

        vm.IrAAsiento(fecha, numero, seccion);
        // 0=Registro | 1=Detalle | 2=Títulos | 3=Importes.
        TabsPrincipal.SelectedIndex = 1;
        // Activate brings this window to the front, since the call comes from the statement window
        // that currently has focus.
        this.Activate();
    }

    private void ViewModel_SolicitarAbrirAcumulados(object? sender, string codCuenta)
    {
        var ventana = new AcumuladosWindow(codCuenta);
        ventana.Show(this);
    }

    private void DebeLineaTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is not AsientosViewModel vm || !vm.IsEnEdicion)
        {
            return;
        }

        e.Handled = true;
        HaberLineaTextBox.Focus();
        HaberLineaTextBox.SelectAll();
    }

    private void HaberLineaTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Tab)
        {
            return;
        }

        if (DataContext is not AsientosViewModel vm || !vm.IsEnEdicion)
        {
            return;
        }

        // Tab con shift: se deja la navegación normal, sin aceptar la línea.
        if (e.Key == Key.Tab && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        e.Handled = true;
        // CanExecute is checked so an incomplete line is not submitted; the cursor still goes back
        // to the account field either way.
        if (vm.AceptarLineaActualCommand.CanExecute(null))
        {
            vm.AceptarLineaActualCommand.Execute(null);
        }

        // Returning to the account field after every Enter or Tab keeps quick entry flowing:
        // account, concept, debit, credit, then the next line.
        EnfocarCuentaLinea();
    }

    private void EnfocarCuentaLinea()
    {
        // Deferred for the same reason: after a line is accepted the grid reselects and refocuses,
        // and a direct focus call here would be overridden by that.
        Dispatcher.UIThread.Post(() => CuentaLineaLookup.EnfocarCodigo(), DispatcherPriority.Background);
    }

    private void AsientosGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not AsientosViewModel vm)
        {
            return;
        }

        // SelectedItem can be null or something other than a header when the double tap lands
        // outside a row, so the tap is ignored then.
        if (AsientosGrid.SelectedItem is not AsientoCabecera cabecera)
        {
            return;
        }

        vm.SeleccionarAsiento(cabecera);
        // 0=Registro | 1=Detalle | 2=Títulos | 3=Importes.
        TabsPrincipal.SelectedIndex = 1;
    }
}
