/*
 * Drives a modal form that records a customs agent's purchase invoice. It splits the invoice into
 * three VAT rows and adds customs duties that carry no VAT, then saves it through the same
 * repository call used for direct invoices and generates its payment receipts. Each row holds its
 * own controls and state in a TramoIva object. Any edit to a base, a VAT type or the duties
 * re-runs RecalcularTotales, which updates every row's cuota and then the grand total. Creation
 * validates the form and builds the breakdown from the displayed texts. It then saves on a
 * background task, asks the receipts service for due dates, shows a summary dialog and clears the
 * per-invoice fields while keeping the provider, section, date and payment terms.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Cartera.Views;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Factura de Aduanas (compras, proveedor = el agente de aduanas): comparte TODO el desglose de IVA y la generación
/// de vencimientos con <see cref="FacturaDirectaWindow"/> (mismo helper <see cref="AccessDocumentoRepository.CrearFacturaDirecta"/>), pero:
/// - El agente de aduanas cobra los aranceles SIN IVA; se pasan aparte al crear la factura.
/// - Muestra el Nº DUA en el resumen final.
/// El cálculo de la base/IVA por tramo (Tipo de IVA + escribir el total con IVA y hacer "al revés") es idéntico
/// al de Factura Directa.
/// </summary>
public sealed class FacturaAduanasWindow : Window
{
    /// <summary>
    /// Shared repository instance used on the UI thread for the quick lookups: provider defaults
    /// and VAT rates; invoice creation uses a separate instance inside its background task.
    /// </summary>
    private readonly AccessDocumentoRepository _repository;

    private readonly LookupBox _terceroLookup;
    private readonly TextBox _seccionTextBox;
    private readonly CalendarDatePicker _fechaPicker;
    private readonly TextBox _numFacturaExternoTextBox;
    private readonly TextBox _numDuaTextBox;
    private readonly LookupBox _formaPagoLookup;
    private readonly LookupBox _tipoPagoLookup;
    private readonly TextBox _arancelesTextBox;
    private readonly TextBox _observacionesTextBox;
    private readonly TextBlock _avisoTextBlock;
    private readonly TextBlock _totalTextBlock;
    private readonly CheckBox _revisarVencimientosCheck;
    /// <summary>
    /// The three VAT rows in display order; index i corresponds to the on-screen label "Tramo i+1",
    /// which the creation summary reuses.
    /// </summary>
    private readonly List<TramoIva> _filasIva;

    /// <summary>
    /// Re-entry guard for CrearFacturaAsync; it is set only after every validation and the
    /// missing-number confirmation pass, and the finally block always clears it.
    /// </summary>
    private bool _creandoOtraFactura;
    /// <summary>
    /// Large figure shown in the footer; ActualizarTotalGeneral writes the same grand total here as
    /// in the detailed total line.
    /// </summary>
    private readonly TextBlock _totalGrande;

    public FacturaAduanasWindow()
    {
        _repository = new AccessDocumentoRepository();
        _filasIva = new List<TramoIva>();
        _totalGrande = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = FacturaDirectaWindow.Pincel("#1D4ED8"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Text = "0,00 €"
        };

        Title = LanguageService.T("Docs.FacturaAduanas.Titulo", "Factura de Aduanas");
        Width = 1100;
        Height = 820;
        MinWidth = 900;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        Background = FacturaDirectaWindow.Fondo;

        // Searches Proveedores by CodProveedor and shows NombreFiscal; that description later
        // becomes the provider name in the creation summary.
        _terceroLookup = new LookupBox
        {
            TableName = "Proveedores",
            KeyField = "CodProveedor",
            DescriptionField = "NombreFiscal",
            CodeWidth = 95,
            DescriptionWidth = 250,
            ForceEditable = true
        };
        // Al elegir el agente de aduanas, su subcuenta (Contrapartida) y sus condiciones habituales de pago
        // (forma/tipo de pago predeterminados) se rellenan solas.
        _terceroLookup.PropertyChanged += TerceroLookup_PropertyChanged;

        // Section starts at "0", and a blank section is also turned into "0" when the invoice is
        // created.
        _seccionTextBox = CrearTextBox(60, "0");
        // Defaults to today; if the user clears the date, creation stops with a warning.
        _fechaPicker = new CalendarDatePicker { Width = 130, SelectedDate = DateTime.Today };
        _numFacturaExternoTextBox = CrearTextBox(150, string.Empty);
        _numDuaTextBox = CrearTextBox(150, string.Empty);
        // Filled from the provider's defaults when one is chosen, and deliberately not cleared
        // after each invoice.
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

        // WrapPanel lets the header fields flow onto extra lines when the window is narrowed
        // toward its 900 px minimum.
        var cabeceraPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaAduanas.Proveedor", "Agente de aduanas :"), _terceroLookup));
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaDirecta.Seccion", "Sección :"), _seccionTextBox));
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaDirecta.Fecha", "Fecha :"), _fechaPicker));
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaDirecta.NumFacturaProveedor", "Nº Fact. Proveedor :"), _numFacturaExternoTextBox));
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaAduanas.NumDua", "Nº DUA :"), _numDuaTextBox));
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaDirecta.FormaPago", "Forma de pago :"), _formaPagoLookup));
        cabeceraPanel.Children.Add(FacturaDirectaWindow.Campo(LanguageService.T("Docs.FacturaDirecta.TipoPago", "Tipo de pago :"), _tipoPagoLookup));

        // Seven columns: row label, type, %, base, Totales button, cuota, subaccount; four rows:
        // one header plus three data rows. The button column (4) has no header label.
        var ivaGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 6,
            ColumnSpacing = 10,
            Margin = new Thickness(4)
        };
        AddLabel(ivaGrid, LanguageService.T("Docs.FacturaDirecta.ColTipoIva", "Tipo IVA"), 0, 1);
        AddLabel(ivaGrid, LanguageService.T("Docs.FacturaDirecta.ColPorcentaje", "%"), 0, 2);
        AddLabel(ivaGrid, LanguageService.T("Docs.FacturaDirecta.ColBase", "Base"), 0, 3);
        AddLabel(ivaGrid, LanguageService.T("Docs.FacturaDirecta.ColCuota", "Cuota"), 0, 5);
        AddLabel(ivaGrid, LanguageService.T("Docs.FacturaDirecta.ColSubcuenta", "Subcuenta"), 0, 6);

        // Exactly three rows are built; adding more would also need matching entries in the grid's
        // RowDefinitions.
        for (var i = 0; i < 3; i++)
        {
            var row = i + 1;
            AddLabel(ivaGrid, string.Format(LanguageService.T("Docs.FacturaDirecta.Tramo", "Tramo {0} :"), row), row, 0);

            // Choosing a code here loads that VAT rate into the row through
            // TipoIvaLookup_PropertyChanged.
            var tipoLookup = new LookupBox
            {
                TableName = "Ivas",
                KeyField = "CodIva",
                DescriptionField = "Descripcion",
                CodeWidth = 55,
                DescriptionWidth = 110,
                ForceEditable = true
            };
            var baseBox = CrearTextBox(100, string.Empty);
            // El porcentaje y la cuota se CALCULAN solos (igual que en Factura Directa).
            var porcentajeBlock = new TextBlock { Width = 45, VerticalAlignment = VerticalAlignment.Center, Text = string.Empty };
            var cuotaBlock = new TextBlock { Width = 90, VerticalAlignment = VerticalAlignment.Center, Text = "0,00" };
            // Subaccount per row; choosing a provider overwrites all three with the provider's
            // Contrapartida.
            var subcuentaLookup = new LookupBox
            {
                TableName = "SubCuentas08",
                KeyField = "CodCuenta",
                DescriptionField = "Titulo",
                CodeWidth = 85,
                DescriptionWidth = 130,
                ForceEditable = true
            };

            // One object per row so that handlers, totals and creation can reach the row's
            // controls together with its numeric rate and any fixed total.
            var tramo = new TramoIva
            {
                TipoLookup = tipoLookup,
                BaseBox = baseBox,
                PorcentajeBlock = porcentajeBlock,
                CuotaBlock = cuotaBlock,
                SubcuentaLookup = subcuentaLookup
            };

            // The lambda captures the tramo declared inside this iteration, so each row's handler
            // only updates its own row.
            tipoLookup.PropertyChanged += (_, e) => TipoIvaLookup_PropertyChanged(tramo, e);
            // Typing in any base recalculates all rows, not only this one, and then the grand
            // total.
            baseBox.TextChanged += (_, _) => RecalcularTotales();

            // Calcular base a partir de un total con IVA (mismo botón y mismo diálogo que en Factura Directa).
            var totalesBtn = new Button
            {
                Content = LanguageService.T("Docs.FacturaDirecta.BotonTotales", "Totales"),
                MinWidth = 70,
                Height = 26,
                Padding = new Thickness(8, 0),
                FontSize = 11,
                CornerRadius = new CornerRadius(6),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            totalesBtn.Classes.Add("secundario");
            ToolTip.SetTip(totalesBtn, LanguageService.T("Docs.FacturaDirecta.BotonTotalesTooltip", "Pulsa este botón, escribe el total con IVA de este tramo, y se calculará la base imponible."));
            // Opens the reverse-calculation dialog for this row only.
            totalesBtn.Click += async (_, _) => await PedirTotalConIvaYCalcularBaseAsync(tramo);

            AddControl(ivaGrid, tipoLookup, row, 1);
            AddControl(ivaGrid, porcentajeBlock, row, 2);
            AddControl(ivaGrid, baseBox, row, 3);
            AddControl(ivaGrid, totalesBtn, row, 4);
            AddControl(ivaGrid, cuotaBlock, row, 5);
            AddControl(ivaGrid, subcuentaLookup, row, 6);

            _filasIva.Add(tramo);
        }

        // Columns: duties label, duties box, and the detailed total text stretched into the
        // remaining width.
        var totalesGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), ColumnSpacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        _arancelesTextBox = CrearTextBox(100, string.Empty);
        // Because RecalcularTotales walks every row, editing the duties also consumes any pending
        // fixed total left by a Totales dialog.
        _arancelesTextBox.TextChanged += (_, _) => RecalcularTotales();
        AddLabel(totalesGrid, LanguageService.T("Docs.FacturaAduanas.Aranceles", "Aranceles (sin IVA) :"), 0, 0);
        AddControl(totalesGrid, _arancelesTextBox, 0, 1);
        ToolTip.SetTip(_arancelesTextBox, LanguageService.T("Docs.FacturaAduanas.ArancelesTooltip", "Derechos de aduana cobrados por el agente -- no llevan IVA y no forman parte de la Base imponible de ningún tramo."));
        // Its text is copied verbatim into the creation summary, so it must be up to date before
        // CrearFacturaAsync reads it.
        _totalTextBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, Foreground = FacturaDirectaWindow.Pincel("#334155"), Text = string.Empty, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right };
        Grid.SetColumn(_totalTextBlock, 2);
        totalesGrid.Children.Add(_totalTextBlock);

        // Multi-line notes; AcceptsReturn lets Enter insert a new line instead of doing anything
        // else.
        _observacionesTextBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 48 };
        _observacionesTextBox.Classes.Add("erpInput");

        // Starts from the session preference; this window only writes that preference and never
        // reads the checkbox when creating the invoice.
        _revisarVencimientosCheck = new CheckBox
        {
            Content = new TextBlock { Text = LanguageService.T("Docs.FacturaDirecta.RevisarVencimientos", "Revisar vencimientos antes de generar recibos"), TextWrapping = TextWrapping.Wrap },
            IsChecked = AppSession.RevisarVencimientosAlFacturar,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Mantiene la preferencia al cambiarla a mano (igual que en Factura Directa).
        _revisarVencimientosCheck.IsCheckedChanged += (_, _) => AppSession.RevisarVencimientosAlFacturar = _revisarVencimientosCheck.IsChecked == true;

        // Shared status line: dark red for validation and error messages, and the success message
        // via IncidenciaHelper after creation.
        _avisoTextBlock = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        // Mismo esqueleto de ventana que Facturas de Compra: cabecera con icono + insignia de "Proveedor", un lienzo
        // con cuerpo y título de tarjeta sobre cada grupo de datos, y una cinta de Totales + acciones fijada abajo.
        var raiz = new DockPanel { LastChildFill = true };

        // Window header reuses the window title as its heading.
        var cabecera = new CabeceraDeVentana
        {
            Titulo = Title,
            Subtitulo = LanguageService.T("Docs.FacturaAduanas.Subtitulo", "La factura del agente de aduanas: el IVA de la importación (DUA), su gestión y los aranceles"),
            PapelConMarcas = true
        };
        // Icons are set only when the resources exist; the as-cast leaves them null if a resource
        // is not a Geometry.
        if (this.TryFindResource("IconoFactura", out var icono)) cabecera.Icono = icono as Geometry;
        if (this.TryFindResource("IconoProveedores", out var insignia)) cabecera.Insignia = insignia as Geometry;
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        var crearBtn = new Button
        {
            Content = LanguageService.T("Docs.FacturaAduanas.CrearFactura", "Crear factura"),
            MinWidth = 150,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        crearBtn.Classes.Add("principal");
        // Async handler; a second click while one is running is absorbed by the
        // _creandoOtraFactura guard.
        crearBtn.Click += async (_, _) => await CrearFacturaAsync();

        var cerrarBtn = new Button
        {
            Content = LanguageService.T("Common.Close", "Cerrar"),
            MinWidth = 110,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        cerrarBtn.Classes.Add("secundario");
        // Closes immediately without asking, even with unsaved data in the form.
        cerrarBtn.Click += (_, _) => Close();

        // The footer is added before the scroll viewer because LastChildFill gives the remaining
        // space to the last child added.
        var footer = FacturaDirectaWindow.Pie(_totalGrande, _avisoTextBlock, cerrarBtn, crearBtn);
        DockPanel.SetDock(footer, Dock.Bottom);
        raiz.Children.Add(footer);

        var contentStack = new StackPanel { Margin = new Thickness(14, 12, 14, 10) };
        // Los tres grupos de la ventana con el mismo tratamiento: cuerpo en una tarjeta propia y título de sección
        // encima. Los de nombres terminados en ':' los sustituye la versión sin ':' (ver SinDosPuntos).
        contentStack.Children.Add(FacturaDirectaWindow.Tarjeta(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                FacturaDirectaWindow.TituloTarjeta(LanguageService.T("Docs.FacturaDirecta.TarjetaDatos", "Datos de la factura")),
                cabeceraPanel
            }
        }, new Thickness(0, 0, 0, 10)));
        contentStack.Children.Add(FacturaDirectaWindow.Tarjeta(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                FacturaDirectaWindow.TituloTarjeta(FacturaDirectaWindow.SinDosPuntos(LanguageService.T("Docs.FacturaDirecta.TotalesHeader", "Totales :"))),
                ivaGrid,
                totalesGrid
            }
        }, new Thickness(0, 0, 0, 10)));
        contentStack.Children.Add(FacturaDirectaWindow.Tarjeta(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                FacturaDirectaWindow.TituloTarjeta(FacturaDirectaWindow.SinDosPuntos(LanguageService.T("Docs.FacturaDirecta.Observaciones", "Observaciones :"))),
                _observacionesTextBox,
                _revisarVencimientosCheck
            }
        }, new Thickness(0)));

        // Last child of the DockPanel, so it fills the space between header and footer; horizontal
        // scrolling is disabled so wide content wraps instead.
        raiz.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = contentStack
        });
        // Assigning the DockPanel as Content makes it the window's whole visual tree.
        Content = raiz;

        // Renders the initial zero totals before the user types anything.
        RecalcularTotales();
    }

    /// <summary>
    /// Al elegir el agente de aduanas, rellena solo la subcuenta por defecto de cada tramo de Totales (puede cambiarse
    /// a mano después), y sus condiciones habituales de cobro (forma/tipo de pago predeterminados de este proveedor).
    /// </summary>
    private void TerceroLookup_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // LookupBox raises PropertyChanged for many properties; only a change of the code should
        // reload the provider data.
        if (e.Property != LookupBox.CodeProperty) return;
        // Clears any previous warning even when the code has just been emptied.
        _avisoTextBlock.Text = string.Empty;
        var codProveedor = _terceroLookup.Code?.Trim() ?? string.Empty;
        // An emptied provider leaves payment terms and subaccounts as they are.
        if (string.IsNullOrWhiteSpace(codProveedor)) return;

        try
        {
            // Provider defaults are read with the supplier-invoice document configuration.
            var terceroInfo = _repository.ObtenerTerceroDocumento(DocumentoConfig.FacturaProveedor, codProveedor);
            // A null result returns from the whole handler, so the subaccount step below is
            // skipped as well.
            if (terceroInfo is null) return;
            // Only non-blank defaults overwrite the payment lookups, so a provider without
            // defaults keeps what the user already picked.
            if (!string.IsNullOrWhiteSpace(terceroInfo.CodFormaPago)) _formaPagoLookup.Code = terceroInfo.CodFormaPago;
            if (!string.IsNullOrWhiteSpace(terceroInfo.CodTipoPago)) _tipoPagoLookup.Code = terceroInfo.CodTipoPago;
        }
        catch (Exception)
        {
            // Si fallara, se deja el valor que ya hubiera elegido el usuario.
        }

        try
        {
            // Reads the provider's Contrapartida column as the default subaccount.
            var subcuenta = new GenericAccessLookupRepository().ObtenerDescripcion("Proveedores", "CodProveedor", codProveedor, "Contrapartida");
            if (string.IsNullOrWhiteSpace(subcuenta)) return;
            // Copies the same subaccount into all three rows, overwriting any subaccount typed by
            // hand earlier.
            foreach (var tramo in _filasIva)
            {
                tramo.SubcuentaLookup.Code = subcuenta.Trim();
            }
        }
        catch (Exception)
        {
            // Si fallara, se deja vacío y se elige a mano.
        }
    }

    /// <summary>
    /// Loads the numeric VAT rate for one row when its type code changes, then recalculates.
    /// </summary>
    private void TipoIvaLookup_PropertyChanged(TramoIva tramo, AvaloniaPropertyChangedEventArgs e)
    {
        // Same filter as the provider handler: only code changes matter.
        if (e.Property != LookupBox.CodeProperty) return;

        var codIva = tramo.TipoLookup.Code?.Trim() ?? string.Empty;
        // A cleared type resets the rate to 0, so the next recalculation gives this row a cuota of
        // 0,00.
        if (string.IsNullOrWhiteSpace(codIva))
        {
            tramo.Porcentaje = 0m;
            tramo.PorcentajeBlock.Text = string.Empty;
            RecalcularTotales();
            return;
        }

        try
        {
            // The rate arrives as text and goes through ParseDecimal, so either decimal separator
            // is accepted.
            var ivaInfo = _repository.ObtenerIvaParaLinea(codIva);
            tramo.Porcentaje = ivaInfo is not null ? ParseDecimal(ivaInfo.Porcentaje) : 0m;
            // An unknown code shows "?" and leaves the rate at 0, which also blocks the Totales
            // dialog for this row.
            tramo.PorcentajeBlock.Text = ivaInfo is not null ? FormatoImporte(tramo.Porcentaje) + "%" : "?"; // "?" = no encontrado.
        }
        catch (Exception)
        {
            // A failing lookup is treated like an unknown code.
            tramo.Porcentaje = 0m;
            tramo.PorcentajeBlock.Text = "?";
        }

        // Runs for every outcome above, so the cuota always reflects the current rate.
        RecalcularTotales();
    }

    /// <summary>
    /// Builds the standard 26 px input with the erpInput style used across the form.
    /// </summary>
    private static TextBox CrearTextBox(double width, string text)
    {
        var box = new TextBox { Width = width, Text = text, VerticalContentAlignment = VerticalAlignment.Center };
        box.Classes.Add("erpInput");
        box.Height = 26;
        return box;
    }

    /// <summary>
    /// Places a small semibold label in the given grid cell.
    /// </summary>
    private static void AddLabel(Grid grid, string text, int row, int column)
    {
        var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = FacturaDirectaWindow.Pincel("#475569") };
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, column);
        grid.Children.Add(tb);
    }

    /// <summary>
    /// Left alignment keeps a control at its own width inside the Auto-sized grid column.
    /// </summary>
    private static void AddControl(Grid grid, Control control, int row, int column)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>Lee un importe escrito con coma o punto decimal (y, si lo lleva, separador de miles).</summary>
    private static decimal ParseDecimal(string? texto)
    {
        // Blank or null input gives 0.
        if (string.IsNullOrWhiteSpace(texto)) return 0m;
        texto = texto.Trim();
        // Example "1.234,56": the last comma (index 5) comes after the last dot (index 1), so the
        // dots are removed, giving "1234,56"; "1,234.56" loses its comma instead.
        if (texto.Contains(',') && texto.Contains('.'))
        {
            // Con los dos separadores, el último es el decimal y el otro el de miles.
            texto = texto.Replace(texto.LastIndexOf(',') > texto.LastIndexOf('.') ? "." : ",", string.Empty);
        }
        // The remaining comma becomes the decimal point: "12,5" becomes 12.5. A lone dot is also
        // read as decimal, so "1.234" becomes 1.234.
        texto = texto.Replace(',', '.');
        // Any text that still does not parse under the invariant culture becomes 0.
        return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out var valor) ? valor : 0m;
    }

    /// <summary>
    /// Two decimals with the current culture's separators, e.g. 1234.5 becomes "1.234,50" in a
    /// Spanish culture; ParseDecimal reads that form back correctly.
    /// </summary>
    private static string FormatoImporte(decimal valor) => valor.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Recomputes each row's cuota from its base text and then refreshes the grand total.
    /// </summary>
    private void RecalcularTotales()
    {
        foreach (var tramo in _filasIva)
        {
            var baseImporte = ParseDecimal(tramo.BaseBox.Text);
            decimal cuota;
            // A total fixed by the Totales dialog wins over the percentage for exactly one
            // recalculation.
            if (tramo.TotalConIvaFijado is { } totalConIva)
            {
                // Example: fixed total 100 and base 82,64 give a cuota of 17,36, keeping base plus
                // cuota equal to the typed total.
                cuota = Math.Round(totalConIva - baseImporte, 2, MidpointRounding.AwayFromZero);
                // Cleared here, so the next recalculation of any kind, including a duties edit or
                // another row's change, goes back to the percentage.
                tramo.TotalConIvaFijado = null; // El total de referencia solo vale para el recálculo justo al pulsar "Totales" sin tocar nada más.
            }
            else
            {
                // Example: base 33,33 at 10 % gives 3,333, which rounds to 3,33; with AwayFromZero
                // a half cent such as 0,005 rounds to 0,01.
                cuota = Math.Round(baseImporte * tramo.Porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
            }
            // The cuota exists only as formatted text; totals and invoice creation parse it back
            // from here.
            tramo.CuotaBlock.Text = FormatoImporte(cuota);
        }

        // Row cuotas must be written before the sum reads them.
        ActualizarTotalGeneral();
    }

    private void ActualizarTotalGeneral()
    {
        // Sums the displayed texts, so a row with a base but no type adds its base with a cuota of
        // 0.
        decimal baseTotal = 0m, cuotaTotal = 0m;
        foreach (var tramo in _filasIva)
        {
            baseTotal += ParseDecimal(tramo.BaseBox.Text);
            cuotaTotal += ParseDecimal(tramo.CuotaBlock.Text);
        }
        // Duties are added only to the grand total, never to the base or VAT sums.
        var aranceles = ParseDecimal(_arancelesTextBox.Text);
        // Desglose explícito: en una Factura de Aduanas los aranceles se suman aparte (el campo Aranceles no tiene
        // IVA) y sin ese detalle el total no cuadra a simple vista.
        _totalTextBlock.Text = string.Format(LanguageService.T("Docs.FacturaAduanas.Total", "Total: {0} (Base {1} + IVA {2} + Aranceles {3})"),
            FormatoImporte(baseTotal + cuotaTotal + aranceles), FormatoImporte(baseTotal), FormatoImporte(cuotaTotal), FormatoImporte(aranceles));
        // Example: base 100,00 + VAT 21,00 + duties 50,00 shows "171,00 €".
        _totalGrande.Text = FormatoImporte(baseTotal + cuotaTotal + aranceles) + " €";
    }

    /// <summary>
    /// Mismo diálogo e idéntica lógica que en <see cref="FacturaDirectaWindow"/>--ver el comentario allí.
    /// </summary>
    private async Task PedirTotalConIvaYCalcularBaseAsync(TramoIva tramo)
    {
        // Clears any earlier warning so only this action's messages remain.
        _avisoTextBlock.Text = string.Empty;

        // Needs a positive rate: a row with no type, an unknown type or a 0 % type cannot use this
        // dialog.
        if (tramo.Porcentaje <= 0m)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.FaltaTipoIvaParaTotales", "Elige primero el Tipo de IVA de este tramo para poder calcular la base a partir del total.");
            return;
        }

        // The dialog and its controls are built fresh on every click.
        var totalTextBox = CrearTextBox(160, string.Empty);
        var aceptarBtn = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), MinWidth = 100, Height = 34, Background = Brushes.LightGray, FontWeight = FontWeight.Bold };
        var cancelarBtn = new Button { Content = LanguageService.T("Common.Cancel", "Cancelar"), MinWidth = 100, Height = 34, Background = Brushes.LightGray };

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
                    new TextBlock
                    {
                        Text = string.Format(LanguageService.T("Docs.FacturaDirecta.TotalesDialogoMensaje", "Escribe el total CON IVA de este tramo (al {0}%) y se calculará la base imponible."), FormatoImporte(tramo.Porcentaje)),
                        TextWrapping = TextWrapping.Wrap
                    },
                    totalTextBox,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { cancelarBtn, aceptarBtn }
                    }
                }
            }
        };

        // Stays false when the user clicks Cancel or closes the dialog from its title bar.
        var aceptado = false;
        aceptarBtn.Click += (_, _) => { aceptado = true; dialog.Close(); };
        cancelarBtn.Click += (_, _) => dialog.Close();
        totalTextBox.KeyDown += (_, e) =>
        {
            // Enter in the box accepts, the same as clicking Aceptar.
            if (e.Key == Avalonia.Input.Key.Enter) { aceptado = true; dialog.Close(); }
        };
        // Focus is placed once the dialog is open, so the user can type straight away.
        dialog.Opened += (_, _) => totalTextBox.Focus();

        // Waits until the modal dialog closes before reading its result.
        await dialog.ShowDialog(this);

        if (!aceptado) return;

        // Zero, negative or unparseable input only sets a warning; the row is left unchanged.
        var total = ParseDecimal(totalTextBox.Text);
        if (total <= 0m)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.TotalesValorInvalido", "Escribe un total con IVA válido (mayor que cero).");
            return;
        }

        // Example: total 100 at 21 % gives 100 / 1,21 = 82,6446, which rounds to 82,64.
        var baseCalculada = Math.Round(total / (1m + tramo.Porcentaje / 100m), 2, MidpointRounding.AwayFromZero);
        // Set before the base text changes, so any recalculation triggered by that change uses
        // total minus base rather than the percentage.
        tramo.TotalConIvaFijado = total;
        tramo.BaseBox.Text = FormatoImporte(baseCalculada);
        // La cuota del tramo siempre es la diferencia exacta entre el total y la base redondeada--así no queda ningún
        // céntimo suelto ni por encima ni por debajo de lo escrito.
        var cuotaCalculada = Math.Round(total - baseCalculada, 2, MidpointRounding.AwayFromZero);
        // Continuing the example: 100 − 82,64 = 17,36, so the row shows exactly the typed total.
        tramo.CuotaBlock.Text = FormatoImporte(cuotaCalculada);
        // Only the grand total is refreshed here; the rows are not recalculated again.
        ActualizarTotalGeneral();
    }

    /// <summary>
    /// Generic modal message; an optional incidence text is added below it in the incidence color.
    /// </summary>
    private async Task MostrarAvisoAsync(string titulo, string mensaje, string? avisoIncidencia = null)
    {
        var okButton = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), MinWidth = 100, Height = 34, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap }
            }
        };
        if (!string.IsNullOrWhiteSpace(avisoIncidencia))
        {
            content.Children.Add(new TextBlock
            {
                Text = avisoIncidencia,
                TextWrapping = TextWrapping.Wrap,
                Foreground = SolvaDor.Shared.Services.IncidenciaHelper.Color,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 12, 0, 0)
            });
        }
        // The OK button goes last, below the message and any incidence text.
        content.Children.Add(okButton);
        var dialog = new Window
        {
            Title = titulo,
            Width = 440,
            Height = 220,
            MinWidth = 360,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new ScrollViewer { Content = content }
        };
        okButton.Click += (_, _) => dialog.Close();
        // Awaited so the caller continues only after the user closes the message.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Mismo "Falta el Nº Fact. Proveedor" que en <see cref="FacturaDirectaWindow"/>--ventana propia (no un
    /// MessageBox) con texto traducido.
    /// </summary>
    private async Task<bool> ConfirmarSinNumeroFacturaProveedorAsync()
    {
        var continuarBtn = new Button
        {
            Content = LanguageService.T("Docs.FacturaDirecta.ContinuarSinNumero", "Sí, continuar sin número"),
            MinWidth = 170,
            Height = 34,
            Background = Brushes.LightGray
        };
        var volverBtn = new Button
        {
            Content = LanguageService.T("Docs.FacturaDirecta.VolverARellenar", "Volver a rellenarlo"),
            MinWidth = 150,
            Height = 34,
            Background = Brushes.LightGray,
            FontWeight = FontWeight.Bold
        };

        var dialog = new Window
        {
            Title = LanguageService.T("Docs.FacturaDirecta.FaltaNumFacturaTitulo", "Falta el Nº de factura del proveedor"),
            Width = 440,
            Height = 220,
            MinWidth = 380,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(18),
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock { Text = LanguageService.T("Docs.FacturaDirecta.FaltaNumFacturaMensaje", "No has indicado el \"Nº Fact. Proveedor\". ¿Seguro que quieres crear la factura así, por si se te ha olvidado ponerlo?"), TextWrapping = TextWrapping.Wrap },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children = { volverBtn, continuarBtn }
                        }
                    }
                }
            }
        };

        // Close with a value becomes the ShowDialog<bool> result.
        continuarBtn.Click += (_, _) => dialog.Close(true);
        volverBtn.Click += (_, _) => dialog.Close(false);

        // Closing the dialog any other way gives the default false, which the caller treats as
        // going back.
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task<List<ReciboDocumento>> MostrarRevisionVencimientosAsync(string numFactura, List<ReciboDocumento> recibos)
    {
        // Opens the manual due-dates window with the proposed receipts.
        var ventana = new VencimientosManualesWindow(numFactura, recibos);
        // The window's bool result is ignored.
        await ventana.ShowDialog<bool>(this);
        // Returns whatever receipts the window holds when it closes; the receipts service receives
        // these.
        return ventana.RecibosResultado;
    }

    /// <summary>
    /// Validates the form, builds the VAT breakdown, saves the invoice in the background, generates
    /// receipts, shows a summary and clears the form for the next invoice.
    /// </summary>
    private async Task CrearFacturaAsync()
    {
        // Si ya se está creando una factura, una segunda pulsación no hace nada.
        if (_creandoOtraFactura) return;

        // Resets the colour, since a previous success leaves the status line green.
        _avisoTextBlock.Foreground = Brushes.DarkRed;
        _avisoTextBlock.Text = string.Empty;

        // The provider is required; the other lookups may be blank.
        var codProveedor = _terceroLookup.Code?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(codProveedor))
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaAduanas.IndicaProveedor", "Indica el agente de aduanas.");
            return;
        }
        // A blank section becomes "0", matching the field's default.
        var seccion = string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text!.Trim();
        // A cleared date picker stops creation here.
        if (_fechaPicker.SelectedDate is not { } fechaCalendario)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.IndicaFecha", "Indica la fecha de la factura.");
            return;
        }
        var fechaFactura = fechaCalendario;

        // desglose goes to the repository; subcuentasPorTramo is used only for the summary text.
        var desglose = new List<AccessDocumentoRepository.FacturaDirectaDesglose>();
        var subcuentasPorTramo = new List<(int Numero, string Subcuenta)>();
        // Captured now because the summary is built after the save.
        var nombreProveedor = _terceroLookup.Description?.Trim() ?? string.Empty;
        for (var i = 0; i < _filasIva.Count; i++)
        {
            var tramo = _filasIva[i];
            var baseImporte = ParseDecimal(tramo.BaseBox.Text);
            // A base of 0, whether blank or unparseable, skips the row; a row with a base but no
            // type is still sent with rate 0 and an empty code.
            if (baseImporte == 0m) continue; // Tramo sin usar--no genera línea.
            // The cuota is taken from the displayed text, so a cuota fixed through the Totales
            // dialog goes through exactly as shown.
            var cuotaTexto = ParseDecimal(tramo.CuotaBlock.Text);
            var subcuenta = tramo.SubcuentaLookup.Code?.Trim() ?? string.Empty;
            desglose.Add(new AccessDocumentoRepository.FacturaDirectaDesglose
            {
                TipoIva = tramo.Porcentaje,
                Base = baseImporte,
                Cuota = cuotaTexto,
                CodIva = tramo.TipoLookup.Code?.Trim() ?? string.Empty,
                SubcuentaManual = subcuenta
            });
            if (!string.IsNullOrWhiteSpace(subcuenta))
            {
                // Stored as a 1-based number so the summary matches the on-screen "Tramo N"
                // labels.
                subcuentasPorTramo.Add((i + 1, subcuenta));
            }
        }
        // Every row skipped means there is nothing to invoice.
        if (desglose.Count == 0)
        {
            _avisoTextBlock.Text = LanguageService.T("Docs.FacturaDirecta.FaltaTramo", "Rellena al menos un tramo de IVA en Totales (con su Tipo y su Base).");
            return;
        }

        // Blank duties give 0.
        var aranceles = ParseDecimal(_arancelesTextBox.Text);
        var numDua = _numDuaTextBox.Text?.Trim() ?? string.Empty;
        var numFacturaExterno = _numFacturaExternoTextBox.Text?.Trim() ?? string.Empty;
        var codFormaPago = _formaPagoLookup.Code?.Trim() ?? string.Empty;
        var codTipoPago = _tipoPagoLookup.Code?.Trim() ?? string.Empty;
        var observaciones = _observacionesTextBox.Text?.Trim() ?? string.Empty;
        // Captured before the save, because the form is cleared afterwards.
        var totalTexto = _totalTextBlock.Text ?? string.Empty;

        // Asked only when the external number is blank and after every other check; choosing to go
        // back focuses the field and saves nothing.
        if (string.IsNullOrWhiteSpace(numFacturaExterno) && !await ConfirmarSinNumeroFacturaProveedorAsync())
        {
            _numFacturaExternoTextBox.Focus();
            return;
        }

        // Set only now, so that validation failures and going back never leave the guard on.
        _creandoOtraFactura = true;

        try
        {
            // Separate instance for the background task, apart from the _repository used on the UI
            // thread.
            var repository = new AccessDocumentoRepository();
            // The save runs on the thread pool; duties and DUA are passed by name. The call
            // returns the new document number and an optional incidence warning.
            var (numDocumento, avisoIncidencia) = await Task.Run(() => repository.CrearFacturaDirecta(
                true,
                codProveedor,
                seccion,
                fechaFactura,
                desglose,
                numFacturaExterno,
                codFormaPago,
                codTipoPago,
                observaciones,
                "N",
                aranceles: aranceles,
                numDua: numDua));

            // Invariant formatting keeps the number free of group separators for the receipts
            // service.
            var numFactura = numDocumento.ToString(CultureInfo.InvariantCulture);

            // The callback lets the service open the review window; the service decides when to
            // call it.
            var vencService = new GeneracionRecibosAlFacturarService
            {
                RevisorVencimientosAsync = (numFactura, recibos) => MostrarRevisionVencimientosAsync(numFactura, recibos)
            };
            // Returns a warning text, or null when the receipts were generated without issues.
            var avisoVencimientos = await vencService.GenerarRecibosFacturaProveedorAsync(codProveedor, seccion, numFactura);

            // Example: with both warnings present they are joined with a space; with one, that one
            // alone; with none, null.
            var avisoCombinado = avisoIncidencia is null
                ? avisoVencimientos
                : avisoVencimientos is null ? avisoIncidencia : $"{avisoIncidencia} {avisoVencimientos}";

            var mensaje = string.Format(LanguageService.T("Docs.FacturaDirecta.FacturaCreada", "Factura {0} creada correctamente."), numDocumento);
            // Shows the success message in dark green together with any combined warning.
            IncidenciaHelper.AplicarEnTextBlock(_avisoTextBlock, mensaje, Brushes.DarkGreen, avisoCombinado);

            // Resumen final con el Nº de documento recién creado, el proveedor, el DUA, el total y las subcuentas
            // indicadas en cada tramo--igual que en Factura Directa.
            var resumenSubcuentas = subcuentasPorTramo.Count == 0
                ? string.Empty
                : string.Join("\n", subcuentasPorTramo.Select(s => string.Format(LanguageService.T("Docs.FacturaDirecta.ResumenSubcuentaTramo", "Subcuenta tramo {0}: {1}"), s.Numero, s.Subcuenta))) + "\n";
            // Lines: success message, blank line, provider with its name if known, DUA only if
            // typed, total text, row subaccounts, and the success line for due dates only when
            // there is no warning.
            var aviso = mensaje + "\n\n" +
                        LanguageService.T("Docs.FacturaDirecta.ResumenProveedor", "Proveedor") + ": " + codProveedor + (string.IsNullOrWhiteSpace(nombreProveedor) ? string.Empty : " - " + nombreProveedor) + "\n" +
                        (string.IsNullOrWhiteSpace(numDua) ? string.Empty : LanguageService.T("Docs.FacturaAduanas.NumDua", "Nº DUA :") + " " + numDua + "\n") +
                        totalTexto + "\n" +
                        resumenSubcuentas + "\n" +
                        (avisoCombinado is null ? LanguageService.T("Docs.FacturaDirecta.VencimientosOk", "Vencimientos generados correctamente.") : string.Empty);
            // Trailing line breaks are trimmed; the form is cleared only after the user closes
            // this dialog.
            await MostrarAvisoAsync(LanguageService.T("Docs.FacturaAduanas.AvisoTitulo", "Factura de Aduanas creada"), aviso.TrimEnd('\n'), avisoCombinado);

            // Misma regla que en Factura Directa--todo vuelve a limpiarse para la siguiente factura.
            foreach (var tramo in _filasIva)
            {
                // Emptying the code raises the row's type-change handler when the value changes;
                // the lines below reset the row explicitly in any case.
                tramo.TipoLookup.Code = string.Empty;
                tramo.BaseBox.Text = string.Empty;
                tramo.Porcentaje = 0m;
                tramo.PorcentajeBlock.Text = string.Empty;
                // Same literal the row starts with in the constructor.
                tramo.CuotaBlock.Text = "0,00";
                tramo.SubcuentaLookup.Code = string.Empty;
            }
            // Provider, section, date and payment terms are kept for the next invoice from the
            // same agent.
            _arancelesTextBox.Text = string.Empty;
            _numDuaTextBox.Text = string.Empty;
            _numFacturaExternoTextBox.Text = string.Empty;
            _observacionesTextBox.Text = string.Empty;
            // Refreshes the total line and the footer to zero.
            RecalcularTotales();
        }
        catch (Exception ex)
        {
            // Any exception from the save, receipt generation or the summary lands here; the form
            // keeps its values and the message shows the exception text.
            _avisoTextBlock.Foreground = Brushes.DarkRed;
            _avisoTextBlock.Text = string.Format(LanguageService.T("Docs.FacturaDirecta.ErrorCrear", "No se ha podido crear la factura: {0}"), ex.Message);
        }
        finally
        {
            // Always releases the guard, whether creation succeeded or failed.
            _creandoOtraFactura = false;
        }
    }

    /// <summary>
    /// Per-row state: the row's controls plus the numeric rate and the optional fixed total used by
    /// RecalcularTotales.
    /// </summary>
    private sealed class TramoIva
    {
        /// <summary>
        /// The controls are required and init-only, so a row always has all of them and they are
        /// never replaced.
        /// </summary>
        public required LookupBox TipoLookup { get; init; }
        public required TextBox BaseBox { get; init; }
        /// <summary>Porcentaje de IVA--solo lectura, se rellena solo al elegir el "Tipo IVA".</summary>
        public required TextBlock PorcentajeBlock { get; init; }
        /// <summary>Cuota de IVA--calculada sola (Base × porcentaje, o al revés desde el diálogo "Totales"), no se teclea.</summary>
        public required TextBlock CuotaBlock { get; init; }
        public required LookupBox SubcuentaLookup { get; init; }
        /// <summary>
        /// Numeric rate used in the calculations; it is 0 when no type is chosen, the type is
        /// unknown or the lookup fails.
        /// </summary>
        public decimal Porcentaje { get; set; }
        /// <summary>
        /// Si el usuario ha calculado la base pulsando "Totales" con un importe total concreto, ese total queda como
        /// referencia para fijar la cuota (en lugar de volverla a calcular para evitar céntimos sueltos) en el
        /// siguiente recálculo.
        /// </summary>
        public decimal? TotalConIvaFijado { get; set; }
    }
}
