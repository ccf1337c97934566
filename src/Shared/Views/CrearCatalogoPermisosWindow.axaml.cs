/*
 * Builds a window entirely in code that explains the missing catalog database and offers to run
 * the supplied creation function. The Create button runs that function on a background task and
 * shows either its returned message in green or the exception message in red. After a success, the
 * same button becomes "Seguir" and closes the window, and Creado records that the creation
 * succeeded.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Views;

/// <summary>
/// Se abre cuando el servidor no tiene el catálogo de usuarios y empresas: propone crearlo
/// ejecutando la función recibida y muestra el resultado.
/// </summary>
public sealed class CrearCatalogoPermisosWindow : Window
{
    /// <summary>
    /// Becomes true only when crear returns without throwing, and stays false if the window is left
    /// through Salir or closed before a success.
    /// </summary>
    public bool Creado { get; private set; }

    /// <summary>
    /// crear runs on a thread-pool thread, so it must not touch Avalonia controls, and the string
    /// it returns is shown as the success message.
    /// </summary>
    public CrearCatalogoPermisosWindow(string servidor, string baseDatos, Func<string> crear)
    {
        Title = LanguageService.T("Catalogo.Crear.Titulo", "Primer arranque con PostgreSQL");
        Width = 640;
        Height = 380;
        MinWidth = 480;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var cabecera = new TextBlock
        {
            Text = LanguageService.T("Catalogo.Crear.Cabecera", "Falta el catálogo de usuarios y empresas"),
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#1D4ED8")),
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        // Any translated text must keep both placeholders: servidor fills {0} and baseDatos fills
        // {1}.
        var explicacion = new TextBlock
        {
            Text = string.Format(
                LanguageService.T("Catalogo.Crear.Texto",
                    "El servidor PostgreSQL {0} no tiene todavía la base de datos «{1}», que es donde el programa guarda los usuarios, sus permisos y la lista de empresas. Es lo normal la primera vez.\n\nSi la creas, empezarás con el usuario «Administrador» sin contraseña (pónsela en cuanto entres) y ninguna empresa: la primera la creas tú desde Utilidades > Administración de base de datos."),
                servidor, baseDatos),
            TextWrapping = TextWrapping.Wrap
        };
        var resultado = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var crearBoton = new Button { Content = LanguageService.T("Catalogo.Crear.Boton", "Crear el catálogo"), Background = new SolidColorBrush(Color.Parse("#1D4ED8")), Foreground = Brushes.White, Height = 34 };
        var salirBoton = new Button { Content = LanguageService.T("Catalogo.Crear.Salir", "Salir"), Height = 34 };
        salirBoton.Click += (_, _) => Close();
        crearBoton.Click += async (_, _) =>
        {
            // After a success the button reads "Seguir", so a second click closes the window
            // instead of running crear again.
            if (Creado) { Close(); return; }
            // Both buttons are disabled while crear runs, which prevents starting it twice or
            // pressing Salir mid-creation.
            crearBoton.IsEnabled = false;
            salirBoton.IsEnabled = false;
            resultado.Foreground = Brushes.DimGray;
            resultado.Text = LanguageService.T("Catalogo.Crear.Creando", "Creando…");
            try
            {
                // The await resumes on the UI thread, which is why the following lines can update
                // the controls directly.
                string msg = await System.Threading.Tasks.Task.Run(crear);
                Creado = true;
                resultado.Foreground = new SolidColorBrush(Color.Parse("#15803D"));
                resultado.Text = msg;
                crearBoton.Content = LanguageService.T("Catalogo.Crear.Seguir", "Seguir");
            }
            catch (Exception ex)
            {
                resultado.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
                resultado.Text = $"{LanguageService.T("Catalogo.Crear.Error", "No se ha podido crear:")} {ex.Message}";
            }
            finally
            {
                crearBoton.IsEnabled = true;
                // After a success only Seguir stays usable; after a failure both buttons come back
                // so the user can retry or quit.
                salirBoton.IsEnabled = !Creado;
            }
        };
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        botones.Children.Add(salirBoton);
        botones.Children.Add(crearBoton);
        var cuerpo = new StackPanel();
        cuerpo.Children.Add(cabecera);
        cuerpo.Children.Add(explicacion);
        cuerpo.Children.Add(resultado);
        cuerpo.Children.Add(botones);
        // The ScrollViewer lets the long explanation scroll when the window is shrunk to its
        // 480x300 minimum.
        Content = new ScrollViewer { Content = new Border { Padding = new Avalonia.Thickness(20), Child = cuerpo } };
    }
}
