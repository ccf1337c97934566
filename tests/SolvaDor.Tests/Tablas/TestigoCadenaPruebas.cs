using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>
/// VF-07: «Seguir con esta base de datos» fija el testigo en el último registro; si después la
/// cadena pierde ese registro (una copia restaurada), el testigo da la alarma.
/// </summary>
[Collection("EmpresaTablas")]
public class TestigoCadenaPruebas : PruebaEnEmpresaTablas
{

    [Fact]
    public void ElTestigoFijadoDetectaQueLaCadenaRetrocede()
    {
        const string nif = "B11223344";
        EmpresaTablas.Ejecutar("DELETE FROM \"RegistrosOficiales\" WHERE \"NifEmisor\" = 'B11223344'; INSERT INTO \"RegistrosOficiales\" " +
            "(\"Orden\", \"Entorno\", \"NifEmisor\", \"TipoRegistro\", \"NumSerieFactura\", \"FechaExpedicion\", \"Huella\", \"Estado\") VALUES " +
            "(1, 'Pruebas', 'B11223344', 'Alta', 'T1', '01-12-2026', 'AAAA', 'Aceptado'), (2, 'Pruebas', 'B11223344', 'Alta', 'T2', '02-12-2026', 'BBBB', 'Aceptado')");
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        CadenaVerifactuEnBaseDatos.SeguirConEstaBaseDeDatos(cn, nif, "Pruebas");
        Assert.Equal(EstadoTestigoCadena.Bien, CadenaVerifactuEnBaseDatos.ComprobarTestigo(cn, null, nif, "Pruebas", false)!.Estado);

        EmpresaTablas.Ejecutar("DELETE FROM \"RegistrosOficiales\" WHERE \"NifEmisor\" = 'B11223344' AND \"Orden\" = 2");
        var tras = CadenaVerifactuEnBaseDatos.ComprobarTestigo(cn, null, nif, "Pruebas", false)!;
        Assert.Equal(EstadoTestigoCadena.Retrocedida, tras.Estado);
        Assert.True(tras.EsAlarma);
    }
}
