/*
 * Lists every purchase of one article in a read-only grid and lets the user save that list as an
 * xlsx workbook. The constructor reads the purchases from the repository once and builds the whole
 * window. The shared Columnas table supplies both the grid's columns and the workbook's header
 * row. The workbook rows in LlevarAExcelAsync list the same fields in the same order, so a column
 * added to the table must also be added there. When there are no purchases, a notice appears above
 * the empty grid and the export button is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Informe;

namespace SolvaDor.Modules.Articulos.Views;

/// <summary>
/// Compras de un artículo: cuándo, a qué proveedor, en qué cantidad y a qué coste, con la
/// posibilidad de llevarlas a Excel.
/// </summary>
public sealed class ComprasDeArticuloWindow : Window
{
    /// <summary>
    /// Each entry holds the translation key of the header, the CompraDeArticulo property that is
    /// bound, and a fixed width in pixels. A width of 0 means a star column that shares the
    /// leftover space, here Nombre and Descripcion. The array's order is also the column order of
    /// the exported sheet.
    /// </summary>
    private static readonly (string Clave, string Propiedad, double Ancho)[] Columnas =
    {
        ("Articulos.Proveedores.Col.Fecha",        nameof(CompraDeArticulo.Fecha),                110),
        ("Articulos.Proveedores.Col.Proveedor",    nameof(CompraDeArticulo.CodProveedor),          130),
        ("Articulos.Proveedores.Col.Nombre",       nameof(CompraDeArticulo.NombreProveedor),        0),
        ("Articulos.Proveedores.Col.Referencia",   nameof(CompraDeArticulo.Referencia),           120),
        ("Articulos.Proveedores.Col.Descripcion",  nameof(CompraDeArticulo.DescripcionProveedor),   0),
        ("Articulos.Proveedores.Col.Albaran",      nameof(CompraDeArticulo.Albaran),               95),
        ("Articulos.Proveedores.Col.Cantidad",     nameof(CompraDeArticulo.Cantidad),              90),
        ("Articulos.Proveedores.Col.Coste",        nameof(CompraDeArticulo.Precio),                90),
        ("Articulos.Proveedores.Col.Lote",         nameof(CompraDeArticulo.Lote),                 110),
    };

    /// <summary>
    /// Filled once in the constructor and never reloaded, so the grid and the export show the data
    /// as it was when the window opened.
    /// </summary>
    private readonly List<CompraDeArticulo> _compras;
    private readonly string _codArticulo;

    public ComprasDeArticuloWindow(string codArticulo, string nombreArticulo)
    {
        _codArticulo = codArticulo;
        _compras = AccessArticuloProveedoresRepository.ComprasDelArticulo(codArticulo);

        Title                 = LanguageService.T("Articulos.Proveedores.Compras.Titulo") + " — " + codArticulo + " " + nombreArticulo;
        Width                 = 1100;
        Height                = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var rejilla = new DataGrid
        {
            ItemsSource           = _compras,
            AutoGenerateColumns   = false,
            IsReadOnly            = true,
            GridLinesVisibility   = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility     = DataGridHeadersVisibility.Column,
        };
        // Turns the width into a DataGridLength: for example, Fecha gets a fixed 110 px, while
        // NombreProveedor, with 0, gets 1* and stretches.
        foreach (var (clave, propiedad, ancho) in Columnas)
            rejilla.Columns.Add(new DataGridTextColumn
            {
                Header  = LanguageService.T(clave),
                Binding = new Avalonia.Data.Binding(propiedad),
                Width   = ancho > 0 ? new DataGridLength(ancho) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });

        // Shown only when the list is empty; docked at the top, above the grid.
        var aviso = new TextBlock { Text = LanguageService.T("Articulos.Proveedores.Compras.SinCompras"),
                                    IsVisible = _compras.Count == 0, Margin = new Avalonia.Thickness(0, 0, 0, 8) };

        // Disabled on an empty list, so the export never writes a sheet with only headers.
        var excel = new Button { Content = LanguageService.T("Articulos.Proveedores.Compras.Excel"),
                                 MinWidth = 120, IsEnabled = _compras.Count > 0 };
        excel.Click += async (_, _) => await LlevarAExcelAsync();

        var cerrar = new Button { Content = LanguageService.T("Articulos.Proveedores.Compras.Cerrar"), MinWidth = 90, IsCancel = true };
        cerrar.Click += (_, _) => Close();

        var pie = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                   Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0),
                                   Children = { excel, cerrar } };
        DockPanel.SetDock(pie, Dock.Bottom);
        DockPanel.SetDock(aviso, Dock.Top);
        // Pie and aviso are docked before the grid is added, so the grid, as the last child, fills
        // the space left between them. Reordering the children would change that layout.
        Content = new DockPanel { Margin = new Avalonia.Thickness(12), Children = { pie, aviso, rejilla } };
    }

    private async System.Threading.Tasks.Task LlevarAExcelAsync()
    {
        var storage = StorageProvider;
        var file = await storage.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = "Compras_" + _codArticulo + ".xlsx",
            DefaultExtension  = "xlsx",
        });
        // file is null when the user cancels the picker, and TryGetLocalPath gives null when the
        // chosen item has no local path. In either case nothing is written.
        var destino = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(destino)) return;

        // Each row lists the fields in the same order as Columnas, so every value lands under its
        // own header. The cast to string means each of these properties is text.
        var filas = _compras
            .Select(c => (IReadOnlyList<string>)new[]
            {
                c.Fecha, c.CodProveedor, c.NombreProveedor, c.Referencia, c.DescripcionProveedor,
                c.Albaran, c.Cantidad, c.Precio, c.Lote,
            })
            .ToList();
        // The header texts are translated again at export time, so the sheet uses the current
        // language just as the grid does.
        EscritorXlsx.Escribir(destino, "Compras",
            Columnas.Select(c => LanguageService.T(c.Clave)).ToList(), filas, null);
    }
}
