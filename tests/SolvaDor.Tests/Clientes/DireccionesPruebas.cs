/*
 * Tests for a client's addresses that mostly go through DireccionesClienteViewModel commands and
 * then check the result with AccessDireccionClienteRepository. Each test subscribes to
 * RequestMessage and keeps the last message. A null message means the save went through without a
 * warning. The last test opens DireccionesClienteWindow and checks that the chosen address reaches
 * the callback passed to it.
 */
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>CLI-02: las direcciones de un cliente, por su view model.</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class DireccionesPruebas
{
    /// <summary>
    /// EstructuraAlDia makes sure the tables these tests write to exist before the first test runs.
    /// </summary>
    public DireccionesPruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    [AvaloniaFact]
    public void Una_direccion_nueva_del_cliente_se_guarda_y_se_vuelve_a_encontrar()
    {
        string cliente = "CD" + Random.Shared.Next(100000, 999999);
        var vm = new DireccionesClienteViewModel(cliente, "Cliente de pruebas", null, false);
        string? aviso = null;
        // Only the last message is kept; a later one overwrites an earlier one.
        vm.RequestMessage += (_, m) => aviso = m;

        vm.NuevoRegistroCommand.Execute(null);
        // Nuevo proposes a code, which the test replaces with "2".
        vm.CodDireccion = "2";
        vm.RazonSocial = "Almacén de la calle Mayor";
        vm.Direccion = "Calle Mayor 1";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.Null(aviso);
        // The repository read confirms the row is in the database, and Single confirms only one
        // was written.
        var guardada = Assert.Single(new AccessDireccionClienteRepository().ObtenerPorCliente(cliente));
        Assert.Equal("2", guardada.CodDireccion);
        Assert.Equal("Calle Mayor 1", guardada.Direccion);
    }

    [AvaloniaFact]
    public void El_codigo_cambiado_al_modificar_una_direccion_se_guarda()
    {
        string cliente = "CF" + Random.Shared.Next(100000, 999999);
        var repositorio = new AccessDireccionClienteRepository();
        repositorio.InsertarDireccion(new DireccionCliente
        {
            CodCliente = cliente, CodDireccion = "1", Destinatario = "Tienda del centro", Direccion = "Calle Mayor 1"
        });
        // Address "1" was just inserted, so it is the record ModificarRegistro will edit.
        var vm = new DireccionesClienteViewModel(cliente, "Cliente de pruebas", "1", false);
        string? aviso = null;
        vm.RequestMessage += (_, m) => aviso = m;

        vm.ModificarRegistroCommand.Execute(null);
        vm.CodDireccion = "5";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.Null(aviso);
        var guardada = Assert.Single(repositorio.ObtenerPorCliente(cliente));
        // Single shows the code was changed in place: no row with the old code "1" is left beside
        // the new "5".
        Assert.Equal(("5", "Calle Mayor 1"), (guardada.CodDireccion, guardada.Direccion));
    }

    [AvaloniaFact]
    public void Una_direccion_de_Francia_no_toma_el_pais_ni_la_provincia_de_un_codigo_postal_espanol()
    {
        // 08001 solo está en la tabla como código postal de España (Barcelona).
        var direccion = new AccessDireccionClienteRepository().CompletarDatosPostales(new DireccionCliente
        {
            CodPais = "FR", CodPostal = "08001", Poblacion = "Charleville-Mézières"
        });

        // The postal code only matches Spain in the lookup, so with country FR the province stays
        // "" and the country and town are kept as given.
        Assert.Equal(("FR", "", "Charleville-Mézières"), (direccion.CodPais, direccion.CodProvincia, direccion.Poblacion));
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
        // After a failed save the view model stays in edit mode, so the user can fill in the code.
        Assert.True(vm.IsEnEdicion);
        Assert.Empty(new AccessDireccionClienteRepository().ObtenerPorCliente(cliente));
    }

    [AvaloniaFact]
    public void La_direccion_elegida_en_la_ventana_vuelve_a_la_ficha_que_la_pidio()
    {
        string cliente = "CE" + Random.Shared.Next(100000, 999999);
        new AccessDireccionClienteRepository().InsertarDireccion(new DireccionCliente
        {
            CodCliente = cliente, CodDireccion = "1", Destinatario = "Tienda del centro", Direccion = "Calle Mayor 1"
        });
        DireccionCliente? elegida = null;

        // The lambda receives the address the window hands back, and the test stores it in
        // elegida.
        var ventana = new DireccionesClienteWindow(cliente, "Cliente de pruebas", "1", true, d => elegida = d, "Cliente");
        ventana.Show();
        // This stands in for the user choosing the address that is on screen. It should call the
        // callback with address "1".
        ventana.ElegirLoQueSeEstaViendo();

        Assert.NotNull(elegida);
        Assert.Equal("1", elegida.CodDireccion);
        Assert.Equal("Calle Mayor 1", elegida.Direccion);
    }
}
