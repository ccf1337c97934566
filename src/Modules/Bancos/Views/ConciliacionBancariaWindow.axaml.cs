/*
 * Drives the bank reconciliation window. It loads the active own bank accounts into the account
 * combo. For the chosen account and date range it reads the movements, pre-computes a match
 * confidence for the pending ones, and shows the filtered and date-sorted result in the grid and
 * counter. It derives the balance tiles by chaining same-day movements through their running
 * balance, and builds the action panel when a row is selected. `CargarMovimientos` fills `_todas`
 * and the rule, alias, supplier and client caches that `FijarSeleccion` later reuses, so proposals
 * for a selected row depend on a prior load. Reentry flags and loop detectors stop cascades of UI
 * events from freezing the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using Npgsql;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
    /// <summary>
    /// Rebuilds `_cuentas` from the repository, keeping only active accounts, and tries to keep the
    /// account that was selected before the reload.
    /// </summary>
    private void CargarCuentas()
    {
        TrazaConciliacion("CargarCuentas() INICIO.");
        try
        {
            // Read before `_cuentas.Clear()`, because the combo is bound to `_cuentas` and its
            // selection cannot be relied on once the list is emptied; `_cuentaActual` covers the
            // case where the combo had no selection.
            var codigoPrevio = (_comboCuenta.SelectedItem as CuentaBancoPropia)?.CodCuentaBanco
                ?? _cuentaActual?.CodCuentaBanco;
            _cuentas.Clear();
            var todasLasCuentas = _repository.ObtenerCuentasBanco();
            TrazaConciliacion($"CargarCuentas(): ObtenerCuentasBanco() devuelve {todasLasCuentas.Count} fila(s) en total: {string.Join(" | ", todasLasCuentas.Select(c => $"{c.CodCuentaBanco}/Activa={c.Activa}"))}");
            foreach (var cuenta in todasLasCuentas.Where(c => c.Activa))
            {
                _cuentas.Add(cuenta);
            }
            TrazaConciliacion($"CargarCuentas(): {_cuentas.Count} cuenta(s) activa(s) tras el filtro (codigoPrevio='{codigoPrevio ?? "(ninguno)"}').");
            if (_cuentas.Count > 0)
            {
                // Matched by code rather than by reference, so the reloaded account objects are
                // found. If the previous account is now inactive or gone (for example code "C2"
                // deactivated), the first active account is chosen instead.
                var cuentaElegida = codigoPrevio != null
                    ? _cuentas.FirstOrDefault(c => c.CodCuentaBanco == codigoPrevio) ?? _cuentas[0]
                    : _cuentas[0];
                _comboCuenta.SelectedItem = cuentaElegida;
                TrazaConciliacion($"CargarCuentas(): tras asignar SelectedItem={DescribirCuenta(cuentaElegida)}, se lee ahora como {DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)} (SelectedIndex={_comboCuenta.SelectedIndex}, IsEnabled={_comboCuenta.IsEnabled}, IsVisible={_comboCuenta.IsVisible}, ItemsSource sigue siendo _cuentas={ReferenceEquals(_comboCuenta.ItemsSource, _cuentas)}).");
                ActualizarDiagnosticoCuenta();
            }
            else
            {
                // With no active accounts the combo is left empty, and `CargarMovimientos` will
                // then exit early, because `_cuentaActual` cannot be found in the empty
                // `_cuentas`.
                Status(LanguageService.T("Bancos.Conciliacion.SinCuentas", "No hay ninguna cuenta bancaria propia dada de alta -- créala en Tablas → Financieras → Cuentas bancarias propias."), true);
            }
        }
        catch (Exception ex)
        {
            TrazaConciliacion($"CargarCuentas(): EXCEPCIÓN -- {ex}");
            Status($"{LanguageService.T("Bancos.Conciliacion.ErrorCargarCuentas", "Error cargando cuentas bancarias")}: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Reloads every movement of the current account and date range, then refreshes grid, tiles and
    /// status. `_cargandoMovimientos` turns away nested calls triggered while a load is running,
    /// and more than 5 calls within one second are cut off by `BucleDetectado`.
    /// </summary>
    private void CargarMovimientos()
    {
        TrazaConciliacion($"CargarMovimientos() INICIO. cargandoMovimientos={_cargandoMovimientos} recargasSeguidas={_recargasPesadasSeguidas} SelectedItem={DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)} _cuentaActual={DescribirCuenta(_cuentaActual)}");
        if (_cargandoMovimientos)
        {
            TrazaConciliacion("CargarMovimientos() SALIDA -- ya había una carga en curso (_cargandoMovimientos).");
            return;
        }
        // Cinturón de seguridad: detecta un bucle de recargas consecutivas muy rápidas y lo corta en lugar de
        // congelar la aplicación.
        if (BucleDetectado(ref _ultimaRecargaPesada, ref _recargasPesadasSeguidas, maximoEn1Segundo: 5))
        {
            TrazaConciliacion("CargarMovimientos() SALIDA -- BucleDetectado.");
            return;
        }

        // Si el combo no tiene selección en este instante, se repone la última cuenta cargada antes de seguir.
        var cuenta = _comboCuenta.SelectedItem as CuentaBancoPropia;
        if (cuenta is null)
        {
            // `_cuentaActual` is only reused if it is still in the reloaded account list, so a
            // deactivated account is never silently reloaded.
            if (_cuentaActual is not null && _cuentas.Contains(_cuentaActual))
            {
                cuenta = _cuentaActual;
                ReponerSeleccionCuenta(cuenta);
            }
            else
            {
                TrazaConciliacion("CargarMovimientos() SALIDA -- sin cuenta seleccionada ni _cuentaActual disponible.");
                return;
            }
        }
        TrazaConciliacion($"CargarMovimientos() CONTINUA con cuenta={DescribirCuenta(cuenta)} -- va a leer Reglas/Alias/Proveedores/Clientes/Movimientos.");

        // Set only after all early exits; the `finally` clears it even when the repository throws,
        // so a failed load does not block later ones.
        _cargandoMovimientos = true;
        try
        {
            _cuentaActual = cuenta;
            // Time parts are dropped; an empty picker gives null and is passed to the repository
            // as is. The applied range is remembered separately from the pickers, which can change
            // afterwards.
            var desde = _fechaDesde.SelectedDate?.Date;
            var hasta = _fechaHasta.SelectedDate?.Date;
            _desdeAplicado = desde;
            _hastaAplicado = hasta;
            _todas.Clear();
            // Rules, aliases, suppliers and clients are read once per load, both for the per-row
            // confidence below and as caches for `FijarSeleccion`, so selecting a row does not
            // re-read them.
            var reglas = _repository.ObtenerReglas();
            var alias = _repository.ObtenerAlias();
            var proveedoresConIban = new AccessProveedorRepository().ObtenerTodos();
            var clientesConIban = new AccessClienteRepository().ObtenerTodos();
            _reglasCache = reglas;
            _aliasCache = alias;
            _proveedoresCache = proveedoresConIban;
            _clientesCache = clientesConIban;
            foreach (var movimiento in _repository.ObtenerMovimientos(cuenta.CodCuentaBanco, desde, hasta))
            {
                var fila = new MovimientoFila(movimiento);
                // Only pending or "review" movements get a confidence; any other state keeps the
                // row's default value.
                if (movimiento.Estado is EstadoConciliacion.PendienteIdentificar or EstadoConciliacion.PendienteFactura or EstadoConciliacion.Revisar)
                {
                    try
                    {
                        // A failing proposal for one movement only leaves that row without
                        // confidence instead of aborting the whole load.
                        fila.ConfianzaPropuesta = _repository.ProponerCoincidencia(movimiento, reglas, alias, proveedoresConIban, clientesConIban).Confianza;
                    }
                    catch
                    {
                        fila.ConfianzaPropuesta = null;
                    }
                }
                _todas.Add(fila);
            }
            // Filters work on `_todas`, while the tiles are computed from all loaded rows
            // regardless of the active filters.
            AplicarFiltros();
            ActualizarTiles();
            Status($"{LanguageService.T("Bancos.Conciliacion.Cargados", "Movimientos cargados")}: {_todas.Count}", false);
        }
        catch (Exception ex)
        {
            Status($"{LanguageService.T("Bancos.Conciliacion.ErrorCargarMovimientos", "Error cargando movimientos")}: {ex.Message}", true);
        }
        finally
        {
            _cargandoMovimientos = false;
        }
    }


    /// <summary>
    /// Rebuilds `_filtradas` from `_todas` by combining the state, concept and reference filters
    /// (all must match), sorts by date, rebinds the grid and resets the selection and action panel.
    /// </summary>
    private void AplicarFiltros()
    {
        TrazaConciliacion($"AplicarFiltros() INICIO. total={_todas.Count}");
        _filtradas.Clear();
        var estado = _comboEstado.SelectedItem as string ?? string.Empty;
        var concepto = _filtroConcepto.Text?.Trim() ?? string.Empty;
        var referenciaPista = _filtroReferencia.Text?.Trim() ?? string.Empty;
        IEnumerable<MovimientoFila> filtradas = _todas;
        // The localized "all" option means no state filter; the comparison is against each row's
        // display text, so it uses the same language as the combo.
        if (!string.IsNullOrWhiteSpace(estado) && estado != LanguageService.T("Bancos.Conciliacion.Estado.Todos", "Todos"))
        {
            filtradas = filtradas.Where(f => f.EstadoTexto == estado);
        }
        if (!string.IsNullOrWhiteSpace(concepto))
        {
            // Substring match ignoring case, for example "LUZ" matches a concept "Recibo luz
            // enero".
            filtradas = filtradas.Where(f => f.Concepto.Contains(concepto, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(referenciaPista))
        {
            filtradas = filtradas.Where(f => f.Referencia.Contains(referenciaPista, StringComparison.OrdinalIgnoreCase));
        }
        foreach (var fila in filtradas.OrderBy(f => f.Fecha))
        {
            _filtradas.Add(fila);
        }
        TrazaConciliacion($"AplicarFiltros(): ANTES de reenganchar _grid.ItemsSource, ComboCuenta.SelectedItem={DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)}");
        // Setting null first forces the grid to rebind even though `_filtradas` is the same
        // collection instance.
        _grid.ItemsSource = null;
        _grid.ItemsSource = _filtradas;
        TrazaConciliacion($"AplicarFiltros(): DESPUÉS de reenganchar _grid.ItemsSource, ComboCuenta.SelectedItem={DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)}");
        // The previous selection may no longer be visible, so it is dropped and the panel shows
        // the "select a movement" prompt.
        _seleccionada = null;
        _panelAccion.Children.Clear();
        _propuestaTexto.Text = LanguageService.T("Bancos.Conciliacion.SelecionaMovimiento", "Selecciona un movimiento en la lista.");

        // El panel de acción queda pendiente de reconstruirse con la próxima selección de la rejilla.
        _pendienteReconstruirPanelAccionTrasRecarga = true;
        TrazaConciliacion("AplicarFiltros(): pendienteReconstruirPanelAccionTrasRecarga=true -- se reconstruirá el panel en cuanto llegue el próximo _grid.SelectionChanged (real o \"de fábrica\"), y con cada uno más que llegue después mientras siga sin haber una interacción real, o como red de seguridad, con prioridad Background si ninguno llega.");
        // Red de seguridad: si sigue pendiente la reconstrucción, el panel se reconstruye igualmente en el
        // siguiente ciclo del dispatcher con prioridad Background.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // If a grid selection change already consumed the flag, the fallback does nothing.
            // Background priority makes it run only after higher-priority queued work.
            if (!_pendienteReconstruirPanelAccionTrasRecarga)
            {
                return;
            }

            TrazaConciliacion("AplicarFiltros(): red de seguridad (Background) EJECUTANDO ReconstruirPanelAccion() -- todavía no había llegado ningún _grid.SelectionChanged. La bandera se deja activa (release498: ya NO se consume aquí) por si aún llegan más reselecciones \"de fábrica\" en cascada -- cada una se recogerá arriba, en _grid.SelectionChanged.");
            // The flag is deliberately left set here, so later cascaded grid reselections still
            // rebuild the panel.
            ReconstruirPanelAccionTrasRecarga();
        }, Avalonia.Threading.DispatcherPriority.Background);
        var descripcionPista = new List<string>();
        if (!string.IsNullOrWhiteSpace(concepto))
        {
            descripcionPista.Add($"Concepto contiene \"{concepto}\"");
        }
        if (!string.IsNullOrWhiteSpace(referenciaPista))
        {
            descripcionPista.Add($"Referencia contiene \"{referenciaPista}\"");
        }
        // With concept "luz" and reference "123" the suffix becomes ` (Concepto contiene "luz" y
        // Referencia contiene "123")`; with no text filters it is empty.
        var sufijoPista = descripcionPista.Count > 0 ? $" ({string.Join(" y ", descripcionPista)})" : string.Empty;
        // Si el filtro de concepto/referencia está activo y la lista resultante es corta (<=5), se añaden al
        // contador los movimientos filtrados con sus campos crudos entre corchetes.
        var listaFiltradaParaTelemetria = string.Empty;
        // Listing rows only when a text filter is active and between 1 and 5 rows remain keeps the
        // counter short.
        if (descripcionPista.Count > 0 && _filtradas.Count > 0 && _filtradas.Count <= 5)
        {
            var lineas = _filtradas.Select(f => $"[{f.Fecha:dd/MM/yyyy} Concepto=\"{f.Concepto}\" Referencia=\"{f.Referencia}\"]");
            listaFiltradaParaTelemetria = $" {string.Join(" ", lineas)}";
        }
        // Equal counts show the "showing all" text; otherwise "showing X of Y". Both use the
        // localized template plus the suffixes.
        _contadorFiltrados.Text = (_filtradas.Count == _todas.Count
            ? string.Format(LanguageService.T("Bancos.Conciliacion.MostrandoTodos", "Mostrando los {0} movimientos"), _filtradas.Count)
            : string.Format(LanguageService.T("Bancos.Conciliacion.MostrandoFiltrados", "Mostrando {0} de {1} movimientos"), _filtradas.Count, _todas.Count)) + sufijoPista + listaFiltradaParaTelemetria;
    }


    /// <summary>
    /// The movement tile counts all rows, but balances use only rows whose `MovimientoOrigen` is 0.
    /// Initial balance = first row's balance minus its amount; final = initial + sum of amounts;
    /// bank = last row's reported balance. Example: first row balance 1000 and amount 200 gives
    /// initial 800; amounts 200 and -50 give final 950, which should equal the bank tile when
    /// nothing is missing.
    /// </summary>
    private void ActualizarTiles()
    {
        _tileMovimientos.Text = _todas.Count.ToString();
        var ordenados = OrdenarRealesPorFechaYSaldo(_todas.Where(f => f.Mov.MovimientoOrigen == 0).ToList());
        if (ordenados.Count == 0)
        {
            _tileSaldoInicial.Text = "-";
            _tileSaldoFinal.Text = "-";
            _tileSaldoBanco.Text = "-";
            return;
        }
        var primero = ordenados[0];
        var ultimo = ordenados[^1];
        // If the first ordered row has no balance, both initial and final show "-" even if later
        // rows have one.
        var saldoInicial = primero.Saldo is decimal saldo ? (decimal?)(saldo - primero.Importe) : null;
        _tileSaldoInicial.Text = saldoInicial is decimal si ? si.ToString("N2") : "-";
        _tileSaldoFinal.Text = saldoInicial is decimal sf ? (sf + ordenados.Sum(f => f.Importe)).ToString("N2") : "-";
        _tileSaldoBanco.Text = ultimo.Saldo is decimal sb ? sb.ToString("N2") : "-";
    }

    /// <summary>
    /// Sorts by date and movement code, then reorders each day with more than one row so running
    /// balances chain. Each day is anchored on the last known balance of the previous day; a day
    /// ending without a balance keeps the earlier anchor.
    /// </summary>
    private static List<MovimientoFila> OrdenarRealesPorFechaYSaldo(List<MovimientoFila> reales)
    {
        // Orden base por fecha y, a igual fecha, por el código del movimiento original (orden de inserción).
        var baseOrden = reales.OrderBy(f => f.Fecha).ThenBy(f => f.Mov.CodMovimiento).ToList();
        var resultado = new List<MovimientoFila>(baseOrden.Count);
        decimal? saldoEntradaPrevio = null;
        foreach (var grupoDia in baseOrden.GroupBy(f => f.Fecha))
        {
            var dia = grupoDia.ToList();
            var ordenadoDia = dia.Count <= 1 ? dia : EncadenarPorSaldo(dia, saldoEntradaPrevio);
            resultado.AddRange(ordenadoDia);
            var ultimoDelDia = ordenadoDia[^1];
            if (ultimoDelDia.Saldo is decimal s)
            {
                saldoEntradaPrevio = s;
            }
        }
        return resultado;
    }

    /// <summary>
    /// Reorders one day's rows so that each row's entry balance (balance minus amount) equals the
    /// previous row's balance. Example: anchor 1000, rows A (amount -20, balance 1030) then B
    /// (amount 50, balance 1050): B is chosen first (1050-50=1000), then A (1030+20=1050), giving
    /// B, A. Rows without a balance are appended at the end.
    /// </summary>
    private static List<MovimientoFila> EncadenarPorSaldo(List<MovimientoFila> grupo, decimal? saldoEntrada)
    {
        var conSaldo = grupo.Where(f => f.Saldo is not null).ToList();
        var sinSaldo = grupo.Where(f => f.Saldo is null).ToList();
        // With at most one row carrying a balance there is nothing to chain, and the group,
        // including rows without a balance, keeps its original order.
        if (conSaldo.Count <= 1)
        {
            return grupo;
        }
        if (saldoEntrada is null)
        {
            // No hay un saldo previo en el que anclarse: se busca el movimiento cuyo saldo de entrada
            // (saldo - importe) no coincide con el saldo de ningún otro movimiento del grupo y se usa como punto de
            // partida; si no hay ninguno, se respeta el orden de inserción original.
            var saldosDelGrupo = conSaldo.Select(f => Math.Round(f.Saldo!.Value, 2)).ToHashSet();
            // In the example above without an anchor, the balances are {1050, 1030}. B's entry
            // balance 1000 is not in that set, so B is the start; A's entry 1050 is in it. If no
            // row qualifies the anchor stays null, and the loop below keeps insertion order.
            var inicio = conSaldo.FirstOrDefault(f => !saldosDelGrupo.Contains(Math.Round(f.Saldo!.Value - f.Importe, 2)));
            if (inicio is not null)
            {
                saldoEntrada = Math.Round(inicio.Saldo!.Value - inicio.Importe, 2);
            }
        }

        var restantes = new List<MovimientoFila>(conSaldo);
        var orden = new List<MovimientoFila>();
        decimal? saldoActual = saldoEntrada;
        while (restantes.Count > 0)
        {
            // Comparisons round to 2 decimals. If two rows share the same entry balance, the one
            // inserted first wins.
            var candidato = saldoActual is null
                ? null
                : restantes.FirstOrDefault(f => Math.Round(f.Saldo!.Value - f.Importe, 2) == Math.Round(saldoActual.Value, 2));
            if (candidato is null)
            {
                // No hay cadena clara (no cuadran los saldos, falta un movimiento intermedio, etc.): se respeta el
                // orden de inserción original de lo que queda sin colocar en lugar de inventarse uno.
                orden.AddRange(restantes);
                break;
            }
            orden.Add(candidato);
            restantes.Remove(candidato);
            saldoActual = candidato.Saldo;
        }
        orden.AddRange(sinSaldo);
        return orden;
    }

    /// <summary>
    /// Handles a real row selection. More than 20 calls within one second are treated as a loop and
    /// ignored; otherwise it fixes the proposal, preselects the action and rebuilds the panel for
    /// this row.
    /// </summary>
    private void Seleccionar(MovimientoFila fila)
    {
        TrazaConciliacion($"Seleccionar() INICIO. fila={fila.Fecha:dd/MM/yyyy} \"{fila.Concepto}\" seleccionesSeguidas={_seleccionesPesadasSeguidas} cacheNull={_reglasCache is null}/{_aliasCache is null}/{_proveedoresCache is null}/{_clientesCache is null}");
        // Cinturón de seguridad: detecta un bucle de selección+re-selección muy rápidas y lo corta en lugar de
        // congelar la aplicación.
        if (BucleDetectado(ref _ultimaSeleccionPesada, ref _seleccionesPesadasSeguidas, maximoEn1Segundo: 20))
        {
            TrazaConciliacion("Seleccionar() SALIDA -- BucleDetectado.");
            return;
        }
        FijarSeleccion(fila);

        // Con propuesta fiable (recibo o regla coincidente) se preselecciona la primera acción; si no, la segunda.
        _comboAccion.SelectedIndex = _propuestaActual is { Tipo: TipoPropuesta.ReciboCoincidente or TipoPropuesta.ReglaCoincidente } ? 0 : 1;

        ActualizarBotonVerAsientoParaFilaSeleccionada(fila);
        ReconstruirPanelAccion(null);
    }

    // Fija la fila seleccionada, calcula su propuesta y deja `_lookupCentroCosteRapido` con el centro de coste
    // actual de la fila.
    private void FijarSeleccion(MovimientoFila fila)
    {
        _seleccionada = fila;
        try
        {
            // Uses the caches from the last `CargarMovimientos`; before any load they are still
            // null.
            _propuestaActual = _repository.ProponerCoincidencia(fila.Mov, _reglasCache, _aliasCache, _proveedoresCache, _clientesCache);
            _propuestaTexto.Text = $"[{_propuestaActual.Confianza}%] {_propuestaActual.Descripcion}";
        }
        catch (Exception ex)
        {
            _propuestaActual = null;
            _propuestaTexto.Text = $"{LanguageService.T("Bancos.Conciliacion.ErrorPropuesta", "No se ha podido calcular una propuesta")}: {ex.Message}";
        }
        // Assigned even when the proposal failed, so the quick cost-centre lookup always reflects
        // the selected row.
        _lookupCentroCosteRapido.Code = fila.Mov.CodCentroCoste;
    }


    private List<MovimientoFila> ObtenerMarcados()
    {
        // Returns every row marked in the grid's multi-selection, not only the focused one.
        return _grid.SelectedItems.OfType<MovimientoFila>().ToList();
    }

    // Variante genérica: con más de un movimiento marcado añade un botón que llama a `validar` y, tras confirmar,
    // a `ejecutarSobre` por cada marcado, capturando cualquier error por fila (se sigue con los demás y se cuentan
    // los fallos) y recargando después la lista.
    private void AgregarBotonAplicarATodos(string tituloConfirmacion, string mensajeConfirmacionPlantilla, Func<bool> validar, Action<MovimientoFila> ejecutarSobre, string mensajeOkPlantilla)
    {
        // The marked rows are captured when the button is built, so a click applies to this set
        // even if the marks change before the panel is rebuilt.
        var marcados = ObtenerMarcados();
        if (marcados.Count <= 1)
        {
            return;
        }
        var boton = new Button { Content = string.Format(LanguageService.T("Bancos.Conciliacion.AplicarATodosBoton", "Aplicar a los {0} marcados"), marcados.Count), Margin = new Thickness(0, 4, 0, 0) };
        Colorear(boton, ColorGris);
        boton.Click += async (_, _) =>
        {
            // Validation runs before the confirmation dialog, so invalid input never reaches the
            // question.
            if (!validar()) return;
            TrazaConciliacion($"AgregarBotonAplicarATodos.Click: marcados=[{string.Join(", ", marcados.Select(m => $"\"{m.Concepto}\"(Cod={m.Mov.CodMovimiento})"))}]");
            var titulo = tituloConfirmacion;
            if (!await DialogService.PreguntarSiNoAsync(this, titulo, string.Format(mensajeConfirmacionPlantilla, marcados.Count), LanguageService.T("Bancos.Conciliacion.AplicarATodosConfirmar", "Aplicar a todos"), LanguageService.T("Common.Cancel", "Cancelar"))) return;
            int correctos = 0;
            var errores = new List<string>();
            foreach (var fila in marcados)
            {
                try { ejecutarSobre(fila); correctos++; }
                catch (Exception ex) { errores.Add($"{fila.Fecha:dd/MM/yyyy} \"{fila.Concepto}\": {ex.Message}"); }
            }
            // The reload runs even if some rows failed. It also clears `_panelAccion`, which
            // removes this button.
            CargarMovimientos();
            // Template placeholders: {0} is rows done, {1} is rows marked, for example 3 of 4.
            // Errors add a date and concept for each failing row.
            var resumen = string.Format(mensajeOkPlantilla, correctos, marcados.Count);
            if (errores.Count > 0) resumen += $" { LanguageService.T("Bancos.Conciliacion.AplicarATodosErrores", "Errores")}: {string.Join(" | ", errores)}";
            Status(resumen, errores.Count > 0);
        };
        _panelAccion.Children.Add(boton);
    }

    /// <summary>
    /// Rebuilds the action panel for the chosen option. When `AddedItems` carries a string found in
    /// `OpcionesAccion`, its position is used; otherwise, for example on a deselection with no
    /// added item, `SelectedIndex` is used, which may be -1.
    /// </summary>
    private void ComboAccion_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Se prefiere el índice de la opción recibida en `e.AddedItems`; solo si ese dato falta se usa
        // `_comboAccion.SelectedIndex`.
        var opcionElegida = e.AddedItems.Count > 0 ? e.AddedItems[0] as string : null;
        var indiceDesdeOpcion = opcionElegida is not null ? Array.IndexOf(OpcionesAccion, opcionElegida) : -1;
        var indiceEfectivo = indiceDesdeOpcion >= 0 ? indiceDesdeOpcion : _comboAccion.SelectedIndex;
        TrazaConciliacion($"ComboAccion_SelectionChanged: opcionElegida(AddedItems)=\"{opcionElegida ?? "(null)"}\" indicePorArgs={indiceDesdeOpcion} _comboAccion.SelectedIndex={_comboAccion.SelectedIndex} -> usando índice {indiceEfectivo}.");
        ReconstruirPanelAccion(indiceEfectivo);
    }
}
