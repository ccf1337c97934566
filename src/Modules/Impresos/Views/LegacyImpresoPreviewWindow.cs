using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Impresos.Renderers;
using SolvaDor.Modules.Impresos.Data;
using Avalonia.Collections;
using System.Collections.Generic;
using SolvaDor.Modules.Impresos.Services;

namespace SolvaDor.Modules.Impresos.Views;

/// <summary>
/// Visor de vista previa del impreso que simula el formato original.
/// Dibuja cada elemento (etiqueta, campo, línea, caja, grupo) con su tamaño y posición
/// del archivo .LEGACY. Soporta múltiples páginas (navegación con botones), zoom, ajuste
/// a la anchura o a la página, impresión, impresión directa, envío por correo y exportación
/// a PDF y CSV.
///
/// Los botones 'Ajustar ancho'/'Ajustar página' encuadran a la anchura o a toda la hoja según el papel.
/// </summary>
public sealed partial class LegacyImpresoPreviewWindow : Window
{
    private readonly double _scale;
    private readonly PaperInfo _paper;
    private readonly double _pageWidthMm;
    private readonly double _pageHeightMm;
    private readonly int _linesPerPage;
    private readonly object _definition;
    private readonly string _path;
    private readonly string _numero;
    private readonly string _seccion;
    private readonly string _codCliente;
    private readonly IReadOnlyDictionary<string, object> _values;
    private readonly IImpresoDataProvider _proveedorDeDatos;
    private readonly Canvas _pageCanvas;
    private readonly Border _pageHost;
    private readonly ScrollViewer _pageScrollViewer;
    private readonly TextBox _infoText;
    private readonly TextBlock _pageInfoText;
    private readonly TextBlock _paperInfoText;
    private readonly TextBlock _zoomInfoText;
    private bool _captureOnly;
    private bool _isPanning;
    private Point _panStartPoint;
    private Vector _panStartOffset;
    // Margen lateral del panel de vista previa (izquierda y derecha iguales).
    private const double PreviewLeftMarginPx = 650d;
    private const double PreviewRightMarginPx = 650d;
    private const double WheelZoomStep = 0.3;
    private const double WheelZoomStepWithControl = 0.75;
    private int _currentPageIndex = 0;
    private double _zoomFactor = 1.0;
    private List<PreviewDrawCommand> _captureCommands = new();
    private LegacyRenderPage? _accessRuntimePage;
    private List<LegacyRenderPage> _accessRuntimePages = new();
    private string _accessRuntimeStatus = string.Empty;
    private bool _accessRuntimeAttempted;
    public string AvisoDeDatos { get; private set; } = string.Empty;
    private Border? _avisoDatos;
    private string _albCliStatus = string.Empty;
    private List<AlbCliPageContext>? _albCliPageCache;
    private IReadOnlyDictionary<string, object>? _pageValuesOverride;
    private List<Dictionary<string, object>>? _pageLinesOverride;
    private readonly bool _modoBorrador;
    private bool? _impresoYaNumera;

    /// <summary>
    /// Chains to the fuller overload with a new empty values dictionary, so listing options and
    /// draft mode are read from an empty set.
    /// </summary>
    public LegacyImpresoPreviewWindow(object definition, string path, string numero, string seccion, string codCliente) : this(definition, path, numero, seccion, codCliente, new Dictionary<string, object>()) { }

    /// <summary>
    /// Chains to the full constructor with a null data provider.
    /// </summary>
    public LegacyImpresoPreviewWindow(object definition, string path, string numero, string seccion, string codCliente, IReadOnlyDictionary<string, object> values) : this(definition, path, numero, seccion, codCliente, values, null) { }

    public LegacyImpresoPreviewWindow(object definition, string path, string numero, string seccion, string codCliente, IReadOnlyDictionary<string, object> values, IImpresoDataProvider? proveedorDeDatos)
    {
        // The shorter constructors pass null here, so this field can hold null despite its
        // non-nullable type; any use of it has to allow for that.
        _proveedorDeDatos = proveedorDeDatos!;
        // The stored definition is the result of applying the listing options taken from values,
        // not the object the caller passed in.
        _definition = OpcionesDeImpresionDelListado.Aplicar(definition, values);
        // Draft mode is read from the same values dictionary that adjusted the definition above,
        // so both settings come from one source.
        _modoBorrador = OpcionesDeImpresionDelListado.ModoBorrador(values);
        _path = path;
        _numero = numero;
        _seccion = seccion;
        _codCliente = codCliente;
        _values = values;

        // Page size, scale and lines per page all come from the paper read from the legacy file
        // path, and are kept in readonly fields, so they stay fixed for the life of the window.
        _paper = PaperInfo.FromLegacyFile(path);
        _pageWidthMm = _paper.WidthMm;
        _pageHeightMm = _paper.HeightMm;
        _scale = CalcularEscalaVistaPrevia(_paper);
        _linesPerPage = CalcularLineasPorPagina(_paper);

        Title = SolvaDor.Shared.I18n.LanguageService.T("Impresos.Visor.Titulo", "Vista previa del impreso");
        Width = 1240;
        Height = 900;
        MinWidth = 1000;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Wide sheets open maximized. For example, a 297 mm wide page passes the 250 mm check,
        // while a 210 mm wide page keeps the 1240×900 size set above.
        if (_paper.WidthMm >= 250d)
        {
            WindowState = WindowState.Maximized;
        }

        // Canvas logico en mm: mantiene la proporcion fisica de la hoja.
        _pageCanvas = new Canvas
        {
            Width = _pageWidthMm * GetRenderScale(),
            Height = _pageHeightMm * GetRenderScale(),
            Background = Brushes.White,
            Margin = new Thickness(0)
        };

        // The 650 px side padding makes the scrollable content at least 1300 px wider than the
        // page itself, so horizontal scrolling is expected. The background matches pageBorder so
        // the margin blends with the surrounding area.
        _pageHost = new Border
        {
            Padding = new Thickness(PreviewLeftMarginPx, 24, PreviewRightMarginPx, 24),
            Background = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
            Child = _pageCanvas
        };

        // A read-only TextBox is used instead of a TextBlock so the user can still select and copy
        // the text.
        _infoText = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12),
            IsReadOnly = true,
            AcceptsReturn = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };

        _pageInfoText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0)
        };

        _paperInfoText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 71, 85, 105)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0)
        };

        _zoomInfoText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 71, 85, 105)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };

        // The scroll viewer wraps the padded host rather than the canvas, so scroll offsets
        // include the 650 px margins.
        _pageScrollViewer = new ScrollViewer
        {
            Content = _pageHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };

        // Mouse navigation is wired once, after every control created above exists.
        ConfigureMouseNavigation();

        // BuildLayout must run before RenderPreview because it creates the data-warning banner.
        // RecogerAvisoDeDatos returns early while that banner is still null.
        Content = BuildLayout();
        RenderPreview();

        // Centering waits for Opened because the viewport has no real size until the window has
        // been shown and laid out.
        Opened += (_, _) =>
        {
            CenterPageInViewport();
        };
    }

    private Control BuildLayout()
    {
        var closeButton = new Button { Content = "Cerrar", MinWidth = 76, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4) };
        closeButton.Click += (_, _) => Close();

        var prevButton = new Button { Content = "◀ Página", MinWidth = 82, Margin = new Thickness(3) };
        prevButton.Click += (_, _) =>
        {
            // Already on the first page: nothing changes and the page is not redrawn.
            if (_currentPageIndex <= 0) return;

            _currentPageIndex--;
            RenderPreview();
        };

        var nextButton = new Button { Content = "Página ▶", MinWidth = 82, Margin = new Thickness(3) };
        nextButton.Click += (_, _) =>
        {
            // With a page count of 0 the limit is -1, so index 0 fails the check and the handler
            // returns without moving.
            if (_currentPageIndex >= GetPageCount() - 1) return;

            _currentPageIndex++;
            RenderPreview();
        };

        var firstPageButton = new Button { Content = "|◀", MinWidth = 38, Margin = new Thickness(3) };
        firstPageButton.Click += (_, _) =>
        {
            // Unlike the arrow buttons, this has no guard, so it redraws even when already on the
            // first page.
            _currentPageIndex = 0;
            RenderPreview();
        };

        var lastPageButton = new Button { Content = "▶|", MinWidth = 38, Margin = new Thickness(3) };
        lastPageButton.Click += (_, _) =>
        {
            // Math.Max keeps the index at 0 when GetPageCount returns 0. With 3 pages the index
            // becomes 2.
            _currentPageIndex = Math.Max(0, GetPageCount() - 1);
            RenderPreview();
        };

        var zoomOutButton = new Button { Content = "-", MinWidth = 30, Margin = new Thickness(3) };
        // The buttons change zoom in steps of 0.1, finer than the 0.3 and 0.75 wheel constants
        // declared above. Any limit on the resulting factor is applied by ApplyZoom.
        zoomOutButton.Click += (_, _) => ApplyZoom(_zoomFactor - 0.1);
        var zoomResetButton = new Button { Content = "100%", MinWidth = 50, Margin = new Thickness(3) };
        zoomResetButton.Click += (_, _) => ApplyZoom(1.0);
        var zoomInButton = new Button { Content = "+", MinWidth = 30, Margin = new Thickness(3) };
        zoomInButton.Click += (_, _) => ApplyZoom(_zoomFactor + 0.1);
        var fitWidthButton = new Button { Content = "Ajustar ancho", MinWidth = 92, Margin = new Thickness(3) };
        fitWidthButton.Click += (_, _) => FitWidth();
        var fitPageButton = new Button { Content = "Ajustar página", MinWidth = 92, Margin = new Thickness(3) };
        fitPageButton.Click += (_, _) => FitPage();
        var leftEdgeButton = new Button { Content = "Izquierda", MinWidth = 70, Margin = new Thickness(3) };
        leftEdgeButton.Click += (_, _) => ScrollToAbsoluteLeft();
        var pageOriginButton = new Button { Content = "Hoja", MinWidth = 52, Margin = new Thickness(3) };
        pageOriginButton.Click += (_, _) => ScrollToPageOrigin();

        // Each action label comes from LanguageService, with the Spanish text as fallback. The hex
        // string sets the button colour.
        var exportButton = CrearBotonAccion(SolvaDor.Shared.I18n.LanguageService.T("Impresos.Preview.Boton.Pdf", "PDF"), "#DC2626");
        exportButton.Click += ExportPdfClick;
        var printButton = CrearBotonAccion(SolvaDor.Shared.I18n.LanguageService.T("Impresos.Preview.Boton.Imprimir", "Imprimir"), "#2563EB");
        printButton.Click += PrintClick;
        var directPrintButton = CrearBotonAccion(SolvaDor.Shared.I18n.LanguageService.T("Impresos.Preview.Boton.ImprimirDirecta", "Impresión directa"), "#7C3AED");
        directPrintButton.Click += ImprimirDirectaClick;
        var emailButton = CrearBotonAccion(SolvaDor.Shared.I18n.LanguageService.T("Impresos.Preview.Boton.EnviarCorreo", "Enviar por correo"), "#16A34A");
        emailButton.Click += EnviarCorreoClick;
        var exportCsvButton = CrearBotonAccion(SolvaDor.Shared.I18n.LanguageService.T("Impresos.Preview.Boton.Csv", "CSV"), "#0D9488");
        exportCsvButton.Click += ExportCsvClick;

        var toolbar = new DockPanel { Margin = new Thickness(6) };
        // The close button is docked right and added first so it claims the right edge. The
        // StackPanel added last takes the remaining toolbar width.
        DockPanel.SetDock(closeButton, Dock.Right);
        toolbar.Children.Add(closeButton);

        // Page navigation, paper info and zoom controls share one horizontal row. The labels sit
        // between the buttons so the current page and zoom are shown next to their controls.
        toolbar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                firstPageButton,
                prevButton,
                _pageInfoText,
                nextButton,
                lastPageButton,
                _paperInfoText,
                zoomOutButton,
                zoomResetButton,
                zoomInButton,
                _zoomInfoText,
                fitWidthButton,
                fitPageButton,
                leftEdgeButton,
                pageOriginButton
            }
        });

        var pageBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
            Child = _pageScrollViewer
        };

        var actionPanel = ConstruirPanelAcciones(exportButton, printButton, directPrintButton, emailButton, exportCsvButton);

        // The preview column takes all the spare width, while the action panel keeps a fixed 270
        // px column on the right.
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,270"),
            Margin = new Thickness(0, 0, 10, 10)
        };
        Grid.SetColumn(pageBorder, 0);
        contentGrid.Children.Add(pageBorder);
        Grid.SetColumn(actionPanel, 1);
        contentGrid.Children.Add(actionPanel);

        // The banner starts hidden. Its Child must remain a TextBlock, because RecogerAvisoDeDatos
        // only writes text through that type check.
        _avisoDatos = new Border
        {
            Name = "AvisoDatosImpreso",
            IsVisible = false,
            Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(217, 119, 6)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 8),
            Child = new TextBlock
            {
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(120, 53, 15)),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }
        };

        // The toolbar and the banner are both docked to the top in the order they are added, so
        // the banner sits just under the toolbar. The grid, added last, fills the rest of the
        // window.
        var layout = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_avisoDatos, Dock.Top);
        layout.Children.Add(toolbar);
        layout.Children.Add(_avisoDatos);
        layout.Children.Add(contentGrid);
        return layout;
    }

    /// <summary>
    /// Recoge los grupos que no se han podido leer para avisar en el visor: un impreso con parte de sus datos
    /// a cero sale completo por fuera y es fácil no darse cuenta.
    /// </summary>
    private void RecogerAvisoDeDatos()
    {
        // The list is read from a static member of the data provider class, not from
        // _proveedorDeDatos, so it reflects whatever that class holds at the moment of the call.
        var sinLeer = SolvaDor.Modules.Impresos.Data.AccessImpresoDataProvider.LastGruposSinLeer;
        // An empty list clears the warning. Otherwise the names are joined into the {0}
        // placeholder; for example, groups A and B give "(A, B)". Replace is used instead of
        // string.Format, so braces in a translated text cannot make formatting throw.
        AvisoDeDatos = sinLeer.Count == 0
            ? string.Empty
            : SolvaDor.Shared.I18n.LanguageService.T("Impresos.Preview.AvisoDatos", "Este impreso no ha podido leer bien sus datos ({0}) y puede salir incompleto. Revísalo antes de entregarlo; el detalle técnico está en el panel lateral.").Replace("{0}", string.Join(", ", sinLeer));
        // The public AvisoDeDatos property is updated even when the banner does not exist yet, so
        // callers can still read the warning.
        if (_avisoDatos is null) return;
        if (_avisoDatos.Child is TextBlock aviso) aviso.Text = AvisoDeDatos;
        // The banner is shown only when there is warning text, and it is hidden again when a later
        // call finds no unread groups.
        _avisoDatos.IsVisible = AvisoDeDatos.Length > 0;
    }
}
