/*
 * Shows the import batches of one bank account in a grid and lets the user delete one batch at a
 * time, either as it stands or after first undoing its resolved movements. The constructor builds
 * the whole interface in code, and opening the window queues the first load. Loading refills the
 * observable collection bound to the grid, and the grid's selection turns the two delete buttons
 * on and off. A delete reads the selected row, asks for confirmation with a message chosen by mode
 * and resolved count, and runs the repository call on a worker thread. It then reloads the list
 * and reports the outcome on the status line.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// HistorialImportacionesWindow -- pantalla dedicada para ver y borrar importaciones
/// enteras de una cuenta bancaria.
/// </summary>
public sealed partial class HistorialImportacionesWindow : Window
{
    /// <summary>
    /// Parsed once and shared by both delete buttons.
    /// </summary>
    private static readonly IBrush ColorRojo = new SolidColorBrush(Avalonia.Media.Color.Parse("#DC2626"));

    /// <summary>
    /// Its CodCuentaBanco scopes both the history query and every delete, and its Descripcion goes
    /// into the title.
    /// </summary>
    private readonly CuentaBancoPropia _cuenta;
    private readonly AccessConciliacionBancariaRepository _repository = new();
    /// <summary>
    /// The grid's ItemsSource. CargarHistorial clears and refills it in place, so the grid binding
    /// is set only once.
    /// </summary>
    private readonly ObservableCollection<AccessConciliacionBancariaRepository.LoteImportacionResumen> _lotes = [];
    /// <summary>
    /// The null! fields are all assigned in BuildContent, which the constructor calls before any
    /// event handler can fire.
    /// </summary>
    private DataGrid _grid = null!;
    private TextBlock _status = null!;
    private Button _btnEliminarTalCual = null!;
    private Button _btnEliminarYDeshacer = null!;

    public HistorialImportacionesWindow(CuentaBancoPropia cuenta)
    {
        _cuenta = cuenta;
        Title = LanguageService.T("Bancos.Historial.Titulo", "Historial de importaciones") + " -- " + cuenta.Descripcion;
        Width = 820;
        Height = 520;
        MinWidth = 680;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = BuildContent();
        // Loading waits until the window is open, and Background priority lets pending layout and
        // rendering run first, so the window appears before the repository query runs.
        Opened += (_, _) => Dispatcher.UIThread.Post(CargarHistorial, DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        // Docked children claim edges in the order they are added. The status text therefore sits
        // at the very bottom with the button bar above it, and the grid, added last, fills the
        // remaining space.
        DockPanel root = new() { LastChildFill = true, Margin = new Avalonia.Thickness(14) };

        TextBlock aviso = new()
        {
            Text = LanguageService.T("Bancos.Historial.Aviso",
                "Cada fila es una importación entera (todos los movimientos que se trajeron juntos de un mismo archivo), no un movimiento suelto. \"Resueltos\" son los que ya tienen un asiento contable real generado -- bórralos con cuidado."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(aviso, Dock.Top);
        root.Children.Add(aviso);

        _status = new TextBlock { Margin = new Avalonia.Thickness(0, 8, 0, 0), Foreground = Brushes.DarkBlue, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        StackPanel bottom = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // Starts disabled. Only the grid's SelectionChanged handler enables it, so a delete is
        // never offered without a selected row.
        _btnEliminarTalCual = new Button
        {
            Content = LanguageService.T("Bancos.Historial.EliminarTalCual", "Eliminar tal cual"),
            IsEnabled = false
        };
        Colorear(_btnEliminarTalCual, ColorRojo);
        // EliminarAsync catches its own exceptions, so this async lambda does not let failures
        // escape the event.
        _btnEliminarTalCual.Click += async (_, _) => await EliminarAsync(false);
        bottom.Children.Add(_btnEliminarTalCual);

        _btnEliminarYDeshacer = new Button
        {
            Content = LanguageService.T("Bancos.Historial.EliminarYDeshacer", "↩ Eliminar y deshacer todo lo hecho"),
            IsEnabled = false
        };
        Colorear(_btnEliminarYDeshacer, ColorRojo);
        _btnEliminarYDeshacer.Click += async (_, _) => await EliminarAsync(true);
        bottom.Children.Add(_btnEliminarYDeshacer);

        Button close = new() { Content = LanguageService.T("Common.Close", "Cerrar") };
        close.Click += (_, _) => Close();
        bottom.Children.Add(close);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _lotes
        };

        // Bindings name LoteImportacionResumen properties as strings, so renaming a property
        // blanks its column without a compile error. The format shows only the date part.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.Historial.Col.FechaImportacion", "Importado el"),
            Binding = new Avalonia.Data.Binding("FechaImportacion") { StringFormat = "{0:dd/MM/yyyy}" },
            Width = new DataGridLength(130)
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.Historial.Col.RangoFechas", "Movimientos del... al..."),
            Binding = new Avalonia.Data.Binding("RangoFechas"),
            Width = new DataGridLength(215)
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.Historial.Col.Total", "Total"),
            Binding = new Avalonia.Data.Binding("Total"),
            Width = new DataGridLength(85)
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.Historial.Col.Pendientes", "Pendientes"),
            Binding = new Avalonia.Data.Binding("Pendientes"),
            Width = new DataGridLength(110)
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.Historial.Col.Resueltos", "Resueltos"),
            Binding = new Avalonia.Data.Binding("Resueltos"),
            Width = new DataGridLength(110)
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.Historial.Col.Duplicados", "Duplicados"),
            Binding = new Avalonia.Data.Binding("Duplicados"),
            Width = new DataGridLength(110)
        });

        _grid.SelectionChanged += (_, _) =>
        {
            // The type test also yields false for a null selection, for example after the list is
            // cleared, which disables both buttons.
            bool has = _grid.SelectedItem is AccessConciliacionBancariaRepository.LoteImportacionResumen;
            _btnEliminarTalCual.IsEnabled = has;
            _btnEliminarYDeshacer.IsEnabled = has;
        };

        root.Children.Add(_grid);
        return root;
    }

    private void CargarHistorial()
    {
        try
        {
            // If ObtenerHistorialImportaciones throws midway, the collection may stay empty or
            // only partly filled, and the error shows on the status line.
            _lotes.Clear();
            foreach (AccessConciliacionBancariaRepository.LoteImportacionResumen l in _repository.ObtenerHistorialImportaciones(_cuenta.CodCuentaBanco))
                _lotes.Add(l);

            // Disabled explicitly so that nothing can be deleted until the user picks a row from
            // the refreshed list.
            _btnEliminarTalCual.IsEnabled = false;
            _btnEliminarYDeshacer.IsEnabled = false;
            Status(_lotes.Count == 0
                ? LanguageService.T("Bancos.Historial.SinImportaciones", "No hay ninguna importación registrada para esta cuenta (o son todas anteriores a esta versión del programa).")
                : string.Format(LanguageService.T("Bancos.Historial.Cargadas", "{0} importaciones."), _lotes.Count));
        }
        catch (Exception ex)
        {
            Status(ex.Message, error: true);
        }
    }

    private async Task EliminarAsync(bool deshacerPrimero)
    {
        // The row is captured before the dialog is awaited, so the confirmation text and the
        // delete refer to the same batch.
        AccessConciliacionBancariaRepository.LoteImportacionResumen? lote = _grid.SelectedItem as AccessConciliacionBancariaRepository.LoteImportacionResumen;
        if (lote == null) return;

        // Three messages are possible. With Total 40 and Resueltos 3, the as-is mode shows the
        // warning about the 3 resolved movements that will be left without a bank movement. With
        // Resueltos 0 it shows the plain text. The undo mode always shows both counts, even when
        // the second is zero.
        string msg = deshacerPrimero
            ? string.Format(LanguageService.T("Bancos.Historial.ConfirmarEliminarYDeshacer",
                "Se eliminarán los {0} movimientos de esta importación. De ellos, {1} ya están resueltos -- se deshacen primero uno a uno (se borra su asiento contable y, si tenían un recibo casado, vuelve a quedar pendiente de cobro/pago), exactamente igual que \"Deshacer conciliación\". ¿Seguro que quieres continuar?"),
                lote.Total, lote.Resueltos)
            : (lote.Resueltos > 0
                ? string.Format(LanguageService.T("Bancos.Historial.ConfirmarEliminarTalCualConResueltos",
                    "Se eliminarán los {0} movimientos de esta importación TAL CUAL, sin deshacer nada. ATENCIÓN: {1} de ellos ya están resueltos -- su asiento contable (y su recibo marcado como cobrado/pagado, si lo tenían) se quedará como está, sin ningún movimiento bancario que lo referencie. Si prefieres deshacerlos primero, usa \"Eliminar y deshacer todo lo hecho\" en su lugar. ¿Seguro que quieres eliminar tal cual?"),
                    lote.Total, lote.Resueltos)
                : string.Format(LanguageService.T("Bancos.Historial.ConfirmarEliminarTalCual",
                    "Se eliminarán los {0} movimientos de esta importación. Ninguno está resuelto todavía, así que no hay ningún asiento ni recibo que se vaya a quedar huérfano. ¿Seguro que quieres continuar?"),
                    lote.Total));

        // Cancelling returns here with the buttons still enabled and the selection unchanged.
        if (!await DialogService.PreguntarSiNoAsync(this, LanguageService.T("Bancos.Historial.ConfirmarTitulo", "Eliminar importación"), msg,
            deshacerPrimero ? LanguageService.T("Bancos.Historial.EliminarYDeshacer", "↩ Eliminar y deshacer todo lo hecho") : LanguageService.T("Bancos.Historial.EliminarTalCual", "Eliminar tal cual"),
            LanguageService.T("Common.Cancel", "Cancelar")))
            return;

        try
        {
            // Both buttons stay disabled while the worker runs. CargarHistorial leaves them
            // disabled on success, and after an exception they stay off until the selection
            // changes.
            _btnEliminarTalCual.IsEnabled = false;
            _btnEliminarYDeshacer.IsEnabled = false;
            // Task.Run keeps the repository work off the UI thread. The await resumes on the UI
            // thread, so the reload and Status can update controls afterwards.
            AccessConciliacionBancariaRepository.ResultadoEliminarLote r =
                await Task.Run(() => _repository.EliminarLoteImportacion(lote.Lote, _cuenta.CodCuentaBanco, deshacerPrimero));
            // Reloading always follows a delete, even a partial one, so the counts shown match
            // what is left in the repository. Va antes del resultado: recargar escribe su propio
            // estado, que taparía el resultado y el aviso de los que fallaron.
            CargarHistorial();

            string detalle = string.Format(LanguageService.T("Bancos.Historial.Resultado", "{0} movimientos eliminados."), r.Eliminados);
            // Failures turn the message red and append their errors joined with " | ". For
            // example, Eliminados 38 and Fallidos 2 gives "38 movimientos eliminados. 2 no se han
            // podido eliminar: e1 | e2".
            if (r.Fallidos > 0)
            {
                detalle += " " + string.Format(LanguageService.T("Bancos.Historial.ResultadoFallidos", "{0} no se han podido eliminar: {1}"), r.Fallidos, string.Join(" | ", r.Errores));
                Status(detalle, error: true);
            }
            else
            {
                Status(detalle);
            }
        }
        catch (Exception ex)
        {
            Status(ex.Message, error: true);
        }
    }

    /// <summary>
    /// There is a single status line, so each call replaces the previous message: dark red for
    /// errors, dark blue otherwise.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// The foreground is forced to white so the label stays readable on the coloured background.
    /// </summary>
    private static void Colorear(Button boton, IBrush color)
    {
        boton.Background = color;
        boton.Foreground = Brushes.White;
    }
}
