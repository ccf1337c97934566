using System.Text;
using SolvaDor.Modules.Bancos.Services;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>
/// BAN-02: lectura de un extracto CSV que no viene en UTF-8 (Windows-1252, lo habitual en los
/// bancos españoles), con columnas Debe/Haber separadas.
/// </summary>
public class ExtractoPruebas
{
    [Fact]
    public void Lee_un_extracto_en_windows_1252_con_debe_y_haber()
    {
        string ruta = Path.Combine(Path.GetTempPath(), "extracto_" + Guid.NewGuid().ToString("N") + ".csv");
        // Latin-1 coincide con Windows-1252 en estas letras; el servicio ha de leerlo como 1252.
        File.WriteAllBytes(ruta, Encoding.Latin1.GetBytes(
            "Fecha;Concepto;Debe;Haber;Saldo\r\n" +
            "03/04/2026;Recibo Peña Álvarez;;1.210,00;5.210,00\r\n" +
            "05/04/2026;Cuota préstamo;350,50;;4.859,50\r\n"));
        try
        {
            var extracto = ExtractoImportService.LeerArchivo(ruta);
            var mapeo = ExtractoImportService.AutoDetectarColumnas(extracto.Cabeceras);
            var movimientos = ExtractoImportService.ConvertirFilas(extracto, mapeo, "1");

            Assert.Equal(2, movimientos.Count);
            Assert.Equal("Recibo Peña Álvarez", movimientos[0].Concepto);
            Assert.Equal(new DateTime(2026, 4, 3), movimientos[0].FechaMov);
            Assert.Equal(1210.00m, movimientos[0].Importe);
            Assert.Equal(-350.50m, movimientos[1].Importe);
            Assert.Equal(4859.50m, movimientos[1].Saldo);
        }
        finally
        {
            File.Delete(ruta);
        }
    }

    /// <summary>La columna «Fecha valor», delante del importe como en los extractos españoles, no se toma por el importe.</summary>
    [Fact]
    public void La_fecha_valor_delante_del_importe_no_se_toma_por_el_importe()
    {
        var extracto = new ExtractoImportService.ExtractoLeido
        {
            Cabeceras = ["Fecha", "Fecha valor", "Concepto", "Importe", "Saldo"],
            Filas = [["03/04/2026", "04/04/2026", "Transferencia recibida", "1.210,00", "5.210,00"]],
        };

        var movimientos = ExtractoImportService.ConvertirFilas(extracto, ExtractoImportService.AutoDetectarColumnas(extracto.Cabeceras), "1");

        Assert.Equal(1210.00m, Assert.Single(movimientos).Importe);
    }
}
