/*
 * Keeps the client form's documents list and its new-client entry flow in step with the view
 * model. Document loads are scheduled several times and filtered by a version counter and the last
 * loaded code, so only the newest request loads, and only once. New-client buttons are found by
 * their text and hooked; a click selects the Generales tab, focuses the name box and copies Nombre
 * into NombreFiscal through reflection until the user edits the fiscal name. The view model is
 * read and written by trying several property names in turn. Delayed retries cover controls or
 * data that are not ready yet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow
{
    /// <summary>
    /// Captures the current client code and bumps _documentosRefreshVersion, then schedules the
    /// same check at background priority and at 50, 150 and 350 ms. Each attempt passes through
    /// RefrescarDocumentosClienteSiToca, which records the last loaded code, so at most one of the
    /// four attempts loads documents for that code.
    /// </summary>
    private void ProgramarRefrescoDocumentosCliente()
    {
        if (DataContext is not ClientesViewModel vm)
            return;

        var codigoObjetivo = ObtenerValorString(vm, "CodigoCliente", "CodCliente").Trim();
        // Pre-increment: any later call makes this value stale, so every callback from an earlier
        // call returns at its first check.
        var version = ++_documentosRefreshVersion;

        Dispatcher.UIThread.Post(() =>
        {
            RefrescarDocumentosClienteSiToca(version, codigoObjetivo);
        }, DispatcherPriority.Background);

        DispatcherTimer.RunOnce(() =>
        {
            RefrescarDocumentosClienteSiToca(version, codigoObjetivo);
        }, TimeSpan.FromMilliseconds(50));

        DispatcherTimer.RunOnce(() =>
        {
            RefrescarDocumentosClienteSiToca(version, codigoObjetivo);
        }, TimeSpan.FromMilliseconds(150));

        DispatcherTimer.RunOnce(() =>
        {
            RefrescarDocumentosClienteSiToca(version, codigoObjetivo);
        }, TimeSpan.FromMilliseconds(350));
    }

    /// <summary>
    /// Guards in order: stale version, no view model, blank code, code changed since scheduling,
    /// and already refreshed for this code. Example: a refresh is scheduled for "C001" and the user
    /// moves to "C002" before 150 ms, so the 150 ms callback sees the mismatch and returns.
    /// </summary>
    private void RefrescarDocumentosClienteSiToca(int version, string codigoObjetivo)
    {
        if (version != _documentosRefreshVersion)
            return;

        if (DataContext is not ClientesViewModel vm)
            return;

        var codCliente = ObtenerValorString(vm, "CodigoCliente", "CodCliente").Trim();

        if (string.IsNullOrWhiteSpace(codCliente))
            return;

        if (!string.Equals(codigoObjetivo, codCliente, StringComparison.OrdinalIgnoreCase))
            return;

        if (string.Equals(_documentosUltimoClienteRefrescado, codCliente, StringComparison.OrdinalIgnoreCase))
            return;

        // Recorded before loading, so the remaining timed attempts for this code stop at the
        // previous check.
        _documentosUltimoClienteRefrescado = codCliente;

        try
        {
            vm.CargarDocumentosCliente(codCliente);

            // Re-queues the visual adjustment after each load. AplicarDefaultAlbaranesTodos acts
            // only while its one-shot flag is unset.
            Dispatcher.UIThread.Post(AplicarDocumentosRuntimeVisualFix, DispatcherPriority.Background);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the ToString of the first listed property, public or not, that exists and is
    /// non-null, in the order given. Returns empty if none qualifies. Example: with CodigoCliente
    /// null and CodCliente = 7, the result is "7".
    /// </summary>
    private static string ObtenerValorString(object target, params string[] propertyNames)
    {
        var type = target.GetType();

        foreach (var propertyName in propertyNames)
        {
            var prop = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var value = prop?.GetValue(target);

            if (value != null)
                return value.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    // ---------------------------------------------------------
    // CLIENTE NUEVO / ENTRADA UX
    // ---------------------------------------------------------
    private void InicializarNuevoClienteUx()
    {
        // On repeat calls it only re-subscribes, since the DataContext may have changed, and
        // re-hooks buttons. The delayed retries are queued only on the first call.
        if (_nuevoClienteUxInicializado)
        {
            SuscribirNuevoClienteUxViewModel();
            ProgramarHookBotonNuevoCliente();
            return;
        }

        _nuevoClienteUxInicializado = true;

        SuscribirNuevoClienteUxViewModel();
        ProgramarHookBotonNuevoCliente();

        // Retries at 200, 700 and 1500 ms so that buttons added to the visual tree later are also
        // hooked. Buttons that are already hooked are skipped.
        DispatcherTimer.RunOnce(ProgramarHookBotonNuevoCliente, TimeSpan.FromMilliseconds(200));
        DispatcherTimer.RunOnce(ProgramarHookBotonNuevoCliente, TimeSpan.FromMilliseconds(700));
        DispatcherTimer.RunOnce(ProgramarHookBotonNuevoCliente, TimeSpan.FromMilliseconds(1500));
    }

    /// <summary>
    /// Keeps a single PropertyChanged subscription on the current DataContext. It returns if the
    /// DataContext is the same instance; otherwise it unhooks the previous object before hooking
    /// the new one.
    /// </summary>
    private void SuscribirNuevoClienteUxViewModel()
    {
        if (ReferenceEquals(_nuevoClienteUxVmSuscrito, DataContext))
            return;

        if (_nuevoClienteUxVmSuscrito is INotifyPropertyChanged old)
            old.PropertyChanged -= ClientesNuevoUxVm_PropertyChanged;

        _nuevoClienteUxVmSuscrito = DataContext;

        if (DataContext is INotifyPropertyChanged vm)
            vm.PropertyChanged += ClientesNuevoUxVm_PropertyChanged;
    }

    private void ClientesNuevoUxVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var prop = e.PropertyName ?? string.Empty;

        // Si se escribe en Nombre, se intenta dejar Nombre Fiscal igual.
        if (EsPropiedadNombreCliente(prop))
        {
            SincronizarNombreFiscalDesdeNombreSiToca();
            return;
        }

        // En modo entrada de cliente nuevo, cualquier cambio real en Nombre Fiscal
        // indica que el usuario ya está trabajando manualmente ese campo.
        if (EsPropiedadNombreFiscalCliente(prop) && !_sincronizandoNombreFiscal)
        {
            // Auto-sync turns off only when the fiscal name is non-empty and differs from the
            // name, ignoring case. Example: Nombre "Ana" with fiscal "ANA" keeps it on. The
            // _sincronizandoNombreFiscal check keeps this code's own write from counting as a user
            // edit.
            var nombre = ObtenerValorString(DataContext!, "Nombre", "NombreCliente", "NomCliente").Trim();
            var fiscal = ObtenerValorString(DataContext!, "NombreFiscal", "RazonSocial", "RazSoc", "RazonSocialFiscal").Trim();

            if (!string.IsNullOrWhiteSpace(fiscal) && !string.Equals(nombre, fiscal, StringComparison.OrdinalIgnoreCase))
                _nuevoClienteAutoNombreFiscal = false;
        }
    }

    private void ProgramarHookBotonNuevoCliente()
    {
        // Posted at background priority so the search runs after higher-priority UI work such as
        // layout.
        Dispatcher.UIThread.Post(ConectarBotonNuevoClienteUx, DispatcherPriority.Background);
    }

    private void ConectarBotonNuevoClienteUx()
    {
        // Walks the whole visual tree. A marker appended to Tag stops a second Click handler from
        // being added to the same button across retries. Example: Tag "Toolbar" becomes "Toolbar
        // NuevoClienteUxHook".
        foreach (var button in GetVisualDescendants<Button>(this))
        {
            if (!EsBotonNuevoCliente(button))
                continue;

            if (button.Tag?.ToString()?.Contains("NuevoClienteUxHook", StringComparison.OrdinalIgnoreCase) == true)
                continue;

            button.Tag = ((button.Tag?.ToString() ?? string.Empty) + " NuevoClienteUxHook").Trim();
            button.Click += (_, _) => ProgramarEntradaNuevoCliente();
        }
    }

    private void ProgramarEntradaNuevoCliente()
    {
        // El comando del ViewModel se ejecuta después del click.
        // Por eso ponemos la marca y el foco varias veces hasta que el DataContext ya sea el cliente nuevo.
        _nuevoClienteAutoNombreFiscal = true;
        // With no last-synced value, an existing fiscal name that is non-empty and differs from
        // the name is left untouched by the next sync.
        _nombreFiscalUltimoSincronizado = null;

        // Tries at background priority and again at 80, 180 and 350 ms. Each attempt reselects the
        // tab and re-syncs; the focus step is skipped once a ficha field already has focus.
        Dispatcher.UIThread.Post(IrAGeneralesYFocoNombre, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(IrAGeneralesYFocoNombre, TimeSpan.FromMilliseconds(80));
        DispatcherTimer.RunOnce(IrAGeneralesYFocoNombre, TimeSpan.FromMilliseconds(180));
        DispatcherTimer.RunOnce(IrAGeneralesYFocoNombre, TimeSpan.FromMilliseconds(350));
    }

    private void IrAGeneralesYFocoNombre()
    {
        SeleccionarPestanaGenerales();
        SincronizarNombreFiscalDesdeNombreSiToca();

        // No robar foco si el usuario ya está en una casilla de la ficha.
        if (TabuladorDeFicha.Casillas(CabeceraFicha, TabsPrincipal).Contains(FocusManager?.GetFocusedElement() as TextBox))
            return;

        // First looks for a TextBox whose Name equals or contains one of the property names. If
        // none is found, it falls back to a TextBox beside a "Nombre" label.
        var nombreTextBox =
            BuscarTextBoxPorBinding("Nombre", "NombreCliente", "NomCliente") ??
            BuscarTextBoxPorEtiqueta("Nombre");

        if (nombreTextBox != null)
        {
            nombreTextBox.Focus();
            nombreTextBox.SelectAll();
        }
    }

    /// <summary>
    /// Selects the first TabItem, across all TabControls in visual order, whose header text
    /// contains "Generales", and stops there. Does nothing if no header matches.
    /// </summary>
    private void SeleccionarPestanaGenerales()
    {
        foreach (var tabs in GetVisualDescendants<TabControl>(this))
        {
            foreach (var tab in tabs.Items.OfType<TabItem>())
            {
                if (TextoHeader(tab.Header).Contains("Generales", StringComparison.OrdinalIgnoreCase))
                {
                    tabs.SelectedItem = tab;
                    return;
                }
            }
        }
    }

    private TextBox? BuscarTextBoxPorBinding(params string[] propertyNames)
    {
        foreach (var tb in GetVisualDescendants<TextBox>(this))
        {
            // Inferencia segura por nombre en lugar de reflexión de bindings
            var binding = ObtenerBindingPath(tb, TextBox.TextProperty);
            var name = tb.Name ?? string.Empty;

            // ObtenerBindingPath yields the Name, so a match means the Name equals or contains a
            // property name. The first TextBox in visual-tree order wins.
            if (propertyNames.Any(p => 
                string.Equals(binding, p, StringComparison.OrdinalIgnoreCase) || 
                name.Contains(p, StringComparison.OrdinalIgnoreCase)))
            {
                return tb;
            }
        }

        return null;
    }

    private static string ObtenerBindingPath(Control control, AvaloniaProperty property)
    {
        try
        {
            return control.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Matches a TextBox placed directly in a Grid that has a TextBlock in the same row, at or left
    /// of its column, whose text contains a label. Example: "Nombre:" at row 2, column 0 and a
    /// TextBox at row 2, column 1 gives a match.
    /// </summary>
    private TextBox? BuscarTextBoxPorEtiqueta(params string[] etiquetas)
    {
        foreach (var tb in GetVisualDescendants<TextBox>(this))
        {
            if (tb.Parent is not Grid grid)
                continue;

            var row = Grid.GetRow(tb);
            var column = Grid.GetColumn(tb);

            var encontrada = grid.Children
                .OfType<TextBlock>()
                .Any(lbl =>
                    Grid.GetRow(lbl) == row &&
                    Grid.GetColumn(lbl) <= column &&
                    etiquetas.Any(e => (lbl.Text ?? string.Empty).Contains(e, StringComparison.OrdinalIgnoreCase)));

            if (encontrada)
                return tb;
        }

        return null;
    }

    /// <summary>
    /// Holds the last value this code wrote into the fiscal name, so a fiscal name still equal to
    /// it can be overwritten as the name grows. Example: "An" has been synced, the user types
    /// "Ana", and fiscal "An" matches the last-synced value, so it becomes "Ana".
    /// </summary>
    private string? _nombreFiscalUltimoSincronizado;

    /// <summary>
    /// Acts only while _nuevoClienteAutoNombreFiscal is set and there is a DataContext. Blank names
    /// are skipped.
    /// </summary>
    private void SincronizarNombreFiscalDesdeNombreSiToca()
    {
        if (!_nuevoClienteAutoNombreFiscal || DataContext == null)
            return;

        var nombre = ObtenerValorString(DataContext, "Nombre", "NombreCliente", "NomCliente");
        var nombreFiscal = ObtenerValorString(DataContext, "NombreFiscal", "RazonSocial", "RazSoc", "RazonSocialFiscal");

        if (string.IsNullOrWhiteSpace(nombre))
            return;

        // Si ya está escrito el nombre fiscal, no lo tocamos.
        if (!string.IsNullOrWhiteSpace(nombreFiscal) && !string.Equals(nombreFiscal, nombre, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(nombreFiscal, _nombreFiscalUltimoSincronizado, StringComparison.Ordinal))
            return;

        // The flag is cleared in finally, even if the setter throws. While set, it tells the
        // PropertyChanged handler that this write is not a user edit.
        _sincronizandoNombreFiscal = true;
        try
        {
            SetValorString(DataContext, nombre, "NombreFiscal", "RazonSocial", "RazSoc", "RazonSocialFiscal");
            _nombreFiscalUltimoSincronizado = nombre;
        }
        finally
        {
            _sincronizandoNombreFiscal = false;
        }
    }

    /// <summary>
    /// Writes to the first listed property that exists, is writable and has type string. Nothing is
    /// written if no property qualifies.
    /// </summary>
    private static void SetValorString(object target, string value, params string[] propertyNames)
    {
        var type = target.GetType();

        foreach (var propertyName in propertyNames)
        {
            var prop = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
            {
                prop.SetValue(target, value);
                return;
            }
        }
    }

    private static bool EsPropiedadNombreCliente(string propertyName)
    {
        return propertyName.Equals("Nombre", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("NombreCliente", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("NomCliente", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EsPropiedadNombreFiscalCliente(string propertyName)
    {
        return propertyName.Equals("NombreFiscal", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("RazonSocial", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("RazSoc", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("RazonSocialFiscal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches when the name, content or tooltip contains any of these words, ignoring case. So any
    /// button with, say, "Alta" in its tooltip gets hooked.
    /// </summary>
    private static bool EsBotonNuevoCliente(Button button)
    {
        string name = button.Name ?? string.Empty;
        string content = button.Content?.ToString() ?? string.Empty;
        string tip = ToolTip.GetTip(button)?.ToString() ?? string.Empty;
        var all = $"{name} {content} {tip}";

        return all.Contains("Nuevo", StringComparison.OrdinalIgnoreCase)
               || all.Contains("Alta", StringComparison.OrdinalIgnoreCase)
               || all.Contains("Añadir", StringComparison.OrdinalIgnoreCase)
               || all.Contains("Agregar", StringComparison.OrdinalIgnoreCase)
               || all.Contains("New", StringComparison.OrdinalIgnoreCase)
               || all.Contains("Plus", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recursively extracts readable text. Strings and TextBlocks are used directly, wrappers give
    /// their content or child, panels join their children with spaces, and anything else uses
    /// ToString.
    /// </summary>
    private static string TextoHeader(object? header)
    {
        return header switch
        {
            null => string.Empty,
            string s => s,
            TextBlock tb => tb.Text ?? string.Empty,
            ContentControl cc => TextoHeader(cc.Content),
            Border b => TextoHeader(b.Child),
            Panel p => string.Join(" ", p.Children.Select(TextoHeader)),
            _ => header.ToString() ?? string.Empty
        };
    }

    // ---------------------------------------------------------
    // DOCUMENTOS RUNTIME
    // ---------------------------------------------------------
    private void ClientesWindow_DocumentosRuntimeLayoutUpdated(object? sender, EventArgs e)
    {
        // Runs the visual adjustment on the first six layout passes, then unsubscribes itself so
        // later layouts skip it. The counter is not reset here.
        _documentosRuntimeLayoutPasses++;

        if (_documentosRuntimeLayoutPasses <= 6)
            Dispatcher.UIThread.Post(AplicarDocumentosRuntimeVisualFix, DispatcherPriority.Background);
        else
            LayoutUpdated -= ClientesWindow_DocumentosRuntimeLayoutUpdated;
    }

    private void ProgramarAplicacionesVisuales()
    {
        // Background post plus retries at 200 and 800 ms. The tab hook runs separately at 250 ms.
        Dispatcher.UIThread.Post(AplicarDocumentosRuntimeVisualFix, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(AplicarDocumentosRuntimeVisualFix, TimeSpan.FromMilliseconds(200));
        DispatcherTimer.RunOnce(AplicarDocumentosRuntimeVisualFix, TimeSpan.FromMilliseconds(800));
        DispatcherTimer.RunOnce(ConectarTabsDocumentosRuntimeVisualFix, TimeSpan.FromMilliseconds(250));
    }

    private void AplicarDocumentosRuntimeVisualFix()
    {
        if (DataContext is not ClientesViewModel vm)
            return;

        try
        {
            AplicarDefaultAlbaranesTodos(vm);
        }
        catch (Exception)
        {
            // Runtime visual auxiliar. No romper la ficha.
        }
    }

    /// <summary>
    /// Switches the document filter to AlbaranesTodos once. The flag is set first, so later calls
    /// leave any filter the user picks unchanged while the flag stays set.
    /// </summary>
    private void AplicarDefaultAlbaranesTodos(ClientesViewModel vm)
    {
        if (_documentosRuntimeDefaultAplicado)
            return;

        _documentosRuntimeDefaultAplicado = true;

        if (vm.FiltroDocumentosCliente != ClienteDocumentoFiltro.AlbaranesTodos)
            vm.FiltroDocumentosCliente = ClienteDocumentoFiltro.AlbaranesTodos;
    }

    /// <summary>
    /// Lazy, depth-first and pre-order: each control is yielded before its descendants. The walk
    /// stops as soon as the caller stops enumerating, as with the early return in
    /// BuscarTextBoxPorBinding.
    /// </summary>
    private static IEnumerable<T> GetVisualDescendants<T>(Control root) where T : Control
    {
        foreach (var child in root.GetVisualChildren().OfType<Control>())
        {
            if (child is T typed)
                yield return typed;

            foreach (var nested in GetVisualDescendants<T>(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Reads the client code and name from the DataContext with fallback names. It passes them as
    /// case-insensitive constants to the "Clientes" listing selector.
    /// </summary>
    private async void BtnImprimirListadoRapido_OnClick(object? sender, RoutedEventArgs e)
    {
        var constantes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CodCliente"] = GetStringFromDataContextCrm("CodigoCliente", "CodCliente", "Cliente", "Codigo"),
            ["Nombre"]     = GetStringFromDataContextCrm("Nombre", "NombreCliente", "RazonSocial", "NombreFiscal")
        };

        await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(
            this,
            "Clientes",
            constantes);
    }

    private void Window_OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Saves the grid layout under a fixed key each time the window starts closing.
        DataGridLayoutService.GuardarDiseno(ClientesGrid, "ClientesWindow.ClientesGrid");
    }

    private void ClientesWindow_OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Runs the client-code comma shortcut setup on every focus event this handler receives.
        AplicarAtajoComaCodigoCliente();
    }
}
