using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-11 sobre la empresa de demostración.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class InformacionEmpresaPruebas(EmpresaDemo demo)
{
    /// <summary>SEG-11: la información de la empresa dice cuál es y con qué motor va, y «Copiar todo» lo lleva al portapapeles.</summary>
    [AvaloniaFact]
    public async Task LaInformacionDiceLaEmpresaYSuMotorYSeCopia()
    {
        var ventana = new InformacionEmpresaWindow();
        ventana.Show();
        // Finds the one Grid that has a TextBlock with this label and returns the Text of that
        // grid's only TextBox; Single throws if no grid or several grids carry the label, or if
        // the grid does not hold exactly one TextBox.
        string Valor(string etiqueta) => ventana.GetLogicalDescendants().OfType<Grid>()
            .Where(f => f.Children.OfType<TextBlock>().Any(t => t.Text == etiqueta))
            .Select(f => f.Children.OfType<TextBox>().Single().Text).Single()!;

        Assert.Equal(demo.Empresa.NombreEmpresa, Valor("Nombre"));
        Assert.Equal("PostgreSQL", Valor("Motor de base de datos (de esta empresa)"));
        Assert.Equal(EmpresaDemo.BaseDatos, Valor("Base de datos"));

        ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Copiar todo"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs the work the click queued on the UI dispatcher, so the clipboard is written before
        // it is read.
        Dispatcher.UIThread.RunJobs();
        var copiado = await TopLevel.GetTopLevel(ventana)!.Clipboard!.TryGetTextAsync();
        Assert.StartsWith("INFORMACIÓN DE EMPRESA", copiado);
        Assert.Contains("Nombre: " + demo.Empresa.NombreEmpresa, copiado);
        Assert.DoesNotContain("NO SE HA PODIDO LEER EL ENTORNO", copiado);
        ventana.Close();
    }
}
