/*
 * Starts a local server program from the stubs folder with `dotnet run` on a free loopback port,
 * waits until it reports that it is ready, and kills it, with any processes it started, on
 * Dispose. The URL handed to the program is the same one exposed through Url, so callers build
 * their requests from it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SolvaDor.Tests.Crm;

/// <summary>
/// Arranca uno de los sustitutos de stubs/ (un servidor en local escrito como programa de un solo
/// fichero) en un puerto libre y lo para al acabar.
/// </summary>
public sealed class Sustituto : IDisposable
{
    private readonly Process _proceso;

    public int Puerto { get; }
    public string Url => $"http://127.0.0.1:{Puerto}/";

    public Sustituto(string fichero, params string[] masArgumentos)
    {
        // Port 0 lets the operating system pick a free loopback port; the listener is stopped
        // straight away so the child process can bind that port itself.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        Puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();

        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add("run");
        info.ArgumentList.Add(Path.Combine(CarpetaStubs(), fichero));
        // "--" ends the options of dotnet run, so the URL and then masArgumentos, in order, reach
        // the program as its own arguments.
        info.ArgumentList.Add("--");
        info.ArgumentList.Add(Url);
        foreach (var a in masArgumentos) info.ArgumentList.Add(a);
        _proceso = Process.Start(info)!;
        // Readiness is a first line on standard output starting with "listo"; a closed stream
        // (null line), other text or three minutes of silence count as a failed start.
        var listo = _proceso.StandardOutput.ReadLineAsync();
        if (!listo.Wait(TimeSpan.FromMinutes(3)) || listo.Result is not { } linea || !linea.StartsWith("listo"))
        {
            // The child is killed before throwing, so a failed start leaves no process running.
            Dispose();
            throw new InvalidOperationException("El sustituto " + fichero + " no ha arrancado: " + _proceso.StandardError.ReadToEnd());
        }
    }

    private static string CarpetaStubs()
    {
        // Walks up from the test output folder to the first ancestor holding a stubs folder;
        // reaching the root without one throws.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("No se encuentra la carpeta stubs/ del repositorio.");
    }

    public void Dispose()
    {
        // Killing the whole tree also stops the program that dotnet run launched;
        // InvalidOperationException, raised if the process ends between the check and the kill, is
        // ignored.
        try { if (!_proceso.HasExited) _proceso.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _proceso.Dispose();
    }
}
