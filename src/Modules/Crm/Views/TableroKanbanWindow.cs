/*
 * Shows CRM opportunities as a kanban board in an Avalonia window, with one column per pipeline
 * stage, and lets the user move a card to another stage by dragging it or from its menu. Cargar
 * reads opportunities, stages and loss reasons from the repository into fields. Pintar then
 * rebuilds every column and card from those fields through the ReglasTableroKanban rules, using
 * the current search text, the "only mine" box and the zoom level. Pointer handlers on each card
 * run a drag whose state lives in a few fields and is reset by TerminarElArrastre. A drop or a
 * menu entry ends in Mover, which saves the change and calls Cargar again. Montar must run before
 * Cargar, because Cargar and Pintar write into the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolvaDor.Shared;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Styles;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Modules.Crm.Models;

namespace SolvaDor.Modules.Crm.Views
{
    public partial class TableroKanbanWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Passed to the filter rules, to the repository when saving, and to the full CRM window. A
        /// null user becomes an empty string.
        /// </summary>
        private readonly string _usuarioActual;
        /// <summary>
        /// The one repository instance for every read and write made from this window.
        /// </summary>
        private readonly AccessCrmPipelineRepository _repositorio = new();

        /// <summary>
        /// Every opportunity as last read by Cargar, before any filter. Pintar filters a fresh copy
        /// of it on each repaint, so changing the search or the check box needs no new read.
        /// </summary>
        private List<OportunidadDelListado> _todas = new();
        /// <summary>
        /// Pipeline stages as last read. Colour choice, the closed-card test, the allowed move
        /// targets and the starting stage in Mover all look stages up here by Id, ignoring case.
        /// </summary>
        private List<EstadoDelPipeline> _estados = new();
        /// <summary>
        /// Loss reasons offered by the dialog that Mover opens when a move needs a reason.
        /// </summary>
        private List<CrmListaItem> _motivos = new();
        /// <summary>
        /// Current zoom factor. It is read from the store at startup, kept within range by
        /// CambiarElZoom, and passed through ReglasZoomDelTablero for every size on the board.
        /// </summary>
        private double _zoom;

        // Las columnas pintadas se guardan, porque el arrastre tiene que encontrarlas y resaltarlas.
        private readonly Dictionary<string, Border> _marcoDeCadaColumna = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Id of the column whose border is lit during a drag. An empty string means none is lit.
        /// </summary>
        private string _columnaResaltada = "";
        /// <summary>
        /// Opportunity under the pointer from the left-button press until release, Escape or loss
        /// of capture. Being non-null is what lets the move, release and Escape handlers act.
        /// </summary>
        private OportunidadDelListado? _tarjetaQueSeArrastra;
        /// <summary>
        /// The card's Border, kept so its background can be set back to the idle colour when the
        /// drag ends.
        /// </summary>
        private Border? _dibujoDeLaTarjetaQueSeArrastra;
        /// <summary>
        /// Press position in _columnas coordinates. It is the origin for the drag threshold test.
        /// </summary>
        private Point _dondeSePulso;
        /// <summary>
        /// False after a press and true only once the pointer has moved past the threshold. On
        /// release it decides between a drop and a tap that opens the menu.
        /// </summary>
        private bool _arrastrando;

        /// <summary>
        /// This control and the fields below it are created in Montar; null! only covers the time
        /// before the constructor calls it.
        /// </summary>
        private StackPanel _columnas = null!;
        private ScrollViewer _desplazable = null!;
        private TextBox _buscar = null!;
        private TextBlock _pie = null!;
        private TextBlock _rotuloDelZoom = null!;
        private Button _btnMenos = null!;
        private Button _btnMas = null!;
        private CheckBox _chkSoloMias = null!;
        private Border _franja = null!;
        private TextBlock _textoDeLaFranja = null!;

        /// <summary>
        /// Default column border colour. Highlighting replaces it, and both ResaltarLaColumnaDe and
        /// TerminarElArrastre restore exactly this value.
        /// </summary>
        private const string BordeDeColumna = "#E2E8F0";

        // Estos dibujos son DIBUJO, no texto.
        private const string IconoTendencia = "M16,6L18.29,8.29L13.41,13.17L9.41,9.17L2,16.59L3.41,18L9.41,12L13.41,16L19.71,9.71L22,12V6H16Z";
        private const string IconoLupa = "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5A4.5,4.5 0 0,0 5,9.5A4.5,4.5 0 0,0 9.5,14A4.5,4.5 0 0,0 14,9.5A4.5,4.5 0 0,0 9.5,5Z";
        private const string IconoRefrescar = "M17.65,6.35C16.2,4.9 14.21,4 12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20C15.73,20 18.84,17.45 19.73,14H17.65C16.82,16.33 14.61,18 12,18A6,6 0 0,1 6,12A6,6 0 0,1 12,6C13.66,6 15.14,6.69 16.22,7.78L13,11H20V4L17.65,6.35Z";
        private const string IconoCerrar = "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z";
        private const string IconoLista = "M7,5H21V7H7V5M7,13V11H21V13H7M4,4.5A1.5,1.5 0 0,1 5.5,6A1.5,1.5 0 0,1 4,7.5A1.5,1.5 0 0,1 2.5,6A1.5,1.5 0 0,1 4,4.5M4,10.5A1.5,1.5 0 0,1 5.5,12A1.5,1.5 0 0,1 4,13.5A1.5,1.5 0 0,1 2.5,12A1.5,1.5 0 0,1 4,10.5M7,19V17H21V19H7M4,16.5A1.5,1.5 0 0,1 5.5,18A1.5,1.5 0 0,1 4,19.5A1.5,1.5 0 0,1 2.5,18A1.5,1.5 0 0,1 4,16.5Z";
        private const string IconoCalendario = "M19,19H5V8H19M16,1V3H8V1H6V3H5C3.89,3 3,3.89 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V5C21,3.89 20.1,3 19,3H18V1M17,12H12V17H17V12Z";
        private const string IconoPersona = "M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z";
        private const string IconoAviso = "M13,13H11V7H13M13,17H11V15H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z";

        /// <summary>
        /// The order of steps matters: the zoom is read before anything is painted, Montar builds
        /// the controls, and only then does Cargar fill them. Calling Cargar earlier would touch
        /// controls that do not exist yet.
        /// </summary>
        public TableroKanbanWindow(string usuarioActual)
        {
            // Null becomes an empty string, so later string work on the user never meets null.
            _usuarioActual = usuarioActual ?? "";
            // The saved zoom from a previous session, used by the first Pintar.
            _zoom = ZoomDelTableroAlmacen.Leer();

            Title = T("Crm.Tablero.Titulo", "Tablero del CRM");
            Width = 1280;
            Height = 760;
            MinWidth = 700;
            MinHeight = 480;
            Background = Pincel("#EEF2F7");
            FontSize = 12;

            Content = Montar();
            ErpTabTitleStyle.ApplyTo(this);
            // Applied after Content is set, so the window is complete before it may be maximised.
            VentanasMaximizadas.AplicarSiProcede(this);
            // The first read and paint. If the read fails, the board stays empty and the footer
            // shows the error text.
            Cargar();
        }

        /// <summary>
        /// Parses a colour string into a new solid brush on every call. Nothing is cached or shared
        /// between controls.
        /// </summary>
        private static IBrush Pincel(string color) => new SolidColorBrush(Avalonia.Media.Color.Parse(color));

        // Dibujo: su COLOR lo pone quien lo pone (Foreground), por eso toca ponérselo aquí.
        private static PathIcon Icono(string datos, double lado, string color) => new()
        {
            Data = Avalonia.Media.StreamGeometry.Parse(datos),
            Width = lado,
            Height = lado,
            Foreground = Pincel(color)
        };

        /// <summary>
        /// Builds the fixed frame of the window: header, filter notice, footer and the horizontal
        /// scroller that holds the columns. The columns themselves are filled later by Pintar. In a
        /// DockPanel with LastChildFill, the order of Children.Add decides the layout, so the top
        /// and bottom docks come first and the scroller last.
        /// </summary>
        private Control Montar()
        {
            var raiz = new DockPanel { LastChildFill = true };

            // --- Cabecera ---
            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(18, 12, 18, 12)
            };

            // Left part of the header, with a gradient badge and the title and subtitle text.
            var tituloZona = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            tituloZona.Children.Add(new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Avalonia.Media.Color.Parse("#3B82F6"), 0), new GradientStop(Avalonia.Media.Color.Parse("#1D4ED8"), 1) }
                },
                BoxShadow = BoxShadows.Parse("0 3 10 0 #332563EB"),
                Child = Icono(IconoTendencia, 22, "#FFFFFF")
            });
            var letras = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Spacing = 1 };
            letras.Children.Add(new TextBlock
            {
                Text = T("Crm.Tablero.Cabecera", "CRM"),
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                Foreground = Pincel("#1E293B")
            });
            letras.Children.Add(new TextBlock
            {
                Text = T("Crm.Tablero.Subtitulo", "Oportunidades por etapa del embudo"),
                FontSize = 12,
                Foreground = Pincel("#64748B")
            });
            tituloZona.Children.Add(letras);
            Grid.SetColumn(tituloZona, 0);
            cabecera.Children.Add(tituloZona);

            // The search box sits in the star column, so it takes the space left between the title
            // and the buttons, up to MaxWidth.
            _buscar = new TextBox
            {
                PlaceholderText = T("Crm.Tablero.Buscar", "Buscar oportunidad, cliente..."),
                Height = 38,
                MaxWidth = 440,
                Margin = new Thickness(24, 0, 24, 0),
                CornerRadius = new CornerRadius(10),
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Background = Pincel("#FFFFFF"),
                BorderBrush = Pincel("#CBD5E1"),
                InnerLeftContent = new Border
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    Child = Icono(IconoLupa, 15, "#94A3B8")
                }
            };
            // Every keystroke repaints from the data in memory; nothing is read from the
            // repository again.
            _buscar.TextChanged += (_, _) => Pintar();
            Grid.SetColumn(_buscar, 1);
            cabecera.Children.Add(_buscar);

            var derecha = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            // Checked by default. Its Checked value is set in the initializer before the handler
            // is attached, so no repaint runs while the window is still being built.
            _chkSoloMias = new CheckBox
            {
                Content = T("Crm.Filtro.SoloMias", "Solo las mías"),
                IsChecked = true,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            // Unchecking makes FiltroDeAhora clear SoloMias, so everyone's opportunities are
            // shown.
            _chkSoloMias.IsCheckedChanged += (_, _) => Pintar();
            derecha.Children.Add(_chkSoloMias);

            var refrescar = BotonDeLaBarra(IconoRefrescar, T("Crm.Tablero.Refrescar", "Refrescar"), false);
            // Refresh reads the repository again instead of just repainting.
            refrescar.Click += (_, _) => Cargar();
            derecha.Children.Add(refrescar);

            // El zoom también con Ctrl + rueda.
            _btnMenos = new Button
            {
                Content = "−",
                Width = 34, Height = 34, FontSize = 16,
                Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // The minus and plus buttons only propose the next step; CambiarElZoom keeps the value
            // in range and ignores a step that changes nothing.
            _btnMenos.Click += (_, _) => CambiarElZoom(ReglasZoomDelTablero.MasPequeno(_zoom));
            _btnMas = new Button
            {
                Content = "+",
                Width = 34, Height = 34, FontSize = 16,
                Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            _btnMas.Click += (_, _) => CambiarElZoom(ReglasZoomDelTablero.MasGrande(_zoom));
            // Its text and the enabled state of both buttons are set on every Pintar, not here.
            _rotuloDelZoom = new TextBlock
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                MinWidth = 54,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                Foreground = Pincel("#334155")
            };
            var controlesDeZoom = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            controlesDeZoom.Children.Add(_btnMenos);
            controlesDeZoom.Children.Add(_rotuloDelZoom);
            controlesDeZoom.Children.Add(_btnMas);
            derecha.Children.Add(new Border
            {
                Background = Pincel("#FFFFFF"),
                BorderBrush = Pincel("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(2),
                Child = controlesDeZoom
            });

            // The blue variant of the toolbar button.
            var cerrar = BotonDeLaBarra(IconoCerrar, T("Common.Close", "Cerrar"), true);
            cerrar.Click += (_, _) => Close();
            derecha.Children.Add(cerrar);

            Grid.SetColumn(derecha, 2);
            cabecera.Children.Add(derecha);

            var cabeceraBorde = new Border
            {
                Background = Pincel("#F8FAFC"),
                BorderBrush = Pincel(BordeDeColumna),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = cabecera
            };
            DockPanel.SetDock(cabeceraBorde, Avalonia.Controls.Dock.Top);
            raiz.Children.Add(cabeceraBorde);

            // La franja que avisa de que el tablero está filtrado. Por defecto VISIBLE = falso.
            _textoDeLaFranja = new TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = Pincel("#92400E")
            };
            // Docked top after the header, so it appears just under it when Pintar makes it
            // visible.
            _franja = new Border
            {
                Background = Pincel("#FEF3C7"),
                BorderBrush = Pincel("#FDE68A"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Margin = new Thickness(16, 12, 16, 0),
                Padding = new Thickness(12, 7, 12, 7),
                Child = _textoDeLaFranja,
                IsVisible = false
            };
            DockPanel.SetDock(_franja, Avalonia.Controls.Dock.Top);
            raiz.Children.Add(_franja);

            // --- Pie ---
            _pie = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = Pincel("#334155"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            var pieZona = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10
            };
            pieZona.Children.Add(Icono(IconoLista, 16, "#64748B"));
            pieZona.Children.Add(_pie);
            var pieBorde = new Border
            {
                Background = Pincel("#FFFFFF"),
                BorderBrush = Pincel(BordeDeColumna),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(16, 0, 16, 14),
                BoxShadow = BoxShadows.Parse("0 1 4 0 #140F172A"),
                Child = pieZona
            };
            DockPanel.SetDock(pieBorde, Avalonia.Controls.Dock.Bottom);
            raiz.Children.Add(pieBorde);

            // Registered on the window with tunnel routing, so Escape is seen before the focused
            // control can consume it. It only acts while a card is held, and it marks the event
            // handled so nothing else reacts to that key press.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape cancela el arrastre.
                if (e.Key != Key.Escape || _tarjetaQueSeArrastra == null) return;
                e.Handled = true;
                TerminarElArrastre();
            }, RoutingStrategies.Tunnel);

            // Holds one Border per stage side by side. Its coordinate space is the one used for
            // the press point, the drop point and the column strips.
            _columnas = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Margin = new Thickness(16, 14, 16, 12)
            };

            // Vertical scrolling is off here because each column scrolls its own cards.
            _desplazable = new ScrollViewer
            {
                Content = _columnas,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };

            // Ctrl + rueda = zoom.
            _desplazable.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
            {
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
                e.Handled = true;
                // A positive Delta.Y, meaning the wheel turned away from the user, zooms in;
                // anything else zooms out.
                CambiarElZoom(e.Delta.Y > 0 ? ReglasZoomDelTablero.MasGrande(_zoom) : ReglasZoomDelTablero.MasPequeno(_zoom));
            }, RoutingStrategies.Tunnel);

            raiz.Children.Add(_desplazable);
            return raiz;
        }

        /// <summary>
        /// Toolbar button with an icon and a label. azul picks white content on blue; otherwise
        /// dark content on white.
        /// </summary>
        private static Button BotonDeLaBarra(string icono, string texto, bool azul)
        {
            var dentro = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            dentro.Children.Add(Icono(icono, 15, azul ? "#FFFFFF" : "#334155"));
            dentro.Children.Add(new TextBlock
            {
                Text = texto,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = Pincel(azul ? "#FFFFFF" : "#334155")
            });
            return new Button
            {
                Content = dentro,
                Height = 38,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(10),
                Background = Pincel(azul ? "#2563EB" : "#FFFFFF"),
                BorderBrush = Pincel(azul ? "#1D4ED8" : "#CBD5E1"),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
        }

        // Color, fondo y dibujo, por etapa. Las ganadas y las perdidas llevan los suyos.
        private (string color, string fondo, string dibujo) TonoDeLaColumna(ColumnaDelTablero c)
        {
            var etapa = _estados.FirstOrDefault(x => string.Equals(x.Id, c.IdEstado, StringComparison.OrdinalIgnoreCase));
            if (etapa?.EsGanado == true)
                return ("#16A34A", "#F0FDF4", "M18 2C17.1 2 16 3 16 4H8C8 3 6.9 2 6 2H2V11C2 12 3 13 4 13H6.2C6.6 15 7.9 16.7 11 17V19.08C8 19.54 8 22 8 22H16C16 22 16 19.54 13 19.08V17C16.1 16.7 17.4 15 17.8 13H20C21 13 22 12 22 11V2H18M6 11H4V4H6V11M20 11H18V4H20V11Z");
            if (etapa?.EsPerdido == true)
                return ("#DC2626", "#FEF2F2", "M12,2C17.53,2 22,6.47 22,12C22,17.53 17.53,22 12,22C6.47,22 2,17.53 2,12C2,6.47 6.47,2 12,2M15.59,7L12,10.59L8.41,7L7,8.41L10.59,12L7,15.59L8.41,17L12,13.41L15.59,17L17,15.59L13.41,12L17,8.41L15.59,7Z");

            // The palette for open stages, used in turn by position.
            var dibujos = new (string, string, string)[]
            {
                ("#2563EB", "#EFF6FF", IconoPersona),
                ("#16A34A", "#F0FDF4", "M20,2H4A2,2 0 0,0 2,4V22L6,18H20A2,2 0 0,0 22,16V4A2,2 0 0,0 20,2Z"),
                ("#D97706", "#FFFBEB", IconoCalendario),
                ("#7C3AED", "#F5F3FF", "M13,9H18.5L13,3.5V9M6,2H14L20,8V20A2,2 0 0,1 18,22H6C4.89,22 4,21.1 4,20V4C4,2.89 4.89,2 6,2M15,18V16H6V18H15M18,14V12H6V14H18Z"),
                ("#0891B2", "#ECFEFF", "M11 6H14L17.29 2.7A1 1 0 0 1 18.71 2.7L21.29 5.29A1 1 0 0 1 21.29 6.7L19 9H11V11A1 1 0 0 1 10 12A1 1 0 0 1 9 11V8A2 2 0 0 1 11 6M5 11V15L2.71 17.29A1 1 0 0 0 2.71 18.7L5.29 21.29A1 1 0 0 0 6.71 21.29L11 17H15A1 1 0 0 0 16 16V15H17A1 1 0 0 0 18 14V13H19A1 1 0 0 0 20 12V11H13V12A2 2 0 0 1 11 14H9A2 2 0 0 1 7 12V9Z"),
                ("#DB2777", "#FDF2F8", IconoTendencia)
            };
            // Position among the open stages sorted by Orden. FindIndex returns -1 for a stage
            // that is not found; Math.Max turns that into 0, the first entry. The modulo wraps
            // past six: a seventh open stage (index 6) takes entry 0, and index 7 takes entry 1.
            var posicion = _estados.Where(x => !x.EsGanado && !x.EsPerdido).OrderBy(x => x.Orden).Select(x => x.Id)
                                   .ToList().FindIndex(id => string.Equals(id, c.IdEstado, StringComparison.OrdinalIgnoreCase));
            return dibujos[Math.Max(0, posicion) % dibujos.Length];
        }

        // ---------------------------------------------------------------- datos y pintado

        private void Cargar()
        {
            try
            {
                // All three lists are replaced at once. If any read throws, the catch below
                // empties the board instead of painting partial data.
                _todas = _repositorio.ObtenerParaElListado();
                _estados = _repositorio.ObtenerEstadosDelPipeline();
                _motivos = _repositorio.ObtenerMotivosDePerdida();
            }
            catch (Exception)
            {
                // Opportunities and stages are emptied and the columns cleared. The footer shows
                // the message instead of totals, and Pintar is not called.
                _todas = new List<OportunidadDelListado>();
                _estados = new List<EstadoDelPipeline>();
                _pie.Text = T("Crm.Tablero.NoSePuedeLeer", "No se ha podido leer el CRM. ¿Se ha pasado «Actualizar» en esta empresa?");
                _columnas.Children.Clear();
                return;
            }
            Pintar();
        }

        /// <summary>
        /// Builds the filter for this paint from ReglasListadoDeOportunidades.FiltroDeEntrada for
        /// the current user. It replaces Texto with the trimmed search, and clears SoloMias when
        /// the box is not checked. When the box is checked, SoloMias keeps whatever the entry
        /// filter set.
        /// </summary>
        private FiltroDeOportunidades FiltroDeAhora()
        {
            var filtro = ReglasListadoDeOportunidades.FiltroDeEntrada(_usuarioActual);
            // A null box or null text both become an empty search.
            var texto = _buscar?.Text?.Trim() ?? "";
            filtro = filtro with { Texto = texto };

            return _chkSoloMias.IsChecked == true ? filtro : filtro with { SoloMias = false };
        }

        /// <summary>
        /// Rebuilds every column from scratch. The column map and the lit column are reset first,
        /// because the old Borders are discarded and a lookup must never reach a control that is no
        /// longer on screen.
        /// </summary>
        private void Pintar()
        {
            _marcoDeCadaColumna.Clear();
            _columnaResaltada = "";
            _columnas.Children.Clear();

            _rotuloDelZoom.Text = ReglasZoomDelTablero.ComoSeDice(_zoom);
            _btnMas.IsEnabled = ReglasZoomDelTablero.SePuedeAgrandar(_zoom);
            _btnMenos.IsEnabled = ReglasZoomDelTablero.SePuedeEncoger(_zoom);

            // One instant is taken for both rule calls, so filtering and building the columns
            // agree on which activities count as overdue.
            var ahora = DateTime.Now;
            var filtro = FiltroDeAhora();
            // LoQueSeVeEnElTablero filters the opportunities, and Columnas groups the result by
            // stage.
            var columnas = ReglasTableroKanban.Columnas(
                ReglasTableroKanban.LoQueSeVeEnElTablero(_todas, _estados, filtro, ahora), _estados, ahora);

            foreach (var c in columnas)
                _columnas.Children.Add(PintarColumna(c));

            // The four totals in the footer come from the columns as built, so they match what is
            // on screen.
            var (cuantas, importe, ponderado, paradas) = ReglasTableroKanban.Resumir(columnas);
            // The singular text is chosen only when the count is exactly 1; zero and every other
            // count take the plural text.
            _pie.Text = string.Format(CultureInfo.CurrentCulture,
                cuantas == 1 ? T("Crm.Tablero.Pie.Una", "{0} oportunidad por {1} · ponderado {2} · {3} sin próxima acción")
                             : T("Crm.Tablero.Pie", "{0} oportunidades por {1} · ponderado {2} · {3} sin próxima acción"),
                cuantas.ToString(CultureInfo.CurrentCulture),
                importe.ToString("N2", CultureInfo.CurrentCulture),
                ponderado.ToString("N2", CultureInfo.CurrentCulture),
                paradas.ToString(CultureInfo.CurrentCulture));

            // La franja: solo cuando el tablero está escondiendo algo.
            var escondiendoAlgo = ReglasListadoDeOportunidades.EstaEscondiendoAlgo(filtro);
            // Visible only when the rules report that the filter hides something.
            _franja.IsVisible = escondiendoAlgo;
            if (escondiendoAlgo)
            {
                // The wording depends on SoloMias. The search text, when there is one, is appended
                // after either version.
                _textoDeLaFranja.Text = filtro.SoloMias
                    ? T("Crm.Tablero.Franja", "El tablero está filtrado: solo las tuyas, y de las cerradas solo las de los últimos 30 días. Puede haber más.")
                    : T("Crm.Tablero.Franja.Cerradas", "De las cerradas solo se ven las de los últimos 30 días. Puede haber más.");
                if (filtro.Texto.Length > 0)
                    _textoDeLaFranja.Text += " " + string.Format(CultureInfo.CurrentCulture,
                        T("Crm.Tablero.Franja.Buscando", "Buscando «{0}»."), filtro.Texto);
            }
        }

        /// <summary>
        /// Keeps the proposed value within range. If the result is within 0.0001 of the current
        /// zoom, which happens for example when + is pressed at the maximum, nothing is saved or
        /// repainted. Otherwise the new value is stored for later sessions and the whole board is
        /// repainted at the new size.
        /// </summary>
        private void CambiarElZoom(double nuevo)
        {
            var acotado = ReglasZoomDelTablero.Acotar(nuevo);
            if (Math.Abs(acotado - _zoom) < 0.0001) return;
            _zoom = acotado;
            ZoomDelTableroAlmacen.Guardar(_zoom);
            Pintar();
        }

        /// <summary>
        /// Builds one stage column: a coloured header, a scrollable list of cards or an empty-state
        /// placeholder, and a fixed-width frame. The frame is recorded in _marcoDeCadaColumna under
        /// the stage Id so dragging can find and light it.
        /// </summary>
        private Control PintarColumna(ColumnaDelTablero c)
        {
            // Todas las medidas del zoom pasan por aquí.
            double Z(double medida) => ReglasZoomDelTablero.Tamano(medida, _zoom);
            // Column width comes from its own zoom rule, not from Z.
            double anchoDeLaColumna = ReglasZoomDelTablero.Ancho(_zoom);
            double margenDeLaTarjeta = Z(8);
            var (color, fondo, dibujo) = TonoDeLaColumna(c);

            var dentro = new DockPanel { LastChildFill = true };

            // Cabecera: bolita de color, nombre, recuento e importe.
            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = Z(10)
            };
            var icono = Z(34);
            var bolita = new Border
            {
                Width = icono, Height = icono, CornerRadius = new CornerRadius(icono / 2),
                Background = Pincel(color), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Child = Icono(dibujo, Z(17), "#FFFFFF")
            };
            cabecera.Children.Add(bolita);

            var nombres = new StackPanel { Spacing = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            nombres.Children.Add(new TextBlock
            {
                Text = c.NombreEstado,
                FontWeight = FontWeight.Bold,
                FontSize = Z(14),
                Foreground = Pincel("#1E293B"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            // Per-column count and total. The singular text is used only for exactly one
            // opportunity.
            nombres.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture,
                    c.Cuantas == 1 ? T("Crm.Tablero.Columna.Resumen.Una", "{0} oportunidad · {1}") : T("Crm.Tablero.Columna.Resumen", "{0} oportunidades · {1}"),
                    c.Cuantas.ToString(CultureInfo.CurrentCulture),
                    c.Total.ToString("N2", CultureInfo.CurrentCulture)),
                FontSize = Z(11),
                Foreground = Pincel("#64748B"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            // Marks a closed column showing only recent ones. The 30 is a fixed number here and
            // matches the notice text set in Pintar.
            if (c.EsSoloUnaParte)
                nombres.Children.Add(new TextBlock
                {
                    Text = string.Format(CultureInfo.CurrentCulture, T("Crm.Tablero.SoloUltimosDias", "últimos {0} días"), 30.ToString(CultureInfo.CurrentCulture)),
                    FontSize = Z(11),
                    Foreground = Pincel("#64748B"),
                    FontStyle = FontStyle.Italic
                });
            // Shown only when the column has opportunities without a next action.
            if (c.Olvidadas > 0)
                nombres.Children.Add(new TextBlock
                {
                    Text = string.Format(CultureInfo.CurrentCulture, T("Crm.Tablero.Paradas", "{0} sin próxima acción"), c.Olvidadas.ToString(CultureInfo.CurrentCulture)),
                    FontSize = Z(11),
                    Foreground = Pincel("#B91C1C"),
                    FontWeight = FontWeight.SemiBold
                });
            Grid.SetColumn(nombres, 1);
            cabecera.Children.Add(nombres);

            // Count badge in the column's own colour.
            var contador = new Border
            {
                MinWidth = Z(24), Height = Z(24), CornerRadius = new CornerRadius(Z(12)),
                Background = Pincel("#FFFFFF"), BorderBrush = Pincel(color), BorderThickness = new Thickness(1),
                Padding = new Thickness(Z(6), 0, Z(6), 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = c.Cuantas.ToString(CultureInfo.CurrentCulture),
                    FontSize = Z(11), FontWeight = FontWeight.Bold,
                    Foreground = Pincel(color),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            };
            Grid.SetColumn(contador, 2);
            cabecera.Children.Add(contador);

            // Only the top corners are rounded, to match the frame's radius of 14; the frame clips
            // what lies below.
            var bloqueCabecera = new Border
            {
                Background = Pincel(fondo),
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Padding = new Thickness(Z(12), Z(12)),
                Child = cabecera
            };
            DockPanel.SetDock(bloqueCabecera, Avalonia.Controls.Dock.Top);
            dentro.Children.Add(bloqueCabecera);

            // Tarjetas.
            var tarjetas = new StackPanel { Margin = new Thickness(Z(10)), Spacing = margenDeLaTarjeta + 2 };
            foreach (var o in c.Tarjetas)
                tarjetas.Children.Add(PintarTarjeta(o, color));

            // An empty column shows a placeholder with the stage icon instead of an empty list.
            if (c.Tarjetas.Count == 0)
            {
                var dibujoVacio = Z(64);
                var vacio = new StackPanel
                {
                    Spacing = Z(10),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Thickness(0, Z(60), 0, 0),
                    Children =
                    {
                        new Border
                        {
                            // At half the side, the corner radius turns the square into a circle.
                            Width = dibujoVacio, Height = dibujoVacio, CornerRadius = new CornerRadius(dibujoVacio / 2),
                            Background = Pincel(fondo), BorderBrush = Pincel(BordeDeColumna), BorderThickness = new Thickness(1),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            Child = new Border
                            {
                                Opacity = 0.75,
                                Child = Icono(dibujo, Z(28), color)
                            }
                        },
                        new TextBlock
                        {
                            Text = T("Crm.Tablero.SinOportunidades", "No hay oportunidades en esta etapa"),
                            FontSize = Z(11.5), Foreground = Pincel("#64748B"),
                            TextAlignment = Avalonia.Media.TextAlignment.Center,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = anchoDeLaColumna - 40
                        }
                    }
                };
                tarjetas.Children.Add(vacio);
            }

            dentro.Children.Add(new ScrollViewer
            {
                Content = tarjetas,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            });

            // ClipToBounds keeps the header background and the cards inside the rounded corners.
            var marco = new Border
            {
                Width = anchoDeLaColumna,
                Margin = new Thickness(0, 0, Z(12), 0),
                Background = Pincel("#FFFFFF"),
                BorderBrush = Pincel(BordeDeColumna),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                BoxShadow = BoxShadows.Parse("0 1 4 0 #140F172A"),
                ClipToBounds = true,
                Child = dentro
            };
            // The indexer overwrites, so two columns with the same Id, ignoring case, would leave
            // only the last one findable while dragging.
            _marcoDeCadaColumna[c.IdEstado] = marco;
            return marco;
        }

        /// <summary>
        /// Builds one card: title, client, amount and probability, owner, and the next-action or
        /// closing date. It wires the press, move, release and capture-lost handlers that make up
        /// the drag. colorDeLaColumna colours the side stripe unless the card is overdue.
        /// </summary>
        private Control PintarTarjeta(OportunidadDelListado o, string colorDeLaColumna)
        {
            double Z(double medida) => ReglasZoomDelTablero.Tamano(medida, _zoom);
            // A card whose stage is not in _estados counts as open.
            var cerrada = _estados.FirstOrDefault(x => string.Equals(x.Id, o.IdEstado, StringComparison.OrdinalIgnoreCase))?.EsCerrado == true;
            // An open card counts as overdue when it has no next activity at all, or when
            // ReglasPipeline.EstaVencida says that date has passed at this moment. Closed cards
            // are never overdue.
            var atrasada = !cerrada && (!o.ProximaActividadPorDelante.HasValue || ReglasPipeline.EstaVencida(o.ProximaActividadPorDelante, false, DateTime.Now));

            var dentro = new StackPanel { Spacing = Z(3), Margin = new Thickness(Z(12), Z(10), Z(10), Z(10)) };

            dentro.Children.Add(new TextBlock
            {
                Text = o.Titulo, FontWeight = FontWeight.Bold, FontSize = Z(13),
                Foreground = Pincel("#1E293B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            dentro.Children.Add(new TextBlock
            {
                // El cliente, dentro de la tarjeta: así un kanban de oportunidades deja de ser anónimo.
                Text = o.NombreCliente.Trim().Length > 0 ? o.NombreCliente : o.CodCliente,
                FontSize = Z(11), Foreground = Pincel("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            dentro.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture, T("Crm.Tablero.Tarjeta.Importe", "{0} · {1} %"),
                             o.ImporteEstimado.ToString("N2", CultureInfo.CurrentCulture),
                             o.Probabilidad.ToString("0.##", CultureInfo.CurrentCulture)),
                FontSize = Z(12), FontWeight = FontWeight.SemiBold,
                Foreground = Pincel("#1E293B"), Margin = new Thickness(0, Z(2), 0, Z(4))
            });

            var pie = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            // The owner row is added only when the responsible user is not blank, which leaves the
            // star column empty otherwise.
            if (o.UsuarioResponsable.Trim().Length > 0)
            {
                var duenoHecho = new DockPanel();
                var inicialDelDueno = Icono(IconoPersona, Z(12), "#64748B");
                inicialDelDueno.Margin = new Thickness(0, 0, 5, 0);
                DockPanel.SetDock(inicialDelDueno, Avalonia.Controls.Dock.Left);
                duenoHecho.Children.Add(inicialDelDueno);
                duenoHecho.Children.Add(new TextBlock
                {
                    Text = o.UsuarioResponsable.Trim(), FontSize = Z(11), Foreground = Pincel("#475569"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                });
                pie.Children.Add(duenoHecho);
            }
            var derechaDelPie = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            // The icon and its colour both follow atrasada: the warning colour when overdue, green
            // otherwise.
            derechaDelPie.Children.Add(Icono(cerrada ? IconoCalendario : (atrasada ? IconoAviso : IconoCalendario), Z(12), atrasada ? "#B91C1C" : "#166534"));
            // The date text has three cases. A closed card shows its real closing date, or nothing
            // after the colon when that date is null. An open card on time shows its next
            // activity; the ! is sound because on-time implies the date has a value. An overdue
            // card shows the no-next-action text.
            derechaDelPie.Children.Add(new TextBlock
            {
                Text = cerrada ? string.Format(CultureInfo.CurrentCulture, T("Crm.Tablero.Tarjeta.Cerrada", "cerrada: {0}"), o.FechaCierreReal?.ToString("d", CultureInfo.CurrentCulture) ?? "")
                     : (!atrasada ? string.Format(CultureInfo.CurrentCulture, T("Crm.Tablero.Tarjeta.Proxima", "próxima: {0}"), o.ProximaActividadPorDelante!.Value.ToString("d", CultureInfo.CurrentCulture))
                                  : T("Crm.Tablero.Tarjeta.Parada", "sin próxima acción")),
                FontSize = Z(11), Foreground = Pincel(atrasada ? "#B91C1C" : "#166534"), FontWeight = atrasada ? FontWeight.SemiBold : FontWeight.Normal
            });
            Grid.SetColumn(derechaDelPie, 1);
            pie.Children.Add(derechaDelPie);
            dentro.Children.Add(pie);

            var cuerpo = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 0 };
            // Narrow left stripe: red when overdue, otherwise the column colour.
            cuerpo.Children.Add(new Border
            {
                Width = Z(4),
                Background = Pincel(atrasada ? "#EF4444" : colorDeLaColumna),
                CornerRadius = new CornerRadius(10, 0, 0, 10)
            });
            Grid.SetColumn(dentro, 1);
            cuerpo.Children.Add(dentro);

            // The starting background is the Suelta colour from the same rule that MarcarLaTarjeta
            // uses, so ending a drag returns the card to exactly this colour.
            var tarjeta = new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse(ReglasArrastrarTarjetas.FondoDeLaTarjeta(ComoEstaLaTarjeta.Suelta))),
                BorderBrush = Pincel(atrasada ? "#FCA5A5" : BordeDeColumna),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                BoxShadow = BoxShadows.Parse("0 1 3 0 #1A0F172A"),
                ClipToBounds = true,
                Child = cuerpo
            };
            // A right-click opens this menu; a left tap opens it too, through the release handler.
            tarjeta.ContextMenu = MenuDeLaTarjeta(o);
            ToolTip.SetTip(tarjeta, T("Crm.Tablero.Tarjeta.ComoSeMueve", "Arrástrala a otra columna para cambiarle el estado, o pulsa para el menú."));

            // A left press only arms a possible drag. The card is stored, the start point is taken
            // in _columnas coordinates, and the pointer is captured so move and release keep
            // arriving here even outside the card. Handled stops the press from going further.
            tarjeta.PointerPressed += (_, e) =>
            {
                // Con el botón derecho NO se arrastra: abre el menú.
                if (!e.GetCurrentPoint(tarjeta).Properties.IsLeftButtonPressed) return;
                e.Handled = true;

                _tarjetaQueSeArrastra = o;
                _dibujoDeLaTarjetaQueSeArrastra = tarjeta;
                _dondeSePulso = e.GetPosition(_columnas);
                _arrastrando = false;
                MarcarLaTarjeta(tarjeta, ComoEstaLaTarjeta.Pulsada);
                e.Pointer.Capture(tarjeta);
            };

            // Ignored unless this window has a card armed. Until the pointer passes the threshold
            // in YaEsArrastre, a small movement stays a tap. Once past it, the card and cursor
            // change and every later move lights the column under the pointer and scrolls near the
            // edges.
            tarjeta.PointerMoved += (_, e) =>
            {
                if (_tarjetaQueSeArrastra == null) return;
                var donde = e.GetPosition(_columnas);

                if (!_arrastrando)
                {
                    // Un toque o un clic pasado de la cuenta no es arrastrar.
                    if (!ReglasArrastrarTarjetas.YaEsArrastre(_dondeSePulso.X, _dondeSePulso.Y, donde.X, donde.Y)) return;
                    _arrastrando = true;
                    MarcarLaTarjeta(tarjeta, ComoEstaLaTarjeta.Arrastrandose);
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
                }

                ResaltarLaColumnaDe(donde.X);
                // Edge scrolling uses the pointer position within the visible scroller, not the
                // board position used to find the column.
                DesplazarSiHaceFalta(e.GetPosition(_desplazable).X);
            };

            // The drag outcome and the card are copied before TerminarElArrastre clears the
            // fields. Releasing capture can also raise PointerCaptureLost, which clears them
            // again. A release without a real drag opens the menu; a real one goes to
            // SoltarLaTarjeta with the drop point.
            tarjeta.PointerReleased += async (_, e) =>
            {
                if (_tarjetaQueSeArrastra == null) return;
                var fueArrastre = _arrastrando;
                var arrastrada = _tarjetaQueSeArrastra;
                var donde = e.GetPosition(_columnas);
                e.Pointer.Capture(null);
                TerminarElArrastre();

                // Un TOQUE (sin arrastre) sí abre el menú.
                if (!fueArrastre) { tarjeta.ContextMenu?.Open(tarjeta); return; }

                await SoltarLaTarjeta(arrastrada, donde.X);
            };

            // If capture is lost for any reason, the drag is cleared without moving anything.
            tarjeta.PointerCaptureLost += (_, _) => TerminarElArrastre();
            return tarjeta;
        }

        // ---------------------------------------------------------------- lo que se hace con la tarjeta

        private ContextMenu MenuDeLaTarjeta(OportunidadDelListado o)
        {
            var entradas = new List<object>();

            var abrir = new MenuItem { Header = T("Crm.Tablero.Abrir", "Abrir en el CRM") };
            abrir.Click += async (_, _) => await AbrirEnElCrm(o);
            entradas.Add(abrir);

            entradas.Add(new Separator());

            // The same allowed-target list that SoltarLaTarjeta checks a drop against, so the menu
            // and dragging offer the same moves.
            foreach (var destino in ReglasTableroKanban.ADondeSePuedeMover(_estados, o.IdEstado))
            {
                var enEsta = new MenuItem
                {
                    Header = string.Format(CultureInfo.CurrentCulture, T("Crm.Tablero.MoverA", "Mover a «{0}»"), destino.Nombre)
                };
                EstadoDelPipeline capturarElEstado = destino;
                enEsta.Click += async (_, _) => await Mover(o, capturarElEstado);
                entradas.Add(enEsta);
            }

            return new ContextMenu { ItemsSource = entradas };
        }

        // Dónde está cada columna AHORA, en las coordenadas del tablero (que es donde caen el ratón y las tarjetas).
        private List<FranjaDeColumna> FranjasDeAhora()
        {
            var franjas = new List<FranjaDeColumna>();
            foreach (var (idEstado, columna) in _marcoDeCadaColumna)
            {
                var desdeElTablero = Avalonia.VisualExtensions.TranslatePoint(columna, new Point(0, 0), _columnas);
                if (desdeElTablero is not { } dondeEmpieza) continue;
                franjas.Add(new FranjaDeColumna { IdEstado = idEstado, Izquierda = dondeEmpieza.X, Derecha = dondeEmpieza.X + columna.Bounds.Width });
            }
            return franjas;
        }

        /// <summary>
        /// Finds the column under x; none gives an empty string. When that is still the lit column,
        /// ignoring case, it returns early, so repeated moves inside one column do not touch any
        /// brush. Otherwise the old frame gets the default border back and the new one gets a
        /// 2-pixel blue border.
        /// </summary>
        private void ResaltarLaColumnaDe(double xEnElTablero)
        {
            var debajo = ReglasArrastrarTarjetas.ColumnaBajoLaX(FranjasDeAhora(), xEnElTablero)?.IdEstado ?? "";
            if (string.Equals(debajo, _columnaResaltada, StringComparison.OrdinalIgnoreCase)) return;

            // Se apaga la columna de antes y se enciende la de ahora.
            if (_columnaResaltada.Length > 0 && _marcoDeCadaColumna.TryGetValue(_columnaResaltada, out var antes))
            {
                antes.BorderBrush = Pincel(BordeDeColumna);
                antes.BorderThickness = new Thickness(1);
            }

            _columnaResaltada = debajo;

            if (debajo.Length > 0 && _marcoDeCadaColumna.TryGetValue(debajo, out var ahora))
            {
                ahora.BorderBrush = Pincel("#2563EB");
                ahora.BorderThickness = new Thickness(2);
            }
        }

        /// <summary>
        /// HayQueDesplazar decides from the pointer x and the visible width whether to scroll left,
        /// right or not at all. Each call moves 24 units scaled by zoom; at a zoom where that is
        /// 24, an offset of 100 becomes 124 or 76. Scrolling left is held at 0 by Math.Max.
        /// </summary>
        private void DesplazarSiHaceFalta(double xEnLaParteVisible)
        {
            var hacia = ReglasArrastrarTarjetas.HayQueDesplazar(xEnLaParteVisible, _desplazable.Bounds.Width);
            if (hacia == QueHacerMientrasArrastra.Nada) return;

            var paso = ReglasZoomDelTablero.Tamano(24, _zoom);
            var nuevo = _desplazable.Offset.X + (hacia == QueHacerMientrasArrastra.DesplazarALaDerecha ? paso : -paso);
            _desplazable.Offset = new Vector(Math.Max(0, nuevo), _desplazable.Offset.Y);
        }

        // Deja el arrastre limpio, suelte donde suelte: la tarjeta vuelve a su color y la columna resaltada se apaga.
        private void TerminarElArrastre()
        {
            // Runs on release, Escape and loss of capture. Once the fields are cleared, a second
            // call changes nothing.
            if (_dibujoDeLaTarjetaQueSeArrastra is { } tarjeta)
                MarcarLaTarjeta(tarjeta, ComoEstaLaTarjeta.Suelta);

            if (_columnaResaltada.Length > 0 && _marcoDeCadaColumna.TryGetValue(_columnaResaltada, out var columna))
            {
                columna.BorderBrush = Pincel(BordeDeColumna);
                columna.BorderThickness = new Thickness(1);
            }

            _columnaResaltada = "";
            _tarjetaQueSeArrastra = null;
            _dibujoDeLaTarjetaQueSeArrastra = null;
            _arrastrando = false;
            // Null returns the window to the default cursor after the hand shown during the drag.
            Cursor = null;
        }

        // El estado de la tarjeta durante el arrastre se ve en su fondo.
        private static void MarcarLaTarjeta(Border tarjeta, ComoEstaLaTarjeta como)
            => tarjeta.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(ReglasArrastrarTarjetas.FondoDeLaTarjeta(como)));

        /// <summary>
        /// Finds the column under the drop point. SoltarCambiaAlgo decides whether dropping there
        /// is a real move, and destino is used only after that check. The target must also be among
        /// the stages the rules allow from the card's current one, compared with the Id trimmed and
        /// ignoring case. Any other drop saves nothing, and the card stays where the last Pintar
        /// put it.
        /// </summary>
        private async System.Threading.Tasks.Task SoltarLaTarjeta(OportunidadDelListado arrastrada, double xEnElTablero)
        {
            var destino = ReglasArrastrarTarjetas.ColumnaBajoLaX(FranjasDeAhora(), xEnElTablero);
            if (!ReglasArrastrarTarjetas.SoltarCambiaAlgo(arrastrada.IdEstado, destino)) return;

            // Se busca el estado entre aquellos a los que se puede mover; si no está, la tarjeta vuelve a su sitio.
            var elegido = ReglasTableroKanban.ADondeSePuedeMover(_estados, arrastrada.IdEstado)
                .FirstOrDefault(e => string.Equals(e.Id.Trim(), destino!.IdEstado, StringComparison.OrdinalIgnoreCase));
            if (elegido == null) return; // no se puede mover a esta columna

            await Mover(arrastrada, elegido);
        }

        /// <summary>
        /// ReglasTableroKanban.AlMover is called twice. The first call, with no reason, only asks
        /// whether this move needs a loss reason. If it does, a modal dialog asks for one, and a
        /// cancelled or blank answer ends here without saving. The second call, with the reason,
        /// gives the final verdict and the probability to store.
        /// </summary>
        private async System.Threading.Tasks.Task Mover(OportunidadDelListado tarjeta, EstadoDelPipeline destino)
        {
            var motivo = "";
            var partimosDe = _estados.FirstOrDefault(x => string.Equals(x.Id, tarjeta.IdEstado, StringComparison.OrdinalIgnoreCase));

            if (ReglasTableroKanban.AlMover(tarjeta, destino, null, partimosDe).PideMotivo)
            {
                var ventana = new ElegirMotivoDePerdidaWindow(_motivos);
                var elegido = await ventana.ShowDialog<string?>(this);
                if (string.IsNullOrWhiteSpace(elegido)) return;
                motivo = elegido;
            }

            var resultado = ReglasTableroKanban.AlMover(tarjeta, destino, motivo, partimosDe);
            // A refused move shows the rules' own message, and nothing is written.
            if (!resultado.SePuede) { Avisar(resultado.Motivo); return; }

            try
            {
                // The full record is read fresh from the repository, not taken from the list row.
                // Only stage, probability, closing date and loss reason are changed before saving.
                // If the record is missing, the method returns without saving or reloading.
                var oportunidad = _repositorio.ObtenerOportunidad(tarjeta.IdOportunidad);
                if (oportunidad == null) return;

                oportunidad.IdEstado = destino.Id;
                oportunidad.Probabilidad = resultado.Probabilidad;
                // ReglasPipeline decides the closing date and the loss reason from the target
                // stage and the values already stored.
                oportunidad.FechaCierreReal = ReglasPipeline.FechaDeCierre(destino, oportunidad.FechaCierreReal, DateTime.Now);
                oportunidad.IdMotivoPerdida = ReglasPipeline.MotivoDePerdidaAlPasarA(destino, oportunidad.IdMotivoPerdida, motivo);

                _repositorio.Actualizar(oportunidad, _usuarioActual);
            }
            catch (Exception ex)
            {
                // On a failed read or save, the message is shown together with the exception text,
                // and the board is not reloaded.
                Avisar(T("Crm.Tablero.NoSePuedeMover", "No se ha podido mover la tarjeta.") + "\n\n" + ex.Message);
                return;
            }

            // Reloads everything, so the card shows up in its new column with the saved values.
            Cargar();
        }

        /// <summary>
        /// Opens the full CRM window modally on this opportunity's client and opportunity, then
        /// reloads the board so changes made there show up. Any exception is caught, and in that
        /// case the board is not reloaded.
        /// </summary>
        private async System.Threading.Tasks.Task AbrirEnElCrm(OportunidadDelListado o)
        {
            try
            {
                var crm = new CrmOportunidadesWindow(_usuarioActual, o.CodCliente, false, o.IdOportunidad, false);
                await crm.ShowDialog(this);
                Cargar();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the text in a small modal window centred on this one.
        /// </summary>
        private void Avisar(string texto)
        {
            var aviso = new Window
            {
                Title = T("Crm.Tablero.Titulo", "Tablero del CRM"),
                Width = 480, Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#D4D0C8")),
                Content = new TextBlock { Text = texto, Margin = new Thickness(20), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 }
            };
            aviso.ShowDialog(this);
        }

        /// <summary>
        /// Looks up the localized text for the key, with porDefecto as the default text.
        /// </summary>
        private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
    }
}
