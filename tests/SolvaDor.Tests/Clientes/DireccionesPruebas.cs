using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>CLI-02: las direcciones de un cliente, por su view model.</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class DireccionesPruebas
{
    public DireccionesPruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    [AvaloniaFact]
    public void Una_direccion_nueva_del_cliente_se_guarda_y_se_vuelve_a_encontrar()
    {
        string cliente = "CD" + Random.Shared.Next(100000, 999999);
        var vm = new DireccionesClienteViewModel(cliente, "Cliente de pruebas", null, false);
        string? aviso = null;
        vm.RequestMessage += (_, m) => aviso = m;

        vm.NuevoRegistroCommand.Execute(null);
        vm.CodDireccion = "2";
        vm.RazonSocial = "Almacén de la calle Mayor";
        vm.Direccion = "Calle Mayor 1";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.Null(aviso);
        var guardada = Assert.Single(new AccessDireccionClienteRepository().ObtenerPorCliente(cliente));
        Assert.Equal("2", guardada.CodDireccion);
        Assert.Equal("Calle Mayor 1", guardada.Direccion);
    }

    [AvaloniaFact]
    public void Una_direccion_sin_codigo_no_se_guarda_y_lo_dice()
    {
        string cliente = "CD" + Random.Shared.Next(100000, 999999);
        var vm = new DireccionesClienteViewModel(cliente, "Cliente de pruebas", null, false);
        string? aviso = null;
        vm.RequestMessage += (_, m) => aviso = m;

        vm.NuevoRegistroCommand.Execute(null);
        vm.CodDireccion = "";          // se borra el código que propone
        vm.Direccion = "Calle sin código";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.Equal("No se puede guardar la dirección: el código de dirección está vacío.", aviso);
        Assert.True(vm.IsEnEdicion);
        Assert.Empty(new AccessDireccionClienteRepository().ObtenerPorCliente(cliente));
    }
}
