/*
 * Window for viewing and editing the single set of default values. The repository returns one
 * model, the window copies it into controls spread over four tabs, and it writes the controls back
 * into the model before saving. Most fields are wired by hand. The Configuraciones and Opciones
 * checkboxes and the extra text rows are registered by property name in _checks and _textos, and
 * are moved to and from the model by reflection or by name lookup. Controls start read-only;
 * Editar turns editing on. Aceptar saves, reloads the runtime context and pushes language, toolbar
 * color and bar options to open windows through methods found by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Models;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.ValoresPorDefecto.Views;

public sealed partial class ValoresPorDefectoWindow : Window
{
    /// <summary>
    /// Used for every load (Obtener) and for the save in Aceptar; each result of Obtener replaces
    /// _current.
    /// </summary>
    private readonly AccessValoresPorDefectoRepository _repository = new();
    /// <summary>
    /// The model read in the constructor; the form works on a clone of it, so edits never go into
    /// this instance.
    /// </summary>
    private readonly SolvaDor.Modules.Tablas.ValoresPorDefecto.Models.ValoresPorDefecto _original;
    /// <summary>
    /// The model the controls are loaded from and read into. Editar replaces it with a clone, and
    /// Refrescar and Cancelar replace it with a new read from the repository.
    /// </summary>
    private SolvaDor.Modules.Tablas.ValoresPorDefecto.Models.ValoresPorDefecto _current;
    /// <summary>
    /// Shared toolbar; its buttons are wired in the constructor, and SetEditing keeps it enabled in
    /// both modes.
    /// </summary>
    private readonly RegistroBar _toolbar;
    /// <summary>
    /// Single status line docked under the tabs; Status sets its text and switches its color
    /// between gray and the error color.
    /// </summary>
    private readonly TextBlock _status = new();
    /// <summary>
    /// True from Editar (or from a color action) until a successful Aceptar or a Cancelar.
    /// Refrescar does nothing while it is set, and the color actions set it before changing the
    /// color.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// Assigned by the Crear* builders called from the constructor; the null! initializers rely on
    /// those builders running before CargarEnPantalla and SetEditing touch these fields.
    /// </summary>
    private TextBox _seccion = null!, _codAlmacen = null!, _codEjercicio = null!, _codPais = null!, _tipoIva = null!,
                    _codFormaPago = null!, _codTipoPago = null!, _codAgencia = null!;
    private CheckBox _usarIRPF = null!, _buscaAvanzada = null!, _barraOrdenar = null!;
    private ComboBox _salida = null!;
    private DatePicker _fecha = null!;
    /// <summary>
    /// _moneda holds EstadoArticulos, shown under the label for the state of new lines.
    /// </summary>
    private TextBox _tamLetra = null!, _fuenteLetra = null!, _moneda = null!;
    private TextBox _tipoArticuloDefecto = null!;
    private CheckBox _articulosSonServicios = null!;
    private ComboBox _idioma = null!;
    private ComboBox _modoTotalConIva = null!;
    private TextBox _colorBarra = null!;
    private Border _colorPreview = null!;
    /// <summary>
    /// These three buttons are turned back on at the end of SetEditing, so they stay clickable
    /// outside edit mode.
    /// </summary>
    private Button _btnElegirColor = null!, _btnColorPredeterminado = null!, _btnWelbevioProbar = null!;
    private TextBox _welbevioUrl = null!, _welbevioClave = null!, _welbevioTiempo = null!;
    private TextBlock _welbevioProbado = null!;
    /// <summary>
    /// One checkbox per model property name, filled by AddBool. CargarEnPantalla and LeerPantalla
    /// look each key up on the model by reflection, so a key must match a public property name.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _checks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One text box per model property name, filled by AddTextRow and copied through
    /// SetTextControlByTag and GetTextControlByTag.
    /// </summary>
    private readonly Dictionary<string, TextBox> _textos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Order matters: the language combo is built from this array, so a SelectedIndex is also an
    /// index into Idiomas, and index 0 is what an unknown culture loads as.
    /// </summary>
    private static readonly IdiomaItem[] Idiomas =
    [
        new("es-ES", "Español"),
        new("ca-ES", "Català"),
        new("en-US", "English"),
        new("fr-FR", "Français"),
        new("gl-ES", "Galego"),
        new("oc-ES", "Aranés")
    ];
    /// <summary>
    /// Value is the number stored in the model's Salida. As with Idiomas, the combo's SelectedIndex
    /// indexes this array, and an unknown stored value loads as index 0.
    /// </summary>
    private static readonly SalidaItem[] Salidas =
    [
        new(0, "ValoresDefecto.Output.UserChoice", "Elección usuario"),
        new(1, "ValoresDefecto.Output.Printer", "Impresora"),
        new(2, "ValoresDefecto.Output.Screen", "Pantalla")
    ];
    /// <summary>
    /// Value is the one-letter code stored in ModoTotalConIvaFacturaDirecta. Loading an unknown
    /// code selects index 0, "P"; LeerPantalla stores "E" only when nothing is selected.
    /// </summary>
    private static readonly ModoTotalConIvaItem[] ModosTotalConIva =
    [
        new("P", "ValoresDefecto.Option.ModoTotalConIva.Preguntar", "Preguntar siempre"),
        new("A", "ValoresDefecto.Option.ModoTotalConIva.Aproximado", "Usar siempre el importe aproximado (Base × Tipo IVA)"),
        new("E", "ValoresDefecto.Option.ModoTotalConIva.Exacto", "Ajustar siempre para que cuadre exacto con el Total")
    ];

    /// <summary>
    /// Builds the whole UI, then loads the values. The order is required: the Crear* calls create
    /// the controls that CargarEnPantalla fills, and SetEditing(false) walks Content, so it must
    /// come after Content is set.
    /// </summary>
    public ValoresPorDefectoWindow()
    {
        Title = T("ValoresDefecto.Title", "Valores por defecto");
        Width = 980;
        Height = 700;
        MinWidth = 820;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F3F4F6"));

        // Read once here; _current is a clone, so edits made in the form stay off _original.
        _original = _repository.Obtener();
        _current = _original.Clone();

        var root = new DockPanel { LastChildFill = true };

        _toolbar = new RegistroBar();
        _toolbar.PrepararUsoDirecto();
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);

        // Nuevo and Editar both enter edit mode on the same single record, and Eliminar is reused
        // to reset the toolbar color.
        _toolbar.NuevoButton.Click += (_, _) => Editar();
        _toolbar.EditarButton.Click += (_, _) => Editar();
        _toolbar.RefrescarButton.Click += (_, _) => Refrescar();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        _toolbar.EliminarButton.Click += (_, _) => ColorPredeterminado();
        // Printing, search and record navigation have no use on this single record, so those
        // buttons start disabled.
        _toolbar.ImprimirButton.IsEnabled = false;
        _toolbar.BuscarButton.IsEnabled = false;
        _toolbar.PrimeroButton.IsEnabled = false;
        _toolbar.AnteriorButton.IsEnabled = false;
        _toolbar.SiguienteButton.IsEnabled = false;
        _toolbar.UltimoButton.IsEnabled = false;

        var content = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };
        // The status line is added first with Dock.Bottom, so the tab control added after it fills
        // the remaining space through LastChildFill.
        DockPanel.SetDock(_status, Dock.Bottom);
        content.Children.Add(_status);

        var tabs = new TabControl();
        // Each tab builder assigns the fields it creates; each page sits in a ScrollViewer so a
        // long page can scroll at the minimum window size.
        tabs.Items.Add(new TabItem { Header = T("ValoresDefecto.Tab.Generales", "Generales"), Content = new ScrollViewer { Content = CrearGenerales() } });
        tabs.Items.Add(new TabItem { Header = T("ValoresDefecto.Tab.Configuraciones", "Configuraciones"), Content = new ScrollViewer { Content = CrearConfiguraciones() } });
        tabs.Items.Add(new TabItem { Header = T("ValoresDefecto.Tab.Opciones", "Opciones"), Content = new ScrollViewer { Content = CrearOpciones() } });
        tabs.Items.Add(new TabItem { Header = T("Valores.Welbevio.Pestana", "WELBEVIO"), Content = new ScrollViewer { Content = CrearWelbevio() } });
        content.Children.Add(tabs);
        root.Children.Add(content);

        Content = root;
        CargarEnPantalla();
        // Start read-only; the message is set after loading, so it is the first status the user
        // sees.
        SetEditing(false);
        Status(T("ValoresDefecto.Status.Loaded", "Valores cargados."));
    }

    /// <summary>
    /// Builds the Generales tab: a two-column grid with default codes and flags on the left and
    /// environment settings on the right.
    /// </summary>
    private Control CrearGenerales()
    {
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(4) };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };

        var left = FormPanel();
        // Each row pairs a localized label with a fixed-width box; the width only sizes the box
        // and sets no length limit.
        _seccion = TextBoxWidth(80); AddRow(left, "ValoresDefecto.Field.Seccion", "Sección", _seccion);
        _codAlmacen = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.CodAlmacen", "Cod. Almacén", _codAlmacen);
        _codEjercicio = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.CodEjercicio", "Cod. Ejercicio", _codEjercicio);
        _codPais = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.Pais", "País", _codPais);
        _tipoIva = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.Iva", "IVA", _tipoIva);
        _codFormaPago = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.FormaPago", "Forma pago", _codFormaPago);
        _codTipoPago = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.TipoPago", "Tipo pago", _codTipoPago);
        _codAgencia = TextBoxWidth(160); AddRow(left, "ValoresDefecto.Field.Agencia", "Agencia transporte", _codAgencia);
        _usarIRPF = Check("ValoresDefecto.Field.UsarIRPF", "Usar I.R.P.F."); left.Children.Add(_usarIRPF);
        _buscaAvanzada = Check("ValoresDefecto.Field.BusquedaAvanzada", "Búsqueda avanzada"); left.Children.Add(_buscaAvanzada);
        _barraOrdenar = Check("ValoresDefecto.Field.BarraOrdenCodigoNombre", "Barra Orden Código/Nombre"); left.Children.Add(_barraOrdenar);
        // The fifth argument is help text; AddRow attaches it as a tooltip to both the label and
        // the box.
        _tipoArticuloDefecto = TextBoxWidth(120); AddRow(left, "ValoresDefecto.Field.TipoArticulo", "Tipo de artículo por defecto", _tipoArticuloDefecto, T("ValoresDefecto.Tip.TipoArticulo", "El CÓDIGO del tipo de artículo (Tablas → Artículos → Tipo Artículo), no su descripción.\nEs el que se le pone a un artículo nuevo; se puede cambiar en cada ficha."));
        _articulosSonServicios = Check("ValoresDefecto.Field.ArticulosSonServicios", "Los artículos son servicios (si su tipo no dice otra cosa)");
        _preguntarAntesDeFacturar = Check("ValoresDefecto.Field.PreguntarAntesDeFacturar", "Enseñar lo que se va a registrar antes de facturar un albarán");
        ToolTip.SetTip(_preguntarAntesDeFacturar, T("ValoresDefecto.Tip.PreguntarAntesDeFacturar",
            "Al pulsar Facturar en un albarán, antes de crear nada sale el resumen de lo que se le va a\n" +
            "contar a la AEAT (tipo de factura, clave de operación, descripción, desglose con sus causas,\n" +
            "totales y los reparos que le pondría), con Facturar o Cancelar.\n" +
            "\n" +
            "De fábrica está APAGADA, y no por descuido: un aviso que sale siempre acaba pulsándose sin\n" +
            "leerlo. Con ella apagada el resumen sigue estando a un clic, en el botón «Ver lo que se va a\n" +
            "registrar» del propio albarán. Enciéndela si prefieres que te pare cada vez.\n" +
            "\n" +
            "En «Facturar albaranes» (el que hace muchas de golpe) no sale factura por factura: ahí solo\n" +
            "se pide confirmación antes de empezar, porque cincuenta avisos seguidos no los lee nadie."));
        ToolTip.SetTip(_articulosSonServicios, T("ValoresDefecto.Tip.ArticulosSonServicios",
            "SOLO afecta a VERI*FACTU, y solo en las facturas a clientes EXTRANJEROS marcados como\n" +
            "Comunitario o Extracomunitario.\n" +
            "\n" +
            "En esas facturas, lo que vendes decide cómo va a la AEAT: la mercancía sale como entrega\n" +
            "exenta (E5 o E2) y los servicios como no sujetos por reglas de localización (N2), porque\n" +
            "el IVA se paga en el país del cliente.\n" +
            "\n" +
            "Cada artículo lo hereda de su TIPO (Tablas → Artículos → Tipo Artículo, campo Clase\n" +
            "fiscal). Esta casilla solo decide qué es un artículo cuyo tipo no dice nada:\n" +
            "desmarcada = bienes (lo normal), marcada = servicios.\n" +
            "\n" +
            "No afecta a precios, ni a stock, ni a contabilidad, ni al PDF de la factura, ni a\n" +
            "ninguna factura de un cliente español."));
        // Both checkboxes are wrapped in a Border that gets the same tooltip, read back from the
        // checkbox, so one localized text serves both.
        var servBorde = new Border { Child = _articulosSonServicios };
        ToolTip.SetTip(servBorde, ToolTip.GetTip(_articulosSonServicios));
        left.Children.Add(servBorde);
        var borde = new Border { Child = _preguntarAntesDeFacturar };
        ToolTip.SetTip(borde, ToolTip.GetTip(_preguntarAntesDeFacturar));
        left.Children.Add(borde);

        var leftGroup = Group("ValoresDefecto.Group.Valores", "Valores por defecto", left);
        Grid.SetColumn(leftGroup, 0);
        grid.Children.Add(leftGroup);

        var right = FormPanel();
        // Items follow Salidas in array order; the list of display strings is built once here, in
        // the language active at that moment.
        _salida = new ComboBox { Width = 220, ItemsSource = Salidas.Select(x => x.Display).ToList() };
        AddRow(right, "ValoresDefecto.Field.Salida", "Salida por defecto", _salida);
        // The date shown is the session's working date, AppSession.FechaTrabajo, not a value from
        // the model; see CargarEnPantalla.
        _fecha = new DatePicker { Width = 200, FontSize = 13 };
        AddRow(right, "ValoresDefecto.Field.FechaTrabajo", "Fecha de trabajo", _fecha);
        _tamLetra = TextBoxWidth(90); AddRow(right, "ValoresDefecto.Field.TamanoLetra", "Tamaño letra", _tamLetra);
        _fuenteLetra = TextBoxWidth(180); AddRow(right, "ValoresDefecto.Field.FuenteLetra", "Fuente letra", _fuenteLetra);
        _moneda = TextBoxWidth(100); AddRow(right, "ValoresDefecto.Field.EstadoLineasNuevas", "Estado de las líneas nuevas", _moneda);
        // Same pattern as Salidas: the combo index is the index into Idiomas.
        _idioma = new ComboBox { Width = 220, ItemsSource = Idiomas.Select(x => x.Display).ToList() };
        AddRow(right, "ValoresDefecto.Field.Idioma", "Idioma", _idioma);
        // El aviso de que el aranés está sin revisar: en TODO formulario que deje
        // escogerlo, no en uno solo. Se señala al escogerlo, no se prohíbe.
        _avisoAranes = new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T(
                "ValoresDefecto.Aviso.Aranes",
                "El aranés está traducido entero, pero todavía no lo ha revisado ningún hablante. Si ves algo mal escrito, dilo."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            Margin = new Thickness(0, 0, 0, 6),
            Foreground = new SolidColorBrush(Color.Parse("#B45309")),
            IsVisible = false
        };
        right.Children.Add(_avisoAranes);
        // Recomputed on every selection change, so the warning follows the combo before anything
        // is saved.
        _idioma.SelectionChanged += (_, _) => ActualizarAvisoAranes();

        // Color de la barra: en una misma línea, un cuadro de texto a la
        // izquierda y un pequeño cuadrado a la derecha mostrando el color
        // actual. Pinchar en el cuadro de texto, y también el botón
        // «Elegir», abre el diálogo para coger el color con el ratón.
        // El botón «Color predeterminado» lo deja en el valor original.
        var colorStack = new StackPanel { Spacing = 6 };
        var colorLinea = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        _colorBarra = TextBoxWidth(150);
        // A press in the box opens the picker through ColorBarra_PointerPressed; losing focus
        // reads the box text into the preview square.
        _colorBarra.PointerPressed += ColorBarra_PointerPressed;
        _colorBarra.LostFocus += (_, _) => ActualizarPreviewColor();
        // The preview square; ActualizarPreviewColor paints it, or makes it transparent when the
        // text is not a color Avalonia can parse.
        _colorPreview = new Border { Width = 38, Height = 24, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        colorLinea.Children.Add(_colorBarra);
        colorLinea.Children.Add(_colorPreview);
        var colorBotones = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        _btnElegirColor = new Button { Content = T("ValoresDefecto.Button.ChooseColor", "Elegir"), MinWidth = 70 };
        // Async handler, so the modal picker is awaited without blocking the UI thread.
        _btnElegirColor.Click += async (_, _) => await ElegirColorAsync();
        _btnColorPredeterminado = new Button { Content = T("ValoresDefecto.Button.DefaultColor", "Color predeterminado"), MinWidth = 140 };
        _btnColorPredeterminado.Click += (_, _) => ColorPredeterminado();
        colorBotones.Children.Add(_btnElegirColor);
        colorBotones.Children.Add(_btnColorPredeterminado);
        colorStack.Children.Add(colorLinea);
        colorStack.Children.Add(colorBotones);
        AddRow(right, "ValoresDefecto.Field.ColorBarra", "Color barra", colorStack);

        var rightGroup = Group("ValoresDefecto.Group.Entorno", "Entorno", right);
        Grid.SetColumn(rightGroup, 1);
        grid.Children.Add(rightGroup);

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Builds the WELBEVIO tab: address, key and timeout boxes, plus a Probar button whose result
    /// appears beside it.
    /// </summary>
    private Control CrearWelbevio()
    {
        var panel = FormPanel();
        panel.Children.Add(new TextBlock
        {
            Text = T("Valores.Welbevio.Ayuda", "WELBEVIO contesta preguntas de análisis («ventas por familia de 2019») que el asistente de siempre no entiende. Es un servicio aparte: aquí solo se le dice dónde está. Con la dirección vacía, WELBEVIO está apagada y Preguntar funciona como siempre. De momento solo con empresas en PostgreSQL."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 640,
            Opacity = 0.8
        });

        _welbevioUrl = TextBoxWidth(320);
        // The placeholder only shows an example. An empty address is what ReglasWelbevio treats as "WELBEVIO
        // not configured".
        _welbevioUrl.PlaceholderText = "http://localhost:11500";
        AddRow(panel, "Valores.Welbevio.Url", "Dirección", _welbevioUrl,
            T("Valores.Welbevio.Url.Ayuda", "La dirección del servicio WELBEVIO. En este ordenador: http://localhost:11500.\nEn otro: http://<su IP>:11500. Vacía = WELBEVIO apagada."));

        _welbevioClave = TextBoxWidth(320);
        // The key is masked on screen; CargarEnPantalla fills it with the unprotected value, so
        // the box holds readable text behind the mask.
        _welbevioClave.PasswordChar = '•';
        AddRow(panel, "Valores.Welbevio.Clave", "Clave", _welbevioClave,
            T("Valores.Welbevio.Clave.Ayuda", "Solo si el servicio está en otro ordenador: la misma que tiene en su configuración.\nSe guarda cifrada."));

        _welbevioTiempo = TextBoxWidth(90);
        // Shows 90 as a hint when the box is empty; CargarEnPantalla leaves the box empty for a
        // stored value of zero or less.
        _welbevioTiempo.PlaceholderText = 90.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AddRow(panel, "Valores.Welbevio.Tiempo", "Tiempo máximo (s)", _welbevioTiempo,
            T("Valores.Welbevio.Tiempo.Ayuda", "Segundos que se espera a WELBEVIO antes de rendirse. Vacío = 90.\nUna pregunta tarda entre 15 y 25 segundos."));

        _btnWelbevioProbar = new Button { Content = T("Valores.Welbevio.Probar", "Probar"), MinWidth = 90 };
        _btnWelbevioProbar.Click += async (_, _) => await ProbarWelbevioAsync();
        _welbevioProbado = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

        var fila = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        fila.Children.Add(_btnWelbevioProbar);
        fila.Children.Add(_welbevioProbado);
        panel.Children.Add(fila);

        return Group("Valores.Welbevio.Grupo", "WELBEVIO, el análisis de los datos", panel);
    }

    /// <summary>«Probar»: pide a WELBEVIO su estado con la dirección y la clave de AQUÍ
    /// (lo que se ha escrito, sin tener que guardar), y dice si contesta y si la
    /// empresa de esta sesión está en lo que devuelve.</summary>
    private async Task ProbarWelbevioAsync()
    {
        // Uses the typed text, trimmed, not the saved value, so a change can be tested before
        // Aceptar.
        var url = (_welbevioUrl.Text ?? string.Empty).Trim();
        // No request is made when ReglasWelbevio does not consider the address configured. The user is
        // asked to type one instead.
        if (!ReglasWelbevio.EstaConfigurada(url))
        {
            _welbevioProbado.Text = T("Valores.Welbevio.SinDireccion", "Escribe la dirección del servicio, por ejemplo http://localhost:11500.");
            _welbevioProbado.Foreground = Brushes.Firebrick;
            return;
        }

        // The button is off while the request runs so tests cannot overlap; the finally block
        // turns it back on even if the call throws.
        _btnWelbevioProbar.IsEnabled = false;
        _welbevioProbado.Text = "...";
        _welbevioProbado.Foreground = Brushes.DimGray;
        try
        {
            // The timeout goes through the same ReglasWelbevio conversion LeerPantalla uses when
            // saving, so the test waits as long as the saved setting would.
            var cliente = new SolvaDor.Modules.Asistente.Services.WelbevioCliente(url, _welbevioClave.Text,
                SolvaDor.Shared.Welbevio.ReglasWelbevio.LoQueSeGuardaDelTiempo(_welbevioTiempo.Text));
            // Awaited on the UI context, so the labels below can be updated directly once it
            // returns.
            var salud = await cliente.SaludAsync();
            var empresa = SolvaDor.Shared.Services.AppSession.CurrentCompany;
            // False both for a non-PostgreSQL engine and when there is no current company.
            // ReglasWelbevio uses this to tell the Access case apart.
            var postgres = empresa?.Motor == SolvaDor.Shared.Config.MotorBaseDatos.Postgres;
            // The database name of the session's company. It is compared with the list WELBEVIO
            // reports. It becomes empty when there is no company or no name.
            var esta = (empresa?.BaseDatosPostgres ?? string.Empty).Trim();
            // ReglasWelbevio decides the outcome. Every case that reads salud uses the null-forgiving
            // operator, so those outcomes are only expected when a health response came back.
            switch (ReglasWelbevio.ComoEsta(salud, esta, postgres))
            {
                // Success shows, in green, the version and model the service reports.
                case SolvaDor.Shared.Welbevio.ComoEstaWelbevio.ConEstaEmpresa:
                    _welbevioProbado.Text = string.Format(
                        T("Valores.Welbevio.Probar.Bien", "WELBEVIO responde (versión {0}, modelo {1}). Esta empresa está configurada."),
                        salud!.Version, salud.Modelo);
                    _welbevioProbado.Foreground = Brushes.DarkGreen;
                    break;
                // Lists the names the service reports, so the user can compare them with this
                // company's database name held in esta.
                case SolvaDor.Shared.Welbevio.ComoEstaWelbevio.SinEstaEmpresa:
                    _welbevioProbado.Text = string.Format(
                        T("Valores.Welbevio.Probar.SinEmpresa", "WELBEVIO responde, pero esta empresa ({0}) no está en su configuración (tiene: {1}). En welbevio.json, pon a la izquierda el nombre de la base de datos de la empresa."),
                        esta, string.Join(", ", salud!.Empresas));
                    _welbevioProbado.Foreground = Brushes.Firebrick;
                    break;
                case SolvaDor.Shared.Welbevio.ComoEstaWelbevio.EmpresaEnAccess:
                    _welbevioProbado.Text = string.Format(
                        T("Valores.Welbevio.Probar.Access", "WELBEVIO responde (versión {0}), pero esta empresa está en Access y WELBEVIO de momento solo lee empresas en PostgreSQL."),
                        salud!.Version);
                    _welbevioProbado.Foreground = Brushes.Firebrick;
                    break;
                // Any other outcome, including no answer at all, is reported together with the
                // address that was tried.
                default:
                    _welbevioProbado.Text = string.Format(
                        T("Valores.Welbevio.Probar.NoResponde", "No hay respuesta en {0}. ¿Está arrancado el servicio?"), url);
                    _welbevioProbado.Foreground = Brushes.Firebrick;
                    break;
            }
        }
        finally
        {
            _btnWelbevioProbar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the Configuraciones tab. Most rows are checkboxes bound by property name through
    /// AddBool; the four text rows go through AddTextRow and are copied by name in CargarEnPantalla
    /// and LeerPantalla.
    /// </summary>
    private Control CrearConfiguraciones()
    {
        // A vertical WrapPanel fills a column top to bottom until 460 high, then starts a new
        // 400-wide column, which gives the multi-column layout.
        var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Vertical, MaxHeight = 460, ItemWidth = 400, Margin = new Thickness(4) };
        AddBool(panel, "AvisarCambioNumero", "ValoresDefecto.Check.AvisarCambioNumero", "Avisar cambio de núm./fecha");
        AddBool(panel, "FactProveedor", "ValoresDefecto.Check.FactProveedor", "Visualizar factura de compras después de hacer albarán");
        AddBool(panel, "MensajeLotes", "ValoresDefecto.Check.MensajeLotes", "Mensaje al partir lotes generando un albarán");
        AddBool(panel, "OrigenVenta", "ValoresDefecto.Check.OrigenVenta", "Pedir origen venta en albaranes");
        AddBool(panel, "TPV1", "ValoresDefecto.Check.TPV1", "Poner en TPV cantidad a 1");
        AddBool(panel, "PitarNoStock", "ValoresDefecto.Check.PitarNoStock", "Pitar si al introducir un artículo el stock es menor o igual a 0");
        AddBool(panel, "StockSumado", "ValoresDefecto.Check.StockSumado", "Añadir previsión/ventas al stock actual al avisar de stock disponible");
        AddBool(panel, "FactDifRepr", "ValoresDefecto.Check.FactDifRepr", "Permitir facturar albaranes con diferentes representantes");
        AddBool(panel, "PersonaFisica", "ValoresDefecto.Check.PersonaFisica", "Por defecto los clientes serán personas físicas");
        AddBool(panel, "Ventas2500", "ValoresDefecto.Check.Ventas2500", "Avisar compras/ventas > 2500€");
        // The first string is the model property name, used as the key in _textos; the help text
        // becomes the tooltip of label and box.
        AddTextRow(panel, "CodCliVarios", "ValoresDefecto.Field.CodCliVarios", "Cliente varios", 160,
            T("ValoresDefecto.Tip.CodCliVarios", "El cliente contra el que trabaja el TPV cuando la venta es de mostrador y nadie pide factura.\nHace falta porque el documento, el recibo y el asiento tienen que colgar de un cliente.\n\nDesde la release615, una factura de ESTE cliente sale como TICKET: factura simplificada (F2),\ncon su serie propia (01-S2026-000001) y su tope.\n\nSu nombre NO se le manda a la AEAT: un ticket se registra SIN destinatario. Mandar\n«CLIENTES VARIOS» sin NIF no solo sería falso, es que el esquema oficial no lo admite.\n\nSi lo dejas vacío, no cambia nada: ninguna venta saldrá como ticket."));
        AddTextRow(panel, "CuentaTpvEfectivo", "ValoresDefecto.Field.CuentaTpvEfectivo", "Cuenta TPV efectivo", 160,
            T("ValoresDefecto.Tip.CuentaTpvEfectivo",
              "Subcuenta contable a la que va el dinero de una venta de TPV cobrada EN EFECTIVO.\n" +
              "Normalmente la de Caja (empieza por 570), con los 10 dígitos completos: 5700000001.\n" +
              "\n" +
              "¿Para qué hace falta? Para que el recibo del ticket nazca YA COBRADO. El cobro se\n" +
              "asienta contra esta cuenta (Debe esta cuenta / Haber el cliente); sin ella no hay\n" +
              "contrapartida con la que asentar y el recibo se queda pendiente en Cartera.\n" +
              "\n" +
              "Si la dejas vacía no se inventa ninguna: el ticket se emite igual, pero su recibo\n" +
              "queda pendiente de cobrar a mano, y la pantalla te lo dice."));
        AddTextRow(panel, "CuentaTpvTarjeta", "ValoresDefecto.Field.CuentaTpvTarjeta", "Cuenta TPV tarjeta", 160,
            T("ValoresDefecto.Tip.CuentaTpvTarjeta",
              "La misma idea, para las ventas de TPV cobradas CON TARJETA: la subcuenta del banco\n" +
              "donde entra el dinero del datáfono (empieza por 572), con los 10 dígitos: 5720000001.\n" +
              "\n" +
              "Son dos cuentas y no una a propósito. Si una venta con tarjeta se asentara en Caja,\n" +
              "el arqueo del día nunca cuadraría con el extracto del banco, y ese descuadre no se\n" +
              "ve el mismo día: se ve semanas después, cuando ya no se sabe de dónde viene.\n" +
              "\n" +
              "Si solo cobras en efectivo, deja esta vacía."));
        // No help text is passed here, so this row has no tooltip.
        AddTextRow(panel, "CodProVarios", "ValoresDefecto.Field.CodProVarios", "Proveedor varios", 160);
        AddBool(panel, "Centenas", "ValoresDefecto.Check.Centenas", "Venta en centenas");
        AddBool(panel, "AvisarFaltaIva", "ValoresDefecto.Check.AvisarFaltaIva", "No avisar cuando al introducir línea en un documento no hay nada en IVA");
        AddBool(panel, "CambioPuntoComaArticulo", "ValoresDefecto.Check.CambioPuntoComaArticulo", "Cambiar punto por coma en código de artículo");
        AddBool(panel, "ForzarContrato", "ValoresDefecto.Check.ForzarContrato", "Forzar siempre contrato");
        AddBool(panel, "ComprobarNumDigCu", "ValoresDefecto.Check.ComprobarNumDigCu", "No comprobar número de dígitos de cuentas");
        AddBool(panel, "PreguntarConceptoAsientos", "ValoresDefecto.Check.PreguntarConceptoAsientos", "No preguntar concepto al crear los asientos");
        AddBool(panel, "PreguntarImprimirFacturasDirect", "ValoresDefecto.Check.PreguntarImprimirFacturasDirect", "No imprimir facturas automáticamente desde Ventas-Facturar");
        AddBool(panel, "DescStockAlbaran", "ValoresDefecto.Check.DescStockAlbaran", "Descontar stocks de materias primas en albarán");
        AddBool(panel, "EncuestaSatisfaccion", "ValoresDefecto.Check.EncuestaSatisfaccion", "Preguntar encuesta satisfacción entre pedido y albarán");
        return Group("ValoresDefecto.Tab.Configuraciones", "Configuraciones", panel);
    }

    /// <summary>
    /// Builds the Opciones tab: one combo for the Factura Directa mode, then checkboxes bound by
    /// property name.
    /// </summary>
    private Control CrearOpciones()
    {
        var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Vertical, MaxHeight = 460, ItemWidth = 400, Margin = new Thickness(4) };

        // «Factura Directa -- si el Total con IVA no cuadra:» — un ComboBox, no
        // un checkbox: son tres respuestas que se dan de una vez.
        var bloqueModo = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 10) };
        bloqueModo.Children.Add(new TextBlock
        {
            Text = T("ValoresDefecto.Option.ModoTotalConIvaLabel", "Factura Directa -- si el Total con IVA no cuadra:"),
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        // Items follow ModosTotalConIva order, so the selected index picks the code that gets
        // saved.
        _modoTotalConIva = new ComboBox { Width = 380, ItemsSource = ModosTotalConIva.Select(x => x.Display).ToList() };
        ToolTip.SetTip(_modoTotalConIva, T("ValoresDefecto.Option.ModoTotalConIvaTooltip", "Al usar el botón \"Totales\" de una Factura Directa, si la Cuota aproximada (Base × Tipo de IVA) y la ajustada (para que el Total cuadre exacto) no coinciden."));
        bloqueModo.Children.Add(_modoTotalConIva);
        panel.Children.Add(bloqueModo);

        // Keys are matched against model properties by exact, case-sensitive name in the
        // reflection loops, even though _checks itself ignores case.
        AddBool(panel, "lineaComision", "ValoresDefecto.Option.LineaComision", "Avisar si el campo comisión está en blanco dentro del albarán");
        AddBool(panel, "ModoTPVPedidos", "ValoresDefecto.Option.ModoTPVPedidos", "Modo introducción TPV en Pedidos");
        AddBool(panel, "PedidosRiesgo", "ValoresDefecto.Option.PedidosRiesgo", "Pedir imprimir para cada factura desde Ventas > Facturar");
        AddBool(panel, "MensajeRecibosRemesa", "ValoresDefecto.Option.MensajeRecibosRemesa", "Avisar en recibos ausencia firma mandato y si no está marcado como Giro");
        AddBool(panel, "NomComRemesa", "ValoresDefecto.Option.NomComRemesa", "Usar nombre comercial en remesas bancarias");
        AddBool(panel, "CarteraAvisoRecibos", "ValoresDefecto.Option.CarteraAvisoRecibos", "Avisar cliente eliminado al modificar recibos desde Cartera");
        AddBool(panel, "Pdte1", "ValoresDefecto.Option.Pdte1", "Añadir suma de importe de pedidos pendientes como riesgo en clientes");
        AddBool(panel, "Pdte2", "ValoresDefecto.Option.Pdte2", "Enlazar estado artículo con campo propio");
        AddBool(panel, "Pdte3", "ValoresDefecto.Option.Pdte3", "Guardar PDF en carpeta local usuario");
        AddBool(panel, "Pdte4", "ValoresDefecto.Option.Pdte4", "Traspasar pedido a albarán sin comprobación");
        AddBool(panel, "Pdte5", "ValoresDefecto.Option.Pdte5", "No permitir albaranes con el mismo número");
        AddBool(panel, "Pdte6", "ValoresDefecto.Option.Pdte6", "Pendiente");
        AddBool(panel, "Vitacora", "ValoresDefecto.Option.Vitacora", "Usar Vitácora (registrar altas, modificaciones y bajas de documentos)");
        AddBool(panel, "VitacoraClientes", "ValoresDefecto.Option.VitacoraClientes", "Vitácora de Clientes (altas y modificaciones de la ficha)");
        AddBool(panel, "VitacoraProveedores", "ValoresDefecto.Option.VitacoraProveedores", "Vitácora de Proveedores (altas y modificaciones de la ficha)");
        AddBool(panel, "VitacoraArticulos", "ValoresDefecto.Option.VitacoraArticulos", "Vitácora de Artículos (altas y modificaciones de la ficha)");
        AddBool(panel, "CargarVozAlIniciar", "ValoresDefecto.Option.CargarVozAlIniciar", "Cargar el reconocimiento de voz del Asistente al iniciar el programa (ocupa algo de RAM de fondo; si no se marca, se carga la primera vez que se use el micrófono)");
        AddBool(panel, "AbrirVentanasMaximizadas", "ValoresDefecto.Option.AbrirVentanasMaximizadas", "Abrir ventanas maximizadas (Clientes, Artículos, Proveedores y Documentos)");
        AddBool(panel, "IvaSoportadoNoDeducible", "ValoresDefecto.Option.IvaSoportadoNoDeducible", "Por defecto, el IVA soportado NO es deducible (va al gasto o al inmovilizado y no entra en el 303; cada factura se puede cambiar)");
        AddBool(panel, "BarraPlegable", "ValoresDefecto.Option.BarraPlegable", "Plegar la barra de iconos cuando el ratón no está encima (se despliega al pasar por encima)");
        AddBool(panel, "BarraSiempreEncima", "ValoresDefecto.Option.BarraSiempreEncima", "Mantener la barra siempre encima de las demás ventanas");
        AddBool(panel, "BarraOcultarTitulo", "ValoresDefecto.Option.BarraOcultarTitulo", "Ocultar también la barra de título mientras la barra está plegada (solo si se pliega)");
        AddBool(panel, "OcultarComisionDocumentos", "ValoresDefecto.Option.OcultarComisionDocumentos", "Ocultar la comisión en las líneas de los documentos (se sigue calculando)");
        AddBool(panel, "MostrarCosteDocumentos", "ValoresDefecto.Option.MostrarCosteDocumentos", "Mostrar el precio de coste en las líneas de presupuestos, pedidos y albaranes de cliente");
        AddBool(panel, "MostrarMargenDocumentos", "ValoresDefecto.Option.MostrarMargenDocumentos", "Mostrar el margen en las líneas de presupuestos, pedidos y albaranes de cliente");
        AddBool(panel, "MargenConComision", "ValoresDefecto.Option.MargenConComision", "Descontar del margen lo que se lleva el representante");
        return Group("ValoresDefecto.Tab.Opciones", "Opciones", panel);
    }

    /// <summary>
    /// Creates a checkbox, records it in _checks under the property name and adds it to the panel.
    /// A repeated name would replace the dictionary entry while the earlier checkbox stays on
    /// screen, outside load and save.
    /// </summary>
    private void AddBool(Panel panel, string property, string key, string fallback)
    {
        var check = Check(key, fallback);
        _checks[property] = check;
        panel.Children.Add(check);
    }

    /// <summary>
    /// Creates a text row for a model property: the box is keyed in _textos and tagged with the
    /// name, and help text, when given, is attached as tooltip.
    /// </summary>
    private void AddTextRow(Panel panel, string property, string key, string fallback, double width, string? ayuda = null)
    {
        var text = TextBoxWidth(width);
        text.Tag = property;
        _textos[property] = text;
        AddRow(panel, key, fallback, text, ayuda);
        if (!string.IsNullOrWhiteSpace(ayuda))
        {
            ToolTip.SetTip(text, ayuda);
        }
    }

    /// <summary>
    /// Enters edit mode. _current is cloned, so edits go into a new instance and the model shown
    /// before stays as it was.
    /// </summary>
    private void Editar()
    {
        _current = _current.Clone();
        SetEditing(true);
        Status(T("ValoresDefecto.Status.Edit", "Modo edición."));
    }

    private void Refrescar()
    {
        // Ignored while editing, so a reload cannot overwrite what the user has typed.
        if (_editing) return;
        _current = _repository.Obtener();
        CargarEnPantalla();
        Status(T("ValoresDefecto.Status.Reloaded", "Valores recargados."));
    }

    /// <summary>
    /// Saves the form. Order: read the controls into _current, save, reload the runtime context,
    /// then apply language, toolbar color and bar options to open windows, and leave edit mode.
    /// </summary>
    private void Aceptar()
    {
        try
        {
            LeerPantalla();
            // Returns the names of values that could not be stored; a non-empty list still ends as
            // saved, but the status uses the error color.
            var huecos = _repository.GuardarYAvisarDeLoQueNoCabe(_current);
            // The reload is not awaited; the steps below run straight away.
            SolvaDorRuntimeContext.Current.RecargarAsync();
            AplicarIdiomaActual();
            AplicarColorBarra(_current.ColorBarra);
            AplicarOpcionesDeBarra(
                _current.BarraPlegable,
                _current.BarraSiempreEncima,
                _current.BarraOcultarTitulo);
            // Reached only when nothing above threw; after an exception the window stays in edit
            // mode with the typed values still on screen.
            SetEditing(false);
            if (huecos.Count > 0)
            {
                Status(T("ValoresDefecto.Status.SavedConHuecos",
                             "Guardado, PERO estos valores no se han podido guardar porque a tu base de datos le faltan sus columnas. Pasa el Actualiza.dbq y vuelve a ponerlos") + ": " + string.Join(", ", huecos), true);
            }
            else
            {
                Status(T("ValoresDefecto.Status.Saved", "Valores guardados."));
            }
        }
        catch (Exception ex)
        {
            Status(T("ValoresDefecto.Status.SaveError", "No se han podido guardar los valores") + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// Discards edits by reading the saved values again from the repository, not by restoring a
    /// kept copy.
    /// </summary>
    private void Cancelar()
    {
        _current = _repository.Obtener();
        CargarEnPantalla();
        SetEditing(false);
        Status(T("ValoresDefecto.Status.Cancelled", "Edición cancelada."));
    }

    /// <summary>
    /// Copies _current into every control. Called from the constructor, Refrescar and Cancelar, and
    /// it needs all Crear* builders to have run.
    /// </summary>
    private void CargarEnPantalla()
    {
        _seccion.Text = _current.Seccion;
        _codAlmacen.Text = _current.CodAlmacen;
        _codEjercicio.Text = _current.CodEjercicio;
        _codPais.Text = _current.CodPais;
        _tipoIva.Text = _current.TipoIva;
        _codFormaPago.Text = _current.CodFormaPago;
        _codTipoPago.Text = _current.CodTipoPago;
        _codAgencia.Text = _current.CodAgencia;
        _usarIRPF.IsChecked = _current.UsarIRPF;
        _buscaAvanzada.IsChecked = _current.BuscaAvanzada;
        _barraOrdenar.IsChecked = _current.BarraOrdenarPorCodigo;
        // FindIndex returns -1 for a stored value not in Salidas, and Math.Max turns that into 0,
        // the first item: a stored 5 shows the user-choice option.
        _salida.SelectedIndex = Math.Max(0, Array.FindIndex(Salidas, x => x.Value == _current.Salida));
        // The date comes from the session's working date, not from the model's FechaActual.
        _fecha.SelectedDate = new DateTimeOffset(AppSession.FechaTrabajo);
        _tamLetra.Text = _current.TamLetra;
        _fuenteLetra.Text = _current.FuenteLetra;
        _moneda.Text = _current.EstadoArticulos;
        _tipoArticuloDefecto.Text = _current.CodTipoArticulo;
        _articulosSonServicios.IsChecked = _current.ArticulosSonServicios;
        _preguntarAntesDeFacturar.IsChecked = _current.PreguntarAntesDeFacturar;
        // The culture match ignores case, so "EN-us" still selects English; an unknown or null
        // culture selects es-ES at index 0.
        var indiceIdioma = Math.Max(0, Array.FindIndex(Idiomas, x => x.Culture.Equals(_current.Idioma, StringComparison.OrdinalIgnoreCase)));
        _idioma.SelectedIndex = indiceIdioma;
        // Called after setting the index, so the Aranese warning matches the loaded language.
        ActualizarAvisoAranes();
        var indiceModoIva = Math.Max(0, Array.FindIndex(ModosTotalConIva, x => x.Value.Equals(_current.ModoTotalConIvaFacturaDirecta, StringComparison.OrdinalIgnoreCase)));
        _modoTotalConIva.SelectedIndex = indiceModoIva;
        // Normalized first, so a stored number or a value without # shows as #-prefixed text that
        // the preview can read.
        _colorBarra.Text = NormalizarColor(_current.ColorBarra);
        ActualizarPreviewColor();

        foreach (var pair in _checks)
        {
            // GetProperty with only a name finds a public property with exactly that name; a key
            // with no such property is skipped, so its checkbox is neither loaded nor saved.
            var property = typeof(SolvaDor.Modules.Tablas.ValoresPorDefecto.Models.ValoresPorDefecto).GetProperty(pair.Key);
            if (property is null) continue;
            if (property.PropertyType == typeof(bool))
            {
                pair.Value.IsChecked = (bool)(property.GetValue(_current) ?? false);
            }
            else if (pair.Value.Tag is TextBox text)
            {
                // For a non-bool property, the value goes as text into a TextBox held in the
                // checkbox's Tag, when there is one.
                text.Text = property.GetValue(_current)?.ToString() ?? string.Empty;
            }
        }

        // The four text rows are copied by name; a name not in _textos is ignored.
        SetTextControlByTag("CodCliVarios", _current.CodCliVarios);
        SetTextControlByTag("CuentaTpvEfectivo", _current.CuentaTpvEfectivo);
        SetTextControlByTag("CuentaTpvTarjeta", _current.CuentaTpvTarjeta);
        SetTextControlByTag("CodProVarios", _current.CodProVarios);
        _welbevioUrl.Text = _current.WelbevioUrl;
        // The stored key is unprotected for display, so the box holds readable text behind the
        // mask.
        _welbevioClave.Text = CredencialConfiguracionProtector.Desproteger(_current.WelbevioClave);
        // Zero or less shows as empty, which brings back the 90 placeholder.
        _welbevioTiempo.Text = _current.WelbevioTiempoMaximo > 0
            ? _current.WelbevioTiempoMaximo.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        // Clears any earlier Probar result, which described values that may no longer be on
        // screen.
        _welbevioProbado.Text = string.Empty;

    }

    /// <summary>
    /// Copies every control back into _current. It changes the model in place and does not save;
    /// Aceptar calls it right before saving.
    /// </summary>
    private void LeerPantalla()
    {
        _current.WelbevioUrl = (_welbevioUrl.Text ?? string.Empty).Trim();
        _current.WelbevioClave = (_welbevioClave.Text ?? string.Empty).Trim();
        // ReglasWelbevio decides how the typed text, including empty or non-numeric input, becomes the
        // stored number.
        _current.WelbevioTiempoMaximo = SolvaDor.Shared.Welbevio.ReglasWelbevio.LoQueSeGuardaDelTiempo(_welbevioTiempo.Text);
        _current.Seccion = _seccion.Text?.Trim() ?? string.Empty;
        _current.CodAlmacen = _codAlmacen.Text?.Trim() ?? string.Empty;
        _current.CodEjercicio = _codEjercicio.Text?.Trim() ?? string.Empty;
        _current.CodPais = _codPais.Text?.Trim() ?? string.Empty;
        _current.TipoIva = _tipoIva.Text?.Trim() ?? string.Empty;
        _current.CodFormaPago = _codFormaPago.Text?.Trim() ?? string.Empty;
        _current.CodTipoPago = _codTipoPago.Text?.Trim() ?? string.Empty;
        _current.CodAgencia = _codAgencia.Text?.Trim() ?? string.Empty;
        _current.UsarIRPF = _usarIRPF.IsChecked == true;
        _current.BuscaAvanzada = _buscaAvanzada.IsChecked == true;
        _current.BarraOrdenarPorCodigo = _barraOrdenar.IsChecked == true;
        // An index of -1, nothing selected, stores 0; otherwise the index picks the Value from
        // Salidas.
        _current.Salida = _salida.SelectedIndex >= 0 ? Salidas[_salida.SelectedIndex].Value : (short)0;
        // FechaActual becomes null when no date is selected.
        _current.FechaActual = _fecha.SelectedDate?.DateTime;
        // The session working date changes here, when the form is read and before the save is
        // attempted, and only when a date is selected.
        if (_fecha.SelectedDate is not null) AppSession.FechaTrabajo = _fecha.SelectedDate.Value.DateTime;
        _current.TamLetra = _tamLetra.Text?.Trim() ?? string.Empty;
        _current.FuenteLetra = _fuenteLetra.Text?.Trim() ?? string.Empty;
        _current.EstadoArticulos = _moneda.Text?.Trim() ?? string.Empty;
        _current.CodTipoArticulo = _tipoArticuloDefecto.Text?.Trim() ?? string.Empty;
        _current.ArticulosSonServicios = _articulosSonServicios.IsChecked == true;
        _current.PreguntarAntesDeFacturar = _preguntarAntesDeFacturar.IsChecked == true;
        // Normalized, so the model always gets #-prefixed text; an empty box stores the default
        // color.
        _current.ColorBarra = NormalizarColor(_colorBarra.Text);
        // No selection stores es-ES.
        _current.Idioma = _idioma.SelectedIndex >= 0 ? Idiomas[_idioma.SelectedIndex].Culture : "es-ES";
        _current.ModoTotalConIvaFacturaDirecta = _modoTotalConIva.SelectedIndex >= 0
            ? ModosTotalConIva[_modoTotalConIva.SelectedIndex].Value : "E";
        // Empty string when a row is not registered, otherwise its trimmed text.
        _current.CodCliVarios = GetTextControlByTag("CodCliVarios");
        _current.CuentaTpvEfectivo = GetTextControlByTag("CuentaTpvEfectivo");
        _current.CuentaTpvTarjeta = GetTextControlByTag("CuentaTpvTarjeta");
        _current.CodProVarios = GetTextControlByTag("CodProVarios");

        // Only bool properties are written back, and a key without a matching property is skipped.
        // Unchecked and indeterminate both save as false.
        foreach (var pair in _checks)
        {
            var property = typeof(SolvaDor.Modules.Tablas.ValoresPorDefecto.Models.ValoresPorDefecto).GetProperty(pair.Key);
            if (property?.PropertyType == typeof(bool)) property.SetValue(_current, pair.Value.IsChecked == true);
        }
    }

    /// <summary>
    /// Handler for a press in the color box; async void because event handlers return void.
    /// Entering edit mode first lets the picked color be saved by Aceptar.
    /// </summary>
    private async void ColorBarra_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_editing) SetEditing(true);
        await ElegirColorAsync();
        // The event is marked handled only after the dialog has closed.
        e.Handled = true;
    }

    /// <summary>
    /// Abre el selector de color con el ratón. Devuelve el color #RRGGBB
    /// en _colorBarra.Text si el usuario acepta; lo deja como estaba si
    /// cancela.
    /// </summary>
    private async Task ElegirColorAsync()
    {
        // Any color change starts editing, so the toolbar offers Aceptar and Cancelar.
        if (!_editing) SetEditing(true);

        // The dialog starts from the current box text; a null or blank result leaves the box as it
        // was.
        var dialog = new SimpleColorDialog(_colorBarra.Text);
        var result = await dialog.ShowDialog<string?>(this);
        if (!string.IsNullOrWhiteSpace(result))
        {
            _colorBarra.Text = result;
            ActualizarPreviewColor();
            // The chosen color goes to the open windows at once, before Aceptar saves it.
            AplicarColorBarra(result);
        }
    }

    /// <summary>
    /// Resets the toolbar color to the same default NormalizarColor gives for empty text; reached
    /// from its own button and from the toolbar's Eliminar.
    /// </summary>
    private void ColorPredeterminado()
    {
        if (!_editing) SetEditing(true);
        _colorBarra.Text = "#F8FAFC";
        ActualizarPreviewColor();
        // Applied to open windows right away, as after picking a color.
        AplicarColorBarra(_colorBarra.Text);
    }

    /// <summary>
    /// Paints the preview square from the box text; Color.Parse throws on text it cannot read, and
    /// the square then goes transparent.
    /// </summary>
    private void ActualizarPreviewColor()
    {
        try
        {
            var normalizado = NormalizarColor(_colorBarra.Text);
            _colorPreview.Background = new SolidColorBrush(Color.Parse(normalizado));
        }
        catch
        {
            _colorPreview.Background = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Aplica las opciones de la barra (plegado, TopMost y ocultar título) a
    /// todas las ventanas abiertas. Se usa al guardar.
    /// </summary>
    private static void AplicarOpcionesDeBarra(bool plegable, bool siempreEncima, bool ocultarTitulo)
    {
        try
        {
            // Works only with a classic desktop lifetime, which exposes the list of open windows;
            // with any other lifetime nothing happens.
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime) return;
            foreach (var w in lifetime.Windows)
            {
                // The method is looked up by name on each window, public or not, and windows
                // without it are skipped by ?.; the three flags are passed in this order.
                w.GetType().GetMethod("AplicarOpcionesDeBarra",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.Invoke(w, [plegable, siempreEncima, ocultarTitulo]);
            }
        }
        catch { /* best-effort: si no hay ventanas o falla, no es crítico. */ }
    }

    /// <summary>
    /// Sends the normalized #RRGGBB text to every open window that has an ApplyMainToolbarColor
    /// method; any exception is swallowed.
    /// </summary>
    private static void AplicarColorBarra(string color)
    {
        try
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime) return;
            foreach (var window in lifetime.Windows)
            {
                window.GetType().GetMethod("ApplyMainToolbarColor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.Invoke(window, [NormalizarColor(color)]);
            }
        }
        catch { }
    }

    /// <summary>
    /// Loads the chosen culture into the language service; a blank culture skips loading.
    /// </summary>
    private void AplicarIdiomaActual()
    {
        if (!string.IsNullOrWhiteSpace(_current.Idioma))
        {
            SolvaDor.Shared.I18n.LanguageService.Load(_current.Idioma);
        }
    }

    /// <summary>
    /// Switches modes. First every input and non-toolbar button under Content gets the new state,
    /// then the toolbar, the status line and the three tab buttons are turned back on, so they stay
    /// usable in read mode.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _editing = editing;
        _toolbar.SetEditing(editing);
        SetEnabledRecursive(Content as Control, editing, skipToolbar: true);
        _toolbar.IsEnabled = true;
        // PrepararUsoDirecto is called again after the toolbar's own SetEditing, as in the
        // constructor.
        _toolbar.PrepararUsoDirecto();
        _status.IsEnabled = true;
        // The null checks cover a call made before the builders have assigned these buttons.
        if (_btnElegirColor is not null) _btnElegirColor.IsEnabled = true;
        if (_btnWelbevioProbar is not null) _btnWelbevioProbar.IsEnabled = true;
        if (_btnColorPredeterminado is not null) _btnColorPredeterminado.IsEnabled = true;
    }

    /// <summary>
    /// Walks the logical tree from control. Inputs and buttons get the new state; any other control
    /// only passes the walk on to its children.
    /// </summary>
    private static void SetEnabledRecursive(Control? control, bool enabled, bool skipToolbar = false)
    {
        if (control is null) return;
        // With skipToolbar, the RegistroBar and everything under it are left as they are.
        if (skipToolbar && control is RegistroBar) return;
        if (control is TextBox or ComboBox or CheckBox or DatePicker) control.IsEnabled = enabled;
        // Buttons inside an ErpToolbarControl are left alone even when skipToolbar is false.
        if (control is Button button && !IsToolbarButton(button)) button.IsEnabled = enabled;
        foreach (var child in control.GetLogicalChildren().OfType<Control>()) SetEnabledRecursive(child, enabled, skipToolbar);
    }

    /// <summary>
    /// Walks up Parent links from the button; true as soon as an ErpToolbarControl is found, false
    /// on reaching the root.
    /// </summary>
    private static bool IsToolbarButton(Button button)
    {
        for (Control? current = button; current is not null; current = current.Parent as Control)
        {
            if (current is ErpToolbarControl) return true;
        }
        return false;
    }

    /// <summary>
    /// Turns stored or typed color text into #-prefixed text. Blank gives the default. Text that
    /// parses as a whole number is read as a packed color with red in the lowest byte, green next
    /// and blue above: 255 gives #FF0000 and 65280 gives #00FF00.
    /// </summary>
    private static string NormalizarColor(string? value)
    {
        var clean = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(clean)) return "#F8FAFC";
        // Digits-only text always takes this path, even when meant as hex: 123456 gives #40E201,
        // not #123456.
        if (long.TryParse(clean, NumberStyles.Integer, CultureInfo.InvariantCulture, out var oleColor))
        {
            // unchecked keeps the low 32 bits of a value beyond the int range instead of throwing;
            // the masks below then use only the three lowest bytes.
            var intColor = unchecked((int)oleColor);
            var r = (byte)(intColor & 255);
            var g = (byte)((intColor >> 8) & 255);
            var b = (byte)((intColor >> 16) & 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        // Anything else is kept as typed with # added if missing, so F8FAFC becomes #F8FAFC. No
        // check is made here; ActualizarPreviewColor shows unreadable text as transparent.
        return clean.StartsWith("#") ? clean : "#" + clean;
    }

    /// <summary>
    /// error picks the error color; each message replaces the previous one.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.Firebrick : Brushes.DimGray;
    }

    private static StackPanel FormPanel() => new() { Spacing = 10, Margin = new Thickness(4) };

    /// <summary>
    /// Common style for the form's text boxes; only the width differs per field.
    /// </summary>
    private static TextBox TextBoxWidth(double width) => new()
    {
        Width = width,
        Height = 30,
        Background = new SolidColorBrush(Color.Parse("#F9FAFB")),
        BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(8, 4)
    };

    private static CheckBox Check(string key, string fallback) => new()
    {
        Content = T(key, fallback),
        Margin = new Thickness(0, 2)
    };

    /// <summary>
    /// Localized text for key, with fallback handed to LanguageService.T.
    /// </summary>
    private static string T(string key, string fallback) => SolvaDor.Shared.I18n.LanguageService.T(key, fallback);

    /// <summary>
    /// Wraps content in a white rounded card under a bold localized heading.
    /// </summary>
    private static Control Group(string key, string fallback, Control content)
    {
        var text = new TextBlock { Text = T(key, fallback), FontSize = 13, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#111827")), Margin = new Thickness(2, 0, 0, 10) };
        var border = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var stack = new StackPanel();
        stack.Children.Add(text);
        stack.Children.Add(content);
        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Puts a label, fixed at 170 wide so the editors line up, and an editor side by side; help
    /// text goes on both as tooltip.
    /// </summary>
    private static void AddRow(Panel panel, string key, string fallback, Control editor, string? ayuda = null)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var label = new TextBlock { Text = T(key, fallback) + ":", Width = 170, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#374151")) };
        if (!string.IsNullOrWhiteSpace(ayuda))
        {
            ToolTip.SetTip(label, ayuda);
            ToolTip.SetTip(editor, ayuda);
        }
        row.Children.Add(label);
        row.Children.Add(editor);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Does nothing for a name with no registered row.
    /// </summary>
    private void SetTextControlByTag(string tag, string? value)
    {
        if (_textos.TryGetValue(tag, out var text)) text.Text = value;
    }

    /// <summary>
    /// Empty for an unregistered name or null text, otherwise the trimmed text.
    /// </summary>
    private string GetTextControlByTag(string tag)
    {
        if (!_textos.TryGetValue(tag, out var text)) return string.Empty;
        return text.Text?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Culture code plus the name shown in the combo; these names are not localized.
    /// </summary>
    private sealed record IdiomaItem(string Culture, string Display);
    /// <summary>
    /// Display is looked up in the language service each time it is read.
    /// </summary>
    private sealed record SalidaItem(short Value, string Key, string Fallback) { public string Display => SolvaDor.Shared.I18n.LanguageService.T(Key, Fallback); }
    private sealed record ModoTotalConIvaItem(string Value, string Key, string Fallback) { public string Display => SolvaDor.Shared.I18n.LanguageService.T(Key, Fallback); }

    // El aranés está sin revisar (ningún hablante lo ha leído). El aviso lo lee
    // solo el que lo escoja, y desde cualquier formulario donde se pueda escoger idioma.
    private TextBlock? _avisoAranes;
    /// <summary>
    /// Assigned in CrearGenerales with the other Generales controls.
    /// </summary>
    private CheckBox _preguntarAntesDeFacturar = null!;

    /// <summary>
    /// Shows the warning only while the selected culture is oc-ES; the null check covers a call
    /// before CrearGenerales has created it.
    /// </summary>
    private void ActualizarAvisoAranes()
    {
        if (_avisoAranes is null) return;
        _avisoAranes.IsVisible = _idioma.SelectedIndex >= 0 &&
            Idiomas[_idioma.SelectedIndex].Culture.Equals("oc-ES", StringComparison.OrdinalIgnoreCase);
    }
}
