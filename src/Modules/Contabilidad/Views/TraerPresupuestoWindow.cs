/*
 * Builds a budget for one target year, version and analytic axis in two ways, each on its own tab,
 * and saves it only when the user asks. One tab copies an earlier year, either its actual figures
 * or its latest budget version, adjusted by a percentage. The other reads a spreadsheet, finds the
 * columns by their titles and hands the rows to ReglasPresupuestoEnExcel. Both tabs compare the
 * result with what the target already holds, show it in the same kind of grid and footer (Trozos),
 * and enable saving only when the rules report something to save. Saving recomputes everything
 * from the current inputs and the database, writes through GrabarPresupuestos, refreshes the
 * preview and raises AlGrabar. The Excel tab keeps the parsed rows and the column map in fields
 * between picking the file and saving.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Informe;
using SolvaDor.Shared.Importacion.Lectura;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Dos maneras de forzar el presupuesto de un año: coger el del año anterior —lo que
/// pasó de verdad o el presupuesto de ese año—, subido o bajado el tanto por ciento que
/// se quiera, y sacado mes a mes; o cargarlo de un Excel, una fila por centro y doce
/// columnas de meses.
///
/// Las dos dicen antes de grabar qué va a pasar y solo graban cuando se les pide.
/// </summary>
public sealed class TraerPresupuestoWindow : Window
{
    /// <summary>
    /// One repository serves the whole window. Every preview and every save queries it again, so
    /// each click reflects the database as it is at that moment.
    /// </summary>
    private readonly AccessAnaliticaRepository _repo = new();

    /// <summary>
    /// Target year and version. Every read of the existing budget and every write uses these two
    /// values together with _codEje.
    /// </summary>
    private readonly int _ejercicioDestino;
    private readonly int _versionDestino;
    /// <summary>El eje de la pestaña de donde se abre esto; el presupuesto se trae a sus centros.</summary>
    private readonly string _codEje;

    private TextBox _ejercicioOrigen = null!;
    private TextBox _porCiento = null!;
    private ComboBox _nivel = null!;
    private ComboBox _deDonde = null!;

    public TraerPresupuestoWindow(int ejercicioDestino, string? codEje = null, string? nombreDelEje = null,
        int version = 1, string? nombreDeLaVersion = null)
    {
        _ejercicioDestino = ejercicioDestino;
        _versionDestino = version;
        // Everything below uses the value returned by ElEje, never the raw argument, which may be
        // null.
        _codEje = ReglasEjesAnaliticos.ElEje(codEje);
        // The version and axis names are added only when they are not blank, and they are trimmed.
        // For example, year 2025 with version "Revisada" gives "… — 2025 — Revisada".
        Title = LanguageService.T("Analitica.Traer.Titulo", "Analítica: traer el presupuesto")
              + " — " + ejercicioDestino.ToString(CultureInfo.CurrentCulture)
              + (string.IsNullOrWhiteSpace(nombreDeLaVersion) ? "" : " — " + nombreDeLaVersion!.Trim())
              + (string.IsNullOrWhiteSpace(nombreDelEje) ? "" : " — " + nombreDelEje!.Trim());
        Width = 1180;
        Height = 740;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Montar assigns the text boxes, combo boxes and Trozos controls that are declared with
        // null!. None of them may be used before this line runs.
        Content = Montar();
    }

    /// <summary>
    /// Holds the footer controls of one tab. LoDeAbajo fills it, and it always creates Grabar
    /// there, which is why later code dereferences it with !.
    /// </summary>
    private sealed class Trozos
    {
        public TextBlock Resumen = null!;
        public TextBox Errores = null!;
        public TextBlock Estado = null!;
        public Button? Grabar;
    }

    /// <summary>
    /// Every property is text that is already formatted for display. LaVistaPrevia binds the
    /// columns by these property names, so renaming a property leaves its column empty without any
    /// error.
    /// </summary>
    public sealed class FilaPrevia
    {
        public string Fila { get; init; } = "";
        public string Que { get; init; } = "";
        public string Centro { get; init; } = "";
        public string Cuenta { get; init; } = "";
        public string Anual { get; init; } = "";
        public string Meses { get; init; } = "";
        public string PorQueNo { get; init; } = "";
    }

    private readonly Trozos _delAno = new();
    private readonly ObservableCollection<FilaPrevia> _previaDelAno = new();

    private readonly Trozos _delExcel = new();
    private readonly ObservableCollection<FilaPrevia> _previaDelExcel = new();
    /// <summary>
    /// State left by the last file that was chosen: the data rows after the title row, the map from
    /// field to column index, and the 1-based sheet row number of the first data row. The default
    /// of 2 assumes the titles are in the first row.
    /// </summary>
    private List<string[]> _filasDelFichero = new();
    private Dictionary<string, int> _donde = new();
    private int _primeraFila = 2;

    /// <summary>
    /// Raised after each save that completes without an exception, so the caller can reload what it
    /// shows.
    /// </summary>
    public Action? AlGrabar { get; set; }

    // ---------------------------------------------------------------- las dos pestañas

    private Control Montar()
    {
        TabControl areas = new TabControl { Margin = new Thickness(10) };
        areas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Traer.Pestana.Ano", "Del año anterior"),
            Content = MontarDelAno()
        });
        areas.Items.Add(new TabItem
        {
            Header = LanguageService.T("Analitica.Traer.Pestana.Excel", "De un Excel"),
            Content = MontarDelExcel()
        });
        return areas;
    }

    // ---------------------------------------------------------------- del año anterior

    private Control MontarDelAno()
    {
        Grid grid = new Grid { Margin = new Thickness(8) };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        TextBlock lDelAno = new TextBlock
        {
            Text = LanguageService.T("Analitica.Traer.Ayuda.Ano",
                "Elige el año del que copiar y si quieres copiar lo que pasó de verdad (lo que " +
                "pide el pliego) o el presupuesto de ese año; se le aplica el tanto por ciento, " +
                "mes a mes. Lo que no tenga nada en el año de origen no sale, así que se queda " +
                "sin presupuesto. Nada se graba hasta que le des a «Grabar lo que vale».")
            ,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(lDelAno, 0);
        grid.Children.Add(lDelAno);

        StackPanel cabecera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The origin year defaults to the year before the target. It is formatted with invariant
        // culture so it parses back in ElEjercicioOrigen.
        _ejercicioOrigen = new TextBox { Width = 90, Text = (_ejercicioDestino - 1)
            .ToString(CultureInfo.InvariantCulture) };
        // The percentage starts at 0, which leaves the copied amounts unchanged.
        _porCiento = new TextBox { Width = 90, Text = 0m.ToString("0.##", CultureInfo.CurrentCulture) };
        _deDonde = new ComboBox
        {
            Width = 210,
            ItemsSource = new List<string>
            {
                LanguageService.T("Analitica.Traer.DeDonde.Real", "Lo que pasó de verdad"),
                LanguageService.T("Analitica.Traer.DeDonde.Presupuesto", "El presupuesto de ese año")
            },
            SelectedIndex = 0
        };
        _nivel = new ComboBox
        {
            Width = 230,
            ItemsSource = new List<string>
            {
                LanguageService.T("Analitica.Traer.Nivel.Centro", "Una línea por centro"),
                LanguageService.T("Analitica.Traer.Nivel.Cuenta", "Una línea por centro y cuenta")
            },
            SelectedIndex = 0
        };

        Button calcular = new Button { Content = LanguageService.T("Analitica.Traer.Ver", "Ver qué saldría") };
        // The preview is rebuilt only on this click. Changing the year, source, percentage or
        // level afterwards does not refresh the grid.
        calcular.Click += (_, _) => VerElAnoAnterior();

        cabecera.Children.Add(Etiqueta(LanguageService.T("Analitica.Traer.Origen", "Copiar de :")));
        cabecera.Children.Add(_ejercicioOrigen);
        cabecera.Children.Add(_deDonde);
        cabecera.Children.Add(Etiqueta(LanguageService.T("Analitica.Traer.PorCiento", "Subir o bajar :")));
        cabecera.Children.Add(_porCiento);
        cabecera.Children.Add(Etiqueta("%"));
        cabecera.Children.Add(Etiqueta(LanguageService.T("Analitica.Traer.Nivel", "Detalle :")));
        cabecera.Children.Add(_nivel);
        cabecera.Children.Add(calcular);
        Grid.SetRow(cabecera, 1);
        grid.Children.Add(cabecera);

        DataGrid previa = LaVistaPrevia(_previaDelAno, conFila: false);
        Grid.SetRow(previa, 2);
        grid.Children.Add(previa);

        // LoDeAbajo is what creates _delAno.Estado. The Estado control can therefore be placed in
        // row 4 only after this call.
        Control pie = LoDeAbajo(_delAno, 3, alGrabar: GrabarElAnoAnterior);
        grid.Children.Add(pie);
        Grid.SetRow(pie, 3);
        Grid.SetRow(_delAno.Estado, 4);
        grid.Children.Add(_delAno.Estado);

        return grid;
    }

    // ---------------------------------------------------------------- de un Excel

    private Control MontarDelExcel()
    {
        Grid grid = new Grid { Margin = new Thickness(8) };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        TextBlock lDelExcel = new TextBlock
        {
            Text = LanguageService.T("Analitica.Traer.Ayuda.Excel",
                "Una fila por centro y doce columnas de meses. La columna «Qué es» tiene que " +
                "decir «Gasto», «Ingreso» o «Tal como está» (esta última cuando los importes " +
                "ya llevan su signo, que es como se guarda un año con meses de los dos lados). " +
                "El anual puedes dejarlo en blanco y se calcula de los doce. Lo que el fichero " +
                "no traiga se queda como está: esto cambia lo que viene, no borra lo que falta.")
            ,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(lDelExcel, 0);
        grid.Children.Add(lDelExcel);

        StackPanel cabecera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Button plantilla = new Button { Content = LanguageService.T("Analitica.Traer.Plantilla", "Bajar la plantilla...") };
        // Both handlers are async lambdas. Each awaited method catches its own exceptions and
        // shows them in Estado.
        plantilla.Click += async (_, _) => await BajarLaPlantilla();
        Button elegir = new Button { Content = LanguageService.T("Analitica.Traer.Elegir", "Elegir el fichero...") };
        elegir.Click += async (_, _) => await ElegirElFichero();
        cabecera.Children.Add(plantilla);
        cabecera.Children.Add(elegir);
        Grid.SetRow(cabecera, 1);
        grid.Children.Add(cabecera);

        DataGrid previa = LaVistaPrevia(_previaDelExcel, conFila: true);
        Grid.SetRow(previa, 2);
        grid.Children.Add(previa);

        Control pie = LoDeAbajo(_delExcel, 3, alGrabar: GrabarElExcel);
        Grid.SetRow(pie, 3);
        grid.Children.Add(pie);
        Grid.SetRow(_delExcel.Estado, 4);
        grid.Children.Add(_delExcel.Estado);

        return grid;
    }

    private static TextBlock Etiqueta(string texto) => new() { Text = texto, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>La misma tabla para las dos pestañas; la del Excel lleva además la fila del fichero.</summary>
    private DataGrid LaVistaPrevia(ObservableCollection<FilaPrevia> previa, bool conFila)
    {
        // The grid is read-only and bound to the collection passed in. Pintar refills that
        // collection, and the grid updates through ObservableCollection notifications.
        DataGrid tabla = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = previa
        };
        // Only the Excel tab adds this column, because the year tab's rows do not come from a
        // sheet row.
        if (conFila)
            tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.Fila", "Fila"), Binding = new Avalonia.Data.Binding("Fila"), Width = new DataGridLength(55) });
        tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.Que", "¿Qué pasa?"), Binding = new Avalonia.Data.Binding("Que"), Width = new DataGridLength(110) });
        tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.Centro", "Centro"), Binding = new Avalonia.Data.Binding("Centro"), Width = new DataGridLength(210) });
        tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.Cuenta", "Cuenta"), Binding = new Avalonia.Data.Binding("Cuenta"), Width = new DataGridLength(100) });
        tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.Anual", "Al año"), Binding = new Avalonia.Data.Binding("Anual"), Width = new DataGridLength(130) });
        tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.Meses", "Meses"), Binding = new Avalonia.Data.Binding("Meses"), Width = new DataGridLength(150) });
        tabla.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Analitica.Traer.Col.PorQueNo", "Por qué no se graba"), Binding = new Avalonia.Data.Binding("PorQueNo"), Width = new DataGridLength(360) });
        return tabla;
    }

    /// <summary>
    /// Creates new Resumen, Estado, Errores and Grabar controls and stores them in t. Estado is not
    /// added to the returned grid, so the caller has to place it. Grabar starts disabled, so
    /// nothing can be saved before a preview has run.
    /// </summary>
    private Control LoDeAbajo(Trozos t, int fila, Action? alGrabar)
    {
        t.Resumen = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4), FontWeight = FontWeight.Bold };
        t.Estado = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.DarkBlue };

        Grid dentro = new Grid();
        dentro.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        dentro.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        dentro.Children.Add(t.Resumen);

        Grid botones = new Grid();
        botones.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        botones.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The error box stays hidden until PintarLosErrores finds rows that cannot be saved.
        t.Errores = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 120, Margin = new Thickness(0, 0, 8, 0), Foreground = Brushes.DarkRed, IsVisible = false };
        Grid.SetColumn(t.Errores, 0);
        botones.Children.Add(t.Errores);
        t.Grabar = new Button { Content = LanguageService.T("Analitica.Traer.Grabar", "Grabar lo que vale"), IsEnabled = false, MinWidth = 170, VerticalAlignment = VerticalAlignment.Bottom };
        // The action is captured at build time. If it is null, clicking does nothing.
        t.Grabar.Click += (_, _) => alGrabar?.Invoke();
        Grid.SetColumn(t.Grabar, 1);
        botones.Children.Add(t.Grabar);
        Grid.SetRow(botones, 1);
        dentro.Children.Add(botones);

        return dentro;
    }

    // ---------------------------------------------------------------- del año anterior: los datos

    private int ElEjercicioOrigen() =>
        int.TryParse((_ejercicioOrigen.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            ? n : _ejercicioDestino - 1;

    /// <summary>
    /// The current culture is tried first, with group separators disallowed. In a culture that uses
    /// a decimal comma, "2,5" therefore reads as 2.5. If that fails, "2.5" is parsed with invariant
    /// culture. Blank or unreadable text gives 0, which leaves the amounts unchanged.
    /// </summary>
    private decimal ElPorCiento()
    {
        string texto = (_porCiento.Text ?? "").Trim();
        if (texto.Length == 0) return 0m;
        if (decimal.TryParse(texto, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out decimal n)) return n;
        if (decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
        return 0m;
    }

    /// <summary>
    /// Only index 1 selects the budget. Any other index, including -1 when nothing is selected,
    /// selects the actual figures.
    /// </summary>
    private DeDondeSeCopia LaFuente() => _deDonde.SelectedIndex == 1
        ? DeDondeSeCopia.ElPresupuesto
        : DeDondeSeCopia.LoReal;

    /// <summary>
    /// Like LaFuente, only index 1 gives per-account detail. Every other index gives one line per
    /// centre.
    /// </summary>
    private ElNivelDelPresupuesto ElNivel() => _nivel.SelectedIndex == 1
        ? ElNivelDelPresupuesto.PorCentroYCuenta
        : ElNivelDelPresupuesto.PorCentro;

    /// <summary>
    /// Any exception leaves the previous grid, summary and Grabar state untouched and puts only the
    /// message in Estado.
    /// </summary>
    private void VerElAnoAnterior()
    {
        try
        {
            decimal pct = ElPorCiento();
            int origen = ElEjercicioOrigen();
            List<FilaDePresupuestoGenerado> filas = LoQueSaldriaDelAnoAnterior(origen, pct);

            Pintar(_previaDelAno, filas, conFila: false);
            _delAno.Resumen.Text = ReglasPresupuestoDelAnoAnterior.ComoSeDiceLoQueSeTrae(
                filas, origen, _ejercicioDestino, pct, LaFuente());
            PintarLosErrores(_delAno, filas);
            // Saving is enabled only when the rules find at least one row worth writing.
            _delAno.Grabar!.IsEnabled = ReglasPresupuestoDelAnoAnterior.HayAlgoQueGrabar(filas);
            string aviso = ReglasPresupuestoDelAnoAnterior.ElAvisoDelPorcentaje(pct);
            // A non-empty percentage warning is shown in red with a prefix. Otherwise the status
            // is cleared.
            Decir(_delAno, aviso.Length > 0 ? "⚠ " + aviso : "", aviso.Length > 0);
        }
        catch (Exception e)
        {
            Decir(_delAno, e.Message, error: true);
        }
    }

    /// <summary>Lo que habría para el ejercicio de destino, de donde se haya elegido.</summary>
    private List<FilaDePresupuestoGenerado> LoQueSaldriaDelAnoAnterior(int origen, decimal pct)
    {
        List<(string Centro, string Cuenta, string TipoDePartida, decimal Importe)> del;
        // Actual figures come straight from the repository. A budget is taken from the latest
        // version of the origin year and reshaped by ComoSiFueraReal into the same tuple, so the
        // rules that follow treat both sources alike.
        if (LaFuente() == DeDondeSeCopia.LoReal)
            del = _repo.LoRealDelEjercicio(origen, _codEje);
        else
        {
            int versionOrigen = ReglasVersionesDePresupuesto.LaUltimaDe(_repo.VersionesDelPresupuesto(origen, _codEje));
            del = ReglasPresupuestoDelAnoAnterior.ComoSiFueraReal(
                _repo.PresupuestoDelEjercicio(origen, versionOrigen, _codEje));
        }

        // The target's current budget lets the rules tell new lines from changed or unchanged
        // ones. The centre list is limited to the current axis.
        List<LineaDePresupuesto> yaEsta = _repo.PresupuestoDelEjercicio(_ejercicioDestino, _versionDestino, _codEje);
        List<CentroDeCoste> aQueCentros = ReglasEjesAnaliticos.LosCentrosDelEje(_repo.ObtenerCentros(), _codEje);

        return ReglasPresupuestoDelAnoAnterior.LoQueSeTraeDelAnoAnterior(
            del, origen, _ejercicioDestino, ElNivel(), pct, yaEsta, aQueCentros);
    }

    /// <summary>
    /// The rows are recomputed from the inputs as they are now, not taken from the grid. Changing
    /// the percentage after previewing therefore saves the new values.
    /// </summary>
    private void GrabarElAnoAnterior()
    {
        try
        {
            decimal pct = ElPorCiento();
            int origen = ElEjercicioOrigen();
            // Only the rows selected by LasQueSeGraban are written. FilaDelFichero is left unset
            // because these rows come from no file.
            List<LoQueSeQuiereGrabar> aGrabar = ReglasPresupuestoDelAnoAnterior.LasQueSeGraban(LoQueSaldriaDelAnoAnterior(origen, pct))
                .Select(f => new LoQueSeQuiereGrabar { CodCentro = f.CodCentro, Cuenta = f.Cuenta, Meses = f.Meses })
                .ToList();

            AccessAnaliticaRepository.LoQueHaEntrado hecho = _repo.GrabarPresupuestos(_ejercicioDestino, _versionDestino, _codEje, aGrabar);
            // The refresh runs before the message is set, because VerElAnoAnterior overwrites
            // Estado with the percentage warning. Reversing the order would hide the save counts.
            VerElAnoAnterior();
            Decir(_delAno, ComoSeDiceLoGrabado(hecho));
            // If GrabarPresupuestos throws, this line is skipped and the catch below only reports
            // the message.
            AlGrabar?.Invoke();
        }
        catch (Exception e)
        {
            Decir(_delAno, e.Message, error: true);
        }
    }

    // ---------------------------------------------------------------- de un Excel: el fichero

    private async System.Threading.Tasks.Task BajarLaPlantilla()
    {
        try
        {
            // Without a storage provider, the user cancelling the dialog, or a path that is not
            // local, the method returns without showing anything.
            IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;

            IStorageFile? donde = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LanguageService.T("Analitica.Traer.GuardarPlantilla", "Guardar la plantilla"),
                SuggestedFileName = "plantilla_presupuesto_" + _ejercicioDestino.ToString(CultureInfo.InvariantCulture) + ".xlsx",
                DefaultExtension = "xlsx",
                FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            string? donde2 = donde?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(donde2)) return;

            // Writes an xlsx file with the template titles and example rows for the target year.
            // The message is shown on the Excel tab's footer.
            EscritorXlsx.Escribir(donde2, "Presupuesto", ReglasPresupuestoEnExcel.TitulosDeLaPlantilla,
                ReglasPresupuestoEnExcel.EjemplosDeLaPlantilla(_ejercicioDestino).Select(f => (IReadOnlyList<string>)f), null);
            Decir(_delExcel, LanguageService.T("Analitica.Traer.PlantillaHecha", "Plantilla guardada en") + " " + donde2);
        }
        catch (Exception e)
        {
            Decir(_delExcel, e.Message, error: true);
        }
    }

    private async System.Threading.Tasks.Task ElegirElFichero()
    {
        try
        {
            IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage == null) return;

            System.Collections.Generic.IReadOnlyList<IStorageFile> elegidos = await storage.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = LanguageService.T("Analitica.Traer.Elegir", "Elegir el fichero..."),
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType(LanguageService.T("Analitica.Traer.TipoFichero", "Excel o CSV"))
                        {
                            // Each supported extension becomes a glob pattern. For example, ".csv"
                            // becomes "*.csv".
                            Patterns = LectorHojaCalculo.ExtensionesAdmitidas.Select(e => "*" + e).ToArray()
                        }
                    }
                });
            if (elegidos.Count == 0) return;

            string? donde = elegidos[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(donde)) return;

            // Only the first sheet that has rows is used. If there is none, the previous preview
            // is cleared so its rows cannot be saved by mistake.
            HojaCalculo? hoja = LectorHojaCalculo.Leer(donde).Hojas.FirstOrDefault(h => h.Filas.Count > 0);
            if (hoja == null)
            {
                Vaciar(_delExcel, _previaDelExcel);
                Decir(_delExcel, LanguageService.T("Analitica.Traer.Vacio", "El fichero no tiene ninguna fila."), error: true);
                return;
            }

            // The title row is searched for using every alias of every expected column. A result
            // of -1 means no title row was found, and the first row is then taken as the titles.
            int filaDeTitulos = DetectorFilaTitulos.Detectar(hoja, ReglasPresupuestoEnExcel.ColumnasDelPresupuesto.Values.SelectMany(v => v));
            if (filaDeTitulos < 0) filaDeTitulos = 0;

            List<string> titulos = new();
            // One title per column index, so each column's position in _donde matches its position
            // in the data rows.
            for (int col = 0; col < hoja.NumeroColumnas; col++) titulos.Add(hoja.Celda(filaDeTitulos, col));

            _donde = ReglasImportarCentros.DondeEstaCadaCampo(titulos, ReglasPresupuestoEnExcel.ColumnasDelPresupuesto);
            _filasDelFichero = hoja.Filas.Skip(filaDeTitulos + 1).ToList();
            // Converts the 0-based title index into the 1-based sheet number of the first data
            // row. Titles at index 0 give row 2, and titles at index 3 give row 5.
            _primeraFila = filaDeTitulos + 2;

            // The file fields are already replaced at this point. If required columns are missing,
            // clearing the tab disables Grabar, so those rows cannot be saved.
            string porQueNo = ReglasPresupuestoEnExcel.PorQueNoSePuedeLeerElFichero(_donde);
            if (porQueNo.Length > 0)
            {
                Vaciar(_delExcel, _previaDelExcel);
                Decir(_delExcel, "⚠ " + porQueNo, error: true);
                return;
            }

            VerElExcel();
            // The file name goes into Estado after the preview is built. VerElExcel never writes
            // Estado, so the name stays visible.
            Decir(_delExcel, Path.GetFileName(donde));
        }
        catch (Exception e)
        {
            Decir(_delExcel, e.Message, error: true);
        }
    }

    /// <summary>
    /// This method has no try block of its own. It is called only from methods whose try block
    /// reports any exception.
    /// </summary>
    private void VerElExcel()
    {
        List<FilaDePresupuestoGenerado> filas = LoQueSaldriaDelFichero();
        Pintar(_previaDelExcel, filas, conFila: true);
        _delExcel.Resumen.Text = ReglasPresupuestoEnExcel.ComoSeDiceLaImportacion(filas, _ejercicioDestino);
        PintarLosErrores(_delExcel, filas);
        _delExcel.Grabar!.IsEnabled = ReglasPresupuestoDelAnoAnterior.HayAlgoQueGrabar(filas);
    }

    /// <summary>
    /// The target budget is re-read on every call. After a save, the same file shows its rows as
    /// already matching what is stored.
    /// </summary>
    private List<FilaDePresupuestoGenerado> LoQueSaldriaDelFichero()
    {
        List<LineaDePresupuesto> yaEsta = _repo.PresupuestoDelEjercicio(_ejercicioDestino, _versionDestino, _codEje);
        List<CentroDeCoste> aQueCentros = ReglasEjesAnaliticos.LosCentrosDelEje(_repo.ObtenerCentros(), _codEje);
        return ReglasPresupuestoEnExcel.LoQueVaAPasarConElFichero(
            _filasDelFichero, _donde, _primeraFila, _ejercicioDestino, yaEsta, aQueCentros);
    }

    private void GrabarElExcel()
    {
        try
        {
            // Unlike the year tab, each row carries its sheet row number into the save.
            List<LoQueSeQuiereGrabar> aGrabar = ReglasPresupuestoDelAnoAnterior.LasQueSeGraban(LoQueSaldriaDelFichero())
                .Select(f => new LoQueSeQuiereGrabar { CodCentro = f.CodCentro, Cuenta = f.Cuenta, Meses = f.Meses, FilaDelFichero = f.FilaDelFichero })
                .ToList();
            AccessAnaliticaRepository.LoQueHaEntrado hecho = _repo.GrabarPresupuestos(_ejercicioDestino, _versionDestino, _codEje, aGrabar);
            // Here the message comes before the refresh. VerElExcel does not touch Estado, so the
            // counts stay visible.
            Decir(_delExcel, ComoSeDiceLoGrabado(hecho));
            VerElExcel();
            AlGrabar?.Invoke();
        }
        catch (Exception e)
        {
            Decir(_delExcel, e.Message, error: true);
        }
    }

    // ---------------------------------------------------------------- pintar

    private static void Pintar(ObservableCollection<FilaPrevia> previa, IEnumerable<FilaDePresupuestoGenerado> filas, bool conFila)
    {
        // The collection is cleared and refilled, never patched row by row.
        previa.Clear();
        foreach (FilaDePresupuestoGenerado f in filas)
            previa.Add(new FilaPrevia
            {
                Fila = conFila && f.FilaDelFichero > 0 ? f.FilaDelFichero.ToString(CultureInfo.CurrentCulture) : "",
                Que = ReglasPresupuestoDelAnoAnterior.ComoSeDiceQuePasa(f.Que),
                Centro = f.ComoSeLlama,
                Cuenta = f.Cuenta,
                Anual = ReglasPresupuestos.ComoSeDiceElDinero(f.Anual),
                Meses = ComoSeDicenLosMeses(f),
                PorQueNo = f.PorQueNo.Length > 0 ? f.PorQueNo : f.ElAviso
            });
    }

    /// <summary>
    /// An empty MesesAlReves list reads "los doce". Otherwise the entries are joined with commas; a
    /// list holding 3 and 7 reads "⚠ mezclados, en los meses 3, 7".
    /// </summary>
    private static string ComoSeDicenLosMeses(FilaDePresupuestoGenerado f)
    {
        if (f.MesesAlReves.Count == 0)
            return LanguageService.T("Analitica.Traer.Meses.Normales", "los doce");
        return "⚠ " + LanguageService.T("Analitica.Traer.Meses.Mezclados", "mezclados, en los meses") + " "
             + string.Join(", ", f.MesesAlReves);
    }

    /// <summary>
    /// Lists only the rows marked NoSePuede. Each line is prefixed with its sheet row number when
    /// that number is positive, or with the centre code otherwise. The box is hidden when there are
    /// no such rows.
    /// </summary>
    private static void PintarLosErrores(Trozos t, IEnumerable<FilaDePresupuestoGenerado> filas)
    {
        List<string> malas = filas.Where(f => f.Que == QuePasaConElPresupuesto.NoSePuede)
            .Select(f => (f.FilaDelFichero > 0 ? LanguageService.T("Analitica.Traer.LaFila", "Fila") + " "
                + f.FilaDelFichero.ToString(CultureInfo.CurrentCulture) + ": " : f.CodCentro + ": ") + f.PorQueNo)
            .ToList();
        t.Errores.Text = string.Join(Environment.NewLine, malas);
        t.Errores.IsVisible = malas.Count > 0;
    }

    /// <summary>
    /// Resets everything in the tab except Estado, and disables Grabar so that stale rows cannot be
    /// written.
    /// </summary>
    private static void Vaciar(Trozos t, ObservableCollection<FilaPrevia> previa)
    {
        previa.Clear();
        t.Resumen.Text = "";
        t.Errores.Text = "";
        t.Errores.IsVisible = false;
        t.Grabar!.IsEnabled = false;
    }

    /// <summary>
    /// Joins the four counters from the repository. For example, 3 new, 2 changed, 5 unchanged and
    /// 0 failed gives "Grabado: 3 nuevos, 2 cambiados, 5 iguales, 0 no se pudieron.".
    /// </summary>
    private static string ComoSeDiceLoGrabado(AccessAnaliticaRepository.LoQueHaEntrado e) =>
        LanguageService.T("Analitica.Traer.Grabado", "Grabado") + ": " + e.Creados.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Traer.Creados", "nuevos") + ", "
      + e.Actualizados.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Traer.Cambiados", "cambiados") + ", " + e.Igual.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Traer.Iguales", "iguales") + ", "
      + e.Malas.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Analitica.Traer.NoSePudieron", "no se pudieron") + ".";

    /// <summary>
    /// Each call also sets the colour. A message sent without error therefore turns an earlier red
    /// status back to blue.
    /// </summary>
    private static void Decir(Trozos t, string mensaje, bool error = false)
    {
        t.Estado.Text = mensaje;
        t.Estado.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
