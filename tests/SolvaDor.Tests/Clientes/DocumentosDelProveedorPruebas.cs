using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>
/// PRO-03, la lista de la pestaña de documentos del proveedor: sus facturas, partidas en
/// contabilizadas y sin contabilizar (AccessProveedorDocumentoRepository).
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class DocumentosDelProveedorPruebas
{
    public DocumentosDelProveedorPruebas(EmpresaDemo empresa) { _ = empresa; }

    [Fact]
    public void Las_facturas_del_proveedor_son_las_contabilizadas_mas_las_que_no()
    {
        IProveedorDocumentoRepository repositorio = new AccessProveedorDocumentoRepository();

        var todas = repositorio.ObtenerDocumentos("4000000003", ProveedorDocumentoFiltro.FacturasTodas, null, null, "");
        var contabilizadas = repositorio.ObtenerDocumentos("4000000003", ProveedorDocumentoFiltro.FacturasContabilizadas, null, null, "");
        var sinContabilizar = repositorio.ObtenerDocumentos("4000000003", ProveedorDocumentoFiltro.FacturasSinContabilizar, null, null, "");

        Assert.NotEmpty(todas);
        Assert.All(todas, d => Assert.Equal("4000000003", d.CodProveedor.Trim()));
        Assert.Equal(todas.Count, contabilizadas.Count + sinContabilizar.Count);
    }
}
