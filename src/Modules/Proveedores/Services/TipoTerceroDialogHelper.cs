/*
 * Shows a modal, fixed-size window centred on the given owner that asks which kind of new third
 * party to create, and returns the chosen code as a string. Each choice button writes its code
 * into a local captured by its click handler and then closes the window. Cancel, or closing the
 * window by other means, leaves that local null. All visible text comes from LanguageService, with
 * Spanish fallback text.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Proveedores.Services
{
    public static class TipoTerceroDialogHelper
    {
        /// <summary>
        /// Returns "40" for the Proveedor button, "41" for the Acreedor button, and null for Cancel
        /// or any other way the window closes.
        /// </summary>
        public static async Task<string?> MostrarAsync(Window propietaria)
        {
            // Captured by the click lambdas below; it stays null unless one of the two choice
            // buttons runs.
            string? resultado = null;

            var dialogo = new Window
            {
                Title = LanguageService.T("Proveedores.TipoTercero.Titulo", "Nuevo tercero"),
                Width = 420,
                Height = 210,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = Brushes.White
            };

            var btnProveedor = new Button
            {
                Content = LanguageService.T("Proveedores.TipoTercero.Proveedor", "Proveedor"),
                Width = 110,
                Height = 34,
                Background = new SolidColorBrush(Color.Parse("#2563EB")),
                Foreground = Brushes.White
            };
            // The code is stored before Close so that it is already set when the awaited
            // ShowDialog finishes.
            btnProveedor.Click += (_, _) => { resultado = "40"; dialogo.Close(); };

            var btnAcreedor = new Button
            {
                Content = LanguageService.T("Proveedores.TipoTercero.Acreedor", "Acreedor"),
                Width = 110,
                Height = 34,
                Background = new SolidColorBrush(Color.Parse("#059669")),
                Foreground = Brushes.White
            };
            btnAcreedor.Click += (_, _) => { resultado = "41"; dialogo.Close(); };

            var btnCancelar = new Button
            {
                Content = LanguageService.T("Proveedores.TipoTercero.Cancelar", "Cancelar"),
                Width = 90,
                Height = 34
            };
            // Closes without touching resultado, so callers receive null for a cancellation.
            btnCancelar.Click += (_, _) => dialogo.Close();

            dialogo.Content = new Border
            {
                Padding = new Avalonia.Thickness(18),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = LanguageService.T("Proveedores.TipoTercero.Pregunta", "¿Qué deseas dar de alta?"),
                            FontSize = 15,
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children = { btnProveedor, btnAcreedor }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { btnCancelar }
                        }
                    }
                }
            };

            // Awaits until the dialog closes, so resultado is read only after the user's choice.
            await dialogo.ShowDialog(propietaria);
            return resultado;
        }
    }
}
