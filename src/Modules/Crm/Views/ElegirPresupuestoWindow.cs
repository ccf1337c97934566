/*
 * Modal picker that shows the quotes passed in by the caller in a read-only grid. It closes with
 * the chosen PresupuestoDelCrm as the dialog result, or with null on cancel. Accept, Enter and a
 * double tap on a selected row all return the selected item; Cancel and Escape return null. The
 * first row is preselected so that Accept works without a click.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Localization;

namespace SolvaDor.Modules.Crm.Views;

/// <summary>
/// Lista de los presupuestos de un cliente que no cuelgan de ninguna oportunidad,
/// candidatos a asociarse a una. Se devuelve el elegido, o <c>null</c> al cancelar.
/// </summary>
public class ElegirPresupuestoWindow : Window
{
    /// <summary>
    /// Read by the accept and double-tap handlers to get the selected quote.
    /// </summary>
    private readonly DataGrid _rejilla;

    /// <summary>
    /// candidatos is used directly as the grid's source, and its count decides the initial
    /// selection.
    /// </summary>
    public ElegirPresupuestoWindow(List<PresupuestoDelCrm> candidatos)
    {
        Title = T("Crm.Presu.Elegir.Titulo", "Elegir un presupuesto");
        Width = 620;
        Height = 420;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;

        var raiz = new DockPanel { LastChildFill = true, Margin = new Thickness(12) };

        var explicacion = new TextBlock
        {
            Text = T("Crm.Presu.Elegir.Explicacion", "Presupuestos de este cliente que no cuelgan de ninguna oportunidad."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(explicacion, Dock.Top);
        raiz.Children.Add(explicacion);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // IsDefault makes Enter trigger this button, and IsCancel on the next button makes Escape
        // trigger Cancel.
        var aceptar = new Button { Content = T("Common.Accept", "Aceptar"), Width = 110, Height = 30, IsDefault = true };
        // The lambda only runs on click, after the constructor has assigned _rejilla below. With
        // no selection, as with an empty list, it closes with null, the same result as Cancel.
        aceptar.Click += (_, _) => Close(_rejilla.SelectedItem as PresupuestoDelCrm);
        var cancelar = new Button { Content = T("Common.Cancel", "Cancelar"), Width = 110, Height = 30, IsCancel = true };
        cancelar.Click += (_, _) => Close(null);
        botones.Children.Add(aceptar);
        botones.Children.Add(cancelar);
        DockPanel.SetDock(botones, Dock.Bottom);
        raiz.Children.Add(botones);

        _rejilla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = candidatos,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
        };
        // The binding is by property name, so renaming Numero or Observaciones on
        // PresupuestoDelCrm breaks these columns without a compile error.
        _rejilla.Columns.Add(new DataGridTextColumn { Header = T("Crm.Presu.Col.Numero", "Número"), Binding = new Avalonia.Data.Binding("Numero"), Width = new DataGridLength(90) });
        _rejilla.Columns.Add(new DataGridTemplateColumn
        {
            Header = T("Crm.Presu.Col.Fecha", "Fecha"),
            Width = new DataGridLength(110),
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<PresupuestoDelCrm>((fila, _) => new TextBlock
            {
                Text = fila?.Fecha?.ToString("d", CultureInfo.CurrentCulture) ?? "",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0),
            }),
        });
        _rejilla.Columns.Add(new DataGridTemplateColumn
        {
            Header = T("Crm.Presu.Col.Total", "Total"),
            Width = new DataGridLength(110),
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<PresupuestoDelCrm>((fila, _) => new TextBlock
            {
                Text = fila?.Total.ToString("N2", CultureInfo.CurrentCulture) ?? "",
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0),
            }),
        });
        // The star width makes this column take the rest of the grid's width, but never less than
        // 180.
        _rejilla.Columns.Add(new DataGridTextColumn
        {
            Header = T("Crm.Presu.Col.Observaciones", "Observaciones"),
            Binding = new Avalonia.Data.Binding("Observaciones"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 180,
        });

        // The window only closes when a row is selected, so a double tap with no selection does
        // nothing.
        _rejilla.DoubleTapped += (_, _) =>
        {
            if (_rejilla.SelectedItem is PresupuestoDelCrm fila)
            {
                Close(fila);
            }
        };
        if (candidatos.Count > 0)
        {
            _rejilla.SelectedIndex = 0;
        }

        // The grid is added last so that it fills the space between the explanation and the
        // buttons.
        raiz.Children.Add(_rejilla);
        Content = raiz;
    }

    /// <summary>Texto traducido de la clave, o <paramref name="porDefecto"/>.</summary>
    private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
}
