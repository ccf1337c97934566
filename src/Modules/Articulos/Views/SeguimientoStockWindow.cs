/*
 * Shows the stock history of one article in a read-only grid, with three running balances: stock,
 * purchase forecast and sales forecast. Cargar runs when the window opens and when Refrescar is
 * clicked. It reads the article's movements and current totals from the repository and derives an
 * opening balance per counter. It then fills the ObservableCollection bound to the grid, first
 * with the opening row and then with one row per movement in date order. The status line reports
 * the row count and whether the final balances match the current totals, or shows the load error.
 * BuildContent runs in the constructor before any load, and Cargar depends on the _status it
 * creates.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;

namespace SolvaDor.Modules.Articulos.Views;

// Ventana de "Seguimiento del Stock" de un artículo: muestra el histórico de
// movimientos de stock registrados, con los saldos de stock y previsiones
// acumulados fila a fila.
public sealed class SeguimientoStockWindow : Window
{
    // Fechas en español (dd/MM/yyyy), como en el resto de la aplicación.
    private static readonly CultureInfo Es = new("es-ES");

    /// <summary>
    /// Trimmed article code. An empty value makes Cargar stop with a message instead of querying
    /// the repository.
    /// </summary>
    private readonly string _codArticulo;
    private readonly AccessStockRepository _repository = new();
    /// <summary>
    /// Grid ItemsSource. Cargar clears and refills it, so the grid follows each reload without
    /// being rebound.
    /// </summary>
    private readonly ObservableCollection<FilaSeguimiento> _filas = new();
    /// <summary>
    /// Both fields are assigned in BuildContent, which the constructor calls before the window can
    /// open.
    /// </summary>
    private DataGrid _grid = null!;
    private TextBlock _status = null!;

    public SeguimientoStockWindow(string codArticulo, string descripcionArticulo)
    {
        // A null code becomes an empty string, so Cargar later reports that no article is
        // selected.
        _codArticulo = codArticulo?.Trim() ?? string.Empty;

        // Trim drops the trailing space left when the description is null or empty.
        Title = $"Seguimiento de Stock — {_codArticulo} {descripcionArticulo}".Trim();
        Width = 1180;
        Height = 620;
        MinWidth = 760;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = BuildContent();

        // Carga los datos en cuanto se muestra la ventana, con prioridad baja
        // para que la ventana aparezca al momento.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            Cargar, Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        var root = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };

        // Nota informativa: la tabla NO es el histórico desde el origen de la empresa,
        // sino cada movimiento registrado. Todo lo anterior queda resumido en una fila
        // "Saldo inicial" que resta del stock actual todos los movimientos detallados abajo.
        var aviso = new TextBlock
        {
            Text = "Esta tabla NO es el histórico desde el origen de la empresa: es cada " +
                   "movimiento real registrado desde esta versión en adelante (más " +
                   "Traspasos/Regularizaciones manuales anteriores, si los había). Todo lo de antes " +
                   "queda resumido en la fila \"Saldo inicial\" de abajo, calculada restando del " +
                   "stock actual todos los movimientos que sí se ven aquí — así el saldo final " +
                   "siempre cuadra con el stock actual. Un cambio de stock hecho a mano fuera de " +
                   "un documento, traspaso o regularización tampoco deja fila propia y queda " +
                   "dentro de ese saldo inicial.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Docked children must be added before the grid, because LastChildFill gives the remaining
        // space to the last child added.
        DockPanel.SetDock(aviso, Dock.Top);
        root.Children.Add(aviso);

        _status = new TextBlock
        {
            Foreground = Brushes.DarkBlue,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(_status);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var refreshButton = new Button { Content = "Refrescar", MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        // A refresh repeats the whole load. Cargar clears the rows first, so rows are never
        // duplicated.
        refreshButton.Click += (_, _) => Cargar();
        var closeButton = new Button { Content = "Cerrar", MinWidth = 100 };
        closeButton.Click += (_, _) => Close();
        buttons.Children.Add(refreshButton);
        buttons.Children.Add(closeButton);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        // Columnas de fecha / documento / almacén / campo / variación / origen y los
        // tres saldos en paralelo (stock actual y previsiones).
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _filas,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible,
        };
        // Each column binds by property name to a FilaSeguimiento string, so renaming a property
        // means changing the binding text here too.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new Avalonia.Data.Binding("FechaTexto"), Width = new DataGridLength(130) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tipo Documento", Binding = new Avalonia.Data.Binding("TipoDocumento"), Width = new DataGridLength(140), MinWidth = 100 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nº Documento", Binding = new Avalonia.Data.Binding("NumDocumentoTexto"), Width = new DataGridLength(100), MinWidth = 90 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Almacén", Binding = new Avalonia.Data.Binding("CodAlmacen"), Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Contador", Binding = new Avalonia.Data.Binding("CampoStockTexto"), Width = new DataGridLength(120) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new Avalonia.Data.Binding("CantidadTexto"), Width = new DataGridLength(90) });
        // The star width gives this column whatever width the fixed columns leave over.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Origen", Binding = new Avalonia.Data.Binding("Origen"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 180 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Saldo Stock", Binding = new Avalonia.Data.Binding("SaldoStockTexto"), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Saldo Prev. Compra", Binding = new Avalonia.Data.Binding("SaldoComprasTexto"), Width = new DataGridLength(130) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Saldo Prev. Venta", Binding = new Avalonia.Data.Binding("SaldoVentasTexto"), Width = new DataGridLength(130) });
        root.Children.Add(_grid);

        return root;
    }

    private void Cargar()
    {
        try
        {
            // Rows are cleared before the empty-code check, so a missing article leaves an empty
            // grid rather than stale rows.
            _filas.Clear();
            if (string.IsNullOrWhiteSpace(_codArticulo))
            {
                Status("No hay artículo seleccionado.", true);
                return;
            }

            // Movements with no date sort as DateTime.MinValue, so they come first and show an
            // empty date. OrderBy is stable, so equal dates keep the repository's order.
            var movimientos = _repository.ObtenerMovimientos(_codArticulo).OrderBy(m => m.Fecha ?? DateTime.MinValue).ToList();

            // Saldo inicial derivado: los tres contadores actuales (stock y previsiones)
            // menos la suma de todos los movimientos detallados de cada uno. Así el saldo
            // final de la lista coincide con lo que dice el artículo hoy.
            var totales = _repository.ObtenerTotalesCombinados(_codArticulo);
            // EsCampo counts a blank CampoStock as StockActual, the same way the loop below sends
            // it to the stock balance.
            var sumStock = movimientos.Where(EsCampo("StockActual")).Sum(m => m.Cantidad);
            var sumCompras = movimientos.Where(EsCampo("PrevisionCompras")).Sum(m => m.Cantidad);
            var sumVentas = movimientos.Where(EsCampo("PrevisionVentas")).Sum(m => m.Cantidad);

            // Example: current stock 10 with movements +5 and -2 gives sumStock 3 and an opening
            // balance of 7. The two rows then show 12 and 10, ending at the current stock.
            decimal saldoStock = totales.StockActual - sumStock;
            decimal saldoCompras = totales.PrevisionCompras - sumCompras;
            decimal saldoVentas = totales.PrevisionVentas - sumVentas;

            _filas.Add(new FilaSeguimiento
            {
                FechaTexto = "— Saldo inicial —",
                TipoDocumento = "",
                NumDocumentoTexto = "",
                CodAlmacen = "",
                CampoStockTexto = "",
                CantidadTexto = "",
                Origen = "Calculado restando del stock actual todos los movimientos registrados de abajo.",
                SaldoStockTexto = Formatear(saldoStock),
                SaldoComprasTexto = Formatear(saldoCompras),
                SaldoVentasTexto = Formatear(saldoVentas)
            });

            foreach (var m in movimientos)
            {
                // Names are compared case-insensitively. Any value other than the two forecast
                // names, blank included, goes to the stock balance.
                if (string.Equals(m.CampoStock, "PrevisionCompras", StringComparison.OrdinalIgnoreCase))
                {
                    saldoCompras += m.Cantidad;
                }
                else if (string.Equals(m.CampoStock, "PrevisionVentas", StringComparison.OrdinalIgnoreCase))
                {
                    saldoVentas += m.Cantidad;
                }
                else
                {
                    saldoStock += m.Cantidad;
                }

                // Each row shows the balances after applying its own movement, so the last row
                // carries the final balances.
                _filas.Add(new FilaSeguimiento
                {
                    FechaTexto = m.Fecha?.ToString("dd/MM/yyyy HH:mm", Es) ?? "",
                    TipoDocumento = string.IsNullOrWhiteSpace(m.TipoDocumento) ? "" : m.TipoDocumento,
                    NumDocumentoTexto = m.NumDocumento?.ToString(CultureInfo.InvariantCulture) ?? "",
                    CodAlmacen = m.CodAlmacen,
                    CampoStockTexto = TextoCampo(m.CampoStock),
                    CantidadTexto = (m.Cantidad > 0 ? "+" : "") + Formatear(m.Cantidad),
                    Origen = string.IsNullOrWhiteSpace(m.Origen) ? m.CodMovimiento : m.Origen,
                    SaldoStockTexto = Formatear(saldoStock),
                    SaldoComprasTexto = Formatear(saldoCompras),
                    SaldoVentasTexto = Formatear(saldoVentas),
                });
            }

            // The opening balance is derived by subtraction, so the final balances equal the
            // totals whenever each movement lands in the same counter here as in the EsCampo sums.
            // The 0.0001 tolerance compares decimals at the precision Formatear shows.
            Status(Math.Abs(saldoStock - totales.StockActual) < 0.0001m
                   && Math.Abs(saldoCompras - totales.PrevisionCompras) < 0.0001m
                   && Math.Abs(saldoVentas - totales.PrevisionVentas) < 0.0001m
                ? $"Registros: {movimientos.Count}. El saldo final coincide con el stock actual " +
                  $"(Stock={Formatear(totales.StockActual)}, Prev.Compra={Formatear(totales.PrevisionCompras)}, " +
                  $"Prev.Venta={Formatear(totales.PrevisionVentas)})."
                : $"Registros: {movimientos.Count}. AVISO: el saldo calculado NO coincide exactamente con el " +
                  "stock actual -- revisa si se ha editado el stock a mano fuera de Traspasar/Regularizar/un documento.");
        }
        catch (Exception ex)
        {
            // Any exception from the repository ends the load. Rows added before the failure stay
            // in the grid.
            Status("Error cargando el histórico de movimientos: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Builds a predicate for one counter name, compared case-insensitively, with a blank
    /// CampoStock read as StockActual.
    /// </summary>
    private static Func<MovimientoStock, bool> EsCampo(string campo) =>
        m => string.Equals(string.IsNullOrWhiteSpace(m.CampoStock) ? "StockActual" : m.CampoStock, campo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches exact names only, and any other value, blank included, is labelled Stock.
    /// </summary>
    private static string TextoCampo(string campoStock) => campoStock switch
    {
        "PrevisionCompras" => "Prev. Compra",
        "PrevisionVentas" => "Prev. Venta",
        _ => "Stock"
    };

    /// <summary>
    /// Shows up to four decimals with a comma separator and no grouping: 1234.5 becomes "1234,5"
    /// and 2.00 becomes "2".
    /// </summary>
    private static string Formatear(decimal valor) => valor.ToString("0.####", Es);

    /// <summary>
    /// The error flag switches the text to dark red. Without it the text is dark blue, including
    /// for the balance mismatch warning.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    // Una fila del grid: todos los campos ya listos para mostrar (fecha en español,
    // saldos formateados).
    private sealed class FilaSeguimiento
    {
        /// <summary>
        /// Every property defaults to an empty string, so cells left unset show blank rather than
        /// null.
        /// </summary>
        public string FechaTexto { get; set; } = "";
        public string TipoDocumento { get; set; } = "";
        public string NumDocumentoTexto { get; set; } = "";
        public string CodAlmacen { get; set; } = "";
        public string CampoStockTexto { get; set; } = "";
        public string CantidadTexto { get; set; } = "";
        public string Origen { get; set; } = "";
        public string SaldoStockTexto { get; set; } = "";
        public string SaldoComprasTexto { get; set; } = "";
        public string SaldoVentasTexto { get; set; } = "";
    }
}
