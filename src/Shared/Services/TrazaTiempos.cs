using System.Diagnostics;

namespace SolvaDor.Shared.Services;

/// <summary>
/// Traza de tiempos y notas de diagnóstico: «[categoría] texto», con la hora, a la salida de
/// depuración. <see cref="Medir"/> anota lo que ha tardado el bloque al cerrarse.
/// </summary>
public static class TrazaTiempos
{
    public static IDisposable Medir(string categoria, string que) => new Medicion(categoria, que);

    public static void Nota(string categoria, string texto)
        => Debug.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{categoria}] {texto}");

    private sealed class Medicion(string categoria, string que) : IDisposable
    {
        private readonly Stopwatch _reloj = Stopwatch.StartNew();

        public void Dispose() => Nota(categoria, $"{que}: {_reloj.ElapsedMilliseconds} ms");
    }
}
