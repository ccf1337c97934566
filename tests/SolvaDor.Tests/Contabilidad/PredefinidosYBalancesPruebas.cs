using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.ViewModels;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

[Collection("EmpresaContabilidad")]
public sealed class PredefinidosYBalancesPruebas
{
    // CON-05: una plantilla con sus líneas se guarda y, si no cuadra, la ficha lo avisa.
    [Fact]
    public void UnaPlantillaQueNoCuadraSeAvisa()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessPredefinidosRepository();
        repo.GuardarPlantilla(new PlantillaPredefinida { CodPredef = "ALQ", Descripcion = "Alquiler" }, esNueva: true);
        repo.GuardarLinea(new LineaPredefinida { CodPredef = "ALQ", Num = "10", CodCuenta = "6210001", EsDebe = true, Cantidad = 500m }, esNueva: true);
        repo.GuardarLinea(new LineaPredefinida { CodPredef = "ALQ", Num = "20", CodCuenta = "5720001", EsDebe = false, Cantidad = 400m }, esNueva: true);

        var vm = new PredefinidosViewModel();
        vm.PlantillaSeleccionada = vm.Plantillas.Single(p => p.CodPredef == "ALQ");
        Assert.Equal(2, vm.Lineas.Count);
        Assert.Contains("100", vm.AvisoDescuadre);
    }

    // CON-06: se cargan los modelos del PGC 2007 y el balance se calcula y se guarda.
    [Fact]
    public void LosModelosDelPgcSeCarganYElBalanceSeCalcula()
    {
        EmpresaContabilidad.Activar();
        var vm = new BalancesOficialesViewModel();
        vm.CargarModelosPgcCommand.Execute(null);
        Assert.NotEmpty(vm.BalancesDisponibles);
        Assert.NotNull(vm.BalanceSeleccionado);
        vm.FechaDesdeCalculo = new DateTime(2025, 1, 1);
        vm.FechaHastaCalculo = new DateTime(2025, 12, 31);
        Assert.NotNull(vm.CalcularYGuardar());
        Assert.NotEmpty(vm.ResultadoCalculo);

        // Un periodo al revés da el aviso del programa.
        vm.FechaHastaCalculo = new DateTime(2024, 1, 1);
        Assert.Null(vm.CalcularYGuardar());
        Assert.Equal("La fecha final es anterior a la inicial.", vm.MensajeCalculo);
    }

    // CON-05: cambiar el código de la plantilla elegida la renombra, y sus líneas se van con ella.
    [Fact]
    public void CambiarElCodigoDeUnaPlantillaSeLlevaSusLineas()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessPredefinidosRepository();
        repo.GuardarPlantilla(new PlantillaPredefinida { CodPredef = "NOM", Descripcion = "Nóminas" }, esNueva: true);
        repo.GuardarLinea(new LineaPredefinida { CodPredef = "NOM", Num = "10", CodCuenta = "6400001", EsDebe = true, Cantidad = 900m }, esNueva: true);
        repo.GuardarLinea(new LineaPredefinida { CodPredef = "NOM", Num = "20", CodCuenta = "5720001", EsDebe = false, Cantidad = 900m }, esNueva: true);

        var vm = new PredefinidosViewModel();
        vm.PlantillaSeleccionada = vm.Plantillas.Single(p => p.CodPredef == "NOM");
        vm.CodPredefForm = "NOM2";
        vm.GuardarPlantillaCommand.Execute(null);

        Assert.DoesNotContain(vm.Plantillas, p => p.CodPredef == "NOM");
        Assert.Equal("NOM2", vm.PlantillaSeleccionada?.CodPredef);
        Assert.Equal(2, vm.Lineas.Count);
    }
}
