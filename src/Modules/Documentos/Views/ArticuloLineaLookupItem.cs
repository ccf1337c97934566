/*
 * Holds one row of the article picker for document lines as four text properties, each starting
 * empty rather than null; the price is kept as text, not as a number.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>Fila del selector de artículos para líneas de documento.</summary>
public sealed class ArticuloLineaLookupItem
{
    public string CodArticulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string CodIva { get; set; } = string.Empty;
    public string Precio { get; set; } = string.Empty;
}
