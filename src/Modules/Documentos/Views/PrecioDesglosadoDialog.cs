/*
 * Shows, in a small non-resizable window, the price passed in as large bold text with one close
 * button, and changes nothing in the document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// El precio de la línea en edición con su IVA (F6 en el precio): solo se enseña, no se cambia
/// nada del documento.
/// </summary>
public sealed class PrecioDesglosadoDialog : Window
{
    /// <summary>
    /// The value is shown through its own ToString, so its formatting is whatever the caller's
    /// object gives; null shows an empty line.
    /// </summary>
    public PrecioDesglosadoDialog(object? pvpConIva)
    {
        Title = LanguageService.T("Documento.PrecioDesglosado.Titulo", "Precio con IVA");
        Width = 320;
        // Only the width is fixed at 320; the height follows the content.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Being both default and cancel, this button answers Enter and Escape, and either closes
        // the window.
        var cerrar = new Button
        {
            Content = LanguageService.T("Common.Close", "Cerrar"),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true,
        };
        cerrar.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = LanguageService.T("Documento.PrecioDesglosado.PvpConIva", "PVP con IVA") },
                new TextBlock { Text = pvpConIva?.ToString() ?? string.Empty, FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold },
                cerrar,
            }
        };
    }
}
