/*
 * Headless checks of two dialogs and of loading a license: the declaration window's text must cite
 * the decree, the limitations window accepts only once its checkbox is ticked, and arbitrary text
 * offered as a license is refused with a reason and without the right to invoice.
 */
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
        // Single() also fails the test if the window holds more than one text box.
        var texto = ventana.GetLogicalDescendants().OfType<TextBox>().Single().Text;
        Assert.Contains("Real Decreto 1007/2023", texto);
    }

    [AvaloniaFact]
    public void LasLimitacionesSoloSeAceptanMarcandoLaCasilla()
    {
        var ventana = new LimitacionesWindow(true);
        ventana.Show();
        var aceptar = ventana.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Entendido, entrar");
        // Until the box is ticked, the accept button is disabled.
        Assert.False(aceptar.IsEnabled);

        ventana.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        aceptar.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        Assert.True(ventana.Aceptada);
    }

    [Fact]
    public async Task UnTextoQueNoEsUnaLicenciaSeRechazaConSuMotivo()
    {
        var servicio = new LicenciaService(new AlmacenLicenciaEnPermisos(), new ClienteLicencias(new HttpClient()),
            new DateOnly(2026, 10, 29), "1.1.000");

        // The result is deconstructed into the accepted flag, the reason and the resulting state,
        // and all three are checked.
        var (aceptada, porQue, estado) = await servicio.CargarLicenciaAsync("esto no es una licencia");

        Assert.False(aceptada);
        Assert.False(string.IsNullOrWhiteSpace(porQue));
        Assert.False(estado.PuedeFacturar);
    }
}
