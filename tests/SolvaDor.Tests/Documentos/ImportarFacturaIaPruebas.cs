/*
 * Each test instance starts the Python script stubs/azure_di_stub.py on a free loopback port and
 * sends AzureDocumentIntelligenceService's requests to it; Dispose kills it. xUnit builds a new
 * instance for every test, so each test gets its own process and port. The constructor finds the
 * stubs folder by walking up from the output folder, then waits for the port to accept
 * connections.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SolvaDor.Modules.Documentos.Services;
using Xunit;

namespace SolvaDor.Tests.Documentos;

/// <summary>
/// COM-08: la factura de proveedor leída con IA. Azure Document Intelligence no se puede tener aquí:
/// se habla con el stand-in de stubs/azure_di_stub.py (analizar y consultar, en loopback).
/// </summary>
public sealed class ImportarFacturaIaPruebas : IDisposable
{
    private readonly Process _stub;
    private readonly string _endpoint;

    public ImportarFacturaIaPruebas()
    {
        int puerto;
        // Port 0 lets the system choose a free port; the listener is stopped so the script can
        // bind it.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        string raiz = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz)!;
        _stub = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(raiz, "stubs", "azure_di_stub.py")}\" --puerto {puerto}") { UseShellExecute = false })!;
        _endpoint = $"http://127.0.0.1:{puerto}";
        // Up to 50 connection attempts 100 ms apart, about 5 s; if none succeeds the constructor
        // still returns and the test fails at its first call.
        for (int i = 0; i < 50; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", puerto); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // A failed kill, such as on an already ended process, is ignored so Dispose still releases
        // the handle.
        try { _stub.Kill(); } catch { }
        _stub.Dispose();
    }

    [Fact]
    public async Task LaFacturaAnalizadaLlegaConSuProveedorYSusImportes()
    {
        // The bytes only start like a PDF; the answer checked below comes from the script.
        var datos = await new AzureDocumentIntelligenceService()
            .AnalizarFacturaAsync("%PDF-1.4 prueba"u8.ToArray(), ".pdf", _endpoint, "clave-de-prueba");

        Assert.Equal("B12345674", datos.NifEmisor);
        Assert.Equal("FP-2026-0042", datos.NumeroFacturaProveedor);
        Assert.Equal(121m, datos.Total);
        Assert.Single(datos.Lineas);
    }

    [Fact]
    public async Task SinClaveDiceDondeSeConfigura()
    {
        // A key of only a space counts as missing, and the message must name the option where it
        // is set.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new AzureDocumentIntelligenceService()
            .AnalizarFacturaAsync("%PDF"u8.ToArray(), ".pdf", _endpoint, " "));
        Assert.Contains("Importar Facturas (IA)", error.Message);
    }
}
