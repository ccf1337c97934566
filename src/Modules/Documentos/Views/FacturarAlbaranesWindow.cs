/*
 * Builds a window that lists pending albaranes for customers or suppliers, lets the user tick
 * them, and turns them into invoices, one per party and section. A search reads the filter
 * controls, loads the pending albaranes and the party names from AccessDocumentoRepository on a
 * background thread, groups them into FacturarGrupoCliente objects and flattens those into grid
 * rows, with a bold header row before each group. Ticking a row raises PropertyChanged, and that
 * only refreshes the summary text; the grid itself is rebuilt only after a search. Invoicing takes
 * either every loaded row or only the ticked ones and regroups them by the same key. It can ask
 * for confirmation first, then creates the invoices in the background, reports the results, prints
 * each created invoice and searches again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System.ComponentModel;
using System.Globalization;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Ventana «Facturar albaranes». Busca los albaranes pendientes con unos filtros, permite actuar sobre todos los filtrados
/// o sólo sobre los marcados a mano, y genera una factura por cada cliente y sección.
/// </summary>
public sealed partial class FacturarAlbaranesWindow : Window
{
    /** Cada fila de la lista: albaranes marcables y cabeceras de cliente con el total de su grupo. */

    private sealed class FacturarFila : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Seleccionado. Header rows never use it: their checkbox state is worked
        /// out from the group's detail rows.
        /// </summary>
        private bool _seleccionado;

        /** Fila «cabecera»: encabeza los albaranes de un cliente y sección. */
        public bool EsCabecera { get; init; }

        /** Grupo al que pertenece la fila (en la cabecera, para marcar o desmarcar todos sus albaranes a la vez). */
        public FacturarGrupoCliente? Grupo { get; init; }

        /// <summary>
        /// Header rows and detail rows share these properties. A header row leaves Numero at 0 and
        /// Fecha empty, and the grid columns show blanks for those cells on header rows.
        /// </summary>
        public string CodCliente { get; init; } = string.Empty;
        public string NombreCliente { get; init; } = string.Empty;
        public int Numero { get; init; }
        /// <summary>
        /// Kept as the text the repository returned, and shown without any date formatting.
        /// </summary>
        public string Fecha { get; init; } = string.Empty;
        public string Seccion { get; init; } = string.Empty;
        public decimal Total { get; init; }

        public bool Seleccionado
        {
            get => _seleccionado;
            // Events are raised only on a real change. Setting an already ticked row to true
            // again, as AlternarGrupo does for rows that are already marked, does not trigger a
            // summary refresh.
            set { if (_seleccionado == value) return; _seleccionado = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /** Datos de grupo para pintar la cabecera de cada cliente y sección. */

    private sealed class FacturarGrupoCliente
    {
        public string CodCliente { get; init; } = string.Empty;
        public string NombreCliente { get; init; } = string.Empty;
        public string Seccion { get; init; } = string.Empty;
        /// <summary>
        /// Filled by ConstruirGrupos in ascending albarán number. The same FacturarFila objects are
        /// also the detail rows shown in the grid.
        /// </summary>
        public List<FacturarFila> Detalles { get; } = new();

        /** Resumen en cabecera: suma de los totales del grupo. No depende de si está seleccionado o no. */
        public decimal TotalGrupo => Detalles.Sum(d => d.Total);
    }

    /// <summary>
    /// Every query and every invoice creation in this window goes through this single repository
    /// instance, including the calls made from background tasks.
    /// </summary>
    private readonly AccessDocumentoRepository _repository = new();
    private readonly DocumentoConfig _configAlbaran;
    /// <summary>
    /// Chooses the supplier texts and icons, hides the customer invoice date field, and picks the
    /// print document type.
    /// </summary>
    private readonly bool _esProveedor;

    /** Filtros: código desde/hasta, número desde/hasta, fecha desde/hasta, sección. */
    private readonly TextBox _codDesdeBox;
    private readonly TextBox _codHastaBox;
    private readonly TextBox _numDesdeBox;
    private readonly TextBox _numHastaBox;
    private readonly CalendarDatePicker _fechaDesdePicker;
    private readonly CalendarDatePicker _fechaHastaPicker;
    private readonly TextBox _seccionBox;

    /** Fecha de las facturas de cliente (sólo lectura). */
    private readonly TextBox? _fechaFacturaTextBox;

    /** Fecha analítica de las líneas de estas facturas, si la contabilidad analítica está activa. */
    private CampoFechaAnalitica _fechaAnaliticaCampo;

    /// <summary>
    /// The date used to build the confirmation text and used as the default for the analytic date
    /// field. For suppliers it is the system date; for customers it comes from
    /// FechaDeLaFacturaDeCliente.LaDeHoy().
    /// </summary>
    private DateTime? FechaDeLasFacturas => _esProveedor ? DateTime.Today : FechaDeLaFacturaDeCliente.LaDeHoy();

    private readonly DataGrid _grid;
    private readonly TextBlock _resumenText;
    private readonly Button _facturarButton;
    private readonly RadioButton _actuarTodosRadio;
    private readonly RadioButton _actuarSeleccionadosRadio;
    /// <summary>
    /// Replaced as a whole by each successful search. Both the grid and the list of target rows are
    /// read from it.
    /// </summary>
    private List<FacturarGrupoCliente> _grupos = new();
    /// <summary>
    /// Set only while FacturarAsync is creating invoices. BuscarAsync checks it, so a search
    /// finishing during that time does not re-enable the Facturar button.
    /// </summary>
    private bool _facturando;

    /** Última búsqueda lanzada, para poder esperar a que los albaranes estén ya en pantalla. */
    public Task UltimaBusqueda { get; private set; }

    /// <summary>
    /// Builds the whole layout in code. The first search runs in the Opened handler, so no data is
    /// loaded while the window is still being built.
    /// </summary>
    public FacturarAlbaranesWindow(DocumentoConfig configAlbaran)
    {
        _configAlbaran = configAlbaran ?? throw new ArgumentNullException(nameof(configAlbaran));
        // The window works in supplier mode only when the header table name starts with "Com",
        // ignoring case. A null table name is treated as an empty string and gives customer mode.
        _esProveedor = (configAlbaran.TablaCabecera ?? string.Empty)
            .StartsWith("Com", StringComparison.OrdinalIgnoreCase);
        Title = _esProveedor
            ? LanguageService.T("Docs.FacturarAlbaranesProveedor", "Facturar albaranes de Proveedores")
            : LanguageService.T("Docs.FacturarAlbaranesCliente", "Facturar albaranes de Clientes");
        Width = 1100;
        Height = 760;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = FacturaDirectaWindow.Fondo;

        var root = new DockPanel { LastChildFill = true };

        var header = new SolvaDor.Shared.Controls.CabeceraDeVentana
        {
            Titulo = Title!,
            Subtitulo = _esProveedor
                ? LanguageService.T("Docs.Facturar.Subtitulo.Proveedores", "Los albaranes recibidos sin facturar: una factura por proveedor y sección")
                : LanguageService.T("Docs.Facturar.Subtitulo.Clientes", "Los albaranes sin facturar: una factura por cliente y sección"),
            PapelConMarcas = true
        };
        // The resource is cast with `as`, so a resource that is missing or is not a Geometry
        // leaves the header without an icon.
        if (this.TryFindResource("IconoFactura", out var iconoFactura)) header.Icono = iconoFactura as Avalonia.Media.Geometry;
        if (this.TryFindResource(_esProveedor ? "IconoProveedores" : "IconoClientes", out var insignia)) header.Insignia = insignia as Avalonia.Media.Geometry;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        /** Filtros de los albaranes a buscar. */
        var filtros = new WrapPanel { Orientation = Orientation.Horizontal };
        _codDesdeBox = CajaFiltro(110);
        _codHastaBox = CajaFiltro(110);
        _numDesdeBox = CajaFiltro(90);
        _numHastaBox = CajaFiltro(90);
        _fechaDesdePicker = new CalendarDatePicker { Width = 130 };
        _fechaHastaPicker = new CalendarDatePicker { Width = 130 };
        _seccionBox = CajaFiltro(60);

        var propiedad = _esProveedor ? LanguageService.T("Docs.Facturar.CodProveedor", "Cód. Proveedor") : LanguageService.T("Docs.Facturar.CodCliente", "Cód. Cliente");
        var desde = LanguageService.T("Docs.Facturar.Desde", "desde");
        var hasta = LanguageService.T("Docs.Facturar.Hasta", "hasta");

        filtros.Children.Add(FacturaDirectaWindow.Campo($"{propiedad} {desde}", _codDesdeBox));
        filtros.Children.Add(FacturaDirectaWindow.Campo(hasta, _codHastaBox));
        filtros.Children.Add(FacturaDirectaWindow.Campo($"{LanguageService.T("Docs.Facturar.NumAlbaran", "Nº Albarán")} {desde}", _numDesdeBox));
        filtros.Children.Add(FacturaDirectaWindow.Campo(hasta, _numHastaBox));
        filtros.Children.Add(FacturaDirectaWindow.Campo($"{LanguageService.T("Docs.Facturar.FechaAlbaran", "Fecha Alb.")} {desde}", _fechaDesdePicker));
        filtros.Children.Add(FacturaDirectaWindow.Campo(hasta, _fechaHastaPicker));
        filtros.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.Facturar.Seccion", "Sección"), _seccionBox));

        var buscarButton = new Button
        {
            Content = LanguageService.T("Docs.Facturar.Buscar", "Buscar"),
            MinWidth = 110,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
            Classes = { "secundario" }
        };
        ToolTip.SetTip(buscarButton, LanguageService.T("Docs.Facturar.BuscarTooltip", "Vuelve a cargar los albaranes pendientes con estos filtros."));
        // The task is stored before it is awaited, so code holding the window can await
        // UltimaBusqueda and know the rows are on screen.
        buscarButton.Click += async (_, _) =>
        {
            UltimaBusqueda = BuscarAsync();
            await UltimaBusqueda;
        };
        filtros.Children.Add(buscarButton);

        var filtrosStack = new StackPanel { Spacing = 10 };
        filtrosStack.Children.Add(FacturaDirectaWindow.TituloTarjeta(LanguageService.T("Docs.Facturar.Filtros", "Qué albaranes")));
        filtrosStack.Children.Add(filtros);

        var filtrosCard = FacturaDirectaWindow.Tarjeta(filtrosStack, new Thickness(14, 12, 14, 10));
        DockPanel.SetDock(filtrosCard, Dock.Top);
        root.Children.Add(filtrosCard);

        /** Botones abajo a la derecha: Cerrar y Facturar. */
        var cerrarButton = new Button
        {
            Content = LanguageService.T("Common.Close", "Cerrar"),
            MinWidth = 110,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Classes = { "secundario" }
        };
        // Close() ends the window without waiting for any search or invoicing task that may still
        // be running.
        cerrarButton.Click += (_, _) => Close();

        _facturarButton = new Button
        {
            Content = LanguageService.T("Docs.Facturar.Boton", "Facturar"),
            MinWidth = 150,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Classes = { "principal" }
        };
        // FacturarAsync itself turns the button off while it runs. This handler adds no guard of
        // its own.
        _facturarButton.Click += async (_, _) => await FacturarAsync();

        var accionesStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        accionesStack.Children.Add(cerrarButton);
        accionesStack.Children.Add(_facturarButton);

        /** Fecha analítica de las facturas, tomando por defecto la fecha de las facturas. */
        _fechaAnaliticaCampo = new CampoFechaAnalitica(() => FechaDeLasFacturas);

        /** Opciones de las facturas a la derecha: fecha (sólo cliente) y fecha analítica, cuando la contabilidad
            analítica está activa. */
        var opcionesStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, VerticalAlignment = VerticalAlignment.Center };
        // Only customer windows show the invoice date. For suppliers _fechaFacturaTextBox stays
        // null, and BuscarAsync checks for that before refreshing the date.
        if (!_esProveedor)
        {
            var fechaFacturaBox = new TextBox
            {
                Width = 120,
                Height = 32,
                IsReadOnly = true,
                IsTabStop = false,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
            };
            fechaFacturaBox.Classes.Add("erpInput");
            _fechaFacturaTextBox = fechaFacturaBox;
            // Repeats the height already given in the initializer. The resulting value is the same
            // 32.
            _fechaFacturaTextBox.Height = 32;
            ToolTip.SetTip(_fechaFacturaTextBox, FechaDeLaFacturaDeCliente.PorQueNoSeCambia());

            var campoFechaFactura = FacturaDirectaWindow.Campo(LanguageService.T("Docs.Facturar.FechaFactura", "Fecha de la factura"), _fechaFacturaTextBox);
            campoFechaFactura.Margin = new Thickness(0);
            opcionesStack.Children.Add(campoFechaFactura);
        }
        // The analytic date field is added only when CampoFechaAnalitica reports itself visible.
        // Otherwise it is created but never placed in the layout.
        if (_fechaAnaliticaCampo.IsVisible)
        {
            var campoAnalitica = FacturaDirectaWindow.Campo(CampoFechaAnalitica.Etiqueta, _fechaAnaliticaCampo);
            campoAnalitica.Margin = new Thickness(0);
            opcionesStack.Children.Add(campoAnalitica);
        }

        /** Cómo se toman los albaranes: todos los filtrados de un tirón, o marcando a mano. */
        var opcionesRadioStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, VerticalAlignment = VerticalAlignment.Center };
        // "Seleccionados" starts checked, so until the user switches modes nothing is invoiced
        // unless rows are ticked. Both radios share a group name, so they are mutually exclusive.
        _actuarSeleccionadosRadio = new RadioButton { Content = LanguageService.T("Docs.Facturar.Seleccionados", "Seleccionados"), GroupName = "ActuarSobre", IsChecked = true };
        _actuarTodosRadio = new RadioButton { Content = LanguageService.T("Docs.Facturar.Todos", "Todos los filtrados"), GroupName = "ActuarSobre" };
        // Switching modes fires IsCheckedChanged on both radios, so the summary is recomputed
        // twice with the same result.
        _actuarSeleccionadosRadio.IsCheckedChanged += (_, _) => RecalcularResumen();
        _actuarTodosRadio.IsCheckedChanged += (_, _) => RecalcularResumen();

        opcionesRadioStack.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Docs.Facturar.ActuarSobre", "Actuar sobre:"),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Foreground = FacturaDirectaWindow.Pincel("#334155")
        });
        opcionesRadioStack.Children.Add(_actuarTodosRadio);
        opcionesRadioStack.Children.Add(_actuarSeleccionadosRadio);

        _resumenText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = FacturaDirectaWindow.Pincel("#1D4ED8"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Text = LanguageService.T("Docs.Facturar.Buscando", "Buscando los albaranes pendientes de facturar…")
        };

        // Layout: row 0 holds the mode radios in column 0 and the invoice options in column 2. Row
        // 1 holds the summary across columns 0 and 1 and the Cerrar and Facturar buttons in column
        // 2.
        var accionesGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 18,
            RowSpacing = 10
        };
        accionesGrid.Children.Add(opcionesRadioStack);
        Grid.SetColumn(opcionesStack, 2);
        opcionesStack.HorizontalAlignment = HorizontalAlignment.Right;
        accionesGrid.Children.Add(opcionesStack);
        Grid.SetRow(_resumenText, 1);
        Grid.SetColumnSpan(_resumenText, 2);
        accionesGrid.Children.Add(_resumenText);
        Grid.SetRow(accionesStack, 1);
        Grid.SetColumn(accionesStack, 2);
        accionesStack.HorizontalAlignment = HorizontalAlignment.Right;
        accionesGrid.Children.Add(accionesStack);

        var accionesCard = FacturaDirectaWindow.Tarjeta(accionesGrid, new Thickness(14, 0, 14, 12));
        DockPanel.SetDock(accionesCard, Dock.Bottom);
        root.Children.Add(accionesCard);

        _grid = CrearGrid();
        var gridCard = new Border
        {
            Background = Brushes.White,
            BorderBrush = FacturaDirectaWindow.Borde,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 4),
            Margin = new Thickness(14, 0, 14, 10),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 1 4 0 #140F172A"),
            ClipToBounds = true,
            Child = _grid
        };

        root.Children.Add(gridCard);

        Content = root;

        // The first search runs when the window opens. The summary keeps its "Buscando…" text
        // until that search finishes.
        Opened += async (_, _) =>
        {
            UltimaBusqueda = BuscarAsync();
            await UltimaBusqueda;
        };
    }

    /// <summary>
    /// Shared factory for the filter boxes, so they all get the same height, style class and
    /// vertical centring. Only the width differs between them.
    /// </summary>
    private static TextBox CajaFiltro(double ancho) => new()
    {
        Width = ancho,
        Classes = { "erpInput" },
        VerticalContentAlignment = VerticalAlignment.Center,
        Height = 32
    };

    private DataGrid CrearGrid()
    {
        // The grid is read-only: rows are ticked through the checkbox binding and pointer
        // handlers, not through grid editing. It starts with an empty array until the first search
        // assigns rows.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            Margin = new Thickness(0),
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = FacturaDirectaWindow.Pincel("#EEF2F7"),
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Background = Brushes.White,
            RowBackground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 12,
            ItemsSource = Array.Empty<FacturarFila>()
        };

        // supportsRecycling is false, so each cell is rebuilt for its row, and the header checkbox
        // reads its initial state from the group at that moment.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = LanguageService.T("Docs.Facturar.Col.Marcar", "Marcar"),
            Width = new DataGridLength(84),
            CellTemplate = new FuncDataTemplate<FacturarFila>((fila, _) =>
            {
                /** Las cabeceras de cliente llevan una casilla propia, que marca o desmarca todo el cliente de golpe. */
                if (fila.EsCabecera)
                {
                    // Checked only when the group has at least one albarán and every one of them
                    // is ticked. With 2 of 3 ticked it starts unchecked.
                    var casillaCliente = new CheckBox { IsChecked = fila.Grupo is { Detalles.Count: > 0 } g && g.Detalles.All(d => d.Seleccionado), HorizontalAlignment = HorizontalAlignment.Center };
                    ToolTip.SetTip(casillaCliente, LanguageService.T("Docs.Facturar.MarcarCliente", "Marcar/desmarcar todos los albaranes de este cliente"));
                    // Any change to this box toggles the whole group through AlternarGrupo. The
                    // box's own new value is ignored, and the target state is taken from the
                    // detail rows.
                    casillaCliente.IsCheckedChanged += (_, _) => { if (fila.Grupo != null) AlternarGrupo(fila.Grupo); };
                    return EnvolverCelda(casillaCliente, fila, manejarClicFila: false);
                }

                /** La fila entera también cambia la marca al pulsar, no sólo la casillita. */
                var check = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
                // The two-way binding to Seleccionado writes the tick back to the row. The row's
                // PropertyChanged then refreshes the summary.
                check.Bind(CheckBox.IsCheckedProperty, new Avalonia.Data.Binding(nameof(FacturarFila.Seleccionado)) { Mode = Avalonia.Data.BindingMode.TwoWay });
                // manejarClicFila is false for checkbox cells, so a click on the box is not also
                // handled as a row click, which would flip the tick a second time.
                return EnvolverCelda(check, fila, manejarClicFila: false);
            }, supportsRecycling: false)
        });

        grid.Columns.Add(ColumnaTexto(_esProveedor ? LanguageService.T("Docs.Facturar.CodProveedor", "Cód. Proveedor") : LanguageService.T("Docs.Facturar.CodCliente", "Cód. Cliente"), f => f.CodCliente, 142));
        grid.Columns.Add(ColumnaTexto(_esProveedor ? LanguageService.T("Docs.Facturar.Proveedor", "Proveedor") : LanguageService.T("Docs.Facturar.Cliente", "Cliente"), f => f.NombreCliente, 240, negrita: true));
        // The customer name column takes all remaining width with a star size, and never narrows
        // below 240.
        grid.Columns.Last().Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        grid.Columns.Last().MinWidth = 240;
        grid.Columns.Add(ColumnaTexto(LanguageService.T("Docs.Facturar.NumAlbaran", "Nº Albarán"), f => f.EsCabecera ? string.Empty : f.Numero.ToString(CultureInfo.InvariantCulture), 110));
        grid.Columns.Add(ColumnaTexto(LanguageService.T("Docs.Facturar.FechaAlbaran", "Fecha Alb."), f => f.EsCabecera ? string.Empty : f.Fecha, 110));
        grid.Columns.Add(ColumnaTexto(LanguageService.T("Docs.Facturar.SeccionCorta", "Secc."), f => f.Seccion, 76));
        // The total uses the current culture with two decimals. On header rows it shows the group
        // total copied in RecargarGrid.
        grid.Columns.Add(ColumnaTexto(LanguageService.T("Docs.Facturar.Total", "Total"), f => f.Total.ToString("N2", CultureInfo.CurrentCulture), 130, alinearDerecha: true));

        return grid;
    }

    private DataGridTemplateColumn ColumnaTexto(string header, Func<FacturarFila, string> selector, double width, bool negrita = false, bool alinearDerecha = false)
        => new()
        {
            Header = header,
            Width = new DataGridLength(width),
            CellTemplate = new FuncDataTemplate<FacturarFila>((fila, _) =>
            {
                /** Letra en negrita en la cabecera de cada cliente: es lo que marca visualmente que empieza un grupo. */
                var texto = new TextBlock
                {
                    Text = selector(fila),
                    FontWeight = fila.EsCabecera || negrita ? FontWeight.SemiBold : FontWeight.Normal,
                    HorizontalAlignment = alinearDerecha ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                return EnvolverCelda(texto, fila, manejarClicFila: true);
            }, supportsRecycling: false)
        };

    /** Franja azul suave detrás de las cabeceras de cliente; el resto de filas van en blanco. */
    private Border EnvolverCelda(Control contenido, FacturarFila fila, bool manejarClicFila)
    {
        // A new brush is parsed for every header cell. Detail cells share the white brush.
        var border = new Border
        {
            Background = fila.EsCabecera
                ? new SolidColorBrush(Avalonia.Media.Color.Parse("#EFF6FF"))
                : Brushes.White,
            Padding = new Thickness(6, 4),
            Child = contenido
        };
        if (manejarClicFila)
        {
            /** Pulsar en la fila cambia la marca del albarán; en una cabecera, la de todos los albaranes de su cliente.
                Se usa PointerPressed (no Tapped) para que el cambio se vea en el acto. */
            border.PointerPressed += (_, _) =>
            {
                // A click on any text cell of a header row toggles the whole group. A click on a
                // detail row flips that one albarán, and the setter event then refreshes the
                // summary.
                if (fila.EsCabecera)
                {
                    if (fila.Grupo != null) AlternarGrupo(fila.Grupo);
                }
                else
                {
                    fila.Seleccionado = !fila.Seleccionado;
                }
            };
        }
        return border;
    }

    /** Marca o desmarca de golpe todos los albaranes de un cliente. */
    private void AlternarGrupo(FacturarGrupoCliente grupo)
    {
        // The target state is "all ticked" unless every row is already ticked. With 3 rows and 2
        // ticked, all 3 become ticked; clicking again unticks all 3. An empty group gives true,
        // but there is nothing to change.
        var nuevoEstado = grupo.Detalles.Count == 0 || !grupo.Detalles.All(d => d.Seleccionado);
        foreach (var d in grupo.Detalles) d.Seleccionado = nuevoEstado;
    }

    private async Task BuscarAsync()
    {
        // Every control value is copied into a local variable here, on the UI thread, before
        // Task.Run. The background lambda then captures only these copies.
        var codDesde = _codDesdeBox.Text ?? string.Empty;
        var codHasta = _codHastaBox.Text ?? string.Empty;
        // Text that is empty or does not parse as an integer becomes null before it reaches the
        // repository.
        var numDesde = ParseIntOrNull(_numDesdeBox.Text);
        var numHasta = ParseIntOrNull(_numHastaBox.Text);
        // Only the date part is passed, so a time component in the picker value does not affect
        // the filter.
        var fechaDesde = _fechaDesdePicker.SelectedDate?.Date;
        var fechaHasta = _fechaHastaPicker.SelectedDate?.Date;
        var seccion = _seccionBox.Text ?? string.Empty;

        // The displayed customer invoice date is recomputed at each search, not only when the
        // window is built.
        if (_fechaFacturaTextBox != null) _fechaFacturaTextBox.Text = FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

        // The button stays disabled while a search is loading, so no one can invoice from a list
        // that is about to be replaced.
        _facturarButton.IsEnabled = false;
        try
        {
            /** Las consultas a la base de datos van en un hilo aparte, con copias de los filtros leídas en pantalla. */
            var pendientes = await Task.Run(() => _repository.ObtenerAlbaranesPendientesFacturar(_configAlbaran, codDesde, codHasta, numDesde, numHasta, fechaDesde, fechaHasta, seccion));
            // Names are requested for the codes of every pending albarán. ConstruirGrupos looks
            // them up by the exact code of the first albarán in each group.
            var nombres = await Task.Run(() => _repository.ObtenerNombresTerceros(_configAlbaran, pendientes.Select(p => p.CodCliente)));

            // The grid and the summary are refreshed only when both queries succeed. After an
            // exception the previous _grupos and the grid stay as they were.
            _grupos = ConstruirGrupos(pendientes, nombres);
            RecargarGrid();
            RecalcularResumen();
        }
        catch (Exception ex)
        {
            await MostrarAvisoAsync(string.Format(LanguageService.T("Docs.Facturar.ErrorBuscando", "No se ha podido consultar los albaranes pendientes. Motivo: {0}"), ex.Message));
        }
        finally
        {
            // The button is re-enabled unless an invoicing run is in progress. During invoicing
            // FacturarAsync re-enables it in its own finally.
            _facturarButton.IsEnabled = !_facturando;
        }
    }

    /** Agrupa los albaranes por cliente y sección, ordenados por número; los grupos van ordenados por código de cliente. */
    private List<FacturarGrupoCliente> ConstruirGrupos(List<AlbaranPendienteFacturar> pendientes, Dictionary<string, string> nombres)
    {
        var lista = new List<FacturarGrupoCliente>();
        // The grouping uses the normalised ClaveGrupo key, so codes or sections differing only in
        // case or surrounding spaces fall into the same group. The displayed code and section come
        // from the first albarán of the group.
        foreach (var grupo in pendientes.GroupBy(p => ClaveGrupo(p.CodCliente, p.Seccion)))
        {
            var primero = grupo.First();
            // A code missing from the name dictionary gives an empty name rather than an
            // exception.
            var nombre = nombres.TryGetValue(primero.CodCliente, out var n) ? n : string.Empty;
            var g = new FacturarGrupoCliente
            {
                CodCliente = primero.CodCliente,
                NombreCliente = nombre,
                Seccion = primero.Seccion
            };
            foreach (var p in grupo.OrderBy(x => x.Numero))
            {
                var fila = new FacturarFila
                {
                    Grupo = g,
                    CodCliente = p.CodCliente,
                    NombreCliente = nombre,
                    Numero = p.Numero,
                    Fecha = p.Fecha,
                    Seccion = p.Seccion,
                    Total = p.Total
                };
                // Only detail rows are subscribed. They are the only rows whose tick feeds the
                // summary.
                fila.PropertyChanged += Fila_PropertyChanged;
                g.Detalles.Add(fila);
            }

            lista.Add(g);
        }

        // Groups are sorted by code, ignoring case. OrderBy is stable, so two sections of the same
        // customer keep the order in which their groups first appeared in the query result.
        return lista.OrderBy(g => g.CodCliente, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string ClaveGrupo(string codCliente, string seccion)
        => $"{(codCliente ?? string.Empty).Trim().ToUpperInvariant()}|{(string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim().ToUpperInvariant())}";

    private void Fila_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Seleccionado matter here; any other property name is ignored.
        if (e.PropertyName != nameof(FacturarFila.Seleccionado)) return;
        RecalcularResumen();
    }

    /** Vuelve a montar el DataGrid a partir de los grupos ya en memoria. No se llama cuando sólo cambia una marca
        (Fila_PropertyChanged sólo refresca el resumen), para no rehacer el grid entero por cada clic. */
    private void RecargarGrid()
    {
        var filas = new List<FacturarFila>();
        foreach (var grupo in _grupos)
        {
            // A new header row is created on every reload, so its Total is the group sum taken
            // now. Header rows have no PropertyChanged subscription.
            filas.Add(new FacturarFila
            {
                EsCabecera = true,
                Grupo = grupo,
                CodCliente = grupo.CodCliente,
                NombreCliente = grupo.NombreCliente,
                Seccion = grupo.Seccion,
                Total = grupo.TotalGrupo
            });
            filas.AddRange(grupo.Detalles);
        }
        // Assigning a new list replaces all rows at once. The detail rows are the same objects
        // held in _grupos, so their ticks survive a reload.
        _grid.ItemsSource = filas;
    }

    private List<FacturarFila> ObtenerFilasObjetivo()
    {
        var todas = _grupos.SelectMany(g => g.Detalles);
        if (_actuarTodosRadio.IsChecked == true) return todas.ToList();
        return todas.Where(f => f.Seleccionado).ToList();
    }

    private void RecalcularResumen()
    {
        var seleccionadas = ObtenerFilasObjetivo();
        
        var cantidad = seleccionadas.Count;
        // Customers are counted as distinct codes, ignoring case. A customer with albaranes in two
        // sections counts once here, even though it will get two invoices.
        var clientes = seleccionadas.Select(f => f.CodCliente).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var total = seleccionadas.Sum(f => f.Total);
        var textoFacturar = _actuarTodosRadio.IsChecked == true
            ? LanguageService.T("Docs.Facturar.Todos", "Todos los filtrados")
            : LanguageService.T("Docs.Facturar.Seleccionados", "Seleccionados");

        var totalFiltrados = _grupos.Sum(g => g.Detalles.Count);
        if (cantidad == 0 && totalFiltrados > 0)
        {
            _resumenText.Text = string.Format(
                CultureInfo.CurrentCulture,
                LanguageService.T("Docs.Facturar.NadaMarcado", "{0} albarán(es) pendientes de {1} cliente(s). Marca los que quieras facturar, o elige «Todos los filtrados»."),
                totalFiltrados,
                _grupos.Select(g => g.CodCliente).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            return;
        }

        // Zero targets with zero loaded albaranes means the search found nothing. Otherwise the
        // mode name, count, customer count and total are shown, with the total in N2 format.
        _resumenText.Text = cantidad == 0
            ? LanguageService.T("Docs.Facturar.SinAlbaranes", "No hay albaranes para facturar con este criterio.")
            : string.Format(
                CultureInfo.CurrentCulture,
                LanguageService.T("Docs.Facturar.Resumen", "{0}: {1} albarán(es) de {2} cliente(s) — Total {3:N2}"),
                textoFacturar,
                cantidad,
                clientes,
                total);
    }

    private async Task FacturarAsync()
    {
        /** Lo que se va a facturar: todos los albaranes filtrados, o sólo los marcados a mano. Cada cliente y sección
            sale en una única factura. */
        var filasAFacturar = ObtenerFilasObjetivo();
        if (filasAFacturar.Count == 0)
        {
            await MostrarAvisoAsync(LanguageService.T("Docs.Facturar.SinLineasSeleccionadas", "No hay ningún albarán que facturar con el criterio actual."));
            return;
        }

        // Regrouping uses the same ClaveGrupo key as ConstruirGrupos, and each group is sorted by
        // number. The first element of each list then supplies the customer, name and section used
        // below.
        var gruposAFacturar = filasAFacturar
            .GroupBy(f => ClaveGrupo(f.CodCliente, f.Seccion))
            .Select(g => g.OrderBy(f => f.Numero).ToList())
            .ToList();

        /** Si la empresa lo tiene configurado, se pide confirmación antes de crear las facturas, que no se pueden deshacer. */
        if (DocumentoViewModel.PreguntarAntesDeFacturar)
        {
            string texto;
            if (gruposAFacturar.Count == 1)
            {
                /** Un solo grupo: se enseña el detalle de lo que se va a registrar. */
                var unico = gruposAFacturar[0];
                // With a single group, the repository builds the detailed text on a background
                // thread from that group's customer, albarán numbers, section and
                // FechaDeLasFacturas.
                texto = await Task.Run(() => _repository.TextoDeLoQueSeVaARegistrarDeAlbaranes(unico[0].CodCliente, unico.Select(f => f.Numero).ToList(), unico[0].Seccion, FechaDeLasFacturas));
            }
            else
            {
                // At most 15 groups are listed. With 18 groups, 15 lines are shown and the footer
                // adds "... y 3 más".
                var resumenResto = string.Join(Environment.NewLine, gruposAFacturar.Take(15).Select(g => $"  · {g[0].NombreCliente} — albarán(es) {string.Join(", ", g.Select(f => f.Numero))}"));
                var pie = gruposAFacturar.Count > 15 ? Environment.NewLine + $"  · ... y {gruposAFacturar.Count - 15} más." : "";
                texto = string.Format(
                    CultureInfo.CurrentCulture,
                    LanguageService.T("Docs.Facturar.AvisoVarias", "Se van a crear {0} facturas, de {1} albarán(es). Cada una generará su registro para la AEAT, y eso no se puede deshacer.\n\nAquí no se enseña el detalle de cada una: para verlo, abre el albarán y pulsa «Ver lo que se va a registrar».\n\n{2}"),
                    gruposAFacturar.Count,
                    filasAFacturar.Count,
                    resumenResto + pie);
            }

            // Choosing Cancelar returns before _facturando is set or the button is disabled, so
            // nothing changes.
            if (!await DialogService.PreguntarSiNoAsync(
                    this,
                    LanguageService.T("Documento.Aviso.AntesDeFacturar.Titulo", "Antes de facturar: esto es lo que se registrará"),
                    texto,
                    LanguageService.T("Documento.Aviso.AntesDeFacturar.Facturar", "Facturar"),
                    LanguageService.T("Documento.Aviso.AntesDeFacturar.Cancelar", "Cancelar")))
                return;
        }

        // The flag is set before the await, so a BuscarAsync finishing in the meantime leaves the
        // button disabled.
        _facturando = true;
        _facturarButton.IsEnabled = false;
        try
        {
            var resultados = new List<(string CodCliente, string NombreCliente, string Seccion, int? NumeroFactura, string? Error, List<int> Albaranes)>();

            /** Con la fecha analítica elegida en la ventana, todas las líneas de las facturas que se crean llevan esa fecha. */
            using var _ = AccessDocumentoRepository.ConLaFechaAnalitica(_fechaAnaliticaCampo.Fecha, _fechaAnaliticaCampo.Meses);

            /** Las facturas se crean en un hilo aparte, una por grupo; un error en un grupo no detiene a los demás. */
            await Task.Run(() =>
            {
                // Groups are processed one after another in list order. The results list is filled
                // only inside this task and is read only after the await.
                foreach (var grupo in gruposAFacturar)
                {
                    var principal = grupo[0];
                    var numeros = grupo.Select(f => f.Numero).ToList();
                    try
                    {
                        var albaranes = grupo.Select(f => new DocumentoCabecera { CodCliente = f.CodCliente, Numero = f.Numero, Seccion = f.Seccion }).ToList();
                        // A single albarán goes through CrearFacturaClienteDesdeAlbaran with an
                        // empty line array. Two or more go through
                        // CrearFacturaClienteDesdeVariosAlbaranes as one invoice.
                        var numeroFactura = albaranes.Count == 1
                            ? _repository.CrearFacturaClienteDesdeAlbaran(_configAlbaran, albaranes[0], Array.Empty<DocumentoLinea>())
                            : _repository.CrearFacturaClienteDesdeVariosAlbaranes(_configAlbaran, albaranes);
                        resultados.Add((principal.CodCliente, principal.NombreCliente, principal.Seccion, numeroFactura, null, numeros));
                    }
                    catch (Exception ex)
                    {
                        // A failed group is recorded with a null invoice number and the exception
                        // message, and the loop moves on to the next group.
                        resultados.Add((principal.CodCliente, principal.NombreCliente, principal.Seccion, null, ex.Message, numeros));
                    }
                }
            });

            // Success is judged only by whether an invoice number came back. A group with no
            // number is reported as failed even if no message was captured.
            var creadas = resultados.Where(r => r.NumeroFactura.HasValue).ToList();
            var fallidas = resultados.Where(r => !r.NumeroFactura.HasValue).ToList();

            var resumen = string.Empty;
            if (creadas.Count > 0)
                resumen += string.Format(LanguageService.T("Docs.Facturar.Resultado.Creadas", "Se han generado {0} factura(s):"), creadas.Count) + "\n" +
                           string.Join("\n", creadas.Select(r => $"  {r.CodCliente} ({r.NombreCliente}): Nº {r.NumeroFactura}{TextoAlbaranesSiVarios(r.Albaranes)}"));
            if (fallidas.Count > 0)
            {
                // The created and failed sections are separated by a blank line only when both
                // exist.
                if (resumen.Length > 0) resumen += "\n\n";
                resumen += string.Format(LanguageService.T("Docs.Facturar.Resultado.Fallidas", "No se han podido facturar {0} cliente(s):"), fallidas.Count) + "\n" +
                           string.Join("\n", fallidas.Select(r => $"  {r.CodCliente} ({r.NombreCliente}){TextoAlbaranesSiVarios(r.Albaranes)}: {r.Error}"));
            }
            // The results dialog is modal. Printing starts only after the user has closed it.
            if (resumen.Length > 0) await MostrarAvisoAsync(resumen);

            /** Se lanza la impresión de cada factura creada. */
            var tipoDocImpresion = _esProveedor ? "Factura Proveedor" : "Factura Cliente";
            foreach (var factura in creadas)
            {
                // Invoices are printed one at a time, in the order they were created. The number
                // is passed as invariant-culture text, together with the section and the party
                // code.
                await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService.ImprimirDocumentoAsync(this, tipoDocImpresion, factura.NumeroFactura!.Value.ToString(CultureInfo.InvariantCulture), factura.Seccion, factura.CodCliente);
            }

            // Searching again removes the invoiced albaranes from the list. If every group failed,
            // the list and the ticks are left as they were.
            if (creadas.Count > 0) await BuscarAsync();
        }
        finally
        {
            _facturando = false;
            // Runs after printing and the follow-up search. It re-enables the button even when an
            // exception escapes the try block.
            _facturarButton.IsEnabled = true;
        }
    }

    /** Texto con los números de albarán cuando una factura agrupa varios; vacío si sólo hay uno. */
    internal static string TextoAlbaranesSiVarios(List<int> numeros)
        => numeros.Count <= 1 ? string.Empty : $" (" + string.Format(LanguageService.T("Docs.Facturar.Resultado.Albaranes", "albaranes {0}"), string.Join(", ", numeros)) + ")";

    /// <summary>
    /// Every notice in this window goes through this modal dialog owned by the window. A caller
    /// that awaits it pauses until Aceptar is pressed or the dialog is closed.
    /// </summary>
    private async Task MostrarAvisoAsync(string message)
    {
        var dialog = new Window
        {
            Title = LanguageService.T("Common.Notice", "Aviso"),
            Width = 560,
            Height = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true
        };

        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 16 };
        // The message sits in a read-only, wrapping TextBox capped at 230 pixels high, so long
        // result lists can still be read and their text can be selected.
        panel.Children.Add(new TextBox
        {
            Text = message,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Width = 500,
            MinHeight = 80,
            MaxHeight = 230
        });

        var aceptarButton = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), Width = 110, HorizontalAlignment = HorizontalAlignment.Right };
        aceptarButton.Click += (_, _) => dialog.Close();
        panel.Children.Add(aceptarButton);

        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    private static int? ParseIntOrNull(string? text)
        => string.IsNullOrWhiteSpace(text) || !int.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out var value) ? null : value;
}
