/*
 * Shows a modal Avalonia dialog that lists candidate orders whose amount matches a supplier
 * invoice and reports the user's choice as a nullable int. The chosen order's number comes back
 * through the generic ShowDialog, 0 means register the invoice without linking an order, and null
 * means cancel. The info text is docked at the top, the buttons at the bottom, and the grid fills
 * the rest. The OK button and a double-tap on a row close the window the same way, both reading
 * the grid's current selection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Services;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Cuando una factura de proveedor casa por importe con varios pedidos
/// pendientes de ese proveedor, esta ventana permite al usuario elegir el
/// pedido correcto o darla de alta directa sin relacionarla con ninguno.
/// </summary>
public sealed class SeleccionarPedidoCandidatoWindow : Window
{
    /// <summary>
    /// Read by the OK and double-tap handlers to find the selected candidate.
    /// </summary>
    private readonly DataGrid _grid;

    public SeleccionarPedidoCandidatoWindow(IReadOnlyList<CandidatoPedidoImportacion> candidatos,
        decimal totalFactura, string codProveedor)
    {
        Title = "Elegir Pedido para casar la factura";
        Width = 620;
        Height = 420;
        MinWidth = 520;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F1F5F9"));

        var panel = new DockPanel { Margin = new Thickness(14) };

        var info = new TextBlock
        {
            Text = $"Esta factura del proveedor {codProveedor} (total {totalFactura:N2} €) casa por importe con {candidatos.Count} pedidos pendientes suyos. " +
                   "Elige con cuál casarla, o \"Ninguno\" para darla de alta directa sin relacionarla con ningún pedido.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(info, Dock.Top);
        panel.Children.Add(info);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
        var btnCancel = new Button { Content = "Cancelar (no importar todavía)", Padding = new Thickness(14, 8) };
        // Closing with null makes the awaited result null, which means do not import yet.
        btnCancel.Click += (_, _) => Close(null);
        var btnNone = new Button { Content = "Ninguno (alta directa)", Padding = new Thickness(14, 8) };
        // The value 0 separates "Ninguno", direct registration, from cancel (null).
        btnNone.Click += (_, _) => Close(0);
        var btnOk = new Button
        {
            Content = "Elegir este pedido",
            Background = new SolidColorBrush(Color.Parse("#16A34A")),
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(16, 8)
        };
        // The handler reads _grid, which is only assigned further down, but it runs after
        // construction. With no row selected, clicking does nothing and the window stays open.
        btnOk.Click += (_, _) =>
        {
            if (_grid.SelectedItem is CandidatoPedidoImportacion c)
                Close(c.Numero);
        };
        buttonRow.Children.Add(btnCancel);
        buttonRow.Children.Add(btnNone);
        buttonRow.Children.Add(btnOk);
        // Buttons are added before the grid so the grid, as the DockPanel's last child, fills the
        // remaining space.
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        panel.Children.Add(buttonRow);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = candidatos
        };
        // Binding paths are strings and must match CandidatoPedidoImportacion's property names.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nº Pedido", Binding = new Avalonia.Data.Binding("Numero"), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new Avalonia.Data.Binding("Fecha"), Width = new DataGridLength(110) });
        // N2 shows two decimals with the current culture's separators.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Total Pedido", Binding = new Avalonia.Data.Binding("Total") { StringFormat = "{0:N2}" }, Width = new DataGridLength(120) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Diferencia vs. Factura", Binding = new Avalonia.Data.Binding("Diferencia") { StringFormat = "{0:N2}" }, Width = new DataGridLength(150) });
        // A double-tap acts like the OK button on the selected row.
        _grid.DoubleTapped += (_, _) =>
        {
            if (_grid.SelectedItem is CandidatoPedidoImportacion c)
                Close(c.Numero);
        };
        panel.Children.Add(_grid);

        Content = panel;

        // Preselecting the first row lets OK work at once. The count check avoids setting index 0
        // on an empty list.
        if (candidatos.Count > 0)
            Opened += (_, _) => _grid.SelectedIndex = 0;
    }

    /// <summary>Numero del pedido elegido; null si el usuario le da a Cancelar; 0 si eligió "Ninguno".</summary>
    public Task<int?> ShowDialog(Window owner) => ShowDialog<int?>(owner);
}
