using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using SolvaDor.Modules.Seguridad.Services;

namespace SolvaDor;

internal sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // DorneMex --exportar-catalogo-permisos <permisos.accdb> <salida.json>
        // Para mantener el catálogo donante y los ficheros de datos/catalogo_permisos.sql.
        if (args.Length == 3 && args[0] == "--exportar-catalogo-permisos")
        {
            try
            {
                Console.WriteLine(CatalogoPermisosPostgresService.ExportarSemilla(args[1], args[2]));
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("No se ha podido exportar: " + ex.Message);
                Environment.Exit(1);
            }
        }

        // DorneMex --whatsapp-servicio <empresa>
        if (args.Length == 2 && args[0] == "--whatsapp-servicio")
        {
            App.EmpresaDelServicioWhatsApp = args[1];
            // Sin ventana principal porque asignarla después de arrancar no surte efecto. El modo se fija antes;
            // al cerrar la base (TryShutdown) la aplicación termina sola, que es lo que quiere un servicio.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
            return;
        }

        // Any other argument pattern starts normally, and the arguments go on to Avalonia.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
