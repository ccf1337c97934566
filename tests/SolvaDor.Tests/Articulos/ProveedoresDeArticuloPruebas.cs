/*
 * Checks how an article is linked to its suppliers in the demo company. The link is written and
 * read through static calls on AccessArticuloProveedoresRepository. The tests run in the
 * EmpresaDemo collection and take their codes from data already in the database. The first test
 * links the lowest article code to the lowest supplier code. It reads the link back by list and by
 * cost, then expects a non-numeric cost to throw. The second test takes an article that appears on
 * purchase delivery lines and expects its purchase list to name a supplier on every row.
 */
using System.Data.Common;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>ART-03: los proveedores de un artículo (los botones de la pestaña Proveedores de la ficha).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class ProveedoresDeArticuloPruebas
{
    public ProveedoresDeArticuloPruebas(EmpresaDemo _) { }

    [Fact]
    public void Anade_un_proveedor_al_articulo_y_rechaza_un_coste_que_no_es_numero()
    {
        var (codArticulo, codProveedor) = ArticuloYProveedor();
        // A new GUID-based reference on every run means the reference check can only pass if this
        // save reached the stored row.
        string referencia = "REF" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

        AccessArticuloProveedoresRepository.Guardar(new ArticuloProveedor
        {
            CodArticulo = codArticulo, CodProveedor = codProveedor, Referencia = referencia, Descripcion = "Prueba", PrecioCoste = "12"
        });

        // Single fails if the article lists this supplier twice.
        var fila = AccessArticuloProveedoresRepository.LosDelArticulo(codArticulo, null, null, null)
            .Single(p => p.CodProveedor == codProveedor);
        Assert.Equal(referencia, fila.Referencia);
        // The cost was saved as the text "12" and comes back as the decimal 12.
        Assert.Equal(12m, AccessArticuloProveedoresRepository.CosteDe(codArticulo, codProveedor));

        // Same article and supplier, but the cost "doce" cannot be parsed, so the save throws.
        var error = Assert.Throws<InvalidOperationException>(() => AccessArticuloProveedoresRepository.Guardar(new ArticuloProveedor
        {
            CodArticulo = codArticulo, CodProveedor = codProveedor, PrecioCoste = "doce"
        }));
        Assert.Contains("no es un número", error.Message);
    }

    [Fact]
    public void Lista_las_compras_de_un_articulo_comprado()
    {
        string codArticulo;
        using (DbConnection cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // ExecuteScalar returns the first row of the ordered column, so this is the lowest
            // non-null article code in ComAlbaLin.
            cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("CodArticulo")} FROM {DbEngineHelper.Comillas("ComAlbaLin")} WHERE {DbEngineHelper.Comillas("CodArticulo")} IS NOT NULL ORDER BY 1";
            codArticulo = Convert.ToString(cmd.ExecuteScalar())!.Trim();
        }

        var compras = AccessArticuloProveedoresRepository.ComprasDelArticulo(codArticulo);

        Assert.NotEmpty(compras);
        Assert.All(compras, c => Assert.False(string.IsNullOrWhiteSpace(c.CodProveedor)));
    }

    /// <summary>
    /// Both codes are read over one connection, which closes when the helper returns. ORDER BY 1
    /// makes each value the lowest code in its table.
    /// </summary>
    private static (string Articulo, string Proveedor) ArticuloYProveedor()
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string Primero(string campo, string tabla)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {DbEngineHelper.Comillas(campo)} FROM {DbEngineHelper.Comillas(tabla)} ORDER BY 1";
            return Convert.ToString(cmd.ExecuteScalar())!.Trim();
        }
        return (Primero("CodArticulo", "Articulos"), Primero("CodProveedor", "Proveedores"));
    }
}
