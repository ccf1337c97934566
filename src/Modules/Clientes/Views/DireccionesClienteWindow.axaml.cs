/*
 * Shows an entity's addresses in a grid backed by a DireccionesClienteViewModel, which the full
 * constructor creates. When the window opens it builds the grid columns from the view model's
 * field list, links the view model's close and message requests, and selects and focuses the first
 * row. If automatic transfer is enabled, a selection change, Enter or ElegirLoQueSeEstaViendo
 * passes the address built from the screen to the caller's callback, as long as its code is not
 * blank. Ctrl+C copies the selected rows to the clipboard as tab-separated text with a header
 * line.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Shared.Clientes;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Styles;

namespace SolvaDor.Modules.Clientes.Views;

public partial class DireccionesClienteWindow : Window, IElegibleConAltIntro
{
    private readonly Action<DireccionCliente>? _onDireccionSeleccionada;
    private readonly bool _permitirTraspasoAutomatico;
    /// <summary>
    /// True only while the first row is being selected in code, so that selection does not send an
    /// address to the callback as soon as the window opens.
    /// </summary>
    private bool _marcandoLaInicial;

    /// <summary>
    /// Does the same as Enter in the grid: transfers the address if allowed, then closes the
    /// window.
    /// </summary>
    public void ElegirLoQueSeEstaViendo()
    {
        TraspasarSiProcede();
        Close();
    }

    /// <summary>
    /// With this constructor there is no view model and automatic transfer stays false, so every
    /// handler below returns early.
    /// </summary>
    public DireccionesClienteWindow()
    {
        InitializeComponent();
    }

    public DireccionesClienteWindow(
        string codCliente,
        string nombreCliente,
        string? codDireccionInicial,
        bool permitirTraspasoAutomatico,
        Action<DireccionCliente>? onDireccionSeleccionada,
        string etiquetaEntidad = "Cliente")
    {
        InitializeComponent();

        _permitirTraspasoAutomatico = permitirTraspasoAutomatico;
        _onDireccionSeleccionada = onDireccionSeleccionada;

        DataContext = new DireccionesClienteViewModel(codCliente, nombreCliente, codDireccionInicial, permitirTraspasoAutomatico, etiquetaEntidad);

        // The columns, the focus and the close wiring wait for Opened.
        Opened += DireccionesClienteWindow_Opened;
        DireccionesGrid.SelectionChanged += DireccionesGrid_SelectionChanged;
        DireccionesGrid.KeyDown += DireccionesGrid_KeyDown;
        TabsDirecciones.SelectionChanged += TabsDirecciones_SelectionChanged;
    }

    private void TabsDirecciones_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not DireccionesClienteViewModel vm)
        {
            return;
        }

        // A tab that is missing or has no string Tag gives an empty string to
        // ReglasPestanasDeFicha.LoQueEs.
        var tag = (TabsDirecciones.SelectedItem as TabItem)?.Tag as string ?? "";
        vm.PestanaActual = ReglasPestanasDeFicha.LoQueEs(tag);
    }

    private void DireccionesClienteWindow_Opened(object? sender, EventArgs e)
    {
        ErpTabTitleStyle.ApplyTo(this);
        // The columns are created before the focus step, so the posted callback can find a first
        // column.
        CrearColumnasDirecciones();
        SuscribirCierre();
        PonerElFocoEnLaRejilla();
    }

    // Al entrar: foco en la rejilla y selecciona la primera dirección (arranca en la fila 0).
    // Al pulsar "+": foco en el primer campo de datos.
    // La selección inicial se marca aquí, de forma explícita.
    private void PonerElFocoEnLaRejilla()
    {
        if (DataContext is not DireccionesClienteViewModel vm)
        {
            return;
        }

        // With no rows, nothing is selected, and the posted callback only focuses the grid.
        if (vm.DireccionGridRows.Count > 0)
        {
            // The finally block clears the flag even if setting SelectedItem throws, so later
            // selections still transfer.
            _marcandoLaInicial = true;
            try
            {
                DireccionesGrid.SelectedItem = vm.DireccionGridRows[0];
            }
            finally
            {
                _marcandoLaInicial = false;
            }
        }

        // This handler is added each time the window raises Opened.
        vm.DireccionNuevaEmpezada += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A blank address code sends the focus to CodClienteTextBox; otherwise it goes to
                // RazonSocialTextBox. Posting at Background priority lets pending higher-priority
                // work run first.
                var destino = string.IsNullOrWhiteSpace(vm.CodDireccion) ? CodClienteTextBox : RazonSocialTextBox;
                destino.Focus(NavigationMethod.Tab);
                destino.SelectAll();
            }, DispatcherPriority.Background);
        };

        TabuladorDeFicha.Enganchar(this, () => vm.IsEnEdicion, TabsDirecciones);

        // Se capta en el grid, en túnel, antes de que el DataGrid procese la tecla.
        DireccionesGrid.AddHandler(KeyDownEvent, DireccionesGrid_TeclaElegir, RoutingStrategies.Tunnel);

        // Después del Focus se fija la celda activa (CurrentColumn) y se lleva la fila
        // seleccionada a la vista.
        Dispatcher.UIThread.Post(() =>
        {
            var item = DireccionesGrid.SelectedItem;
            if (item is not null)
            {
                DireccionesGrid.ScrollIntoView(item, DireccionesGrid.Columns.FirstOrDefault());
                DireccionesGrid.CurrentColumn = DireccionesGrid.Columns.FirstOrDefault();
            }

            DireccionesGrid.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Background);
    }

    // Rejilla de selección/mantenimiento: "+" empieza una dirección nueva, May+Intro sube
    // una fila, Intro elige la dirección y cierra, Esc cierra.
    private void DireccionesGrid_TeclaElegir(object? sender, KeyEventArgs e)
    {
        // "+" is always marked handled, even when the command cannot run, so the DataGrid never
        // gets it.
        if (TabuladorDeFicha.EsLaTeclaMas(e))
        {
            e.Handled = true;

            if (DataContext is DireccionesClienteViewModel vm && vm.NuevoRegistroCommand.CanExecute(null))
            {
                vm.NuevoRegistroCommand.Execute(null);
            }

            return;
        }

        // May+Intro sube a la fila anterior.
        if (TabuladorDeFicha.MayusIntroSubeUnaFila(DireccionesGrid, e))
        {
            return;
        }

        // Any other modifier combination is left unhandled, so Ctrl+C passes through this tunnel
        // handler and reaches DireccionesGrid_KeyDown.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            TraspasarSiProcede();
            Close();
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes the window without calling TraspasarSiProcede, so nothing is
            // transferred.
            e.Handled = true;
            Close();
        }
    }

    private void SuscribirCierre()
    {
        if (DataContext is not DireccionesClienteViewModel vm)
        {
            return;
        }

        // Every close the view model asks for goes through Close, which ends the dialog.
        vm.RequestClose += (_, _) => Close();
        vm.RequestMessage += (_, message) => MostrarMensaje(message);
    }

    private void CrearColumnasDirecciones()
    {
        if (DataContext is not DireccionesClienteViewModel vm)
        {
            return;
        }

        DireccionesGrid.Columns.Clear();

        foreach (var field in vm.DireccionGridFields)
        {
            // A field named "Direccion" or "DESTINATARIO", in any case, gets 240 pixels; every
            // other field, such as "Telefono", gets 110.
            var width = field.Name.Equals("Direccion", StringComparison.OrdinalIgnoreCase) || field.Name.Equals("Destinatario", StringComparison.OrdinalIgnoreCase) ? 240 : 110;

            // Each cell binds through an indexer path built from the field name, for example
            // "[Direccion]".
            DireccionesGrid.Columns.Add(new DataGridTextColumn
            {
                Header = field.Caption,
                Binding = new Avalonia.Data.Binding($"[{field.Name}]"),
                Width = new DataGridLength(width)
            });
        }
    }

    private void DireccionesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_marcandoLaInicial)
        {
            return;
        }

        // Ordinary selection changes, made by the user or by May+Intro, transfer at once.
        TraspasarSiProcede();
    }

    private void TraspasarSiProcede()
    {
        if (!_permitirTraspasoAutomatico)
        {
            return;
        }

        if (DataContext is not DireccionesClienteViewModel vm)
        {
            return;
        }

        // The address comes from the view model's current screen state, not from the row in the
        // event arguments.
        var dir = vm.CrearModeloDesdePantalla();

        // An address with a blank code, such as a new one not yet filled in, is never sent.
        if (string.IsNullOrWhiteSpace(dir.CodDireccion))
        {
            return;
        }

        _onDireccionSeleccionada?.Invoke(dir);
    }

    private async void DireccionesGrid_KeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag also accepts Ctrl+Shift+C, because only Ctrl has to be present.
        if (sender is not DataGrid grid || !(e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            return;
        }

        // Only LookupRow items are copied. When the multi-selection is empty, the single
        // SelectedItem is used instead.
        var rows = grid.SelectedItems.OfType<LookupRow>().ToList();

        if (rows.Count == 0 && grid.SelectedItem is LookupRow row)
        {
            rows.Add(row);
        }

        if (rows.Count == 0 || DataContext is not DireccionesClienteViewModel vm)
        {
            return;
        }

        var sb = new StringBuilder();
        // The header row and every data row use the same field order, so columns line up. For
        // example, two selected rows produce three lines, each ending with a newline.
        sb.AppendLine(string.Join("\t", vm.DireccionGridFields.Select(f => EscapeExcel(f.Caption))));

        foreach (var fila in rows)
        {
            sb.AppendLine(string.Join("\t", vm.DireccionGridFields.Select(f => EscapeExcel(fila.GetString(f.Name)))));
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        // When no clipboard can be found, nothing is copied and the key stays unhandled.
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(sb.ToString());
            e.Handled = true;
        }
    }

    private async void MostrarMensaje(string message)
    {
        var boton = new Button { Content = "Aceptar", MinWidth = 90, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };

        // The dialog is modal over this window, centered on it, and closed by its single button.
        var dialog = new Window
        {
            Title = "Direcciones",
            Width = 460,
            Height = 170,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    boton
                }
            }
        };

        boton.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Null becomes an empty string, and CR, LF and tab become spaces, so "a\tb" turns into "a b"
    /// and each row keeps one line and a fixed number of columns.
    /// </summary>
    private static string EscapeExcel(string value) =>
        (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
}
