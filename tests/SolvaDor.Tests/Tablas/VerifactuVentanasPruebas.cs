using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Modules.Tablas.Configuracion.Views;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>
/// TAB-01 / VF-01: la configuración de la empresa abre todas sus pestañas (VERI*FACTU y WhatsApp
/// incluidas). VF-04 / VF-05: la ventana de registros se abre, y enviar acaba en el mensaje del
/// programa (edición gratuita) sin tocar la cola.
/// </summary>
[Collection("EmpresaTablas")]
public class VerifactuVentanasPruebas : PruebaEnEmpresaTablas
{

    private static async Task Esperar()
    {
        for (int i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
    }

    [AvaloniaFact]
    public async Task LaConfiguracionAbreTodasSusPestanas()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Configuracion\"; INSERT INTO \"Configuracion\" (\"NIF\", \"ModoFacturacion\", \"EntornoAeat\") VALUES ('B87654324', 'Verifactu', 'Pruebas')");
        var ventana = new ConfiguracionEmpresaWindow();
        ventana.Show();
        await Esperar();
        var pestanas = ventana.GetVisualDescendants().OfType<TabControl>().First();
        var cabeceras = pestanas.Items.OfType<TabItem>().Select(t => t.Header?.ToString()).ToList();
        Assert.Contains("VERI*FACTU", cabeceras);
        Assert.Contains("WhatsApp WELBEVIO", cabeceras);
        for (int i = 0; i < pestanas.ItemCount; i++) { pestanas.SelectedIndex = i; await Esperar(); }
        ventana.Close();
    }

    [AvaloniaFact]
    public async Task EnviarDaElMensajeDeLaEdicionGratuitaSinTocarLaCola()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Configuracion\"; INSERT INTO \"Configuracion\" (\"NIF\", \"ModoFacturacion\", \"EntornoAeat\") VALUES ('B87654324', 'Verifactu', 'Pruebas');" +
            "DELETE FROM \"RegistrosOficiales\"; INSERT INTO \"RegistrosOficiales\" (\"Orden\", \"Entorno\", \"NifEmisor\", \"TipoRegistro\", \"NumSerieFactura\", \"FechaExpedicion\", \"Estado\", \"Xml\", \"Intentos\") " +
            "VALUES (1, 'Pruebas', 'B87654324', 'Alta', 'F1', '01-12-2026', 'Pendiente', '<x/>', 0)");
        var ventana = new RegistrosVerifactuWindow();
        ventana.Show();
        await Esperar();
        ventana.Close();

        // Edición gratuita: no se genera ni se manda nada, y se dice por qué; la cola no se toca.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new ServicioEnvioVerifactu().EnviarPendientesAsync());
        Assert.StartsWith("Esta es la edición gratuita de DorneMex", ex.Message);
        Assert.Single(new AccessEnvioVerifactuRepository().LeerPendientes("Pruebas", "B87654324", 1000));
    }
}
