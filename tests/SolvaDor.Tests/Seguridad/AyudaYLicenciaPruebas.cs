using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SolvaDor.Modules.Licencias.Repositories;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Shared.Licencias;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-02 (la lista, en consulta), SEG-12 y SEG-14.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class AyudaYLicenciaPruebas
{
    [AvaloniaFact]
    public void LaDeclaracionResponsableCitaElRealDecreto()
    {
        var ventana = new DeclaracionResponsableWindow();
        ventana.Show();
        var texto = ventana.GetLogicalDescendants().OfType<TextBox>().Single().Text;
        Assert.Contains("Real Decreto 1007/2023", texto);
    }

    [AvaloniaFact]
    public void LaListaDeLimitacionesDesdeAyudaNoSeAcepta()
    {
        var ventana = new LimitacionesWindow(false);
        ventana.Show();
        Assert.False(ventana.Aceptada);
        Assert.Contains(ventana.GetLogicalDescendants().OfType<TextBox>(), t => t.Text?.Length > 0);
    }

    [Fact]
    public async Task UnTextoQueNoEsUnaLicenciaSeRechazaConSuMotivo()
    {
        var servicio = new LicenciaService(new AlmacenLicenciaEnPermisos(), new ClienteLicencias(new HttpClient()),
            new DateOnly(2026, 10, 29), "1.1.000");

        var (aceptada, porQue, estado) = await servicio.CargarLicenciaAsync("esto no es una licencia");

        Assert.False(aceptada);
        Assert.False(string.IsNullOrWhiteSpace(porQue));
        Assert.False(estado.PuedeFacturar);
    }
}
