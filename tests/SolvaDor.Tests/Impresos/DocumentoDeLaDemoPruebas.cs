using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.ViewModels;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Parser;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>IMP-02 e IMP-04 con los documentos de la empresa de demostración, leídos de su base por el impreso de su tipo.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class DocumentoDeLaDemoPruebas
{
    // La primera factura de la demostración: un albarán con sus líneas.
    private const string Cliente = "4300000011";

    public DocumentoDeLaDemoPruebas(EmpresaDemo demo) { _ = demo; }

    /// <summary>IMP-02: la factura enlaza sus albaranes (su número de factura es texto en VenAlba) y el visor no avisa de datos sin leer.</summary>
    [AvaloniaFact]
    public async Task La_factura_sale_con_sus_albaranes()
    {
        var visor = await DocumentoImpresionLegacyService.PrepararVisorAsync(new Window(), "Factura Cliente", "1", "0", Cliente);

        Assert.NotNull(visor);
        Assert.Equal(string.Empty, visor!.AvisoDeDatos);
    }

    /// <summary>IMP-02: la factura de la demostración sale con su QR tributario (VenFacturas.UrlQrVerifactu) y el «VERI*FACTU» que lo acompaña.</summary>
    [AvaloniaFact]
    public async Task La_factura_sale_con_su_QR()
    {
        var visor = await DocumentoImpresionLegacyService.PrepararVisorAsync(new Window(), "Factura Cliente", "1", "0", Cliente);
        string pdf = "";

        visor!.ImprimirDirecta((ruta, impresora) => { pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(ruta)); return new(true, impresora, ""); });

        Assert.Contains("(VERI*FACTU) Tj", pdf);
    }

    /// <summary>IMP-04: el asunto automático del correo lleva la empresa, el tipo y el número, no el nombre de una etiqueta.</summary>
    [AvaloniaFact]
    public async Task El_asunto_del_correo_no_lleva_etiquetas()
    {
        var pdf = await DocumentoImpresionLegacyService.GenerarPdfSinVentanaAsync("Factura Cliente", "1", "0", Cliente);

        Assert.Null(pdf.Problema);
        Assert.EndsWith("Factura Cliente 1", pdf.Asunto);
        Assert.DoesNotContain("Etq", pdf.Asunto);
    }

    /// <summary>IMP-02: la factura de proveedor sale con las líneas de sus albaranes, que apuntan a su número interno (NOrden).</summary>
    [AvaloniaFact]
    public void La_factura_de_proveedor_sale_con_las_lineas_de_sus_albaranes()
    {
        var (factura, proveedor, descripcion) = ("", "", "");
        using (var cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT f.\"NumFactura\", f.\"CodProveedor\", l.\"Descripcion\" FROM \"ComFacturas\" f " +
                "JOIN \"ComAlba\" a ON a.\"CodProveedor\" = f.\"CodProveedor\" AND a.\"NumFactura\" = f.\"NOrden\" " +
                "JOIN \"ComAlbaLin\" l ON l.\"CodProveedor\" = a.\"CodProveedor\" AND l.\"NumAlbaran\" = a.\"NumAlbaran\" AND l.\"Seccion\" = a.\"Seccion\" " +
                "ORDER BY f.\"NOrden\" LIMIT 1";
            using var fila = cmd.ExecuteReader();
            Assert.True(fila.Read());
            (factura, proveedor, descripcion) = (fila.GetString(0), fila.GetString(1), fila.GetString(2));
        }
        var definicion = new LegacyImpresoParser().ParseFile(Path.Combine(AppContext.BaseDirectory, "Listados", "FacProModerno.txt"));
        var parametros = new Dictionary<string, object?> { ["NumFactura"] = factura, [AccessImpresoDataProvider.ClaveTerceroDelDocumento] = proveedor };

        var textos = new LegacyImpresoExecutionService(new AccessImpresoDataProvider()).ExecutePages(definicion, parametros)
            .SelectMany(p => p.Commands).Select(c => c.Text).ToList();

        Assert.Contains(factura, textos);
        Assert.Contains(descripcion, textos);
    }

    /// <summary>DOC-09 desde Efectos: «Emitir» imprime el recibo marcado y solo ese (el impreso lo busca por sección, factura y número de recibo).</summary>
    [AvaloniaFact]
    public async Task Emitir_un_recibo_imprime_ese_recibo()
    {
        var efectos = new EfectosViewModel(true) { FechaDesde = new DateTime(2000, 1, 1), FechaHasta = DateTime.Today.AddYears(5), EstadoImpresionTodos = true };
        efectos.BuscarCommand.Execute(null);
        // Un recibo cuyo vencimiento no repite ningún otro: en el papel se reconoce por él.
        var recibo = efectos.Recibos.GroupBy(r => r.FechaVencimiento).First(g => g.Count() == 1).Single();
        recibo.Seleccionado = true;
        ReciboDocumento? pedido = null;
        efectos.SolicitarImprimir += (_, r) => pedido = r;

        efectos.EmitirCommand.Execute(null);
        // Lo que hace EfectosWindow con la petición, con el modelo de la ventana como dueño del visor.
        var visor = await DocumentoImpresionLegacyService.PrepararVisorAsync(new Window { DataContext = efectos }, "Recibo Cliente",
            pedido!.NumFactura, pedido.Seccion, pedido.CodTercero);
        string pdf = "";
        visor!.ImprimirDirecta((ruta, impresora) => { pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(ruta)); return new(true, impresora, ""); });

        Assert.Contains($"({recibo.CodTercero}) Tj", pdf);
        Assert.Contains($"({recibo.FechaVencimiento:dd/MM/yyyy}) Tj", pdf);
    }
}
