/*
 * Shows one department's dashboard for one year as a scrollable column of controls built in code.
 * The department and year combos each call Cargar. Cargar fetches the whole data set from the
 * repository, keeps it in Datos and rebuilds the content from scratch: warnings first, then KPI
 * cards, monthly series, category series and rankings.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Dashboard.Models;
using SolvaDor.Modules.Dashboard.Repositories;

namespace SolvaDor.Modules.Dashboard.Views;

/// <summary>
/// Dashboard de un departamento: tarjetas de KPI, series por meses y por categorías, rankings y
/// avisos del año elegido, tal como los calcula AccessDashboardRepository.
/// </summary>
public sealed class DashboardWindow : Window
{
    /// <summary>
    /// Labels for monthly bars by position. A series with more than twelve values falls back to the
    /// 1-based month number.
    /// </summary>
    private static readonly string[] Meses = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    private readonly AccessDashboardRepository _repositorio = new();
    private readonly ComboBox _departamento;
    private readonly ComboBox _anio;
    private readonly StackPanel _contenido = new() { Spacing = 12, Margin = new Thickness(10) };

    /// <summary>
    /// The last loaded data. It stays null until a department and a year are both selected.
    /// </summary>
    public DashboardDatos? Datos { get; private set; }

    public DashboardWindow(DashboardDepartamento? departamento)
    {
        Title = "Dashboard";
        Width = 1000;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _departamento = new ComboBox { ItemsSource = Enum.GetValues<DashboardDepartamento>(), SelectedItem = departamento ?? DashboardDepartamento.General, MinWidth = 160 };
        _anio = new ComboBox { ItemsSource = _repositorio.ObtenerAniosDisponibles(), MinWidth = 90 };
        // Both combos get their initial selection before their handlers are attached, so no load
        // runs here. The explicit Cargar at the end of the constructor does the first one.
        _anio.SelectedIndex = 0;
        _departamento.SelectionChanged += (_, _) => Cargar();
        _anio.SelectionChanged += (_, _) => Cargar();

        var barra = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(10, 10, 10, 0),
            Children = { new TextBlock { Text = "Departamento", VerticalAlignment = VerticalAlignment.Center }, _departamento,
                         new TextBlock { Text = "Año", VerticalAlignment = VerticalAlignment.Center }, _anio }
        };
        var panel = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        panel.Children.Add(barra);
        panel.Children.Add(new ScrollViewer { Content = _contenido });
        Content = panel;

        Cargar();
    }

    private void Cargar()
    {
        // Returns without touching the content when either combo has no usable selection, for
        // instance when the repository offers no year.
        if (_departamento.SelectedItem is not DashboardDepartamento departamento || _anio.SelectedItem is not int anio)
            return;

        Datos = _repositorio.ObtenerDatos(departamento, anio);
        _contenido.Children.Clear();

        foreach (string aviso in Datos.Avisos)
            _contenido.Children.Add(new TextBlock { Text = aviso, Foreground = new SolidColorBrush(Color.Parse("#92400E")), TextWrapping = TextWrapping.Wrap });

        var tarjetas = new WrapPanel();
        foreach (DashboardKpi kpi in Datos.Kpis)
            tarjetas.Children.Add(Tarjeta(kpi));
        _contenido.Children.Add(tarjetas);

        foreach (DashboardSerieMensual serie in Datos.SeriesMensuales)
        {
            _contenido.Children.Add(new TextBlock { Text = serie.Etiqueta, FontWeight = FontWeight.Bold });
            // Each monthly value becomes a category bar labelled by its month and coloured with
            // the series colour, so both kinds of series share Barras.
            var barras = serie.ValoresPorMes
                .Select((v, i) => new DashboardBarraCategoria { Etiqueta = i < Meses.Length ? Meses[i] : (i + 1).ToString(), Valor = v, ColorHex = serie.ColorHex })
                .ToList();
            _contenido.Children.Add(Barras(barras));
        }

        foreach (DashboardSerieCategorias serie in Datos.SeriesCategorias)
        {
            _contenido.Children.Add(new TextBlock { Text = serie.Titulo, FontWeight = FontWeight.Bold });
            _contenido.Children.Add(Barras(serie.Barras));
        }

        foreach (DashboardRanking ranking in Datos.Rankings)
        {
            _contenido.Children.Add(new TextBlock { Text = ranking.Titulo, FontWeight = FontWeight.Bold });
            // Positions restart at 1 for every ranking. Amounts get two decimals and a euro sign,
            // while other values are rounded to whole numbers.
            int puesto = 1;
            foreach (DashboardTopItem item in ranking.Items)
            {
                string valor = item.EsImporte ? item.Valor.ToString("N2", CultureInfo.CurrentCulture) + " €" : item.Valor.ToString("N0", CultureInfo.CurrentCulture);
                _contenido.Children.Add(new TextBlock { Text = $"{puesto++}. {item.Codigo} {item.Nombre}  —  {valor}" });
            }
        }
    }

    private static Control Tarjeta(DashboardKpi kpi)
    {
        // Subio null means no trend, so there is no arrow and the text is black. With a trend, the
        // value turns red when the direction differs from SubtextoEsBueno. For example, Subio
        // false with SubtextoEsBueno true shows ▼ in dark red.
        string flecha = kpi.Subio switch { true => " ▲", false => " ▼", _ => "" };
        bool buena = kpi.Subio is null || kpi.Subio == kpi.SubtextoEsBueno;
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock { Text = kpi.Etiqueta, FontSize = 11, Foreground = Brushes.DimGray });
        panel.Children.Add(new TextBlock { Text = kpi.Valor + flecha, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = buena ? Brushes.Black : Brushes.DarkRed });
        if (!string.IsNullOrWhiteSpace(kpi.Subtexto))
            panel.Children.Add(new TextBlock { Text = kpi.Subtexto, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Width = 220, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, Background = Brushes.White, Child = panel
        };
    }

    private static Control Barras(List<DashboardBarraCategoria> barras)
    {
        // Bars scale to the largest absolute value, which gets 500 pixels: with a maximum of 200,
        // a value of -50 draws 125 pixels. Negatives are drawn by size only, with the sign kept in
        // the number label. An empty or all-zero list gives every bar zero width, which avoids
        // dividing by zero.
        decimal maximo = barras.Count == 0 ? 0 : barras.Max(b => Math.Abs(b.Valor));
        var filas = new StackPanel { Spacing = 2 };
        foreach (DashboardBarraCategoria barra in barras)
        {
            double ancho = maximo == 0 ? 0 : (double)(Math.Abs(barra.Valor) / maximo) * 500;
            filas.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    new TextBlock { Text = barra.Etiqueta, Width = 160 },
                    new Border { Width = ancho, Height = 12, Background = new SolidColorBrush(Color.Parse(barra.ColorHex)) },
                    new TextBlock { Text = barra.Valor.ToString("N2", CultureInfo.CurrentCulture) }
                }
            });
        }
        return filas;
    }
}
