// Espera a que entren en la compilación las clases de otras partes que usa (ver el bloque «Fuera» de la parte):
// hasta entonces no se compila.
using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>ASI-02: las preguntas de datos en castellano se contestan con la base de la empresa.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class InterpretePruebas : PruebaConEmpresaCrm
{
    public InterpretePruebas(EmpresaDemo demo) : base(demo) { }

    [Fact]
    public void StockYPrecioDeUnArticuloPorSuNombre()
    {
        var asistente = new InterpretePreguntasService();
        Assert.Equal("Del artículo \"Martillo\" (código MAR) hay 7 unidades en total.", asistente.Interpretar("¿cuánto stock hay de martillo?").Mensaje);
        Assert.Equal("El artículo \"Martillo\" (código MAR) tiene un PVP de 12,50 €.", asistente.Interpretar("precio del martillo").Mensaje);
        Assert.StartsWith("No he entendido la pregunta.", asistente.Interpretar("qué es la vida").Mensaje);
    }

    /// <summary>ASI-02: el precio vendido a un cliente sale con la fecha de su albarán, aunque otro cliente tenga un albarán con el mismo número.</summary>
    [Fact]
    public void PrecioVendidoAUnClienteConLaFechaDeSuAlbaran()
    {
        EmpresaCrm.Ejecutar("DELETE FROM \"VenAlba\" WHERE \"CodCliente\" = '43000099'; " +
            "INSERT INTO \"VenAlba\" VALUES ('43000099', 1, '2025-01-15', '1', 50.00, '7', '2025-01-20')");
        try
        {
            var respuesta = new InterpretePreguntasService().Interpretar("a que precio se le vendio martillo a ferreteria ruiz").Mensaje;

            // El día y el mes, en el orden del idioma del programa.
            Assert.Matches("^Se vendió el artículo \"Martillo\" al cliente \"Ferretería Ruiz\" el (10/03|03/10)/2026 ", respuesta);
        }
        finally
        {
            EmpresaCrm.Ejecutar("DELETE FROM \"VenAlba\" WHERE \"CodCliente\" = '43000099'");
        }
    }
}
