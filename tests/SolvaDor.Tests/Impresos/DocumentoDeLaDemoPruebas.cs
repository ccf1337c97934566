using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Documentos.Services;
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

    /// <summary>IMP-04: el asunto automático del correo lleva la empresa, el tipo y el número, no el nombre de una etiqueta.</summary>
    [AvaloniaFact]
    public async Task El_asunto_del_correo_no_lleva_etiquetas()
    {
        var pdf = await DocumentoImpresionLegacyService.GenerarPdfSinVentanaAsync("Factura Cliente", "1", "0", Cliente);

        Assert.Null(pdf.Problema);
        Assert.EndsWith("Factura Cliente 1", pdf.Asunto);
        Assert.DoesNotContain("Etq", pdf.Asunto);
    }
}
