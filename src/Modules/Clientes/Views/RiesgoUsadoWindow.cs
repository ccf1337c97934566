/*
 * Shows, read-only, the lines that make up a customer's used risk and their sum. The constructor
 * asks the repository for the lines once, binds them to the grid and writes the total below it. If
 * the query throws, the grid stays empty and the total line carries the exception message instead.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Clientes.Views;

/// <summary>
/// Detalle del riesgo usado de un cliente: pedidos pendientes, albaranes sin facturar y recibos
/// pendientes, línea a línea, con el total (AccessClienteDocumentoRepository.DetalleDelRiesgoUsado).
/// </summary>
public class RiesgoUsadoWindow : Window
{
    public RiesgoUsadoWindow(string codCliente, string nombreCliente)
    {
        Title = LanguageService.T("Clientes.Riesgo.Titulo", "Riesgo usado") + " - " + codCliente + " " + nombreCliente;
        Width = 640;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        // Origin, date and amount bind to text properties of each line, so their format comes from
        // the line itself. The total further down sums the numeric Importe instead.
        grid.Columns.Add(Columna(LanguageService.T("Clientes.Riesgo.Origen", "Origen"), "OrigenTexto", 170));
        grid.Columns.Add(Columna(LanguageService.T("Clientes.Riesgo.Seccion", "Sección"), "Seccion", 70));
        grid.Columns.Add(Columna(LanguageService.T("Clientes.Riesgo.Numero", "Número"), "Numero", 100));
        grid.Columns.Add(Columna(LanguageService.T("Clientes.Riesgo.Fecha", "Fecha"), "FechaTexto", 100));
        grid.Columns.Add(Columna(LanguageService.T("Clientes.Riesgo.Importe", "Importe"), "ImporteTexto", 120));

        var total = new TextBlock { FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(0, 8, 0, 0) };
        try
        {
            var lineas = new AccessClienteDocumentoRepository().DetalleDelRiesgoUsado(codCliente);
            grid.ItemsSource = lineas;
            // The sum is formatted with two decimals and group separators in the current culture,
            // and an empty list sums to zero.
            total.Text = LanguageService.T("Clientes.Riesgo.Total", "Total riesgo usado") + ": "
                + lineas.Sum(l => l.Importe).ToString("N2", CultureInfo.CurrentCulture);
        }
        catch (Exception ex)
        {
            total.Text = ex.Message;
        }

        var cerrar = new Button { Content = LanguageService.T("Common.Cerrar", "Cerrar"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        cerrar.Click += (_, _) => Close();

        // Docking order matters: the button added first sits at the very bottom, the total just
        // above it, and the grid, added last, fills the remaining space.
        var raiz = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(cerrar, Dock.Bottom);
        DockPanel.SetDock(total, Dock.Bottom);
        raiz.Children.Add(cerrar);
        raiz.Children.Add(total);
        raiz.Children.Add(grid);
        Content = raiz;
    }

    private static DataGridTextColumn Columna(string cabecera, string propiedad, int ancho) =>
        new() { Header = cabecera, Binding = new Avalonia.Data.Binding(propiedad), Width = new DataGridLength(ancho) };
}
