using System.IO.Compression;
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>BD-01 y BD-03: "Copiar ahora" de la empresa abierta con los ajustes de copias_seguridad.json.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class CopiasPruebas(EmpresaDemo demo)
{
    [Fact]
    public void CopiarAhoraSinCarpetaDeDestinoLoDiceYConCarpetaDejaElZip()
    {
        var config = ConfiguracionCopiasService.Leer();
        config.CarpetaDestino = "";
        ConfiguracionCopiasService.Guardar(config);
        var contenido = new ContenidoCopia { Adjuntos = false, Listados = false, Remesas = false, ImagenesArticulos = false, CatalogoYConfiguracion = false };

        Assert.Contains("carpeta de destino", CopiasAutomaticasService.Copiar(contenido, "prueba").Mensaje);

        config.CarpetaDestino = Directory.CreateTempSubdirectory("seguridad_copias_demo").FullName;
        ConfiguracionCopiasService.Guardar(config);
        var copia = CopiasAutomaticasService.Copiar(contenido, "prueba");
        Assert.True(copia.Correcto, copia.Mensaje);
        Assert.Equal(demo.Empresa.Codigo, new CopiaSeguridadService().LeerManifiesto(copia.RutaZip)!.CodigoEmpresa);
    }

    /// <summary>BD-03: la copia al cerrar, en el hilo de la interfaz como la hace App al salir, termina, deja el volcado en el ZIP y suelta el turno.</summary>
    [AvaloniaFact]
    public void LaCopiaAlCerrarTerminaConElVolcado()
    {
        var config = ConfiguracionCopiasService.Leer();
        config.CopiarAlCerrar = true;
        config.CarpetaDestino = Directory.CreateTempSubdirectory("seguridad_copias_cierre").FullName;
        ConfiguracionCopiasService.Guardar(config);

        // Si se queda esperando al hilo de la interfaz (el suyo), al minuto se le despierta y la copia falla en vez de colgar.
        var hilo = Thread.CurrentThread;
        using (new Timer(_ => hilo.Interrupt(), null, TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan))
            CopiasAutomaticasService.CopiarAlCerrarSiProcede();

        using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(config.CarpetaDestino, "*.zip")));
        Assert.True(zip.Entries.Single(e => e.Name == demo.Empresa.BaseDatosPostgres + ".dump").Length > 0);
        Assert.False(File.Exists(Path.Combine(config.CarpetaDestino, CopiaSeguridadService.FicheroTurno)));
    }
}
