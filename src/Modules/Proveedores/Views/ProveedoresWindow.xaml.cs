/*
 * Implements the supplier window's code-behind. The constructor wires the record bar, keyboard
 * navigation, printing, a persisted checkbox, the code shortcut and grid-layout saving. On open,
 * the window attaches to the ProveedoresViewModel's events and property changes, then schedules
 * repeated deferred passes that rebuild the supplier grid and run PRM initialization. The grid
 * finds its rows by reflection over candidate property names and builds its columns from the first
 * non-null row, whether that row is a LookupRow, a dictionary or a plain object. View-model
 * property changes drive the document filter button highlighting, the jump to the second tab when
 * editing starts, and scrolling the selected row into view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Avalonia.Input;
using SolvaDor.Modules.Tablas.Configuracion;
using SolvaDor.Shared.Clientes;
using SolvaDor.Shared.Controls;
using Avalonia.Threading;

namespace SolvaDor.Modules.Proveedores.Views;

public partial class ProveedoresWindow : Window
{
    /// <summary>
    /// Last view model whose events were attached, kept so SuscribirViewModel can detach those
    /// handlers before attaching to the current DataContext.
    /// </summary>
    private ProveedoresViewModel? _proveedoresVmSuscrito;
    /// <summary>
    /// Set once the new-supplier form has been focused, so later repeated runs of
    /// PrepararAltaNuevoProveedor do not pull focus back to the name box.
    /// </summary>
    private bool _altaYaEnfocada;
    private bool _prmRuntimeInitialized;
    private readonly ObservableCollection<CrmIncidencia> _prmItems = new();
    private readonly AccessCrmRepository _prmRepository = new();
    private DataGrid? _prmGrid;
    private string _ultimoCodigoProveedorPrm = string.Empty;
    private INotifyPropertyChanged? _prmVmSuscrito;
    /// <summary>
    /// Compared ignoring case, so two keys that differ only in letter case count as one entry.
    /// </summary>
    private readonly HashSet<string> _avisosMostradosPrm = new(StringComparer.OrdinalIgnoreCase);

    public ProveedoresWindow()
    {
        // Must run first: every following line uses named controls such as BarraRegistro and
        // TabsPrincipal that it creates.
        InitializeComponent();
        VentanasMaximizadas.AplicarSiProcede(this);
        Opened += ProveedoresWindow_Opened;
        BarraRegistro.LasDosCasillasFiltran();
        // El radio "De baja" muestra los anulados como no activos del grid.
        BarraRegistro.ConLaCasillaDeBaja(LanguageService.T("Proveedores.MostrarDeBaja", "Mostrar proveedores de baja"));
        BarraRegistro.ConAspectoModerno(false);

        // The tabulator receives EnUnaPestanaDeFicha as a predicate telling it whether a record
        // tab, rather than the selection or read-only tab, is selected.
        TabuladorDeFicha.Enganchar(this, EnUnaPestanaDeFicha, CabeceraFicha, TabsPrincipal);

        // First() throws during construction if no tab carries the "PestanaDeSeleccion" tag; the
        // last argument reports whether the view model is in edit mode.
        ElegirRegistroConTeclado.Enganchar(
            this,
            BarraRegistro,
            TabsPrincipal,
            TabsPrincipal.Items.OfType<TabItem>().First(t => t.Tag as string == "PestanaDeSeleccion"),
            this.FindControl<DataGrid>("ProveedoresGrid"),
            () => DataContext is Modules.Proveedores.ViewModels.ProveedoresViewModel vm && vm.IsEnEdicion);

        // Print opens the listings selector for the "Proveedores" context and awaits it inside the
        // handler.
        BarraRegistro.ImprimirButton.Click += async (_, _) => await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Proveedores", null);

        // Revisar vencimientos al facturar: el checkbox sigue al valor guardado
        // y lo persiste al cambiarlo.
        var chkRevisar = this.FindControl<CheckBox>("ChkRevisarVencimientosProveedores");
        // If the checkbox is absent, the setting is neither shown nor changed; the initial value
        // is assigned before the handler is attached, so loading it does not write it back.
        if (chkRevisar != null)
        {
            chkRevisar.IsChecked = AppSession.RevisarVencimientosAlFacturar;
            chkRevisar.IsCheckedChanged += (_, _) => AppSession.RevisarVencimientosAlFacturar = chkRevisar.IsChecked == true;
        }

        // The layout key must match the one used by AplicarDiseno in
        // ForzarGridProveedoresTodosCampos, or saved widths and order will not be restored.
        Closing += (_, _) =>
        {
            var grid = this.FindControl<DataGrid>("ProveedoresGrid");
            if (grid != null)
            {
                DataGridLayoutService.GuardarDiseno(grid, "ProveedoresWindow.ProveedoresGrid");
            }
        };

        // The comma shortcut is expanded both when the field loses focus and when Enter is pressed
        // in it.
        CodigoProveedorTextBox.LostFocus += (_, _) => AplicarAtajoComaCodigoProveedor();
        CodigoProveedorTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                AplicarAtajoComaCodigoProveedor();
            }
        };
    }

    private void AplicarAtajoComaCodigoProveedor()
    {
        // A null result means no expansion applies, and the typed text is left as it is.
        var codigo = CodigoContableAtajoHelper.ExpandirSiAplica(CodigoProveedorTextBox.Text);
        if (codigo != null)
        {
            CodigoProveedorTextBox.Text = codigo;
        }
    }

    private void ProveedoresWindow_Opened(object? sender, EventArgs e)
    {
        Title = "Proveedores";
        // Subscription happens here, when the window opens, rather than in the constructor.
        SuscribirViewModel();

        // A window that opens already in edit mode jumps to tab index 1; the change is posted at
        // Background priority so it runs after the tabs are laid out.
        if (DataContext is ProveedoresViewModel vmDoc && vmDoc.IsEnEdicion)
        {
            Dispatcher.UIThread.Post(() => TabsPrincipal.SelectedIndex = 1, DispatcherPriority.Background);
        }

        // PRM initialization is queued at Loaded priority and again after 250 ms and 800 ms, so
        // InicializarPrmRuntime is called three times and must cope with repeated calls.
        Dispatcher.UIThread.Post(InicializarPrmRuntime, DispatcherPriority.Loaded);
        DispatcherTimer.RunOnce(InicializarPrmRuntime, TimeSpan.FromMilliseconds(250));
        DispatcherTimer.RunOnce(InicializarPrmRuntime, TimeSpan.FromMilliseconds(800));

        // The grid is likewise rebuilt three times; each pass clears and recreates the columns, so
        // the layout left on screen is the one from the 700 ms pass.
        Dispatcher.UIThread.Post(ForzarGridProveedoresTodosCampos, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(ForzarGridProveedoresTodosCampos, TimeSpan.FromMilliseconds(250));
        DispatcherTimer.RunOnce(ForzarGridProveedoresTodosCampos, TimeSpan.FromMilliseconds(700));
    }

    private void TabsPrincipal_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ProveedoresViewModel vm)
        {
            // A tab without a string Tag maps as an empty string.
            var tag = (TabsPrincipal.SelectedItem as TabItem)?.Tag as string ?? "";
            vm.PestanaActual = ReglasPestanasDeFicha.LoQueEs(tag);
        }
    }

    private void SuscribirViewModel()
    {
        // Detaching first keeps handlers from being attached twice when this runs again.
        if (_proveedoresVmSuscrito != null)
        {
            _proveedoresVmSuscrito.NuevoProveedorIniciado -= ProveedoresViewModel_NuevoProveedorIniciado;
            _proveedoresVmSuscrito.SolicitarTipoNuevoProveedor -= ProveedoresViewModel_SolicitarTipoNuevoProveedor;
            _proveedoresVmSuscrito.SolicitarAvisoDeTercero -= ProveedoresViewModel_SolicitarAvisoDeTercero;
        }

        if (DataContext is ProveedoresViewModel vm)
        {
            _proveedoresVmSuscrito = vm;

            vm.RequestClose += (_, _) => Close();
            vm.NuevoProveedorIniciado += ProveedoresViewModel_NuevoProveedorIniciado;
            vm.SolicitarTipoNuevoProveedor += ProveedoresViewModel_SolicitarTipoNuevoProveedor;
            vm.SolicitarAvisoDeTercero += ProveedoresViewModel_SolicitarAvisoDeTercero;

            // Filter buttons and tab changes follow the view model only if it implements
            // INotifyPropertyChanged.
            if (vm is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged += ProveedoresViewModel_DocumentosPropertyChanged;
            }

            // Paints the initial filter button state after pending layout work.
            Dispatcher.UIThread.Post(
                AplicarDocumentosProveedorVisualState,
                DispatcherPriority.Background);
        }
    }

    private async void ProveedoresViewModel_SolicitarAvisoDeTercero(object? sender, string mensaje)
    {
        // Shows the view model's message under the localized suppliers title.
        await MostrarAvisoProveedorAsync(
            LanguageService.T("Proveedores.Tercero.Aviso.Titulo", "Proveedores"),
            mensaje);
    }

    private async void ProveedoresViewModel_SolicitarTipoNuevoProveedor(object? sender, EventArgs e)
    {
        if (DataContext is not ProveedoresViewModel vm)
        {
            return;
        }

        // A null prefix means the type dialog was cancelled, so the new record is not continued.
        var prefijo = await Services.TipoTerceroDialogHelper.MostrarAsync(this);
        if (prefijo is null)
        {
            return;
        }

        vm.ContinuarNuevoRegistroConPrefijo(prefijo);
    }

    private void ProveedoresViewModel_NuevoProveedorIniciado(object? sender, EventArgs e)
    {
        // Resetting the flag lets the first of the three scheduled runs (at Background priority,
        // after 80 ms and after 200 ms) focus the form.
        _altaYaEnfocada = false;

        Dispatcher.UIThread.Post(PrepararAltaNuevoProveedor, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(PrepararAltaNuevoProveedor, TimeSpan.FromMilliseconds(80));
        DispatcherTimer.RunOnce(PrepararAltaNuevoProveedor, TimeSpan.FromMilliseconds(200));
    }

    private void PrepararAltaNuevoProveedor()
    {
        // On a repeated run, if focus already sits in one of the record's text boxes, it is left
        // there. For example, the first run focuses Nombre and focus then moves to another box, so
        // a later run returns without changing it. If focus is anywhere else, Nombre is focused
        // again.
        if (_altaYaEnfocada)
        {
            // El «+» puede disparar el evento dos veces: dejar que el primer
            // enfoque viaje (del Nombre a la casilla pedida).
            var casillas = TabuladorDeFicha.Casillas(CabeceraFicha, TabsPrincipal);
            if (casillas.Contains(FocusManager?.GetFocusedElement() as TextBox))
            {
                return;
            }
        }
        _altaYaEnfocada = true;

        // When no tab is tagged "PestanaDeDatos", the selected tab stays as it is, but the name
        // box is still focused.
        var tabDatos = TabsPrincipal.Items
            .OfType<TabItem>()
            .FirstOrDefault(t => t.Tag as string == "PestanaDeDatos");

        if (tabDatos != null)
        {
            TabsPrincipal.SelectedItem = tabDatos;
        }

        NombreProveedorTextBox.Focus();
        NombreProveedorTextBox.SelectAll();
    }

    private bool EnUnaPestanaDeFicha()
    {
        var tag = (TabsPrincipal.SelectedItem as TabItem)?.Tag as string ?? "";
        // Any other tag counts as a record tab, including an empty tag from an untagged tab.
        return tag != "PestanaDeSeleccion" && tag != "PestanaSoloConsulta";
    }

    // ---------------------------------------------------------
    // GRID PROVEEDORES
    // ---------------------------------------------------------

    private void ForzarGridProveedoresTodosCampos()
    {
        var grid = this.FindControl<DataGrid>("ProveedoresGrid");
        if (grid == null)
        {
            return;
        }

        // The view model's row collection is preferred; the grid's current ItemsSource is the
        // fallback.
        IEnumerable? source = null;

        if (DataContext != null)
        {
            source = ObtenerItemsSourceGrid(DataContext);
        }

        if (source == null)
        {
            source = grid.ItemsSource;
        }

        grid.ItemsSource = source;
        // Clearing first keeps the three scheduled passes from stacking duplicate columns.
        grid.Columns.Clear();
        grid.AutoGenerateColumns = false;
        grid.IsReadOnly = true;
        grid.SelectionMode = DataGridSelectionMode.Extended;
        grid.CanUserReorderColumns = true;
        grid.CanUserResizeColumns = true;
        grid.CanUserSortColumns = true;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.VerticalAlignment = VerticalAlignment.Stretch;
        grid.MinHeight = 200;

        // An empty or null source yields no columns at all.
        var campos = ObtenerCamposDesdeSource(source);

        foreach (var campo in campos)
        {
            var campoActual = campo;

            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = campoActual,
                Width = CalcularAnchoColumna(campoActual),
                CellTemplate = new FuncDataTemplate<object?>((item, _) =>
                {
                    return new TextBlock
                    {
                        Text = ObtenerValorCampo(item, campoActual),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 4, 0)
                    };
                })
            });
        }

        // The saved layout is applied after the columns exist, so stored widths and order override
        // those from CalcularAnchoColumna.
        DataGridLayoutService.AplicarDiseno(grid, "ProveedoresWindow.ProveedoresGrid");
    }

    private static IEnumerable? ObtenerItemsSourceGrid(object dataContext)
    {
        // Names are tried in this order; the first property that exists and whose value is
        // IEnumerable wins. A property that exists but is null or non-enumerable is skipped.
        var posibles = new[]
        {
            "ProveedorGridRows",
            "ProveedoresGridRows",
            "ProveedoresRows",
            "Proveedores",
            "ListaProveedores",
            "Items",
            "Registros"
        };

        var type = dataContext.GetType();

        foreach (var nombre in posibles)
        {
            var prop = type.GetProperty(nombre);

            if (prop == null)
            {
                continue;
            }

            if (prop.GetValue(dataContext) is IEnumerable enumerable)
            {
                return enumerable;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the first non-null row decides the columns, so keys or properties that appear only in
    /// later rows get no column. Dictionary keys that are null or blank are dropped. For plain
    /// objects, public properties are used, excluding indexers.
    /// </summary>
    private static List<string> ObtenerCamposDesdeSource(IEnumerable? source)
    {
        if (source == null)
        {
            return new List<string>();
        }

        foreach (var item in source)
        {
            if (item == null)
            {
                continue;
            }

            if (item is LookupRow lookupRow)
            {
                return lookupRow.Values.Keys.ToList();
            }

            if (item is IDictionary diccionario)
            {
                return diccionario.Keys
                    .Cast<object>()
                    .Select(k => k?.ToString() ?? string.Empty)
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .ToList();
            }

            return item.GetType()
                .GetProperties()
                .Where(p => p.GetIndexParameters().Length == 0)
                .Select(p => p.Name)
                .ToList();
        }

        return new List<string>();
    }

    /// <summary>
    /// Returns an empty string for a null row or an unknown field. Dictionary keys are matched
    /// ignoring case, taking the first match. Property lookup on plain objects goes through
    /// GetProperty, which matches case exactly.
    /// </summary>
    private static string ObtenerValorCampo(object? item, string campo)
    {
        if (item == null)
        {
            return string.Empty;
        }

        if (item is LookupRow lookupRow)
        {
            return lookupRow.GetString(campo);
        }

        if (item is IDictionary diccionario)
        {
            foreach (var key in diccionario.Keys)
            {
                if (key != null && key.ToString()?.Equals(campo, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return diccionario[key]?.ToString() ?? string.Empty;
                }
            }

            return string.Empty;
        }

        var prop = item.GetType().GetProperty(campo);

        if (prop == null)
        {
            return string.Empty;
        }

        return prop.GetValue(item)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. "CodNombre" gets 220 because it
    /// contains Nombre, "NIF" and "CodigoPostal" get 120, and "Email" and "Telefono" get 130, since
    /// Mail only matches exactly.
    /// </summary>
    private static DataGridLength CalcularAnchoColumna(string campo)
    {
        if (campo.Contains("Nombre", StringComparison.OrdinalIgnoreCase) ||
            campo.Contains("Descripcion", StringComparison.OrdinalIgnoreCase) ||
            campo.Contains("Observaciones", StringComparison.OrdinalIgnoreCase) ||
            campo.Equals("Mail", StringComparison.OrdinalIgnoreCase) ||
            campo.Equals("Web", StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridLength(220);
        }

        if (campo.Contains("Fecha", StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridLength(110);
        }

        if (campo.Contains("Cod", StringComparison.OrdinalIgnoreCase) ||
            campo.Equals("NIF", StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridLength(120);
        }

        return new DataGridLength(130);
    }

    // ---------------------------------------------------------
    // DOCUMENTOS DEL PROVEEDOR
    // ---------------------------------------------------------

    private void ProveedoresViewModel_DocumentosPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        var prop = e.PropertyName ?? string.Empty;

        // Filter-related names repaint the buttons and return early, so they never reach the
        // edit-mode or selection checks below.
        if (prop.Contains("FiltroDocumentos", StringComparison.OrdinalIgnoreCase) ||
            prop.Contains("DocumentosFecha", StringComparison.OrdinalIgnoreCase) ||
            prop.StartsWith("EsFiltro", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(
                AplicarDocumentosProveedorVisualState,
                DispatcherPriority.Background);

            return;
        }

        // Only entering edit mode moves to tab index 1; leaving edit mode changes no tab here.
        if (string.Equals(prop, nameof(ProveedoresViewModel.IsEnEdicion), StringComparison.Ordinal)
            && DataContext is ProveedoresViewModel vmEdicion
            && vmEdicion.IsEnEdicion)
        {
            Dispatcher.UIThread.Post(() => TabsPrincipal.SelectedIndex = 1, DispatcherPriority.Background);
        }
        else if (string.Equals(prop, nameof(ProveedoresViewModel.ProveedorGridSeleccionado), StringComparison.Ordinal)
            && DataContext is ProveedoresViewModel vmSel
            && vmSel.ProveedorGridSeleccionado != null)
        {
            // Llevar a la vista la fila seleccionada; el scroll va diferido.
            var gridParaScroll = this.FindControl<DataGrid>("ProveedoresGrid");
            if (gridParaScroll != null)
            {
                // The row is captured now, so the deferred scroll targets the row selected at this
                // change.
                var filaObjetivo = vmSel.ProveedorGridSeleccionado;
                Dispatcher.UIThread.Post(
                    () => gridParaScroll.ScrollIntoView(filaObjetivo, null),
                    DispatcherPriority.Background);
            }
        }
    }

    private void AplicarDocumentosProveedorVisualState()
    {
        if (DataContext is not ProveedoresViewModel vm)
        {
            return;
        }

        // All twelve buttons are reset first, then at most one type button and one period button
        // are highlighted; a name not found in the window is silently skipped.
        ResetDocsButton("BtnDocsPresupuestos");
        ResetDocsButton("BtnDocsPedidosTodos");
        ResetDocsButton("BtnDocsPedidosPendientes");
        ResetDocsButton("BtnDocsPedidosServidos");
        ResetDocsButton("BtnDocsAlbaranesTodos");
        ResetDocsButton("BtnDocsAlbaranesSinFacturar");
        ResetDocsButton("BtnDocsAlbaranesFacturados");
        ResetDocsButton("BtnDocsFacturasTodas");
        ResetDocsButton("BtnDocsFacturasContabilizadas");
        ResetDocsButton("BtnDocsFacturasSinContabilizar");

        ResetDocsButton("BtnDocsAnioActual");
        ResetDocsButton("BtnDocsHistorico");

        // A filter value without a case here leaves every type button in its reset state.
        switch (vm.FiltroDocumentosProveedor)
        {
            case ProveedorDocumentoFiltro.Presupuestos:
                MarcarDocsButton("BtnDocsPresupuestos");
                break;

            case ProveedorDocumentoFiltro.PedidosTodos:
                MarcarDocsButton("BtnDocsPedidosTodos");
                break;

            case ProveedorDocumentoFiltro.PedidosPendientes:
                MarcarDocsButton("BtnDocsPedidosPendientes");
                break;

            case ProveedorDocumentoFiltro.PedidosServidos:
                MarcarDocsButton("BtnDocsPedidosServidos");
                break;

            case ProveedorDocumentoFiltro.AlbaranesTodos:
                MarcarDocsButton("BtnDocsAlbaranesTodos");
                break;

            case ProveedorDocumentoFiltro.AlbaranesSinFacturar:
                MarcarDocsButton("BtnDocsAlbaranesSinFacturar");
                break;

            case ProveedorDocumentoFiltro.AlbaranesFacturados:
                MarcarDocsButton("BtnDocsAlbaranesFacturados");
                break;

            case ProveedorDocumentoFiltro.FacturasTodas:
                MarcarDocsButton("BtnDocsFacturasTodas");
                break;

            case ProveedorDocumentoFiltro.FacturasContabilizadas:
                MarcarDocsButton("BtnDocsFacturasContabilizadas");
                break;

            case ProveedorDocumentoFiltro.FacturasSinContabilizar:
                MarcarDocsButton("BtnDocsFacturasSinContabilizar");
                break;
        }

        // The current-year button lights only for a range from 1 January to 31 December of today's
        // year, and the history button only when both dates are null. Any other range, such as 1
        // March to 30 June, highlights neither.
        if (EsFiltroAnioActual(vm))
        {
            MarcarDocsButton("BtnDocsAnioActual");
        }
        else if (
            vm.DocumentosFechaDesde == null &&
            vm.DocumentosFechaHasta == null)
        {
            MarcarDocsButton("BtnDocsHistorico");
        }
    }

    private static bool EsFiltroAnioActual(ProveedoresViewModel vm)
    {
        // The year is read from today's date on each call, so a full-year range for the previous
        // year no longer counts as the current year.
        var year = DateTime.Today.Year;

        // Time parts are dropped, so a start of 1 January at 10:00 still matches.
        var desde = vm.DocumentosFechaDesde?.Date;
        var hasta = vm.DocumentosFechaHasta?.Date;

        return
            desde.HasValue &&
            hasta.HasValue &&
            desde.Value.Date == new DateTime(year, 1, 1) &&
            hasta.Value.Date == new DateTime(year, 12, 31);
    }

    private void MarcarDocsButton(string name)
    {
        var button = this.FindControl<Button>(name);

        if (button == null)
        {
            return;
        }

        // A new brush is created on each call.
        button.Background = new SolidColorBrush(Color.Parse("#0A84FF"));
        button.Foreground = Brushes.White;
        button.FontWeight = FontWeight.Bold;
    }

    private void ResetDocsButton(string name)
    {
        var button = this.FindControl<Button>(name);

        if (button == null)
        {
            return;
        }

        button.Background = new SolidColorBrush(Color.Parse("#E0E0E0"));
        button.Foreground = Brushes.Black;
        button.FontWeight = FontWeight.Normal;
    }

    private async void AbrirDireccionComercial_Click(object? sender, RoutedEventArgs e)
    {
        // Without a supplier code the address window does not open.
        if (DataContext is not ProveedoresViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoProveedor))
        {
            return;
        }

        // Makes sure a first address exists from the commercial data before the address window
        // reads it.
        vm.AsegurarDireccion1DesdeDatosComerciales();

        // Reuses the client address window with the supplier's code, name and current address
        // code; vm.AsignarDireccionComercial is passed as a delegate, together with the
        // "Proveedor" label.
        var win = new DireccionesClienteWindow(
            vm.CodigoProveedor,
            vm.NombreProveedor,
            vm.CodDireccion,
            true,
            vm.AsignarDireccionComercial,
            "Proveedor")
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "Direcciones del proveedor"
        };

        // Modal: the handler waits until the address window closes.
        await win.ShowDialog(this);
    }
}
