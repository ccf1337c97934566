/*
 * Builds a window that shows one year's accounting result split by cost centre, set against the
 * same span of the previous year, with a month-by-month bar chart for one chosen centre. Construir
 * lays out the controls once. Every reload goes through Cargar, which runs when the window opens
 * and whenever the year, the axis or the button changes. Cargar reads the period, the centres and
 * the imputations from the repository and filters them to the centres the user may see. It then
 * stores the cards, months and selection in fields, which PintarLasTarjetas and PintarElGrafico
 * read to rebuild their controls from scratch.
 */
using System;
using Avalonia.Collections;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TituloWindow = Avalonia.Controls.Window;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// El panel resumen de analítica: el resultado del ejercicio repartido por centros, comparado con el
/// mismo periodo del año anterior, y el grafico mes a mes de lo que lleva cada centro.
///
/// <para>No se guarda ninguna cifra. El panel trabaja sobre las imputaciones que ya estaban anotadas,
/// repartidas por mes.</para>
///
/// <para>Sobre lo que se ve, cada centro tiene dos barras por mes: la del periodo consultado y la del
/// mismo mes del año anterior.</para>
///
/// <para>El grafico se pinta con controles nativos de Avalonia (<see cref="Canvas"/>, <see cref="Rectangle"/>).</para>
/// </summary>
public sealed class PanelResumenAnaliticaWindow : TituloWindow
{
    /// <summary>
    /// The current-year bars and the border of the selected card share the same blue, so the chosen
    /// card visually matches the bars drawn for it.
    /// </summary>
    static readonly IBrush ColorEsteAno = new SolidColorBrush(Color.Parse("#2563EB"));
    static readonly IBrush ColorAnoAnterior = new SolidColorBrush(Color.Parse("#94A3B8"));
    static readonly IBrush ColorBorde = new SolidColorBrush(Color.Parse("#CBD5E1"));
    static readonly IBrush ColorElegida = new SolidColorBrush(Color.Parse("#2563EB"));
    static readonly IBrush ColorBien = new SolidColorBrush(Color.Parse("#15803D"));

    /// <summary>
    /// The chart geometry in pixels: each month column is 46 wide and holds two 15-wide bars plus
    /// gaps, and all bars fit within a 190-high canvas.
    /// </summary>
    const double AltoDelGrafico = 190;
    const double AnchoDeUnMes = 46;
    const double AnchoDeUnaBarra = 15;

    readonly AccessAnaliticaRepository _repo = new();
    /// <summary>El eje contable que mira el panel.</summary>
    readonly SelectorDeEje _eje = new();
    /// <summary>
    /// The offered years, in the same order as the combo items, so a combo index maps directly to a
    /// year here.
    /// </summary>
    List<int> _anos = new();
    ComboBox? _ano;
    TextBlock? _queSeMira, _avisos, _status;
    WrapPanel? _tarjetas;
    TextBlock? _tituloDelGrafico;
    StackPanel? _grafico;

    /// <summary>
    /// These are the results of the last Cargar, kept so that a card click can repaint without
    /// querying the repository again.
    /// </summary>
    List<TarjetaDeCentro> _lasTarjetas = new();
    /// <summary>
    /// The month keys of the period in display order; its count fixes how many columns the chart
    /// has.
    /// </summary>
    List<string> _meses = new();
    /// <summary>La tarjeta de la que cuelga el grafico; si no hay elegida, la del total.</summary>
    TarjetaDeCentro? _elegida;
    TarjetaDeCentro? _total;
    /// <summary>
    /// The current period bounds, set at the start of every load.
    /// </summary>
    DateTime _desde, _hasta;

    public PanelResumenAnaliticaWindow()
    {
        Title  = LanguageService.T("Analitica.Resumen.Titulo", "Analítica: panel resumen");
        Width  = 1100; Height = 760; MinWidth = 760; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Construir();
        // The first load is posted at background priority after Opened, so the window is shown
        // before the repository is queried.
        Opened += (_, _) => Dispatcher.UIThread.Post(Cargar, DispatcherPriority.Background);
    }

    /// <summary>
    /// Docking order matters in a DockPanel: the status line takes the bottom first, and the chart
    /// docks above it. The toolbar, period text and warnings stack from the top, and the card area
    /// fills what remains.
    /// </summary>
    Control Construir()
    {
        var raiz = new DockPanel { LastChildFill = true };

        _status = new TextBlock
        {
            Margin     = new Thickness(14, 6, 14, 10),
            Foreground = Brushes.DarkBlue,
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        raiz.Children.Add(_status);

        var barra = Barra();
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);

        _queSeMira = new TextBlock { Margin = new Thickness(14, 0, 14, 4),
                                     TextWrapping = TextWrapping.Wrap, Opacity = 0.9 };
        DockPanel.SetDock(_queSeMira, Dock.Top);
        raiz.Children.Add(_queSeMira);

        _avisos = new TextBlock { Margin = new Thickness(14, 0, 14, 6),
                                  TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed,
                                  IsVisible = false };
        DockPanel.SetDock(_avisos, Dock.Top);
        raiz.Children.Add(_avisos);

        var grafico = PanelDelGrafico();
        DockPanel.SetDock(grafico, Dock.Bottom);
        raiz.Children.Add(grafico);

        _tarjetas = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 4, 10, 4) };
        raiz.Children.Add(new ScrollViewer
        {
            Content = _tarjetas,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        });

        return raiz;
    }

    /// <summary>
    /// Builds the toolbar and fills _anos as a side effect, so it must run before AnoElegido is
    /// used.
    /// </summary>
    Control Barra()
    {
        var hoy = DateTime.Today;
        _anos = ReglasPanelResumen.LosAnosQueSeOfrecen(hoy);
        var anoDeTrabajo = AppSession.FechaTrabajo.Year;
        // When the working-date year is not among the offered years, it is put first so the combo
        // can still preselect it.
        if (!_anos.Contains(anoDeTrabajo)) _anos.Insert(0, anoDeTrabajo);

        _ano = new ComboBox
        {
            Width = 110,
            ItemsSource = _anos.Select(a => a.ToString(System.Globalization.CultureInfo.CurrentCulture)).ToList(),
            SelectedIndex = _anos.IndexOf(anoDeTrabajo)
        };
        // The handler is attached after SelectedIndex is set in the initializer, so building the
        // combo does not trigger a load by itself.
        _ano.SelectionChanged += (_, _) => Cargar();

        var ver = new Button { Content = LanguageService.T("Analitica.Resumen.Ver", "Ver") };
        ver.Click += (_, _) => Cargar();

        var barra = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 8), Spacing = 8
        };
        barra.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Resumen.Ano", "Año :"),
                                           VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(_ano);
        // El eje contable: al cambiarlo se vuelve a cargar el panel.
        _eje.CambioElEje += (_, _) => Cargar();
        barra.Children.Add(_eje);
        barra.Children.Add(ver);
        return barra;
    }

    /// <summary>El marco de las barras, la leyenda y el titulo. Se construyen una vez.</summary>
    Control PanelDelGrafico()
    {
        // The title text is kept in a field because PintarElGrafico rewrites it with the chosen
        // centre's name on every repaint.
        var caja = new StackPanel { Margin = new Thickness(14, 6, 14, 4), Spacing = 6 };
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        _tituloDelGrafico = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 14 };
        cabecera.Children.Add(_tituloDelGrafico);
        cabecera.Children.Add(Leyenda(ColorEsteAno, LanguageService.T("Analitica.Resumen.EsteAno", "Este año")));
        cabecera.Children.Add(Leyenda(ColorAnoAnterior, LanguageService.T("Analitica.Resumen.AnoAnterior", "Año anterior")));
        caja.Children.Add(cabecera);

        _grafico = new StackPanel();
        caja.Children.Add(new Border
        {
            BorderBrush = ColorBorde, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Child = new ScrollViewer
            {
                Content = _grafico,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            }
        });
        return caja;
    }

    /// <summary>
    /// Draws a 10×10 colour swatch and a label, using the same brushes as the bars they describe.
    /// </summary>
    static Control Leyenda(IBrush color, string texto)
    {
        var linea = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
                                     VerticalAlignment = VerticalAlignment.Center };
        linea.Children.Add(new Rectangle { Width = 10, Height = 10, Fill = color,
                                           RadiusX = 2, RadiusY = 2, VerticalAlignment = VerticalAlignment.Center });
        linea.Children.Add(new TextBlock { Text = texto, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        return linea;
    }

    /// <summary>El ejercicio que se esta mirando.</summary>
    int AnoElegido()
    {
        // A missing combo or no selection gives -1, which falls back to the working-date year, as
        // does an index past the list.
        var i = _ano?.SelectedIndex ?? -1;
        return i < 0 || i >= _anos.Count ? AppSession.FechaTrabajo.Year : _anos[i];
    }

    // ----------------------------- Datos -----------------------------

    void Cargar()
    {
        try
        {
            (_desde, _hasta) = ReglasPanelResumen.ElPeriodoDelPanel(AnoElegido(), DateTime.Today);
            // The comparison period is derived from the current bounds, so both sets of
            // imputations always cover matching spans.
            var (ayerDesde, ayerHasta) = ReglasMatrizYEvolucion.ElMismoPeriodoDelAnoAnterior(_desde, _hasta);

            // Los centros que ve el usuario.
            var losQueVe = _repo.LosCentrosQueVeElUsuario();

            // The axis selector is loaded before SoloLosDelEje and CodEje are read just below in
            // this same call.
            _eje.Cargar(_repo);

            // Centres are filtered twice: first to the chosen axis, then to those the user may
            // see. Both sets of imputations are filtered to visible centres by their CodCentro.
            var losCentros = ReglasCentrosDelUsuario.Solo(
                losQueVe, _eje.SoloLosDelEje(_repo.ObtenerCentros()), c => c.CodCentro);
            var imputacionesActual = ReglasCentrosDelUsuario.Solo(
                losQueVe, _repo.ImputacionesDelPeriodo(_desde, _hasta, _eje.CodEje), i => i.CodCentro);
            var imputacionesAyer = ReglasCentrosDelUsuario.Solo(
                losQueVe, _repo.ImputacionesDelPeriodo(ayerDesde, ayerHasta, _eje.CodEje), i => i.CodCentro);

            var apagada = _repo.EstadoDeLaAnalitica() == ComoEstaLaAnalitica.Apagada;

            _meses = ReglasMatrizYEvolucion.LosMesesQueSalen(_desde, _hasta);
            _lasTarjetas = ReglasPanelResumen.LasTarjetas(imputacionesActual, imputacionesAyer, losCentros, _desde, _hasta);
            // The total card is built from the centre cards and the month count, so it has one
            // entry per month of the chart.
            _total = ReglasPanelResumen.ElTotal(_lasTarjetas, _meses.Count);

            // La misma eleccion sobrevive al repintado cuando la tarjeta sigue existiendo; si no, vale la del total.
            _elegida = _elegida is { EsElTotal: false } anterior
                ? _lasTarjetas.FirstOrDefault(t => t.EsElResto == anterior.EsElResto
                                                && string.Equals(t.CodCentro, anterior.CodCentro, StringComparison.OrdinalIgnoreCase))
                  ?? _total
                : _total;

            // The period line uses short dates in the current culture for both the current and the
            // previous-year spans.
            _queSeMira!.Text = LanguageService.T("Analitica.Resumen.Periodo", "Resultado del") + " " + Fecha(_desde)
                             + " – " + Fecha(_hasta) + ", "
                             + LanguageService.T("Analitica.Resumen.Contra", "comparado con el mismo periodo del año anterior")
                             + " (" + Fecha(ayerDesde) + " – " + Fecha(ayerHasta) + ").";

            // Los avisos: los centros restringidos, el descuadre y la analitica apagada.
            var avisos      = new List<string>();
            // An empty string means there is nothing to say about restricted centres, so no
            // warning is added.
            var loDelBaremo = ReglasCentrosDelUsuario.LoQueSeDice(losQueVe);
            if (loDelBaremo.Length > 0) avisos.Add(loDelBaremo);

            // An empty result means the cards add up against the imputations; any other text
            // becomes a warning.
            var descuadre = ReglasPanelResumen.ElPanelCuadra(_lasTarjetas, imputacionesActual, losCentros);
            if (descuadre.Length > 0) avisos.Add("⚠ " + descuadre);

            if (apagada) avisos.Add("⚠ " + LanguageService.T("Analitica.Resumen.Apagada",
                "La analítica de esta empresa está apagada, así que no se están anotando imputaciones: estas cifras son las que hay, no las de la contabilidad."));

            // The warnings are joined on one line with two spaces, and the line is hidden whenever
            // the list is empty.
            _avisos!.Text = string.Join("  ", avisos);
            _avisos.IsVisible = avisos.Count > 0;

            PintarLasTarjetas();
            PintarElGrafico();

            // With no cards a "no data" message is shown; otherwise the status reports how many
            // current-year imputations were read.
            Estado(_lasTarjetas.Count == 0
                ? LanguageService.T("Analitica.Resumen.SinDatos", "No hay ni una imputación con centro en este año ni en el anterior.")
                : LanguageService.T("Analitica.Resumen.Cargado", "Imputaciones del año") + ": " + imputacionesActual.Count);
        }
        catch (Exception ex) { Estado(ex.Message, error: true); }
    }

    // ----------------------------- Tarjetas -----------------------------

    void PintarLasTarjetas()
    {
        // The cards are rebuilt from scratch each time. With no centre cards nothing is shown, not
        // even the total.
        _tarjetas!.Children.Clear();
        if (_lasTarjetas.Count == 0) return;

        // El total es la primera.
        if (_total is not null) _tarjetas.Children.Add(Tarjeta(_total));
        foreach (var t in _lasTarjetas) _tarjetas.Children.Add(Tarjeta(t));
    }

    /// <summary>
    /// Una tarjeta por centro.
    /// </summary>
    Control Tarjeta(TarjetaDeCentro t)
    {
        var contenido = new StackPanel { Spacing = 3 };
        contenido.Children.Add(new TextBlock
        {
            Text = ComoSeLlama(t),
            FontWeight = t.EsElTotal ? FontWeight.Bold : FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 210
        });

        contenido.Children.Add(new TextBlock
        {
            Text = Dinero(t.Resultado), FontSize = 20, FontWeight = FontWeight.Bold,
            Foreground = t.Resultado < 0 ? Brushes.DarkRed : Brushes.DarkBlue
        });

        contenido.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Analitica.Resumen.AnoAnterior", "Año anterior") + ": " + Dinero(t.AnoAnterior),
            FontSize = 11, Opacity = 0.8
        });

        // Green appears only for a percentage change above zero and red only for one below zero; a
        // zero change, new or idle centres and any other state are grey.
        contenido.Children.Add(new TextBlock
        {
            Text = ComoVa(t), FontSize = 12,
            Foreground = t.ComoVa == ComoVaContraElAnterior.Porcentaje && t.Diferencia > 0
                ? ColorBien
                : (t.ComoVa == ComoVaContraElAnterior.Porcentaje && t.Diferencia < 0 ? Brushes.DarkRed : Brushes.Gray)
        });

        if (t.EsElResto)
            contenido.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Analitica.Resumen.QueEsElResto", "Centros comunes: lo que tienen aquí está sin repartir."),
                FontSize = 11, Opacity = 0.8, TextWrapping = TextWrapping.Wrap, MaxWidth = 210
            });

        // The selection is matched by reference, which is why Cargar maps _elegida onto the newly
        // built card object after each reload.
        var elegida = ReferenceEquals(t, _elegida);
        var caja = new Border
        {
            BorderBrush = elegida ? ColorElegida : ColorBorde,
            BorderThickness = new Thickness(elegida ? 2 : 1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 9), Margin = new Thickness(4),
            Width = 236,
            Background = Brushes.Transparent,                 // hit-testing sobre el espacio muerto
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = contenido
        };
        ToolTip.SetTip(caja, LanguageService.T("Analitica.Resumen.Pulsa", "Pulsa para ver su evolución mes a mes"));
        // A click only changes the selection and repaints from the stored fields; nothing is read
        // again from the repository.
        caja.PointerPressed += (_, _) =>
        {
            _elegida = t;
            PintarLasTarjetas();      // para repintar el marco de la elegida
            PintarElGrafico();
        };
        return caja;
    }

    /// <summary>
    /// For a percentage, a change of 12.34 shows as "+12.3 % …" and a negative one keeps its own
    /// minus sign. A null change prints as 0.0 with no plus sign, and any state not listed gives
    /// empty text.
    /// </summary>
    static string ComoVa(TarjetaDeCentro t) => t.ComoVa switch
    {
        ComoVaContraElAnterior.Nuevo                => LanguageService.T("Analitica.Resumen.Nuevo", "nuevo: el año anterior no tenía nada"),
        ComoVaContraElAnterior.SinMovimiento        => LanguageService.T("Analitica.Resumen.SinMovimiento", "sin movimiento este año"),
        ComoVaContraElAnterior.Porcentaje           =>
            (t.Diferencia > 0 ? "+" : "") + t.Diferencia.GetValueOrDefault().ToString("N1", System.Globalization.CultureInfo.CurrentCulture)
            + " % " + LanguageService.T("Analitica.Resumen.SobreElAnterior", "sobre el año anterior"),
        _                                            => ""
    };

    /// <summary>
    /// El nombre de la tarjeta: el codigo del centro y, si lo tiene, su nombre.
    /// </summary>
    static string ComoSeLlama(TarjetaDeCentro t)
    {
        // The total and the remainder cards have fixed labels; only ordinary centres use their
        // code and name.
        if (t.EsElTotal) return LanguageService.T("Analitica.Resumen.Total", "TOTAL DE LA EMPRESA");
        if (t.EsElResto) return LanguageService.T("Analitica.Resumen.Resto", "Resto de centros");
        // A null or blank name leaves just the centre code.
        var nombre = (t.Nombre ?? "").Trim();
        return nombre.Length == 0 ? t.CodCentro : t.CodCentro + " — " + nombre;
    }

    // ---------------------------- El grafico ----------------------------

    void PintarElGrafico()
    {
        _grafico!.Children.Clear();

        // With no selection the chart falls back to the total card, and with neither it only sets
        // the title.
        var centro = _elegida ?? _total;
        _tituloDelGrafico!.Text = LanguageService.T("Analitica.Resumen.Evolucion", "Evolución mes a mes")
                                + (centro is null ? "" : ": " + ComoSeLlama(centro));
        if (centro is null || _meses.Count == 0) return;

        var n = _meses.Count;
        // Both series are padded with zeros up to the month count and trimmed to it, so a shorter
        // PorMes list cannot index past its end.
        var actual   = Enumerable.Range(0, n).Select(i => i < centro.PorMes.Count ? centro.PorMes[i] : 0m).ToList();
        var anterior = Enumerable.Range(0, n).Select(i => i < centro.PorMesAnoAnterior.Count ? centro.PorMesAnoAnterior[i] : 0m).ToList();

        // One scale is computed over both years together, so current and previous bars are
        // measured against the same axis.
        var escala = ReglasPanelResumen.LaEscala(actual.Concat(anterior));
        if (escala.Mayor == 0 && escala.Menor == 0)
        {
            _grafico.Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Resumen.GraficoVacio", "Sin movimientos en este periodo ni en el anterior."),
                                                  Opacity = 0.7, Margin = new Thickness(0, 10) });
            return;
        }

        var ancho = n * AnchoDeUnMes;
        // The zero line's vertical position comes from the scale, so values above zero are drawn
        // upward and values below it downward.
        var cero  = ReglasPanelResumen.DondeVaElCero(escala, AltoDelGrafico);

        // El lienzo de las barras: el cero es la linea, hacia arriba lo de + y hacia abajo lo de -.
        var lienzo = new Canvas { Width = ancho, Height = AltoDelGrafico };
        lienzo.Children.Add(new Rectangle { Width = ancho, Height = 1, Fill = ColorBorde });
        Canvas.SetLeft(lienzo.Children[^1], 0);
        // Clamping to 189 keeps the one-pixel zero line inside the 190-high canvas when zero falls
        // at its bottom edge.
        Canvas.SetTop(lienzo.Children[^1], Math.Min(cero, AltoDelGrafico - 1));

        // La fila de las fechas, alineada con su columna de barras por la rejilla.
        var meses = new Grid
        {
            Width = ancho,
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat(AnchoDeUnMes.ToString(System.Globalization.CultureInfo.InvariantCulture), n)))
        };

        for (var i = 0; i < n; i++)
        {
            // Worked example for i = 2: the previous-year bar starts at 99 and the current one at
            // 116, ending at 131, inside the column that runs from 92 to 138.
            var x = i * AnchoDeUnMes + 7;

            // The previous-year bar's tooltip names its own month one year back, while the axis
            // label below shows only the current month.
            Barra(lienzo, anterior[i], escala, x,                    ColorAnoAnterior, ReglasMatrizYEvolucion.ComoSeDiceElMes(LaClaveDelAnoAnterior(_meses[i])));
            Barra(lienzo, actual[i],   escala, x + AnchoDeUnaBarra + 2, ColorEsteAno,  ReglasMatrizYEvolucion.ComoSeDiceElMes(_meses[i]));

            var etiqueta = new TextBlock
            {
                Text = ReglasMatrizYEvolucion.ComoSeDiceElMes(_meses[i]), FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0),
                Foreground = new SolidColorBrush(Color.Parse("#64748B"))
            };
            Grid.SetColumn(etiqueta, i);
            meses.Children.Add(etiqueta);
        }

        _grafico.Children.Add(lienzo);
        _grafico.Children.Add(meses);
    }

    /// <summary>Una barra del grafico. Lleva el dato en el propio control, para el tooltip.</summary>
    static void Barra(Canvas lienzo, decimal valor, (decimal Arriba, decimal Abajo) escala,
                      double x, IBrush color, string mes)
    {
        // LaBarra turns the value and scale into a top position and a height on the canvas.
        var (y, alto) = ReglasPanelResumen.LaBarra(valor, escala, AltoDelGrafico);
        // A bar with no height, such as one for a zero value, adds no control at all, so no empty
        // tooltip target is left on the canvas.
        if (alto <= 0) return;

        var barra = new Rectangle { Width = AnchoDeUnaBarra, Height = alto, Fill = color, RadiusX = 1, RadiusY = 1 };
        ToolTip.SetTip(barra, mes + ": " + Dinero(valor));
        Canvas.SetLeft(barra, x);
        Canvas.SetTop(barra, y);
        lienzo.Children.Add(barra);
    }

    /// <summary>La del mismo mes del ejercicio anterior: la clave del mes restandole un año.</summary>
    static string LaClaveDelAnoAnterior(string clave)
    {
        // Any key that is not seven characters long or whose first four characters are not an
        // integer is returned unchanged.
        if (clave.Length != 7 || !int.TryParse(clave[..4], System.Globalization.NumberStyles.Integer,
                                               System.Globalization.CultureInfo.InvariantCulture, out var ano)) return clave;
        // For example, "2024-03" becomes "2023-03": the year is decremented, padded to four
        // digits, and the rest of the key is kept as it was.
        return (ano - 1).ToString("0000", System.Globalization.CultureInfo.InvariantCulture) + clave[4..];
    }

    // ----------------------------- Formato -----------------------------

    static string Dinero(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " €";

    /// <summary>
    /// Dates use the current culture's short date pattern.
    /// </summary>
    static string Fecha(DateTime d) => d.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

    void Estado(string mensaje, bool error = false)
    {
        // Every status message replaces the previous one, and its colour is reset to blue unless
        // the error flag is set.
        _status!.Text = mensaje;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
