/*
 * Tests client special prices and CRM incidents through their repositories alone, without any
 * window. Each test makes a code from a prefix plus six random digits, saves a record under it and
 * reads it back with the matching query method. Only the tests that insert a client or a state
 * remove them afterwards.
 */
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>CLI-06 (precios especiales del cliente) y CLI-07 (incidencias del CRM), por sus repositorios.</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class PreciosYCrmPruebas
{
    /// <summary>
    /// Brings the database structure up to date before the first test in the process.
    /// </summary>
    public PreciosYCrmPruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    [Fact]
    public void El_precio_especial_guardado_sale_en_la_pestana_del_cliente()
    {
        // The code gets no Clientes row; the price is saved and found by the code alone.
        string cliente = "CP" + Random.Shared.Next(100000, 999999);
        var repositorio = new AccessClientePreciosRepository();

        repositorio.GuardarTarifa(new ClientePrecioEspecial
        {
            CodCliGru = cliente, CodArticulo = "ART-PRU", Precio = 12.5m, CodMoneda = "EUR", FechaUltModif = DateTime.Today
        });

        // With incluirGrupo set to false, only prices saved under this exact code are returned, so
        // there must be just the one saved here.
        var precio = Assert.Single(repositorio.ObtenerPreciosCliente(cliente, "", incluirGrupo: false));
        Assert.Equal("ART-PRU", precio.CodArticulo);
        Assert.Equal(12.5m, precio.Precio);
    }

    /// <summary>CLI-06: al buscar los precios de un artículo, cada tarifa trae el nombre de su cliente.</summary>
    [Fact]
    public void Los_precios_de_un_articulo_traen_el_nombre_del_cliente()
    {
        string cliente = "CN" + Random.Shared.Next(100000, 999999);
        var repositorio = new AccessClientePreciosRepository();
        // The client row must exist for the price to come back with the client's name.
        EmpresaDePrueba.Ejecutar("INSERT INTO \"Clientes\" (\"CodCliente\", \"Nombre\") VALUES ({0}, {1})", cliente, "Cliente " + cliente);
        try
        {
            repositorio.GuardarTarifa(new ClientePrecioEspecial
            {
                CodCliGru = cliente, CodArticulo = "ART-" + cliente, Precio = 3m, CodMoneda = "EUR", FechaUltModif = DateTime.Today
            });

            // The article code contains the client code, so only this test's price matches it.
            var precio = Assert.Single(repositorio.ObtenerPreciosPorArticulo("ART-" + cliente));
            Assert.Equal("Cliente " + cliente, precio.NombreCliGru);
        }
        finally { EmpresaDePrueba.Ejecutar("DELETE FROM \"Clientes\" WHERE \"CodCliente\" = {0}", cliente); }
    }

    [Fact]
    public void Una_tarifa_sin_articulo_no_se_guarda()
    {
        // Saving without an article throws before anything is written, so this test needs no
        // cleanup.
        var error = Assert.Throws<InvalidOperationException>(() =>
            new AccessClientePreciosRepository().GuardarTarifa(new ClientePrecioEspecial { CodCliGru = "CLIPRE0", Precio = 1m }));
        Assert.Equal("Selecciona un Artículo antes de guardar la tarifa.", error.Message);
    }

    [Fact]
    public void La_incidencia_del_cliente_se_guarda_y_sale_en_su_lista()
    {
        string cliente = "CC" + Random.Shared.Next(100000, 999999);
        var repositorio = new AccessCrmRepository();

        repositorio.Guardar(new CrmIncidencia
        {
            CodCliente = cliente, Tipo = "L", Crea = "Administrador", Realiza = "Administrador",
            Fecha = DateTime.Today, Hora = "10:30", Asunto = "Llamar para el pedido de enero"
        });

        // Assert.Single also proves the save created just one incident for the new code.
        var incidencia = Assert.Single(repositorio.ObtenerIncidenciasCliente(cliente));
        Assert.Equal("Llamar para el pedido de enero", incidencia.Asunto);
        // The date is compared as saved, with today's date and no time part.
        Assert.Equal(DateTime.Today, incidencia.Fecha);
    }

    /// <summary>CLI-07: una incidencia sin hora, como las de la demostración, se cambia en su sitio y se borra.</summary>
    [Fact]
    public void La_incidencia_sin_hora_se_cierra_en_su_sitio_y_se_borra()
    {
        string cliente = "CH" + Random.Shared.Next(100000, 999999);
        var repositorio = new AccessCrmRepository();
        repositorio.Guardar(new CrmIncidencia
        {
            CodCliente = cliente, Tipo = "L", Crea = "Administrador", Fecha = DateTime.Today, Asunto = "Sin hora", Estado = "A"
        });

        // The incident read back is saved again; Assert.Single below shows it was updated and not
        // added a second time.
        var incidencia = Assert.Single(repositorio.ObtenerIncidenciasCliente(cliente));
        incidencia.Estado = "C";
        incidencia.Duracion = "15";
        repositorio.Guardar(incidencia);
        Assert.Equal("C", Assert.Single(repositorio.ObtenerIncidenciasCliente(cliente)).Estado);

        repositorio.Eliminar(incidencia);
        Assert.Empty(repositorio.ObtenerIncidenciasCliente(cliente));
    }

    /// <summary>CLI-07: el estado de incidencia que se da de alta como cerrado («SI») en su lista queda guardado como cerrado.</summary>
    [Fact]
    public void El_estado_cerrado_de_las_incidencias_se_guarda_en_su_lista()
    {
        string codigo = "E" + Random.Shared.Next(100000, 999999);
        var repositorio = new AccessCrmRepository();
        try
        {
            // "SI" in Extra marks the state as closed.
            repositorio.GuardarEstado(new CrmLookupItem { Codigo = codigo, Descripcion = "Cerrado por las pruebas", Extra = "SI" });

            var estado = Assert.Single(repositorio.ObtenerEstados(), e => e.Codigo == codigo);
            // Extra comes back as "True" rather than "SI": the flag is read back as a boolean and
            // turned into text.
            Assert.Equal(("Cerrado por las pruebas", "True"), (estado.Descripcion, estado.Extra));
        }
        finally { repositorio.EliminarEstado(new CrmLookupItem { Codigo = codigo }); }
    }
}
