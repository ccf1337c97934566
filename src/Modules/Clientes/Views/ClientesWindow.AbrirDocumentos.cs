/*
 * Supplies the client window's code for opening sales documents from the client's document grid,
 * for a runtime-built "Precios" tab, and for a few small helpers. A static class handler catches
 * double taps on every DataGrid, keeps only the grid bound to the view model's DocumentosCliente,
 * and opens a DocumentoWindow chosen by document type. That window reloads the client's documents
 * when it closes. A second, instance-level path finds a window type and a load method by name
 * through reflection, and falls back to setting properties. InicializarPreciosRuntime builds the
 * prices tab once, retrying on the dispatcher until a TabControl exists, and its buttons share the
 * _preciosFiltroActual filter with the refresh and tab-click handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Modules.Seguridad.Services;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace SolvaDor.Modules.Clientes.Views
{
    public partial class ClientesWindow : Window
    {
        /// <summary>
        /// Copies the address code into the view model's CodDireccionEnvio, when that property
        /// exists and is writable, and then asks the view model to resolve the shipping address
        /// from it.
        /// </summary>
        private static void AplicarDireccionEnvio(ClientesViewModel vm, dynamic direccion)
        {
            // Because direccion is dynamic, a missing CodDireccion member throws at run time,
            // while a null CodDireccion becomes an empty string.
            SetIfExists(vm, "CodDireccionEnvio", direccion.CodDireccion?.ToString() ?? string.Empty);
            vm.ResolverDireccionEnvio();
        }

        /// <summary>
        /// Looks up only public instance properties and has no try/catch, so a value of the wrong
        /// type makes SetValue throw to the caller.
        /// </summary>
        private static void SetIfExists(object target, string propertyName, object value)
        {
            var p = target.GetType().GetProperty(propertyName);
            if (p is not null && p.CanWrite)
                p.SetValue(target, value);
        }

        /// <summary>
        /// Runs once per process, so the handler below is attached to the DataGrid class rather
        /// than to one grid instance, and it fires for grids in any window.
        /// </summary>
        static ClientesWindow()
        {
            // Direct and Bubble cover taps on the grid itself and taps that bubble up from its
            // cells. With handledEventsToo false, the handler is skipped for taps that another
            // handler already marked as handled.
            DataGrid.DoubleTappedEvent.AddClassHandler<DataGrid>(
                OnAnyClientesDocumentosDataGridDoubleTapped,
                Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble,
                handledEventsToo: false);
        }

        /// <summary>
        /// Filters the application-wide double taps down to the client documents grid, then opens
        /// the selected document. Every exception is swallowed so that a failed open leaves the
        /// grid usable.
        /// </summary>
        private static void OnAnyClientesDocumentosDataGridDoubleTapped(DataGrid grid, TappedEventArgs e)
        {
            try
            {
                if (grid.DataContext is not ClientesViewModel vm)
                    return;

                // Only the grid whose ItemsSource is the very same DocumentosCliente instance
                // qualifies, which excludes other grids that share the same view model.
                if (!ItemsSourceEsDocumentosCliente(grid.ItemsSource, vm.DocumentosCliente))
                    return;

                // Opens the view model's selected document rather than the row under the pointer,
                // so the result depends on the selection already having moved to the tapped row.
                var documento = vm.DocumentoClienteSeleccionado;
                if (documento is null)
                    return;

                AbrirDocumentoClienteDesdeGrid(documento, vm);
                // Marked as handled only after a successful open, so an early return leaves the
                // tap to other handlers.
                e.Handled = true;
            }
            catch (Exception)
            {
                // Si la apertura es imposible por datos incompletos, no bloqueamos el grid.
            }
        }

        /// <summary>
        /// Compares by reference only. A filtered or copied collection with the same items does not
        /// match, and two nulls count as a match.
        /// </summary>
        private static bool ItemsSourceEsDocumentosCliente(object? gridItemsSource, object? documentosCliente)
        {
            if (ReferenceEquals(gridItemsSource, documentosCliente))
                return true;

            if (gridItemsSource is IEnumerable gridEnumerable && documentosCliente is IEnumerable documentosEnumerable)
                return ReferenceEquals(gridEnumerable, documentosEnumerable);

            return false;
        }

        /// <summary>
        /// Opens an existing document in a DocumentoWindow set up with the DocumentoConfig for its
        /// type, scoped to the document's client.
        /// </summary>
        private static void AbrirDocumentoClienteDesdeGrid(ClienteDocumentoResumen documento, ClientesViewModel vmOrigen)
        {
            // Trims the type and removes the accent, so "Albarán " becomes "Albaran". Case is
            // kept, so "factura" later matches no config and nothing opens.
            var tipoNormalizado = NormalizarTipoDocumentoCliente(documento.Tipo ?? string.Empty);
            var seccion = documento.Seccion ?? string.Empty;
            var numero = documento.Numero ?? string.Empty;
            var codCliente = documento.CodCliente ?? string.Empty;

            // A blank type or number means the row cannot identify a document, so nothing is
            // opened. A blank section is allowed.
            if (string.IsNullOrWhiteSpace(tipoNormalizado) || string.IsNullOrWhiteSpace(numero))
                return;

            // The comparison is exact and case-sensitive. Any type other than these four
            // normalized names returns without opening a window.
            var config = tipoNormalizado switch
            {
                "Presupuesto" => SolvaDor.Modules.Documentos.Models.DocumentoConfig.PresupuestoCliente,
                "Pedido" => SolvaDor.Modules.Documentos.Models.DocumentoConfig.PedidoCliente,
                "Albaran" => SolvaDor.Modules.Documentos.Models.DocumentoConfig.AlbaranCliente,
                "Factura" => SolvaDor.Modules.Documentos.Models.DocumentoConfig.FacturaCliente,
                _ => null
            };

            if (config is null)
                return;

            // The window is built with the config and client code first, and the view model it
            // creates is then told which document to load.
            var ventana = new SolvaDor.Modules.Documentos.Views.DocumentoWindow(config, codCliente);
            var docVm = ventana.DataContext as SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel;
            // If the window's DataContext is not a DocumentoViewModel, no document is loaded, but
            // the window is still shown.
            docVm?.CargarDocumentoDeCliente(tipoNormalizado, seccion, numero, codCliente);

            // Reloads the originating view model's document list for this client code when the
            // window closes, using the code captured from the row.
            ventana.Closed += (_, _) =>
            {
                vmOrigen.CargarDocumentosCliente(codCliente);
            };

            ventana.Show();
        }

        /// <summary>
        /// Removes only the lowercase and uppercase a-acute characters after trimming. A null input
        /// becomes an empty string.
        /// </summary>
        private static string NormalizarTipoDocumentoCliente(string tipo)
        {
            var t = (tipo ?? string.Empty).Trim();
            return t
                .Replace("á", "a")
                .Replace("Á", "A");
        }

        /// <summary>
        /// Instance handler for the documents grid. It opens the document through the
        /// reflection-based path below, not through DocumentoConfig.
        /// </summary>
        private void DocumentosGrid_DoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is not ClientesViewModel vm) return;

            var documento = vm.DocumentoClienteSeleccionado;
            if (documento is null) return;

            AbrirDocumentoCliente(documento);
        }

        /// <summary>
        /// Uses the raw type without normalizing it. The lookups below therefore list both
        /// "Albarán" and "Albaran" explicitly.
        /// </summary>
        private void AbrirDocumentoCliente(ClienteDocumentoResumen documento)
        {
            var tipo = documento.Tipo ?? string.Empty;
            var seccion = documento.Seccion ?? string.Empty;
            var numero = documento.Numero ?? string.Empty;

            if (string.IsNullOrWhiteSpace(tipo) || string.IsNullOrWhiteSpace(numero))
                return;

            var ventana = CrearVentanaDocumento(tipo, seccion, numero);
            if (ventana is null) return;

            ventana.Show();
        }

        /// <summary>
        /// Builds a window for a document type by trying type names in the executing assembly in
        /// order, from the most specific to the generic. It returns null when none resolves.
        /// </summary>
        private static Window? CrearVentanaDocumento(string tipo, string seccion, string numero)
        {
            var assembly = Assembly.GetExecutingAssembly();

            string[] typeNames = tipo switch
            {
                "Presupuesto" => new[] { "SolvaDor.Modules.Documentos.Views.PresupuestoWindow", "SolvaDor.Modules.Documentos.Views.PresupuestosWindow", "SolvaDor.Modules.Documentos.Views.DocumentoWindow", "SolvaDor.Modules.Documentos.Views.DocumentosWindow" },
                "Pedido" => new[] { "SolvaDor.Modules.Documentos.Views.PedidoWindow", "SolvaDor.Modules.Documentos.Views.PedidosWindow", "SolvaDor.Modules.Documentos.Views.DocumentoWindow", "SolvaDor.Modules.Documentos.Views.DocumentosWindow" },
                "Albarán" or "Albaran" => new[] { "SolvaDor.Modules.Documentos.Views.AlbaranWindow", "SolvaDor.Modules.Documentos.Views.AlbaranesWindow", "SolvaDor.Modules.Documentos.Views.DocumentoWindow", "SolvaDor.Modules.Documentos.Views.DocumentosWindow" },
                "Factura" => new[] { "SolvaDor.Modules.Documentos.Views.FacturaWindow", "SolvaDor.Modules.Documentos.Views.FacturasWindow", "SolvaDor.Modules.Documentos.Views.DocumentoWindow", "SolvaDor.Modules.Documentos.Views.DocumentosWindow" },
                _ => new[] { "SolvaDor.Modules.Documentos.Views.DocumentoWindow", "SolvaDor.Modules.Documentos.Views.DocumentosWindow" }
            };

            // Takes the first name that resolves to a type deriving from Window. For "Factura",
            // FacturaWindow wins over DocumentoWindow whenever it exists.
            var windowType = typeNames.Select(assembly.GetType).FirstOrDefault(t => t is not null && typeof(Window).IsAssignableFrom(t));
            if (windowType is null)
                return null;

            // Activator needs a parameterless constructor on the chosen window type.
            if (Activator.CreateInstance(windowType) is not Window ventana)
                return null;

            // The window is returned only after its DataContext has been prepared and the load has
            // been attempted, so the caller only has to show it.
            PrepararDataContextDocumento(assembly, ventana, tipo, seccion, numero);
            return ventana;
        }

        /// <summary>
        /// Reuses a DataContext set by the window's constructor. Only when there is none does it
        /// create a view model from a list of candidate names.
        /// </summary>
        private static void PrepararDataContextDocumento(Assembly assembly, Window window, string tipo, string seccion, string numero)
        {
            var vm = window.DataContext;

            if (vm is null)
            {
                string[] vmTypeNames = tipo switch
                {
                    "Presupuesto" => new[] { "SolvaDor.Modules.Documentos.ViewModels.PresupuestoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentosViewModel" },
                    "Pedido" => new[] { "SolvaDor.Modules.Documentos.ViewModels.PedidoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentosViewModel" },
                    "Albarán" or "Albaran" => new[] { "SolvaDor.Modules.Documentos.ViewModels.AlbaranViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentosViewModel" },
                    "Factura" => new[] { "SolvaDor.Modules.Documentos.ViewModels.FacturaViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentosViewModel" },
                    _ => new[] { "SolvaDor.Modules.Documentos.ViewModels.DocumentoViewModel", "SolvaDor.Modules.Documentos.ViewModels.DocumentosViewModel" }
                };

                // Unlike the window lookup, this accepts the first type that exists without
                // checking its base type.
                var vmType = vmTypeNames.Select(assembly.GetType).FirstOrDefault(t => t is not null);
                if (vmType is not null)
                {
                    try
                    {
                        // If construction fails, the exception is swallowed and vm stays null, so
                        // the window is shown without a loaded document.
                        vm = Activator.CreateInstance(vmType);
                        window.DataContext = vm;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (vm is null)
                return;

            InvocarMetodoCarga(vm, tipo, seccion, numero);
        }

        /// <summary>
        /// Loads the document into an arbitrary view model by trying method names in order. The
        /// first method found whose parameter count is 1, 2 or 3 is invoked.
        /// </summary>
        private static void InvocarMetodoCarga(object vm, string tipo, string seccion, string numero)
        {
            // Normalized only to select the method list. The original tipo is still what gets
            // passed to 3-parameter methods and properties.
            var tipoNormalizado = tipo.Replace("á", "a").Replace("Á", "A");

            string[] methodNames = tipoNormalizado switch
            {
                "Presupuesto" => new[] { "CargarPresupuesto", "AbrirPresupuesto", "CargarDocumento", "CargarPorNumero", "Cargar" },
                "Pedido" => new[] { "CargarPedido", "AbrirPedido", "CargarDocumento", "CargarPorNumero", "Cargar" },
                "Albaran" => new[] { "CargarAlbaran", "AbrirAlbaran", "CargarDocumento", "CargarPorNumero", "Cargar" },
                "Factura" => new[] { "CargarFactura", "AbrirFactura", "CargarDocumento", "CargarPorNumero", "Cargar" },
                _ => new[] { "CargarDocumento", "CargarPorNumero", "Cargar" }
            };

            var type = vm.GetType();
            foreach (var methodName in methodNames)
            {
                // Non-public methods are included, so a private CargarDocumento is also accepted.
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method is null)
                    continue;

                var ps = method.GetParameters();
                try
                {
                    // Arguments are chosen by count alone: 3 gets (tipo, seccion, numero), 2 gets
                    // (seccion, numero) and 1 gets (numero). Example: for "Pedido" with only
                    // CargarDocumento(string, string), the call becomes CargarDocumento(seccion,
                    // numero). Methods with 0 or more than 3 parameters are skipped.
                    if (ps.Length == 3)
                    {
                        // If Invoke throws, for example because of a parameter type mismatch or an
                        // error inside the method, the catch lets the loop try the next name.
                        method.Invoke(vm, new object[] { tipo, seccion, numero });
                        return;
                    }

                    if (ps.Length == 2)
                    {
                        method.Invoke(vm, new object[] { seccion, numero });
                        return;
                    }

                    if (ps.Length == 1)
                    {
                        method.Invoke(vm, new object[] { numero });
                        return;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Fallback por si el ViewModel expone propiedades en lugar de métodos.
            SetPropertyIfExists(vm, "TipoDocumento", tipo);
            SetPropertyIfExists(vm, "Tipo", tipo);
            SetPropertyIfExists(vm, "Seccion", seccion);
            SetPropertyIfExists(vm, "Numero", numero);
            // Every number property that exists is set independently, so a view model with both
            // Numero and NumFactura receives the same value in each.
            SetPropertyIfExists(vm, "NumDocumento", numero);
            SetPropertyIfExists(vm, "NumPedido", numero);
            SetPropertyIfExists(vm, "NumAlbaran", numero);
            SetPropertyIfExists(vm, "NumFactura", numero);
        }

        /// <summary>
        /// Unlike SetIfExists, this also reaches non-public properties and swallows any SetValue
        /// failure.
        /// </summary>
        private static void SetPropertyIfExists(object target, string propertyName, object value)
        {
            var p = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p is not null && p.CanWrite)
            {
                try
                {
                    p.SetValue(target, value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Idempotent: once the tab is built, later calls only subscribe again. Until a TabControl
        /// is found in the visual tree, each call re-posts itself at Loaded priority.
        /// </summary>
        public void InicializarPreciosRuntime()
        {
            if (_preciosRuntimeInitialized)
            {
                SuscribirCambiosClientePrecios();
                return;
            }

            if (!ConstruirTabPreciosRuntime())
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Rechecked because another call may have built the tab between posting and
                    // running this one.
                    if (!_preciosRuntimeInitialized)
                        InicializarPreciosRuntime();
                }, Avalonia.Threading.DispatcherPriority.Loaded);
                return;
            }

            // The flag is set before loading, so the tab-building code, which attaches handlers,
            // runs to completion only once.
            _preciosRuntimeInitialized = true;
            SuscribirCambiosClientePrecios();
            CargarPreciosRuntime(_preciosFiltroActual);
        }

        /// <summary>
        /// Opens the risk details only for a client with a non-blank code.
        /// </summary>
        private async void DetalleRiesgo_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (DataContext is not ClientesViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoCliente))
                return;

            var win = new RiesgoUsadoWindow(vm.CodigoCliente, vm.NombreCliente);
            // Modal and owned by this window, so the client window stays blocked until the dialog
            // closes.
            await win.ShowDialog(this);
        }

        /// <summary>
        /// Returns false only when no TabControl is in the visual tree yet. Otherwise it finds or
        /// creates the prices tab and replaces its content with a toolbar and a read-only grid.
        /// </summary>
        private bool ConstruirTabPreciosRuntime()
        {
            // Takes the first TabControl in visual-tree order, so with nested tab controls the
            // outer one is used.
            var tabs = this.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
            if (tabs is null)
                return false;

            var header = TPrecios("Clientes.Precios.Tab", "Precios");
            // The translated header and the literal "Precios" are both tried, so an existing
            // untranslated tab is still found.
            var tab = BuscarTabPorCabecera(tabs, header, "Precios");

            if (tab is null)
            {
                // The name comes from ReglasPermisosDeLaFicha for the key "Clientes.Tab.Precios",
                // and the tag marks the tab as read-only.
                tab = new TabItem
                {
                    Header = header,
                    Tag = "PestanaSoloConsulta",
                    Name = ReglasPermisosDeLaFicha.NombreDelControl("Clientes.Tab.Precios")
                };

                if (tabs.ItemsSource is null)
                {
                    // Inserts before the last tab. With 5 tabs the index is 4, and the former last
                    // tab moves to sixth place. With 0 tabs, Math.Max keeps the index at 0.
                    tabs.Items.Insert(Math.Max(0, tabs.Items.Count - 1), tab);
                }
                else
                {
                    // When the tabs are bound, the source is copied into a new list with the tab
                    // appended, and the list replaces ItemsSource, so the tab goes last.
                    var lista = tabs.ItemsSource.OfType<object>().ToList();
                    lista.Add(tab);
                    tabs.ItemsSource = lista;
                }
            }
            else
            {
                tab.Header = header;
            }

            // Every press on the tab header queues a reload with the current filter at Background
            // priority, after pending input and layout work.
            tab.PointerPressed += (_, _) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    CargarPreciosRuntime(_preciosFiltroActual);
                }, Avalonia.Threading.DispatcherPriority.Background);
            };

            var root = new DockPanel { Margin = new Thickness(8) };

            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 8)
            };

            toolbar.Children.Add(MakeButton(TPrecios("Clientes.Precios.Cliente", "Cliente"),
                (_, _) =>
                {
                    _preciosFiltroActual = false;
                    CargarPreciosRuntime(false);
                }));

            toolbar.Children.Add(MakeButton(TPrecios("Clientes.Precios.Grupo", "Grupo"),
                (_, _) =>
                {
                    _preciosFiltroActual = true;
                    CargarPreciosRuntime(true);
                }));

            toolbar.Children.Add(MakeButton(TPrecios("Clientes.Precios.Todos", "Todos"),
                (_, _) =>
                {
                    _preciosFiltroActual = null;
                    CargarPreciosRuntime(null);
                }));

            // Both tariff buttons open the tariff editor, differing only by the nueva flag.
            toolbar.Children.Add(MakeButton(TPrecios("Clientes.Precios.Tarifa", "Tarifa"),
                (_, _) => AbrirTarifaRuntime(nueva: false)));

            toolbar.Children.Add(MakeButton(TPrecios("Clientes.Precios.NuevaTarifa", "Nueva tarifa"),
                (_, _) => AbrirTarifaRuntime(nueva: true)));

            toolbar.Children.Add(MakeButton(TPrecios("Common.Refresh", "Refrescar"),
                (_, _) => CargarPreciosRuntime(_preciosFiltroActual)));

            // Kept in a field so that the loading code can write status text next to the buttons.
            _preciosInfo = new TextBlock
            {
                Margin = new Thickness(12, 4, 0, 0),
                Foreground = Brushes.DarkBlue
            };

            toolbar.Children.Add(_preciosInfo);
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);

            // Bound to _preciosClienteItems, so loading only needs to change that collection.
            // Columns are declared by hand because AutoGenerateColumns is off.
            _preciosGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                ItemsSource = _preciosClienteItems,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HeadersVisibility = DataGridHeadersVisibility.All
            };

            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Origen", "Origen"), "Origen", 80));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Tipo", "Tipo"), "Tipo", 130));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.CodCliGru", "CodCliGru"), "CodCliGru", 110));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.CodArticulo", "CodArticulo"), "CodArticulo", 120));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Descripcion", "Descripción"), "DescripcionArticulo", 260));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Precio", "Precio"), "Precio", 90));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Comision", "Comisión"), "Comision", 90));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Dto", "Dto"), "DtoLinea", 80));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Familia", "Familia"), "CodFamilia", 90));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.SubFamilia", "SubFamilia"), "CodSubFamilia", 100));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Moneda", "Moneda"), "CodMoneda", 80));
            _preciosGrid.Columns.Add(TextColumn(TPrecios("Clientes.Precios.Grid.Fecha", "Fecha"), "FechaUltModif", 110));

            // A double tap anywhere in the grid opens the existing tariff, the same as the Tarifa
            // button.
            _preciosGrid.DoubleTapped += (_, _) => AbrirTarifaRuntime(nueva: false);

            root.Children.Add(_preciosGrid);

            tab.Content = root;

            return true;
        }

        /// <summary>
        /// Searches Items, then ItemsSource, then the TabControl's visual descendants, and returns
        /// the first tab whose header matches any of the given texts.
        /// </summary>
        private static TabItem? BuscarTabPorCabecera(TabControl tabs, params string[] textos)
        {
            foreach (var item in tabs.Items)
            {
                if (item is TabItem tab && CabeceraCoincide(tab, textos))
                    return tab;
            }

            if (tabs.ItemsSource is not null)
            {
                foreach (var item in tabs.ItemsSource.OfType<object>())
                {
                    if (item is TabItem tab && CabeceraCoincide(tab, textos))
                        return tab;
                }
            }

            foreach (var tab in tabs.GetVisualDescendants().OfType<TabItem>())
            {
                if (CabeceraCoincide(tab, textos))
                    return tab;
            }

            return null;
        }

        /// <summary>
        /// Matches on an equal trimmed header or on containment, ignoring case. Example: the header
        /// "Precios especiales" matches "Precios". Blank headers and blank search texts never
        /// match.
        /// </summary>
        private static bool CabeceraCoincide(TabItem tab, params string[] textos)
        {
            var textoHeader = ObtenerTextoCabecera(tab.Header);
            if (string.IsNullOrWhiteSpace(textoHeader))
                return false;

            foreach (var texto in textos.Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                if (string.Equals(textoHeader.Trim(), texto.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;

                if (textoHeader.Contains(texto, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unwraps ContentControl content recursively until it reaches a string or a TextBlock.
        /// Other objects fall back to ToString.
        /// </summary>
        private static string ObtenerTextoCabecera(object? header)
        {
            if (header is null)
                return string.Empty;

            if (header is string s)
                return s;

            if (header is TextBlock tb)
                return tb.Text ?? string.Empty;

            if (header is ContentControl cc)
                return ObtenerTextoCabecera(cc.Content);

            return header.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Passes the key and its Spanish fallback text to RuntimeI18n.T.
        /// </summary>
        private static string TPrecios(string key, string fallback)
        {
            return RuntimeI18n.T(key, fallback);
        }
    }
}
