/*
 * Shows a review window: a header with a summary, a footer with Cancel and create buttons, and a
 * DataGrid of flat rows, each pairing a supplier proposal with one of its lines. The check box
 * column and the quantity column edit the line objects themselves, so the proposals list passed in
 * holds the user's choices when the create button runs. That handler counts the included lines and
 * runs the service's CrearPedidos on a background thread with the whole list. It then reports each
 * order created and closes, returning the count; Cancel returns 0. Lines without a supplier sit in
 * a separate proposal that is forced unchecked and is shown only on request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Compras.Models;
using SolvaDor.Modules.Compras.Services;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Compras.Views
{
    /// <summary>
    /// Ventana en la que el usuario revisa los artículos bajo mínimos que se
    /// van a pedir a cada proveedor antes de crear los pedidos de proveedor.
    /// El usuario puede desmarcar las líneas que no quiera, ajustar la cantidad
    /// y pulsar "Crear pedidos" para crear los pedidos con las líneas marcadas.
    /// </summary>
    public sealed class PedidosBajoMinimosRevisionWindow : Window
    {
        // Fila plana del grid: una línea (artículo) junto con la
        // propuesta/proveedor a la que pertenece.
        private sealed class FilaRevision
        {
            public FilaRevision(PropuestaProveedor propuesta, LineaPropuestaPedido linea)
            {
                Propuesta = propuesta;
                Linea = linea;
            }

            /// <summary>
            /// Both properties point at the same objects held in the proposals, so any edit made
            /// through a grid row lands on the line that the service later reads.
            /// </summary>
            public PropuestaProveedor Propuesta { get; }
            public LineaPropuestaPedido Linea { get; }
        }

        /// <summary>
        /// Created in the constructor and used only by CrearPedidosAsync.
        /// </summary>
        private readonly PedidosBajoMinimosService _service;
        /// <summary>
        /// The caller's list is stored without copying, so the check boxes and quantities edited in
        /// the grid change the caller's line objects.
        /// </summary>
        private readonly List<PropuestaProveedor> _propuestas;

        // Propuesta aparte con los artículos bajo mínimos que no tienen proveedor
        // asignado (o cuyo proveedor no existe); sólo se muestra para consulta.
        private readonly PropuestaProveedor _propuestaSinProveedor;

        private readonly DataGrid _grid;
        private readonly TextBlock _resumenText;
        private readonly CheckBox _mostrarSinProveedorCheck;
        private readonly CheckBox _seleccionarTodoCheck;

        public PedidosBajoMinimosRevisionWindow(
            List<PropuestaProveedor> propuestas,
            int articulosSinProveedorExcluidos,
            PropuestaProveedor? propuestaSinProveedor = null)
        {
            _service = new PedidosBajoMinimosService();
            _propuestas = propuestas;
            // A null argument becomes an empty proposal, so the loops below and the Lineas.Count
            // test on the header check box need no null checks; with no lines, that check box
            // stays hidden.
            _propuestaSinProveedor = propuestaSinProveedor ?? new PropuestaProveedor();

            // Las líneas sin proveedor no pueden pedirse: se desmarcan y se
            // vigila que no se vuelvan a marcar.
            foreach (var linea in _propuestaSinProveedor.Lineas)
            {
                // The line is cleared before the handler is attached; the handler ignores a false
                // value anyway.
                linea.Incluir = false;
                linea.PropertyChanged += LineaSinProveedor_PropertyChanged;
            }

            Title = LanguageService.T("PedidosMinimos.Revision.Titulo", "Revisión de pedidos propuestos");
            Width = 860;
            Height = 560;
            MinWidth = 640;
            MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#F1F5F9"));

            var root = new DockPanel();

            var header = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 12)
            };
            var headerStack = new StackPanel { Spacing = 4 };
            headerStack.Children.Add(new TextBlock
            {
                Text = LanguageService.T("PedidosMinimos.Revision.Subtitulo", "Desmarque las líneas que no quiera incluir y ajuste la cantidad si lo necesita."),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#64748B")),
                TextWrapping = TextWrapping.Wrap
            });
            // Only the lines in _propuestas are counted, not the separate no-supplier proposal;
            // for example, three suppliers with 2, 4 and 1 lines give "7 ... de 3". The text is
            // built once and does not change as lines are unchecked.
            int totalLineas = propuestas.Sum(p => p.Lineas.Count);
            int numProveedores = propuestas.Count;
            var resumen = string.Format(
                LanguageService.T("PedidosMinimos.Revision.Resumen", "{0} artículo(s) bajo mínimos, de {1} proveedor(es)."),
                totalLineas,
                numProveedores);
            // The sentence about excluded articles is added only when the caller reports a
            // positive count.
            if (articulosSinProveedorExcluidos > 0)
            {
                resumen += " " + string.Format(
                    LanguageService.T("PedidosMinimos.Revision.ExcluidosSinProveedor", "({0} artículo(s) más están bajo mínimos pero no tienen proveedor asignado, y se han excluido.)"),
                    articulosSinProveedorExcluidos);
            }
            _resumenText = new TextBlock
            {
                Text = resumen,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#0F172A")),
                TextWrapping = TextWrapping.Wrap
            };
            headerStack.Children.Add(_resumenText);
            _mostrarSinProveedorCheck = new CheckBox
            {
                Content = LanguageService.T("PedidosMinimos.Revision.MostrarSinProveedor", "Mostrar artículos sin proveedor asignado"),
                FontSize = 12,
                IsChecked = false,
                IsVisible = _propuestaSinProveedor.Lineas.Count > 0
            };
            // Either toggle rebuilds the grid rows from scratch, adding or dropping the
            // no-supplier rows.
            _mostrarSinProveedorCheck.IsCheckedChanged += (_, _) => RecargarGrid();
            headerStack.Children.Add(_mostrarSinProveedorCheck);
            header.Child = headerStack;
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var footer = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 12)
            };
            var cancelButton = new Button
            {
                Content = LanguageService.T("Common.Cancel", "Cancelar"),
                Background = new SolidColorBrush(Color.Parse("#E5E7EB")),
                Foreground = new SolidColorBrush(Color.Parse("#374151")),
                Padding = new Thickness(18, 8),
                CornerRadius = new CornerRadius(6)
            };
            // A result of 0 tells the caller that nothing was created, because the success path
            // closes with a count of at least 1.
            cancelButton.Click += (_, _) => Close(0);

            var createButton = new Button
            {
                Content = LanguageService.T("PedidosMinimos.Revision.CrearPedidos", "Crear pedidos"),
                Background = new SolidColorBrush(Color.Parse("#16A34A")),
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(18, 8),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(10, 0, 0, 0)
            };
            createButton.Click += async (_, _) =>
            {
                // The button is disabled while the orders are being created so a second click
                // cannot start a second run; the finally block enables it again, which matters
                // when the window stays open after a notice or an error.
                createButton.IsEnabled = false;
                try
                {
                    await CrearPedidosAsync();
                }
                finally
                {
                    createButton.IsEnabled = true;
                }
            };

            var footerStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            footerStack.Children.Add(cancelButton);
            footerStack.Children.Add(createButton);
            footer.Child = footerStack;
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            // Cabecera de la columna "Incluir": checkbox "Seleccionar todo" que
            // marca o desmarca todas las líneas de todos los pedidos a la vez.
            _seleccionarTodoCheck = new CheckBox
            {
                IsChecked = true,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The check box starts checked whatever the lines' own state is, and it is not updated
            // when single lines are toggled in the grid.
            ToolTip.SetTip(_seleccionarTodoCheck, LanguageService.T("PedidosMinimos.Revision.SeleccionarTodo", "Marcar/desmarcar todas las líneas"));
            _seleccionarTodoCheck.IsCheckedChanged += SeleccionarTodoCheck_IsCheckedChanged;

            // This must come after both check boxes exist: CrearGrid uses _seleccionarTodoCheck as
            // a column header, and ConstruirFilas reads _mostrarSinProveedorCheck.
            _grid = CrearGrid();
            root.Children.Add(_grid);

            Content = root;
        }

        // Impide marcar un artículo sin proveedor y avisa del motivo.
        private void LineaSinProveedor_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to Incluir matter, and only when the sender is a line.
            if (e.PropertyName != nameof(LineaPropuestaPedido.Incluir)
                || sender is not LineaPropuestaPedido linea)
            {
                return;
            }

            // Resetting the value below raises this event again with Incluir false, and that call
            // stops here, so the handler cannot loop.
            if (!linea.Incluir)
            {
                return;
            }

            // The check is undone at once; the notice is started without being awaited, because an
            // event handler cannot await it.
            linea.Incluir = false;
            _ = MostrarAvisoAsync(LanguageService.T(
                "PedidosMinimos.Revision.AvisoSinProveedor",
                "Este artículo no tiene un proveedor asignado (o el que tiene no existe), así que no se le puede hacer un pedido. Asígnale un proveedor en su ficha de Artículo primero."));
        }

        // Filas del grid a partir de las propuestas. Sólo incluye la propuesta
        // aparte de artículos sin proveedor cuando el checkbox de la cabecera
        // está marcado.
        private List<FilaRevision> ConstruirFilas()
        {
            var filas = new List<FilaRevision>();
            foreach (var propuesta in _propuestas)
            {
                foreach (var linea in propuesta.Lineas)
                {
                    filas.Add(new FilaRevision(propuesta, linea));
                }
            }
            // IsChecked is nullable; only an explicit true adds the no-supplier rows, which always
            // come after the rows of the real proposals.
            if (_mostrarSinProveedorCheck.IsChecked == true)
            {
                foreach (var linea in _propuestaSinProveedor.Lineas)
                {
                    filas.Add(new FilaRevision(_propuestaSinProveedor, linea));
                }
            }
            return filas;
        }

        private void RecargarGrid()
        {
            // A new list is built each time, but the rows wrap the same line objects, so checks
            // and quantities survive a reload.
            _grid.ItemsSource = ConstruirFilas();
        }

        // "Seleccionar todo": marca o desmarca de un plumazo la columna
        // "Incluir" de todas las líneas de todos los pedidos a proveedor.
        private void SeleccionarTodoCheck_IsCheckedChanged(object? sender, System.EventArgs e)
        {
            // A null or indeterminate state counts as unchecked.
            bool incluir = _seleccionarTodoCheck.IsChecked == true;
            // Only the lines in _propuestas are changed; the no-supplier lines are left false.
            foreach (var propuesta in _propuestas)
            {
                foreach (var linea in propuesta.Lineas)
                {
                    linea.Incluir = incluir;
                }
            }
        }

        private DataGrid CrearGrid()
        {
            // The grid itself is editable, and every text column except the quantity sets
            // IsReadOnly, so only the check box and the quantity can be changed.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = false,
                SelectionMode = DataGridSelectionMode.Single,
                Margin = new Thickness(8),
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                ItemsSource = ConstruirFilas()
            };

            // The header is the shared check box control itself, not a text, so clicking it runs
            // SeleccionarTodoCheck_IsCheckedChanged.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = _seleccionarTodoCheck,
                Width = new DataGridLength(60),
                CellTemplate = new FuncDataTemplate<FilaRevision>((fila, _) =>
                {
                    var check = new CheckBox
                    {
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    // The TwoWay binding writes each click back to Linea.Incluir; for a
                    // no-supplier line, LineaSinProveedor_PropertyChanged then sets it back to
                    // false.
                    check.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("Linea.Incluir") { Mode = Avalonia.Data.BindingMode.TwoWay });
                    return check;
                })
            });

            // Rows from the separate no-supplier proposal show whatever NombreProveedor that
            // proposal has, which for a newly created empty proposal has no rows to show.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Proveedor", "Proveedor"),
                Binding = new Avalonia.Data.Binding("Propuesta.NombreProveedor") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(160)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.CodArticulo", "Cód. Artículo"),
                Binding = new Avalonia.Data.Binding("Linea.CodArticulo") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(110)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.Descripcion", "Descripción"),
                Binding = new Avalonia.Data.Binding("Linea.Descripcion") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(220)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.Almacen", "Almacén"),
                Binding = new Avalonia.Data.Binding("Linea.CodAlmacen") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(90)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.StockActual", "Stock Actual"),
                Binding = new Avalonia.Data.Binding("Linea.StockActual") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(100)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.StockMinimo", "Stock Mínimo"),
                Binding = new Avalonia.Data.Binding("Linea.StockMinimo") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(100)
            });

            // This is the only editable text column: its binding has no mode set, so an edited
            // cell is written back to Linea.Cantidad.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.Cantidad", "Cantidad a pedir"),
                Binding = new Avalonia.Data.Binding("Linea.Cantidad"),
                Width = new DataGridLength(120)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = LanguageService.T("PedidosMinimos.Revision.Grid.Precio", "Precio"),
                Binding = new Avalonia.Data.Binding("Linea.Precio") { Mode = Avalonia.Data.BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(90)
            });

            return grid;
        }

        private async Task CrearPedidosAsync()
        {
            // Only the lines in _propuestas are counted, matching what is handed to the service.
            var seleccionadas = _propuestas
                .SelectMany(p => p.Lineas)
                .Count(l => l.Incluir);
            // With no line included, the service is not called and the window stays open.
            if (seleccionadas == 0)
            {
                await MostrarAvisoAsync(LanguageService.T("PedidosMinimos.Revision.SinLineasSeleccionadas", "No ha aceptado ninguna línea."));
                return;
            }

            try
            {
                // Task.Run keeps the interface responsive while the service works; it receives
                // every proposal, including the unchecked lines, so picking the included ones is
                // the service's task.
                var creados = await Task.Run(() => _service.CrearPedidos(_propuestas));
                // An empty result is reported with the same message as having no lines selected,
                // and the window stays open.
                if (creados.Count == 0)
                {
                    await MostrarAvisoAsync(LanguageService.T("PedidosMinimos.Revision.SinLineasSeleccionadas", "No ha aceptado ninguna línea."));
                    return;
                }

                // Each result gives one text line from its three items; for example, two orders
                // produce two lines joined by a line break under the heading built below.
                var detalle = string.Join("\n", creados.Select(c => string.Format(
                    LanguageService.T("PedidosMinimos.Resultado.Linea", "Proveedor {0} ({1}): pedido nº {2}"),
                    c.Item1,
                    c.Item2,
                    c.Item3.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                var mensaje = string.Format(
                    LanguageService.T("PedidosMinimos.Resultado.Mensaje", "Se ha(n) creado {0} pedido(s) de proveedor:"),
                    creados.Count) + "\n\n" + detalle;

                await MostrarAvisoAsync(mensaje);
                // The window closes only after the user accepts the notice, and it returns the
                // number of orders, which here is always above zero.
                Close(creados.Count);
            }
            catch (System.Exception ex)
            {
                // Any exception from the service is shown with its message, and the window stays
                // open so the user can try again.
                await MostrarAvisoAsync(string.Format(
                    LanguageService.T("PedidosMinimos.Error.CreandoPedidos", "No se han podido crear los pedidos. Motivo: {0}"),
                    ex.Message));
            }
        }

        // Aviso modal centrado sobre esta ventana.
        private async Task MostrarAvisoAsync(string message)
        {
            // A new fixed-size window is built for each notice.
            var dialog = new Window
            {
                Title = LanguageService.T("Common.Notice", "Aviso"),
                Width = 480,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel { Margin = new Thickness(18), Spacing = 16 };
            // The text scrolls beyond 140 pixels, so a long list of created orders still fits
            // inside the fixed 220-pixel height.
            panel.Children.Add(new ScrollViewer
            {
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Width = 440 },
                MaxHeight = 140
            });
            var button = new Button
            {
                Content = LanguageService.T("Common.Accept", "Aceptar"),
                Width = 110,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            button.Click += (_, _) => dialog.Close();
            panel.Children.Add(button);
            dialog.Content = panel;

            // ShowDialog with this window as owner makes the notice modal and centres it; the
            // returned task finishes when the Accept button closes it.
            await dialog.ShowDialog(this);
        }
    }
}
