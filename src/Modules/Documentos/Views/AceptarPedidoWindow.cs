/*
 * Builds a modal dialog that shows the lines of one or several orders and lets the user set how
 * much of each line to serve before they become a delivery note. Both public constructors build an
 * AceptarPedidoViewModel and pass it to the private constructor, which lays out a read-only
 * header, an editable grid bound to the view model's lines, and a row of buttons. The window hands
 * back its result through Close. The confirm button returns ObtenerLineasAServir, after a
 * confirmation prompt when LoQueNoTieneStock reports items, and the cancel button returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;


public sealed class AceptarPedidoWindow : Window
{
    private readonly AceptarPedidoViewModel _vm;

    /// <summary>
    /// Single-order entry point. The order's number, date and lines go straight to the view model,
    /// while the new delivery note number stays with the window because it is only displayed.
    /// </summary>
    public AceptarPedidoWindow(
        string codCliente,
        string nombreCliente,
        string numeroPedido,
        string fechaPedido,
        string seccion,
        string nuevoNumeroAlbaran,
        IEnumerable<DocumentoLinea> lineas,
        bool esProveedor = false)
        : this(new AceptarPedidoViewModel(codCliente, nombreCliente, numeroPedido, fechaPedido, seccion, lineas), nuevoNumeroAlbaran, esProveedor)
    {
    }

    /// <summary>
    /// Multi-order entry point. Each tuple carries one order's number, date and lines. The view
    /// model's EsMultiplesPedidos flag then changes the title and adds the origin-order column.
    /// </summary>
    public AceptarPedidoWindow(
        string codCliente,
        string nombreCliente,
        string seccion,
        string nuevoNumeroAlbaran,
        IEnumerable<(string NumeroPedido, string FechaPedido, IEnumerable<DocumentoLinea> Lineas)> pedidos,
        bool esProveedor = false)
        : this(new AceptarPedidoViewModel(codCliente, nombreCliente, seccion, pedidos), nuevoNumeroAlbaran, esProveedor)
    {
    }

    /// <summary>
    /// Shared constructor for both entry points. esProveedor only swaps the customer labels for
    /// supplier labels and decides whether MirarElStock runs.
    /// </summary>
    private AceptarPedidoWindow(AceptarPedidoViewModel viewModel, string nuevoNumeroAlbaran, bool esProveedor = false)
    {
        _vm = viewModel;
        DataContext = _vm;
        // The header values are copied once into plain strings, and the header boxes are not
        // bound. Later changes in the view model will not show up in the header.
        var codCliente = _vm.CodCliente;
        var nombreCliente = _vm.NombreCliente;
        var numeroPedido = _vm.NumeroPedido;
        var fechaPedido = _vm.FechaPedido;
        var seccion = _vm.Seccion;

        Title = _vm.EsMultiplesPedidos
            ? "Pasar varios pedidos a un albarán"
            : "Pasar pedido a albarán";
        Width = 820;
        Height = 470;
        MinWidth = 740;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));

        // The grid itself is editable, but every text column sets IsReadOnly, so the A Servir
        // template column is the only cell the user can change. Height NaN lets the grid fill its
        // star-sized row.
        var gridLineas = new DataGrid
        {
            ItemsSource = _vm.Lineas,
            AutoGenerateColumns = false,
            IsReadOnly = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(8),
            Height = double.NaN
        };
        if (_vm.EsMultiplesPedidos)
        {
            // Added before the other columns, so in multi-order mode the source order number is
            // the leftmost column.
            gridLineas.Columns.Add(new DataGridTextColumn { Header = "Nº Pedido", Binding = new Avalonia.Data.Binding("NumPedidoOrigen"), Width = new DataGridLength(80), IsReadOnly = true });
        }
        gridLineas.Columns.Add(new DataGridTextColumn { Header = "Línea", Binding = new Avalonia.Data.Binding("NumLinea"), Width = new DataGridLength(55), IsReadOnly = true });
        gridLineas.Columns.Add(new DataGridTextColumn { Header = "CodArtículo", Binding = new Avalonia.Data.Binding("CodArticulo"), Width = new DataGridLength(120), IsReadOnly = true });
        gridLineas.Columns.Add(new DataGridTextColumn { Header = "Descripción", Binding = new Avalonia.Data.Binding("Descripcion"), Width = new DataGridLength(280), IsReadOnly = true });

        // Runs once, before the window is shown and before the A Servir column exists. It is
        // skipped entirely for suppliers.
        if (!esProveedor)
        {
            _vm.MirarElStock();
        }

        // In display mode the cell shows AServir in the colour from ColorAServir. In edit mode a
        // TextBox writes back to AServir through a two-way binding, so edits land on the line view
        // model.
        gridLineas.Columns.Add(new DataGridTemplateColumn
        {
            Header = "A Servir",
            Width = new DataGridLength(90),
            CellTemplate = new FuncDataTemplate<AceptarPedidoLineaViewModel>((_, _) => new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0),
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("AServir"),
                [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("ColorAServir")
            }),
            CellEditingTemplate = new FuncDataTemplate<AceptarPedidoLineaViewModel>((_, _) => new TextBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBox.TextProperty] = new Avalonia.Data.Binding("AServir") { Mode = Avalonia.Data.BindingMode.TwoWay }
            })
        });
        gridLineas.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new Avalonia.Data.Binding("Cantidad"), Width = new DataGridLength(90), IsReadOnly = true });
        gridLineas.Columns.Add(new DataGridTextColumn { Header = "Servida", Binding = new Avalonia.Data.Binding("CantidadServida"), Width = new DataGridLength(90), IsReadOnly = true });
        gridLineas.Columns.Add(new DataGridTextColumn { Header = "Precio", Binding = new Avalonia.Data.Binding("Precio"), Width = new DataGridLength(90), IsReadOnly = true });

        var btnTotal = new Button
        {
            Content = "Conformidad total",
            Width = 150,
            Height = 42,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The grid is not refreshed here, so any new values appear only through the line bindings.
        btnTotal.Click += (_, _) => _vm.ConformidadTotal();

        var btnComentarios = new Button
        {
            Content = "Incluir comentarios",
            Width = 150,
            Height = 42,
            Margin = new Thickness(0, 0, 28, 0),
            IsEnabled = false
        };

        var btnOk = new Button
        {
            Content = "✓",
            Width = 110,
            Height = 42,
            FontSize = 24,
            Foreground = Brushes.Green,
            Margin = new Thickness(0, 0, 8, 0)
        };
        btnOk.Click += async (_, _) =>
        {
            // Commits a value still being typed in an A Servir cell before reading the lines.
            // Without this, the last edit could be missing from both the stock check and the
            // returned lines.
            gridLineas.CommitEdit();
            var sinStock = _vm.LoQueNoTieneStock();
            // An empty list skips the prompt and closes at once. Otherwise each reported item goes
            // on its own line between the localized heading and the question.
            if (sinStock.Count > 0)
            {
                var mensaje =
                    LanguageService.T("AServir.SinStock.Texto", "No hay stock suficiente de:") + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, sinStock) + Environment.NewLine + Environment.NewLine +
                    LanguageService.T("AServir.SinStock.Pregunta", "¿Quieres seguir igual?");
                // Seguir is the first choice and Volver the second. A false answer returns early
                // and leaves the window open so the user can change the quantities.
                if (!await DialogService.PreguntarSiNoAsync(
                        this,
                        LanguageService.T("AServir.SinStock.Titulo", "Sin stock suficiente"),
                        mensaje,
                        LanguageService.T("AServir.SinStock.Seguir", "Seguir"),
                        LanguageService.T("AServir.SinStock.Volver", "Volver")))
                {
                    return;
                }
            }
            // The dialog result is whatever ObtenerLineasAServir builds from the current line
            // state.
            Close(_vm.ObtenerLineasAServir());
        };

        var btnCancelar = new Button
        {
            Content = "×",
            Width = 110,
            Height = 42,
            FontSize = 24,
            Foreground = Brushes.Red
        };
        // Null is the result that distinguishes cancelling from confirming, for a caller that
        // awaits the dialog.
        btnCancelar.Click += (_, _) => Close(null);

        // There are six columns in label and value pairs: a 140-wide value, a star value that
        // takes the spare width, and a 90-wide value. Row 0 holds code, name and section, row 1
        // order number and date, and row 2 the new delivery note number and origin.
        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,140,Auto,*,Auto,90"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 6,
            Margin = new Thickness(0, 0, 0, 8)
        };
        cabecera.Children.Add(Label(esProveedor ? "Código Proveedor:" : "Código Cliente:", 0, 0));
        cabecera.Children.Add(ValueText(codCliente, 0, 1, 1));
        cabecera.Children.Add(Label(esProveedor ? "Nombre Proveedor:" : "Nombre Cliente:", 0, 2));
        cabecera.Children.Add(ValueText(nombreCliente, 0, 3, 1));
        cabecera.Children.Add(Label("Sección:", 0, 4));
        cabecera.Children.Add(ValueText(seccion, 0, 5, 1));
        cabecera.Children.Add(Label("Número Pedido:", 1, 0));
        cabecera.Children.Add(ValueText(numeroPedido, 1, 1, 1));
        cabecera.Children.Add(Label("Fecha Pedido:", 1, 2));
        cabecera.Children.Add(ValueText(fechaPedido, 1, 3, 1));
        cabecera.Children.Add(Label("Nuevo Nº Albarán:", 2, 0));
        cabecera.Children.Add(ValueText(nuevoNumeroAlbaran, 2, 1, 1));
        cabecera.Children.Add(Label("Origen:", 2, 2));
        // The origin text is built from the same NumeroPedido shown in row 1. In multi-order mode
        // it therefore reflects whatever the view model puts in that property.
        cabecera.Children.Add(ValueText("Pedido " + numeroPedido, 2, 3, 1));

        var opciones = new GroupBox
        {
            Header = "Opciones",
            Padding = new Thickness(10),
            Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10,
                Children = { btnTotal, btnComentarios, btnOk, btnCancelar }
            }
        };

        Content = new Border
        {
            Padding = new Thickness(14),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 6,
                Children =
                {
                    cabecera,
                    gridLineas,
                    opciones
                }
            }
        };
        // Rows are set after the children are added. With the row layout Auto, star, Auto, the
        // lines grid gets all the height the header and buttons leave over.
        Grid.SetRow(cabecera, 0);
        Grid.SetRow(gridLineas, 1);
        Grid.SetRow(opciones, 2);
    }

    /// <summary>
    /// Places a caption into a header cell through the attached Grid.Row and Grid.Column
    /// properties.
    /// </summary>
    private static TextBlock Label(string text, int row, int col)
    {
        var lbl = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2)
        };
        lbl[Grid.RowProperty] = row;
        lbl[Grid.ColumnProperty] = col;
        return lbl;
    }

    /// <summary>
    /// Read-only box on a pale background that shows a header value. Every call passes a colspan of
    /// 1, so each value stays in its own column.
    /// </summary>
    private static TextBox ValueText(string text, int row, int col, int colspan)
    {
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            Background = new SolidColorBrush(Color.Parse("#FFFFE8")),
            Height = 24
        };
        box[Grid.RowProperty] = row;
        box[Grid.ColumnProperty] = col;
        box[Grid.ColumnSpanProperty] = colspan;
        return box;
    }
}
