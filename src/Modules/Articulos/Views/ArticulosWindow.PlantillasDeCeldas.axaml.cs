/*
 * Supplies the window's numeric grid cell templates: each static template builds a right-aligned
 * TextBlock whose text is bound to one named property of the row it displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Articulos.Components;
using SolvaDor.Modules.Articulos.Services;

namespace SolvaDor.Modules.Articulos.Views;

public partial class ArticulosWindow : Window
{
    /// <summary>
    /// Created once per window and exposed get-only, so its reference never changes for the
    /// window's lifetime.
    /// </summary>
    public ArticulosViewModel VM { get; } = new();
    private readonly ArticulosGridHelper _helper;

    /// <summary>
    /// These are built once when the type is initialized and shared by every window instance. Each
    /// property name is only resolved at runtime, so the names are not checked at compile time.
    /// </summary>
    internal static FuncDataTemplate<object> PrecioCellTemplate { get; } = CrearCeldaNumerica("Precio");
    internal static FuncDataTemplate<object> ComisionCellTemplate { get; } = CrearCeldaNumerica("Comision");
    internal static FuncDataTemplate<object> CantidadCellTemplate { get; } = CrearCeldaNumerica("Cantidad");
    internal static FuncDataTemplate<object> Pvp1CellTemplate { get; } = CrearCeldaNumerica("Pvp1");
    internal static FuncDataTemplate<object> StockActualCellTemplate { get; } = CrearCeldaNumerica("StockActual");
    internal static FuncDataTemplate<object> PrevisionComprasCellTemplate { get; } = CrearCeldaNumerica("PrevisionCompras");
    internal static FuncDataTemplate<object> PrevisionVentasCellTemplate { get; } = CrearCeldaNumerica("PrevisionVentas");

    private static FuncDataTemplate<object> CrearCeldaNumerica(string propiedad)
    {
        // Both factory arguments are ignored. A fresh TextBlock is built per cell, and its binding
        // resolves against the cell's DataContext. Horizontal stretch lets the right alignment
        // reach the column's edge instead of shrinking to the text.
        return new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(propiedad),
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        });
    }
}
