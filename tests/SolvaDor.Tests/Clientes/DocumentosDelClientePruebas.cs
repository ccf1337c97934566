using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>
/// CLI-05, la lista de la pestaña Documentos: los albaranes de un cliente de la empresa de
/// demostración, y los que quedan sin facturar (AccessClienteDocumentoRepository).
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class DocumentosDelClientePruebas
{
    public DocumentosDelClientePruebas(EmpresaDemo empresa) { _ = empresa; }

    [Fact]
    public void Los_albaranes_sin_facturar_son_los_del_cliente_que_no_tienen_factura()
    {
        var repositorio = new AccessClienteDocumentoRepository();

        var todos = repositorio.ObtenerDocumentos("4300000001", ClienteDocumentoFiltro.AlbaranesTodos, null, null, "");
        var sinFacturar = repositorio.ObtenerDocumentos("4300000001", ClienteDocumentoFiltro.AlbaranesSinFacturar, null, null, "");

        Assert.NotEmpty(todos);
        Assert.All(todos, d => Assert.Equal("4300000001", d.CodCliente.Trim()));
        Assert.All(sinFacturar, d => Assert.False(d.Facturado));
        Assert.Equal(todos.Count(d => !d.Facturado), sinFacturar.Count);
    }
}
