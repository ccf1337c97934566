using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-03 y SEG-13: la entrada en la empresa queda en la vitácora y se encuentra con sus filtros.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class VitacoraPruebas(EmpresaDemo demo)
{
    [Fact]
    public void LaConexionALaEmpresaSeApuntaYSeEncuentraPorUsuarioYTexto()
    {
        var vitacora = new AccessVitacoraRepository();
        string marca = "prueba " + Guid.NewGuid().ToString("N")[..8];

        vitacora.RegistrarConexion(marca);

        var filas = vitacora.ObtenerFiltrado(new AccessVitacoraRepository.VitacoraFiltro
        {
            FechaDesde = DateTime.Today, Usuario = demo.Usuario.Usuario, TextoObservaciones = marca
        });
        Assert.Single(filas);
        Assert.Equal(demo.Usuario.Usuario, filas[0].Usuario);
    }
}
