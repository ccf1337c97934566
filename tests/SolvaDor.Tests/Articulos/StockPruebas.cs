using System.Data.Common;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Articulos.ViewModels;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>
/// ART-02 / ART-04: el stock de un artículo de la empresa de demostración, por almacén, con
/// AccessStockRepository (el de la pestaña de stocks de la ficha y el de StocksWindow).
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class StockPruebas
{
    public StockPruebas(EmpresaDemo _) { }

    [Fact]
    public void Traspasa_stock_entre_almacenes_y_deja_los_dos_movimientos()
    {
        var repositorio = new AccessStockRepository();
        HashSet<string> sinStock;
        using (DbConnection cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            sinStock = AccessStockRepository.LosQueNoLlevanStock(cn, null);
        }
        var origen = repositorio.ObtenerTodos()
            .First(s => Decimal(s.StockActual) >= 2 && !sinStock.Contains(s.CodArticulo.Trim()));
        string destino = OtroAlmacen(origen.CodAlmacen);
        decimal antesOrigen = Decimal(origen.StockActual);
        decimal antesDestino = StockEn(repositorio, origen.CodArticulo, destino);
        int movimientosAntes = repositorio.ObtenerMovimientos(origen.CodArticulo).Count;

        repositorio.Traspasar(origen.CodArticulo, origen.CodAlmacen, destino, 1m, "");

        Assert.Equal(antesOrigen - 1m, StockEn(repositorio, origen.CodArticulo, origen.CodAlmacen));
        Assert.Equal(antesDestino + 1m, StockEn(repositorio, origen.CodArticulo, destino));
        Assert.Equal(movimientosAntes + 2, repositorio.ObtenerMovimientos(origen.CodArticulo).Count);

        // Más de lo que hay en el origen: el mensaje del programa, y nada se mueve.
        var error = Assert.Throws<InvalidOperationException>(() =>
            repositorio.Traspasar(origen.CodArticulo, destino, origen.CodAlmacen, antesDestino + 1000m, ""));
        Assert.Contains("No hay suficiente stock", error.Message);
        Assert.Equal(antesDestino + 1m, StockEn(repositorio, origen.CodArticulo, destino));
    }

    [Fact]
    public async Task La_tabla_de_stocks_avisa_bajo_minimos_y_pide_el_articulo()
    {
        var vm = new StocksViewModel();
        await vm.InitializeAsync();
        var fila = vm.Rows.First(r => Decimal(r.StockActual) > 0);
        string minimoAntes = fila.StockMinimo;
        vm.SelectedStock = fila;
        vm.Edit();
        vm.StockMinimo = (Decimal(fila.StockActual) + 10m).ToString(System.Globalization.CultureInfo.InvariantCulture);
        await vm.AcceptAsync();
        try
        {
            Assert.Equal(fila.CodArticulo, vm.SelectedStock!.CodArticulo);
            // Cambiar el mínimo no toca el stock actual que se guardó con él.
            Assert.Equal(Decimal(fila.StockActual), StockEn(new AccessStockRepository(), fila.CodArticulo, fila.CodAlmacen));
            Assert.True(vm.BajoMinimos);
            Assert.False(string.IsNullOrWhiteSpace(vm.BajoMinimosText));
        }
        finally
        {
            vm.Edit();
            vm.StockMinimo = minimoAntes;
            await vm.AcceptAsync();
        }

        // Un stock nuevo sin artículo: el aviso del programa, sin guardar nada.
        string? aviso = null;
        vm.UserMessageRequested += m => aviso = m;
        int filas = vm.Rows.Count;
        vm.New();
        await vm.AcceptAsync();
        Assert.False(string.IsNullOrWhiteSpace(aviso));
        Assert.True(vm.IsEditing);
        Assert.Equal(filas, vm.Rows.Count);
    }

    /// <summary>ART-04: al cancelar la modificación de un stock, la ficha vuelve a enseñar lo guardado.</summary>
    [Fact]
    public async Task Cancelar_la_modificacion_devuelve_los_valores_guardados()
    {
        var vm = new StocksViewModel();
        await vm.InitializeAsync();
        var fila = vm.Rows.First();
        vm.SelectedStock = fila;
        vm.Edit();
        vm.StockMinimo = (Decimal(fila.StockMinimo) + 10m).ToString(System.Globalization.CultureInfo.InvariantCulture);
        vm.Cancel();

        Assert.False(vm.IsEditing);
        Assert.Equal(fila.StockMinimo, vm.StockMinimo);
    }

    /// <summary>ART-02: la regularización deja el recuento en el almacén y el seguimiento de stock suma ese mismo stock.</summary>
    [Fact]
    public void Regulariza_el_stock_y_el_seguimiento_suma_lo_mismo()
    {
        var repositorio = new AccessStockRepository();
        var fila = repositorio.ObtenerTodos().First(s => Decimal(s.StockActual) > 0);
        decimal otros = repositorio.ObtenerPorArticulo(fila.CodArticulo)
            .Where(s => s.CodAlmacen != fila.CodAlmacen).Sum(s => Decimal(s.StockActual));
        decimal recuento = Decimal(fila.StockActual) + 1.5m;

        repositorio.Regularizar(fila.CodArticulo, fila.CodAlmacen, null, recuento);

        Assert.Equal(recuento, StockEn(repositorio, fila.CodArticulo, fila.CodAlmacen));
        Assert.Contains(repositorio.ObtenerMovimientos(fila.CodArticulo), m => m.TipoDocumento == "Regularización" && m.Cantidad == 1.5m);
        // Lo que enseña SeguimientoStockWindow: el total de todos los almacenes.
        Assert.Equal(recuento + otros, repositorio.ObtenerTotalesCombinados(fila.CodArticulo).StockActual);
    }

    private static decimal StockEn(AccessStockRepository repositorio, string codArticulo, string codAlmacen) =>
        repositorio.ObtenerPorArticulo(codArticulo)
            .Where(s => s.CodAlmacen.Trim().Equals(codAlmacen.Trim(), StringComparison.OrdinalIgnoreCase))
            .Sum(s => Decimal(s.StockActual));

    private static decimal Decimal(string texto) =>
        decimal.TryParse(texto.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>Un almacén que no sea el de origen: el primero de la tabla o, si solo hay uno, uno nuevo.</summary>
    private static string OtroAlmacen(string origen)
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("CodAlmacen")} FROM {DbEngineHelper.Comillas("Almacenes")}";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string cod = Convert.ToString(rd.GetValue(0))!.Trim();
                if (!cod.Equals(origen.Trim(), StringComparison.OrdinalIgnoreCase)) return cod;
            }
        }
        using var alta = cn.CreateCommand();
        alta.CommandText = $"INSERT INTO {DbEngineHelper.Comillas("Almacenes")} ({DbEngineHelper.Comillas("CodAlmacen")}, {DbEngineHelper.Comillas("Descripcion")}) VALUES ('PR2', 'Almacén de pruebas')";
        alta.ExecuteNonQuery();
        return "PR2";
    }
}
