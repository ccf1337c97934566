/*
 * Picks a row background from a lookup row's supplier code. Rows whose trimmed code starts with
 * "41" get a fixed solid brush; anything else gets the transparent brush, including blank codes
 * and values that are not a LookupRow. The conversion runs one way only.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using SolvaDor.Shared.Models;

namespace SolvaDor.Shared.Converters;

/// <summary>
/// Fondo naranja claro para los terceros cuyo código de proveedor empieza por 41
/// (acreedores); para el resto, fondo transparente.
/// </summary>
public class TipoTerceroColorConverter : IValueConverter
{
    /// <summary>
    /// One shared instance, so bindings can refer to it statically instead of creating a converter
    /// per use.
    /// </summary>
    public static readonly TipoTerceroColorConverter Instance = new();

    private static readonly IBrush ColorProveedor = Brushes.Transparent;
    /// <summary>
    /// Built once and reused, so every matching row receives the same brush object.
    /// </summary>
    private static readonly IBrush ColorAcreedor = new SolidColorBrush(Color.Parse("#FFF7ED"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a LookupRow becomes null here and falls into the transparent case.
        string? codProv = (value as LookupRow)?.GetString("CodProveedor");
        if (string.IsNullOrWhiteSpace(codProv)) return ColorProveedor;
        // Trimming happens before the ordinal prefix test, so " 4100001" gets the acreedor brush
        // and "400001" gets the transparent one.
        return codProv.Trim().StartsWith("41", StringComparison.OrdinalIgnoreCase) ? ColorAcreedor : ColorProveedor;
    }

    /// <summary>
    /// Nothing is written back to the source.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
