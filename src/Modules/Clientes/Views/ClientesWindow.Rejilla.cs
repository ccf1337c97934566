/*
 * Builds the customers DataGrid columns at runtime from whatever fields the view model's row
 * collection exposes. It also wires window-level handlers for the CRM tab control and for the
 * contact and address dialogs. ForzarGridClientesTodosCampos finds the row source by reflection
 * and reads field names from the first non-null row. It then adds one text column per field, with
 * a localized header and a width chosen from the field name, and restores the previous selection.
 * View-model selection syncing is suspended during the rebuild and resumed in a finally block.
 * ConectarTabsCrmRuntime retries on a timer until a TabControl exists; after that, the selected
 * tab's header decides whether the grid may change the current customer.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow : Window
{
    // Reconstruye las columnas del DataGrid de clientes a partir de todos los campos
    // de la fuente de datos y restaura la selección previa.
    private void ForzarGridClientesTodosCampos()
    {
        var oculto = Stopwatch.StartNew();
        if (this.FindControl<DataGrid>("ClientesGrid") is not { } grid)
            return;

        // The flag blocks a rebuild only while columns still exist, so if the columns were cleared
        // elsewhere the rebuild runs again.
        if (_gridClientesTodosCamposAplicada && grid.Columns.Count > 0)
            return;

        var vm = DataContext as ClientesViewModel;
        var codigoSeleccionado = vm?.CodigoCliente?.Trim() ?? string.Empty;
        var itemSeleccionadoPrevio = grid.SelectedItem;
        try
        {
            // Suspended before the columns and ItemsSource are touched, so transient selection
            // changes during the rebuild are not pushed to the view model; the finally block
            // resumes syncing even if a step throws.
            vm?.SuspenderSincronizacionSeleccionGridClientes();
            // Capturamos el ItemsSource del ViewModel antes de tocar las columnas.
            System.Collections.IEnumerable? source = null;
            if (DataContext is not null)
                source = ObtenerItemsSourceGrid(DataContext);
            // Falls back to the grid's current binding when no candidate property on the
            // DataContext yields a collection.
            if (source is null)
                source = grid.ItemsSource;

            // Reasignamos explícitamente, así el DataGrid queda siempre vinculado
            // a la misma fuente durante la reconstrucción de columnas.
            grid.ItemsSource = source;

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

            var campos = ObtenerCamposDesdeSource(source);

            foreach (var campo in campos)
            {
                var campoActual = campo;
                // The header is looked up under "Clientes.Grid." plus the field name, with the raw
                // field name as fallback text; cell text is computed once, when the template
                // builds each cell.
                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = LanguageService.T("Clientes.Grid." + campoActual, campoActual),
                    Width = CalcularAnchoColumna(campoActual),
                    CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((item, _) =>
                    {
                        var tb = new TextBlock
                        {
                            Text = ObtenerValorCampo(item, campoActual),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Avalonia.Thickness(4, 0, 4, 0)
                        };
                        return tb;
                    })
                });
            }

            // Restauramos selección previa.
            if (!string.IsNullOrWhiteSpace(codigoSeleccionado) && vm is not null)
            {
                // Prefers the row the view model holds for the remembered code; if the code is set
                // but no row matches, the previously selected object is reused instead.
                var filaPersistida = vm.ObtenerFilaClienteGridPorCodigo(codigoSeleccionado);
                if (filaPersistida is not null)
                {
                    grid.SelectedItem = filaPersistida;
                }
                else if (itemSeleccionadoPrevio is not null)
                {
                    grid.SelectedItem = itemSeleccionadoPrevio;
                }
            }
            else if (itemSeleccionadoPrevio is not null)
            {
                grid.SelectedItem = itemSeleccionadoPrevio;
            }

            // Marked as applied only when at least one column was created, so an empty source (no
            // fields) lets a later call try again.
            _gridClientesTodosCamposAplicada = grid.Columns.Count > 0;
            // Layout is applied after the columns exist, under the key
            // "ClientesWindow.ClientesGrid".
            DataGridLayoutService.AplicarDiseno(grid, "ClientesWindow.ClientesGrid");
        }
        finally
        {
            vm?.ReanudarSincronizacionSeleccionGridClientes();
        }
    }

    private static System.Collections.IEnumerable? ObtenerItemsSourceGrid(object dataContext)
    {
        // Names are tried in this order; the first public property that exists and holds a
        // non-null IEnumerable wins, and properties that are null or not enumerable are skipped.
        var candidatos = new[] { "ClienteGridRows", "ClientesGridRows", "ClientesRows", "Clientes", "ListaClientes", "Items", "Registros" };
        var type = dataContext.GetType();

        foreach (var nombre in candidatos)
        {
            var prop = type.GetProperty(nombre);
            if (prop is null)
                continue;

            var value = prop.GetValue(dataContext) as System.Collections.IEnumerable;
            if (value is not null)
                return value;
        }

        return null;
    }

    private static List<string> ObtenerCamposDesdeSource(System.Collections.IEnumerable? source)
    {
        if (source is null)
            return [];

        // Only the first non-null item is inspected, so a source with rows of different shapes
        // gets its columns from that one item alone.
        var primerItem = source.Cast<object?>().FirstOrDefault(item => item is not null);
        if (primerItem is null)
            return [];

        // LookupRow keys are used as they are; dictionary keys are turned into strings with blanks
        // dropped; other objects give their public non-indexer property names, except "Original"
        // in any casing.
        if (primerItem is LookupRow fila)
            return fila.Values.Keys.ToList();

        if (primerItem is IDictionary diccionario)
            return diccionario.Keys.Cast<object?>().Select(k => k?.ToString() ?? string.Empty)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .ToList();

        return primerItem.GetType()
            .GetProperties()
            .Where(p => p.GetIndexParameters().Length == 0)
            .Select(p => p.Name)
            .Where(name => !name.Equals("Original", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static string ObtenerValorCampo(object? item, string campo)
    {
        if (item is null)
            return string.Empty;

        if (item is LookupRow fila)
            return fila.GetString(campo);

        // Keys are scanned linearly with a case-insensitive match, and the first matching key
        // wins; a missing key gives an empty string.
        if (item is IDictionary diccionario)
        {
            foreach (var key in diccionario.Keys)
            {
                if (key?.ToString()?.Equals(campo, StringComparison.OrdinalIgnoreCase) == true)
                    return diccionario[key]?.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        // GetProperty with a bare name matches case-sensitively here, unlike the dictionary scan;
        // a missing property or a null value gives an empty string.
        return item.GetType().GetProperty(campo)?.GetValue(item)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Checks run in order and the first match wins: "NombreFiscal" gives 220, "FechaAlta" gives
    /// 110, "CodPostal" gives 120. "CodDescripcion" gets 220 because the Descripcion check comes
    /// before the Cod check; anything else gets 130.
    /// </summary>
    private static DataGridLength CalcularAnchoColumna(string campo)
    {
        if (campo.Contains("Nombre", StringComparison.OrdinalIgnoreCase) ||
            campo.Contains("Descripcion", StringComparison.OrdinalIgnoreCase) ||
            campo.Contains("Observaciones", StringComparison.OrdinalIgnoreCase) ||
            campo.Equals("Mail", StringComparison.OrdinalIgnoreCase) ||
            campo.Equals("Web", StringComparison.OrdinalIgnoreCase))
            return new DataGridLength(220);

        if (campo.Contains("Fecha", StringComparison.OrdinalIgnoreCase))
            return new DataGridLength(110);

        if (campo.Contains("Cod", StringComparison.OrdinalIgnoreCase) ||
            campo.Equals("NIF", StringComparison.OrdinalIgnoreCase))
            return new DataGridLength(120);

        return new DataGridLength(130);
    }

    private static int ContarItems(IEnumerable? source)
    {
        // Returns -1 for null so callers can tell a missing source from an empty one, which counts
        // 0; otherwise the whole source is enumerated.
        if (source is null)
            return -1;

        var count = 0;
        foreach (var _ in source)
            count++;

        return count;
    }

    private void ActualizarPermisoCambioClienteDesdeTab(TabControl tabs)
    {
        if (DataContext is not ClientesViewModel vm)
            return;

        var header = string.Empty;
        if (tabs.SelectedItem is TabItem tab)
            header = TextoHeaderCliente(tab.Header);

        // The grid may change the customer only when the selected tab's header contains
        // "Seleccion", with or without the accent, in any case; a non-TabItem selection leaves the
        // header empty and gives false.
        var permitir = header.Contains("Seleccion", StringComparison.OrdinalIgnoreCase) ||
                       header.Contains("Selección", StringComparison.OrdinalIgnoreCase);

        vm.SetCambioClienteDesdeGridPermitido(permitir);
    }

    private void ConectarTabsCrmRuntime()
    {
        if (_crmTabsHookedDesdeWindow)
            return;

        // Takes the first TabControl in the visual tree; while none exists yet, the method
        // reschedules itself every 250 ms until one appears.
        var tabs = this.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
        if (tabs is null)
        {
            DispatcherTimer.RunOnce(ConectarTabsCrmRuntime, TimeSpan.FromMilliseconds(250));
            return;
        }

        // The flag is set before subscribing so the handler is attached only once, even if a timer
        // retry fires later.
        _crmTabsHookedDesdeWindow = true;
        tabs.SelectionChanged += (_, _) =>
        {
            ActualizarPermisoCambioClienteDesdeTab(tabs);  // sincrónico
            // The CRM setup is posted at Background priority, so it runs after the selection
            // change and the permission update have completed.
            Dispatcher.UIThread.Post(InicializarCrmRuntime, DispatcherPriority.Background);
        };

        // Applies the permission for the tab already selected, since SelectionChanged fires only
        // on later changes.
        ActualizarPermisoCambioClienteDesdeTab(tabs);
    }

    // Abres el diálogo
    private async void AbrirContactosClientes_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ClientesViewModel vm)
            return;
            
        // No contacts dialog opens without a customer code.
        if (string.IsNullOrWhiteSpace(vm.CodigoCliente))
            return;

        var dialog = new ContactosClienteWindow(vm.CodigoCliente, vm.NombreCliente)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        await dialog.ShowDialog(this);
    }

    private async void AbrirDireccionComercial_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ClientesViewModel vm)
            return;

        // Edit mode is checked when the callback fires, not when the dialog opens, so a chosen
        // address is applied only if the view model is still editing at that moment.
        var dialog = new DireccionesClienteWindow(vm.CodigoCliente, vm.NombreCliente, vm.CodDireccion, vm.IsEnEdicion,
            direccion =>
            {
                if (vm.IsEnEdicion)
                    AplicarDireccionComercial(vm, direccion);
            },
            etiquetaEntidad: "Cliente");
        await dialog.ShowDialog(this);
    }

    private async void AbrirDireccionEnvio_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ClientesViewModel vm)
            return;

        // Same flow as the commercial address, but seeded with CodDireccionEnvio and applied
        // through AplicarDireccionEnvio.
        var dialog = new DireccionesClienteWindow(vm.CodigoCliente, vm.NombreCliente, vm.CodDireccionEnvio, vm.IsEnEdicion,
            direccion =>
            {
                if (vm.IsEnEdicion)
                    AplicarDireccionEnvio(vm, direccion);
            },
            etiquetaEntidad: "Cliente");
        await dialog.ShowDialog(this);
    }
}
