/*
 * Builds the bank reconciliation window's whole layout in code. It is a DockPanel that takes its
 * top bands from the bar, tiles and text-filter builders, adds a footer with a status line and a
 * hidden button, and then a body that splits a movement grid from the detail panel. The grid is
 * bound to _filtradas, so changing that collection changes the rows shown without rebuilding
 * columns. A selection change reaches Seleccionar only after a pointer press or key press on the
 * grid has set _gridInteraccionReal, so selections raised by reloads alone are ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SolvaDor.Shared.I18n;
using System.Globalization;

namespace SolvaDor.Modules.Bancos.Views
{
    public sealed partial class ConciliacionBancariaWindow : Window
    {
        private Control BuildContent()
        {
            // With LastChildFill the last child added, the body, takes whatever space the earlier
            // docked children leave, so the body must stay the final child.
            var root = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };
            root.Children.Add(BuildBarraSuperior());
            root.Children.Add(BuildTiles());
            root.Children.Add(BuildFiltrosTexto());

            // LastChildFill is off so the status text and the button both keep their natural
            // width, side by side from the left.
            var pie = new DockPanel { LastChildFill = false };
            // Kept in a field so its text can be changed after the layout is built.
            _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), Foreground = Brushes.DarkBlue, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_status, Dock.Left);
            pie.Children.Add(_status);
            // Starts hidden. Being docked left after _status, it sits just to the right of the
            // status text.
            _botonVerUltimoAsiento = new Button
            {
                Content = LanguageService.T("Bancos.Conciliacion.VerAsiento", "Ver este asiento"),
                IsVisible = false,
                Margin = new Thickness(10, 6, 0, 0)
            };
            Colorear(_botonVerUltimoAsiento, ColorGris);
            DockPanel.SetDock(_botonVerUltimoAsiento, Dock.Left);
            pie.Children.Add(_botonVerUltimoAsiento);
            // The footer is docked to the bottom and added before the body, so it reserves its
            // height before the body fills the rest.
            DockPanel.SetDock(pie, Dock.Bottom);
            root.Children.Add(pie);

            // The Auto column holds the separator, and the stars split what is left 2:1. For
            // example, 917 px wide minus the 17 px separator leaves 900, giving 600 to the grid
            // and 300 to the detail panel.
            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,Auto,1*") };
            // The grid itself is editable, but every column except Concepto is marked read-only,
            // so Concepto is the only cell a user can edit. Extended allows multi-selection, yet
            // the handler below only reads SelectedItem.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = false,
                CanUserResizeColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                SelectionMode = DataGridSelectionMode.Extended,
                ItemsSource = _filtradas
            };
            // The fixed format shows day/month/year whatever the current culture is.
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Fecha", "Fecha"), Binding = new Binding("Fecha") { StringFormat = "{0:dd/MM/yyyy}" }, Width = new DataGridLength(118), IsReadOnly = true });
            // TwoWay writes a cell edit back to the row's Concepto property.
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Concepto", "Concepto"), Binding = new Binding("Concepto") { Mode = BindingMode.TwoWay }, Width = new DataGridLength(260) });
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Referencia", "Referencia"), Binding = new Binding("Referencia"), Width = new DataGridLength(140), IsReadOnly = true });
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = LanguageService.T("Bancos.Movimientos.Col.Importe", "Importe"),
                Width = new DataGridLength(90),
                IsReadOnly = true,
                CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MovimientoFila>((fila, _) =>
                {
                    // Values are read once when the cell is built, not bound. A null row shows 0.
                    // A negative amount turns red; for instance, -1234.5 under es-ES reads
                    // "-1.234,50". With a null row the lifted comparison is false, so the text
                    // stays black.
                    var tb = new TextBlock
                    {
                        Text = (fila?.Importe ?? 0m).ToString("N2", CultureInfo.CurrentCulture),
                        Foreground = fila?.Importe < 0 ? ColorRojo : Brushes.Black,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0)
                    };
                    return tb;
                })
            });
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = LanguageService.T("Bancos.Movimientos.Col.Estado", "Estado"),
                Width = new DataGridLength(205),
                IsReadOnly = true,
                CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MovimientoFila>((fila, _) =>
                {
                    // Shows the row's state icon in bold beside its state text, falling back to
                    // empty text and black when the row is null.
                    var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                    panel.Children.Add(new TextBlock { Text = fila?.EstadoIcono ?? string.Empty, Foreground = fila?.EstadoColor ?? Brushes.Black, FontWeight = FontWeight.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
                    panel.Children.Add(new TextBlock { Text = fila?.EstadoTexto ?? string.Empty, VerticalAlignment = VerticalAlignment.Center });
                    return panel;
                })
            });
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Tipo", "Tipo"), Binding = new Binding("TipoMovimiento"), Width = new DataGridLength(140), IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Tercero", "Tercero"), Binding = new Binding("NombreTercero"), Width = new DataGridLength(160), IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.CentroCoste", "C.Coste"), Binding = new Binding("CodCentroCoste"), Width = new DataGridLength(80), IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Accion", "Acción"), Binding = new Binding("AsientoTexto"), Width = new DataGridLength(150), IsReadOnly = true });
            // Every row takes its background and tooltip from its own MovimientoFila through these
            // bindings.
            var rowStyle = new Style(x => x.OfType<DataGridRow>());
            rowStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new Binding("ColorFondoPropuesta")));
            rowStyle.Setters.Add(new Setter(ToolTip.TipProperty, new Binding("TooltipCompleto")));
            _grid.Styles.Add(rowStyle);
            // A click or key press marks the next SelectionChanged as user-driven; the handler
            // consumes that mark.
            _grid.PointerPressed += (_, _) => { _gridInteraccionReal = true; TrazaConciliacion("_grid.PointerPressed -> _gridInteraccionReal=true"); };
            _grid.KeyDown += (_, _) => { _gridInteraccionReal = true; TrazaConciliacion("_grid.KeyDown -> _gridInteraccionReal=true"); };
            _grid.SelectionChanged += (_, _) =>
            {
                // Read only to build the trace text; the selection is read again before calling
                // Seleccionar.
                var sel = _grid.SelectedItem as MovimientoFila;
                var dbgSel = sel == null ? "(null)" : $"{sel.Fecha:dd/MM/yyyy} \"{sel.Concepto}\"";
                TrazaConciliacion($"_grid.SelectionChanged INICIO. _gridInteraccionReal={_gridInteraccionReal} SelectedItem={dbgSel}");

                // Regenera el panel pendiente con la fila que la rejilla tenga
                // marcada en este instante, aunque no venga de un clic.
                if (_pendienteReconstruirPanelAccionTrasRecarga)
                {
                    TrazaConciliacion("_grid.SelectionChanged: pendienteReconstruirPanelAccionTrasRecarga sigue activo -- se reconstruye el panel con la fila que la rejilla tenga marcada en este instante (puede volver a reconstruirse si llegan más avisos \"de fábrica\" antes de una interacción real).");
                    // This runs before the interaction check, so a real click also rebuilds the
                    // panel once more before the pending flag is cleared.
                    ReconstruirPanelAccionTrasRecarga();
                }

                // Sólo una interacción real del usuario (clic o tecla en la
                // rejilla) procesa la selección.
                if (!_gridInteraccionReal)
                {
                    TrazaConciliacion("_grid.SelectionChanged SALIDA -- no fue una interacción real, se ignora.");
                    return;
                }
                // Both flags are cleared, so the pending rebuild stops and the next selection
                // change not caused by the user is ignored again.
                _pendienteReconstruirPanelAccionTrasRecarga = false;
                _gridInteraccionReal = false;
                // An empty selection, or one that is not a MovimientoFila, calls nothing.
                if (_grid.SelectedItem is MovimientoFila actual) Seleccionar(actual);
            };
            Grid.SetColumn(_grid, 0);
            body.Children.Add(_grid);
            // A 1 px line with 8 px on each side, sized by the Auto column.
            var separador = new Border { Width = 1, Background = Brushes.LightGray, Margin = new Thickness(8, 0, 8, 0) };
            Grid.SetColumn(separador, 1);
            body.Children.Add(separador);
            var panel = BuildPanelDetalle();
            Grid.SetColumn(panel, 2);
            body.Children.Add(panel);
            // Added last so it fills the space left by the top bands and the footer.
            root.Children.Add(body);
            return root;
        }

    }
}
