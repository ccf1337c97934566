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
}
