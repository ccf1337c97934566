using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Modules.Proveedores.Views;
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

    /// <summary>
    /// PRO-03: cada albarán del proveedor sale con la base y el IVA de sus propias líneas; los números
    /// se repiten de un proveedor a otro.
    /// </summary>
    [Fact]
    public void Los_albaranes_salen_con_la_base_y_el_iva_de_sus_propias_lineas()
    {
        var albaranes = new AccessProveedorDocumentoRepository().ObtenerDocumentos("4000000003", ProveedorDocumentoFiltro.AlbaranesTodos, null, null, "");

        using var cn = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT SUM(COALESCE(\"BaseImponible\", 0)), SUM(COALESCE(\"CuotaIva\", 0) + COALESCE(\"CuotaRecargo\", 0)) FROM \"ComAlbaLin\" WHERE \"CodProveedor\" = '4000000003'";
        using var lineas = cmd.ExecuteReader();
        lineas.Read();
        Assert.NotEmpty(albaranes);
        Assert.Equal((lineas.GetDecimal(0), lineas.GetDecimal(1)), (albaranes.Sum(a => a.BaseImponible), albaranes.Sum(a => a.CuotaIva)));
    }

    /// <summary>
    /// PRO-03: las casillas «Desde»/«Hasta» de la pestaña de documentos de ProveedoresWindow enseñan las
    /// fechas del view model y, al cambiarlas, filtran la lista (sin el error de tipo de la fecha).
    /// </summary>
    [AvaloniaFact]
    public void Las_fechas_de_la_pestana_documentos_filtran_la_lista()
    {
        var vm = new ProveedoresViewModel { CodigoProveedor = "4000000003" };
        var ficha = new ProveedoresWindow { DataContext = vm };
        try
        {
            ficha.Show();
            vm.FiltroDocumentosProveedor = ProveedorDocumentoFiltro.FacturasTodas;
            var fila = ficha.GetLogicalDescendants().OfType<StackPanel>().Single(p => p.Children.OfType<TextBlock>().Any(t => t.Text == "Desde"));
            Assert.DoesNotContain(fila.Children, DataValidationErrors.GetHasErrors);
            var (desde, hasta) = ((DatePicker)fila.Children[1], (DatePicker)fila.Children[3]);
            Assert.Equal((vm.DocumentosFechaDesde, vm.DocumentosFechaHasta), (desde.SelectedDate, hasta.SelectedDate));

            desde.SelectedDate = hasta.SelectedDate = new DateTimeOffset(new DateTime(2000, 1, 1));
            Assert.Empty(vm.DocumentosProveedor);
            desde.SelectedDate = hasta.SelectedDate = null;
            Assert.NotEmpty(vm.DocumentosProveedor);
        }
        finally { ficha.Close(); }
    }

    /// <summary>
    /// PRO-03: la caja de filtro que hay sobre la columna «Número» de la pestaña de documentos de
    /// ProveedoresWindow estrecha la lista y el IVA de abajo pasa a ser el de lo que queda; «Filas
    /// grandes» agranda las filas.
    /// </summary>
    [AvaloniaFact]
    public void El_filtro_sobre_la_columna_numero_estrecha_la_lista_de_documentos()
    {
        var vm = new ProveedoresViewModel { CodigoProveedor = "4000000003" };
        var ficha = new ProveedoresWindow { DataContext = vm };
        try
        {
            ficha.Show();
            vm.FiltroTodoHistoricoDocumentosCommand.Execute(null);
            vm.FiltroDocumentosProveedor = ProveedorDocumentoFiltro.FacturasTodas;
            var todas = vm.DocumentosProveedor.ToList();
            var grid = ficha.FindControl<DataGrid>("DocumentosProveedorGrid")!;
            var filtros = ((DockPanel)grid.Parent!).Children.OfType<Grid>().Single();
            int columna = grid.Columns.IndexOf(grid.Columns.Single(c => c.Header as string == "Número"));

            string numero = todas[0].Numero;
            filtros.Children.OfType<TextBox>().Single(c => Grid.GetColumn(c) == columna).Text = numero;

            Assert.InRange(vm.DocumentosProveedor.Count, 1, todas.Count - 1);
            Assert.All(vm.DocumentosProveedor, d => Assert.Contains(numero, d.Numero));
            Assert.Contains(ficha.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == $"IVA: {vm.DocumentosProveedor.Sum(d => d.CuotaIva):N2}");

            ficha.GetLogicalDescendants().OfType<ToggleButton>().Single(b => b.Content as string == "Filas grandes").Command!.Execute(null);
            Assert.Equal(32, grid.RowHeight);
        }
        finally { ficha.Close(); }
    }
}
