using System;
using System.Diagnostics;
using System.IO;

namespace SolvaDor.Shared.Services;

// Servicio que crea una carpeta si no existe y la abre en el explorador de archivos
// del sistema operativo. Se usa para la gestion de archivos del catalogo de
// Articulos, pero esta extraido aqui para que cualquier otro catalogo pueda
// reutilizarlo.
public static class ExploradorArchivosService
{
    // Crea 'ruta' (incluidas las carpetas intermedias que falten) si no existe y
    // la abre en el explorador. Devuelve null si todo fue bien; en caso de error
    // devuelve un mensaje listo para mostrar al usuario (no lanza excepcion).
    public static string? CrearYAbrirCarpeta(string? ruta)
    {
        // Also covers null, so Directory and Process never receive an empty path.
        if (string.IsNullOrWhiteSpace(ruta))
            return "No se ha podido determinar la ruta de la carpeta.";

        try
        {
            if (!Directory.Exists(ruta))
                Directory.CreateDirectory(ruta);

            if (OperatingSystem.IsWindows())
            {
                // On Windows the path is wrapped in quotes so spaces in it do not split the
                // argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = '"' + ruta + '"',
                    UseShellExecute = true
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                // ArgumentList passes the path as a single argument with no quoting needed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { ruta },
                    UseShellExecute = false
                });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "xdg-open",
                    ArgumentList = { ruta },
                    UseShellExecute = false
                });
            }
            else
            {
                // Plataformas sin equivalente conocido: dejamos que el SO elija la
                // aplicacion predeterminada, mejor que no hacer nada.
                Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
            }

            // Success means only that the process was started; whether the file browser actually
            // shows the folder is not checked.
            return null;
        }
        catch (Exception ex)
        {
            // Any failure (creating the folder or launching the process) becomes a message;
            // nothing is thrown.
            return "No se ha podido abrir la carpeta: " + ex.Message;
        }
    }
}
