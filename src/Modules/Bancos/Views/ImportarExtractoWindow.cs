/*
 * Lets the user choose one of their active bank accounts, read a bank statement file, map its
 * columns to movement fields, preview the result and import it into that account. Accounts are
 * loaded once the window opens. Choosing a file reads it through ExtractoImportService,
 * auto-detects a column mapping and fills six mapping combos. Any later combo change rebuilds the
 * preview from the stored file. Import converts the rows again with the real account code, sends
 * them to the repository on a worker thread, and then offers to force-import any rows reported as
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Bancos.Views;

// "Importar extracto": lee un CSV (o un XLSX) descargado del banco, propone un mapeo
// columna-a-campo, muestra una vista previa e importa los movimientos en la cuenta
// bancaria propia seleccionada.
public sealed partial class ImportarExtractoWindow : Window
{
    /// <summary>
    /// One repository instance per window serves the account list and both import calls. The two
    /// import calls run through Task.Run, so their work happens off the UI thread.
    /// </summary>
    private readonly AccessConciliacionBancariaRepository _repository = new();
    /// <summary>
    /// Bound to the preview grid and cleared on every refresh. RefrescarPreview adds at most 200
    /// rows, however many rows convert.
    /// </summary>
    private readonly ObservableCollection<MovimientoBancario> _previa = [];
    /// <summary>
    /// Bound to _comboCuenta. CargarCuentas fills it with accounts whose Activa flag is true.
    /// </summary>
    private readonly ObservableCollection<CuentaBancoPropia> _cuentas = [];

    /// <summary>
    /// BuildContent creates and assigns all the controls below from the constructor, so they are
    /// non-null once construction ends.
    /// </summary>
    private ComboBox _comboCuenta = null!;
    private TextBlock _txtArchivo = null!;
    private ComboBox _comboFecha = null!;
    private ComboBox _comboConcepto = null!;
    private ComboBox _comboImporte = null!;
    private ComboBox _comboImporteHaber = null!;
    private ComboBox _comboSaldo = null!;
    private ComboBox _comboReferencia = null!;
    private DataGrid _gridPreview = null!;
    private TextBlock _status = null!;
    private Button _btnSeleccionar = null!;
    private Button _btnImportar = null!;

    /// <summary>
    /// The last file read. It stays null until LeerArchivo succeeds, and it keeps the previous file
    /// if a later read throws.
    /// </summary>
    private ExtractoImportService.ExtractoLeido? _extracto;
    /// <summary>
    /// True while RellenarCombos changes ItemsSource and SelectedIndex on the six mapping combos.
    /// This stops each change from firing its own preview refresh.
    /// </summary>
    private bool _actualizandoCombos;

    public ImportarExtractoWindow()
    {
        Title = LanguageService.T("Bancos.Importar.Titulo", "Importar extracto bancario");
        Width = 920;
        Height = 660;
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = BuildContent();
        // Posting at Background priority lets the window show first. CargarCuentas still runs on
        // the UI thread, so the account query is synchronous there.
        Opened += (_, _) => Dispatcher.UIThread.Post(CargarCuentas, DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        // DockPanel docks children in the order they are added, so _status ends up at the very
        // bottom with the button bar above it. The label sits below the mapping menu. The preview
        // grid is added last, so LastChildFill gives it the remaining space.
        var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(14) };

        var menu = new StackPanel { Spacing = 8 };
        DockPanel.SetDock(menu, Dock.Top);

        var fila1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila1.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Bancos.Importar.Cuenta", "Cuenta bancaria :"),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 150
        });
        // Each account is displayed by its Descripcion property; SelectedItem stays the
        // CuentaBancoPropia object that ImportarAsync reads.
        _comboCuenta = new ComboBox { Width = 340, ItemsSource = _cuentas, DisplayMemberBinding = new Avalonia.Data.Binding("Descripcion") };
        fila1.Children.Add(_comboCuenta);
        menu.Children.Add(fila1);

        var fila2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _btnSeleccionar = new Button { Content = LanguageService.T("Bancos.Importar.SeleccionarArchivo", "Seleccionar archivo (.csv / .xlsx)...") };
        _btnSeleccionar.Click += async (_, _) => await SeleccionarArchivoAsync();
        fila2.Children.Add(_btnSeleccionar);
        _txtArchivo = new TextBlock
        {
            Text = LanguageService.T("Bancos.Importar.SinArchivo", "(ningún archivo seleccionado)"),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.Gray
        };
        fila2.Children.Add(_txtArchivo);
        menu.Children.Add(fila2);

        var lblMapeo = new TextBlock
        {
            Text = LanguageService.T("Bancos.Importar.Mapeo", "Correspondencia de columnas (corrígela si la propuesta no es correcta):"),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 6, 0, 0)
        };
        menu.Children.Add(lblMapeo);

        // Three label/combo pairs per row: AddMapeoCampo puts the label in the given column and
        // the combo in the next one, so the pairs use columns 0–1, 2–3 and 4–5.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 6, ColumnSpacing = 8
        };
        _comboFecha = NuevoComboMapeo();
        _comboConcepto = NuevoComboMapeo();
        _comboImporte = NuevoComboMapeo();
        _comboImporteHaber = NuevoComboMapeo();
        _comboSaldo = NuevoComboMapeo();
        _comboReferencia = NuevoComboMapeo();
        AddMapeoCampo(grid, LanguageService.T("Bancos.Importar.ColFecha", "Fecha :"), _comboFecha, 0, 0);
        AddMapeoCampo(grid, LanguageService.T("Bancos.Importar.ColConcepto", "Concepto :"), _comboConcepto, 0, 2);
        AddMapeoCampo(grid, LanguageService.T("Bancos.Importar.ColImporte", "Importe (o Debe) :"), _comboImporte, 0, 4);
        AddMapeoCampo(grid, LanguageService.T("Bancos.Importar.ColImporteHaber", "Haber (si va en col. aparte) :"), _comboImporteHaber, 1, 0);
        AddMapeoCampo(grid, LanguageService.T("Bancos.Importar.ColSaldo", "Saldo :"), _comboSaldo, 1, 2);
        AddMapeoCampo(grid, LanguageService.T("Bancos.Importar.ColReferencia", "Referencia :"), _comboReferencia, 1, 4);
        menu.Children.Add(grid);

        dock.Children.Add(menu);

        _status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Foreground = Brushes.DarkBlue };
        DockPanel.SetDock(_status, Dock.Bottom);
        dock.Children.Add(_status);

        var botonera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _btnImportar = new Button { Content = LanguageService.T("Bancos.Importar.Importar", "Importar") };
        _btnImportar.Click += async (_, _) => await ImportarAsync();
        botonera.Children.Add(_btnImportar);
        var close = new Button { Content = LanguageService.T("Common.Close", "Cerrar") };
        close.Click += (_, _) => Close();
        botonera.Children.Add(close);
        DockPanel.SetDock(botonera, Dock.Bottom);
        dock.Children.Add(botonera);

        var lblPrevia = new TextBlock
        {
            Text = LanguageService.T("Bancos.Importar.Previa", "Vista previa (con la correspondencia actual):"),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 10, 0, 4)
        };
        DockPanel.SetDock(lblPrevia, Dock.Top);
        dock.Children.Add(lblPrevia);

        _gridPreview = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            ItemsSource = _previa
        };
        // Columns are declared by hand because AutoGenerateColumns is off. Only FechaMov,
        // Concepto, Importe, Saldo and Referencia of each MovimientoBancario are shown.
        _gridPreview.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Fecha", "Fecha"), Binding = new Avalonia.Data.Binding("FechaMov") { StringFormat = "{0:dd/MM/yyyy}" }, Width = new DataGridLength(90) });
        _gridPreview.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Concepto", "Concepto"), Binding = new Avalonia.Data.Binding("Concepto"), Width = new DataGridLength(320) });
        _gridPreview.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Importe", "Importe"), Binding = new Avalonia.Data.Binding("Importe") { StringFormat = "{0:N2}" }, Width = new DataGridLength(100) });
        _gridPreview.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Saldo", "Saldo"), Binding = new Avalonia.Data.Binding("Saldo") { StringFormat = "{0:N2}" }, Width = new DataGridLength(100) });
        _gridPreview.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.Movimientos.Col.Referencia", "Referencia"), Binding = new Avalonia.Data.Binding("Referencia"), Width = new DataGridLength(160) });
        dock.Children.Add(_gridPreview);

        return dock;
    }

    /// <summary>
    /// Mapping combos start empty. RellenarCombos gives them their options once a file has been
    /// read.
    /// </summary>
    private ComboBox NuevoComboMapeo()
    {
        var combo = new ComboBox { Width = 220 };
        // Any user change to a mapping rebuilds the preview, unless a bulk fill is in progress.
        combo.SelectionChanged += (_, _) => { if (!_actualizandoCombos) RefrescarPreview(); };
        return combo;
    }

    private static void AddMapeoCampo(Grid grid, string etiqueta, ComboBox combo, int row, int column)
    {
        var lbl = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(lbl, row); Grid.SetColumn(lbl, column);
        grid.Children.Add(lbl);
        Grid.SetRow(combo, row); Grid.SetColumn(combo, column + 1);
        grid.Children.Add(combo);
    }

    /// <summary>
    /// Clears and reloads the account list, then selects the first entry. Status reports an error
    /// when no active account exists or the query throws.
    /// </summary>
    private void CargarCuentas()
    {
        try
        {
            _cuentas.Clear();
            foreach (var cuenta in _repository.ObtenerCuentasBanco().Where(c => c.Activa))
                _cuentas.Add(cuenta);
            if (_cuentas.Count > 0)
                _comboCuenta.SelectedIndex = 0;
            if (_cuentas.Count == 0)
                Status(LanguageService.T("Bancos.Importar.SinCuentas", "No hay ninguna cuenta bancaria propia dada de alta -- créala primero en Tablas → Financieras → Cuentas bancarias propias."), error: true);
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Bancos.Importar.ErrorCargarCuentas", "Error cargando cuentas bancarias") + ": " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Returns without a message when no storage provider is available, when the picker is
    /// cancelled, or when the chosen item has no local file path.
    /// </summary>
    private async Task SeleccionarArchivoAsync()
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return;

        var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = LanguageService.T("Bancos.Importar.SeleccionarArchivo", "Seleccionar archivo (.csv / .xlsx)..."),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType(LanguageService.T("Bancos.Importar.TipoArchivo", "Extractos bancarios"))
                {
                    // Plain .txt files are offered as well. LeerArchivo decides how to read each
                    // one.
                    Patterns = ["*.csv", "*.xlsx", "*.txt"]
                }
            ]
        });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            _extracto = ExtractoImportService.LeerArchivo(path);
            _txtArchivo.Text = Path.GetFileName(path);
            _txtArchivo.Foreground = Brushes.Black;
            // With no headers, the method stops before the combos are refilled. The new _extracto
            // is stored anyway, so RefrescarPreview will show nothing for it.
            if (_extracto.Cabeceras.Count == 0)
            {
                Status(LanguageService.T("Bancos.Importar.ArchivoVacio", "El archivo no tiene ninguna fila con datos."), error: true);
                return;
            }
            // The proposal holds a column index for each field. RellenarCombos adds 1 to each
            // index, so an index of -1 selects "(none)".
            var propuesta = ExtractoImportService.AutoDetectarColumnas(_extracto.Cabeceras);
            RellenarCombos(_extracto.Cabeceras, propuesta);
            Status($"{LanguageService.T("Bancos.Importar.ArchivoLeido", "Archivo leído")}: {_extracto.Filas.Count} " + LanguageService.T("Bancos.Importar.Filas", "filas."));
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Bancos.Importar.ErrorLeer", "Error leyendo el archivo") + ": " + ex.Message, error: true);
        }
    }

    private void RellenarCombos(List<string> cabeceras, ExtractoImportService.MapeoColumnas propuesta)
    {
        _actualizandoCombos = true;
        try
        {
            // Position 0 is "(none)" and each header follows, prefixed with its column index. As a
            // result, combo index = column + 1. For headers [Fecha, Concepto, Importe], the
            // options are "(none)", "0: Fecha", "1: Concepto", "2: Importe".
            var opciones = new List<string> { LanguageService.T("Bancos.Importar.Ninguna", "(ninguna)") };
            opciones.AddRange(cabeceras.Select((h, i) => $"{i}: {h}"));
            foreach (ComboBox combo in new[] { _comboFecha, _comboConcepto, _comboImporte, _comboImporteHaber, _comboSaldo, _comboReferencia })
                combo.ItemsSource = opciones;
            // For example, ColFecha = 2 gives SelectedIndex 3, which is the item "2: Importe"
            // above.
            _comboFecha.SelectedIndex = propuesta.ColFecha + 1;
            _comboConcepto.SelectedIndex = propuesta.ColConcepto + 1;
            _comboImporte.SelectedIndex = propuesta.ColImporte + 1;
            _comboImporteHaber.SelectedIndex = propuesta.ColImporteHaber + 1;
            _comboSaldo.SelectedIndex = propuesta.ColSaldo + 1;
            _comboReferencia.SelectedIndex = propuesta.ColReferencia + 1;
        }
        finally
        {
            _actualizandoCombos = false;
        }
        // The preview is rebuilt once here, after the flag is cleared, instead of once for every
        // combo set above.
        RefrescarPreview();
    }

    /// <summary>
    /// Inverse of the +1 offset: SelectedIndex 3 gives column 2. Index 0 ("(none)") and -1 (no
    /// selection) both give -1.
    /// </summary>
    private static int ColumnaSeleccionada(ComboBox combo) => combo.SelectedIndex > 0 ? combo.SelectedIndex - 1 : -1;

    private ExtractoImportService.MapeoColumnas ObtenerMapeoActual() => new()
    {
        ColFecha = ColumnaSeleccionada(_comboFecha),
        ColConcepto = ColumnaSeleccionada(_comboConcepto),
        ColImporte = ColumnaSeleccionada(_comboImporte),
        ColImporteHaber = ColumnaSeleccionada(_comboImporteHaber),
        ColSaldo = ColumnaSeleccionada(_comboSaldo),
        ColReferencia = ColumnaSeleccionada(_comboReferencia)
    };

    /// <summary>
    /// Clears first, so a missing file or an incomplete mapping leaves the grid empty. Fecha and
    /// Importe are the only required mappings. Rows are converted with an empty account code
    /// because the preview is never saved.
    /// </summary>
    private void RefrescarPreview()
    {
        _previa.Clear();
        if (_extracto is null || _extracto.Cabeceras.Count == 0) return;
        if (ColumnaSeleccionada(_comboFecha) < 0 || ColumnaSeleccionada(_comboImporte) < 0)
        {
            Status(LanguageService.T("Bancos.Importar.FaltaMapeo", "Indica al menos las columnas de Fecha e Importe para poder importar."), error: true);
            return;
        }
        var mapeo = ObtenerMapeoActual();
        var convertidos = ExtractoImportService.ConvertirFilas(_extracto, mapeo, codCuentaBanco: string.Empty);
        foreach (var m in convertidos.Take(200))
            _previa.Add(m);
        // Rows that ConvertirFilas does not return are counted as having no recognisable date. For
        // example, 150 rows with 147 converted adds "(…: 3)" to the summary.
        var ignorados = _extracto.Filas.Count - convertidos.Count;
        var resumen = $"{LanguageService.T("Bancos.Importar.Convertidas", "Filas convertidas")}: {convertidos.Count}";
        if (ignorados > 0)
            resumen += $" ({LanguageService.T("Bancos.Importar.SinFecha", "sin fecha reconocible")}: {ignorados})";
        Status(resumen);
    }

    /// <summary>
    /// Runs the same mapping checks as the preview, plus a selected account. It then converts the
    /// rows again so that each movement carries the account's CodCuentaBanco.
    /// </summary>
    private async Task ImportarAsync()
    {
        if (_extracto is null)
        {
            Status(LanguageService.T("Bancos.Importar.FaltaArchivo", "Selecciona primero un archivo."), error: true);
            return;
        }
        if (_comboCuenta.SelectedItem is not CuentaBancoPropia cuenta)
        {
            Status(LanguageService.T("Bancos.Importar.FaltaCuenta", "Selecciona la cuenta bancaria."), error: true);
            return;
        }
        if (ColumnaSeleccionada(_comboFecha) < 0 || ColumnaSeleccionada(_comboImporte) < 0)
        {
            Status(LanguageService.T("Bancos.Importar.FaltaMapeo", "Indica al menos las columnas de Fecha e Importe para poder importar."), error: true);
            return;
        }

        try
        {
            // The button stays disabled until the finally block, so a second click cannot start
            // another import while one is running, including while the duplicates dialog is open.
            _btnImportar.IsEnabled = false;
            var mapeo = ObtenerMapeoActual();
            var movimientos = ExtractoImportService.ConvertirFilas(
                _extracto,
                mapeo,
                cuenta.CodCuentaBanco);
            // The await resumes on the UI thread, so the status and dialog code below can touch
            // controls directly.
            var resultado = await Task.Run(() => _repository.ImportarMovimientos(cuenta.CodCuentaBanco, movimientos));

            // Si hay posibles duplicados, se muestran y se deja decidir al usuario si forzar
            // su importación o dejarlos descartados.
            var mensajeResumen = $"{LanguageService.T("Bancos.Importar.Resultado", "Importación terminada")}: {resultado.Nuevos} " +
                                 LanguageService.T("Bancos.Importar.Nuevos", "nuevos") + $", {resultado.Duplicados.Count} " +
                                 LanguageService.T("Bancos.Importar.Duplicados", "ya existían (descartados).");

            if (resultado.Duplicados.Count == 0)
            {
                Status(mensajeResumen);
            }
            else
            {
                Status(mensajeResumen);
                var detalle = LanguageService.T("Bancos.Importar.DuplicadosDetalleIntro", "Estas filas no se han importado porque ya existía un movimiento igual (misma fecha, concepto, importe y referencia) en esta cuenta:") + "\n\n";
                // One line per duplicate: date as dd/MM/yyyy, concept, amount with two decimals
                // and the euro sign. The reference is added only when it is not blank.
                detalle += string.Join("\n", resultado.Duplicados.Select(d => $"- {d.FechaMov:dd/MM/yyyy}  {d.Concepto}  {d.Importe:N2} €" + (string.IsNullOrWhiteSpace(d.Referencia) ? "" : "  (ref: " + d.Referencia + ")")));
                detalle += "\n\n" + LanguageService.T("Bancos.Importar.DuplicadosPregunta", "¿Quieres importarlas de todas formas? Solo hazlo si sabes que son movimientos distintos y no un duplicado real.");
                var confirmar = await DialogService.PreguntarSiNoAsync(
                    this,
                    LanguageService.T("Bancos.Importar.DuplicadosTitulo", "Filas descartadas por duplicadas"),
                    detalle,
                    LanguageService.T("Bancos.Importar.DuplicadosImportar", "Importar de todas formas"),
                    LanguageService.T("Bancos.Importar.DuplicadosDescartar", "Dejarlas descartadas"));
                // Only when the user confirms are the reported duplicates passed to
                // ForzarImportacionDuplicados. The count it returns is added to the summary.
                if (confirmar)
                {
                    var forzadas = await Task.Run(() => _repository.ForzarImportacionDuplicados(cuenta.CodCuentaBanco, resultado.Duplicados));
                    Status($"{mensajeResumen} {LanguageService.T("Bancos.Importar.DuplicadosForzados", "Importadas también de todas formas")}: {forzadas}.");
                }
            }
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Bancos.Importar.ErrorImportar", "Error importando") + ": " + ex.Message, error: true);
        }
        finally
        {
            _btnImportar.IsEnabled = true;
        }
    }

    /// <summary>
    /// A single status line serves every message: dark red for errors, dark blue otherwise.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
