/*
 * Code-behind for the articles window. It wires keyboard navigation, the record bar and printing,
 * and saves and restores the grid layout. It keeps the grid's selected row and the view model's
 * current article in step in both directions, using a flag so that neither side re-triggers the
 * other. The constructor hooks events first, and `Opened` then builds the columns, applies the
 * stored layout, subscribes to the view model and aligns the selection. The suppliers tab writes
 * each change straight to Access, so it first requires the article to be saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SolvaDor.Modules.Articulos.Services;
using SolvaDor.Modules.Articulos.ViewModels;
using System.ComponentModel;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Articulos.Views;

public partial class ArticulosWindow : Window
{
    /// <summary>
    /// Remembers which view model the handlers are attached to, so they can be detached when
    /// `DataContext` changes. Otherwise a replaced view model would keep calling into this window.
    /// </summary>
    private ArticulosViewModel? _viewModelSuscrito;
    /// <summary>
    /// Set while this code itself changes the grid's `SelectedItem`. The selection and pointer
    /// handlers then skip pushing that row back to the view model and reloading the article.
    /// </summary>
    private bool _sincronizandoSeleccionGrid;
    private readonly AccessClientePreciosRepository _preciosRepositoryView = new();

    public ArticulosWindow()
    {
        InitializeComponent();
        VentanasMaximizadas.AplicarSiProcede(this);

        Opened += ArticulosWindow_Opened;
        DataContextChanged += ArticulosWindow_DataContextChanged;
        // Tab avanza por los campos de la ficha (F2-F4); Esc y las flechas, de serie en Avalonia.
        TabuladorDeFicha.Enganchar(this, EnUnaPestanaDeFicha, CabeceraFicha, TabsPrincipal);
        // The lambda is evaluated on every call, so it reads whatever `DataContext` holds at that
        // moment rather than the one present at construction.
        ElegirRegistroConTeclado.Enganchar(this, BarraRegistro, TabsPrincipal, TabSeleccion, ArticulosGrid,
            () => DataContext is ArticulosViewModel vm && vm.IsEnEdicion);
        // La pestaña elegida pasa al VM, según su Tag: borrar solo se deja desde las de datos.
        TabsPrincipal.SelectionChanged += (_, _) =>
        {
            // A tab that is not a `TabItem`, or has no string `Tag`, passes null to `LoQueEs`.
            // Without a view model the change is ignored.
            if (DataContext is ArticulosViewModel vm)
                vm.PestanaActual = SolvaDor.Shared.Clientes.ReglasPestanasDeFicha.LoQueEs((TabsPrincipal.SelectedItem as TabItem)?.Tag as string);
        };
        ArticulosGrid.KeyDown += ArticulosGrid_KeyDown;
        ArticulosGrid.SelectionChanged += ArticulosGrid_SelectionChanged;
        ArticulosGrid.PointerReleased += ArticulosGrid_PointerReleased;

        BarraRegistro.LasDosCasillasFiltran();

        BarraRegistro.ConLaCasillaDeBaja(LanguageService.T("Articulos.MostrarDeBaja", "Mostrar artículos de baja"));
        BarraRegistro.ConAspectoModerno(false);
        BarraRegistro.ImprimirButton.Click += async (_, _) => await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Artículos");
        // The layout key must match the one used with `AplicarDiseno` in `Opened`, or the saved
        // design would never be read back.
        Closing += (_, _) => DataGridLayoutService.GuardarDiseno(ArticulosGrid, "ArticulosWindow.ArticulosGrid");
    }

    private void ArticulosWindow_DataContextChanged(object? sender, EventArgs e)
    {
        // Every `DataContext` change re-subscribes, which detaches the previous view model first.
        SuscribirViewModel();
    }

    private void ArticulosWindow_Opened(object? sender, EventArgs e)
    {
        if (DataContext is ArticulosViewModel vm)
        {
            vm.LeerSiLaEmpresaUsaLotes();
        }

        CrearColumnasArticulos();
        // The layout is applied after the columns are created, so the stored design has columns to
        // act on.
        DataGridLayoutService.AplicarDiseno(ArticulosGrid, "ArticulosWindow.ArticulosGrid");
        // Subscribing again here covers a `DataContext` set before the window opened. Any grid
        // selection is then pushed to the view model, and afterwards the view model's current row
        // is selected.
        SuscribirViewModel();
        SincronizarSeleccionGridConViewModel();
        SeleccionarFilaActualEnGrid();
    }

    private void ViewModel_NuevoRegistroIniciado(object? sender, EventArgs e)
    {
        // Posting at Background priority runs the focus change after the work already queued at
        // higher priority by starting the new record.
        Dispatcher.UIThread.Post(() =>
        {
            // El foco se lleva al CÓDIGO, que es el que ha de teclear, con el texto seleccionado.
            CodigoArticuloTextBox.Focus();
            CodigoArticuloTextBox.SelectAll();
        }, DispatcherPriority.Background);
    }

    private bool EnUnaPestanaDeFicha()
    {
        // True for any tab other than the selection list, including when no tab is selected at
        // all.
        return !ReferenceEquals(TabsPrincipal.SelectedItem, TabSeleccion);
    }

    private void SuscribirViewModel()
    {
        // Detaching before attaching means re-assigning the same view model never subscribes
        // twice, which would otherwise make every handler fire twice.
        if (_viewModelSuscrito is not null)
        {
            _viewModelSuscrito.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModelSuscrito.RequestClose -= ViewModel_RequestClose;
            _viewModelSuscrito.NuevoRegistroIniciado -= ViewModel_NuevoRegistroIniciado;
            _viewModelSuscrito = null;
        }

        if (DataContext is ArticulosViewModel vm)
        {
            _viewModelSuscrito = vm;
            _viewModelSuscrito.PropertyChanged += ViewModel_PropertyChanged;
            _viewModelSuscrito.RequestClose += ViewModel_RequestClose;
            _viewModelSuscrito.NuevoRegistroIniciado += ViewModel_NuevoRegistroIniciado;
            // Refreshes the image at once, because a newly attached view model raises no
            // `PropertyChanged` for the values it already holds.
            ActualizarImagenMostrada();
        }
    }

    private void ViewModel_RequestClose(object? sender, EventArgs e)
    {
        Close();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While the view model is filtering the grid, every change is ignored, so neither the
        // selection nor the image is touched mid-filter.
        if (DataContext is ArticulosViewModel { EstaAplicandoFiltroGrid: true })
        {
            return;
        }

        // A change of `CodigoArticulo` matches both checks: it reselects the row and also
        // refreshes the image.
        if (e.PropertyName == nameof(ArticulosViewModel.ArticuloGridSeleccionado) ||
            e.PropertyName == nameof(ArticulosViewModel.CodigoArticulo))
        {
            SeleccionarFilaActualEnGrid();
        }

        if (e.PropertyName == nameof(ArticulosViewModel.CodigoArticulo) ||
            e.PropertyName == nameof(ArticulosViewModel.ImagenArchivo))
        {
            ActualizarImagenMostrada();
        }
    }

    private void ArticulosGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_sincronizandoSeleccionGrid)
        {
            return;
        }

        SincronizarSeleccionGridConViewModel();
    }

    /// <summary>
    /// Clicking the row that is already selected raises no `SelectionChanged`, so the pointer
    /// release is what reloads that article.
    /// </summary>
    private void ArticulosGrid_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_sincronizandoSeleccionGrid)
        {
            return;
        }

        SincronizarSeleccionGridConViewModel();
    }

    private void SincronizarSeleccionGridConViewModel()
    {
        if (DataContext is not ArticulosViewModel vm)
        {
            return;
        }

        // A null selection, or one that is not a `LookupRow`, leaves the view model untouched.
        if (ArticulosGrid.SelectedItem is not LookupRow fila)
        {
            return;
        }

        // Setting `ArticuloGridSeleccionado` raises `PropertyChanged`, which comes back to
        // `SeleccionarFilaActualEnGrid`. That call finds the same row already selected and only
        // scrolls to it.
        vm.ArticuloGridSeleccionado = fila;
        vm.CargarArticuloCompletoDesdeFila(fila);
    }

    private void SeleccionarFilaActualEnGrid()
    {
        if (DataContext is not ArticulosViewModel vm)
        {
            return;
        }

        // The row is resolved from the view model's selected row first, and from the current code
        // only when no row is selected.
        var row = vm.ArticuloGridSeleccionado;
        if (row is null && !string.IsNullOrWhiteSpace(vm.CodigoArticulo))
        {
            // The comparison ignores case, so the code "abc01" finds the row "ABC01".
            row = vm.ArticuloGridRows.FirstOrDefault(fila => GetFirstValue(fila, "CodArticulo", "CodigoArticulo")
                .Equals(vm.CodigoArticulo, StringComparison.OrdinalIgnoreCase));
        }

        if (row is null)
        {
            return;
        }

        // After a reload the collection can hold new row objects. A stale reference is replaced by
        // the row that has the same code, or by none if no row matches.
        if (!vm.ArticuloGridRows.Contains(row))
        {
            var codigo = GetFirstValue(row, "CodArticulo", "CodigoArticulo");
            row = vm.ArticuloGridRows.FirstOrDefault(fila => GetFirstValue(fila, "CodArticulo", "CodigoArticulo")
                .Equals(codigo, StringComparison.OrdinalIgnoreCase));
        }

        if (row is null)
        {
            return;
        }

        try
        {
            // The `finally` block clears the flag even if `ScrollIntoView` throws, so later user
            // selections are never silently ignored.
            _sincronizandoSeleccionGrid = true;
            // Skips a redundant assignment that could raise `SelectionChanged` for no reason.
            if (!ReferenceEquals(ArticulosGrid.SelectedItem, row))
            {
                ArticulosGrid.SelectedItem = row;
            }
            ArticulosGrid.ScrollIntoView(row, null);
        }
        finally
        {
            _sincronizandoSeleccionGrid = false;
        }
    }

    /// <summary>
    /// Tries the field names in order and returns the first value that is not blank. For example, a
    /// blank `CodArticulo` and a `CodigoArticulo` of "A1" give "A1". If every field is blank, the
    /// result is "".
    /// </summary>
    private static string GetFirstValue(LookupRow row, params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            var value = row.GetString(fieldName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    private async void NuevaTarifaArticulo_Click(object? sender, RoutedEventArgs e)
    {
        // A tariff needs an article code, so nothing opens without one.
        if (DataContext is not ArticulosViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoArticulo))
        {
            return;
        }

        // The new special price is prefilled with the article's code and name, the EUR currency
        // and today's date. The final argument, true, marks it as a new entry.
        var precio = new ClientePrecioEspecial
        {
            CodArticulo = vm.CodigoArticulo,
            DescripcionArticulo = vm.NombreArticulo,
            CodMoneda = "EUR",
            FechaUltModif = DateTime.Today
        };

        await AbrirTarifaArticuloAsync(vm, precio, true);
    }

    // Los proveedores son relaciones aparte del artículo y se gestionan desde su propia pestaña; cada alta, baja o
    // cambio de uno va a Access al instante. Para eso el artículo ha de estar guardado antes: si aún no lo está, no
    // hay a qué atarlos, y se explica en vez de dejarlo colgar en el aire.
    private void AvisoProveedores(string texto)
    {
        ProveedoresAviso.Text = texto;
        // An empty text hides the warning instead of leaving a blank box visible.
        ProveedoresAviso.IsVisible = texto.Length > 0;
    }

    private bool HayArticuloGuardado(out ArticulosViewModel vm)
    {
        // The cast throws if `DataContext` is not an `ArticulosViewModel`. The callers shown check
        // this before calling.
        vm = (ArticulosViewModel)DataContext!;
        // Saved means the article has a code that is not blank and is not flagged as unsaved. As a
        // side effect, the call shows the warning or clears it.
        var guardado = !string.IsNullOrWhiteSpace(vm.CodigoArticulo) && !vm.EsArticuloSinGuardar;
        AvisoProveedores(guardado ? "" : LanguageService.T("Articulos.Proveedores.GuardaAntes"));
        return guardado;
    }

    private async Task AbrirFichaDeProveedorAsync(Modules.Articulos.Models.ArticuloProveedor fila, bool esNuevo)
    {
        if (!HayArticuloGuardado(out var vm))
        {
            return;
        }

        // The lists are reloaded only when the dialog returns true. Closing it without a result
        // yields `default(bool)`, which is false.
        if (await new ProveedorDeArticuloWindow(fila, esNuevo).ShowDialog<bool>(this))
        {
            vm.CargarProveedoresYLotes();
        }
    }

    private async void ProveedorAnadir_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ArticulosViewModel vm)
        {
            // The new supplier row carries only the article code. For an unsaved article,
            // `AbrirFichaDeProveedorAsync` shows the warning and stops.
            await AbrirFichaDeProveedorAsync(new Modules.Articulos.Models.ArticuloProveedor { CodArticulo = vm.CodigoArticulo }, esNuevo: true);
        }
    }

    private async void ProveedorModificar_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ArticulosViewModel vm && vm.ProveedorDelArticuloSeleccionado is { } fila)
        {
            await AbrirFichaDeProveedorAsync(fila, esNuevo: false);
        }
    }

    // El doble clic sobre la fila también abre su ficha.
    private async void ProveedoresArticuloGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is ArticulosViewModel vm && vm.ProveedorDelArticuloSeleccionado is { } fila)
        {
            await AbrirFichaDeProveedorAsync(fila, esNuevo: false);
        }
    }

    private void ProveedorQuitar_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ArticulosViewModel vm || vm.ProveedorDelArticuloSeleccionado is not { } fila)
        {
            return;
        }

        if (fila.PorDefecto)
        {
            // El proveedor por defecto no se quita: deja al artículo sin quien lo suministre.
            AvisoProveedores(LanguageService.T("Articulos.Proveedores.NoQuitarDefecto"));
            return;
        }

        // The removal goes to Access immediately, with no confirmation. The warning is then
        // cleared and the lists are reloaded.
        Modules.Articulos.Repositories.AccessArticuloProveedoresRepository.Quitar(vm.CodigoArticulo, fila.CodProveedor);
        AvisoProveedores("");
        vm.CargarProveedoresYLotes();
    }

    private void ProveedorDefecto_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ArticulosViewModel vm || vm.ProveedorDelArticuloSeleccionado is not { } fila)
        {
            return;
        }

        // The editing check runs before the saved check, so an article being edited shows the
        // "finish first" message rather than the "save first" one.
        if (vm.IsEnEdicion)
        {
            // Poner como predeterminado toca también al artículo, que es un registro aparte; se guarda o se descarta
            // él primero y se repite.
            AvisoProveedores(LanguageService.T("Articulos.Proveedores.AcabaAntes"));
            return;
        }

        if (HayArticuloGuardado(out _))
        {
            vm.PonerProveedorPorDefecto(fila);
        }
    }

    // Las compras del artículo se enseñan en una lista propia.
    private async void ComprasArticulo_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ArticulosViewModel vm && !string.IsNullOrWhiteSpace(vm.CodigoArticulo))
        {
            // The purchases list is modal and awaited, and nothing is reloaded after it closes.
            await new ComprasDeArticuloWindow(vm.CodigoArticulo, vm.NombreArticulo).ShowDialog(this);
        }
    }

}
