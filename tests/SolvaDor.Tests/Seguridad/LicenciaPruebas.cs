using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SolvaDor.Modules.Licencias.Services;
using SolvaDor.Modules.Licencias.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-14: la ventana de la licencia y el candado que impide facturar en la edición gratuita.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class LicenciaPruebas
{
    [AvaloniaFact]
    public void LaEdicionGratuitaLoDiceYNoDejaFacturar()
    {
        var ventana = new LicenciaWindow();
        ventana.Show();

        Assert.Contains(ventana.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Edición gratuita");
        Assert.NotNull(LicenciaDelPrograma.PorQueNoSePuedeFacturar(empresaEnModoOficial: true, empresaEnEntornoPruebas: true));
    }
}
