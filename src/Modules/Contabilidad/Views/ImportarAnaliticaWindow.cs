/*
 * Imports cost centres, centre groups or the cost allocation of already posted entries from a
 * spreadsheet, in two steps: preview, then save. Choosing a file keeps its first sheet with rows.
 * Ver then finds the title row, maps each field to a column, stores the data rows, the column map
 * and the first row number in shared fields, and fills the preview grid with what each row would
 * do. Importar reuses exactly that state, so any change of what is imported or of the axis must
 * pass through Ver first, which both change events do.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Informe;
using SolvaDor.Shared.Importacion.Lectura;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Analítica › Importar: los centros de coste, sus grupos o la analítica de los apuntes ya grabados,
/// de un Excel o CSV. Busca las columnas por sus títulos, dice qué va a pasar con cada fila y solo
/// graba cuando se le pide.
/// </summary>
public sealed class ImportarAnaliticaWindow : Window
{
    private readonly AccessAnaliticaRepository _repo = new();
    private readonly SelectorDeEje _eje = new();
    private readonly ObservableCollection<FilaPrevia> _previa = new();
    private readonly ComboBox _que;
    private readonly TextBlock _resumen = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 8, 0, 4) };
    private readonly TextBlock _estado = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkBlue };
    private readonly Button _importar;
    /// <summary>
    /// The sheet last read. It is null until a file with at least one row is chosen, and Ver does
    /// nothing while it is null.
    /// </summary>
    private HojaCalculo? _hoja;
    /// <summary>
    /// _filas, _donde and _primeraFila are rebuilt together by Ver and read by Importar, so the
    /// save acts on the same rows and column map that the preview showed.
    /// </summary>
    private List<string[]> _filas = new();
    private Dictionary<string, int> _donde = new();
    /// <summary>
    /// Number of the first data row as shown to the user, counting the sheet's first row as 1. The
    /// starting value of 2 fits a title row at the top.
    /// </summary>
    private int _primeraFila = 2;

    /// <summary>
    /// One preview row, all as text, so centres, groups and entries can share the same five grid
    /// columns.
    /// </summary>
    public sealed class FilaPrevia
    {
        public string Fila { get; init; } = "";
        public string Que { get; init; } = "";
        public string Codigo { get; init; } = "";
        public string Detalle { get; init; } = "";
        public string PorQueNo { get; init; } = "";
    }

    public ImportarAnaliticaWindow()
    {
        Title = LanguageService.T("Analitica.Importar.Titulo", "Analítica: importar");
        Width = 1000;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _que = new ComboBox
        {
            Width = 250,
            ItemsSource = new List<string>
            {
                LanguageService.T("Analitica.Importar.Centros", "Centros de coste"),
                LanguageService.T("Analitica.Importar.Grupos", "Grupos de centros"),
                LanguageService.T("Analitica.Importar.Apuntes", "La analítica de los apuntes")
            },
            SelectedIndex = 0
        };
        // Both triggers rerun the preview over the sheet already read, without reopening the file,
        // so _filas and _donde match the current choice before Importar can be pressed.
        _que.SelectionChanged += (_, _) => Ver();
        _eje.CambioElEje += (_, _) => Ver();
        Button plantilla = new Button { Content = LanguageService.T("Analitica.Traer.Plantilla", "Bajar la plantilla...") };
        plantilla.Click += async (_, _) => await BajarLaPlantilla();
        Button elegir = new Button { Content = LanguageService.T("Analitica.Traer.Elegir", "Elegir el fichero...") };
        elegir.Click += async (_, _) => await ElegirElFichero();
        // Disabled until a preview finds something to save. Ver disables it again at the start of
        // every run.
        _importar = new Button { Content = LanguageService.T("Analitica.Importar.Grabar", "Importar lo que vale"), IsEnabled = false };
        _importar.Click += (_, _) => Importar();

        StackPanel cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(_que);
        cabecera.Children.Add(_eje);
        cabecera.Children.Add(plantilla);
        cabecera.Children.Add(elegir);

        DataGrid tabla = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, GridLinesVisibility = DataGridGridLinesVisibility.All, ItemsSource = _previa };
        tabla.Columns.Add(Columna("Analitica.Traer.Col.Fila", "Fila", nameof(FilaPrevia.Fila), 55));
        tabla.Columns.Add(Columna("Analitica.Traer.Col.Que", "¿Qué pasa?", nameof(FilaPrevia.Que), 120));
        tabla.Columns.Add(Columna("Analitica.Importar.Col.Codigo", "Código", nameof(FilaPrevia.Codigo), 170));
        tabla.Columns.Add(Columna("Analitica.Importar.Col.Detalle", "Detalle", nameof(FilaPrevia.Detalle), 250));
        tabla.Columns.Add(Columna("Analitica.Traer.Col.PorQueNo", "Por qué no se graba", nameof(FilaPrevia.PorQueNo), 360));

        StackPanel pie = new StackPanel { Spacing = 4 };
        pie.Children.Add(_resumen);
        pie.Children.Add(_importar);
        pie.Children.Add(_estado);

        DockPanel raiz = new DockPanel { Margin = new Avalonia.Thickness(10) };
        DockPanel.SetDock(cabecera, Dock.Top);
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(cabecera);
        raiz.Children.Add(pie);
        raiz.Children.Add(tabla);
        Content = raiz;
        // The axis selector is filled from the repository only once the window is opened.
        Opened += (_, _) => _eje.Cargar(_repo);
    }

    private static DataGridTextColumn Columna(string clave, string reserva, string propiedad, int ancho) =>
        new() { Header = LanguageService.T(clave, reserva), Binding = new Avalonia.Data.Binding(propiedad), Width = new DataGridLength(ancho) };

    private async Task BajarLaPlantilla()
    {
        try
        {
            // Without a storage provider, or when the chosen file has no local path, nothing is
            // written and no message is shown.
            IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;
            IStorageFile? donde = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LanguageService.T("Analitica.Traer.GuardarPlantilla", "Guardar la plantilla"),
                SuggestedFileName = (_que.SelectedIndex switch { 0 => "plantilla_centros", 1 => "plantilla_grupos", _ => "plantilla_analitica_apuntes" }) + ".xlsx",
                DefaultExtension = "xlsx",
                FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            string? donde2 = donde?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(donde2)) GuardarLaPlantilla(donde2);
        }
        catch (Exception e)
        {
            Decir(e.Message, error: true);
        }
    }

    /// <summary>
    /// La plantilla de lo que se está importando. La de los apuntes lleva los pendientes del año hasta hoy
    /// en el eje elegido, para ponerles el centro; sin pendientes, los ejemplos.
    /// </summary>
    public void GuardarLaPlantilla(string ruta)
    {
        (string[] titulos, List<string[]> filas) = _que.SelectedIndex switch
        {
            0 => (ReglasImportarCentros.TitulosDeLaPlantillaDeCentros, ReglasImportarCentros.EjemplosDeLaPlantillaDeCentros()),
            1 => (ReglasImportarCentros.TitulosDeLaPlantillaDeGrupos, ReglasImportarCentros.EjemplosDeLaPlantillaDeGrupos()),
            _ => (ReglasImportarAnaliticaDeApuntes.TitulosDeLaPlantilla, ReglasImportarAnaliticaDeApuntes.LosPendientesParaLaPlantilla(
                _repo.LosPendientesDelPeriodo(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today, _eje.CodEje)))
        };
        // The fallback applies only to index 2, because the centre and group templates already
        // come with their examples.
        if (_que.SelectedIndex == 2 && filas.Count == 0) filas = ReglasImportarAnaliticaDeApuntes.EjemplosDeLaPlantilla();
        EscritorXlsx.Escribir(ruta, "Plantilla", titulos, filas.Select(f => (IReadOnlyList<string>)f), null);
        Decir(LanguageService.T("Analitica.Traer.PlantillaHecha", "Plantilla guardada en") + " " + ruta);
    }

    private async Task ElegirElFichero()
    {
        try
        {
            IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;
            IReadOnlyList<IStorageFile> elegidos = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = LanguageService.T("Analitica.Traer.Elegir", "Elegir el fichero..."),
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType(LanguageService.T("Analitica.Traer.TipoFichero", "Excel o CSV")) { Patterns = LectorHojaCalculo.ExtensionesAdmitidas.Select(e => "*" + e).ToArray() } }
            });
            string? donde = elegidos.Count == 0 ? null : elegidos[0].TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(donde)) LeerElFichero(donde);
        }
        catch (Exception e)
        {
            Decir(e.Message, error: true);
        }
    }

    /// <summary>Lee la primera hoja con filas del fichero y enseña lo que va a pasar.</summary>
    public void LeerElFichero(string ruta)
    {
        // Sheets without rows are skipped. If every sheet is empty, _hoja becomes null, so Ver
        // clears the preview and the status line shows the empty-file message in the error colour.
        // When called from ElegirElFichero, a read failure ends up in that method's catch.
        _hoja = LectorHojaCalculo.Leer(ruta).Hojas.FirstOrDefault(h => h.Filas.Count > 0);
        Ver();
        Decir(_hoja == null ? LanguageService.T("Analitica.Traer.Vacio", "El fichero no tiene ninguna fila.") : Path.GetFileName(ruta), _hoja == null);
    }

    /// <summary>Las columnas se buscan otra vez al cambiar qué se importa, porque cada cosa tiene sus títulos.</summary>
    private void Ver()
    {
        // Clearing and disabling first means a failed or rejected preview never leaves stale rows
        // or an enabled import button behind.
        _previa.Clear();
        _resumen.Text = "";
        _importar.IsEnabled = false;
        if (_hoja == null) return;
        try
        {
            Dictionary<string, string[]> columnas = _que.SelectedIndex switch
            {
                0 => ReglasImportarCentros.ColumnasDelCentro,
                1 => ReglasImportarCentros.ColumnasDelGrupo,
                _ => ReglasImportarAnaliticaDeApuntes.Columnas
            };
            // The title row is searched for using every accepted title of the chosen kind. A
            // negative result is taken as row 0.
            int filaDeTitulos = Math.Max(0, DetectorFilaTitulos.Detectar(_hoja, columnas.Values.SelectMany(v => v)));
            _donde = ReglasImportarCentros.DondeEstaCadaCampo(Enumerable.Range(0, _hoja.NumeroColumnas).Select(c => _hoja.Celda(filaDeTitulos, c)), columnas);
            // Data rows are everything after the title row. _primeraFila turns the 0-based title
            // index into the user's number for the first data row: titles at index 2 are sheet row
            // 3, so data starts at 2 + 2 = 4.
            _filas = _hoja.Filas.Skip(filaDeTitulos + 1).ToList();
            _primeraFila = filaDeTitulos + 2;
            // If the column map is not usable, the reason becomes the summary and no row is
            // previewed, so the import button stays off.
            string porQueNo = _que.SelectedIndex == 2
                ? ReglasImportarAnaliticaDeApuntes.PorQueNoSePuedeLeerElFichero(_donde)
                : ReglasImportarCentros.PorQueNoSePuedeLeerElFichero(_donde, _que.SelectedIndex == 0);
            if (porQueNo.Length > 0)
            {
                _resumen.Text = "⚠ " + porQueNo;
                return;
            }

            if (_que.SelectedIndex == 2)
            {
                // The repository classifies entry rows against the chosen axis. The four counts
                // from LaCuenta then drive both the summary and whether anything can be saved.
                List<FilaDeAnaliticaLeida> filas = _repo.LoQueVaAPasarConLaAnalitica(_filas, _donde, _primeraFila, _eje.CodEje);
                foreach (FilaDeAnaliticaLeida f in filas)
                    _previa.Add(new FilaPrevia
                    {
                        Fila = f.NumeroDeFila.ToString(CultureInfo.CurrentCulture),
                        Que = ReglasImportarAnaliticaDeApuntes.ComoSeDiceQuePasa(f.Que),
                        Codigo = f.FechaAsiento?.ToString("d", CultureInfo.CurrentCulture) + " " + f.Asiento.ToString(CultureInfo.CurrentCulture) + "/" + f.Apunte.ToString(CultureInfo.CurrentCulture),
                        Detalle = f.CodCentro + " " + f.Porcentaje.ToString("0.##", CultureInfo.CurrentCulture) + " % " + f.CodCuenta,
                        PorQueNo = f.PorQueNo
                    });
                var (imputan, sustituyen, iguales, malas) = ReglasImportarAnaliticaDeApuntes.LaCuenta(filas);
                _resumen.Text = ReglasImportarAnaliticaDeApuntes.LoQueSeVaAHacer(imputan, sustituyen, iguales, malas);
                _importar.IsEnabled = ReglasImportarAnaliticaDeApuntes.HayAlgoQueGrabar(imputan, sustituyen);
                return;
            }

            // Centres and groups are projected onto the same tuple, so a single loop fills the
            // preview and one set of counts drives the summary. Centres are checked against all
            // centres and groups, while groups are checked only against the groups of the chosen
            // axis.
            List<(int Fila, QuePasaConLaFila Que, string Codigo, string Detalle, string PorQueNo)> leidas = _que.SelectedIndex == 0
                ? ReglasImportarCentros.LoQueVaAPasarConLosCentros(_filas, _donde, _repo.ObtenerCentros(), _repo.ObtenerGrupos(), _primeraFila, _eje.CodEje)
                    .Select(f => (f.NumeroDeFila, f.Que, f.CodCentro, f.Nombre + (f.CodGrupo.Length > 0 ? " (" + f.CodGrupo + ")" : ""), f.PorQueNo)).ToList()
                : ReglasImportarCentros.LoQueVaAPasarConLosGrupos(_filas, _donde, ReglasEjesAnaliticos.LosGruposDelEje(_repo.ObtenerGrupos(), _eje.CodEje), _primeraFila)
                    .Select(f => (f.NumeroDeFila, f.Que, f.CodGrupo, f.Nombre + (f.GrupoPadre.Length > 0 ? " (" + f.GrupoPadre + ")" : ""), f.PorQueNo)).ToList();
            foreach (var f in leidas)
                _previa.Add(new FilaPrevia { Fila = f.Fila.ToString(CultureInfo.CurrentCulture), Que = ReglasImportarCentros.ComoSeDiceQuePasa(f.Que), Codigo = f.Codigo, Detalle = f.Detalle, PorQueNo = f.PorQueNo });
            // Only created and updated rows count as work to save. Unchanged and rejected rows
            // only feed the summary.
            int crean = leidas.Count(f => f.Que == QuePasaConLaFila.SeCrea), actualizan = leidas.Count(f => f.Que == QuePasaConLaFila.SeActualiza);
            _resumen.Text = ReglasImportarCentros.LoQueSeVaAHacer(crean, actualizan,
                leidas.Count(f => f.Que == QuePasaConLaFila.IgualQueEstaba), leidas.Count(f => f.Que == QuePasaConLaFila.NoSePuede));
            _importar.IsEnabled = ReglasImportarCentros.HayAlgoQueGrabar(crean, actualizan);
        }
        catch (Exception e)
        {
            Decir(e.Message, error: true);
        }
    }

    private void Importar()
    {
        try
        {
            string hecho;
            // The save passes the same rows, column map and first row number that the last preview
            // used, plus the current axis.
            if (_que.SelectedIndex == 2)
            {
                AccessAnaliticaRepository.LoQueHaEntradoDeAnalitica a = _repo.ImportarAnaliticaDeApuntes(_filas, _donde, _primeraFila, _eje.CodEje);
                hecho = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Importar.HechoApuntes", "Importado: {0} apuntes imputados, {1} sustituidos, {2} iguales, {3} filas no se pudieron."),
                    a.Imputados, a.Sustituidos, a.Iguales, a.FilasMalas);
            }
            else
            {
                AccessAnaliticaRepository.LoQueHaEntrado e = _que.SelectedIndex == 0
                    ? _repo.ImportarCentros(_filas, _donde, _primeraFila, _eje.CodEje)
                    : _repo.ImportarGrupos(_filas, _donde, _primeraFila, _eje.CodEje);
                hecho = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Importar.Hecho", "Importado: {0} nuevos, {1} cambiados, {2} iguales, {3} no se pudieron."),
                    e.Creados, e.Actualizados, e.Igual, e.Malas);
            }
            // Ver rebuilds the preview against the saved data, and then the counts message
            // replaces whatever the status line held.
            Ver();
            Decir(hecho);
        }
        catch (Exception e)
        {
            Decir(e.Message, error: true);
        }
    }

    private void Decir(string mensaje, bool error = false)
    {
        // Every message, error or not, replaces the previous one. Errors show in dark red, the
        // rest in dark blue.
        _estado.Text = mensaje;
        _estado.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
