using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolvaDor.Shared.Licencias;

/// <summary>
/// La huella de esta máquina.
/// El id del equipo: el del sistema (MachineGuid en Windows, machine-id en Linux, IOPlatformUUID en macOS). Si no se
/// puede leer ninguno, se crea uno propio y se guarda en la carpeta de datos de aplicación del usuario.
/// La huella en sí: SHA-256 de «dornemex360|» más el id en minúsculas.
/// </summary>
public static class HuellaEquipo
{
    /// <summary>La huella de esta máquina, como el servidor la espera.</summary>
    public static string Calcular() => DesdeIdentificador(IdentificadorMaquina());

    /// <summary>La huella a partir de un identificador dado (las pruebas).</summary>
    public static string DesdeIdentificador(string identificador) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("dornemex360|" + identificador.Trim().ToLowerInvariant())))
            .ToLowerInvariant();

    /// <summary>El nombre del equipo, el que la licencia apunta y el servidor enseña.</summary>
    public static string NombreEquipo() => Environment.MachineName;

    /// <summary>Sobre qué sistema, tal como lo piden el servidor y la tabla de equipos.</summary>
    public static string SistemaOperativo() =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsLinux() ? "linux"
        : "otro";

    private static string IdentificadorMaquina()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view is forced so that a 32-bit process reads the same MachineGuid as
                // a 64-bit one and gets the same fingerprint.
                using var clave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (clave?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                {
                    return guid;
                }
            }
            else if (OperatingSystem.IsLinux())
            {
                // The systemd path is tried first and the D-Bus copy second. The first non-empty
                // value found is used.
                foreach (var ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(ruta))
                    {
                        // The file ends with a newline, and Trim keeps it out of the id.
                        var id = File.ReadAllText(ruta).Trim();
                        if (id.Length > 0)
                        {
                            return id;
                        }
                    }
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var inicio = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                using var proc = Process.Start(inicio)!;
                // Output is read fully before waiting so the child process cannot block on a full
                // pipe. The wait is capped at 5 seconds.
                var salida = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(5000);
                // The id is taken from the first quoted IOPlatformUUID value in ioreg's output. If
                // there is no match, the own id is used.
                var m = Regex.Match(salida, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                if (m.Success)
                {
                    return m.Groups[1].Value;
                }
            }
        }
        catch (Exception)
        {
            // Sea como sea que falle la lectura, se cae a un id propio más abajo; la huella solo necesita ser estable.
        }

        return IdentificadorPropio();
    }

    private static string IdentificadorPropio()
    {
        // This folder is per user, so different users of the same machine get different fallback
        // ids and therefore different fingerprints.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolvaDor");
        var archivo = Path.Combine(dir, "equipo.id");
        if (File.Exists(archivo))
        {
            var id = File.ReadAllText(archivo).Trim();
            if (id.Length > 0)
            {
                return id;
            }
        }
        // The id is created and saved only when no non-empty one exists. Later calls reuse it,
        // which keeps the fingerprint stable.
        Directory.CreateDirectory(dir);
        var nuevo = Guid.NewGuid().ToString();
        File.WriteAllText(archivo, nuevo);
        return nuevo;
    }
}
