/*
 * Checks every client and supplier record for problems with the tax ID and with the EU/non-EU
 * marks, and lists what it finds without changing any record. When the window opens, and each time
 * the repeat button is pressed, RepasarAsync runs the read and the checks on a worker thread and
 * stores every finding in _todas. AplicarFiltro then copies those findings into the collection the
 * grid shows, leaving out the non-errors when the checkbox is ticked. Selecting a row shows its
 * problem and what to do about it below the grid, and the copy button puts the rows currently
 * shown on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Views;

/// <summary>
/// Repasa de una vez todos los clientes y proveedores de la empresa, y apunta los que
/// están mal en el NIF o en la marca de comunitario/extracomunitario.
/// <para>No toca nada: avisa. Las correcciones se hacen en la ficha de cada cliente o
/// proveedor.</para>
/// </summary>
public sealed partial class RevisionNifWindow : Window
{
    /// <summary>
    /// Created once per window. Repasar uses it from a worker thread, so it must not touch any
    /// control.
    /// </summary>
    private readonly AccessRevisionNifRepository _repository = new();
    /// <summary>
    /// _filas is what the grid shows, and _todas keeps the full result of the last check. Ticking
    /// or unticking the filter rebuilds _filas from _todas without reading the records again.
    /// </summary>
    private readonly ObservableCollection<Fila> _filas = new();
    private readonly List<Fila> _todas = new();

    /// <summary>
    /// Assigned by Construir, which the constructor calls before any handler can run.
    /// </summary>
    private DataGrid _grid = null!;
    private TextBlock _resumen = null!;
    private TextBox _detalle = null!;
    private CheckBox _soloErrores = null!;
    private Button _botonRepasar = null!;

    public RevisionNifWindow()
    {
        Title = "Revisión de NIF y tipo de IVA";
        Width = 1100;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Construir();

        // El repaso recorre toda la cartera; no se lanza al abrir la ventana para que ésta
        // aparezca al momento y muestre las columnas antes de rellenar nada.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => _ = RepasarAsync(), DispatcherPriority.Background);
    }

    private Control Construir()
    {
        var raiz = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(10) };

        var botonera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        // RepasarAsync disables this button while it runs, so the button cannot start a second
        // check until the first one finishes.
        botonera.Children.Add(_botonRepasar = new Button { Content = "Repasar otra vez" });
        _botonRepasar.Click += async (_, _) => await RepasarAsync();

        botonera.Children.Add(_soloErrores = new CheckBox
        {
            Content = "Solo los que hay que arreglar",
            VerticalAlignment = VerticalAlignment.Center
        });
        // Only the last results are filtered again here. The records are not read again.
        _soloErrores.IsCheckedChanged += (_, _) => AplicarFiltro();

        Button copiar = new() { Content = "Copiar la lista" };
        copiar.Click += async (_, _) => await CopiarAsync();
        botonera.Children.Add(copiar);

        Button cerrar = new() { Content = "Cerrar" };
        cerrar.Click += (_, _) => Close();
        botonera.Children.Add(cerrar);

        DockPanel.SetDock(botonera, Dock.Top);
        raiz.Children.Add(botonera);

        _resumen = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(_resumen, Dock.Top);
        raiz.Children.Add(_resumen);

        // The detail box is docked to the bottom before the grid is added. With LastChildFill, the
        // grid, as the last child, takes the remaining space.
        _detalle = new TextBox { IsReadOnly = true, AcceptsReturn = true, Height = 90, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(_detalle, Dock.Bottom);
        raiz.Children.Add(_detalle);

        // ItemsSource is the observable _filas, so the Clear and Add calls in AplicarFiltro appear
        // in the grid directly.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _filas
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "", Binding = new Avalonia.Data.Binding(nameof(Fila.Gravedad)), Width = new DataGridLength(70) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new Avalonia.Data.Binding(nameof(Fila.Tipo)), Width = new DataGridLength(85) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Código", Binding = new Avalonia.Data.Binding(nameof(Fila.Codigo)), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nombre", Binding = new Avalonia.Data.Binding(nameof(Fila.Nombre)), Width = new DataGridLength(220) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "NIF", Binding = new Avalonia.Data.Binding(nameof(Fila.Nif)), Width = new DataGridLength(120) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Qué pasa", Binding = new Avalonia.Data.Binding(nameof(Fila.Problema)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        // When the selection is not a Fila, for example after the list is cleared, the previous
        // text stays. RepasarAsync blanks it at the start of each check.
        _grid.SelectionChanged += (_, _) =>
        {
            if (_grid.SelectedItem is Fila f)
            {
                _detalle.Text = f.Problema + Environment.NewLine + Environment.NewLine + f.QueHacer;
            }
        };

        raiz.Children.Add(_grid);

        // The column layout is restored and saved under the same key, so changes the user makes
        // carry over to the next time the window opens.
        DataGridLayoutService.AplicarDiseno(_grid, "RevisionNifWindow.Grid");
        Closing += (_, _) => DataGridLayoutService.GuardarDiseno(_grid, "RevisionNifWindow.Grid");

        return raiz;
    }

    /// <summary>
    /// Runs on the UI thread. Only Repasar goes to the thread pool, and after the await the code
    /// resumes on the UI thread to update the controls.
    /// </summary>
    private async Task RepasarAsync()
    {
        _botonRepasar.IsEnabled = false;
        _resumen.Foreground = Brushes.Black;
        _resumen.Text = "Repasando clientes y proveedores…";
        _detalle.Text = "";

        try
        {
            // fichas is the number of records read, while filas holds the findings. One record can
            // produce several findings, or none.
            var (filas, fichas) = await Task.Run(Repasar);

            _todas.Clear();
            _todas.AddRange(filas);
            AplicarFiltro();

            // Everything that is not an error counts as something to look at. For example, 5
            // findings with 2 errors give "2 … y 3 para mirar" in red; with 0 errors and 3
            // findings the text is dark goldenrod.
            var errores = filas.Count(f => f.EsError);
            var avisos = filas.Count - errores;

            // No findings at all is the only case shown in green.
            if (filas.Count == 0)
            {
                _resumen.Foreground = Brushes.DarkGreen;
                _resumen.Text = $"Repasadas {fichas} fichas entre clientes y proveedores. No hay nada que arreglar.";
            }
            else
            {
                _resumen.Foreground = errores > 0 ? Brushes.DarkRed : Brushes.DarkGoldenrod;
                _resumen.Text = $"Repasadas {fichas} fichas: {errores} cosa(s) que arreglar y {avisos} para mirar. " +
                                "Se corrigen en la ficha de cada cliente o proveedor.";
            }
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido repasar: " + ex.Message;
        }
        finally
        {
            // Runs even when the check throws, so the button is not left disabled.
            _botonRepasar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each record is first checked on its own. Duplicates are looked for afterwards across the
    /// whole list, because a duplicate only shows when records are compared with each other.
    /// </summary>
    private (List<Fila> Filas, int Fichas) Repasar()
    {
        List<FichaParaRevisar> fichas = _repository.LeerTodas();

        List<SolvaDor.Shared.Fiscal.HallazgoNif> hallazgos = new();
        foreach (FichaParaRevisar f in fichas)
        {
            hallazgos.AddRange(SolvaDor.Shared.Fiscal.RevisionNifTercero.Revisar(
                f.Tipo,
                f.Codigo,
                f.Nombre,
                f.Nif,
                f.Comunitario,
                f.ExtraComunitario,
                f.SujetoPasivo,
                n => SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuQr.EsNifValido(n)));
        }

        // Only type, code, name and NIF are passed for the duplicate check.
        hallazgos.AddRange(SolvaDor.Shared.Fiscal.RevisionNifTercero.Duplicados(
            fichas.Select(f => (f.Tipo, f.Codigo, f.Nombre, f.Nif))));

        // OrderByDescending on a bool puts true first, so errors come before everything else.
        // Within each group, rows are sorted by type and then by code, ignoring case. Error
        // findings get the text "ARREGLAR", and any other severity gets "mirar".
        List<Fila> filas = hallazgos
            .OrderByDescending(h => h.Gravedad == SolvaDor.Shared.Fiscal.GravedadRevision.Error)
            .ThenBy(h => h.Tipo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(h => new Fila
            {
                Gravedad = h.Gravedad == SolvaDor.Shared.Fiscal.GravedadRevision.Error ? "ARREGLAR" : "mirar",
                Tipo = h.Tipo,
                Codigo = h.Codigo,
                Nombre = h.Nombre,
                Nif = h.Nif,
                Problema = h.Problema,
                QueHacer = h.QueHacer,
                EsError = h.Gravedad == SolvaDor.Shared.Fiscal.GravedadRevision.Error
            })
            .ToList();

        return (filas, fichas.Count);
    }

    /// <summary>
    /// Rebuilds the shown list from scratch in the order of _todas. When the checkbox is unticked
    /// or undetermined (IsChecked false or null), every row is shown.
    /// </summary>
    private void AplicarFiltro()
    {
        _filas.Clear();
        foreach (Fila f in _todas)
        {
            if (_soloErrores.IsChecked == true && !f.EsError)
            {
                continue;
            }

            _filas.Add(f);
        }
    }

    /// <summary>
    /// Copies _filas, which means the copy follows the filter: with the checkbox ticked, only the
    /// errors are copied.
    /// </summary>
    private async Task CopiarAsync()
    {
        // La lista va tabulada, para pegarla en una hoja de cálculo.
        try
        {
            StringBuilder sb = new();
            sb.AppendLine("Gravedad\tTipo\tCódigo\tNombre\tNIF\tQué pasa\tQué hacer");
            foreach (Fila f in _filas)
            {
                sb.AppendLine($"{f.Gravedad}\t{f.Tipo}\t{f.Codigo}\t{f.Nombre}\t{f.Nif}\t{f.Problema}\t{f.QueHacer}");
            }

            // There is no clipboard when the window has no top level; the user is told so in the
            // detail box.
            IClipboard? c = TopLevel.GetTopLevel(this)?.Clipboard;
            if (c == null)
            {
                _detalle.Text = "No se ha podido acceder al portapapeles.";
                return;
            }

            await c.SetTextAsync(sb.ToString());
            // The reported count excludes the header line.
            _detalle.Text = $"Copiadas {_filas.Count} línea(s). Se pueden pegar en Excel tal cual.";
        }
        catch (Exception ex)
        {
            _detalle.Text = "No se ha podido copiar: " + ex.Message;
        }
    }

    /// <summary>Una cosa que corregir, ya en la forma en que se muestra.</summary>
    public sealed class Fila
    {
        /// <summary>
        /// This is display text only. The filter, the counts and the colour use EsError, so
        /// changing this text does not affect them.
        /// </summary>
        public string Gravedad { get; init; } = "";
        public string Tipo { get; init; } = "";
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Nif { get; init; } = "";
        public string Problema { get; init; } = "";
        public string QueHacer { get; init; } = "";

        /// <summary>Los que hay que arreglar. El resto se mira.</summary>
        public bool EsError { get; init; }
    }
}
