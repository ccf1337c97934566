/*
 * Shows and edits the active company's configuration: company data, management, accounting and
 * display options, mail, invoice import keys, WhatsApp link, data-protection texts, the VERI*FACTU
 * setup and the company logo image ("anagrama"). Each AddText, AddCheck and AddCombo call
 * registers its editor in _editors under a repository field key. LoadData fills every editor from
 * _repository.Load(), and SaveDataAsync reads them back into a dictionary for _repository.Save().
 * The VERI*FACTU environment and certificate controls sit outside _editors, so their buttons write
 * straight through RegistroOficialRepository and not through the toolbar's Aceptar. The logo can
 * come from a file picker, a drop or Ctrl+V, and each of these ends by writing the file at the
 * path from AnagramaParaGuardar and then calling RefreshAnagrama.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Modules.Impresos.Services;
using SolvaDor.Shared.Services;
using SolvaDor.Modules.SoporteWhatsApp.Services;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.SoporteWhatsApp;
using SolvaDor.Shared.Interfaz;

namespace SolvaDor.Modules.Tablas.Configuracion.Views;

public sealed partial class ConfiguracionEmpresaWindow : Window
{
    /// <summary>
    /// Configuration store for the form. Load returns a case-insensitive dictionary keyed by field
    /// name, and Save takes the same shape, so every field key passed to AddText, AddCheck or
    /// AddCombo must match one of its keys.
    /// </summary>
    private readonly AccessConfiguracionRepository _repository = new();
    /// <summary>
    /// Field key to editor control. Registration uses the indexer, so a second control with the
    /// same key replaces the first, and only that one is loaded, saved and switched by SetEditing.
    /// Keys compare without case, so "NIF" and "nif" are the same entry.
    /// </summary>
    private readonly Dictionary<string, Control> _editors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the fields registered through AddCheck.
    /// </summary>
    private readonly HashSet<string> _boolFields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys whose TextBox masks its text. LoadData runs DesencriptarValor on these before showing
    /// them; SaveDataAsync writes the box text as it stands.
    /// </summary>
    private readonly HashSet<string> _secretFields = new(StringComparer.OrdinalIgnoreCase);
    private SolvaDor.Shared.Controls.ErpActionToolbar _toolbar = null!;
    private Image _anagramaImage = null!;
    private TextBlock _anagramaInfo = null!;
    private TextBlock _status = null!;
    /// <summary>
    /// True from Editar or Nuevo until a successful Aceptar, Cancelar or a reload.
    /// CambiarEntornoAsync refuses to run while it is true, so the environment switch never happens
    /// in the middle of unsaved form edits.
    /// </summary>
    private bool _editing;

    // VERI*FACTU: configuracion oficial de la empresa y entorno de la AEAT.
    private readonly RegistroOficialRepository _registroOficial = new();
    /// <summary>
    /// Activity log, written here only after a confirmed company NIF change.
    /// </summary>
    private readonly AccessVitacoraRepository _vitacora = new();
    private TextBlock _vfEstado = null!;
    private TextBlock _vfAviso = null!;
    /// <summary>
    /// Enabled state of both buttons is worked out at the end of RefrescarRegistroOficial from the
    /// current environment and the count of test records.
    /// </summary>
    private Button _vfPasarProduccion = null!, _vfVolverPruebas = null!;
    private TextBox _vfNumeroInstalacion = null!;
    /// <summary>
    /// Certificate path and password boxes are not in _editors: the toolbar's load and save never
    /// touch them, and only RefrescarRegistroOficial and GuardarCertificadoAsync read or write
    /// them.
    /// </summary>
    private TextBox _vfCertificadoRuta = null!;
    private TextBox _vfCertificadoPassword = null!;
    private TextBlock _vfCertificadoEstado = null!;
    // Comprueba los datos fiscales ANTES de emitir. La AEAT no valida un NIF
    // suelto: lo valida junto con el nombre que aparece en ella.
    private TextBlock _vfReparosDatos = null!;
    /// <summary>
    /// Used for RevisarDatosFiscales, which fills the warning panel, and for ProbarCertificado.
    /// </summary>
    private readonly ServicioEnvioVerifactu _envioVerifactu = new();

    /// <summary>
    /// Sets the window size and builds every control at once; the data is read later, when the
    /// window opens.
    /// </summary>
    public ConfiguracionEmpresaWindow()
    {
        Title = LanguageService.T("Menu.Empresas", "Empresas");
        Width = 980;
        Height = 720;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // BuildContent must run before any load: LoadData walks _editors and writes to _status,
        // _anagramaImage and the VERI*FACTU labels, all created here. The Opened handler below
        // posts LoadData at Background priority, so the window is shown first and the read happens
        // afterwards.
        Content = BuildContent();
        // Los datos se leen ya con la ventana abierta.
        Opened += (_, _) => Dispatcher.UIThread.Post(LoadData, DispatcherPriority.Background);
    }

    /// <summary>
    /// A DockPanel with LastChildFill: the toolbar is docked on top, the status line at the bottom,
    /// and the tab control goes in last so it takes the remaining space.
    /// </summary>
    private Control BuildContent()
    {
        var root = new DockPanel { LastChildFill = true };

        _toolbar = new SolvaDor.Shared.Controls.ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        // Starts the toolbar in consult mode, before any data has been read.
        _toolbar.SetEditing(false);
        // Hooks the toolbar buttons; it needs _toolbar assigned above.
        WireToolbar();
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);

        var tabs = new TabControl { Margin = new Thickness(8) };
        tabs.Items.Add(Tab("Datos empresa", DatosEmpresaTab()));
        tabs.Items.Add(Tab("Gestión", GestionTab()));
        tabs.Items.Add(Tab("Contabilidad", ContabilidadTab()));
        tabs.Items.Add(Tab("Opciones", OpcionesTab()));
        tabs.Items.Add(Tab("Correo", CorreoTab()));
        var verifactuTab = Tab("VERI*FACTU", RegistroOficialTab());
        // The VERI*FACTU tab is built and shown in every case, so a new company can set up the
        // certificate and the environment before its first invoice.
        verifactuTab.IsVisible = true;
        tabs.Items.Add(verifactuTab);
        tabs.Items.Add(Tab("Importar Facturas (IA)", ImportarFacturasIaTab()));
        tabs.Items.Add(Tab(LanguageService.T("SoporteWhatsApp.Empresa.Pestana", "WhatsApp WELBEVIO"), WhatsAppTab()));
        tabs.Items.Add(Tab("RGPD (LOPD)", RgpdTab()));

        // The status line is created only after all tabs are built. No tab builder calls Status
        // during construction; handlers that do so run only later, when they fire.
        _status = new TextBlock
        {
            Margin = new Thickness(8),
            Foreground = Brushes.DarkBlue,
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        // Added last so LastChildFill gives the tabs all the space between the toolbar and the
        // status line.
        root.Children.Add(tabs);
        return root;
    }

    /// <summary>
    /// Each tab's content sits in a ScrollViewer, so long forms such as the VERI*FACTU tab or the
    /// fifteen LOPD rows scroll inside the 720-pixel window.
    /// </summary>
    private static TabItem Tab(string header, Control content) => new()
    {
        Header = header,
        Content = new ScrollViewer { Content = content }
    };

    /// <summary>
    /// The second argument of each AddText is the repository key, not the label; for example the
    /// mail field is stored under "E-Mail", hyphen included.
    /// </summary>
    private Control DatosEmpresaTab()
    {
        var form = FormPanel();
        AddText(form, "Nombre Comercial:", "NombreComercial", 380);
        AddText(form, "Nombre Fiscal:", "NombreFiscal", 380);
        AddText(form, "NIF:", "NIF", 180);
        AddText(form, "Domicilio:", "Domicilio", 380);
        AddText(form, "Población:", "Poblacion", 380);
        AddText(form, "Código Postal:", "CodigoPostal", 110);
        AddText(form, "Provincia:", "Provincia", 260);
        AddText(form, "País:", "Pais", 260);
        AddText(form, "Teléfono 1:", "Telefono1", 160);
        AddText(form, "Teléfono 2:", "Telefono2", 160);
        AddText(form, "Fax:", "Fax", 180);
        AddText(form, "E-Mail:", "E-Mail", 380);
        AddText(form, "Web:", "Web", 380);

        return Group("Empresa Activa", form);
    }

    private Control GestionTab()
    {
        // The tab stacks two groups: the extra company fields and the logo panel.
        var layout = new StackPanel { Margin = new Thickness(12), Spacing = 12 };

        var form = FormPanel();
        AddText(form, "% IRPF:", "IRPF", 80);
        // The one-argument LanguageService.T call takes the text from the resource key alone.
        AddCheck(form, LanguageService.T("Lotes.Empresa.Usar"), "UsaLotes",
            LanguageService.T("Lotes.Empresa.Ayuda"));
        AddCheck(form, LanguageService.T("Tallas.Empresa.Usar"), "UsaTallas",
            LanguageService.T("Tallas.Empresa.Ayuda"));
        AddCheck(form, LanguageService.T("SoporteWhatsApp.Empresa.Pagos", "WhatsApp WELBEVIO: contestar sobre pagos pendientes"), "WhatsAppPagosPendientes",
            LanguageService.T("SoporteWhatsApp.Empresa.PagosAyuda", "Márcala solo si contabilizas los cobros al día: un recibo sin contabilizar se le dice al cliente como pendiente."));
        AddText(form, "Línea Obs. automática:", "LineaObsAutomatica", 420);
        AddText(form, "% Gastos estructurales:", "GastosEstructurales", 90);
        AddText(form, "Reg. Mercantil:", "RegistroMercantil", 560);
        layout.Children.Add(Group("Datos adicionales", form));
        layout.Children.Add(AnagramaPanel());

        return layout;
    }

    /// <summary>
    /// Logo panel. It accepts an image three ways (picker button, drop onto the image, Ctrl+V on
    /// the image). Each way stores the file at the path from AnagramaParaGuardar and then refreshes
    /// the preview; the info line at the bottom says which file is shown.
    /// </summary>
    private Control AnagramaPanel()
    {
        var root = new DockPanel { MinHeight = 220 };

        var commands = new DockPanel { Margin = new Thickness(4) };

        var hint = new TextBlock
        {
            Text = T("Empresa.Anagrama.Ayuda", "Pulsa el botón, arrastra una imagen o pégala con Ctrl+V. Se guarda en la carpeta de esta empresa."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkBlue,
            VerticalAlignment = VerticalAlignment.Center
        };

        var pickButton = new Button
        {
            Content = "Pegar imagen/ruta",
            MinWidth = 130,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The async lambda catches everything inside, so a picker failure ends as a red status
        // line and never leaves the handler.
        pickButton.Click += async (_, _) =>
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // Without a top level or storage provider the click does nothing and shows no
                // message.
                if (topLevel?.StorageProvider == null) return;

                var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Seleccionar anagrama",
                    AllowMultiple = false
                });
                // Cancelling gives an empty list and FirstOrDefault gives null; a non-local item
                // gives a null path. In both cases nothing is saved and no status is shown.
                var path = files.FirstOrDefault()?.TryGetLocalPath();
                // The picker has no type filter here; SaveAnagramaFromPath rejects unsupported
                // extensions afterwards.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    SaveAnagramaFromPath(path);
            }
            catch (Exception ex)
            {
                Status($"Error seleccionando imagen: {ex.Message}", true);
            }
        };

        // The button is docked right before the hint is added, so the hint text fills the rest of
        // the row.
        DockPanel.SetDock(pickButton, Dock.Right);
        commands.Children.Add(pickButton);
        commands.Children.Add(hint);
        DockPanel.SetDock(commands, Dock.Top);
        root.Children.Add(commands);

        _anagramaInfo = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 4),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray
        };
        DockPanel.SetDock(_anagramaInfo, Dock.Bottom);
        root.Children.Add(_anagramaInfo);

        _anagramaImage = new Image
        {
            Stretch = Stretch.Uniform,
            MinHeight = 180,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        // A double tap opens the logo currently shown in the system's default program, through
        // OpenAnagrama.
        _anagramaImage.DoubleTapped += (_, _) => OpenAnagrama();

        // Drag & drop nativo sobre el control que mostrará/recibirá el anagrama.
        DragDrop.SetAllowDrop(_anagramaImage, true);
        // Handlers are added for both Direct and Bubble routing, so drag-over and drop events
        // reaching the image by either route are handled.
        _anagramaImage.AddHandler(
            DragDrop.DragOverEvent,
            AnagramaDragOver,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        _anagramaImage.AddHandler(
            DragDrop.DropEvent,
            AnagramaDrop,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Only Ctrl+V on the image triggers a paste. HasFlag checks Control alone, so Ctrl+Shift+V
        // also counts.
        _anagramaImage.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control))
                await PasteAnagramaAsync();
        };
        root.Children.Add(_anagramaImage);

        return Group("Anagrama", root);
    }

    /// <summary>
    /// Purchases and sales accounts sit side by side in a two-column grid, with the general
    /// accounting options in a group below.
    /// </summary>
    private Control ContabilidadTab()
    {
        var grid = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };

        var compras = FormPanel();
        AddText(compras, "Cuentas:", "SubCuentaCompras", 160);
        AddText(compras, "IVA:", "IvaCompras", 160);
        AddText(compras, "Descuentos:", "DescuentosCompras", 160);
        AddText(compras, "Contrapartida:", "ContrapartidaCompras", 160);
        AddText(compras, "I.R.P.F:", "IRPFCompras", 160);
        var gCompras = Group("Compras", compras);
        Grid.SetColumn(gCompras, 0);
        grid.Children.Add(gCompras);

        var ventas = FormPanel();
        AddText(ventas, "Cuentas:", "SubCuentaVentas", 160);
        AddText(ventas, "IVA:", "IvaVentas", 160);
        AddText(ventas, "Descuentos:", "DescuentosVentas", 160);
        AddText(ventas, "Contrapartida:", "ContrapartidaVentas", 160);
        AddText(ventas, "I.R.P.F:", "IRPFVentas", 160);
        var gVentas = Group("Ventas", ventas);
        Grid.SetColumn(gVentas, 1);
        grid.Children.Add(gVentas);

        var layout = new StackPanel { Spacing = 10 };
        layout.Children.Add(grid);
        // Wider label column (260) because these labels are longer than the default 210 allows.
        var rightPanel = FormPanel(260);
        AddText(rightPanel, "Número Dígitos Cuentas Contables:", "NumDigCuentas", 70);
        AddText(rightPanel, "Valoración Almacén Inicial:", "ExisI", 160);
        AddText(rightPanel, "Final:", "ExisF", 160);
        layout.Children.Add(Group("Opciones contables", rightPanel));

        return layout;
    }

    /// <summary>
    /// Decimal formats, which ValueToText shows with up to five decimals in the current culture,
    /// plus the rounding checkbox.
    /// </summary>
    private Control OpcionesTab()
    {
        var form = FormPanel();
        AddText(form, "Moneda base:", "CodMoneda", 90);
        AddText(form, "Formato Total:", "FormatoTotal", 90,
            ayuda: "Cuántos decimales llevan los TOTALES. Se escribe como el escalón más pequeño: 0,01 son dos decimales, 0,001 tres. Los importes van a dos y conviene dejarlo así: la AEAT los exige a dos y el validador de VERI*FACTU rechaza una factura con más.");
        AddText(form, "Formato SubTotal:", "FormatoSubTotal", 90,
            ayuda: "Igual que el de Total, para los subtotales.");
        AddText(form, "Formato Cantidad:", "FormatoCantidad", 90,
            ayuda: "Cuántos decimales llevan las CANTIDADES: 0,1 uno, 0,01 dos, 0,001 tres. Esto sí se puede cambiar sin tocar nada fiscal — a la AEAT no le viajan las cantidades, solo base, cuota y total. Es lo que hay que poner a 0,001 para trabajar en centímetros o en kilos con tres decimales. Desde la release729 el PAPEL también lo respeta, en los campos del impreso que declaran la ranura «Cantidad».");
        AddText(form, "Formato Precio:", "FormatoPrecio", 90,
            ayuda: "Cuántos decimales lleva el PRECIO unitario. Puede llevar más de dos sin problema fiscal (el precio unitario no viaja a la AEAT), pero la base y el total que salen de él sí se redondean a dos.");
        // Marcada = se redondea a los decimales configurados; desmarcada = se
        // guarda el dato tal cual venga. Esto gobierna cantidades y precios,
        // NO los importes fiscales: base, cuota y total se redondean siempre a
        // dos decimales. Lo guardado no cambia, solo el rotulo.
        AddCheck(form, "Redondear a los decimales configurados aquí arriba", "Redondeo",
            "Marcada (lo normal), las cantidades y los precios se redondean a los decimales de arriba. Desmarcada se guardan tal cual vengan.\n\n" +
            "⚠ Esta casilla NO manda sobre los importes fiscales: la base, la cuota y el total se redondean siempre a dos decimales, porque lo exige la AEAT.\n\n" +
            "Hasta la release728 esta casilla se llamaba «NO Redondear a 2 decimales» y decía lo contrario de lo que hace: lo guardado no ha cambiado, solo el rótulo, que estaba mal.");

        return Group("Formatos de visualización según moneda base", form);
    }

    /// <summary>
    /// La cuenta de correo de la empresa (AccessConfiguracionCorreoRepository): la que se usa
    /// cuando el usuario no tiene la suya y la del servicio de WhatsApp.
    /// </summary>
    private Control CorreoTab()
    {
        // The SMTP password field is registered as secret, so it is masked and decrypted on load.
        var form = FormPanel();
        AddText(form, "Servidor SMTP:", "SMTPServer", 260);
        AddText(form, "Puerto SMTP:", "PuertoSMTP", 80);
        AddCheck(form, "Conexión segura (SSL/TLS)", "SSLSmtp");
        AddText(form, "Nombre del remitente:", "De", 380);
        AddText(form, "Correo del remitente:", "DeMail", 380);
        AddText(form, "Usuario:", "UsuarioMail", 380);
        AddText(form, "Contraseña:", "PassUsuario", 260, true);
        AddText(form, "Con copia a:", "ConCopia", 380);
        AddText(form, "Con copia oculta a:", "ConCopiaOculta", 380);
        AddText(form, "Asunto:", "Asunto", 380);
        AddText(form, "Carpeta de los PDF:", "RutaGenPDF", 380);
        return Group("Cuenta de correo de la empresa", form);
    }

    private Control RgpdTab()
    {
        // Fields LOPD1 to LOPD15, with a narrow 70-pixel label column. Unlike the other tabs, the
        // form is returned without a group box around it.
        var form = FormPanel(70);
        for (var i = 1; i <= 15; i++)
            AddText(form, $"LOPD {i}:", $"LOPD{i}", 760);
        return form;
    }

    private Control ImportarFacturasIaTab()
    {
        // The AI import keys: the endpoint is a plain field, and the key is registered as secret,
        // so it is masked and decrypted on load.
        var form = FormPanel(320);
        var nota = new TextBlock
        {
            Text = "Copia aquí el \"Extremo\" (Endpoint) y una de las dos claves de tu recurso de Azure AI Document Intelligence (Azure Portal > tu recurso > Claves y punto de conexión). Hace falta para poder usar \"Compras > Importar factura proveedor (PDF/imagen, IA)\".",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 0, 0, 10)
        };
        form.Children.Add(nota);
        AddText(form, "Extremo (Endpoint):", "AzureDiEndpoint", 420);
        AddText(form, "Clave (Key):", "AzureDiKey", 420, true);
        return Group("Importar Facturas (IA)", form);
    }

    /// <summary>
    /// WhatsApp link settings. The three credential fields are secret, and the test button checks
    /// the connection with what is typed.
    /// </summary>
    private Control WhatsAppTab()
    {
        var form = FormPanel(320);
        form.Children.Add(new TextBlock
        {
            Text = LanguageService.T("SoporteWhatsApp.Empresa.Nota", "La conexión con WhatsApp. La dirección y la clave del relé te las da quien lo administra; el resto sale de la cuenta de Meta de esta empresa. El servicio se arranca aparte y mira esta pestaña en cada vuelta: al desmarcar la casilla deja de atender."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 0, 0, 10)
        });
        AddCheck(form, LanguageService.T("SoporteWhatsApp.Empresa.Activo", "Atender mensajes de WhatsApp"), "WhatsAppActivo");
        AddText(form, LanguageService.T("SoporteWhatsApp.Empresa.ReleUrl", "Dirección del relé:"), "WhatsAppReleUrl", 420);
        AddText(form, LanguageService.T("SoporteWhatsApp.Empresa.ReleClave", "Clave del relé:"), "WhatsAppReleClave", 420, true);
        AddText(form, LanguageService.T("SoporteWhatsApp.Empresa.PhoneId", "Identificador del número (Meta):"), "WhatsAppPhoneNumberId", 220);
        AddText(form, LanguageService.T("SoporteWhatsApp.Empresa.Token", "Token de acceso (Meta):"), "WhatsAppToken", 420, true);
        AddText(form, LanguageService.T("SoporteWhatsApp.Empresa.Secreto", "Secreto de la aplicación (Meta):"), "WhatsAppSecreto", 420, true);

        var resultado = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 760, Margin = new Thickness(0, 8, 0, 0) };
        var boton = new Button { Content = LanguageService.T("SoporteWhatsApp.Empresa.Probar", "Probar la conexión"), Margin = new Thickness(0, 8, 0, 0) };
        // The test reads the boxes as they are now, saved or not and in consult mode too, and
        // always passes true as the first argument, whether or not the "active" checkbox is
        // ticked. The button stays disabled during the await, and the finally re-enables it
        // whichever way ProbarAsync ends.
        boton.Click += async (_, _) =>
        {
            boton.IsEnabled = false;
            resultado.Text = LanguageService.T("SoporteWhatsApp.Empresa.Probando", "Probando…");
            try
            {
                // Looks up a registered TextBox by key and returns its trimmed text. A key not in
                // _editors throws KeyNotFoundException; a control that is not a TextBox, or a null
                // text, gives an empty string.
                string campo(string nombre) => (_editors[nombre] as TextBox)?.Text?.Trim() ?? string.Empty;
                resultado.Text = await PruebaConexionWhatsApp.ProbarAsync(new ConfiguracionServicioWhatsApp(
                    true,
                    campo("WhatsAppReleUrl"),
                    campo("WhatsAppReleClave"),
                    campo("WhatsAppPhoneNumberId"),
                    campo("WhatsAppToken"),
                    campo("WhatsAppSecreto")));
            }
            finally
            {
                boton.IsEnabled = true;
            }
        };
        form.Children.Add(boton);
        form.Children.Add(resultado);
        return Group(LanguageService.T("SoporteWhatsApp.Empresa.Pestana", "WhatsApp WELBEVIO"), form);
    }

    /// <summary>
    /// Pestaña VERI*FACTU. Muestra el estado de la configuracion oficial de la
    /// empresa y su entorno AEAT, los valores por defecto de lo que se declara,
    /// el productor y el certificado electrónico.
    /// </summary>
    private Control RegistroOficialTab()
    {
        // Builds the VERI*FACTU tab from top to bottom: status and notice labels, environment
        // buttons, default exemption cause, operation key and description, ticket limit, read-only
        // producer data with the data warnings, certificate panel and the button for the records
        // window. Labels and buttons are left empty here and are filled by
        // RefrescarRegistroOficial.
        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 10, MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };

        _vfEstado = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        _vfAviso = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateGray };
        panel.Children.Add(_vfEstado);
        panel.Children.Add(_vfAviso);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Cada factura de venta (también el ticket del TPV, la rectificativa y la sustitutiva) recibe su número oficial, genera su registro encadenado, se envía a la AEAT y se imprime con el código QR. No hay forma de emitir una factura sin registro."
        });

        // Los dos entornos, con su responsabilidad. El paso a Producción es el
        // punto sin retorno de toda la puesta en marcha: a partir de ahí las
        // facturas valen.
        {
            var entornoPanel = new StackPanel { Spacing = 8 };
            entornoPanel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text =
                    "• Pruebas: los registros van al entorno de pruebas de la AEAT. No tienen validez " +
                    "legal y el QR no encuentra la factura. Úsalo solo con datos de prueba: antes de " +
                    "la fecha de obligación o en una copia de la empresa.\n" +
                    "• Producción: facturas reales, registradas de verdad en la AEAT.\n\n" +
                    "Cada entorno tiene su propia cadena. El paso a Producción es definitivo en cuanto " +
                    "se envíe el primer registro. Una empresa nueva empieza en Pruebas."
            });

            // Both environment buttons go through CambiarEntornoAsync, which asks for confirmation
            // before calling the repository.
            _vfPasarProduccion = new Button
            {
                Content = "Pasar a Producción…",
                Background = new SolidColorBrush(Color.Parse("#B91C1C")),
                Foreground = Brushes.White
            };
            _vfVolverPruebas = new Button { Content = "Volver a Pruebas" };

            _vfPasarProduccion.Click += async (_, _) => await CambiarEntornoAsync(EntornoAeat.Produccion);
            _vfVolverPruebas.Click += async (_, _) => await CambiarEntornoAsync(EntornoAeat.Pruebas);

            var botones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            botones.Children.Add(_vfPasarProduccion);
            botones.Children.Add(_vfVolverPruebas);
            entornoPanel.Children.Add(botones);
            panel.Children.Add(Group("Entorno de la AEAT", entornoPanel));
        }

        // Causa de exención por defecto para el IVA al 0 %.
        var exentas = FormPanel(300);
        exentas.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 0, 0, 6),
            Text =
                "Si la empresa hace operaciones exentas de IVA (por ejemplo formación o sanidad, art. 20 de la Ley del IVA), " +
                "elige aquí la causa: se aplicará a las facturas con IVA al 0 % de clientes normales. Déjalo en blanco si no hay operaciones exentas.\n" +
                "E1: art. 20 (educación, sanidad, servicios sociales…) · E2: art. 21 (exportaciones) · E3: art. 22 · E4: arts. 23 y 24 · " +
                "E5: art. 25 (entregas intracomunitarias) · E6: otras causas.\n" +
                "Los clientes intracomunitarios, de fuera de la UE o con inversión del sujeto pasivo ya se tratan solos según su ficha."
        });
        // The first value is the empty string, so "no exemption" is both a choice and the fallback
        // SetComboValue picks when the stored code matches none of the items.
        AddCombo(exentas, "Causa de exención para el IVA 0 %:", "CausaExencionPorDefecto", 90, "", "E1", "E2", "E3", "E4", "E5", "E6");
        panel.Children.Add(Group("Operaciones exentas", exentas));

        // Clave y descripción de la operación que viajan en cada registro.
        var declaracion = FormPanel(300);
        declaracion.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 0, 0, 6),
            Text =
                "La CLAVE DE OPERACIÓN dice en qué régimen de IVA factura esta empresa. La inmensa mayoría son «01, régimen general» " +
                "y no hay que tocar nada. Cámbiala solo si el asesor te dice cuál: los casos que más aparecen son el criterio de caja (07) " +
                "y el arrendamiento de local de negocio (11).\n" +
                "Las exportaciones seguirán yendo con su clave 02 aunque aquí pongas otra cosa: eso lo exige la AEAT y no es una preferencia.\n\n" +
                "Los nombres son los de la lista L8A (la del IVA) del «Documento Diseño de registro de facturación» v1.0 (28/10/2024), " +
                "pestaña 6)Listas. Ojo: la lista del IGIC (L8B) NO dice lo mismo —la 17, la 18 y la 19, entre otras, significan otra cosa " +
                "en Canarias—, y aquí se ofrece la del IVA porque es con el impuesto con el que emite solvaDor."
        });
        // The combo lists display texts from ParaElegir. LoadData turns the stored code into its
        // text, and SaveDataAsync turns the chosen text back into a code, both keyed on
        // EsClaveOperacion.
        AddCombo(declaracion, "Clave de operación:", "ClaveOperacionPorDefecto", 420, ClaveOperacionVerifactu.ParaElegir().ToArray());
        declaracion.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 8, 0, 6),
            Text =
                "La DESCRIPCIÓN DE LA OPERACIÓN va dentro de cada registro y la ve la AEAT. Si la dejas en blanco, se manda " +
                "«Venta de bienes o prestacion de servicios». Pon aquí lo que describa tu actividad (por ejemplo «Venta de material " +
                "de oficina» o «Servicios de asesoría»). Cada factura puede llevar la suya propia, y entonces manda la de la factura."
        });
        // A blank description is saved as an empty string.
        AddText(declaracion, "Descripción de la operación:", "DescripcionOperacionPorDefecto", 420);
        panel.Children.Add(Group("Qué se declara en cada registro", declaracion));

        // Tope de la factura simplificada.
        var ticket = FormPanel(300);
        ticket.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 0, 0, 6),
            Text =
                "Hasta cuánto se puede emitir un TICKET (factura simplificada), con el IVA incluido.\n\n" +
                "⚠ No son 3.000 € siempre, y esto se cree mal muy a menudo. El artículo 4 del RD 1619/2012 pone 400 € como norma " +
                "general, para cualquier actividad, y 3.000 € SOLO para estas:\n" +
                string.Join("\n", FacturaSimplificada.ActividadesConTopeDe3000.Select(actividad => "   · " + actividad)) +
                "\n\nSi tu actividad no está en esa lista, déjalo en 400. Por encima del tope el programa no deja emitir el ticket " +
                "y pide factura completa, que es lo que toca."
        });
        // Stored as the strings "400" or "3000". A stored value that matches neither, such as
        // "1000", shows as "400" because SetComboValue falls back to index 0.
        AddCombo(ticket, "Tope de la factura simplificada:", "TopeFacturaSimplificada", 140, "400", "3000");
        panel.Children.Add(Group("El ticket (factura simplificada)", ticket));

        // Productor VERI*FACTU: son los datos declarados en Ayuda → Declaración
        // responsable, iguales en todas las empresas: se ven aquí y no se
        // pueden cambiar.
        var productor = FormPanel(300);
        productor.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 0, 0, 6),
            Text =
                "Cada registro que se envía a la AEAT lleva, además de los datos de la empresa que " +
                "factura, los de quien hace el programa (el productor). Son los de la declaración " +
                "responsable del programa (Ayuda → Declaración responsable), iguales en todas las " +
                "empresas, y no se pueden cambiar. El nº de instalación lo genera el programa solo."
        });
        // The producer name and NIF are read once, when the tab is built, into read-only boxes
        // that are not in _editors, so the toolbar never loads or saves them.
        foreach (var (etiqueta, valor) in new[]
                 {
                     ("Productor (nombre fiscal):", DatosProductorSif.Actual.NombreRazon),
                     ("Productor (NIF):", DatosProductorSif.Actual.Nif)
                 })
        {
            var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            fila.Children.Add(new TextBlock { Text = etiqueta, Width = 300, VerticalAlignment = VerticalAlignment.Center });
            fila.Children.Add(new TextBox { Width = 420, IsReadOnly = true, Text = valor });
            productor.Children.Add(fila);
        }
        var instalacion = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        instalacion.Children.Add(new TextBlock { Text = "Nº de instalación:", Width = 300, VerticalAlignment = VerticalAlignment.Center });
        // Read-only; RefrescarRegistroOficial fills it from the company database and clears it if
        // that read fails.
        _vfNumeroInstalacion = new TextBox { Width = 260, IsReadOnly = true };
        instalacion.Children.Add(_vfNumeroInstalacion);
        productor.Children.Add(instalacion);
        // Hidden until PintarReparosDatos finds at least one issue in the fiscal data.
        _vfReparosDatos = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false
        };
        productor.Children.Add(_vfReparosDatos);
        panel.Children.Add(Group("Productor del programa", productor));

        // Certificado electrónico: sin él no se puede llamar al servicio de la
        // AEAT y, por tanto, no se envía nada.
        var certificadoPanel = new StackPanel { Margin = new Thickness(12), Spacing = 8 };
        certificadoPanel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 760,
            Text = "Para enviar a la AEAT hace falta un certificado electrónico en fichero .pfx (o .p12) " +
                   "CON su clave privada. Sirve el certificado de la empresa (representante o sello) o el " +
                   "de una persona apoderada para presentar por ese NIF. release534: OJO, el NIF del " +
                   "certificado NO tiene que ser el mismo que el de la empresa, y no hay que cambiar el de " +
                   "la empresa para que coincidan. Lo que hace falta es que la AEAT admita a esa persona " +
                   "para presentar por el NIF de la empresa. Cambiar el NIF de una empresa que ya ha " +
                   "facturado rompe la cadena de VERI*FACTU.\n" +
                   "Al exportarlo desde el navegador hay que marcar la opción de exportar la clave privada.\n" +
                   "La contraseña se guarda cifrada, no a la vista; aun así, el certificado debe estar en un sitio con el acceso controlado.\n" +
                   "release527: la RUTA del fichero se guarda en la empresa y la heredan todos los puestos, así que lo normal es dejar el .pfx en una carpeta del servidor (por ejemplo \\\\servidor\\certificados\\empresa.pfx) y configurarla una sola vez. Quien no tenga permiso en esa carpeta no podrá enviar.\n" +
                   "La CONTRASEÑA no se comparte nunca: se escribe una vez en cada ordenador y se queda cifrada ahí (fichero certificados_aeat.json, junto al programa). Es decir, para enviar hacen falta dos cosas: permiso en la carpeta y haber dado de alta la contraseña en ese puesto."
        });

        var rutaFila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        rutaFila.Children.Add(new TextBlock { Text = "Fichero del certificado:", Width = 300, VerticalAlignment = VerticalAlignment.Center });
        _vfCertificadoRuta = new TextBox { Width = 360 };
        rutaFila.Children.Add(_vfCertificadoRuta);
        var rutaBuscar = new Button { Content = "…", Width = 40 };
        rutaBuscar.Click += async (_, _) => await BuscarCertificadoAsync();
        rutaFila.Children.Add(rutaBuscar);
        certificadoPanel.Children.Add(rutaFila);

        var claveFila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        claveFila.Children.Add(new TextBlock { Text = "Contraseña del certificado:", Width = 300, VerticalAlignment = VerticalAlignment.Center });
        // The password box shows '*' for every character typed.
        _vfCertificadoPassword = new TextBox { Width = 260, PasswordChar = '*' };
        claveFila.Children.Add(_vfCertificadoPassword);
        certificadoPanel.Children.Add(claveFila);

        var certificadoBotones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var guardarCert = new Button { Content = "Guardar el certificado" };
        guardarCert.Click += async (_, _) => await GuardarCertificadoAsync();
        var probarCert = new Button { Content = "Probar el certificado" };
        probarCert.Click += async (_, _) => await ProbarCertificadoAsync();
        certificadoBotones.Children.Add(guardarCert);
        certificadoBotones.Children.Add(probarCert);
        certificadoPanel.Children.Add(certificadoBotones);

        _vfCertificadoEstado = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 760, Foreground = Brushes.DarkSlateGray };
        certificadoPanel.Children.Add(_vfCertificadoEstado);
        panel.Children.Add(Group("Certificado electrónico para la AEAT", certificadoPanel));

        var cadena = new Button { Content = "Ver registros y comprobar la cadena…", Margin = new Thickness(0, 4, 0, 0) };
        // Opens the records and chain window modally over this one and waits until it closes.
        cadena.Click += async (_, _) => await new RegistrosVerifactuWindow().ShowDialog(this);
        panel.Children.Add(cadena);

        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Text = "Con VERI*FACTU cada factura de venta se valida, recibe su número oficial, genera su " +
                   "registro encadenado y se imprime con el QR. El envío a la AEAT se hace desde " +
                   "\"Ver registros y comprobar la cadena…\", con el botón \"Enviar a la AEAT\". Cada " +
                   "cambio queda apuntado en la Vitácora (tipo \"Registro oficial\")."
        });

        return panel;
    }

    /// <summary>
    /// Dice si la empresa tiene, o ha tenido, algún registro oficial.
    /// </summary>
    private bool HayRegistros()
    {
        // Any exception from the count is treated as "no records" and returns false.
        try { return _registroOficial.ContarRegistros() > 0; }
        catch (Exception) { return false; } // la pestaña puede esperar; no bloquear la edición
    }

    /// <summary>
    /// Refreshes everything the VERI*FACTU tab shows, in this order: status text and colour,
    /// notice, installation number, data warnings, certificate fields, then which environment
    /// button is enabled. The first Leer call is not guarded, so if it throws nothing else here
    /// runs and the exception goes to the caller; each later block has its own try.
    /// </summary>
    private void RefrescarRegistroOficial()
    {
        var estado = _registroOficial.Leer();

        _vfEstado.Text = ReglasRegistroOficial.Descripcion(estado);
        // Production status is shown in dark red, test status in black.
        _vfEstado.Foreground = estado.Entorno == EntornoAeat.Produccion ? Brushes.DarkRed : Brushes.Black;

        // When the database lacks the VERI*FACTU fields, the notice asks for the update instead of
        // the legal obligation text, and both environment buttons end up disabled below.
        _vfAviso.Text = estado.CamposDisponibles
            ? ReglasRegistroOficial.AvisoObligacion()
            : "Esta base de datos todavía no tiene los campos de VERI*FACTU, y sin ellos no se " +
              "puede emitir ninguna factura. Pulsa «Actualizar» en Seleccione empresa y vuelve a " +
              "abrir la empresa.";

        try
        {
            // Opens its own company connection just for this read; the using closes it at the end
            // of the try.
            using var conexion = AppSession.CrearConexionEmpresa();
            conexion.Open();
            var productor = RegistroOficialRepository.LeerProductorEnConexion(conexion);
            // The third item of the producer tuple is shown as the installation number.
            _vfNumeroInstalacion.Text = productor.Item3;
        }
        catch (Exception) { _vfNumeroInstalacion.Text = ""; }

        PintarReparosDatos();

        try
        {
            // LeerCertificado returns the shared path and this computer's password. The status
            // line then covers three cases: no path, a path with no password on this computer, or
            // both present (empty line).
            var (ruta, clave) = _registroOficial.LeerCertificado();
            _vfCertificadoRuta.Text = ruta;
            _vfCertificadoPassword.Text = clave;
            _vfCertificadoEstado.Text = ruta.Length == 0
                ? "Todavía no hay ningún certificado configurado: sin él no se puede enviar nada a la " +
                  "AEAT."
                : clave.Length == 0
                    ? "La ruta del certificado viene configurada para toda la empresa, pero en este " +
                      "ordenador todavía no se ha escrito la contraseña. Escríbela aquí y pulsa " +
                      "\"Guardar el certificado\": se queda cifrada solo en este puesto."
                    : "";
            _vfCertificadoEstado.Foreground = Brushes.DarkSlateGray;
        }
        catch (Exception) { /* el panel del certificado no debe bloquear la lectura de la empresa */ }

        // Solo se puede pasar a Producción si no hay registros en Pruebas, y
        // solo se puede volver a Pruebas desde Producción.
        var produccion = estado.Entorno == EntornoAeat.Produccion;
        // Holds the number of records in the test environment. It is counted only when the fields
        // exist and the company is not in Production, and stays 0 if the count throws.
        var sinFacturas = 0;
        if (estado.CamposDisponibles && !produccion)
        {
            try { sinFacturas = _registroOficial.ContarRegistros(EntornoAeat.Pruebas); }
            catch (Exception) { /* no es bloqueante */ }

            if (sinFacturas > 0)
                _vfEstado.Text += "\n" + ReglasRegistroOficial.MensajeYaHaFacturadoEnPruebas(sinFacturas);
        }
        // Examples: in Pruebas with fields and 0 test records, "Pasar a Producción" is enabled and
        // "Volver a Pruebas" is not. With 3 test records both are disabled and the message for 3
        // is appended to the status. In Production only "Volver a Pruebas" is enabled.
        _vfPasarProduccion.IsEnabled = estado.CamposDisponibles && !produccion && sinFacturas == 0;
        _vfVolverPruebas.IsEnabled = estado.CamposDisponibles && produccion;
    }

    /// <summary>
    /// Switches the AEAT environment after a yes/no dialog whose text depends on the direction. It
    /// refuses while the form is in edit mode. The repository call decides whether the switch is
    /// allowed, and its exception message is shown in an error dialog.
    /// </summary>
    private async Task CambiarEntornoAsync(EntornoAeat nuevo)
    {
        if (_editing)
        {
            Status("Termina antes la edición (Aceptar o Cancelar).", true);
            return;
        }

        var titulo = nuevo == EntornoAeat.Produccion ? "Pasar a Producción" : "Volver a Pruebas";
        var texto = nuevo == EntornoAeat.Produccion
            ? "⚠ A partir de ahora las facturas de esta empresa se registrarán DE VERDAD en la AEAT.\n\n" +
              "Hazlo solo con la empresa real, cuando ya tengas el certificado electrónico instalado, y " +
              "antes de su primera factura: una empresa que ya ha facturado en Pruebas no puede pasar a " +
              "Producción (las pruebas se hacen en otra empresa). En cuanto se envíe el primer registro, " +
              "ya no se podrá volver a Pruebas.\n\n" + "¿Continuar?"
            : "La empresa vuelve al entorno de Pruebas. Solo es posible porque todavía no se ha " +
              "enviado ningún registro a Producción.\n\n¿Continuar?";

        // Cancelling the dialog leaves everything untouched and writes no status.
        var confirmado = await DialogService.PreguntarSiNoAsync(this, titulo, texto,
            nuevo == EntornoAeat.Produccion ? "Pasar a Producción" : "Volver a Pruebas", "Cancelar");
        if (!confirmado)
            return;

        try
        {
            // CambiarEntorno returns the resulting state, which is shown in the status line after
            // the tab is refreshed.
            var resultado = _registroOficial.CambiarEntorno(nuevo);
            RefrescarRegistroOficial();
            Status(ReglasRegistroOficial.Descripcion(resultado), false);
        }
        catch (Exception ex)
        {
            RefrescarRegistroOficial(); // el estado pudo cambiar mientras tanto
            await DialogService.MostrarErrorAsync(this, titulo, ex.Message);
        }
    }

    /// <summary>
    /// Revisa los datos fiscales de la empresa y escribe justo debajo del
    /// productor lo que no puede ir o conviene mirar antes de emitir.
    /// </summary>
    private void PintarReparosDatos()
    {
        // Rebuilds the warning text from RevisarDatosFiscales on every refresh. An empty list
        // hides and clears the panel, so warnings from an earlier load do not stay on screen.
        try
        {
            // Guards a call made before RegistroOficialTab has created the label.
            if (_vfReparosDatos == null) return;

            var reparos = _envioVerifactu.RevisarDatosFiscales();
            if (reparos.Count == 0)
            {
                _vfReparosDatos.IsVisible = false;
                _vfReparosDatos.Text = "";
                return;
            }

            // One serious issue is enough to switch the heading to "cannot issue" and the colour
            // to dark red. Serious lines get "• ", the rest "· ". With only minor issues the text
            // is orange.
            var grave = reparos.Exists(r => r.EsGrave);
            var sb = new System.Text.StringBuilder();
            sb.Append(grave
                ? "Con estos datos NO se puede emitir con VERI*FACTU:"
                : "Estos datos conviene mirarlos (no impiden emitir):");
            foreach (var r in reparos)
                sb.Append(Environment.NewLine).Append(r.EsGrave ? "• " : "· ").Append(r);
            sb.Append(Environment.NewLine).Append(Environment.NewLine);
            sb.Append("La AEAT no valida un NIF suelto: valida el NIF JUNTO CON EL NOMBRE contra su censo. ");
            sb.Append("El nombre tiene que ser el que figura ahí para ese NIF, no uno parecido.");

            _vfReparosDatos.Text = sb.ToString();
            _vfReparosDatos.Foreground = grave ? Brushes.DarkRed : Brushes.DarkOrange;
            _vfReparosDatos.IsVisible = true;
        }
        catch (Exception)
        {
            // Un panel de diagnostico no puede tumbar la ventana.
        }
    }

    /// <summary>
    /// Only fills the path box; nothing is stored until "Guardar el certificado" is pressed.
    /// </summary>
    private async Task BuscarCertificadoAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Certificado electrónico (.pfx / .p12)",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Certificado con clave privada") { Patterns = new[] { "*.pfx", "*.p12" } },
                new FilePickerFileType("Todos los ficheros") { Patterns = new[] { "*" } }
            }
        });
        // A cancelled picker returns an empty list and leaves the box as it was.
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
            _vfCertificadoRuta.Text = path;
    }

    /// <summary>
    /// Tests the path and password as typed in the boxes, not the saved ones. An expired
    /// certificate is shown in red with a warning prefix and suffix, a valid one in green, and both
    /// get the note that opening the file does not prove the AEAT will accept it.
    /// </summary>
    private async Task ProbarCertificadoAsync()
    {
        try
        {
            var datos = _envioVerifactu.ProbarCertificado(_vfCertificadoRuta.Text ?? "", _vfCertificadoPassword.Text ?? "");
            _vfCertificadoEstado.Foreground = datos.Caducado ? Brushes.DarkRed : Brushes.DarkGreen;
            _vfCertificadoEstado.Text = (datos.Caducado ? "⚠ " : "") + datos.Resumen()
                + (datos.Caducado ? " — la AEAT no lo admitirá." : "")
                + "\nOjo: que el certificado se abra no significa que la AEAT "
                + "admita a esa persona para presentar por el NIF de la empresa. Eso solo se "
                + "sabe con el primer envío de verdad.";
        }
        catch (Exception ex)
        {
            // Any failure to open the certificate, such as a wrong password or a missing file,
            // shows the exception message in red.
            _vfCertificadoEstado.Foreground = Brushes.DarkRed;
            _vfCertificadoEstado.Text = ex.Message ?? "";
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Saves the path and password through the repository. A non-empty returned notice means the
    /// save was local to this computer only: it goes to the status line and an error dialog. After
    /// either outcome the certificate is tested, so the user sees its details straight away.
    /// </summary>
    private async Task GuardarCertificadoAsync()
    {
        try
        {
            var aviso = _registroOficial.GuardarCertificado(_vfCertificadoRuta.Text ?? "", _vfCertificadoPassword.Text ?? "");
            if (aviso.Length > 0)
            {
                Status("Certificado guardado solo en este ordenador.", false);
                await DialogService.MostrarErrorAsync(this, "Certificado", aviso);
            }
            else
            {
                Status("Certificado guardado: la ruta, para toda la empresa; la contraseña, solo en este ordenador.", false);
            }
            await ProbarCertificadoAsync();
        }
        catch (Exception ex)
        {
            _vfCertificadoEstado.Foreground = Brushes.DarkRed;
            _vfCertificadoEstado.Text = ex.Message ?? "";
            await DialogService.MostrarErrorAsync(this, "Certificado", ex.Message);
        }
    }

    /// <summary>
    /// The label width is kept in the panel's Tag; AddText and AddCombo read it back, so every row
    /// in one form lines up. The default is 210.
    /// </summary>
    private StackPanel FormPanel(double labelWidth = 210)
    {
        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        panel.Tag = labelWidth;
        return panel;
    }

    /// <summary>
    /// Adds a label and TextBox row. The box starts read-only, and SetEditing turns that off and
    /// on. A help text becomes the row's tooltip.
    /// </summary>
    private void AddText(StackPanel panel, string label, string field, double width, bool esSecreto = false, string? ayuda = null)
    {
        // A panel whose Tag is not a double, one not made by FormPanel, gets the 210 default.
        var labelWidth = panel.Tag is double lw ? lw : 210;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (!string.IsNullOrWhiteSpace(ayuda)) ToolTip.SetTip(row, ayuda);
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = labelWidth,
            VerticalAlignment = VerticalAlignment.Center
        });
        var editor = new TextBox { Width = width, IsReadOnly = true };
        if (esSecreto)
        {
            // A secret field is masked with '●' and recorded in _secretFields, so LoadData knows
            // to decrypt it.
            editor.PasswordChar = '●'; // máscara, el dato se desencripta al cargar
            _secretFields.Add(field);
        }
        // The indexer replaces any earlier editor registered under the same key.
        _editors[field] = editor;
        row.Children.Add(editor);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Adds a checkbox that starts disabled until edit mode. With help text, the box is put in a
    /// Border and the tooltip is set on both the checkbox and the Border; without help it goes into
    /// the panel directly.
    /// </summary>
    private void AddCheck(StackPanel panel, string label, string field, string? ayuda = null)
    {
        var editor = new CheckBox { Content = label, IsEnabled = false };
        if (!string.IsNullOrWhiteSpace(ayuda))
            ToolTip.SetTip(editor, ayuda);
        _editors[field] = editor;
        _boolFields.Add(field);
        if (string.IsNullOrWhiteSpace(ayuda))
        {
            panel.Children.Add(editor);
            return;
        }

        var holder = new Border { Child = editor };
        ToolTip.SetTip(holder, ayuda);
        panel.Children.Add(holder);
    }

    /// <summary>
    /// Adds a label and read-only combo row. The first value is preselected, so before any load, or
    /// after an empty stored value with no match, the combo shows values[0].
    /// </summary>
    private void AddCombo(StackPanel panel, string label, string field, double width, params string[] values)
    {
        var labelWidth = panel.Tag is double lw ? lw : 210;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = labelWidth,
            VerticalAlignment = VerticalAlignment.Center
        });
        var combo = new ComboBox { Width = width, IsEnabled = false, ItemsSource = values };
        if (values.Length > 0) combo.SelectedIndex = 0;
        _editors[field] = combo;
        row.Children.Add(combo);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Shared group box with a header, used to frame each form.
    /// </summary>
    private static GroupBox Group(string header, Control content) => new()
    {
        Header = header,
        Content = content,
        Margin = new Thickness(6),
        Padding = new Thickness(8)
    };

    /// <summary>
    /// Nuevo does the same as Editar: it unlocks the current record and creates no blank one.
    /// Cancelar reloads from the repository, which also puts the form back in consult mode, and
    /// then sets consult mode again explicitly.
    /// </summary>
    private void WireToolbar()
    {
        _toolbar.EditarButton.Click += (_, _) => SetEditing(true);
        _toolbar.NuevoButton.Click += (_, _) => SetEditing(true);
        _toolbar.RefrescarButton.Click += (_, _) => LoadData();
        _toolbar.AceptarButton.Click += async (_, _) => await SaveDataAsync();
        _toolbar.CancelarButton.Click += (_, _) =>
        {
            LoadData();
            SetEditing(false);
        };
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// Fills each registered editor from the repository dictionary by control type. A key missing
    /// from the dictionary leaves value null, which gives an empty box, an unticked checkbox or the
    /// combo's fallback item.
    /// </summary>
    private void LoadData()
    {
        try
        {
            var values = _repository.Load();
            foreach (var pair in _editors)
            {
                // TryGetValue leaves value null when the key is absent; the result is not checked
                // on purpose.
                values.TryGetValue(pair.Key, out var value);
                if (pair.Value is TextBox textBox)
                {
                    var texto = ValueToText(value);
                    if (_secretFields.Contains(pair.Key))
                        texto = AccessConfiguracionRepository.DesencriptarValor(texto); // muestra en claro para editar
                    textBox.Text = texto;
                    continue;
                }
                if (pair.Value is CheckBox checkBox) { checkBox.IsChecked = ValueToBool(value); continue; }
                if (pair.Value is ComboBox combo)
                {
                    var texto = ValueToText(value);
                    // La clave de operación se guarda como CODIGO de la AEAT y
                    // el desplegable muestra su TEXTO: se traduce al abrir.
                    if (EsClaveOperacion(pair.Key)) texto = ClaveOperacionVerifactu.TextoDeCodigo(texto);
                    // Example: a stored code that has a text in ClaveOperacionVerifactu is shown
                    // as that text; a text not among the items makes SetComboValue choose index 0.
                    SetComboValue(combo, texto);
                }
            }
            // After the editors: logo preview, VERI*FACTU tab, consult mode, then the final
            // status. Each of these writes the status line, so the last call wins and the line
            // reads "Configuración cargada." A throw in any of them skips the rest and shows the
            // error instead.
            RefreshAnagrama();
            RefrescarRegistroOficial();
            SetEditing(false);
            Status("Configuración cargada.");
        }
        catch (Exception ex)
        {
            Status($"Error cargando configuración: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Builds one value per registered editor: TextBox text (null becomes empty), checkbox as a
    /// bool (unset becomes false) and combo selection as a string. It checks the NIF change, saves,
    /// reloads the shared context and only then leaves edit mode.
    /// </summary>
    private async Task SaveDataAsync()
    {
        try
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in _editors)
            {
                if (pair.Value is TextBox textBox)
                    values[pair.Key] = textBox.Text ?? string.Empty;
                else if (pair.Value is CheckBox checkBox)
                    values[pair.Key] = checkBox.IsChecked == true;
                else if (pair.Value is ComboBox combo)
                {
                    // El combo muestra el TEXTO DEL CODIGO y el campo guarda el
                    // CODIGO: se resuelve aqui al guardar.
                    var elegido = combo.SelectedItem?.ToString() ?? string.Empty;
                    // Only the operation key combo is turned from display text back to its AEAT
                    // code; every other combo saves its text as it stands.
                    values[pair.Key] = EsClaveOperacion(pair.Key)
                        ? ClaveOperacionVerifactu.CodigoDeLoElegido(elegido)
                        : elegido;
                }
            }

            // Cambiar el NIF con registros VERI*FACTU ya emitidos rompe la
            // cadena, que es POR NIF: se avisa y se pide confirmación.
            if (!await SePuedeCambiarElNifAsync(values))
                return;

            // Save and RecargarAsync run only after the NIF check allows it. RecargarAsync reloads
            // the shared runtime context so the rest of the program sees the new values. If either
            // throws, SetEditing(false) is skipped and the form stays editable with an error
            // status.
            _repository.Save(values);
            await SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync();
            SetEditing(false);
            Status("Configuración guardada.");
        }
        catch (Exception ex)
        {
            Status($"Error guardando configuración: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Comprueba si el NIF que se está guardando difiere del que la empresa
    /// ya tiene, y en ese caso cuántos registros VERI*FACTU hay emitidos con
    /// el NIF anterior. Si hay alguno, avisa y pide confirmación, porque la
    /// cadena de VERI*FACTU es POR NIF: con el NIF nuevo la cadena arranca de
    /// cero.
    /// </summary>
    private async Task<bool> SePuedeCambiarElNifAsync(Dictionary<string, object?> values)
    {
        // Returns true to let the save go ahead, false when the user declines. It compares the
        // trimmed new NIF with the one the company has now, and asks only if that NIF already has
        // VERI*FACTU records.
        try
        {
            if (!values.TryGetValue("NIF", out var raw))
                // Sin NIF entre los valores a guardar no hay cambio que avisar.
                return true;

            // The new NIF is trimmed, so " B1 " and "B1" count as the same.
            var nuevo = (raw?.ToString() ?? "").Trim();
            string anterior;
            using (var conexion = AppSession.CrearConexionEmpresa())
            {
                conexion.Open();
                // The first item of the issuer tuple is taken as the current NIF. The connection
                // is opened and closed just for this read.
                anterior = RegistroOficialRepository.LeerEmisorEnConexion(conexion).Item1;
            }

            // Empresa nueva sin NIF todavia, o mismo NIF de antes: nada que avisar.
            if (anterior.Length == 0 || string.Equals(anterior, nuevo, StringComparison.OrdinalIgnoreCase))
                return true;

            // Returns the total number of records under the old NIF and how many of them are in
            // Production; with no records the change goes ahead without a question.
            var (total, produccion) = new AccessEnvioVerifactuRepository().ContarPorNif(anterior);
            if (total == 0)
                return true;

            var sb = new System.Text.StringBuilder();
            sb.Append($"Vas a cambiar el NIF de la empresa de {anterior} a ");
            sb.Append(nuevo.Length == 0 ? "(vacío)" : nuevo).Append(".\n\n");
            sb.Append($"Esta empresa ya tiene {total} registro(s) de VERI*FACTU emitidos con el NIF {anterior}");
            // Example: 5 records with 2 in Production reads "5 registro(s)… de los cuales 2 en
            // PRODUCCIÓN"; with 0 in Production it says all are in test.
            sb.Append(produccion > 0 ? $", de los cuales {produccion} en PRODUCCIÓN (facturas reales).\n\n" : " (todos en Pruebas).\n\n");
            sb.Append("Qué pasa si sigues adelante:\n\n");
            sb.Append("• Esos registros se quedan con el NIF antiguo. El envío a la AEAT busca los del NIF actual, ");
            sb.Append("así que los que todavía no hayan llegado no se enviarán nunca.\n");
            sb.Append("• La cadena de huellas de VERI*FACTU es POR NIF. Con el NIF nuevo empieza una cadena nueva, ");
            sb.Append("desde cero, sin relación con la anterior.\n");
            sb.Append("• Los registros que ya estén en la AEAT se quedan allí a nombre del NIF antiguo. Eso no se ");
            sb.Append("deshace desde aquí.\n\n");
            sb.Append("Si lo que quieres es que el NIF coincida con el del certificado: NO hace falta. ");
            sb.Append("El certificado solo tiene que estar autorizado a presentar por el NIF de la empresa ");
            sb.Append("(el titular, un apoderado o el sello de la sociedad); puede ser de otra persona.\n\n");
            sb.Append("¿Seguro que quieres cambiarlo?");

            var siguePulsado = await DialogService.PreguntarSiNoAsync(this, "Cambiar el NIF de la empresa",
                sb.ToString(), "Sí, cambiar el NIF", "No, dejarlo como está");
            if (!siguePulsado)
            {
                // Returning false stops SaveDataAsync before Save, so the form stays in edit mode
                // with every change still typed.
                Status("No se ha cambiado nada: el NIF se queda en " + anterior + ".");
                return false;
            }

            // El cambio se apunta siempre en la vitácora, con los totales.
            _vitacora.RegistrarRegistroOficial(
                $"CAMBIO DE NIF DE LA EMPRESA: {anterior} → {nuevo}. " +
                $"Había {total} registro(s) de VERI*FACTU con el NIF anterior ({produccion} en Producción). " +
                "La cadena de huellas del NIF nuevo empieza de cero.");
            // The log entry has already been written at this point, before the caller runs
            // _repository.Save.
            return true;
        }
        catch (Exception)
        {
            // La comprobación no debe impedir guardar la ficha si algo falla.
            return true;
        }
    }


    /// <summary>
    /// Sets the flag, the toolbar state and every registered editor together: TextBoxes change
    /// read-only, checkboxes and combos change enabled. Controls outside _editors, such as the
    /// certificate boxes, are not affected.
    /// </summary>
    private void SetEditing(bool editing)
    {
        _editing = editing;
        _toolbar.SetEditing(editing);
        foreach (var editor in _editors.Values)
        {
            if (editor is TextBox textBox) textBox.IsReadOnly = !editing;
            else if (editor is CheckBox checkBox) checkBox.IsEnabled = editing;
            else if (editor is ComboBox combo) combo.IsEnabled = editing;
        }
        Status(editing ? "Modo edición" : "Modo consulta");
    }

    /// <summary>
    /// Single status line; a later call replaces the earlier message and its colour.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// Turns a stored value into box text. Null gives empty, a bool gives "Sí" or "No", and float,
    /// double and decimal values go through decimal with up to five decimals in the current
    /// culture. For example 0.01 shows as "0,01" in a Spanish culture, 12.5000 as "12,5", and
    /// 0.1234567 rounds to "0,12346".
    /// </summary>
    private static string ValueToText(object? value)
    {
        if (value == null) return string.Empty;
        if (value is bool b) return b ? "Sí" : "No";
        if (value is float or double or decimal)
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                .ToString("0.#####", CultureInfo.CurrentCulture);
        }
        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// El campo que se guarda como CODIGO pero se muestra como TEXTO.
    /// </summary>
    private static bool EsClaveOperacion(string campo) =>
        string.Equals(campo, "ClaveOperacionPorDefecto", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Selects the item equal to value, ignoring case. With no match it falls back to index 0, or
    /// to -1 when the list is empty. The combos built here have a string array as ItemsSource, so
    /// they take the first branch.
    /// </summary>
    private static void SetComboValue(ComboBox combo, string value)
    {
        if (combo.ItemsSource is IEnumerable<string> values)
        {
            var lista = values.ToList();
            var index = lista.FindIndex(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
            combo.SelectedIndex = index >= 0 ? index : (lista.Count > 0 ? 0 : -1);
        }
        else
        {
            combo.SelectedItem = value;
        }
    }

    /// <summary>
    /// Only a real bool, "true", "1", "sí" or "si" (case ignored except for "1") count as ticked;
    /// null, "0", "-1", "no" or anything else give false.
    /// </summary>
    private static bool ValueToBool(object? value)
    {
        if (value is bool b) return b;
        var text = value?.ToString() ?? string.Empty;
        return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("1")
            || text.Equals("sí", StringComparison.OrdinalIgnoreCase) || text.Equals("si", StringComparison.OrdinalIgnoreCase);
    }

    private static string T(string clave, string porDefecto) => LanguageService.T(clave, porDefecto);

    /// <summary>
    /// Donde se guarda al pegar o al arrastrar: la carpeta de ESTA empresa si
    /// la tiene; si no, el sitio común del programa.
    /// </summary>
    private static (string Ruta, bool EsDeLaEmpresa) AnagramaParaGuardar()
    {
        // Order of preference: the active company's own folder, then the first old location
        // AnagramaDeLaEmpresa lists, then Listados/Anagrama.png under the program folder. The flag
        // is true only in the first case.
        var propio = AnagramaDeLaEmpresa.RutaParaGuardarEnLaEmpresaActiva();
        if (propio != null) return (propio, true);

        var viejo = AnagramaDeLaEmpresa.SitiosViejos().FirstOrDefault();
        return (viejo ?? Path.Combine(AppContext.BaseDirectory, "Listados", "Anagrama.png"), false);
    }

    private static string AnagramaPath
    {
        get
        {
            // Each read of this property creates the target folder if it is missing, so any caller
            // gets a path it can write to.
            var destino = AnagramaParaGuardar().Ruta;
            var carpeta = Path.GetDirectoryName(destino);
            if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);
            return destino;
        }
    }

    /// <summary>
    /// Muestra el anagrama que usa la empresa activa: el suyo si lo tiene; si
    /// no, el común del programa.
    /// </summary>
    private void RefreshAnagrama()
    {
        // Shows the company's own logo, or the shared one, or an empty image with a prompt that
        // names where a new one would be saved. Every branch writes the same message to the info
        // label and the status line.
        try
        {
            var en = AnagramaDeLaEmpresa.BuscarEnLaEmpresaActiva();

            if (en == null)
            {
                _anagramaImage.Source = null;
                _anagramaInfo.Text = T("Empresa.Anagrama.Ninguno", "Esta empresa todavía no tiene anagrama. Pulsa el botón, arrastra una imagen o pégala con Ctrl+V: se guardará en {0}.")
                    .Replace("{0}", AnagramaParaGuardar().Ruta);
                Status(_anagramaInfo.Text, true);
                return;
            }

            // ReadAllBytes reads the whole file and closes it, and the bitmap is decoded from the
            // in-memory copy.
            using var stream = new MemoryStream(File.ReadAllBytes(en.Ruta));
            _anagramaImage.Source = new Bitmap(stream);
            _anagramaInfo.Text = en.DeLaEmpresa
                ? T("Empresa.Anagrama.Propio", "Anagrama de esta empresa: {0}").Replace("{0}", en.Ruta)
                : T("Empresa.Anagrama.Comun", "Esta empresa todavía no tiene anagrama propio: se ve el común del programa ({0}). Si lo cambias, se guarda solo para esta empresa.").Replace("{0}", en.Ruta);
            Status(_anagramaInfo.Text, false);
        }
        catch (Exception ex)
        {
            _anagramaImage.Source = null;
            _anagramaInfo.Text = $"No se ha podido previsualizar Anagrama.png: {ex.Message}";
            Status(_anagramaInfo.Text, true);
        }
    }

    /// <summary>
    /// Opens the file that BuscarEnLaEmpresaActiva finds, the same one the preview shows, through
    /// the shell with UseShellExecute, so the system's default image program handles it.
    /// </summary>
    private void OpenAnagrama()
    {
        try
        {
            // Se abre el anagrama que se ve: el de la empresa o el común.
            var hallado = AnagramaDeLaEmpresa.BuscarEnLaEmpresaActiva();
            var path = hallado?.Ruta ?? string.Empty;
            // With no logo found, the path is empty, File.Exists is false, and only a status
            // message results.
            if (!File.Exists(path))
            {
                Status("No existe Anagrama.png todavía. Arrastra una imagen para crearlo.", true);
                return;
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status($"No se ha podido abrir Anagrama.png: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Accepts every drag as a copy without looking at the payload; the path and extension are
    /// checked on drop.
    /// </summary>
    private void AnagramaDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Takes the first path from the dropped data. An empty path or a file that does not exist is
    /// reported in the status line, and only a successful save marks the event handled.
    /// </summary>
    private void AnagramaDrop(object? sender, DragEventArgs e)
    {
        try
        {
            var path = TryGetPathFromDragEvent(e);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                Status("No se ha podido obtener una ruta de imagen del arrastre.", true);
                return;
            }
            SaveAnagramaFromPath(path);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            Status($"No se ha podido guardar el anagrama arrastrado: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Picker variant limited to image extensions. Unlike the button handler, it reports a missing
    /// storage provider and an empty selection in the status line.
    /// </summary>
    private async Task SeleccionarAnagramaAsync()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider == null)
            {
                Status("No se puede abrir el selector de archivos desde esta ventana.", true);
                return;
            }

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Seleccionar anagrama",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Imágenes") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp" } } }
            });

            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                Status("No se ha seleccionado ninguna imagen válida.", true);
                return;
            }
            SaveAnagramaFromPath(path);
        }
        catch (Exception ex)
        {
            Status($"Error seleccionando imagen: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Tries a file path from the clipboard first, then a bitmap. Only when neither works is the
    /// red "nothing compatible" status shown.
    /// </summary>
    private async Task PasteAnagramaAsync()
    {
        try
        {
            // Primero se intenta leer una ruta de archivo del portapapeles.
            var pastedPath = await TryGetClipboardPathAsync();
            if (!string.IsNullOrWhiteSpace(pastedPath) && File.Exists(pastedPath))
            {
                SaveAnagramaFromPath(pastedPath);
                return;
            }

            // Si el portapapeles trae una imagen, se guarda como anagrama.
            if (await TrySaveClipboardBitmapAsync())
            {
                RefreshAnagrama();
                StatusAnagramaGuardado();
                return;
            }

            Status("No hay una ruta o imagen compatible en el portapapeles.", true);
        }
        catch (Exception ex)
        {
            Status($"No se ha podido pegar el anagrama: {ex.Message}", true);
        }
    }

    // La lectura del payload de arrastre está unificada en
    // SolvaDor.Shared.Interfaz.RutasDeLoQueSeArrastra, que el resto del programa
    // comparte.
    private static string? TryGetPathFromDragEvent(DragEventArgs e) =>
        SolvaDor.Shared.Interfaz.RutasDeLoQueSeArrastra.PrimeraRuta(e);

    /// <summary>
    /// Reads clipboard text by reflection, trying a parameterless GetTextAsync and then GetText,
    /// whichever exists. A Task result is taken from its Result property. The first text that
    /// yields a path wins; otherwise it falls back to the clipboard's "File" format.
    /// </summary>
    private async Task<string?> TryGetClipboardPathAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return null;

        // GetTextAsync() o GetText(), según la versión, mediante reflexión.
        foreach (var methodName in new[] { "GetTextAsync", "GetText" })
        {
            var method = clipboard.GetType().GetMethod(methodName, Type.EmptyTypes);
            if (method == null) continue;
            var value = method.Invoke(clipboard, null);
            if (value is System.Threading.Tasks.Task task)
            {
                // ConfigureAwait(true) keeps the rest of the method on the UI thread, which later
                // writes to controls.
                await task.ConfigureAwait(true);
                value = task.GetType().GetProperty("Result")?.GetValue(task);
            }
            var path = SolvaDor.Shared.Interfaz.RutasDeLoQueSeArrastra.PrimeraRutaDeLoQueSea(value);
            if (!string.IsNullOrWhiteSpace(path)) return path;
        }

        // Para imágenes, algunas aplicaciones no ofrecen texto, sino DataFormats.File o Bitmap.
        return SolvaDor.Shared.Interfaz.RutasDeLoQueSeArrastra.PrimeraRutaDeLoQueSea(
            await TryGetClipboardDataByFormatAsync(clipboard, "File"));
    }

    /// <summary>
    /// Gets the clipboard's "Bitmap" data. An Avalonia Bitmap is saved through a temp file; any
    /// other object is handed to TryInvokeSave with the target path as a string. A missing
    /// clipboard or no data returns false.
    /// </summary>
    private async Task<bool> TrySaveClipboardBitmapAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return false;
        var value = await TryGetClipboardDataByFormatAsync(clipboard, "Bitmap");
        if (value == null) return false;
        if (value is Bitmap bitmap) return SaveBitmapAsPng(bitmap);
        return TryInvokeSave(value, AnagramaPath);
    }

    private static async Task<object?> TryGetClipboardDataByFormatAsync(object clipboard, string formatName)
    {
        // The DataFormats type is found by its assembly-qualified name. If the type or the named
        // static property is missing, the method returns null without touching the clipboard.
        var dataFormatsType = Type.GetType("Avalonia.Input.DataFormats, Avalonia.Base");
        var format = dataFormatsType?.GetProperty(formatName)?.GetValue(null);
        if (format == null) return null;

        // Se busca el GetDataAsync cuyo único parámetro admite el formato.
        var methods = clipboard.GetType().GetMethods().Where(m => m.Name == "GetDataAsync");
        foreach (var method in methods)
        {
            var parameters = method.GetParameters();
            // Calls the first GetDataAsync overload with one parameter whose type accepts the
            // format object, and returns its awaited result, or the plain return value if it is
            // not a Task.
            if (parameters.Length != 1 || !parameters[0].ParameterType.IsInstanceOfType(format)) continue;
            var value = method.Invoke(clipboard, new[] { format });
            if (value is System.Threading.Tasks.Task task)
            {
                await task.ConfigureAwait(true);
                return task.GetType().GetProperty("Result")?.GetValue(task);
            }
            return value;
        }
        return null;
    }

    /// <summary>
    /// Checks the extension, ignoring case, then writes the file to AnagramaPath and refreshes the
    /// preview and status. For example "Logo.JPG" gives ".jpg" and is accepted, while "logo.svg" is
    /// rejected with a status message and nothing is written.
    /// </summary>
    private void SaveAnagramaFromPath(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext is not ".png" && ext is not ".jpg" && ext is not ".jpeg" && ext is not ".bmp" && ext is not ".gif" && ext is not ".webp")
        {
            Status("Formato de imagen no soportado. Usa PNG, JPG, JPEG, BMP, GIF o WEBP si Avalonia lo permite.", true);
            return;
        }
        if (!TryConvertImageToPng(sourcePath, AnagramaPath))
        {
            Status("No se ha podido convertir la imagen a Anagrama.png.", true);
            return;
        }

        RefreshAnagrama();
        StatusAnagramaGuardado();
    }

    /// <summary>
    /// Muestra dónde se ha guardado y si, además, ha ido a la carpeta del
    /// programa (el caso en que la empresa no tiene carpeta propia y el
    /// anagrama es común a todas las que tampoco la tengan).
    /// </summary>
    private void StatusAnagramaGuardado()
    {
        var (ruta, deLaEmpresa) = AnagramaParaGuardar();
        Status(deLaEmpresa
            ? T("Empresa.Anagrama.Guardado", "Anagrama guardado para esta empresa: {0}").Replace("{0}", ruta)
            : T("Empresa.Anagrama.SinCarpeta", "Esta empresa no tiene carpeta propia (Permisos > Empresas): el anagrama se ha guardado en la carpeta del programa ({0}), común a todas las empresas que tampoco la tengan.").Replace("{0}", ruta),
            error: !deLaEmpresa);
    }

    /// <summary>
    /// Copies the source file's bytes unchanged to the target path through a ".tmp" sibling, then
    /// moves it into place. It returns true only if the target exists and is not empty; any
    /// exception gives false.
    /// </summary>
    private static bool TryConvertImageToPng(string sourcePath, string targetPngPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return false;
            var dir = Path.GetDirectoryName(targetPngPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // Se copia primero a un temporal y se renombra, para no dejar
            // un archivo a medias si la operación falla en mitad.
            var tempTarget = targetPngPath + ".tmp";
            // A temp file left over from an earlier attempt is removed before the copy.
            if (File.Exists(tempTarget)) File.Delete(tempTarget);
            File.Copy(sourcePath, tempTarget, true);
            // A zero-length copy counts as a failure; the existing target is left untouched, and
            // the empty temp file is removed on the next attempt.
            if (!File.Exists(tempTarget) || new FileInfo(tempTarget).Length == 0)
                return false;

            // The old target is deleted just before the move, since File.Move here is called
            // without overwrite.
            if (File.Exists(targetPngPath)) File.Delete(targetPngPath);
            File.Move(tempTarget, targetPngPath);

            return File.Exists(targetPngPath) && new FileInfo(targetPngPath).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Saves to the current AnagramaPath, which also creates its folder.
    /// </summary>
    private static bool SaveBitmapAsPng(Bitmap bitmap)
    {
        return SaveBitmapAsPng(bitmap, AnagramaPath);
    }

    /// <summary>
    /// Writes through TryInvokeSave into a ".tmp" file and replaces the target with an overwriting
    /// File.Move only when that succeeded. A false or an exception returns false and leaves the
    /// current logo unchanged.
    /// </summary>
    private static bool SaveBitmapAsPng(Bitmap bitmap, string targetPngPath)
    {
        try
        {
            // The bitmap is saved to a temp file first and only replaces the existing anagram
            // when the save succeeds. If no Save overload fits, the method returns false and the
            // current anagram stays as it was.
            var tempTarget = targetPngPath + ".tmp";
            bool ok;
            using (var stream = File.Create(tempTarget))
                ok = TryInvokeSave(bitmap, stream);
            if (!ok) return false;
            File.Move(tempTarget, targetPngPath, true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Finds a Save method by reflection: first an overload that takes exactly the target's runtime
    /// type, then the first one-parameter Save whose parameter accepts the target. It calls it and
    /// returns true. With no match, or if the call throws, it returns false.
    /// </summary>
    private static bool TryInvokeSave(object bitmapLike, object target)
    {
        try
        {
            var method = bitmapLike.GetType().GetMethod("Save", new[] { target.GetType() })
                ?? bitmapLike.GetType().GetMethods().FirstOrDefault(m => m.Name == "Save"
                    && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType.IsInstanceOfType(target));
            if (method == null) return false;
            method.Invoke(bitmapLike, new[] { target });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
