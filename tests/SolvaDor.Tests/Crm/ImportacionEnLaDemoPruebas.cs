using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Importacion.Views;
using SolvaDor.Modules.Shell.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>
/// La importación como la abre el menú, en su base de prueba (un ensayo sobre la empresa abierta que lo
/// escribe todo y lo deshace), sobre la empresa de demostración con la estructura de EstructuraInicial.dbq.
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class ImportacionEnLaDemoPruebas
{
    public ImportacionEnLaDemoPruebas(EmpresaDemo demo) { _ = demo; }

    private static async Task<string> Importar(Action<SolvaDor.Modules.Importacion.ViewModels.AsistenteViewModel> tipo, string fichero, string csv)
    {
        var ruta = Path.Combine(Directory.CreateTempSubdirectory("demo_importar_").FullName, fichero);
        File.WriteAllText(ruta, csv, new System.Text.UTF8Encoding(true));
        var vm = MainMenuWindow.AsistenteDeImportacion();
        Assert.True(vm.DestinoPrueba);
        tipo(vm);
        vm.AbrirFichero(ruta);
        await vm.SiguienteCommand.ExecuteAsync(null);   // a las columnas
        await vm.SiguienteCommand.ExecuteAsync(null);   // a la vista previa
        Assert.Equal(1, vm.AImportar);
        await vm.SiguienteCommand.ExecuteAsync(null);   // importar
        Assert.True(vm.ResultadoCorrecto, vm.TextoResultado);
        return vm.TextoResultado;
    }

    /// <summary>IMPX-02: las líneas del Excel con el mismo número de asiento entran juntas como un asiento con sus apuntes.</summary>
    [Fact]
    public async Task UnAsientoDelExcelEntraConSusApuntes()
    {
        string resultado = await Importar(vm => vm.EsAsientos = true, "asientos.csv",
            "Asiento;Fecha;Cuenta;Concepto;Debe;Haber\n7;15/03/2026;5720000000;Cobro;100;\n7;15/03/2026;4300000001;Cobro;;100\n");

        Assert.StartsWith("1 asientos", resultado);
    }

    /// <summary>
    /// IMPX-01: un artículo con precio y stock entra en PostgreSQL (los números van a columnas numéricas), también desde
    /// un fichero de nombre largo (el movimiento de stock lo apunta en su origen, de 100 caracteres).
    /// </summary>
    [Fact]
    public async Task UnArticuloConPrecioYStockEntra()
    {
        string resultado = await Importar(vm => vm.EsArticulos = true, "Listado de artículos exportado del programa anterior.csv",
            "Código;Descripción;PVP;Stock;Stock mínimo\nIMPX-PVP;Artículo con precio;12,5;7;2\n");

        Assert.StartsWith("1 artículos nuevos", resultado);
    }

    /// <summary>IMPX-01: la ventana del asistente enseña el fichero elegido, marca cada paso hecho y, tras importar, la tarjeta del resultado con lo creado.</summary>
    [AvaloniaFact]
    public async Task LaVentanaEnsenaElFicheroLosPasosYElResultado()
    {
        var ruta = Path.Combine(Directory.CreateTempSubdirectory("demo_importar_").FullName, "clientes.csv");
        File.WriteAllText(ruta, "Nombre;NIF\nVentana Uno;22222222J\n", new System.Text.UTF8Encoding(true));
        var vm = MainMenuWindow.AsistenteDeImportacion();
        var ventana = new AsistenteImportacionWindow(vm);
        ventana.Show();
        List<string?> Visibles() { Dispatcher.UIThread.RunJobs(); return ventana.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Inlines is { Count: > 0 } runs ? string.Concat(runs.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text)) : t.Text).ToList(); }
        // El botón de seguir de la ventana, por su orden (lanzar el clic a mano no la ejecuta).
        Task Siguiente() => ((IAsyncRelayCommand)ventana.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Command == vm.SiguienteCommand && b.IsEffectivelyEnabled).Command!).ExecuteAsync(null);

        vm.AbrirFichero(ruta);
        Assert.Contains(ruta, Visibles());
        Assert.DoesNotContain("✓", Visibles());
        await Siguiente();                              // a las columnas
        Assert.Single(Visibles(), "✓");
        await Siguiente();                              // a la vista previa
        Assert.Equal(2, Visibles().Count(t => t == "✓"));
        Assert.Contains("A importar: 1 fichas", Visibles());
        await Siguiente();                              // importar

        Assert.Equal(3, Visibles().Count(t => t == "✓"));
        var tarjetas = ventana.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("tarjeta") && b.IsEffectivelyVisible)
            .Select(b => string.Join(" ", b.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)));
        Assert.Contains("1 creadas", tarjetas);
        ventana.Close();
    }
}
