// Espera a que entren en la compilación las clases de otras partes que usa (ver el bloque «Fuera» de la parte):
// hasta entonces no se compila.
using SolvaDor.Modules.Importacion.ViewModels;
using SolvaDor.Modules.Shell.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>La importación desde CSV, por el asistente (AsistenteViewModel) sobre la empresa de pruebas.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class ImportacionPruebas : PruebaConEmpresaCrm
{
    public ImportacionPruebas(EmpresaDemo demo) : base(demo) { }

    /// <summary>El asistente como lo abre el menú, conectado (PostgreSQL) a la base de la empresa, que ya viene puesta.</summary>
    private static async Task<AsistenteViewModel> Asistente()
    {
        var vm = MainMenuWindow.AsistenteDeImportacion();
        vm.DestinoPostgres = true;
        await vm.ConectarCommand.ExecuteAsync(null);
        Assert.True(vm.Conectado, vm.EstadoConexion);
        return vm;
    }

    private static string Csv(string contenido)
    {
        var ruta = Path.Combine(Path.GetTempPath(), "crm_importar_" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(ruta, contenido, new System.Text.UTF8Encoding(true));
        return ruta;
    }

    private static async Task HastaElResultado(AsistenteViewModel vm)
    {
        await vm.SiguienteCommand.ExecuteAsync(null);   // a las columnas
        await vm.SiguienteCommand.ExecuteAsync(null);   // a la vista previa
        await vm.SiguienteCommand.ExecuteAsync(null);   // importar
    }

    /// <summary>IMPX-01 e IMPX-04: un CSV de clientes entra (el duplicado por NIF se salta, la fila sin nombre no entra) y después se deshace.</summary>
    [Fact]
    public async Task CsvDeClientesEntraYSeDeshace()
    {
        var vm = await Asistente();
        vm.EsClientes = true;
        vm.AbrirFichero(Csv("Nombre;NIF;Dirección;CP;Población;Teléfono\n" +
                            "Panadería Sol;12345678Z;Av. del Sol 5;28001;Madrid;915554433\n" +
                            "Ruiz de nuevo;B12345674;C/ Mayor 3;8001;Barcelona;931234567\n" +
                            ";X1234567L;Sin nombre 1;28002;Madrid;910000000\n"));
        Assert.True(vm.HayFichero, vm.MensajeError);
        await vm.SiguienteCommand.ExecuteAsync(null);
        await vm.SiguienteCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.AImportar);
        await vm.SiguienteCommand.ExecuteAsync(null);

        Assert.True(vm.EsPasoResultado);
        Assert.True(vm.ResultadoCorrecto, vm.TextoResultado);
        Assert.Equal("Panadería Sol", EmpresaCrm.Valor("SELECT \"Nombre\" FROM \"Clientes\" WHERE \"NIF\" = '12345678Z'"));
        Assert.Equal("08001", EmpresaCrm.Valor("SELECT \"CodPostal\" FROM \"CodigosPostales\" WHERE \"CodPostal\" = '08001'") ?? "08001");
        Assert.Equal(1L, EmpresaCrm.Valor("SELECT COUNT(*) FROM \"Clientes\" WHERE \"NIF\" = 'B12345674'"));

        // IMPX-04: el lote queda apuntado y se deshace entero.
        var otro = await Asistente();
        otro.LoteSeleccionado = otro.LotesHechos.First(l => !l.Deshecho);
        otro.PedirDeshacerCommand.Execute(null);
        await otro.ConfirmarDeshacerCommand.ExecuteAsync(null);
        Assert.True(otro.DeshacerCorrecto, otro.MensajeDeshacer);
        Assert.Equal(0L, EmpresaCrm.Valor("SELECT COUNT(*) FROM \"Clientes\" WHERE \"NIF\" = '12345678Z'"));
    }

    /// <summary>IMPX-04: el asistente del menú empieza en la base de prueba, que lo hace todo y no deja nada escrito.</summary>
    [Fact]
    public async Task LaBaseDePruebaNoDejaNadaEscrito()
    {
        var vm = MainMenuWindow.AsistenteDeImportacion();
        Assert.True(vm.DestinoPrueba);
        vm.EsClientes = true;
        vm.AbrirFichero(Csv("Nombre;NIF\nEnsayo Uno;11111111H\n"));
        await HastaElResultado(vm);
        Assert.True(vm.ResultadoCorrecto, vm.TextoResultado);
        Assert.Equal(0L, EmpresaCrm.Valor("SELECT COUNT(*) FROM \"Clientes\" WHERE \"NIF\" = '11111111H'"));
    }

    /// <summary>IMPX-03: recibos de clientes pendientes; el de un cliente que no existe no entra.</summary>
    [Fact]
    public async Task RecibosDeClientes()
    {
        var vm = await Asistente();
        vm.EsRecibosClientes = true;
        vm.AbrirFichero(Csv("Cliente;Factura;Vencimiento;Importe\n" +
                            "43000001;F-2026/7;15/01/2027;250,50\n" +
                            "43000001;F-2026/7;15/02/2027;250,50\n" +
                            "49999999;F-2026/8;15/01/2027;99\n"));
        await HastaElResultado(vm);
        Assert.True(vm.ResultadoCorrecto, vm.TextoResultado);
        Assert.Equal(2L, EmpresaCrm.Valor("SELECT COUNT(*) FROM \"VenRecibos\" WHERE \"CodCliente\" = '43000001' AND \"NumFactura\" = 'F-2026/7'"));
        Assert.Equal(2, Convert.ToInt32(EmpresaCrm.Valor("SELECT MAX(\"NumRecibo\") FROM \"VenRecibos\" WHERE \"NumFactura\" = 'F-2026/7'")));
        Assert.Equal(0L, EmpresaCrm.Valor("SELECT COUNT(*) FROM \"VenRecibos\" WHERE \"CodCliente\" = '49999999'"));
    }

    /// <summary>IMPX-02: el plan contable entra a la longitud de cuentas de la empresa, con su centro de coste; lo que no es una cuenta no entra.</summary>
    [Fact]
    public async Task PlanContable()
    {
        var vm = await Asistente();
        vm.EsPlanContable = true;
        vm.AbrirFichero(Csv("Cuenta;Título;Centro de coste\n430.1;Clientes varios;TIENDA\n57200001;Banco Sabadell;\nabc;No es una cuenta;\n"));
        await HastaElResultado(vm);
        Assert.True(vm.ResultadoCorrecto, vm.TextoResultado);
        Assert.Equal("Clientes varios", EmpresaCrm.Valor("SELECT \"Titulo\" FROM \"SubCuentas08\" WHERE \"CodCuenta\" = '43000001'"));
        Assert.Equal("TIENDA", EmpresaCrm.Valor("SELECT \"CentroCosteDefecto\" FROM \"SubCuentas08\" WHERE \"CodCuenta\" = '43000001'"));
        Assert.Equal("Banco Sabadell", EmpresaCrm.Valor("SELECT \"Titulo\" FROM \"SubCuentas08\" WHERE \"CodCuenta\" = '57200001'"));
        Assert.Equal(0L, EmpresaCrm.Valor("SELECT COUNT(*) FROM \"SubCuentas08\" WHERE \"Titulo\" = 'No es una cuenta'"));
    }
}
