/*
 * Builds the action panel of the bank reconciliation window for one movement row, picking a
 * sub-panel by the action index. Before building, it pins the selection with FijarSeleccion and
 * checks that the pinned row `_seleccionada` and the grid's `SelectedItem` agree. If they
 * disagree, it shows a warning instead of any action. Each builder adds controls to `_panelAccion`
 * and wires click handlers that read the shared fields (`_propuestaActual`, `_seleccionada`,
 * `_grid`) when clicked. These handlers then call the repositories, reload with CargarMovimientos
 * and report through Status.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SolvaDor.Shared;
using SolvaDor.Shared.Controls;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
    /// <summary>
    /// Entry point after the movements are reloaded. It re-pins whatever the grid now has selected
    /// and then rebuilds with the combo's current index.
    /// </summary>
    private void ReconstruirPanelAccionTrasRecarga()
    {
        // Antes de reconstruir, fijar el ítem realmente seleccionado, para no
        // quedarse operando sobre uno viejo.
        if (_grid.SelectedItem is MovimientoFila seleccionActual)
        {
            // Pinning must happen before the rebuild so the mismatch check below compares against
            // the current grid row.
            FijarSeleccion(seleccionActual);
        }
        // No index is passed, so the rebuild reads `_comboAccion.SelectedIndex`.
        ReconstruirPanelAccion();
    }

    /// <summary>
    /// When indiceAccion is null the combo's SelectedIndex is used; a caller can pass an explicit
    /// index instead.
    /// </summary>
    private void ReconstruirPanelAccion(int? indiceAccion = null)
    {
        int indice = indiceAccion ?? _comboAccion.SelectedIndex;
        // Every rebuild starts from an empty panel, so controls from the previous action or row
        // never pile up.
        _panelAccion.Children.Clear();
        if (_seleccionada == null)
        {
            // Defensa: si no hay fila fijada, reparar desde el SelectedItem de la
            // rejilla; si tampoco ahí hay una fila real, se muestra un aviso.
            if (_grid.SelectedItem is MovimientoFila realSeleccionado)
            {
                // Recovery path: the grid still has a real row, so it is adopted and the build
                // continues below.
                TrazaConciliacion($"ReconstruirPanelAccion: _seleccionada era null pero _grid.SelectedItem SÍ tiene una fila real (\"{realSeleccionado.Concepto}\") -- se adopta sin tocar el desplegable de Acción.");
                // The non-null assertion further down relies on this call having set
                // `_seleccionada`.
                FijarSeleccion(realSeleccionado);
            }
            else
            {
                // Neither source has a row, so only a gray hint is shown and no action is offered.
                TrazaConciliacion("ReconstruirPanelAccion: _seleccionada era null Y _grid.SelectedItem tampoco tiene una fila real -- se muestra el aviso genérico (\"Esta fila resaltada puede no ser una selección real...\").");
                _panelAccion.Children.Add(new TextBlock
                {
                    Text = LanguageService.T("Bancos.Conciliacion.NingunaSeleccionRealAviso", "Esta fila resaltada puede no ser una selección real (la rejilla a veces resalta una fila por su cuenta al cargar o filtrar). Haz clic directamente sobre la fila que quieras antes de elegir una acción."),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = Avalonia.Media.Brushes.Gray
                });
                // Leaves the panel holding just the hint.
                return;
            }
        }

        // Safe to dereference here only because the branch above either pinned a row or returned.
        MovimientoFila filaDesalineada = _seleccionada!;
        MovimientoFila? filaResaltada = _grid.SelectedItem as MovimientoFila;
        // The trace compares object references, while the guard below compares CodMovimiento. A
        // reloaded copy of the same movement therefore logs DIFIEREN but still passes the guard.
        TrazaConciliacion($"ReconstruirPanelAccion: indice={indice} fila(_seleccionada)=\"{filaDesalineada.Concepto}\" (Cod={filaDesalineada.Mov.CodMovimiento}) _grid.SelectedItem=\"{filaResaltada?.Concepto ?? "(null)"}\" (Cod={filaResaltada?.Mov.CodMovimiento.ToString() ?? "-"}) -- {(ReferenceEquals(filaDesalineada, filaResaltada) ? "COINCIDEN" : "*** DIFIEREN ***")}");

        // Si la fila resaltada en la rejilla no es la fijada, no se construye el
        // panel: se muestra un aviso en vez de arriesgarse a aplicar la acción
        // sobre el movimiento equivocado.
        if (filaResaltada != null && filaResaltada.Mov.CodMovimiento != filaDesalineada.Mov.CodMovimiento)
        {
            // Reached only when the grid highlights a row whose CodMovimiento differs from the
            // pinned one. A null SelectedItem does not block, because no other row contradicts the
            // pin.
            _panelAccion.Children.Add(new TextBlock
            {
                Text = string.Format(LanguageService.T("Bancos.Conciliacion.SeleccionDesincronizadaAviso", "La fila resaltada en la rejilla (\"{0}\") no coincide con la fila sobre la que se iba a mostrar la acción (\"{1}\"). Por seguridad no se muestra ninguna acción, para no arriesgarse a aplicarla sobre el movimiento equivocado. Haz clic de nuevo, directamente, sobre la fila que quieras (si hace falta, haz clic antes en otra fila distinta y luego en la que quieras) y vuelve a elegir la acción."), filaResaltada.Concepto, filaDesalineada.Concepto),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Avalonia.Media.Brushes.Red
            });
            return;
        }

        // The indices follow the order of the combo items. For example, 1 builds the invoice
        // search and 9 the split panel. Any index outside 0–9, including -1, matches no case and
        // leaves the panel empty.
        try { switch (indice)
            {
                case 0: ConstruirPanelConciliar(filaDesalineada); break;
                case 1: ConstruirPanelBuscarFactura(filaDesalineada); break;
                case 2: ConstruirPanelPendienteFactura(filaDesalineada); break;
                case 3: ConstruirPanelCrearFactura(filaDesalineada); break;
                case 4: ConstruirPanelClasificar(filaDesalineada); break;
                case 5: ConstruirPanelPendienteIdentificar(filaDesalineada); break;
                case 6: ConstruirPanelTraspaso(filaDesalineada); break;
                case 7: ConstruirPanelDuplicado(filaDesalineada); break;
                case 8: ConstruirPanelDeshacer(filaDesalineada); break;
                case 9: ConstruirPanelDividir(filaDesalineada); break;
            } }
        catch (Exception ex)
        {
            // Red de seguridad: si construir el panel falla, se deja el mensaje
            // visible en el mismo panel, en vez de propagarse al manejador del
            // desplegable y no ver nada.
            _panelAccion.Children.Clear();
            // The builder may have added some controls before throwing, so the panel is cleared
            // again and only the red message remains.
            _panelAccion.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.ErrorPanelAccion", "No se ha podido mostrar esta acción") + ": " + ex.Message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Avalonia.Media.Brushes.Red
            });
        }
    }

    /// <summary>
    /// A button is offered only when the current proposal matched a receipt or a rule; any other
    /// proposal type, or none, gets a gray hint.
    /// </summary>
    private void ConstruirPanelConciliar(MovimientoFila fila)
    {
        bool hayPropuesta = _propuestaActual is not null
            && _propuestaActual.Tipo is TipoPropuesta.ReciboCoincidente or TipoPropuesta.ReglaCoincidente;
        if (!hayPropuesta)
        {
            _panelAccion.Children.Add(new TextBlock { Text = LanguageService.T("Bancos.Conciliacion.SinPropuesta", "No hay ninguna propuesta automática para este movimiento -- elige otra acción."), TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Avalonia.Media.Brushes.Gray });
            return;
        }

        var boton = new Button { Content = LanguageService.T("Bancos.Conciliacion.BotonConciliar", "Conciliar") };
        // The lambda captures fila but reads `_propuestaActual` at click time. If the proposal
        // changes after the build, the click uses the new proposal.
        boton.Click += (_, _) => EjecutarConciliarConPropuesta(fila);
        Colorear(boton, ColorVerde);
        _panelAccion.Children.Add(boton);
    }

    /// <summary>
    /// Applies the current proposal to the row's movement. A receipt match reconciles against a
    /// pending receipt; a rule match classifies to the proposal's account.
    /// </summary>
    private void EjecutarConciliarConPropuesta(MovimientoFila fila)
    {
        // The working account is also required; without a proposal or an account the click does
        // nothing.
        if (_propuestaActual is null || ObtenerCuentaTrabajo() is not CuentaBancoPropia cuentaTrabajo)
        {
            return; // No debería pasar (el panel no se construiría), por si acaso.
        }
        try
        {
            // The code is captured before CargarMovimientos so the notice afterwards refers to the
            // movement that was acted on.
            int codMovimientoTxt = fila.Mov.CodMovimiento;

            if (_propuestaActual.Tipo == TipoPropuesta.ReciboCoincidente)
            {
                // Se busca el recibo concreto según el tercero sea cliente o proveedor.
                bool esTerceroCartera = _propuestaActual.TipoDocumento == TipoDocumentoConciliado.ReciboCliente;
                // Same status values as the manual receipt search, so only receipts that search
                // would also list can be picked up.
                EfectosFiltro filtro = new()
                {
                    CodTercero = _propuestaActual.CodTercero,
                    EstadoCobroPago = 0,
                    EstadoImpresion = 2,
                };
                // The proposal is matched on section, invoice and receipt number, and the first
                // match wins. Null means the receipt no longer passes the pending filter.
                ReciboDocumento? recibo = _reciboRepository
                    .Buscar(esTerceroCartera, filtro)
                    .FirstOrDefault(r => r.Seccion == _propuestaActual.Seccion
                        && r.NumFactura == _propuestaActual.NumFactura
                        && r.NumRecibo == _propuestaActual.NumRecibo);
                if (recibo is null)
                {
                    // Stops before anything is written, so a receipt settled elsewhere is not
                    // reconciled twice.
                    Status(LanguageService.T("Bancos.Conciliacion.ReciboNoEncontrado", "El recibo propuesto ya no está pendiente (puede que se haya cobrado/pagado desde otra pantalla)."), true);
                    return;
                }
                // Captura defensiva: deja en el log sobre qué movimiento se aplica.
                MovimientoFila? filaResaltada = _grid.SelectedItem as MovimientoFila;
                // The log records the closure row, the pinned row, the grid row and the receipt
                // together, so a mismatch can be traced afterwards.
                TrazaConciliacion($"EjecutarConciliarConPropuesta: fila(closure)=\"{fila.Concepto}\" (Cod={codMovimientoTxt}) _seleccionada=\"{_seleccionada?.Concepto ?? "(null)"}\" (Cod={_seleccionada?.Mov.CodMovimiento.ToString() ?? "-"}) _grid.SelectedItem=\"{filaResaltada?.Concepto ?? "(null)"}\" (Cod={filaResaltada?.Mov.CodMovimiento.ToString() ?? "-"}) recibo=Factura {recibo.NumFactura}/Recibo {recibo.NumRecibo} Importe={recibo.Importe} Tercero={recibo.CodTercero}");

                // A blank or whitespace cost-centre code is sent as null rather than as an empty
                // code. The proposal's confidence is passed along too.
                _repository.ConciliarConRecibo(fila.Mov, esTerceroCartera, recibo, cuentaTrabajo.CodCuentaBanco, string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code) ? null : _lookupCentroCosteRapido.Code, _propuestaActual.Confianza);
            }
            else if (_propuestaActual.Tipo == TipoPropuesta.ReglaCoincidente)
            {
                // The rule supplies the account and cost centre, while the movement type is kept
                // from the movement itself.
                _repository.ClasificarMovimiento(fila.Mov, cuentaTrabajo.CodCuentaBanco, _propuestaActual.CodCuenta, fila.Mov.TipoMovimiento, _propuestaActual.CodCentroCoste);
            }
            // The reload happens only after a successful write, so a failed call leaves the grid
            // as it was.
            CargarMovimientos();
            AvisarAsientoGenerado(codMovimientoTxt, LanguageService.T("Bancos.Conciliacion.Conciliado", "Movimiento conciliado."));
        }
        catch (Exception ex)
        {
            // Any repository or lookup exception lands in the status bar instead of escaping the
            // click handler.
            Status(ex.Message, true);
        }
    }

    /// <summary>
    /// Manual reconciliation against a pending receipt: choose a customer or supplier, search that
    /// party's receipts up to the movement amount, and reconcile or attach to one.
    /// </summary>
    private void ConstruirPanelBuscarFactura(MovimientoFila fila)
    {
        // Example: an Importe of -150.00 gives importeMovimiento 150 and esCobro false, so
        // Proveedor starts checked. An amount of zero counts as a collection.
        decimal importeMovimiento = Math.Abs(fila.Mov.Importe);
        bool esCobro = fila.Mov.Importe >= 0m;

        RadioButton radioCliente;
        var tipoPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        tipoPanel.Children.Add(radioCliente = new RadioButton { Content = LanguageService.T("Bancos.Conciliacion.Cliente", "Cliente"), GroupName = "TerceroBuscar", IsChecked = esCobro });
        RadioButton radioProveedorPanel = new() { Content = LanguageService.T("Bancos.Conciliacion.Proveedor", "Proveedor"), GroupName = "TerceroBuscar", IsChecked = !esCobro };
        tipoPanel.Children.Add(radioProveedorPanel);
        _panelAccion.Children.Add(tipoPanel);


        var lookupTercero = new LookupBox { CodeWidth = 90, DescriptionWidth = 200, ForceEditable = true };
        ActualizarLookupTercero(radioCliente, lookupTercero);
        _panelAccion.Children.Add(lookupTercero);

        // Declared early so the radio handlers can capture it. They are attached after IsChecked
        // is set, so they only run on later user changes, by which time the grid exists.
        DataGrid? gridRecibos = null;

        var sugerenciasTexto = new TextBlock { IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Avalonia.Media.Brushes.Gray };
        var sugerenciasPanel = new WrapPanel { Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        _panelAccion.Children.Add(sugerenciasTexto);
        _panelAccion.Children.Add(sugerenciasPanel);
        // Las sugerencias de tercero por importe (y su búsqueda de recibos al elegir una).
        var sugerencias = new BuscarFacturaContexto { radioCliente = radioCliente, lookupTercero = lookupTercero, sugerenciasPanel = sugerenciasPanel, sugerenciasTexto = sugerenciasTexto, ventana = this, importeMovimiento = importeMovimiento, fila = fila };

        // A switch of side invalidates the party code, the suggestions and the listed receipts.
        // One click flips both radios, so this work runs once for each handler.
        radioCliente.IsCheckedChanged += (_, _) => { lookupTercero.Code = string.Empty; ActualizarLookupTercero(radioCliente, lookupTercero); sugerencias.ActualizarSugerenciasTercero(); gridRecibos!.ItemsSource = null; };
        radioProveedorPanel.IsCheckedChanged += (_, _) => { lookupTercero.Code = string.Empty; ActualizarLookupTercero(radioCliente, lookupTercero); sugerencias.ActualizarSugerenciasTercero(); gridRecibos!.ItemsSource = null; };

        // Initial suggestions for the side preselected from the amount's sign.
        sugerencias.ActualizarSugerenciasTercero();

        gridRecibos = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserResizeColumns = true, Height = 140, GridLinesVisibility = DataGridGridLinesVisibility.All, SelectionMode = DataGridSelectionMode.Single };
        // The context gets the grid so that choosing a suggested party can fill it.
        sugerencias.gridRecibos = gridRecibos;
        gridRecibos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Conciliacion.Col.Factura", "Factura"), Binding = new Avalonia.Data.Binding("Recibo.NumFactura"), Width = new DataGridLength(AnchoImportePago) });
        gridRecibos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Conciliacion.Col.Recibo", "Recibo"), Binding = new Avalonia.Data.Binding("Recibo.NumRecibo"), Width = new DataGridLength(72) });
        gridRecibos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Conciliacion.Col.ImporteRecibo", "Importe"), Binding = new Avalonia.Data.Binding("Recibo.Importe") { StringFormat = "{0:N2}" }, Width = new DataGridLength(85) });
        gridRecibos.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Conciliacion.Col.Vencimiento", "Vto."), Binding = new Avalonia.Data.Binding("Recibo.FechaVencimiento") { StringFormat = "{0:dd/MM/yyyy}" }, Width = new DataGridLength(100) });

        // Colorear cada fila al pintarla, leyendo su propiedad calculada
        // ColorFondo, sin importar en qué orden vengan las filas.
        var estiloFila = new Avalonia.Styling.Style(x => x.OfType<DataGridRow>());
        // The row background is bound to each ReciboFilaCandidata's ColorFondo, so the colour
        // follows the item and not the row position.
        estiloFila.Setters.Add(new Avalonia.Styling.Setter(
            Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
            new Avalonia.Data.Binding(nameof(ReciboFilaCandidata.ColorFondo))));
        gridRecibos.Styles.Add(estiloFila);

        _panelAccion.Children.Add(gridRecibos);

        var botonBuscar = new Button { Content = LanguageService.T("Bancos.Conciliacion.BuscarRecibos", "Buscar recibos pendientes") };
        Colorear(botonBuscar, ColorGris);
        botonBuscar.Click += (_, _) =>
        {
            try
            {
                // Missing account throws here and is shown by the catch below.
                CuentaBancoPropia cuentaTrabajo = ObtenerCuentaTrabajo() ?? throw new InvalidOperationException("No hay ninguna cuenta.");
                string codTercero = lookupTercero.Code;
                bool clienteElegido = radioCliente.IsChecked == true;
                bool esCobroActual = fila.Mov.Importe >= 0m;
                // Example: an Importe of +200 with Proveedor chosen gives clienteElegido false and
                // esCobroActual true. That is a mismatch, so no search runs.
                bool coincideConElMovimiento = clienteElegido == esCobroActual;
                if (!coincideConElMovimiento) { Status(LanguageService.T("Bancos.Conciliacion.AvisoDireccionNoCoincide", "El tipo de tercero elegido no coincide con el signo del movimiento (si elige cliente, el signo tiene que ser positivo; si elige proveedor, negativo). No se buscan recibos -- revisa qué pestaña ha elegido."), true); return; }
                // Keeps receipts whose absolute amount does not exceed the movement's, sorted by
                // due date ascending. Example: for a movement of 150, receipts of 100 and 150 stay
                // and one of 180 is dropped.
                Cartera.Models.ReciboDocumento[] recibos = [.. _reciboRepository.Buscar(clienteElegido, new EfectosFiltro { CodTercero = codTercero, EstadoCobroPago = 0, EstadoImpresion = 2 }).Where(r => Math.Abs(r.Importe) <= importeMovimiento)
                    // No se descartan los "borrador" (Anulado=1): solo se avisa cuando
                    // el usuario pulsa el botón, no se ocultan.
                    .OrderBy(r => r.FechaVencimiento)];
                // Each receipt is wrapped with the movement amount so its row can work out its own
                // ColorFondo.
                gridRecibos.ItemsSource = recibos.Select(r => new ReciboFilaCandidata(r, importeMovimiento)).ToArray();
                // An empty message clears the status line when receipts were found.
                Status(recibos.Length == 0 ? LanguageService.T("Bancos.Conciliacion.SinRecibos", "No hay recibos pendientes de ese tercero sin cobrar ni pagar.") : string.Empty, true);
            }
            catch (Exception ex) { Status(ex.Message, true); }
        };
        _panelAccion.Children.Add(botonBuscar);

        var botonConciliar = new Button { Content = LanguageService.T("Bancos.Conciliacion.ConciliarConEste", "Conciliar con el seleccionado") };
        Colorear(botonConciliar, ColorVerde);
        botonConciliar.Click += (_, _) =>
        {
            // No ejecutar si el movimiento de la fila no es el seleccionado.
            if (!ReferenceEquals(fila, _seleccionada))
            {
                // This is a reference comparison. After a reload `_seleccionada` can be a new
                // object even for the same movement, so a button from a stale panel does nothing
                // silently.
                return;
            }

            // The grid's selected receipt and the radio side are read at click time.
            ConciliarReciboSeleccionado(gridRecibos, radioCliente, fila);
        };
        _panelAccion.Children.Add(botonConciliar);

        var botonAdjuntar = new Button { Content = LanguageService.T("Bancos.Conciliacion.AdjuntarFactura", "Adjuntar a esta factura...") };
        Colorear(botonAdjuntar, ColorGris);
        // Works from whichever receipt is selected in the grid and the side currently chosen.
        botonAdjuntar.Click += (_, _) => AbrirAdjuntosFacturaRecibo(gridRecibos, radioCliente);
        _panelAccion.Children.Add(botonAdjuntar);
    }

    /// <summary>
    /// Marks the movement as awaiting an invoice from a chosen party. It has the same side radios
    /// and party lookup as the search panel, but no receipt grid.
    /// </summary>
    private void ConstruirPanelPendienteFactura(MovimientoFila fila)
    {
        bool esCobro = fila.Mov.Importe >= 0m;

        RadioButton radioCliente;
        var tipoPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        tipoPanel.Children.Add(radioCliente = new RadioButton { Content = LanguageService.T("Bancos.Conciliacion.Cliente", "Cliente"), GroupName = "TerceroPendFactura", IsChecked = esCobro });
        RadioButton radioProveedorPanel = new() { Content = LanguageService.T("Bancos.Conciliacion.Proveedor", "Proveedor"), GroupName = "TerceroPendFactura", IsChecked = !esCobro };
        tipoPanel.Children.Add(radioProveedorPanel);
        _panelAccion.Children.Add(tipoPanel);

        var lookupTercero = new LookupBox { CodeWidth = 90, DescriptionWidth = 200, ForceEditable = true };
        ActualizarLookupTercero(radioCliente, lookupTercero);

        // Switching side empties the party code, since a customer code is meaningless as a
        // supplier.
        radioCliente.IsCheckedChanged += (_, _) => { lookupTercero.Code = string.Empty; ActualizarLookupTercero(radioCliente, lookupTercero); };
        radioProveedorPanel.IsCheckedChanged += (_, _) => { lookupTercero.Code = string.Empty; ActualizarLookupTercero(radioCliente, lookupTercero); };
        _panelAccion.Children.Add(lookupTercero);

        var botonMarcar = new Button { Content = LanguageService.T("Bancos.Conciliacion.MarcarPendFactura", "Marcar pendiente de factura") };
        Colorear(botonMarcar, ColorNaranja);
        botonMarcar.Click += (_, _) =>
        {
            try
            {
                bool clienteElegido = radioCliente.IsChecked == true;
                bool esCobroActual = fila.Mov.Importe >= 0m;
                bool coincideConElMovimiento = clienteElegido == esCobroActual;
                // Same sign check as the receipt search: the customer side needs a non-negative
                // amount and the supplier side a negative one.
                if (!coincideConElMovimiento) { Status(LanguageService.T("Bancos.Conciliacion.AvisoDireccionNoCoincide", "El tipo de tercero elegido no coincide con el signo del movimiento (si elige cliente, el signo tiene que ser positivo; si elige proveedor, negativo). No se marca -- revise qué pestaña ha elegido."), true); return; }
                MarcarPendienteFacturaDesdePanel(fila, radioCliente, lookupTercero);
            }
            catch (Exception ex) { Status(ex.Message, true); }
        };
        _panelAccion.Children.Add(botonMarcar);

        // The arguments are the button text, a confirmation template with the count as {0}, a
        // check that a party is entered, the per-row marking action and a summary template of
        // updated over total. The lambdas read the radios and lookup at run time, not at build
        // time.
        AgregarBotonAplicarATodos(
            LanguageService.T("Bancos.Conciliacion.MarcarPendFactura", "Marcar pendiente de factura"),
            LanguageService.T("Bancos.Conciliacion.ConfirmarPendFacturaTodos", "Se marcarán {0} movimientos como pendientes de factura del mismo cliente/proveedor. ¿Continuar?"),
            () => TerceroIndicado(lookupTercero),
            grupoFila => MarcarFilaPendienteFactura(grupoFila, radioCliente, lookupTercero),
            LanguageService.T("Bancos.Conciliacion.MarcadosOk", "{0} de {1} movimientos actualizados."));
    }

    // =====================================================================
    // Acción: Crear factura
    // =====================================================================

    private void ConstruirPanelCrearFactura(MovimientoFila fila)
    {
        // Nothing is reconciled here; the hint sends the user back to the invoice search once the
        // invoice exists.
        _panelAccion.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Bancos.Conciliacion.CrearFacturaAyuda", "Se abrirá Factura Directa. Cuando la factura exista, vuelve aquí y usa \"Buscar factura existente\" para conciliar este movimiento con ella."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brushes.Gray
        });
        var boton = new Button { Content = LanguageService.T("Bancos.Conciliacion.AbrirFacturaDirecta", "Abrir Factura Directa") };
        // Only opens the invoice screen for this row; the panel itself writes nothing.
        boton.Click += (_, _) => AbrirFacturaDirecta(fila);
        Colorear(boton, ColorAzul);
        _panelAccion.Children.Add(boton);
    }
}
