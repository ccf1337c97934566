/*
 * Asks whether an opportunity's amount should be replaced by a budget's total. It shows both
 * amounts formatted to two decimals in the current culture, a note, and two buttons. Each button
 * closes the window with true or false as its result.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Localization;

namespace SolvaDor.Modules.Crm.Views;

public class PreguntaDelImporteWindow : Window
{
    public PreguntaDelImporteWindow(decimal importeDeLaOportunidad, decimal importeDelPresupuesto)
    {
        Title = T("Crm.Presu.Importe.Titulo", "El importe no coincide");
        Width = 520;
        // The width stays fixed while the height follows the content, up to the MaxHeight of 360.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 360;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        FontSize = 12;

        var panel = new StackPanel { Margin = new Thickness(18) };

        panel.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture,
                T("Crm.Presu.Importe.Pregunta", "La oportunidad dice {0} y el presupuesto suma {1}. ¿Pongo en la oportunidad el importe del presupuesto?"),
                importeDeLaOportunidad.ToString("N2", CultureInfo.CurrentCulture),
                importeDelPresupuesto.ToString("N2", CultureInfo.CurrentCulture)),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        });

        panel.Children.Add(new TextBlock
        {
            Text = T("Crm.Presu.Importe.Nota", "El presupuesto queda colgado de la oportunidad digas lo que digas: esto es solo el importe estimado."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#4B5563")),
            Margin = new Thickness(0, 10, 0, 0)
        });

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };

        // IsDefault lets Enter trigger this button, which closes the window with true.
        var si = new Button { Content = T("Crm.Presu.Importe.Si", "Sí, ponlo"), Height = 30, Padding = new Thickness(12, 0, 12, 0), IsDefault = true };
        si.Click += (_, _) => Close(true);

        // IsCancel lets Escape trigger this button, which closes the window with false.
        var no = new Button { Content = T("Crm.Presu.Importe.No", "No, déjalo como está"), Height = 30, Padding = new Thickness(12, 0, 12, 0), IsCancel = true };
        no.Click += (_, _) => Close(false);

        botones.Children.Add(si);
        botones.Children.Add(no);

        panel.Children.Add(botones);
        Content = panel;
    }

    /// <summary>
    /// Every visible string goes through here with its key and a Spanish default text.
    /// </summary>
    private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
}
