// Usa DbEstructuraUpdateService (para tener la tabla DocumentosAdjuntos en la empresa de demostración), que
// aún se queda fuera de la compilación: se quita el #if cuando entre (como en DocumentosPruebas.cs).
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Documentos;

/// <summary>DOC-03: adjuntar un fichero a un documento, verlo en su lista y quitarlo.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class AdjuntosPruebas
{
    private readonly AccessDocumentoAdjuntoRepository _repo = new();

    public AdjuntosPruebas(EmpresaDemo demo)
    {
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(demo.Empresa,
            estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "EstructuraInicial.dbq")));
    }

    [Fact]
    public void UnFicheroAdjuntoSeGuardaEnLaCarpetaDelTerceroYSeQuita()
    {
        string origen = Path.Combine(Path.GetTempPath(), "adjunto_documentos_" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(origen, "albarán firmado");
        try
        {
            var adjunto = _repo.AgregarAdjunto("AlbaranCliente", "0", 90001, "CDOC1", origen);

            Assert.Contains(_repo.ObtenerAdjuntos("AlbaranCliente", "0", 90001), a => a.CodAdjunto == adjunto.CodAdjunto);
            Assert.True(File.Exists(_repo.ObtenerRutaAbsoluta(adjunto)));

            _repo.EliminarAdjunto(adjunto);
            Assert.DoesNotContain(_repo.ObtenerAdjuntos("AlbaranCliente", "0", 90001), a => a.CodAdjunto == adjunto.CodAdjunto);
        }
        finally
        {
            File.Delete(origen);
        }
    }

    [Fact]
    public void UnFicheroQueNoExisteNoSeAdjunta()
    {
        var error = Assert.Throws<FileNotFoundException>(() =>
            _repo.AgregarAdjunto("AlbaranCliente", "0", 90001, "CDOC1", "/no/existe/nada.pdf"));
        Assert.Equal("No se encuentra el fichero a adjuntar.", error.Message);
    }
}
