/*
 * Shows a maximized review window with the invoice fields read by the AI reader in editable boxes
 * on the left and the original file on the right, split by a draggable column. The left side
 * starts from the incoming FacturaeImportadaData plus defaults looked up by the read NIF (IRPF,
 * equivalence surcharge, counter-account) and each line account's cost centre. Live handlers keep
 * the currency warning and the base + VAT + surcharge check in step with the boxes. Continuar
 * validates, rebuilds a new FacturaeImportadaData from the boxes and line rows, and closes with it
 * as the dialog result; Cancelar closes with null.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Facturae;
using System.Globalization;
using System.Linq;
using Avalonia.Media.Imaging;

using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Controls;
using PDFtoImage;
using SkiaSharp;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Revisión de una factura leída con IA antes de llevarla al programa de verdad: el
/// usuario ve los datos que ha sacado Document Intelligence de la factura y los corrige
/// si hace falta, sobre todo los que se usan para identificar al proveedor (el NIF) y los
/// importes. NO es un diálogo de confirmación sin más -- aquí hay que poder cambiar los
/// textos, porque un NIF mal leído significa un proveedor nuevo duplicado en vez del que
/// ya existe.
///
/// Se abre antes de crear el documento o su asiento contable.</summary>
public sealed class RevisarFacturaImportadaIaWindow : Window
{
    /// <summary>
    /// These boxes are created in ConstruirPanelIzquierdo, not at declaration. The refresh handlers
    /// and Continuar read them back, so they must exist before either of those runs.
    /// </summary>
    private TextBox _nifBox;
    private TextBox _nombreBox;
    private TextBox _direccionBox;
    private TextBox _codigoPostalBox;
    private TextBox _poblacionBox;
    private TextBox _provinciaBox;
    // El país NO se edita aquí: se conserva tal cual leído y se pasa de vuelta al continuar.
    private string _codigoPaisOriginal = string.Empty;
    private TextBox _numeroFacturaBox;
    private TextBox _fechaBox;
    private CampoFechaAnalitica _fechaAnaliticaCampo;
    private TextBox _monedaBox;
    private TextBox _baseBox;
    private TextBox _ivaBox;
    private TextBox _totalBox;
    private TextBox _ibanBox;
    private TextBox _bicBox;
    private TextBox _condicionesPagoBox;
    private CheckBox _usaIrpfCheck;
    private TextBox _porcentajeIrpfBox;
    private TextBox _totalIrpfBox;
    private CheckBox _recargoCheck;
    private CheckBox _esInmovilizadoCheck;
    private CheckBox _ivaNoDeducibleCheck;
    private TextBox _porcentajeRecargoBox;
    private TextBox _totalRecargoBox;
    /// <summary>
    /// Rewritten by RefrescarCuadre each time an amount box or the surcharge checkbox changes.
    /// </summary>
    private TextBlock _cuadreBlock;
    private TextBlock _monedaAvisoBlock;
    /// <summary>
    /// Each child is a WrapPanel row built by ConstruirFilaLinea. Continuar reads each row's
    /// controls by their position inside it, not by name.
    /// </summary>
    private StackPanel _lineasPanel;
    /// <summary>
    /// Shared by the validation in Continuar and by the system-viewer failure path. Once shown it
    /// stays visible, and each later error replaces its text.
    /// </summary>
    private TextBlock _errorText;
    /// <summary>
    /// Path of the single temporary copy written for the operating system viewer. It is null when
    /// no copy was written, and it is deleted when the window closes.
    /// </summary>
    private string? _archivoTemporalPreview;
    /// <summary>
    /// EsInmovilizado and IvaNoDeducible are only assigned in Continuar, just before Close. A
    /// caller reads them after the dialog ends, and they stay false when the user cancels.
    /// </summary>
    public bool EsInmovilizado { get; private set; }
    public bool IvaNoDeducible { get; private set; }

    /// <param name="datos">Los datos sacados de la factura con la IA -- pasan tal cual
    /// se editen aquí.</param>
    /// <param name="contenidoArchivo">El propio archivo de la factura (PDF o imagen), para
    /// mostrarlo a la derecha y poder leerlo a la par que los campos de la izquierda. Si
    /// es null, la ventana funciona igual pero sin documento que mostrar.</param>
    /// <param name="extensionArchivo">Extensión del archivo de arriba (ej. "pdf", "jpg").
    /// Decide cómo se muestra: las imágenes se dibujan directamente en un <see cref="Image"/>;
    /// un PDF se muestra como imagen de su primera página; lo que no se puede mostrar se
    /// vuelca a un fichero temporal y se abre con el visor que tenga el sistema.</param>
    /// <param name="paginaPdfPreRenderizada">Primera página del PDF ya renderizada, si la hay.</param>
    public RevisarFacturaImportadaIaWindow(FacturaeImportadaData datos, byte[]? contenidoArchivo = null, string? extensionArchivo = null, byte[]? paginaPdfPreRenderizada = null)
    {
        Title = "Revisar factura antes de importar (leída con IA)";
        WindowState = WindowState.Maximized;
        MinWidth = 1000;
        MinHeight = 620;
        Background = new SolidColorBrush(Color.Parse("#F1F5F9"));
        // Closed fires for both Cancelar and Continuar, so the temporary copy is removed whichever
        // button ends the dialog.
        Closed += (_, _) => LimpiarArchivoTemporal();

        // The left panel has to be built first. Building the right panel can call
        // AbrirConVisorDelSistema, whose failure path writes into _errorText, and that field only
        // exists once ConstruirPanelIzquierdo has run.
        var panelIzquierdo = ConstruirPanelIzquierdo(datos);
        var panelDerecho = ConstruirPanelDerecho(contenidoArchivo, extensionArchivo, paginaPdfPreRenderizada);
        // Three columns: the two star columns share the width equally, and the 6-pixel middle
        // column holds the GridSplitter that resizes them.
        var contenedor = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*") };
        Grid.SetColumn(panelIzquierdo, 0);
        contenedor.Children.Add(panelIzquierdo);
        var separador = new GridSplitter
        {
            Background = new SolidColorBrush(Color.Parse("#CBD5E1")),
            ResizeDirection = GridResizeDirection.Columns
        };
        Grid.SetColumn(separador, 1);
        contenedor.Children.Add(separador);
        Grid.SetColumn(panelDerecho, 2);
        contenedor.Children.Add(panelDerecho);
        Content = contenedor;
    }

    private Control ConstruirPanelIzquierdo(FacturaeImportadaData datos)
    {
        // In a DockPanel the docked children are laid out in the order they are added, and the
        // last child fills the remaining space. That is why the ScrollViewer with the fields is
        // added at the very end.
        var panel = new DockPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = "Esto es lo que Azure Document Intelligence ha entendido de la factura. Revísalo -- sobre todo el NIF y los importes -- comparando con el documento original de la derecha, y corrige lo que haga falta antes de continuar. Todavía no se ha guardado nada en el programa.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The dock is set on the child that was just added, which is the intro TextBlock, so that
        // it stays pinned at the top.
        DockPanel.SetDock(panel.Children[panel.Children.Count - 1], Dock.Top);

        // The warnings block is added only when the reader produced warnings, so an empty list
        // leaves no gap.
        if (datos.Avisos.Count > 0)
        {
            var pAvisos = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 10) };
            foreach (var aviso in datos.Avisos)
                pAvisos.Children.Add(new TextBlock { Text = "⚠ " + aviso, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#B45309")), FontSize = 12 });
            DockPanel.SetDock(pAvisos, Dock.Top);
            panel.Children.Add(pAvisos);
        }

        _errorText = new TextBlock { Foreground = Brushes.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_errorText, Dock.Top);
        panel.Children.Add(_errorText);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
        var btnCancelar = new Button { Content = "Cancelar", Padding = new Thickness(14, 8) };
        // Closing with null is the cancel signal, so the caller gets no data and nothing is
        // created.
        btnCancelar.Click += (_, _) => Close(null);
        var btnSeguir = new Button { Content = "Continuar con la importación", Background = new SolidColorBrush(Color.Parse("#16A34A")), Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, Padding = new Thickness(16, 8) };
        btnSeguir.Click += (_, _) => Continuar();
        botones.Children.Add(btnCancelar);
        botones.Children.Add(btnSeguir);
        DockPanel.SetDock(botones, Dock.Bottom);
        panel.Children.Add(botones);

        _nifBox = new TextBox { Text = datos.NifEmisor };
        _nombreBox = new TextBox { Text = datos.NombreEmisor };
        _direccionBox = new TextBox { Text = datos.Direccion };
        _codigoPostalBox = new TextBox { Text = datos.CodigoPostal };
        _poblacionBox = new TextBox { Text = datos.Poblacion };
        _provinciaBox = new TextBox { Text = datos.Provincia };
        // The country is kept out of the UI and copied unchanged into the result in Continuar.
        _codigoPaisOriginal = datos.CodigoPais;
        _numeroFacturaBox = new TextBox { Text = datos.NumeroFacturaProveedor };
        // An ISO yyyy-MM-dd value is shown as dd/MM/yyyy; anything unreadable shows today's date
        // instead.
        _fechaBox = new TextBox { Text = FormatearFechaParaEditar(datos.FechaEmisionIso) };
        // A blank currency code is shown as EUR, and Continuar applies the same default again when
        // the box is left empty.
        _monedaBox = new TextBox { Text = string.IsNullOrWhiteSpace(datos.CodigoMoneda) ? "EUR" : datos.CodigoMoneda };
        // Amounts are written with the invariant culture and a dot as the decimal mark.
        // ParsearDecimal reads the boxes back whether the user then types a dot or a comma.
        _baseBox = new TextBox { Text = datos.BaseImponible.ToString("0.00", CultureInfo.InvariantCulture) };
        _ivaBox = new TextBox { Text = datos.ImporteIva.ToString("0.00", CultureInfo.InvariantCulture) };
        _totalBox = new TextBox { Text = datos.Total.ToString("0.00", CultureInfo.InvariantCulture) };
        _ibanBox = new TextBox { Text = datos.Iban };
        _bicBox = new TextBox { Text = datos.Bic };
        _condicionesPagoBox = new TextBox { Text = datos.CondicionesPagoTexto };

        // The supplier is looked up once, using the NIF exactly as the reader produced it. Editing
        // the NIF box afterwards does not look up the defaults again.
        var (usaIrpfProveedor, porcentajeIrpfProveedor, contrapartidaDefecto) = ObtenerDatosPorDefectoProveedor(datos.NifEmisor);
        // The proposal is only replaced when the supplier is flagged for IRPF but its own
        // percentage reads as zero or less. In that case LoQueSeProponeAlMarcar receives the
        // supplier's value and the company's IRPF percentage.
        if (usaIrpfProveedor && ReglasIrpfPorDefecto.Leer(porcentajeIrpfProveedor) <= 0)
            porcentajeIrpfProveedor = ReglasIrpfPorDefecto.LoQueSeProponeAlMarcar(
                true,
                porcentajeIrpfProveedor,
                new AccessDocumentoRepository().PorcentajeIrpfDeLaEmpresa());
        // The box is ticked when either the read data or the supplier's file says IRPF applies.
        _usaIrpfCheck = new CheckBox { Content = "El proveedor usa IRPF en esta factura", IsChecked = datos.ProveedorUsaIrpf || usaIrpfProveedor };
        _porcentajeIrpfBox = new TextBox
        {
            Text = datos.PorcentajeIrpf != 0 ? datos.PorcentajeIrpf.ToString("0.##", CultureInfo.InvariantCulture) : porcentajeIrpfProveedor,
            Width = 70
        };
        // A zero total leaves the box empty rather than showing 0.00, so the user types the
        // withheld amount themselves.
        _totalIrpfBox = new TextBox { Text = datos.TotalIrpf != 0 ? datos.TotalIrpf.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty, Width = 90 };
        var usaRecargoProveedor = ObtenerRecargoPorDefectoProveedor(datos.NifEmisor);
        // The surcharge box is ticked when the read data already carries a surcharge amount, or
        // when the supplier's file has ReEquivalencia set.
        _recargoCheck = new CheckBox { Content = "Esta factura lleva recargo de equivalencia", IsChecked = datos.ImporteRecargo != 0 || usaRecargoProveedor };
        _porcentajeRecargoBox = new TextBox { Text = datos.PorcentajeRecargo != 0 ? datos.PorcentajeRecargo.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty, Width = 70 };
        _totalRecargoBox = new TextBox { Text = datos.ImporteRecargo != 0 ? datos.ImporteRecargo.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty, Width = 90 };

        _cuadreBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };

        var pCampos = new StackPanel { Spacing = 0 };
        pCampos.Children.Add(Fila("NIF/CIF del proveedor:", _nifBox));
        pCampos.Children.Add(Fila("Nombre del proveedor:", _nombreBox));
        pCampos.Children.Add(Fila("Dirección:", _direccionBox));
        pCampos.Children.Add(Fila("Código postal:", _codigoPostalBox));
        pCampos.Children.Add(Fila("Población:", _poblacionBox));
        pCampos.Children.Add(Fila("Provincia:", _provinciaBox));
        pCampos.Children.Add(new TextBlock { Text = "(la dirección solo se usa si el proveedor no existe todavía y hay que darlo de alta -- si ya existe, se ignora)", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
        pCampos.Children.Add(Fila("Nº factura del proveedor:", _numeroFacturaBox));
        pCampos.Children.Add(Fila("Fecha (dd/mm/aaaa):", _fechaBox));
        // The callback re-reads the date box every time it is invoked. Any text that
        // ParsearFechaAIso cannot turn into a valid ISO date yields null instead of a DateTime.
        _fechaAnaliticaCampo = new CampoFechaAnalitica(() =>
        {
            var iso = ParsearFechaAIso(_fechaBox.Text);
            return iso != null && DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        });
        // The analytic date row is added only if the control reports itself visible when it is
        // constructed.
        if (_fechaAnaliticaCampo.IsVisible)
        {
            var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 6) };
            fila.Children.Add(new TextBlock { Text = CampoFechaAnalitica.Etiqueta, Width = 180, VerticalAlignment = VerticalAlignment.Center });
            fila.Children.Add(_fechaAnaliticaCampo);
            pCampos.Children.Add(fila);
        }
        pCampos.Children.Add(Fila("Moneda:", _monedaBox));
        _monedaAvisoBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(0, 0, 0, 6), IsVisible = false };
        pCampos.Children.Add(_monedaAvisoBlock);
        // The handler is attached before the first call, so the warning matches the initial code
        // and then follows every edit.
        _monedaBox.TextChanged += (_, _) => RefrescarMoneda();
        RefrescarMoneda();
        pCampos.Children.Add(Fila("Base imponible:", _baseBox));
        pCampos.Children.Add(Fila("IVA:", _ivaBox));
        pCampos.Children.Add(Fila("Total:", _totalBox));
        var filaIrpf = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 6) };
        filaIrpf.Children.Add(_usaIrpfCheck);
        filaIrpf.Children.Add(new TextBlock { Text = "% IRPF:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        filaIrpf.Children.Add(_porcentajeIrpfBox);
        filaIrpf.Children.Add(new TextBlock { Text = "Total IRPF:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        filaIrpf.Children.Add(_totalIrpfBox);
        pCampos.Children.Add(filaIrpf);
        var filaRecargo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 6) };
        filaRecargo.Children.Add(_recargoCheck);
        filaRecargo.Children.Add(new TextBlock { Text = "% R.E.:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        filaRecargo.Children.Add(_porcentajeRecargoBox);
        filaRecargo.Children.Add(new TextBlock { Text = "Total R.E.:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        filaRecargo.Children.Add(_totalRecargoBox);
        pCampos.Children.Add(filaRecargo);
        _esInmovilizadoCheck = new CheckBox { Content = LanguageService.T("Inmovilizado.Factura.CasillaIa", "Es una compra de inmovilizado (al terminar, se pasa a 21x / 523 y se crea su ficha)"), Margin = new Thickness(0, 0, 0, 6) };
        pCampos.Children.Add(_esInmovilizadoCheck);
        _ivaNoDeducibleCheck = new CheckBox
        {
            Content = LanguageService.T("IvaNoDeducible.CasillaIa", "El IVA de esta factura NO es deducible (va al gasto o al bien, y no entra en el 303)"),
            IsChecked = SolvaDorRuntimeContext.Opciones.IvaSoportadoNoDeducible,
            Margin = new Thickness(0, 0, 0, 6)
        };
        pCampos.Children.Add(_ivaNoDeducibleCheck);
        pCampos.Children.Add(new TextBlock { Text = "(Azure tampoco detecta el recargo de equivalencia. Si esta factura lo lleva, marca la casilla y escribe el % y el Total: SUMA al total, como el IVA, y va a la misma cuenta que el IVA. Ojo: aquí se ESCRIBE lo que te ha cobrado el proveedor, no se calcula — en una factura que te llega hecha los importes los pone él. Si viene de un XML que ya traía el recargo, sale relleno solo)", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 8) });
        pCampos.Children.Add(_cuadreBlock);
        // Every box that feeds the check gets a handler. The surcharge checkbox has one too,
        // because unticking it removes the surcharge from the sum.
        _baseBox.TextChanged += (_, _) => RefrescarCuadre();
        _ivaBox.TextChanged += (_, _) => RefrescarCuadre();
        _totalBox.TextChanged += (_, _) => RefrescarCuadre();
        _totalRecargoBox.TextChanged += (_, _) => RefrescarCuadre();
        _recargoCheck.IsCheckedChanged += (_, _) => RefrescarCuadre();
        // The first call runs once _cuadreBlock and all four amount boxes exist, so the check is
        // shown before the user types anything.
        RefrescarCuadre();
        pCampos.Children.Add(new TextBlock { Text = "(Azure no detecta el IRPF -- si esta factura lleva retención, marca la casilla y escribe el % y el Total IRPF a mano; se resta de lo que se le debe al proveedor, sin afectar al IVA, igual que en el resto del programa. Si el proveedor ya tiene su propio IRPF configurado en su ficha, se precarga aquí solo como punto de partida)", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });

        pCampos.Children.Add(Fila("IBAN (cuenta de pago):", _ibanBox));
        pCampos.Children.Add(Fila("BIC:", _bicBox));
        pCampos.Children.Add(new TextBlock { Text = "(si hay un IBAN al continuar, se da de alta como una cuenta bancaria más de este proveedor -- si ya tiene una idéntica, no se duplica)", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
        pCampos.Children.Add(Fila("Condiciones de pago (texto libre):", _condicionesPagoBox));
        pCampos.Children.Add(new TextBlock { Text = "(no se traduce a ningún código de Forma/Tipo de Pago -- solo se guarda como texto en las observaciones de la factura, para revisarlo a mano)", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });

        var contenido = new StackPanel { Spacing = 10 };
        contenido.Children.Add(pCampos);
        var info = new TextBlock
        {
            Text = "Líneas (opcional -- no crean líneas de documento, se guardan como texto en las observaciones de la factura, pero la subcuenta y el Centro de Coste de cada línea SÍ se usan: al continuar, el asiento agrupa las líneas por subcuenta + Centro de Coste y genera un apunte por cada combinación distinta, con la suma de sus importes):",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 4),
            FontWeight = FontWeight.SemiBold
        };
        contenido.Children.Add(info);

        _lineasPanel = new StackPanel { Spacing = 6 };
        // A line without its own account gets the supplier's counter-account, which is an empty
        // string for an unknown supplier.
        foreach (var l in datos.Lineas)
            _lineasPanel.Children.Add(ConstruirFilaLinea(l.Descripcion, l.Cantidad, l.PrecioUnitario, l.Total, string.IsNullOrWhiteSpace(l.CodCuenta) ? contrapartidaDefecto : l.CodCuenta, l.CodCentroCoste));
        // When the reader found no lines, one empty row is offered. Continuar drops it again
        // unless something is typed into it.
        if (datos.Lineas.Count == 0)
            _lineasPanel.Children.Add(ConstruirFilaLinea(string.Empty, 0, 0, 0, contrapartidaDefecto, string.Empty));

        contenido.Children.Add(_lineasPanel);

        var btnAnadir = new Button { Content = "+ Añadir línea", Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Left };
        // Rows added by hand also start with the supplier's counter-account.
        btnAnadir.Click += (_, _) => _lineasPanel.Children.Add(ConstruirFilaLinea(string.Empty, 0, 0, 0, contrapartidaDefecto, string.Empty));
        contenido.Children.Add(btnAnadir);

        // Only the fields scroll. The intro text, the warnings, the error and the buttons are
        // docked outside the ScrollViewer and stay in place.
        var scroll = new ScrollViewer { Content = contenido };
        panel.Children.Add(scroll);

        return panel;
    }

    private Control ConstruirPanelDerecho(byte[]? contenido, string? extension, byte[]? paginaPdfPreRenderizada = null)
    {
        var panel = new DockPanel { Margin = new Thickness(10, 14, 14, 14) };
        panel.Children.Add(new TextBlock { Text = "Documento original", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        DockPanel.SetDock(panel.Children[panel.Children.Count - 1], Dock.Top);

        // Both a null array and an empty array lead to this message, and no viewer or temporary
        // file is created.
        if (contenido == null || contenido.Length == 0)
        {
            panel.Children.Add(new TextBlock { Text = "No se ha podido conservar el documento original para mostrarlo aquí.", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
            return panel;
        }

        // The extension is normalised before matching, so for example ".PDF" becomes "pdf".
        var ext = (extension ?? string.Empty).TrimStart('.').Trim().ToLowerInvariant();
        // These formats go straight to the Bitmap-based viewer with no conversion step.
        if (ext is "jpg" or "png" or "bmp" or "tif" or "gif" or "jpeg" or "tiff" or "webp")
        {
            panel.Children.Add(ConstruirVisorImagen(contenido));
            return panel;
        }

        // Un PDF se muestra como imagen de su primera página; si no se puede renderizar, se
        // abre con el visor del sistema como cualquier otro documento.
        if (ext == "pdf")
        {
            // A page that was rendered beforehand is used as it is. Otherwise the first page is
            // rendered here, and a null result drops through to the system viewer path below.
            var paginas = paginaPdfPreRenderizada ?? IntentarRenderizarPrimeraPaginaPdfComoPng(contenido);
            if (paginas != null)
            {
                var avisoRender = new TextBlock
                {
                    Text = "Vista previa generada a partir del PDF -- se muestra solo la primera página.",
                    FontSize = 11,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 6),
                    TextWrapping = TextWrapping.Wrap
                };
                DockPanel.SetDock(avisoRender, Dock.Top);
                panel.Children.Add(avisoRender);
                panel.Children.Add(ConstruirVisorImagen(paginas));
                return panel;
            }
        }

        // Reached by a PDF whose page could not be rendered and by any extension that is not in
        // the image list.
        panel.Children.Add(ConstruirAvisoDocumentoNoPrevisualizable(contenido, ext));
        return panel;
    }

    /// <summary>Primera página de un PDF como PNG (bytes crudos), vía PDFtoImage/PDFium, o null si
    /// este PDF no se puede abrir: nunca impide que la factura se abra, solo se queda sin vista
    /// previa.</summary>
    internal static byte[]? IntentarRenderizarPrimeraPaginaPdfComoPng(byte[] contenidoPdf)
    {
        try
        {
            // Conversion.ToImage is called with no page argument, and its result is encoded to PNG
            // in memory. Both the SkiaSharp bitmap and the encoded data are disposed when the
            // method returns.
            using var imagen = Conversion.ToImage(contenidoPdf);
            using var datos = imagen.Encode(SKEncodedImageFormat.Png, 100);
            return datos.ToArray();
        }
        catch
        {
            // Any failure, from an unreadable PDF to the native renderer itself, only means there
            // is no preview.
            return null;
        }
    }

    private Control ConstruirVisorImagen(byte[] contenido)
    {
        // When the bytes cannot be decoded, the exception message is shown in place of the viewer,
        // so the window still opens.
        Bitmap bitmap;
        try
        {
            using var ms = new MemoryStream(contenido);
            bitmap = new Bitmap(ms);
        }
        catch (Exception ex)
        {
            return new TextBlock
            {
                Text = $"No se ha podido mostrar la imagen del documento: {ex.Message}",
                Foreground = Brushes.DarkRed,
                TextWrapping = TextWrapping.Wrap
            };
        }

        // El <Image> se dibuja a su tamaño NATURAL -- todo el zoom se hace aparte, cambiando su
        // Width/Height.
        var anchoNatural = bitmap.PixelSize.Width;
        var altoNatural = bitmap.PixelSize.Height;
        // Because Stretch.Fill is combined with an explicit Width and Height, zooming only has to
        // resize the Image; the bitmap itself is never scaled.
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Fill,
            Width = anchoNatural,
            Height = altoNatural
        };
        var lienzo = new Border { Child = image };

        // zoom is shared by the local functions, the wheel handlers and the buttons below. It
        // always holds the current scale relative to the natural pixel size.
        var zoom = 1d;
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.Parse("#E2E8F0"))
        };
        scroll.Content = lienzo;

        // The content point under the anchor is kept in place. Example: at zoom 1, with offset
        // (100,50) and the mouse at (200,150), the content point is (300,200). At 1.15 the new
        // offset is (300×1.15−200, 200×1.15−150) = (145,80), which puts the same point back under
        // the mouse.
        void AplicarZoomEnPunto(double zoomDeseado, Point anclaEnScroll)
        {
            // The scale is held between 5% and 800%. A request outside that range is clamped to
            // the limit, not rejected.
            zoomDeseado = Math.Max(0.05, Math.Min(8, zoomDeseado));
            // A request equal to the current zoom is ignored. This also covers a clamped value
            // that lands on a limit already reached.
            if (Math.Abs(zoomDeseado - zoom) < 0.0001) return;
            if (anchoNatural <= 0 || altoNatural <= 0) return;

            var offsetActual = scroll.Offset;
            // The anchor is relative to the visible area, so adding the current offset turns it
            // into a coordinate inside the zoomed content.
            var puntoBajoRaton = new Point(offsetActual.X + anclaEnScroll.X, offsetActual.Y + anclaEnScroll.Y);
            var proporcion = zoomDeseado / zoom;
            zoom = zoomDeseado;
            image.Width = anchoNatural * zoom;
            image.Height = altoNatural * zoom;
            // The new offset is clamped at 0, since a negative scroll offset has no meaning. Near
            // the top-left edge the point can therefore drift a little.
            scroll.Offset = new Vector(
                Math.Max(0, puntoBajoRaton.X * proporcion - anclaEnScroll.X),
                Math.Max(0, puntoBajoRaton.Y * proporcion - anclaEnScroll.Y));
        }

        // The fit zoom is the smaller of the two axis ratios. Example: an 800×600 viewport with a
        // 1600×2000 page gives min(0.5, 0.3) = 0.3, so the whole page height fits.
        void AjustarAVentana()
        {
            var anchoDisponible = scroll.Bounds.Width;
            var altoDisponible = scroll.Bounds.Height;
            // Before layout the bounds are 0, so the call returns without changing the zoom. That
            // is why the first fit waits for Opened.
            if (anchoDisponible <= 1 || altoDisponible <= 1 || anchoNatural <= 0 || altoNatural <= 0) return;
            var zoomEncajar = Math.Min(anchoDisponible / anchoNatural, altoDisponible / altoNatural);
            AplicarZoomEnPunto(zoomEncajar > 0 ? zoomEncajar : 1d, new Point(anchoDisponible / 2, altoDisponible / 2));
            // After fitting, the view is put back at the top-left corner, whatever offset the
            // anchored zoom produced.
            scroll.Offset = new Vector(0, 0);
        }

        var ajustadoInicialmente = false;
        // This subscribes to the window's Opened event, so the first fit runs only once the
        // viewport has a size. The flag makes sure it runs a single time.
        Opened += (_, _) => { if (!ajustadoInicialmente) { ajustadoInicialmente = true; AjustarAVentana(); } };

        // This handler only sees the wheel events that the canvas handler below has not already
        // marked handled. In practice that means the wheel over the empty background around the
        // page.
        scroll.PointerWheelChanged += (_, e) =>
        {
            // Each wheel notch scales the zoom by 15% in its direction. Example: 1 → 1.15 going
            // up, and 1 → about 0.87 going down.
            var factor = e.Delta.Y > 0 ? 1.15 : 1 / 1.15;
            AplicarZoomEnPunto(zoom * factor, e.GetPosition(scroll));
            e.Handled = true;
        };
        // handledEventsToo makes the canvas zoom even when a child control has already handled the
        // wheel. Marking the event handled then stops normal wheel scrolling from also moving the
        // view.
        lienzo.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            var factor = e.Delta.Y > 0 ? 1.15 : 1 / 1.15;
            AplicarZoomEnPunto(zoom * factor, e.GetPosition(scroll));
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        // These three variables hold the drag state that PointerPressed, PointerMoved and the end
        // handlers share.
        var arrastrando = false;
        var puntoInicioArrastre = new Point();
        var offsetInicioArrastre = new Vector();
        lienzo.PointerPressed += (_, e) =>
        {
            // Only the left button starts a drag, so other buttons are left to their default
            // behaviour.
            if (!e.GetCurrentPoint(scroll).Properties.IsLeftButtonPressed) return;
            arrastrando = true;
            puntoInicioArrastre = e.GetPosition(scroll);
            offsetInicioArrastre = scroll.Offset;
            lienzo.Cursor = new Cursor(StandardCursorType.Hand);
            // Capturing the pointer keeps PointerMoved arriving while the mouse leaves the canvas.
            // Losing that capture also ends the drag below.
            e.Pointer.Capture(lienzo);
            e.Handled = true;
        };
        lienzo.PointerMoved += (_, e) =>
        {
            if (!arrastrando) return;
            var posicion = e.GetPosition(scroll);
            var despl = posicion - puntoInicioArrastre;
            // The content moves against the pointer. Example: starting at offset (50,50), moving
            // the mouse by (−20,−30) gives offset (70,80).
            scroll.Offset = new Vector(
                Math.Max(0, offsetInicioArrastre.X - despl.X),
                Math.Max(0, offsetInicioArrastre.Y - despl.Y));
            e.Handled = true;
        };
        // Called on release and on capture loss, so a drag interrupted outside the window does not
        // stay active.
        void TerminarArrastre()
        {
            arrastrando = false;
            lienzo.Cursor = null;
        }
        lienzo.PointerReleased += (_, _) => TerminarArrastre();
        lienzo.PointerCaptureLost += (_, _) => TerminarArrastre();

        var botonesZoom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        var btnMenos = new Button { Content = "−", Padding = new Thickness(10, 4) };
        // The buttons use 25% steps, anchored at the centre of the viewport rather than at the
        // mouse position.
        btnMenos.Click += (_, _) => AplicarZoomEnPunto(zoom / 1.25, new Point(scroll.Bounds.Width / 2, scroll.Bounds.Height / 2));
        var btnUno = new Button { Content = "100%", Padding = new Thickness(10, 4) };
        btnUno.Click += (_, _) => AplicarZoomEnPunto(1, new Point(scroll.Bounds.Width / 2, scroll.Bounds.Height / 2));
        var btnMas = new Button { Content = "+", Padding = new Thickness(10, 4) };
        btnMas.Click += (_, _) => AplicarZoomEnPunto(zoom * 1.25, new Point(scroll.Bounds.Width / 2, scroll.Bounds.Height / 2));
        var btnAjustar = new Button { Content = "Ajustar a la ventana", Padding = new Thickness(10, 4) };
        btnAjustar.Click += (_, _) => AjustarAVentana();
        var ayuda = new TextBlock { Text = "Rueda del ratón: zoom. Arrastrar con el botón izquierdo: mover.", FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        botonesZoom.Children.Add(btnMenos);
        botonesZoom.Children.Add(btnUno);
        botonesZoom.Children.Add(btnMas);
        botonesZoom.Children.Add(btnAjustar);
        botonesZoom.Children.Add(ayuda);

        // The zoom toolbar is docked at the top, and the ScrollViewer, added last, fills the rest.
        var panelImagen = new DockPanel();
        DockPanel.SetDock(botonesZoom, Dock.Top);
        panelImagen.Children.Add(botonesZoom);
        panelImagen.Children.Add(scroll);
        return panelImagen;
    }

    /// <summary>Para lo que no se puede mostrar dentro de la ventana: se guarda en un fichero
    /// temporal y se abre con el visor del PROPIO SISTEMA OPERATIVO (vía <see cref="Process.Start(ProcessStartInfo)"/>
    /// con <see cref="ProcessStartInfo.UseShellExecute"/>), con un botón para volver a abrirlo.</summary>
    private Control ConstruirAvisoDocumentoNoPrevisualizable(byte[] contenido, string extension)
    {
        var stack = new StackPanel { Spacing = 10 };
        // An empty extension falls back to "pdf", both in the message text and in the temporary
        // file name.
        var ext = string.IsNullOrWhiteSpace(extension) ? "pdf" : extension;
        stack.Children.Add(new TextBlock
        {
            Text = $"Este programa todavía no sabe mostrar un .{ext} dentro de esta ventana. Se ha abierto con tu lector de PDF habitual, al lado de esta ventana, para que puedas compararlo.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#475569"))
        });
        string? rutaTemporal = null;
        try
        {
            // A fresh GUID makes the name unique, so two open review windows never write over each
            // other's copy.
            rutaTemporal = Path.Combine(Path.GetTempPath(), "solvaDor_factura_ia_" + Guid.NewGuid().ToString("N") + "." + ext);
            File.WriteAllBytes(rutaTemporal, contenido);
            // The path is remembered only after the write has succeeded, so LimpiarArchivoTemporal
            // never tries to delete a file that was never written.
            _archivoTemporalPreview = rutaTemporal;
        }
        catch (Exception ex)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"Además, no se ha podido preparar el archivo para abrirlo: {ex.Message}",
                Foreground = Brushes.DarkRed,
                TextWrapping = TextWrapping.Wrap
            });
        }

        var boton = new Button
        {
            Content = "Abrir de nuevo el documento",
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The lambda captures rutaTemporal, which stays null when building the path failed; the
        // button then does nothing.
        boton.Click += (_, _) => AbrirConVisorDelSistema(rutaTemporal);
        stack.Children.Add(boton);

        // The document opens as soon as the panel is built, while the window constructor is still
        // running. When the write failed after the path was built, the File.Exists check inside
        // stops the attempt.
        if (rutaTemporal != null)
            AbrirConVisorDelSistema(rutaTemporal);

        return stack;
    }

    private void AbrirConVisorDelSistema(string? ruta)
    {
        // A blank path, or a file that has already been removed, is ignored silently instead of
        // reporting an error.
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return;
        try
        {
            // UseShellExecute hands the path to the operating system, which picks the application
            // registered for that extension.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MostrarError("No se ha podido abrir el documento con el lector del sistema: " + ex.Message);
        }
    }

    private void LimpiarArchivoTemporal()
    {
        // Conviene no dejar una copia del documento del usuario en el directorio temporal.
        if (string.IsNullOrWhiteSpace(_archivoTemporalPreview)) return;
        // A failed delete, for example because the viewer still holds the file, is ignored and the
        // file stays where it is.
        try { File.Delete(_archivoTemporalPreview); }
        catch { }
    }

    private static StackPanel Fila(string etiqueta, TextBox caja)
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 6) };
        fila.Children.Add(new TextBlock { Text = etiqueta, Width = 180, VerticalAlignment = VerticalAlignment.Center });
        // The row sets the box's width itself, so every labelled field lines up at 180 + 260
        // whatever width it was created with.
        caja.Width = 260;
        fila.Children.Add(caja);
        return fila;
    }

    /// <summary>Valores por defecto de un proveedor que YA existe (buscado por NIF): UsaIrpf/PorcentajeIrpf
    /// de su ficha y su Contrapartida. Si no existe o falla la consulta, (false, string.Empty, string.Empty).</summary>
    private static (bool UsaIrpf, string PorcentajeIrpf, string Contrapartida) ObtenerDatosPorDefectoProveedor(string nif)
    {
        // A blank NIF skips the lookup and returns the same empty defaults as an unknown supplier.
        if (string.IsNullOrWhiteSpace(nif)) return (false, string.Empty, string.Empty);
        try
        {
            // A new repository is created for each lookup, and any exception it throws is
            // swallowed, so an unavailable database only loses the defaults.
            var repo = new AccessProveedorRepository();
            var encontrado = repo.BuscarPorNif(nif);
            return encontrado == null
                ? (false, string.Empty, string.Empty)
                : (encontrado.UsaIrpf, encontrado.PorcentajeIrpf, encontrado.Contrapartida);
        }
        catch { return (false, string.Empty, string.Empty); }
    }

    private static bool ObtenerRecargoPorDefectoProveedor(string nif)
    {
        if (string.IsNullOrWhiteSpace(nif)) return false;
        try
        {
            var repo = new AccessProveedorRepository();
            // Only an explicit true counts. A missing supplier, a false flag and a failed query
            // all yield false.
            return repo.BuscarPorNif(nif)?.ReEquivalencia == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>La fila de una línea de factura: descripción, cantidad, precio unit., total, cuenta y Centro de Coste -- todos EDITABLES
    /// aquí mismo.</summary>
    private static Control ConstruirFilaLinea(string descripcion, decimal cantidad, decimal precioUnitario, decimal total, string codCuenta, string codCentroCoste)
    {
        // A WrapPanel lets the nine controls flow onto a second row when the left column is
        // narrow.
        var fila = new WrapPanel { Orientation = Orientation.Horizontal };

        var tbDesc = new TextBox { Text = descripcion, Width = 170, PlaceholderText = "Descripción", Margin = new Thickness(0, 0, 6, 4) };
        var tbCant = new TextBox { Text = cantidad.ToString("0.##", CultureInfo.InvariantCulture), Width = 50, PlaceholderText = "Cant.", Margin = new Thickness(0, 0, 6, 4) };
        var tbPrecio = new TextBox { Text = precioUnitario.ToString("0.00", CultureInfo.InvariantCulture), Width = 65, PlaceholderText = "Precio", Margin = new Thickness(0, 0, 6, 4) };
        var tbTotal = new TextBox { Text = total.ToString("0.00", CultureInfo.InvariantCulture), Width = 65, PlaceholderText = "Total línea", Margin = new Thickness(0, 0, 10, 4) };

        var lblCuenta = new TextBlock { Text = "Cta:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 4), FontSize = 11, Foreground = Brushes.Gray };
        var cuentaLookup = new LookupBox
        {
            TableName = "SubCuentas08",
            KeyField = "CodCuenta",
            DescriptionField = "Titulo",
            ForceEditable = true,
            Code = codCuenta,
            CodeWidth = 80,
            DescriptionWidth = 110,
            Margin = new Thickness(0, 0, 10, 4),
            // Solo subcuentas de los grupos 6 y 7.
            KeyPrefix = "6,7"
        };

        // Se propone el Centro de Coste de la subcuenta seleccionada, aunque se pueda cambiar línea a línea.
        var centroCosteDefecto = !string.IsNullOrWhiteSpace(codCentroCoste) ? codCentroCoste : ObtenerCentroCosteDefectoDeSubcuenta(codCuenta);
        var lblCentro = new TextBlock { Text = "CC:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 4), FontSize = 11, Foreground = Brushes.Gray };
        var centroCosteLookup = new LookupBox
        {
            TableName = "CentrosCoste",
            KeyField = "CodCentroCoste",
            DescriptionField = "Descripcion",
            ForceEditable = true,
            Code = centroCosteDefecto,
            CodeWidth = 65,
            DescriptionWidth = 100,
            Margin = new Thickness(0, 0, 10, 4)
        };

        // Al cambiar la subcuenta, solo se rellena el Centro si aún no tenía uno
        // (no se machaca lo que ya tenía escrito a mano).
        cuentaLookup.PropertyChanged += (_, e) =>
        {
            // Only changes to Code are handled, and only while the centre box is blank. Example: a
            // centre typed by hand survives a later change of account.
            if (e.Property == LookupBox.CodeProperty && string.IsNullOrWhiteSpace(centroCosteLookup.Code))
                centroCosteLookup.Code = ObtenerCentroCosteDefectoDeSubcuenta(cuentaLookup.Code);
        };

        var btnQuitar = new Button { Content = "Quitar", Padding = new Thickness(8, 4), Margin = new Thickness(0, 0, 0, 4) };
        btnQuitar.Click += (_, _) =>
        {
            // The row removes itself from whichever panel holds it, so Continuar no longer sees
            // it.
            if (fila.Parent is Panel p) p.Children.Remove(fila);
        };

        // This order is what Continuar relies on: TextBoxes at 0–3, the account LookupBox at 5,
        // the cost-centre LookupBox at 7, and nine children in total.
        fila.Children.Add(tbDesc);
        fila.Children.Add(tbCant);
        fila.Children.Add(tbPrecio);
        fila.Children.Add(tbTotal);
        fila.Children.Add(lblCuenta);
        fila.Children.Add(cuentaLookup);
        fila.Children.Add(lblCentro);
        fila.Children.Add(centroCosteLookup);
        fila.Children.Add(btnQuitar);
        return fila;
    }

    private static string ObtenerCentroCosteDefectoDeSubcuenta(string codCuenta)
    {
        // A blank account yields an empty centre, and so does any exception from the repository.
        if (string.IsNullOrWhiteSpace(codCuenta)) return string.Empty;
        try { return new SolvaDor.Modules.Contabilidad.Repositories.AccessAsientoRepository().ObtenerCentroCosteDefectoDeSubCuenta(codCuenta); }
        catch { return string.Empty; }
    }

    private void Continuar()
    {
        // The NIF is checked first; without it the supplier cannot be identified.
        var nif = _nifBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(nif))
        {
            MostrarError("Falta el NIF/CIF del proveedor -- es necesario para poder identificarlo.");
            return;
        }

        // A total that cannot be parsed becomes 0, so it fails this check too.
        var total = ParsearDecimal(_totalBox.Text);
        if (total <= 0)
        {
            MostrarError("El total de la factura tiene que ser mayor que cero.");
            return;
        }

        // The same text drives the live warning and this block. A non-euro code stops the import
        // until the box says EUR.
        var avisoMoneda = TextoMonedaNoEuro(_monedaBox.Text);
        if (avisoMoneda != null)
        {
            MostrarError(avisoMoneda);
            return;
        }

        // An unreadable date does not block the import; today's date is used instead.
        var fecha = ParsearFechaAIso(_fechaBox.Text) ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var lineas = new List<FacturaeImportadaLinea>();
        foreach (var child in _lineasPanel.Children)
        {
            // Anything that is not a full nine-control row is skipped, which guards the positional
            // reads below.
            if (child is not Panel fila || fila.Children.Count < 9) continue;
            var desc = (fila.Children[0] as TextBox)?.Text?.Trim() ?? string.Empty;
            var cant = ParsearDecimal((fila.Children[1] as TextBox)?.Text);
            var precio = ParsearDecimal((fila.Children[2] as TextBox)?.Text);
            var tot = ParsearDecimal((fila.Children[3] as TextBox)?.Text);
            var cuenta = (fila.Children[5] as LookupBox)?.Code?.Trim() ?? string.Empty;
            var centroCoste = (fila.Children[7] as LookupBox)?.Code?.Trim() ?? string.Empty;
            // A row is dropped only when both its description is blank and its total is zero. A
            // quantity of zero or less is then saved as 1.
            if (string.IsNullOrWhiteSpace(desc) && tot == 0) continue;
            lineas.Add(new FacturaeImportadaLinea
            {
                Descripcion = desc,
                Cantidad = cant > 0 ? cant : 1,
                PrecioUnitario = precio,
                Total = tot,
                CodCuenta = cuenta,
                CodCentroCoste = centroCoste
            });
        }

        // This is a new object, not the one passed in. Unticked IRPF and surcharge fields are
        // forced to zero, and the reader's warnings are cleared.
        var resultado = new FacturaeImportadaData
        {
            NifEmisor = nif,
            NombreEmisor = _nombreBox.Text?.Trim() ?? string.Empty,
            Direccion = _direccionBox.Text?.Trim() ?? string.Empty,
            CodigoPostal = _codigoPostalBox.Text?.Trim() ?? string.Empty,
            Poblacion = _poblacionBox.Text?.Trim() ?? string.Empty,
            Provincia = _provinciaBox.Text?.Trim() ?? string.Empty,
            CodigoPais = _codigoPaisOriginal,
            NumeroFacturaProveedor = _numeroFacturaBox.Text?.Trim() ?? string.Empty,
            FechaEmisionIso = fecha,
            FechaAnalitica = _fechaAnaliticaCampo.Fecha,
            MesesAnalitica = _fechaAnaliticaCampo.Meses,
            CodigoMoneda = string.IsNullOrWhiteSpace(_monedaBox.Text) ? "EUR" : _monedaBox.Text.Trim(),
            BaseImponible = ParsearDecimal(_baseBox.Text),
            ImporteIva = ParsearDecimal(_ivaBox.Text),
            Total = total,
            Lineas = lineas,
            Iban = _ibanBox.Text?.Trim() ?? string.Empty,
            Bic = _bicBox.Text?.Trim() ?? string.Empty,
            CondicionesPagoTexto = _condicionesPagoBox.Text?.Trim() ?? string.Empty,
            ProveedorUsaIrpf = _usaIrpfCheck.IsChecked == true,
            PorcentajeIrpf = _usaIrpfCheck.IsChecked == true ? ParsearDecimal(_porcentajeIrpfBox.Text) : 0m,
            TotalIrpf = _usaIrpfCheck.IsChecked == true ? ParsearDecimal(_totalIrpfBox.Text) : 0m,
            PorcentajeRecargo = _recargoCheck.IsChecked == true ? ParsearDecimal(_porcentajeRecargoBox.Text) : 0m,
            ImporteRecargo = _recargoCheck.IsChecked == true ? ParsearDecimal(_totalRecargoBox.Text) : 0m,
            Avisos = new List<string>()
        };
        // These flags are set just before Close so that the caller can read them once the dialog
        // has returned.
        EsInmovilizado = _esInmovilizadoCheck.IsChecked == true;
        IvaNoDeducible = _ivaNoDeducibleCheck.IsChecked == true;
        // The result object becomes the value that the awaited dialog returns.
        Close(resultado);
    }

    /// <summary>Cuántos euros NO cuadran ahora mismo entre base + IVA + recargo de equivalencia y el total de la factura,
    /// en vivo mientras el usuario corrige la lectura de la IA -- un descuadre no impide seguir, solo avisa.</summary>
    private void RefrescarCuadre()
    {
        // Unparseable text counts as 0 here, the same way ParsearDecimal treats it everywhere
        // else.
        var baseImponible = ParsearDecimal(_baseBox.Text);
        var iva = ParsearDecimal(_ivaBox.Text);
        // The surcharge adds to the sum only while its checkbox is ticked. IRPF is not part of
        // this check.
        var recargo = _recargoCheck.IsChecked == true ? ParsearDecimal(_totalRecargoBox.Text) : 0m;
        var total = ParsearDecimal(_totalBox.Text);
        // Example: base 100.00 + VAT 21.00 + surcharge 5.20 gives 126.20. A total of 130.00 then
        // leaves a mismatch of 3.80 and shows the red message.
        var suma = Math.Round(baseImponible + iva + recargo, 2, MidpointRounding.AwayFromZero);
        var descuadre = Math.Round(total - suma, 2, MidpointRounding.AwayFromZero);
        var calculo = $"Base {baseImponible:0.00} + IVA {iva:0.00}"
            + (recargo != 0 ? $" + R.E. {recargo:0.00}" : "")
            + $" = {suma:0.00}";
        // With nothing entered on either side the line is left blank, rather than being reported
        // as balanced at 0.00.
        if (total == 0 && suma == 0)
        {
            _cuadreBlock.Text = string.Empty;
            return;
        }
        if (descuadre == 0)
        {
            _cuadreBlock.Foreground = Brushes.DarkGreen;
            _cuadreBlock.Text = $"{calculo}, que es el total ({total:0.00}).";
        }
        else
        {
            _cuadreBlock.Foreground = Brushes.DarkRed;
            _cuadreBlock.Text = $"⚠ {calculo}, pero el total dice {total:0.00}: faltan {descuadre:0.00} € por explicar. "
                + "Revísalo antes de crear la factura (¿un recargo sin marcar? ¿un concepto que el lector no ha separado?).";
        }
    }

    /// <summary>Aviso en rojo (null si la factura está en euros): el programa solo trabaja en euros, así que
    /// una factura en otra moneda no se puede importar; si el lector se ha equivocado, se corrige a mano.</summary>
    private static string? TextoMonedaNoEuro(string? codigo)
    {
        // A null name means the code is treated as euros and no warning is given. Otherwise the
        // name fills both {0} placeholders in the localized text.
        var nombre = ReglasMonedaDeLaFactura.MonedaExtranjera(codigo);
        if (nombre == null) return null;
        return string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("ImportarFacturaProveedor.MonedaNoEuro.Revision", "Esta factura está en {0} y DorneMex solo trabaja en euros: no se puede importar. Si el lector se ha equivocado y es en euros, corrige la moneda (EUR). Si de verdad es en {0}, cancela y métela a mano, como factura directa de proveedor, con los importes en euros: el equivalente que te dé el proveedor o el banco."),
            nombre);
    }

    private void RefrescarMoneda()
    {
        // The label is shown only while there is a warning to display, so it takes no space for
        // euro invoices.
        var aviso = TextoMonedaNoEuro(_monedaBox.Text);
        _monedaAvisoBlock.Text = aviso ?? string.Empty;
        _monedaAvisoBlock.IsVisible = aviso != null;
    }

    private void MostrarError(string mensaje)
    {
        // Making the label visible is required, because it starts hidden when the window is built.
        _errorText.Text = mensaje;
        _errorText.IsVisible = true;
    }

    /// <summary>Heurística flexible (coma o punto, y también con miles separados con punto o coma),
    /// para aceptar lo que el usuario escriba a mano en la caja editable tanto como lo que venga de la IA.</summary>
    private static decimal ParsearDecimal(string? texto)
    {
        // Blank text and text with no digits or separators both give 0, and never throw.
        if (string.IsNullOrWhiteSpace(texto)) return 0m;
        // Everything except digits, comma, dot and minus is stripped, so currency signs and spaces
        // do not break the parse.
        var limpio = new string(texto.Trim().Where(c => char.IsDigit(c) || c == ',' || c == '-' || c == '.').ToArray());
        if (limpio.Length == 0) return 0m;

        // Con punto y coma a la vez -> el último es el decimal, el otro el de los
        // miles ("1.234,56" o "1,234.56").
        var ultimoPunto = limpio.LastIndexOf('.');
        var ultimaComa = limpio.LastIndexOf(',');
        string normalizado;
        // With both marks present, the later one is the decimal mark. "1.234,56" and "1,234.56"
        // both become "1234.56".
        if (ultimoPunto >= 0 && ultimaComa >= 0)
            normalizado = ultimaComa > ultimoPunto ? limpio.Replace(".", string.Empty).Replace(',', '.') : limpio.Replace(",", string.Empty);
        else if (ultimaComa >= 0)
            normalizado = limpio.Replace(',', '.');
        else
            normalizado = limpio;

        // When the cleaned text still does not parse, the result is 0 rather than an exception.
        return decimal.TryParse(normalizado, NumberStyles.Any, CultureInfo.InvariantCulture, out var valor) ? valor : 0m;
    }

    /// <summary>
    /// Only the strict ISO form is accepted here. Any other input shows today's date, which
    /// Continuar will then save unless the user edits it.
    /// </summary>
    private static string FormatearFechaParaEditar(string fechaIso) =>
        DateTime.TryParseExact(fechaIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso)
            ? iso.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>Vuelve tal cual si ya viene en formato ISO (yyyy-MM-dd), o lo convierte desde
    /// dd/MM/yyyy -- que es lo que muestra la caja editable y lo que escribiría el usuario a mano
    /// de forma natural. Null si no se entiende nada, para que el llamador decida (hoy usa hoy
    /// como fecha por defecto, no bloquea).</summary>
    private static string? ParsearFechaAIso(string? texto)
    {
        // Blank text gives null, which makes Continuar fall back to today's date.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var limpio = texto.Trim();
        // The exact formats are tried first; a general day-first (Spanish) parse is only a fallback
        // for other spellings. A result of null makes Continuar use today's date.
        string[] formatos = { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" };
        if (DateTime.TryParseExact(limpio, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (DateTime.TryParse(limpio, CultureInfo.GetCultureInfo("es-ES"), DateTimeStyles.None, out d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }
}
