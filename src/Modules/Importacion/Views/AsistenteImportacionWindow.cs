/*
 * Hosts the import wizard's view model and also serves as that view model's dialog provider. The
 * constructor that takes the view model sets it as DataContext, hands the window over as Dialogos
 * and closes the window when the view model asks. It also wires drag-and-drop on the drop zone, so
 * that the first path of a dropped file is passed to AbrirFichero. The grid's column headers are
 * relabelled from the view model's Tipo at start, whenever Tipo changes and whenever the language
 * changes. The three picker methods return a local path, or null when the user cancels.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Importacion.ViewModels;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Lectura;
using SolvaDor.Shared.Interfaz;
using SolvaDor.Shared.I18n;
using static SolvaDor.Shared.I18n.LanguageService;

namespace SolvaDor.Modules.Importacion.Views;

/// <summary>
/// El asistente de importación, en su propia ventana.
/// Los diálogos de ficheros y la cajita de la base de datos llegan por <see cref="IDialogosAsistente"/>.
/// </summary>
public partial class AsistenteImportacionWindow : Window, IDialogosAsistente
{
    /// <summary>
    /// Only builds the UI; with no view model nothing is wired, and TitulosRejilla returns early
    /// because Vm is null.
    /// </summary>
    public AsistenteImportacionWindow()
    {
        InitializeComponent();
    }

    public AsistenteImportacionWindow(AsistenteViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The view model reaches the file and database pickers below through this reference.
        viewModel.Dialogos = this;

        viewModel.CerrarSolicitado += delegate { Close(); };

        // El arrastrar y soltar, también el de aquí.
        ZonaSoltar.AddHandler(DragDrop.DragOverEvent, AlArrastrarEncima);
        // Leaving the zone puts the normal border brush back; AlSoltar does the same on drop.
        ZonaSoltar.AddHandler(DragDrop.DragLeaveEvent, (_, _) => ResaltarZona(false));
        ZonaSoltar.AddHandler(DragDrop.DropEvent, AlSoltar);

        viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AsistenteViewModel.Tipo)) TitulosRejilla(); };

        LanguageService.LanguageChanged += AlCambiarDeIdioma;
        // LanguageService's event is static, so without this the closed window would stay
        // subscribed and keep relabelling its grid.
        Closed += (_, _) => LanguageService.LanguageChanged -= AlCambiarDeIdioma;

        // Labels the grid for the Tipo the view model starts with.
        TitulosRejilla();
    }

    private void AlCambiarDeIdioma(object? remitente, EventArgs e) => TitulosRejilla();

    private void TitulosRejilla()
    {
        var vm = Vm;
        // Headers at indices 2 to 5 are written below, so a grid with fewer than 7 columns, or no
        // view model, is left untouched.
        if (vm == null || Rejilla.Columns.Count < 7) return;

        // Each T call takes a key and fallback text. Tuple slots map by position: the first goes
        // to column 3, the second to column 4, the third to column 5 and the fourth to column 2.
        // Any Tipo not listed gets the name, address and phone labels.
        var (codigo, descripcion, codigoAux, precio) = vm.Tipo switch
        {
            TipoTercero.Articulo => (T("Importacion.Asistente.Col.Descripcion", "Descripción"),
                                     T("Importacion.Asistente.Col.PreciosIva", "Precios e IVA"),
                                     T("Importacion.Asistente.Col.Stock", "Stock"),
                                     T("Importacion.Asistente.Col.Codigo", "Código")),
            TipoTercero.Subcuenta => (T("Importacion.Asistente.Col.TituloCuenta", "Título"),
                                      T("Importacion.Asistente.Col.CentroCoste", "Centro de coste"),
                                      "",
                                      T("Importacion.Asistente.Col.Cuenta", "Cuenta")),
            TipoTercero.Asiento or TipoTercero.Apertura => (T("Importacion.Asistente.Col.ConceptoFecha", "Concepto y fecha"),
                                                            T("Importacion.Asistente.Col.Cuenta", "Cuenta"),
                                                            T("Importacion.Asistente.Col.Importe", "Importe"),
                                                            T("Importacion.Asistente.Col.Asiento", "Asiento")),
            TipoTercero.RecibosClientes => (T("Importacion.Asistente.Col.ClienteFactura", "Cliente y factura"),
                                            T("Importacion.Asistente.Col.Vencimiento", "Vencimiento"),
                                            T("Importacion.Asistente.Col.Importe", "Importe"),
                                            T("Importacion.Asistente.Col.FacturaRecibo", "Factura/recibo")),
            TipoTercero.RecibosProveedores => (T("Importacion.Asistente.Col.ProveedorFactura", "Proveedor y factura"),
                                               T("Importacion.Asistente.Col.Vencimiento", "Vencimiento"),
                                               T("Importacion.Asistente.Col.Importe", "Importe"),
                                               T("Importacion.Asistente.Col.FacturaRecibo", "Factura/recibo")),
            _ => (T("Importacion.Asistente.Col.Nombre", "Nombre"),
                  T("Importacion.Asistente.Col.Direccion", "Dirección"),
                  T("Importacion.Asistente.Col.Telefono", "Teléfono"),
                  T("Importacion.Asistente.Col.Codigo", "Código")),
        };

        // For Articulo this gives column 2 "Código", column 3 "Descripción", column 4 "Precios e
        // IVA" and column 5 "Stock". Subcuenta leaves column 5 with an empty header.
        Rejilla.Columns[2].Header = precio;
        Rejilla.Columns[3].Header = codigo;
        Rejilla.Columns[4].Header = descripcion;
        Rejilla.Columns[5].Header = codigoAux;
    }

    private AsistenteViewModel? Vm => DataContext as AsistenteViewModel;

    private void AlArrastrarEncima(object? sender, DragEventArgs e)
    {
        var trae = RutasDeLoQueSeArrastra.TraeAlgunFichero(e);
        // Copy is offered only when a file is being dragged; None refuses the drop and turns the
        // highlight off.
        e.DragEffects = trae ? DragDropEffects.Copy : DragDropEffects.None;
        ResaltarZona(trae);
    }

    private void AlSoltar(object? sender, DragEventArgs e)
    {
        ResaltarZona(false);
        var ruta = RutasDeLoQueSeArrastra.PrimeraRuta(e);
        // Only the first path is used, so any other dropped files are ignored; a null path does
        // nothing.
        if (ruta != null) Vm?.AbrirFichero(ruta);
    }

    private void ResaltarZona(bool activa)
    {
        // Looks up the brush under the current theme variant; if the resource is missing or isn't
        // a brush, the stroke keeps its previous value.
        if (this.TryFindResource(activa ? "ImpAcento" : "ImpBorde", ActualThemeVariant, out var recurso) && recurso is Avalonia.Media.IBrush ink)
            BordeSoltar.Stroke = ink;
    }

    // ── Los diálogos de ficheros y la cajita de la base de datos (IDialogosAsistente) ──

    public async Task<string?> ElegirFicheroAsync()
    {
        var ficheros = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T("Importacion.Asistente.Dialogo.ElegirFichero", "Elige el Excel o CSV que quieres importar"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(T("Importacion.Asistente.Dialogo.TipoHojas", "Hojas de cálculo")) { Patterns = LectorHojaCalculo.ExtensionesAdmitidas.Select(x => "*" + x).ToArray() },
                FilePickerFileTypes.All,
            }
        });
        // Cancelling yields an empty list and so null. TryGetLocalPath can also give null for an
        // item with no local path.
        return ficheros.Count == 0 ? null : ficheros[0].TryGetLocalPath();
    }

    public async Task<string?> ElegirBaseAccessAsync()
    {
        var ficheros = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T("Importacion.Asistente.Dialogo.ElegirAccess", "Elige la COPIA de la base de datos de la empresa"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(T("Importacion.Asistente.Dialogo.TipoAccess", "Bases de datos de Access")) { Patterns = new[] { "*.accdb", "*.mdb" } },
            }
        });
        return ficheros.Count == 0 ? null : ficheros[0].TryGetLocalPath();
    }

    public async Task<string?> GuardarInformeAsync(string nombreSugerido)
    {
        var fichero = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = T("Importacion.Asistente.Dialogo.GuardarInforme", "Guardar el informe de filas que no han entrado"),
            SuggestedFileName = nombreSugerido,
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType(T("Importacion.Asistente.Dialogo.TipoExcel", "Libro de Excel")) { Patterns = new[] { "*.xlsx" } } }
        });
        // A cancelled save gives a null file and therefore a null path.
        return fichero?.TryGetLocalPath();
    }
}
