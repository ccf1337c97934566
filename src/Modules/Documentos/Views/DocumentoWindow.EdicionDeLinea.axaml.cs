/*
 * Partial class code behind a document window's line editor and its line grid. Enter moves focus
 * from article to quantity to price, and Enter on the price accepts the line; each step runs only
 * while the view model is editing a pending line. A detail grid switches between a six-row narrow
 * layout and a three-row wide one, using positions captured once from the markup and re-measured
 * on every resize. Opened wires handlers and restores the grid layout under a fixed key, which
 * Closing saves back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;

public partial class DocumentoWindow : Window
{
    private void SeleccionarLineaEnGridDesdeViewModel(DocumentoViewModel vm)
    {
    }

    /// <summary>
    /// Idempotent wiring of the line editor keys. The flag is set only after all three controls are
    /// found, so a call made before they exist can be retried later.
    /// </summary>
    private void ConectarNavegacionRapidaLinea()
    {
        if (_navegacionRapidaLineaHooked)
            return;

        var articulo = this.FindControl<TextBox>("LineaArticuloTextBox");
        var cantidad = this.FindControl<TextBox>("LineaCantidadTextBox");
        var precio = this.FindControl<ComboBox>("LineaPrecioComboBox");
        if (articulo == null || cantidad == null || precio == null)
            return;

        _navegacionRapidaLineaHooked = true;
        // Removing each handler before adding it keeps a handler from ever being attached twice.
        articulo.KeyDown -= LineaArticuloTextBox_KeyDown;
        articulo.KeyDown += LineaArticuloTextBox_KeyDown;
        cantidad.KeyDown -= LineaCantidadTextBox_KeyDown;
        cantidad.KeyDown += LineaCantidadTextBox_KeyDown;
        precio.KeyDown -= LineaPrecioTextBox_KeyDown;
        precio.KeyDown += LineaPrecioTextBox_KeyDown;
        // Elegir un precio en el combo también lo aplica a la línea.
        precio.SelectionChanged -= LineaPrecioComboBox_SelectionChanged;
        precio.SelectionChanged += LineaPrecioComboBox_SelectionChanged;
    }

    private void LineaArticuloTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter is left unhandled outside pending-line editing, so normal text box behaviour
        // applies there.
        if (DataContext is not DocumentoViewModel vm || !vm.IsEnEdicion || !vm.EditandoLineaPendiente)
            return;

        e.Handled = true;
        EnfocarCantidadDespuesDeArticulo(vm);
    }

    private void LineaCantidadTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        if (DataContext is not DocumentoViewModel vm || !vm.IsEnEdicion || !vm.EditandoLineaPendiente)
            return;

        e.Handled = true;
        EnfocarPrecioDespuesDeCantidad();
    }

    private void LineaPrecioComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo || DataContext is not DocumentoViewModel vm)
            return;

        // Only string items are applied. Afterwards the combo text is replaced by the view model's
        // resulting price, so the box shows the applied value rather than the raw item.
        if (combo.SelectedItem is not string texto)
            return;

        vm.AplicarPrecioDesdeComboTexto(texto);
        combo.Text = vm.LineaPrecio;
    }

    private void LineaPrecioTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // The guard runs before the key checks, so F6 and Enter both do nothing unless a pending
        // line is being edited.
        if (DataContext is not DocumentoViewModel vm || !vm.IsEnEdicion || !vm.EditandoLineaPendiente)
            return;

        if (e.Key == Key.F6)
        {
            e.Handled = true;
            // The dialog task is discarded so the key handler returns at once; the dialog stays
            // modal to the window.
            _ = MostrarDialogoPvpConIvaAsync(vm);
            return;
        }

        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        try
        {
            // The command is run only when it reports it can execute, so Enter on an incomplete
            // line is swallowed without effect.
            if (vm.AceptarLineaActualCommand.CanExecute(null))
                vm.AceptarLineaActualCommand.Execute(null);
        }
        catch (Exception) { }
    }

    private async Task MostrarDialogoPvpConIvaAsync(DocumentoViewModel vm)
    {
        // Falls back to this window when no top-level window is found.
        var padre = TopLevel.GetTopLevel(this) as Window ?? this;
        await new Views.PrecioDesglosadoDialog(vm.PvpConIvaFormateado).ShowDialog(padre);
    }

    private void EnfocarPrecioDespuesDeCantidad()
    {
        // Focus is posted at Background priority, so it moves only after the current key event has
        // finished being handled.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var precio = this.FindControl<ComboBox>("LineaPrecioComboBox");
                // A disabled price combo keeps focus on the quantity box.
                if (precio == null || !precio.IsEnabled)
                    return;

                precio.Focus();
            }
            catch (Exception) { }
        }, DispatcherPriority.Background);
    }

    private void ConectarBotonArticuloLinea()
    {
        if (_articuloLineaHooked)
            return;

        var button = this.FindControl<Button>("AbrirArticuloLineaButton");
        if (button == null)
            return;

        _articuloLineaHooked = true;
        button.Click -= AbrirArticuloLinea_Click;
        button.Click += AbrirArticuloLinea_Click;
    }

    private void EnfocarCantidadDespuesDeArticulo(DocumentoViewModel vm)
    {
        // The state is checked now, while the focus change itself is deferred.
        if (!vm.IsEnEdicion || !vm.EditandoLineaPendiente)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var cantidad = this.FindControl<TextBox>("LineaCantidadTextBox");
                if (cantidad == null || cantidad.IsReadOnly)
                    return;

                cantidad.Focus();
                cantidad.SelectAll();
            }
            catch (Exception) { }
        }, DispatcherPriority.Background);
    }

    private async void AbrirArticuloLinea_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm || !vm.IsEnEdicion)
            return;

        // The lookup opens with the current code, and a null result (no choice made) leaves the
        // line unchanged.
        var lookup = new ArticulosLineaLookupWindow(vm.LineaCodArticulo);
        var selected = await lookup.ShowDialog<ArticuloLineaLookupItem?>(this);
        if (selected == null)
            return;

        vm.LineaCodArticulo = selected.CodArticulo;
        // A blank description from the lookup keeps whatever description the line already had.
        if (!string.IsNullOrWhiteSpace(selected.Descripcion))
            vm.LineaDescripcion = selected.Descripcion;

        EnfocarCantidadDespuesDeArticulo(vm);
    }

    private void LineasGrid_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not DocumentoViewModel vm || !vm.IsEnEdicion)
            return;

        // Only Ctrl+Up and Ctrl+Down reorder lines. This handler is registered as tunnelling in
        // Opened, so it runs before the grid's own arrow-key handling.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        if (e.Key == Key.Up)
        {
            // The view model's selected line is synced from the grid first, so the move applies to
            // the row the user sees selected.
            SincronizarLineaSeleccionadaDesdeGrid(vm);
            vm.MoverLineaArriba();
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            SincronizarLineaSeleccionadaDesdeGrid(vm);
            vm.MoverLineaAbajo();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Maps each child's narrow position (row, column) to its wide row, column and span. For
    /// example, a child at narrow (2, 0) goes to wide row 1, column 8, span 1. The span of the wide
    /// (0, 3) entry is replaced in Aplicar by OcupaLaDescripcion.
    /// </summary>
    private static readonly Dictionary<(int Fila, int Columna), (int Nueva, int NuevaColumna, int Ocupa)> RepartoAncho = new()
    {
        [(0, 0)] = (0, 0, 1), [(0, 1)] = (0, 1, 1), [(0, 2)] = (0, 2, 1), [(0, 3)] = (0, 3, 10),
        [(5, 0)] = (0, 6, 1), [(5, 1)] = (0, 7, 1), [(5, 2)] = (0, 8, 1), [(5, 3)] = (0, 9, 1),
        [(1, 0)] = (1, 0, 1), [(1, 1)] = (1, 1, 1), [(1, 2)] = (1, 2, 1), [(1, 3)] = (1, 3, 1),
        [(1, 4)] = (1, 4, 1), [(1, 5)] = (1, 5, 1), [(2, 2)] = (1, 6, 1), [(2, 3)] = (1, 7, 1),
        [(2, 0)] = (1, 8, 1), [(2, 1)] = (1, 9, 1), [(2, 4)] = (1, 10, 1), [(2, 5)] = (1, 11, 1),
        [(4, 4)] = (1, 12, 1), [(4, 0)] = (2, 0, 1), [(4, 1)] = (2, 1, 1), [(3, 2)] = (2, 2, 1),
        [(3, 3)] = (2, 3, 1), [(3, 0)] = (2, 4, 1), [(3, 1)] = (2, 5, 1), [(4, 2)] = (2, 6, 1),
        [(4, 3)] = (2, 7, 1), [(3, 4)] = (2, 8, 1), [(3, 5)] = (2, 9, 4)
    };

    /// <summary>
    /// Captures each child's markup position as its narrow site. If any child has no table entry,
    /// the map is cleared and adaptive layout stays off, because RepartirDetalle and Aplicar return
    /// early on null.
    /// </summary>
    private void PrepararDetalleAdaptable()
    {
        if (this.FindControl<Grid>("DetalleLineaGrid") is not { } rejilla)
            return;

        _sitiosDetalle = new Dictionary<Control, (Sitio Estrecho, Sitio Ancho)>();
        foreach (Control hijo in rejilla.Children)
        {
            var sitio = new Sitio(Grid.GetRow(hijo), Grid.GetColumn(hijo), Grid.GetColumnSpan(hijo));
            if (!RepartoAncho.TryGetValue((sitio.Fila, sitio.Columna), out var ancho))
            {
                _sitiosDetalle = null;
                return;
            }
            _sitiosDetalle[hijo] = (sitio, new Sitio(ancho.Nueva, ancho.NuevaColumna, ancho.Ocupa));
        }

        // Medir antes de saber el ancho de la rejilla lo dejaría todo estrecho:
        // se vuelve a repartir cada vez que cambia de tamaño.
        rejilla.SizeChanged += (_, _) => ProgramarReparto();
        ProgramarReparto();
    }

    /// <summary>
    /// Coalesces resizes: the flag drops every request after the first until the posted reparto
    /// runs, so a burst of SizeChanged events triggers one layout pass.
    /// </summary>
    private void ProgramarReparto()
    {
        if (_repartoPendiente)
            return;
        _repartoPendiente = true;
        Dispatcher.UIThread.Post(() => { _repartoPendiente = false; RepartirDetalle(); }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Cuánto pide la forma ancha de la zona del detalle.
    /// </summary>
    public double AnchoQuePideElDetalleAncho { get; private set; }

    /// <summary>
    /// True when the wide, three-row form is in use.
    /// </summary>
    public bool DetalleEnTresFilas => _detalleAncho;

    private void RepartirDetalle()
    {
        if (_sitiosDetalle == null || this.FindControl<Grid>("DetalleLineaGrid") is not { } rejilla)
            return;
        double ancho = rejilla.Bounds.Width;
        // Before the first layout pass the width is zero. The skipped pass is redone when
        // SizeChanged fires.
        if (ancho <= 0)
            return;

        bool estabaAncha = _detalleAncho;
        // Se mide con la forma ancha puesta; si no cabe, se vuelve a la estrecha.
        Aplicar(rejilla, ancho: true);
        // An infinite measure gives the wide form's natural width, which is recorded even when the
        // narrow form ends up chosen.
        rejilla.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double pedido = rejilla.DesiredSize.Width;
        AnchoQuePideElDetalleAncho = pedido;

        // Para pasar a la ancha se piden 8 px de holgura; para seguir en ella basta con que quepa.
        bool cabe = estabaAncha ? pedido <= ancho : pedido + 8 <= ancho;
        if (!cabe)
            Aplicar(rejilla, ancho: false);

        _detalleAncho = cabe;
        rejilla.InvalidateMeasure();
    }

    private void Aplicar(Grid rejilla, bool ancho)
    {
        if (_sitiosDetalle == null)
            return;
        // Rows, columns and spacing are all replaced, and every child is moved, so the two forms
        // never mix.
        rejilla.ColumnDefinitions = new ColumnDefinitions(ancho ? ColumnasAncho : ColumnasEstrecho);
        rejilla.RowDefinitions = new RowDefinitions(ancho ? "Auto,Auto,Auto" : "Auto,Auto,Auto,Auto,Auto,Auto");
        rejilla.ColumnSpacing = ancho ? 8 : 10;

        foreach ((Control hijo, var sitios) in _sitiosDetalle)
        {
            var sitio = ancho ? sitios.Ancho : sitios.Estrecho;
            Grid.SetRow(hijo, sitio.Fila);
            Grid.SetColumn(hijo, sitio.Columna);
            // In the wide form, the description cell at row 0, column 3 takes its span from
            // OcupaLaDescripcion (10 or 3) rather than from the table.
            bool fila1 = ancho && sitio.Fila == 0 && sitio.Columna == 3;
            Grid.SetColumnSpan(hijo, fila1 ? OcupaLaDescripcion : sitio.Ocupa);
        }
    }

    private void AplicarColumnasOpcionales()
    {
        if (DataContext is not DocumentoViewModel vm)
            return;

        // Columns are matched by Tag. Columns with other tags are left as they are, and size and
        // colour share one flag.
        foreach (var col in LineasGrid.Columns)
        {
            switch (col.Tag as string)
            {
                case "ColComision":
                    col.IsVisible = vm.MostrarComisionLinea;
                    break;
                case "ColCoste":
                    col.IsVisible = vm.MostrarCosteLinea;
                    break;
                case "ColMargen":
                    col.IsVisible = vm.MostrarMargenLinea;
                    break;
                case "ColTalla":
                case "ColColor":
                    col.IsVisible = vm.DocumentoConTallas;
                    break;
            }
        }
    }

    /// <summary>
    /// Columnas que ocupa la descripción en la forma ancha: toda la fila
    /// cuando la línea no lleva lote ni tallas.
    /// </summary>
    private int OcupaLaDescripcion =>
        DataContext is not DocumentoViewModel vm || (!vm.MostrarLoteLinea && !vm.MostrarTallasLinea)
            ? 10 : 3;

    private async Task ElegirLoteLineaAsync(bool editando, string valorActual, System.Action<string, string> aplicar)
    {
        // Nothing opens without an article code.
        if (DataContext is not DocumentoViewModel vm || string.IsNullOrWhiteSpace(vm.LineaCodArticulo))
            return;

        var ventana = new Modules.Articulos.Views.ElegirLoteWindow(vm.LineaCodArticulo, vm.LineaCodAlmacen);
        await ventana.ShowDialog(this);
        // The dialog is shown even when not editing, but a choice is applied only while editing;
        // the second argument passed is always empty.
        if (editando && !string.IsNullOrWhiteSpace(ventana.Elegido))
            aplicar(ventana.Elegido!, string.Empty);
    }

    private void ReconectarErroresDocumento(object? sender, EventArgs e)
    {
        ConectarErroresDocumentoViewModel();
    }

    private void ActualizarCabecera(object? sender, EventArgs e)
    {
        PonerLaCabecera();
    }

    private void ActualizarColumnasOpcionales(object? sender, EventArgs e)
    {
        AplicarColumnasOpcionales();
    }

    private void DocumentoWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Below 860 pixels of window height, the document header is hidden.
        CabeceraDocumento.IsVisible = e.NewSize.Height >= 860;
    }

    private void DocumentoWindow_KeyUp(object? sender, KeyEventArgs e)
    {
        // On key release the current Shift state is recorded and mirrored to the view model.
        _shiftPulsadoActualmente = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (DataContext is DocumentoViewModel vm)
            vm.ShiftPulsadoParaDescripcionAmpliada = _shiftPulsadoActualmente;
    }

    private void DocumentoWindow_Opened(object? sender, EventArgs e)
    {
        if (EmpezarConUnoNuevo)
            Dispatcher.UIThread.Post(() => NuevoDocumento_Click(this, new RoutedEventArgs()), DispatcherPriority.Background);
        // Tunnel routing lets the Ctrl+arrow handler see keys before the grid's inner elements.
        LineasGrid.AddHandler(KeyDownEvent, LineasGrid_KeyDown, RoutingStrategies.Tunnel);
        PrepararDetalleAdaptable();
        ConectarBotonImprimirDocumento();
        ConectarBotonSalirDocumento();
        ConectarBotonArticuloLinea();
        ConectarBotonNuevoDocumento();
        ConectarBotonEliminarDocumento();
        ConectarNavegacionRapidaLinea();
        ConectarErroresDocumentoViewModel();
        if (DataContext is DocumentoViewModel vm)
            SeleccionarLineaEnGridDesdeViewModel(vm);
        // Restores the column layout under the same key that Closing saves it to.
        DataGridLayoutService.AplicarDiseno(LineasGrid, "DocumentoWindow.LineasGrid");
        _ventanaAbierta = true;
        // The article focus request is consumed once, after the window is marked open.
        if (_enfocarArticuloAlAbrir)
        {
            _enfocarArticuloAlAbrir = false;
            EnfocarArticuloNuevaLinea();
        }
    }

    private void EmpezarDocumentoNuevo()
    {
        NuevoDocumento_Click(this, new RoutedEventArgs());
    }

    private void DocumentoWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Saved on Closing, while the grid still exists, using the key restored in Opened.
        DataGridLayoutService.GuardarDiseno(LineasGrid, "DocumentoWindow.LineasGrid");
    }

    private void DocumentoWindow_Closed(object? sender, EventArgs e)
    {
        // Undoes the error wiring done in Opened.
        DesconectarErroresDocumentoViewModel();
    }

    /// <summary>
    /// Immediate counterparts of the deferred focus helpers. Each skips a read-only box or a
    /// disabled combo, and the text boxes have their content selected so typing replaces it.
    /// </summary>
    private void EnfocarArticuloLineaAhora()
    {
        try
        {
            var articulo = this.FindControl<TextBox>("LineaArticuloTextBox");
            if (articulo == null || articulo.IsReadOnly)
                return;

            articulo.Focus();
            articulo.SelectAll();
        }
        catch (Exception) { }
    }

    private void EnfocarPrecioLineaAhora()
    {
        try
        {
            var precio = this.FindControl<ComboBox>("LineaPrecioComboBox");
            if (precio == null || !precio.IsEnabled)
                return;

            precio.Focus();
        }
        catch (Exception) { }
    }

    private void EnfocarCantidadLineaAhora()
    {
        try
        {
            var cantidad = this.FindControl<TextBox>("LineaCantidadTextBox");
            if (cantidad == null || cantidad.IsReadOnly)
                return;

            cantidad.Focus();
            cantidad.SelectAll();
        }
        catch (Exception) { }
    }

    /// <summary>Fila, columna y columnas que ocupa un control en la rejilla del detalle.</summary>
    private readonly record struct Sitio(int Fila, int Columna, int Ocupa);
}
