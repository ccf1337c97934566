/*
 * Builds a window that creates a sales or purchase invoice with no item lines: up to three IVA
 * bands, each with a base, plus an optional IRPF retention and the header data. Choosing the
 * customer or supplier fills in the payment codes, the equivalence surcharge, the IRPF percent and
 * a contra subaccount from that record. Choosing an IVA type fills in that band's percentages.
 * Changes to a base, a type or the IRPF box recalculate the totals, which are summed by parsing
 * the amounts shown on screen back into numbers. A band's base can also be worked out from a gross
 * total typed into a small dialog; a stored option, or a second dialog, decides how the quota is
 * rounded. Creating the invoice checks the form, passes the bands to AccessDocumentoRepository on
 * a background task, generates the due-date receipts, shows a summary and clears the bands for the
 * next invoice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class FacturaDirectaWindow : Window
{
    /// <summary>
    /// Shared brushes, exposed as internal static so that the static layout helpers below can use
    /// them without an instance.
    /// </summary>
    internal static readonly IBrush Fondo = Pincel("#EEF2F7");
    internal static readonly IBrush Borde = Pincel("#E2E8F0");
    internal static readonly IBrush TextoSuave = Pincel("#64748B");

    /// <summary>
    /// Chooses the supplier or customer side for the whole window. It decides which table and key
    /// field are used, which DocumentoConfig applies, where the invoice date comes from, and
    /// whether the supplier invoice-number box exists.
    /// </summary>
    private readonly bool _esProveedor;
    /// <summary>
    /// Used for third-party data and IVA lookups while the form is being edited. CrearFacturaAsync
    /// creates its own repository instance for the save.
    /// </summary>
    private readonly AccessDocumentoRepository _repository = new();

    /// <summary>
    /// Header cells of the two surcharge columns, kept so that AplicarRecargoDelTercero can show or
    /// hide them together with each band's surcharge cells.
    /// </summary>
    private readonly TextBlock _cabeceraRecargoPorcentaje;
    private readonly TextBlock _cabeceraRecargoCuota;
    /// <summary>
    /// Set only by AplicarRecargoDelTercero from the chosen third party.
    /// TipoIvaLookup_PropertyChanged reads it, so a later change of IVA type only gets a surcharge
    /// percent when this is true.
    /// </summary>
    private bool _terceroEnRecargo = false;

    private readonly TextBox _irpfTextBox;
    private readonly TextBlock _irpfRetencionBlock;
    /// <summary>
    /// IRPF percent worked out from the third party's record when it was chosen. It only seeds
    /// _irpfTextBox, and the user may overwrite that box for this invoice.
    /// </summary>
    private decimal _irpfDeLaFicha = 0m;

    private readonly LookupBox _terceroLookup;
    private readonly TextBox _seccionTextBox;
    private readonly CalendarDatePicker _fechaPicker;
    private readonly TextBox _fechaClienteTextBox;
    private readonly SolvaDor.Modules.Contabilidad.Views.CampoFechaAnalitica _fechaAnaliticaCampo;
    /// <summary>
    /// Assigned only when the window is for a supplier, so it stays null for customers; every use
    /// goes through a null check.
    /// </summary>
    private readonly TextBox? _numFacturaExternoTextBox;
    private readonly ComboBox _tipoOperacionCombo;
    private readonly LookupBox _formaPagoLookup;
    private readonly LookupBox _tipoPagoLookup;
    private readonly TextBox _observacionesTextBox;
    private readonly TextBlock _avisoTextBlock;
    private readonly TextBlock _totalTextBlock;
    private readonly CheckBox _revisarVencimientosCheck;

    /// <summary>
    /// The three IVA band rows, in on-screen order. Index i is shown and summarised as band i + 1.
    /// </summary>
    private readonly List<TramoIva> _filasIva = new();
    /// <summary>
    /// Re-entry guard for CrearFacturaAsync. It is set before the save starts and cleared in its
    /// finally block, so a second click while a save is running returns at once.
    /// </summary>
    private bool _creandoOtraFactura;
    /// <summary>
    /// Large total shown in the footer box. ActualizarTotalGeneral rewrites it with the amount
    /// followed by " €".
    /// </summary>
    private readonly TextBlock _totalGrande;

    /// <summary>
    /// Suppliers get the date picked in the picker, which is null if the picker is cleared.
    /// Customers always get FechaDeLaFacturaDeCliente.LaDeHoy(), which is shown in a read-only box
    /// and cannot be edited here.
    /// </summary>
    private DateTime? FechaDeLaFactura =>
        _esProveedor ? _fechaPicker.SelectedDate : FechaDeLaFacturaDeCliente.LaDeHoy();

    public FacturaDirectaWindow(bool esProveedor)
    {
        // The footer total starts as zero text; ActualizarTotalGeneral replaces it at the end of
        // the constructor.
        _totalGrande = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Pincel("#1D4ED8"), HorizontalAlignment = HorizontalAlignment.Right, Text = "0,00 €" };
        _esProveedor = esProveedor;
        Title = esProveedor
            ? LanguageService.T("Docs.FacturaDirecta.TituloCompras", "Factura directa de Compras")
            : LanguageService.T("Docs.FacturaDirecta.TituloVentas", "Factura directa de Ventas");
        Width = 1100;
        Height = 820;
        MinWidth = 900;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        Background = Fondo;

        // Third-party lookup over Proveedores or Clientes. Its Code changes drive
        // TerceroLookup_PropertyChanged, which fills in several other fields.
        _terceroLookup = new LookupBox
        {
            TableName = esProveedor ? "Proveedores" : "Clientes",
            KeyField = esProveedor ? "CodProveedor" : "CodCliente",
            DescriptionField = "NombreFiscal",
            CodeWidth = 95,
            DescriptionWidth = 250,
            ForceEditable = true
        };
        _terceroLookup.PropertyChanged += TerceroLookup_PropertyChanged;

        // Section defaults to "0"; CrearFacturaAsync also falls back to "0" when the box is left
        // blank.
        _seccionTextBox = CrearTextBox(60, "0");
        _fechaPicker = new CalendarDatePicker { Width = 130, SelectedDate = DateTime.Today };
        // Customer-side date box. It is read-only and skipped by Tab, and its tooltip gives the
        // reason from FechaDeLaFacturaDeCliente.PorQueNoSeCambia.
        _fechaClienteTextBox = new TextBox
        {
            Width = 130,
            Height = 32,
            IsReadOnly = true,
            IsTabStop = false,
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture),
            Classes = { "erpInput" }
        };
        _fechaClienteTextBox.Height = 32;
        ToolTip.SetTip(_fechaClienteTextBox, SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.PorQueNoSeCambia());

        // The analytic-date field gets a delegate instead of a value, so each read sees the
        // invoice date as it is at that moment, for example after the supplier picker changes.
        _fechaAnaliticaCampo = new SolvaDor.Modules.Contabilidad.Views.CampoFechaAnalitica(() => FechaDeLaFactura);
        _formaPagoLookup = new LookupBox
        {
            TableName = "ModoPago",
            KeyField = "CodPago",
            DescriptionField = "Descripcion",
            CodeWidth = 60,
            DescriptionWidth = 170,
            ForceEditable = true
        };
        _tipoPagoLookup = new LookupBox
        {
            TableName = "TipoPago",
            KeyField = "CodPago",
            DescriptionField = "Descripcion",
            CodeWidth = 60,
            DescriptionWidth = 170,
            ForceEditable = true
        };

        // The Codigo of the selected option is passed to the repository as the operation type.
        // ToString on OpcionTipoOperacion makes the combo display Texto.
        _tipoOperacionCombo = new ComboBox
        {
            Width = 255,
            ItemsSource = new List<OpcionTipoOperacion>
            {
                new() { Codigo = "N", Texto = LanguageService.T("Docs.FacturaDirecta.TipoOperacion.Normal", "Normal") },
                new() { Codigo = "S", Texto = LanguageService.T("Docs.FacturaDirecta.TipoOperacion.Seguro", "Operación de seguro") },
                new() { Codigo = "L", Texto = LanguageService.T("Docs.FacturaDirecta.TipoOperacion.Local", "Arrendamiento de local") },
                new() { Codigo = "I", Texto = LanguageService.T("Docs.FacturaDirecta.TipoOperacion.Inmueble", "Transmisión de inmueble sujeta a IVA") }
            },
            SelectedIndex = 0
        };

        var cabecera = new WrapPanel { Orientation = Orientation.Horizontal };
        cabecera.Children.Add(Campo(esProveedor ? LanguageService.T("Docs.FacturaDirecta.Proveedor", "Proveedor :") : LanguageService.T("Docs.FacturaDirecta.Cliente", "Cliente :"), _terceroLookup));
        cabecera.Children.Add(Campo(LanguageService.T("Docs.FacturaDirecta.Seccion", "Sección :"), _seccionTextBox));
        cabecera.Children.Add(Campo(LanguageService.T("Docs.FacturaDirecta.Fecha", "Fecha :"), esProveedor ? _fechaPicker : _fechaClienteTextBox));
        // The analytic-date field is added only if it is visible when the window is built. If it
        // is hidden at that point, its label is not added either.
        if (_fechaAnaliticaCampo.IsVisible)
        {
            cabecera.Children.Add(Campo(SolvaDor.Modules.Contabilidad.Views.CampoFechaAnalitica.Etiqueta, _fechaAnaliticaCampo));
        }
        if (esProveedor)
        {
            // Only suppliers get the external invoice-number box; CrearFacturaAsync warns before
            // saving if it is left empty.
            _numFacturaExternoTextBox = CrearTextBox(150, string.Empty);
            cabecera.Children.Add(Campo(LanguageService.T("Docs.FacturaDirecta.NumFacturaProveedor", "Nº Fact. Proveedor :"), _numFacturaExternoTextBox));
        }
        cabecera.Children.Add(Campo(LanguageService.T("Docs.FacturaDirecta.TipoOperacion", "Tipo de operación :"), _tipoOperacionCombo));
        cabecera.Children.Add(Campo(LanguageService.T("Docs.FacturaDirecta.FormaPago", "Forma de pago :"), _formaPagoLookup));
        cabecera.Children.Add(Campo(LanguageService.T("Docs.FacturaDirecta.TipoPago", "Tipo de pago :"), _tipoPagoLookup));

        // Nine columns: 0 holds the band label, 1 the IVA type, 2 the %, 3 the base, 4 the Totales
        // button, 5 the quota, 6–7 the surcharge % and quota, and 8 the subaccount. Row 0 is the
        // header and rows 1–3 are the bands. Column 4 has no header text.
        var tabla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 6,
            ColumnSpacing = 10,
            Margin = new Thickness(4)
        };
        AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColTipoIva", "Tipo IVA"), 0, 1);
        AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColPorcentaje", "%"), 0, 2);
        AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColBase", "Base"), 0, 3);
        AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColCuota", "Cuota"), 0, 5);
        // The two surcharge headers are kept as fields and start hidden. AplicarRecargoDelTercero
        // shows them only for third parties that carry an equivalence surcharge.
        _cabeceraRecargoPorcentaje = AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColRecargoPorcentaje", "% R.E."), 0, 6);
        _cabeceraRecargoCuota = AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColRecargoCuota", "Cuota R.E."), 0, 7);
        _cabeceraRecargoPorcentaje.IsVisible=false;
        _cabeceraRecargoCuota.IsVisible=false;
        AddLabel(tabla, LanguageService.T("Docs.FacturaDirecta.ColSubcuenta", "Subcuenta"), 0, 8);
        // Exactly three bands are built. The tramo variable is declared inside the loop body, so
        // each row's handlers capture their own band and not a shared one.
        for (var i = 0; i < 3; i++)
        {
            var row = i + 1;
            AddLabel(tabla, string.Format(LanguageService.T("Docs.FacturaDirecta.Tramo", "Tramo {0} :"), row), row, 0);
            var tipoLookup = new LookupBox { TableName = "Ivas", KeyField = "CodIva", DescriptionField = "Descripcion", CodeWidth = 55, DescriptionWidth = 110, ForceEditable = true };
            var baseBox = CrearTextBox(100, string.Empty);
            var porcentajeBlock = new TextBlock { Width = 45, VerticalAlignment = VerticalAlignment.Center, Text = string.Empty };
            var recargoPorcentajeBlock = new TextBlock { Width = 50, VerticalAlignment = VerticalAlignment.Center, Text = string.Empty };
            recargoPorcentajeBlock.IsVisible = false;
            var recargoCuotaBlock = new TextBlock { Width = 75, VerticalAlignment = VerticalAlignment.Center, Text = string.Empty };
            recargoCuotaBlock.IsVisible = false;
            var cuotaBlock = new TextBlock { Width = 90, VerticalAlignment = VerticalAlignment.Center, Text = "0,00" };
            var subcuentaLookup = new LookupBox { TableName = "SubCuentas08", KeyField = "CodCuenta", DescriptionField = "Titulo", CodeWidth = 85, DescriptionWidth = 130, ForceEditable = true };
            var tramo = new TramoIva { TipoLookup = tipoLookup, BaseBox = baseBox, PorcentajeBlock = porcentajeBlock, CuotaBlock = cuotaBlock, RecargoPorcentajeBlock = recargoPorcentajeBlock, RecargoCuotaBlock = recargoCuotaBlock, SubcuentaLookup = subcuentaLookup };
            // A new IVA code reloads this band's percentages. Editing the base only recalculates
            // totals.
            tipoLookup.PropertyChanged += (_, e) => TipoIvaLookup_PropertyChanged(tramo, e);
            baseBox.TextChanged += (_, _) => RecalcularTotales();
            var botonTotales = new Button
            {
                Content = LanguageService.T("Docs.FacturaDirecta.BotonTotales", "Totales"),
                MinWidth = 70,
                Height = 26,
                Padding = new Thickness(8, 0),
                FontSize = 11,
                CornerRadius = new CornerRadius(6),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Classes = { "secundario" }
            };
            ToolTip.SetTip(botonTotales, LanguageService.T("Docs.FacturaDirecta.BotonTotalesTooltip", "Pulsa este botón, escribe el total con IVA de este tramo, y se calculará la base imponible."));
            // Opens the dialog that derives this band's base from a gross total.
            botonTotales.Click += async (_, _) => await PedirTotalConIvaYCalcularBaseAsync(tramo);
            AddControl(tabla, tipoLookup, row, 1);
            AddControl(tabla, porcentajeBlock, row, 2);
            AddControl(tabla, baseBox, row, 3);
            AddControl(tabla, botonTotales, row, 4);
            AddControl(tabla, cuotaBlock, row, 5);
            AddControl(tabla, recargoPorcentajeBlock, row, 6);
            AddControl(tabla, recargoCuotaBlock, row, 7);
            AddControl(tabla, subcuentaLookup, row, 8);
            // Adding the row to _filasIva is what makes every total calculation, the surcharge
            // toggle and the save loop see it.
            _filasIva.Add(tramo);
        }

        _irpfTextBox = CrearTextBox(80, string.Empty);
        ToolTip.SetTip(_irpfTextBox, LanguageService.T("Docs.FacturaDirecta.IrpfTooltip", "% de retención de IRPF de ESTA factura. Se propone el de la ficha del tercero, pero se puede cambiar aquí sin tocar la ficha. Déjalo vacío o en 0 si esta factura no lleva retención."));
        // The IRPF percent affects only the grand total and the retention line, so it calls
        // ActualizarTotalGeneral directly and skips the per-band recalculation.
        _irpfTextBox.TextChanged += (_, _) => ActualizarTotalGeneral();
        _irpfRetencionBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // Initial text with zero amounts. ActualizarTotalGeneral replaces it with the detailed
        // breakdown at the end of the constructor.
        _totalTextBlock = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Pincel("#334155"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Text = string.Format(LanguageService.T("Docs.FacturaDirecta.Total", "Total: {0} (Base {1} + IVA {2})"), "0,00", "0,00", "0,00") };
        var irpfFila = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            new TextBlock { Text = LanguageService.T("Docs.FacturaDirecta.IrpfEtiqueta", "% IRPF :"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pincel("#475569"), Margin = new Thickness(2, 0, 8, 0) },
            _irpfTextBox,
            _irpfRetencionBlock
        }};
        // Two-column row: the IRPF input and its retention text on the left, and the detailed
        // total stretching and right-aligned on the right.
        var totalesFila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 16,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { irpfFila }
        };
        Grid.SetColumn(_totalTextBlock, 1);
        totalesFila.Children.Add(_totalTextBlock);

        _observacionesTextBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 48, Classes = { "erpInput" } };
        // Initialised from AppSession.RevisarVencimientosAlFacturar. Each toggle writes straight
        // back to that session value; the box itself is not read when the invoice is created.
        _revisarVencimientosCheck = new CheckBox
        {
            Content = new TextBlock { Text = LanguageService.T("Docs.FacturaDirecta.RevisarVencimientos", "Revisar vencimientos antes de generar recibos"), TextWrapping = TextWrapping.Wrap },
            IsChecked = AppSession.RevisarVencimientosAlFacturar,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _revisarVencimientosCheck.IsCheckedChanged += (_, _) => AppSession.RevisarVencimientosAlFacturar = _revisarVencimientosCheck.IsChecked == true;
        _avisoTextBlock = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        var pagina = new DockPanel { LastChildFill = true };
        var cabeceraVentana = new CabeceraDeVentana
        {
            Titulo = Title,
            Subtitulo = esProveedor
                ? LanguageService.T("Docs.FacturaDirecta.Subtitulo.Compras", "Una factura de proveedor sin líneas: por totales y tramos de IVA")
                : LanguageService.T("Docs.FacturaDirecta.Subtitulo.Ventas", "Una factura a un cliente sin líneas: por totales y tramos de IVA"),
            PapelConMarcas = true
        };
        // Both icons are optional. If a resource is missing, or is not a Geometry, the header
        // simply has no icon or badge.
        if (this.TryFindResource("IconoFactura", out var icono))
        {
            cabeceraVentana.Icono = icono as Geometry;
        }
        if (this.TryFindResource(esProveedor ? "IconoProveedores" : "IconoClientes", out var iconoTercero))
        {
            cabeceraVentana.Insignia = iconoTercero as Geometry;
        }
        DockPanel.SetDock(cabeceraVentana, Dock.Top);
        pagina.Children.Add(cabeceraVentana);

        // Clicking starts CrearFacturaAsync. Errors inside it are caught and shown in
        // _avisoTextBlock rather than escaping the handler.
        var botonCrear = new Button { Content = LanguageService.T("Docs.FacturaDirecta.CrearFactura", "Crear factura"), MinWidth = 150, Height = 38, CornerRadius = new CornerRadius(8), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Classes = { "principal" } };
        botonCrear.Click += async (_, _) => await CrearFacturaAsync();
        var botonCerrar = new Button { Content = LanguageService.T("Common.Close", "Cerrar"), MinWidth = 110, Height = 38, CornerRadius = new CornerRadius(8), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Classes = { "secundario" } };
        botonCerrar.Click += (_, _) => Close();
        // The footer is docked before the scrolling body, so it stays visible while the cards
        // scroll.
        var pie = Pie(_totalGrande, _avisoTextBlock, botonCerrar, botonCrear);
        DockPanel.SetDock(pie, Dock.Bottom);
        pagina.Children.Add(pie);

        var col = new StackPanel { Margin = new Thickness(14, 12, 14, 10) };
        col.Children.Add(Tarjeta(new StackPanel { Spacing = 10, Children =
        {
            TituloTarjeta(LanguageService.T("Docs.FacturaDirecta.TarjetaDatos", "Datos de la factura")),
            cabecera
        }}, new Thickness(0, 0, 0, 10)));
        col.Children.Add(Tarjeta(new StackPanel { Spacing = 6, Children =
        {
            TituloTarjeta(SinDosPuntos(LanguageService.T("Docs.FacturaDirecta.TotalesHeader", "Totales :"))),
            tabla,
            totalesFila
        }}, new Thickness(0, 0, 0, 10)));
        col.Children.Add(Tarjeta(new StackPanel { Spacing = 8, Children =
        {
            TituloTarjeta(SinDosPuntos(LanguageService.T("Docs.FacturaDirecta.Observaciones", "Observaciones :"))),
            _observacionesTextBox,
            _revisarVencimientosCheck
        }}, new Thickness(0)));

        // Only vertical scrolling is allowed, so the header wrap panel reflows to the window width
        // instead of scrolling sideways.
        pagina.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = col
        });
        Content = pagina;
        // Fills in the retention line and both totals for the empty form, replacing the
        // placeholder texts set above.
        ActualizarTotalGeneral();
    }

    /// <summary>
    /// Builds a solid brush from a colour string in the format accepted by Avalonia's Color.Parse.
    /// </summary>
    internal static IBrush Pincel(string color) => new SolidColorBrush(Avalonia.Media.Color.Parse(color));

    /// <summary>
    /// Removes trailing spaces and colons, with a null input treated as empty. For example,
    /// "Totales :" becomes "Totales :", then "Totales ", then "Totales".
    /// </summary>
    internal static string SinDosPuntos(string texto) => (texto ?? string.Empty).TrimEnd().TrimEnd(':').TrimEnd();

    /// <summary>
    /// White rounded card with a thin border and shadow, wrapping any content. The caller chooses
    /// the outer margin.
    /// </summary>
    internal static Border Tarjeta(Control contenido, Thickness margen) => new()
    {
        Background = Brushes.White,
        BorderBrush = Borde,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 12),
        Margin = margen,
        BoxShadow = BoxShadows.Parse("0 1 4 0 #140F172A"),
        Child = contenido
    };

    internal static TextBlock TituloTarjeta(string texto) => new()
    {
        Text = texto,
        FontSize = 15,
        FontWeight = FontWeight.SemiBold,
        Foreground = Pincel("#1E293B")
    };

    /// <summary>
    /// Stacks a bold label above the control, with the colon removed from the label. It also
    /// left-aligns the passed control itself, which changes that control's own alignment.
    /// </summary>
    internal static Control Campo(string etiqueta, Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return new StackPanel { Margin = new Thickness(0, 0, 18, 8), Children =
        {
            new TextBlock { Text = SinDosPuntos(etiqueta), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pincel("#334155"), Margin = new Thickness(0, 0, 0, 5) },
            control
        }};
    }

    /// <summary>
    /// Footer card with three columns: the boxed total on the left, the message text stretching in
    /// the middle, and the two buttons on the right with the secondary one first.
    /// </summary>
    internal static Border Pie(TextBlock totalGrande, TextBlock aviso, Button secundario, Button principal)
    {
        var caja = new Border { Background = Pincel("#EFF6FF"), BorderBrush = Pincel("#BFDBFE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 6), MinWidth = 170, Child = new StackPanel { Children =
        {
            new TextBlock { Text = LanguageService.T("Docs.FacturaDirecta.TotalCaja", "Total de la factura"), FontWeight = FontWeight.SemiBold, Foreground = Pincel("#1D4ED8"), HorizontalAlignment = HorizontalAlignment.Right },
            totalGrande
        }}};
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14, Children = { caja } };
        Grid.SetColumn(aviso, 1);
        fila.Children.Add(aviso);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { secundario, principal } };
        Grid.SetColumn(botones, 2);
        fila.Children.Add(botones);
        return Tarjeta(fila, new Thickness(14, 0, 14, 12));
    }

    /// <summary>
    /// Only changes to the lookup's Code are handled. There are three separate steps (payment codes
    /// and surcharge, IRPF percent, contra subaccount), each in its own try so that a failure in
    /// one still lets the next one run.
    /// </summary>
    private void TerceroLookup_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != LookupBox.CodeProperty)
        {
            return;
        }
        // Any earlier message is cleared as soon as the third party changes. A blank code stops
        // here and leaves the other fields as they were.
        _avisoTextBlock.Text = string.Empty;
        var codigo = _terceroLookup.Code?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return;
        }
        try
        {
            var config = _esProveedor ? DocumentoConfig.FacturaProveedor : DocumentoConfig.FacturaCliente;
            var info = _repository.ObtenerTerceroDocumento(config, codigo);
            // A null result returns from the whole handler, not just this step, so the IRPF and
            // contra-subaccount steps below are skipped for that code.
            if (info is null)
            {
                return;
            }
            // Payment codes are only overwritten when the record has a value, so an empty field on
            // the record keeps whatever the user had already chosen.
            if (!string.IsNullOrWhiteSpace(info.CodFormaPago))
            {
                _formaPagoLookup.Code = info.CodFormaPago;
            }
            if (!string.IsNullOrWhiteSpace(info.CodTipoPago))
            {
                _tipoPagoLookup.Code = info.CodTipoPago;
            }
            AplicarRecargoDelTercero(info.ReEquivalencia);
        }
        catch (Exception)
        {
            // Dejamos el valor que ya hubiera; no bloquea escribir la factura a mano.
        }
        try
        {
            var tabla = _esProveedor ? "Proveedores" : "Clientes";
            var campoClave = _esProveedor ? "CodProveedor" : "CodCliente";
            var lectorCampo = new SolvaDor.Shared.Repositories.GenericAccessLookupRepository();
            // Reads the record's IRPF flag and percent as text, plus the company percent.
            // CalculoIrpfFacturaDirecta.PorcentajeDeLaFicha combines these into one percent for
            // this invoice.
            var irpfFicha = lectorCampo.ObtenerDescripcion(tabla, campoClave, codigo, "IRPF");
            var porcentajeFicha = lectorCampo.ObtenerDescripcion(tabla, campoClave, codigo, "PorcentajeIRPF");
            var porcentajeEmpresa = new AccessDocumentoRepository().PorcentajeIrpfDeLaEmpresa();
            _irpfDeLaFicha = CalculoIrpfFacturaDirecta.PorcentajeDeLaFicha(irpfFicha, porcentajeFicha, porcentajeEmpresa);
            // A zero percent is shown as an empty box, which ActualizarTotalGeneral treats as no
            // retention. Any other value is formatted with two decimals.
            _irpfTextBox.Text = _irpfDeLaFicha == 0 ? string.Empty : FormatoImporte(_irpfDeLaFicha);
            ActualizarTotalGeneral();
        }
        catch (Exception)
        {
            // Igual que el recargo: si falla, se queda sin pre-rellenar y se puede escribir a mano.
        }
        // Proponemos la subcuenta de contrapartida que tenga el tercero en su ficha (campo
        // "Contrapartida" de Proveedores/Clientes), en cada tramo de IVA.
        try
        {
            var tabla = _esProveedor ? "Proveedores" : "Clientes";
            var campoClave = _esProveedor ? "CodProveedor" : "CodCliente";
            var lector = new SolvaDor.Shared.Repositories.GenericAccessLookupRepository();
            // Whitespace is trimmed, and a blank contra value leaves every band's subaccount as it
            // was.
            var contrapartida = lector.ObtenerDescripcion(tabla, campoClave, codigo, "Contrapartida").Trim();
            if (string.IsNullOrWhiteSpace(contrapartida))
            {
                return;
            }
            // The same contra subaccount is proposed for all three bands, including empty ones;
            // the user can still change each band.
            foreach (var tramo in _filasIva)
            {
                tramo.SubcuentaLookup.Code = contrapartida;
            }
        }
        catch (Exception)
        {
            // Si el tercero no tiene contrapartida configurada, se queda sin pre-rellenar.
        }
    }

    /// <summary>
    /// Activa o desactiva el recargo de equivalencia en todos los tramos segun el tercero.
    /// Si se desactiva, los porcentajes de recargo se dejan a cero para no arrastrar valores de
    /// una eleccion anterior al guardar la factura.
    /// </summary>
    private void AplicarRecargoDelTercero(bool enRecargo)
    {
        // Stored so that later IVA-type changes in any band know whether to look up a surcharge
        // percent.
        _terceroEnRecargo = enRecargo;
        _cabeceraRecargoPorcentaje.IsVisible = enRecargo;
        _cabeceraRecargoCuota.IsVisible = enRecargo;
        foreach (var tramo in _filasIva)
        {
            tramo.RecargoPorcentajeBlock.IsVisible = enRecargo;
            tramo.RecargoCuotaBlock.IsVisible = enRecargo;
            if (!enRecargo)
            {
                tramo.PorcentajeRecargo = 0;
                tramo.RecargoPorcentajeBlock.Text = string.Empty;
                tramo.RecargoCuotaBlock.Text = string.Empty;
                continue;
            }
            // Si ya hay un tipo de IVA elegido en este tramo, se refresca su % de recargo de
            // equivalencia ahora que se sabe que el tercero aplica recargo.
            var codigo = tramo.TipoLookup.Code?.Trim() ?? string.Empty;
            if (codigo.Length == 0)
            {
                continue;
            }
            try
            {
                var fila = _repository.ObtenerIvaParaLinea(codigo);
                // True is passed here because this branch only runs when the third party carries a
                // surcharge.
                tramo.PorcentajeRecargo = CalculoRecargoFacturaDirecta.Porcentaje(true, fila?.Recargo);
                // A zero percent is shown as an empty cell rather than "0,00%".
                tramo.RecargoPorcentajeBlock.Text = tramo.PorcentajeRecargo == 0 ? string.Empty : FormatoImporte(tramo.PorcentajeRecargo) + "%";
            }
            catch (Exception)
            {
                tramo.PorcentajeRecargo = 0;
                tramo.RecargoPorcentajeBlock.Text = string.Empty;
            }
        }
        // Runs once after all bands are updated, so every quota and the grand total reflect the
        // new surcharge state.
        RecalcularTotales();
    }

    /// <summary>
    /// Handles an IVA-type change in one band. It reloads that band's IVA % and, only when
    /// _terceroEnRecargo is set, its surcharge %, then recalculates all totals.
    /// </summary>
    private void TipoIvaLookup_PropertyChanged(TramoIva tramo, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != LookupBox.CodeProperty)
        {
            return;
        }
        var codigo = tramo.TipoLookup.Code?.Trim() ?? string.Empty;
        // Clearing the type zeroes both percentages, so the band's quota becomes zero on the next
        // recalculation.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            tramo.Porcentaje = 0m;
            tramo.PorcentajeBlock.Text = string.Empty;
            tramo.PorcentajeRecargo = 0m;
            tramo.RecargoPorcentajeBlock.Text = string.Empty;
            RecalcularTotales();
            return;
        }
        try
        {
            var ivaFila = _repository.ObtenerIvaParaLinea(codigo);
            // The percent comes from the Ivas table as text and goes through ParseDecimal. An
            // unknown code gives 0 and shows "?", so the band is visibly unpriced.
            tramo.Porcentaje = ivaFila != null ? ParseDecimal(ivaFila.Porcentaje) : 0m;
            tramo.PorcentajeBlock.Text = ivaFila != null ? FormatoImporte(tramo.Porcentaje) + "%" : "?";
            // Recargo de equivalencia de este tipo de IVA, solo si el tercero es de los que
            // aplican recargo; si no, va a cero.
            tramo.PorcentajeRecargo = CalculoRecargoFacturaDirecta.Porcentaje(_terceroEnRecargo, ivaFila?.Recargo);
            tramo.RecargoPorcentajeBlock.Text = tramo.PorcentajeRecargo == 0 ? string.Empty : FormatoImporte(tramo.PorcentajeRecargo) + "%";
        }
        catch
        {
            // Si la tabla Ivas no responde, se deja el porcentaje a 0 (cuota sin calcular).
            tramo.Porcentaje = 0m;
            // A failed lookup also shows "?", with both percentages at zero.
            tramo.PorcentajeBlock.Text = "?";
            tramo.PorcentajeRecargo = 0m;
            tramo.RecargoPorcentajeBlock.Text = string.Empty;
        }
        RecalcularTotales();
    }

    /// <summary>
    /// Standard single-line input with fixed height and the shared input style; the caller sets the
    /// width and the initial text.
    /// </summary>
    private static TextBox CrearTextBox(double width, string text) => new()
    {
        Width = width,
        Text = text,
        VerticalContentAlignment = VerticalAlignment.Center,
        Height = 26,
        Classes = { "erpInput" }
    };

    /// <summary>
    /// Places a bold label in the given grid cell and returns it, so that callers can later hide or
    /// show headers.
    /// </summary>
    private static TextBlock AddLabel(Grid grid, string text, int row, int column)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pincel("#475569") };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, column);
        grid.Children.Add(label);
        return label;
    }

    /// <summary>
    /// Places a control in the given grid cell, left-aligned within it.
    /// </summary>
    private static void AddControl(Grid grid, Control control, int row, int column)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Lenient decimal reader for both typed and formatted amounts. Blank or unparseable text gives
    /// 0. When the text has both a comma and a dot, the current culture's group separator is
    /// removed first; any remaining comma then becomes a dot and the value is parsed with the
    /// invariant culture.
    /// </summary>
    private static decimal ParseDecimal(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return 0m;
        }
        texto = texto.Trim();
        if (texto.Contains(',') && texto.Contains('.'))
        {
            // For example, with a current culture whose group separator is ".", the text
            // "1.234,56" becomes "1234,56", then "1234.56", which parses as 1234.56. A plain
            // "12,5" skips this step and reads as 12.5.
            texto = texto.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, string.Empty);
        }
        texto = texto.Replace(',', '.');
        return decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0m;
    }

    /// <summary>
    /// Two decimals with grouping in the current culture. ParseDecimal must be able to read these
    /// strings back, because the totals are summed from the displayed text.
    /// </summary>
    private static string FormatoImporte(decimal valor) => valor.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Recalculates each band's IVA quota and surcharge quota from its base and stored percentages,
    /// writes them into the band's cells, and then updates the grand total.
    /// </summary>
    private void RecalcularTotales()
    {
        foreach (var tramo in _filasIva)
        {
            var baseImponible = ParseDecimal(tramo.BaseBox.Text);
            decimal cuotaIva;
            // A fixed gross total is kept only while rounding it back to a base still gives the
            // base on screen. For example, with 100 at 21 %, 100 / 1.21 rounds to 82.64, which
            // matches the base, so the quota is 100 − 82.64 = 17.36 and not 82.64 × 0.21 = 17.35.
            if (tramo.TotalConIvaFijado is { } totalConIvaFijado
                && Math.Round(totalConIvaFijado / (1m + tramo.Porcentaje / 100m), 2, MidpointRounding.AwayFromZero) == baseImponible)
            {
                cuotaIva = Math.Round(totalConIvaFijado - baseImponible, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // The fixed total holds only while the band's base and % still derive from it. A
                // typed base or a new IVA type falls back to base × %.
                tramo.TotalConIvaFijado = null;
                // Plain band quota: base × % / 100, rounded half away from zero to two decimals.
                // For example, 82.64 at 21 % gives 17.3544, which rounds to 17.35.
                cuotaIva = Math.Round(baseImponible * tramo.Porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
            }
            tramo.CuotaBlock.Text = FormatoImporte(cuotaIva);

            // The surcharge quota is worked out from the same base and the band's surcharge
            // percent, and a zero result shows as an empty cell.
            var cuotaRecargo = CalculoRecargoFacturaDirecta.Cuota(baseImponible, tramo.PorcentajeRecargo);
            tramo.RecargoCuotaBlock.Text = cuotaRecargo == 0 ? string.Empty : FormatoImporte(cuotaRecargo);
        }
        ActualizarTotalGeneral();
    }

    /// <summary>
    /// Sums bases, IVA quotas and surcharge quotas by parsing each band's displayed text, so the
    /// grand total matches the rounded figures on screen; empty cells count as zero. It then
    /// applies the IRPF retention, updates the retention line, and rewrites the detailed and large
    /// totals.
    /// </summary>
    private void ActualizarTotalGeneral()
    {
        decimal baseImponibleTotal = 0, cuotaIvaTotal = 0, cuotaRecargoTotal = 0;
        foreach (var tramo in _filasIva)
        {
            baseImponibleTotal += ParseDecimal(tramo.BaseBox.Text);
            cuotaIvaTotal += ParseDecimal(tramo.CuotaBlock.Text);
            cuotaRecargoTotal += ParseDecimal(tramo.RecargoCuotaBlock.Text);
        }
        // The null checks on these fields only matter while the constructor is still running,
        // before these fields are assigned.
        var (irpfValido, irpfValor, irpfAviso) = CalculoIrpfFacturaDirecta.Leer(_irpfTextBox?.Text);
        // An invalid IRPF entry gives no retention in the total, and its warning replaces the
        // retention line.
        var retencionIrpf = irpfValido ? CalculoIrpfFacturaDirecta.Retencion(baseImponibleTotal, irpfValor) : 0m;
        if (_irpfRetencionBlock != null)
        {
            if (!irpfValido)
            {
                _irpfRetencionBlock.Foreground = Brushes.DarkRed;
                _irpfRetencionBlock.Text = irpfAviso;
            }
            else if (retencionIrpf != 0)
            {
                _irpfRetencionBlock.Foreground = Brushes.Black;
                _irpfRetencionBlock.Text = string.Format(LanguageService.T("Docs.FacturaDirecta.IrpfRetencion", "Retención: −{0}  (se resta del total; el IVA no se toca)"), FormatoImporte(retencionIrpf));
            }
            else
            {
                _irpfRetencionBlock.Foreground = Brushes.Gray;
                _irpfRetencionBlock.Text = LanguageService.T("Docs.FacturaDirecta.IrpfSinRetencion", "Esta factura no lleva retención.");
            }
        }
        // The breakdown lists base and IVA always, and adds the surcharge and IRPF parts only when
        // they are not zero.
        var total = CalculoRecargoFacturaDirecta.Total(baseImponibleTotal, cuotaIvaTotal, cuotaRecargoTotal, retencionIrpf);
        var detalle = string.Format(LanguageService.T("Docs.FacturaDirecta.DetalleBaseIva", "Base {0} + IVA {1}"), FormatoImporte(baseImponibleTotal), FormatoImporte(cuotaIvaTotal));
        if (cuotaRecargoTotal != 0)
        {
            detalle += string.Format(LanguageService.T("Docs.FacturaDirecta.DetalleRecargo", " + R.E. {0}"), FormatoImporte(cuotaRecargoTotal));
        }
        if (retencionIrpf != 0)
        {
            detalle += string.Format(LanguageService.T("Docs.FacturaDirecta.DetalleIrpf", " − IRPF {0}"), FormatoImporte(retencionIrpf));
        }
        _totalTextBlock.Text = string.Format(LanguageService.T("Docs.FacturaDirecta.TotalDetallado", "Total: {0} ({1})"), FormatoImporte(total), detalle);
        // The large footer total is the same figure as in the detailed line, with " €" added.
        _totalGrande.Text = FormatoImporte(total) + " €";
    }

    /// <summary>
    /// Pide el total con IVA de un tramo y calcula la base imponible. Si la cuota
    /// aproximada y la exacta no coinciden por redondeo, se usa la opcion fijada en
    /// Tablas &gt; Valores por defecto &gt; Opciones, o se pregunta al usuario.
    /// </summary>
    private async Task PedirTotalConIvaYCalcularBaseAsync(TramoIva tramo)
    {
        // A band with no IVA percent cannot be derived from a gross total, so the user is sent to
        // pick the type first.
        _avisoTextBlock.Text = string.Empty;
        if (tramo.Porcentaje <= 0m)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.FaltaTipoIvaParaTotales", "Elige primero el Tipo de IVA de este tramo para poder calcular la base a partir del total.");
            return;
        }

        var totalTextBox = CrearTextBox(160, string.Empty);
        var aceptar = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), MinWidth = 100, Height = 34, Background = Brushes.LightGray, FontWeight = FontWeight.Bold };
        var cancelar = new Button { Content = LanguageService.T("Common.Cancel", "Cancelar"), MinWidth = 100, Height = 34, Background = Brushes.LightGray };
        var dialog = new Window
        {
            Title = LanguageService.T("Docs.FacturaDirecta.TotalesDialogoTitulo", "Calcular base desde el total"),
            Width = 380,
            Height = 200,
            MinWidth = 340,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = string.Format(LanguageService.T("Docs.FacturaDirecta.TotalesDialogoMensaje", "Escribe el total CON IVA de este tramo (al {0}%) y se calculará la base imponible."), FormatoImporte(tramo.Porcentaje)), TextWrapping = TextWrapping.Wrap },
                    totalTextBox,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancelar, aceptar } }
                }
            }
        };

        // Stays false when the dialog is closed with Cancel or the window's close button, so those
        // leave the band untouched. Enter in the box accepts, just like the Accept button.
        var aceptado = false;
        aceptar.Click += (_, _) => { aceptado = true; dialog.Close(); };
        cancelar.Click += (_, _) => dialog.Close();
        totalTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                aceptado = true;
                dialog.Close();
            }
        };
        // Focus goes to the amount box once the dialog opens, so the user can type straight away.
        dialog.Opened += (_, _) => totalTextBox.Focus();
        await dialog.ShowDialog(this);
        if (!aceptado)
        {
            return;
        }

        var totalConIva = ParseDecimal(totalTextBox.Text);
        // Zero, negative and unparseable entries (which ParseDecimal reads as 0) are rejected with
        // a message.
        if (totalConIva <= 0m)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.TotalesValorInvalido", "Escribe un total con IVA válido (mayor que cero).");
            return;
        }

        // For example, 100 at 21 % gives base 82.64, approximate quota 17.35 and exact quota
        // 17.36. The exact quota makes base plus quota equal the typed 100; the approximate one
        // gives 99.99.
        var baseCalculada = Math.Round(totalConIva / (1m + tramo.Porcentaje / 100m), 2, MidpointRounding.AwayFromZero);
        var cuotaAproximada = Math.Round(baseCalculada * tramo.Porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
        var cuotaExacta = Math.Round(totalConIva - baseCalculada, 2, MidpointRounding.AwayFromZero);

        var usarTotalExacto = true;
        // The rounding choice is only needed when the two quotas differ. When they match, the
        // exact path is used and the gross total is kept fixed.
        if (cuotaAproximada != cuotaExacta)
        {
            // Opcion por defecto de Valores por defecto: E = exacta, A = aproximada, P = preguntar.
            var preferida = new SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories.AccessValoresPorDefectoRepository()
                .Obtener().ModoTotalConIvaFacturaDirecta;
            // An empty stored option counts as "E". Any code other than "A" or "P" also takes the
            // default branch, which keeps the exact quota.
            if (string.IsNullOrWhiteSpace(preferida))
            {
                preferida = "E";
            }
            switch (preferida)
            {
                case "A":
                    usarTotalExacto = false;
                    break;
                case "P":
                    // null = cerrado con la X (como cancelar: no se toca la linea).
                    var usarExacto = await PreguntarQueCuotaUsarAsync(
                        baseCalculada, tramo.Porcentaje, cuotaAproximada, cuotaExacta, totalConIva);
                    if (usarExacto == null)
                    {
                        return;
                    }
                    usarTotalExacto = usarExacto.Value;
                    break;
                default:
                    // Exacta (lo habitual: que la Cuota cuadre con el Total del programa).
                    break;
            }
        }

        if (usarTotalExacto)
        {
            // This must be set before BaseBox.Text changes. That change fires TextChanged →
            // RecalcularTotales, which reads the fixed total to work out the quota.
            tramo.TotalConIvaFijado = totalConIva;
            tramo.BaseBox.Text = FormatoImporte(baseCalculada);
            // Writing the quota here as well keeps the cell right even when the base text comes
            // out the same as before and no recalculation runs.
            tramo.CuotaBlock.Text = FormatoImporte(cuotaExacta);
        }
        else
        {
            // Clearing the fixed total makes the recalculation triggered by the base change use
            // base × %, which matches cuotaAproximada.
            tramo.TotalConIvaFijado = null;
            tramo.BaseBox.Text = FormatoImporte(baseCalculada);
            tramo.CuotaBlock.Text = FormatoImporte(cuotaAproximada);
        }
        // Refreshes the grand total from the cells just written.
        ActualizarTotalGeneral();
    }

    /// <summary>
    /// Deja elegir entre la Cuota aproximada (Base x % redondeada) o la Exacta (la que
    /// cuadra con el Total). Ambas redondeadas a dos decimales.
    /// </summary>
    private async Task<bool?> PreguntarQueCuotaUsarAsync(
        decimal baseCalculada, decimal porcentaje, decimal cuotaAproximada, decimal cuotaExacta, decimal totalConIva)
    {
        // Shows the user what the approximate choice adds up to, for example 82.64 + 17.35 = 99.99
        // against the typed 100.
        var totalAproximado = baseCalculada + cuotaAproximada;
        var eleccion = new TextBlock
        {
            Text = string.Format(
                LanguageService.T("Docs.FacturaDirecta.ElegirCuotaMensaje", "Con una Base de {0} €, hay dos formas de calcular la Cuota de IVA y no dan el mismo resultado:\n\n• Aproximada (Base × {1}%): Cuota {2} € -> Total {3} € (no coincide exacto con los {4} € que has escrito).\n\n• Ajustada (para que cuadre): Cuota {5} € -> Total {4} € exacto.\n\nElige cuál quieres usar. Si no quieres que se te vuelva a preguntar, puedes fijarlo en Tablas > Valores por defecto > Opciones."),
                FormatoImporte(baseCalculada), FormatoImporte(porcentaje), FormatoImporte(cuotaAproximada), FormatoImporte(totalAproximado),
                FormatoImporte(totalConIva), FormatoImporte(cuotaExacta)),
            TextWrapping = TextWrapping.Wrap
        };
        var aproximada = new Button { Content = LanguageService.T("Docs.FacturaDirecta.UsarAproximada", "Usar aproximada"), MinWidth = 130, Height = 34, Background = Brushes.LightGray };
        var exacta = new Button { Content = LanguageService.T("Docs.FacturaDirecta.UsarAjustada", "Ajustar (exacto)"), MinWidth = 130, Height = 34, Background = Brushes.LightGray, FontWeight = FontWeight.Bold };
        var cancelar = new Button { Content = LanguageService.T("Common.Cancel", "Cancelar"), MinWidth = 100, Height = 34, Background = Brushes.LightGray };
        var dialog = new Window
        {
            Title = LanguageService.T("Docs.FacturaDirecta.ElegirCuotaTitulo", "¿Qué Cuota de IVA quieres usar?"),
            Width = 460,
            Height = 300,
            MinWidth = 420,
            MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                eleccion,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancelar, aproximada, exacta } }
            }
        };

        bool? resultado = null;
        aproximada.Click += (_, _) => { resultado = false; dialog.Close(); };
        exacta.Click += (_, _) => { resultado = true; dialog.Close(); };
        cancelar.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
        // resultado stays null unless one of the two choice buttons set it before closing.
        return resultado;
    }

    /// <summary>
    /// Modal message box with an Accept button. When avisoIncidencia is not blank, it appears below
    /// the message in bold using IncidenciaHelper.Color.
    /// </summary>
    private async Task MostrarAvisoAsync(string titulo, string mensaje, string? avisoIncidencia = null)
    {
        var aceptar = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), MinWidth = 100, Height = 34, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var contenido = new StackPanel { Margin = new Thickness(18) };
        contenido.Children.Add(new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(avisoIncidencia))
        {
            contenido.Children.Add(new TextBlock { Text = avisoIncidencia, TextWrapping = TextWrapping.Wrap, Foreground = SolvaDor.Shared.Services.IncidenciaHelper.Color, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 12, 0, 0) });
        }
        contenido.Children.Add(aceptar);
        var dialog = new Window
        {
            Title = titulo,
            Width = 440,
            Height = 220,
            MinWidth = 360,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new ScrollViewer { Content = contenido }
        };
        aceptar.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Factura de proveedor sin nº de factura externo escrito: aviso antes de
    /// generar, por si lo has olvidado, para corregirlo aquí mismo.
    /// Devuelve true si se quiere continuar de todas formas.
    /// </summary>
    private async Task<bool> ConfirmarSinNumeroFacturaProveedorAsync()
    {
        var siContinuar = new Button { Content = LanguageService.T("Docs.FacturaDirecta.ContinuarSinNumero", "Sí, continuar sin número"), MinWidth = 170, Height = 34, Background = Brushes.LightGray };
        var volver = new Button { Content = LanguageService.T("Docs.FacturaDirecta.VolverARellenar", "Volver a rellenarlo"), MinWidth = 150, Height = 34, Background = Brushes.LightGray, FontWeight = FontWeight.Bold };
        var dialog = new Window
        {
            Title = LanguageService.T("Docs.FacturaDirecta.FaltaNumFacturaTitulo", "Falta el Nº de factura del proveedor"),
            Width = 440,
            Height = 220,
            MinWidth = 380,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new ScrollViewer { Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = LanguageService.T("Docs.FacturaDirecta.FaltaNumFacturaMensaje", "No has indicado el \"Nº Fact. Proveedor\". ¿Seguro que quieres crear la factura así, por si se te ha olvidado ponerlo?"), TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { volver, siContinuar } }
                }
            } }
        };
        // The dialog's result carries the answer. Closing it with the window's close button
        // returns default(bool), which is false, the same as going back to fill in the number.
        siContinuar.Click += (_, _) => dialog.Close(true);
        volver.Click += (_, _) => dialog.Close(false);
        var resultado = await dialog.ShowDialog<bool>(this);
        return resultado;
    }

    /// <summary>
    /// Muestra la ventana de revision de vencimientos y devuelve como queda.
    /// </summary>
    private async Task<List<SolvaDor.Modules.Cartera.Models.ReciboDocumento>> MostrarRevisionVencimientosAsync(
        string numFactura, List<SolvaDor.Modules.Cartera.Models.ReciboDocumento> recibos)
    {
        // The dialog's own bool result is ignored; whatever VencimientosManualesWindow leaves in
        // RecibosResultado is returned to the receipt generator.
        var ventana = new SolvaDor.Modules.Cartera.Views.VencimientosManualesWindow(numFactura, recibos);
        await ventana.ShowDialog<bool>(this);
        return ventana.RecibosResultado;
    }

    /// <summary>
    /// Checks the form, then saves the invoice, generates its receipts, shows a summary and clears
    /// the bands. Every problem found before the save leaves a message in _avisoTextBlock and
    /// changes nothing.
    /// </summary>
    private async Task CrearFacturaAsync()
    {
        if (_creandoOtraFactura)
        {
            return;
        }
        // The message colour is reset to red at the start, because a previous success left it
        // green.
        _avisoTextBlock.Foreground = Brushes.DarkRed;
        _avisoTextBlock.Text = string.Empty;

        var codTercero = _terceroLookup.Code?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(codTercero))
        {
            _avisoTextBlock.Text = _esProveedor ? LanguageService.T("Docs.FacturaDirecta.IndicaProveedor", "Indica el proveedor.") : LanguageService.T("Docs.FacturaDirecta.IndicaCliente", "Indica el cliente.");
            return;
        }
        // A blank section is saved as "0", the same default the box starts with.
        var seccion = string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text.Trim();
        var fechaFactura = FechaDeLaFactura;
        // Only the supplier date can be null, when the picker has been cleared; the customer date
        // always has a value.
        if (fechaFactura is null)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.IndicaFecha", "Indica la fecha de la factura.");
            return;
        }

        var desglose = new List<AccessDocumentoRepository.FacturaDirectaDesglose>();
        var subcuentasPorTramo = new List<(int Tramo, string Codigo)>();
        var nombreTercero = _terceroLookup.Description?.Trim() ?? string.Empty;
        for (var i = 0; i < _filasIva.Count; i++)
        {
            var tramo = _filasIva[i];
            // Bands with a zero or unparseable base are skipped entirely, even if a type or
            // subaccount was chosen, so empty rows add nothing to the invoice.
            var baseImponible = ParseDecimal(tramo.BaseBox.Text);
            if (baseImponible == 0)
            {
                continue;
            }
            // The quota is taken from the displayed cell, so the exact or approximate choice made
            // in the totals dialog is what gets saved.
            var cuotaIva = ParseDecimal(tramo.CuotaBlock.Text);
            var subcuentaManual = tramo.SubcuentaLookup.Code?.Trim() ?? string.Empty;
            desglose.Add(new AccessDocumentoRepository.FacturaDirectaDesglose
            {
                TipoIva = tramo.Porcentaje,
                Base = baseImponible,
                Cuota = cuotaIva,
                TipoRecargo = tramo.PorcentajeRecargo,
                CuotaRecargo = ParseDecimal(tramo.RecargoCuotaBlock.Text),
                CodIva = tramo.TipoLookup.Code?.Trim() ?? string.Empty,
                SubcuentaManual = subcuentaManual
            });
            if (!string.IsNullOrWhiteSpace(subcuentaManual))
            {
                // Recorded with the 1-based band number, for the success summary.
                subcuentasPorTramo.Add((i + 1, subcuentaManual));
            }
        }
        // At least one band with a non-zero base is required.
        if (desglose.Count == 0)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.FaltaTramo", "Rellena al menos un tramo de IVA en Totales (con su Tipo y su Base).");
            return;
        }
        // The IRPF box is re-checked here, and an invalid value stops the save with the focus
        // moved to that box.
        var (irpfValido, porcentajeIrpf, irpfAviso) = CalculoIrpfFacturaDirecta.Leer(_irpfTextBox.Text);
        if (!irpfValido)
        {
            _avisoTextBlock.Text = irpfAviso;
            _irpfTextBox.Focus();
            return;
        }
        var numFacturaExterno = _numFacturaExternoTextBox?.Text?.Trim() ?? string.Empty;
        var codFormaPago = _formaPagoLookup.Code?.Trim() ?? string.Empty;
        var codTipoPago = _tipoPagoLookup.Code?.Trim() ?? string.Empty;
        // Falls back to "N" if nothing suitable is selected in the combo.
        var tipoOperacion347 = (_tipoOperacionCombo.SelectedItem as OpcionTipoOperacion)?.Codigo ?? "N";
        var observaciones = _observacionesTextBox.Text?.Trim() ?? string.Empty;
        // The detailed total text is captured now, before the reset below recalculates it for the
        // empty form.
        var totalFactura = _totalTextBlock.Text ?? string.Empty;

        // Factura de proveedor sin nº de factura externo: va sin aviso rojo, pero
        // se pregunta antes de crearla para corregirlo a mano si se ha olvidado.
        if (_esProveedor && string.IsNullOrWhiteSpace(numFacturaExterno))
        {
            // Runs before the re-entry flag is set. Going back puts the focus in the number box
            // and saves nothing.
            var seguir = await ConfirmarSinNumeroFacturaProveedorAsync();
            if (!seguir)
            {
                _numFacturaExternoTextBox?.Focus();
                return;
            }
        }

        _creandoOtraFactura = true;
        try
        {
        // La creacion de la factura corre en un hilo de fondo con la Fecha analitica
        // de la ventana preparada.
        var repository = new AccessDocumentoRepository();
        // Declared with using inside the try block, so the analytic-date context stays open until
        // that block ends. This covers both the save and the receipt generation.
        using var contextoFechaAnalitica = AccessDocumentoRepository.ConLaFechaAnalitica(_fechaAnaliticaCampo.Fecha, _fechaAnaliticaCampo.Meses);
        // The save runs on a background task. It returns the new invoice number and an optional
        // warning that is merged with the receipt warning below.
        var (numeroCreado, avisoPruning) = await Task.Run(() =>
            repository.CrearFacturaDirecta(_esProveedor, codTercero, seccion, fechaFactura.Value, desglose, numFacturaExterno, codFormaPago, codTipoPago, observaciones, tipoOperacion347, 0m, string.Empty, porcentajeIrpf));
        var numFactura = numeroCreado.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Se generan los recibos de vencimientos, con la revision de vencimientos
        // mostrada desde esta ventana.
        var generador = new SolvaDor.Modules.Cartera.Services.GeneracionRecibosAlFacturarService
        {
            RevisorVencimientosAsync = (num, recibos) => MostrarRevisionVencimientosAsync(num, recibos)
        };
        string? avisoRecibos;
        if (_esProveedor)
        {
            avisoRecibos = await generador.GenerarRecibosFacturaProveedorAsync(codTercero, seccion, numFactura);
        }
        else
        {
            avisoRecibos = await generador.GenerarRecibosFacturaClienteAsync(codTercero, seccion, numFactura);
        }

        // Merges the two optional warnings: null if both are null, the non-null one if only one is
        // set, and "pruning receipts" joined by a space if both are set.
        var avisoRecibosCompleto = avisoPruning == null ? avisoRecibos : (avisoRecibos == null ? avisoPruning : avisoPruning + " " + avisoRecibos);
        var textoAviso = string.Format(LanguageService.T("Docs.FacturaDirecta.FacturaCreada", "Factura {0} creada correctamente."), numeroCreado);
        // Shows the green success text in the window, with the merged warning added through
        // IncidenciaHelper.
        SolvaDor.Shared.Services.IncidenciaHelper.AplicarEnTextBlock(_avisoTextBlock, textoAviso, Brushes.DarkGreen, avisoRecibosCompleto);
        var resumenSubcuentas = subcuentasPorTramo.Count == 0
            ? string.Empty
            : string.Join("\n", subcuentasPorTramo.Select(s => string.Format(LanguageService.T("Docs.FacturaDirecta.ResumenSubcuentaTramo", "Subcuenta tramo {0}: {1}"), s.Tramo, s.Codigo))) + "\n";
        // The summary includes the invoice line, the third party with its name when known, the
        // captured total, one line per band subaccount, and the receipts confirmation only when
        // there was no warning.
        var resumen = textoAviso + "\n\n"
            + (_esProveedor ? LanguageService.T("Docs.FacturaDirecta.ResumenProveedor", "Proveedor") : LanguageService.T("Docs.FacturaDirecta.ResumenCliente", "Cliente")) + ": " + codTercero + (string.IsNullOrWhiteSpace(nombreTercero) ? string.Empty : " - " + nombreTercero) + "\n"
            + totalFactura + "\n"
            + resumenSubcuentas + "\n"
            + (avisoRecibosCompleto == null ? LanguageService.T("Docs.FacturaDirecta.VencimientosOk", "Vencimientos generados correctamente.") : string.Empty);
        await MostrarAvisoAsync(LanguageService.T("Docs.FacturaDirecta.AvisoTitulo", "Factura directa creada"), resumen.TrimEnd('\n'), avisoRecibosCompleto);

        // Se deja la ventana lista para otra factura, sin tocar cliente/proveedor,
        // seccion ni forma y tipo de pago.
        foreach (var tramo in _filasIva)
        {
            tramo.TipoLookup.Code = string.Empty;
            tramo.BaseBox.Text = string.Empty;
            tramo.Porcentaje = 0m;
            tramo.PorcentajeBlock.Text = string.Empty;
            tramo.CuotaBlock.Text = "0,00";
            tramo.SubcuentaLookup.Code = string.Empty;
        }
        if (_numFacturaExternoTextBox != null)
        {
            _numFacturaExternoTextBox.Text = string.Empty;
        }
        _observacionesTextBox.Text = string.Empty;
        // The customer date box is refreshed from LaDeHoy in case that value has changed since the
        // window opened.
        _fechaClienteTextBox.Text = SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
        // Recomputes quotas and totals from the cleared bases, so the cells and totals return to
        // zero.
        RecalcularTotales();
        }
        catch (Exception exception)
        {
            // Any exception from the save, the receipt generation or the dialogs lands here, and
            // the message is shown in red in the window.
            _avisoTextBlock.Foreground = Brushes.DarkRed;
            _avisoTextBlock.Text = string.Format(LanguageService.T("Docs.FacturaDirecta.ErrorCrear", "No se ha podido crear la factura: {0}"), exception.Message);
        }
        finally
        {
            // Always cleared, so a failed save does not block later attempts.
            _creandoOtraFactura = false;
        }
    }

    /// <summary>
    /// One IVA band row: its controls plus the percentages loaded for its IVA type. The displayed
    /// cells are what the totals and the save read back.
    /// </summary>
    private sealed class TramoIva
    {
        public required LookupBox TipoLookup { get; init; }
        public required TextBox BaseBox { get; init; }
        public required TextBlock PorcentajeBlock { get; init; }
        public required TextBlock CuotaBlock { get; init; }
        public required LookupBox SubcuentaLookup { get; init; }
        /// <summary>
        /// IVA percent from the Ivas table for the chosen type, or 0 when there is no type or the
        /// lookup failed.
        /// </summary>
        public decimal Porcentaje { get; set; }
        public required TextBlock RecargoPorcentajeBlock { get; init; }
        public required TextBlock RecargoCuotaBlock { get; init; }
        /// <summary>
        /// Surcharge percent for this band. It stays 0 unless the third party carries a surcharge
        /// and the IVA type defines one.
        /// </summary>
        public decimal PorcentajeRecargo { get; set; }
        /// <summary>
        /// Si no es null, el Total con IVA que el usuario ha pedido conseguir (el que
        /// se calcula desde el total con boton de totales) y que se ha fijado exacto:
        /// la proxima vez que se recalcula se usa este valor en vez de re-derivarlo de
        /// la base redondeada, para que la cuota no acabe una centesima por debajo.
        /// Se borra en cuanto la base o el tipo del tramo dejan de corresponder a ese total.
        /// </summary>
        public decimal? TotalConIvaFijado { get; set; }
    }

    /// <summary>
    /// Combo item pairing the operation-type code saved with the invoice with its translated label.
    /// ToString returns the label so the ComboBox can display it without a template.
    /// </summary>
    private sealed class OpcionTipoOperacion
    {
        public required string Codigo { get; init; }
        public required string Texto { get; init; }
        public override string ToString() => Texto;
    }
}
