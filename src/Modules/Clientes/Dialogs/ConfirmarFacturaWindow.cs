/*
 * Modal confirmation shown before the customer's selected delivery notes are turned into one
 * invoice. It copies the selection from ClientesViewModel once, shows it in a read-only grid with
 * a heading and a summary line, and ends through Close with true for Facturar or false for
 * Cancelar. The check box for reviewing due dates writes straight to AppSession, so its value
 * stays set whichever button is pressed.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Dialogs;

/// <summary>
/// Confirmación de la factura que se va a sacar de los albaranes marcados en «Mis documentos»:
/// enseña los albaranes, su total y la fecha de la factura, y deja marcar si se revisan los
/// vencimientos. Devuelve true con Facturar y false con Cancelar o al cerrarla.
/// </summary>
public class ConfirmarFacturaWindow : Window
{
    public ConfirmarFacturaWindow(ClientesViewModel vm)
    {
        Title = LanguageService.T("Clientes.ConfirmarFactura.Titulo", "Confirmar factura");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Copied to a list once, so the grid, the count in the heading and the summary total all
        // use the same snapshot.
        var albaranes = vm.DocumentosClienteSeleccionados.ToList();
        var lista = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Height = 160,
            ItemsSource = albaranes,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        // Columns bind by property name strings (Seccion, Numero, Fecha, Total) that are resolved
        // at run time on the items.
        lista.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Clientes.ConfirmarFactura.Seccion", "Sección"), Binding = new Avalonia.Data.Binding("Seccion"), Width = new DataGridLength(70) });
        lista.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Clientes.ConfirmarFactura.Albaran", "Albarán"), Binding = new Avalonia.Data.Binding("Numero"), Width = new DataGridLength(100) });
        lista.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Clientes.ConfirmarFactura.Fecha", "Fecha"), Binding = new Avalonia.Data.Binding("Fecha") { StringFormat = "dd/MM/yyyy" }, Width = new DataGridLength(110) });
        lista.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Clientes.ConfirmarFactura.Total", "Total"), Binding = new Avalonia.Data.Binding("Total") { StringFormat = "N2" }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var revisar = new CheckBox
        {
            Content = LanguageService.T("Clientes.ConfirmarFactura.RevisarVencimientos", "Revisar vencimientos"),
            IsChecked = AppSession.RevisarVencimientosAlFacturar
        };
        // Written to AppSession on every toggle rather than on Facturar, so the choice is kept
        // even after Cancelar.
        revisar.IsCheckedChanged += (_, _) => AppSession.RevisarVencimientosAlFacturar = revisar.IsChecked == true;

        var facturar = new Button { Content = LanguageService.T("Clientes.ConfirmarFactura.Facturar", "Facturar"), MinWidth = 110, Classes = { "accent" } };
        var cancelar = new Button { Content = LanguageService.T("Common.Cancelar", "Cancelar"), MinWidth = 110 };
        facturar.Click += (_, _) => Close(true);
        cancelar.Click += (_, _) => Close(false);

        // The summary total leaves out notes flagged SustituidaPorOtraFactura, so it can be less
        // than the sum of the Total column. For notes of 100 and 50 where the 50 one is flagged,
        // it shows 100.00. The invoice date comes from FechaDeLaFacturaDeCliente.LaDeHoy, not from
        // the notes.
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    // The heading is filled with the customer code, the name and the number of
                    // notes. For example, with the fallback text, a customer with two notes reads
                    // "<code> - <name>: 2 albarán(es) a una sola factura."
                    Text = string.Format(CultureInfo.CurrentCulture,
                        LanguageService.T("Clientes.ConfirmarFactura.Cabecera", "{0} - {1}: {2} albarán(es) a una sola factura."),
                        vm.CodigoCliente, vm.NombreCliente, albaranes.Count),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                lista,
                new TextBlock
                {
                    Text = string.Format(CultureInfo.CurrentCulture,
                        LanguageService.T("Clientes.ConfirmarFactura.Resumen", "Total: {0:N2} · Fecha de la factura: {1:dd/MM/yyyy}"),
                        albaranes.Where(a => !a.SustituidaPorOtraFactura).Sum(a => a.Total),
                        SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.LaDeHoy()),
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                },
                revisar,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancelar, facturar }
                }
            }
        };
    }
}
