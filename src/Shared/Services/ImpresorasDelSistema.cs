using System.Diagnostics;

namespace SolvaDor.Shared.Services;

/// <summary>
/// Las impresoras del sistema: en Windows las de Get-Printer, en los demás las de CUPS
/// (<c>lpstat -e</c>). La lista se lee una vez en segundo plano y se recuerda hasta <see cref="Olvidar"/>.
/// </summary>
public static class ImpresorasDelSistema
{
    private static Task<IReadOnlyList<string>>? _lectura;

    /// <summary>La última lista leída; vacía si todavía no se ha leído.</summary>
    public static IReadOnlyList<string> UltimaConocida { get; private set; } = Array.Empty<string>();

    /// <summary>Empieza a leerlas sin esperar, para que el diálogo de imprimir salga al momento.</summary>
    public static void Precalentar() => _ = ObtenerAsync();

    public static Task<IReadOnlyList<string>> ObtenerAsync() => _lectura ??= Task.Run(Leer);

    /// <summary>La próxima vez se vuelven a leer (por ejemplo, tras instalar una impresora).</summary>
    public static void Olvidar() => _lectura = null;

    private static IReadOnlyList<string> Leer()
    {
        var lista = OperatingSystem.IsWindows()
            ? Ejecutar("powershell", "-NoProfile -Command \"Get-Printer | Select-Object -ExpandProperty Name\"")
            : Ejecutar("lpstat", "-e");
        UltimaConocida = lista;
        return lista;
    }

    private static List<string> Ejecutar(string programa, string argumentos)
    {
        try
        {
            using var proceso = Process.Start(new ProcessStartInfo(programa, argumentos)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proceso is null) return new List<string>();
            var salida = proceso.StandardOutput.ReadToEnd();
            proceso.WaitForExit(10000);
            return salida.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Sin el programa de impresoras (p. ej. sin CUPS) no hay impresoras que ofrecer.
            return new List<string>();
        }
    }
}
