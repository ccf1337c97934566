// Espera a que entren en la compilación las clases de otras partes que usa (ver el bloque «Fuera» de la parte):
// hasta entonces no se compila.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.SoporteWhatsApp.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>WA-03: el simulador contesta con los datos de la empresa como contestaría el servicio.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class SimuladorWhatsAppPruebas : PruebaConEmpresaCrm
{
    public SimuladorWhatsAppPruebas(EmpresaDemo demo) : base(demo) { }

    internal static async Task<string> Escribir(Window ventana, string telefono, string mensaje)
    {
        var cajas = ventana.GetLogicalDescendants().OfType<TextBox>().ToList();
        cajas[0].Text = telefono;
        cajas[1].Text = mensaje;
        var antes = Textos(ventana).Count;
        ventana.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Enviar")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 100 && Textos(ventana).Count < antes + 2; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        return Textos(ventana).Last();
    }

    private static List<string> Textos(Window ventana) =>
        ventana.GetLogicalDescendants().OfType<ScrollViewer>().Single().GetLogicalDescendants().OfType<TextBlock>()
            .Select(t => t.Text ?? "").Where(t => t.Length > 0).ToList();

    [AvaloniaFact]
    public async Task ContestaElMenuAlContactoYNadaAUnDesconocido()
    {
        var ventana = new SimuladorWhatsAppWindow();
        ventana.Show();
        Assert.StartsWith("Hola, Ana.", await Escribir(ventana, "34600111222", "menú"));
        var desconocido = await Escribir(ventana, "34611000000", "menú");
        Assert.DoesNotContain("Hola, Ana", desconocido);
        ventana.Close();
    }
}
