/*
 * Shows the lots in stock of one article and lets the user pick one. After the window closes,
 * Elegido holds the chosen lot code, or null if the user closed it without choosing. One
 * constructor reads the lots from the repository and optionally keeps only one warehouse. The
 * other constructor takes a list the caller has already built and does all the window setup. Enter
 * and double tap both go through Elegir, which only closes the window when a row is selected.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Articulos.Views;

/// <summary>
/// Rejilla de los lotes que hay en existencias de un artículo, opcionalmente de un solo
/// almacén, para elegir uno.
/// </summary>
public sealed class ElegirLoteWindow : Window
{
    private readonly DataGrid _rejilla;

    /// <summary>El lote que se ha elegido, o <see langword="null"/> si se ha cancelado.</summary>
    public string? Elegido { get; private set; }

    /// <summary>
    /// A blank or whitespace codAlmacen keeps every lot. Otherwise a lot matches when its
    /// CodAlmacen equals the trimmed code, ignoring case. For example, " a1 " matches "A1", but a
    /// stored "A1 " does not match, because l.CodAlmacen is not trimmed.
    /// </summary>
    public ElegirLoteWindow(string codArticulo, string? codAlmacen)
        : this(codArticulo, AccessLotesRepository.LosDelArticulo(codArticulo)
                                                  .Where(l => string.IsNullOrWhiteSpace(codAlmacen)
                                                              || string.Equals(l.CodAlmacen, codAlmacen.Trim(), System.StringComparison.OrdinalIgnoreCase))
                                                  .ToList())
    { }

    public ElegirLoteWindow(string codArticulo, IReadOnlyList<LoteDeArticulo> lotes)
    {
        Title                 = LanguageService.T("Lotes.Elegir.Titulo") + " — " + codArticulo;
        Width                 = 640;
        Height                = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _rejilla = new DataGrid
        {
            ItemsSource         = lotes,
            AutoGenerateColumns = false,
            IsReadOnly          = true,
            SelectionMode       = DataGridSelectionMode.Single,
            HeadersVisibility   = DataGridHeadersVisibility.Column,
        };
        foreach (var (clave, propiedad) in new[]
        {
            ("Articulos.Proveedores.Col.Lote", nameof(LoteDeArticulo.Lote)),
            ("Lotes.Col.Almacen",              nameof(LoteDeArticulo.CodAlmacen)),
            ("Articulos.Proveedores.Col.Cantidad", nameof(LoteDeArticulo.Cantidad)),
            ("Lotes.Col.Caducidad",            nameof(LoteDeArticulo.FechaCaducidad)),
            ("Lotes.Col.Entrada",              nameof(LoteDeArticulo.FechaEntrada)),
        })
            _rejilla.Columns.Add(new DataGridTextColumn
            {
                Header  = LanguageService.T(clave),
                Binding = new Avalonia.Data.Binding(propiedad),
                Width   = new DataGridLength(1, DataGridLengthUnitType.Star),
            });

        // Intro elige el lote de la fila y Escape cierra sin elegir; en túnel, antes de que
        // la rejilla use la tecla para moverse de fila.
        _rejilla.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Enter is taken only when no modifier key is held; with Shift or Ctrl the grid
            // handles it as usual. Escape closes the window and leaves Elegido null.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None) { e.Handled = true; Elegir(); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        }, RoutingStrategies.Tunnel);
        // Double tap picks the selected row by the same path as Enter.
        _rejilla.DoubleTapped += (_, _) => Elegir();

        Content = new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(10), Child = _rejilla };

        Opened += (_, _) =>
        {
            // The first row is preselected so that Enter works at once. With no lots, nothing is
            // selected and Enter does nothing.
            if (lotes.Count > 0)
            {
                _rejilla.SelectedIndex = 0;
                _rejilla.CurrentColumn = _rejilla.Columns.FirstOrDefault();
            }
            // Focus is posted at Background priority, so it runs after the work already queued at
            // higher priority once the window opens.
            Dispatcher.UIThread.Post(() => _rejilla.Focus(NavigationMethod.Tab), DispatcherPriority.Background);
        };
    }

    private void Elegir()
    {
        // With no row selected, the window stays open and Elegido is not changed.
        if (_rejilla.SelectedItem is not LoteDeArticulo lote) return;
        Elegido = lote.Lote;
        Close();
    }
}
