/*
 * Event handlers and helpers for the articles window. Each handler takes the ArticulosViewModel
 * from DataContext and quietly returns if it is missing. Special-price and raw-material dialogs
 * are awaited, and the view model's lists are reloaded after they close. Image import hands a
 * local file path to the view model, then redraws the Image control from the path the view model
 * reports. The grid columns and the Ctrl+C copy both come from vm.ArticuloGridFields, so copied
 * columns match the grid's order and headers.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.ViewModels;
using System.IO;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Articulos.Views;

public partial class ArticulosWindow : Window
{
    /// <summary>
    /// Double-tapping a price row opens the tariff dialog in edit mode (nueva is false); a tap with
    /// no ClientePrecioEspecial selected does nothing.
    /// </summary>
    private async void PreciosGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not SolvaDor.Modules.Articulos.ViewModels.ArticulosViewModel vm)
            return;

        var precio = (sender as DataGrid)?.SelectedItem as SolvaDor.Modules.Clientes.Models.ClientePrecioEspecial;

        if (precio is null)
            return;

        await AbrirTarifaArticuloAsync(vm, precio, false);
    }

    private async Task AbrirTarifaArticuloAsync(
        SolvaDor.Modules.Articulos.ViewModels.ArticulosViewModel vm,
        SolvaDor.Modules.Clientes.Models.ClientePrecioEspecial? precio,
        bool nueva)
    {
        // ToList passes the dialog a new list built from the current special prices, not the view
        // model's collection itself.
        var window = new SolvaDor.Modules.Clientes.Views.TarifaWindow(
            precio,
            nueva,
            vm.PreciosEspecialesArticulo.ToList(),
            permitirEditarCliGru: true);

        var resultado = await window.ShowDialog<object?>(this);

        // Cancelling, or any result that is not a ClientePrecioEspecial, returns without saving
        // and leaves the notice unchanged.
        if (resultado is not SolvaDor.Modules.Clientes.Models.ClientePrecioEspecial tarifaGuardada)
            return;

        try
        {
            // The green notice and the reload run only if GuardarTarifa returns without throwing.
            _preciosRepositoryView.GuardarTarifa(tarifaGuardada);

            vm.PreciosAviso = "Tarifa guardada correctamente.";
            vm.PreciosAvisoColor = "#008000";

            vm.CargarPreciosEspecialesArticulo();
        }
        catch (Exception ex)
        {
            // Errors from saving or reloading end up here and show the exception message in a red
            // notice.
            vm.PreciosAviso = "No se ha podido guardar la tarifa: " + ex.Message;
            vm.PreciosAvisoColor = "#C00000";
        }
    }

    private async void AbrirMateriasPrimas_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A blank or whitespace-only article code means there is nothing to attach raw materials
        // to.
        if (this.DataContext is not ArticulosViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoArticulo))
            return;

        var window = new MateriasPrimasWindow(vm.CodigoArticulo, vm.NombreArticulo);

        // The dialog is awaited so the raw-material list reloads only after it closes, picking up
        // changes made in it.
        await window.ShowDialog(this);
        vm.CargarMateriasPrimasArticulo();
    }

    private void MateriasPrimasGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Reuses the click handler by passing the tap arguments as RoutedEventArgs. The call is
        // async void, so this handler returns before the dialog closes.
        AbrirMateriasPrimas_Click(sender, e);
    }

    private void SeguimientoStock_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not ArticulosViewModel vm || string.IsNullOrWhiteSpace(vm.CodigoArticulo))
            return;

        // This window opens non-modally with Show(this). Nothing is awaited and nothing is
        // reloaded afterwards.
        new SeguimientoStockWindow(vm.CodigoArticulo, vm.NombreArticulo).Show(this);
    }

    private void EquivalenciasGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not ArticulosViewModel vm) return;

        var item = (sender as DataGrid)?.SelectedItem as ArticuloEquivalente;
        if (item is null) return;

        // Navigation uses the selected row's CodEquivalente, not the row object.
        vm.IrAArticuloEquivalente(item.CodEquivalente);
    }

    private async void ImportarImagen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {

        if (DataContext is not ArticulosViewModel vm)
            return;

        if (string.IsNullOrWhiteSpace(vm.CodigoArticulo))
            return;

        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;

        if (storageProvider is null)
            return;

        // The picker allows one file, filtered to common image extensions.
        var files = await storageProvider.OpenFilePickerAsync(new()
        {
            Title = "Seleccionar imagen del artículo",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType("Imágenes")
                {
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.webp"]
                }
            ]
        });

        if (files.Count == 0)
            return;

        // TryGetLocalPath gives null or empty for items with no local file-system path, and such
        // picks are ignored.
        var sourcePath = files[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(sourcePath))
            return;

        try
        {
// Any exception while setting the image is swallowed, and in that case the displayed image is not
// refreshed.
vm.EstablecerImagenDesdeArchivoOrigen(sourcePath);
             ActualizarImagenMostrada();
        }
        catch (Exception)
        {
        }
    }

    private void QuitarImagen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not ArticulosViewModel vm)
            return;

        vm.QuitarImagenArticulo();
        ActualizarImagenMostrada();
    }

    /// <summary>
    /// Rebuilds the bitmap from whatever path the view model reports, so it reflects both imports
    /// and removals.
    /// </summary>
    private void ActualizarImagenMostrada()
    {
        if (DataContext is not ArticulosViewModel vm || ImgArticulo == null)
            return;

 var ruta = vm.ObtenerRutaCompletaImagen();

        if (string.IsNullOrWhiteSpace(ruta))
        {
            ImgArticulo.Source = null;
            return;
        }

        try
        {
            // The using declaration disposes the file stream when the method exits, after the
            // Bitmap has been built from it.
            using var stream = File.OpenRead(ruta);
            ImgArticulo.Source = new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch (Exception)
        {
            // A missing, locked or undecodable file clears the picture instead of throwing.
            ImgArticulo.Source = null;
        }
    }

    private void CrearColumnasArticulos()
    {
        if (DataContext is not ArticulosViewModel vm)
            return;

        // Clearing first means repeated calls replace the columns rather than adding duplicates.
        ArticulosGrid.Columns.Clear();

        foreach (var field in vm.ArticuloGridFields)
        {
            ArticulosGrid.Columns.Add(new DataGridTextColumn
            {
                Header = SolvaDor.Shared.I18n.LanguageService.T("Field_" + field.Name, field.Caption),
                Binding = new Avalonia.Data.Binding($"[{field.Name}]"),
                Width = new DataGridLength(
                    field.Name.Equals(
                        "Descripcion",
                        StringComparison.OrdinalIgnoreCase) ? 300 : 120)
            });

        }
    }

    private async void ArticulosGrid_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;

        // HasFlag checks only Control, so Ctrl+Shift+C also copies.
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        var filas = grid.SelectedItems
            .OfType<SolvaDor.Shared.Models.LookupRow>()
            .ToList();

        // Falls back to the single SelectedItem when SelectedItems yields no LookupRow.
        if (filas.Count == 0 && grid.SelectedItem is SolvaDor.Shared.Models.LookupRow seleccionada)
            filas.Add(seleccionada);

        if (filas.Count == 0)
            return;

        if (DataContext is not ArticulosViewModel vm)
            return;

        var sb = new StringBuilder();

        // Writes a header line, then one line per row, with fields tab-separated in
        // ArticuloGridFields order so it pastes as spreadsheet columns.
        sb.AppendLine(string.Join("\t",
            vm.ArticuloGridFields.Select(f => EscapeExcel(SolvaDor.Shared.I18n.LanguageService.T("Field_" + f.Name, f.Caption)))));

        foreach (var fila in filas)
        {
            sb.AppendLine(string.Join("\t",
                vm.ArticuloGridFields.Select(f => EscapeExcel(fila.GetString(f.Name)))));
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(sb.ToString());
            // The key is marked handled only when a clipboard exists; otherwise it keeps routing.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Turns CR, LF and tab into spaces so one value cannot split a row or shift columns. Null
    /// becomes empty; for example "a\tb\nc" becomes "a b c".
    /// </summary>
    private static string EscapeExcel(string? value)
        => (value ?? "")
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\t", " ");

    private void SuscribirCierreViewModel(ArticulosViewModel vm)
    {
        vm.RequestClose += ArticulosViewModel_RequestClose;

        // Unsubscribing on Closed stops the view model from holding a reference to the closed
        // window.
        Closed += (_, _) =>
            vm.RequestClose -= ArticulosViewModel_RequestClose;
    }

    private void ArticulosViewModel_RequestClose(object? sender, System.EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Returns false when there is no view model.
    /// </summary>
    private bool EstaEnEdicion()
    {
        if (DataContext is not ArticulosViewModel vm)
            return false;

        return vm.IsEnEdicion;
    }

    private async void MostrarSelectorListados_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(
            this,
            "Artículos");
    }

    /// <summary>
    /// Stores the grid's column layout under a fixed key as the window closes.
    /// </summary>
    private void GuardarDisenoGrid_Closing(object? sender, global::Avalonia.Controls.WindowClosingEventArgs b)
    {
        SolvaDor.Shared.Services.DataGridLayoutService.GuardarDiseno(
            ArticulosGrid,
            "ArticulosWindow.ArticulosGrid");
    }

    private void EnfocarCodigoArticulo()
    {
        // Selecting all after focusing lets typed input replace the current code.
        CodigoArticuloTextBox.Focus();
        CodigoArticuloTextBox.SelectAll();
    }
}
