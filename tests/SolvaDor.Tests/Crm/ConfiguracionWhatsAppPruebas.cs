/*
 * Drives the company configuration window through its toolbar: edit, tick WhatsApp, fill in the
 * relay and Meta fields, then accept. It checks that the repository reads back the same settings
 * while the stored relay key column differs from the typed text. The connection test button is
 * then pressed twice against a substitute relay, first with the saved key and then with another,
 * and the status text beside the button is read each time.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.SoporteWhatsApp.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.SoporteWhatsApp;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>WA-01: la pestaña «WhatsApp WELBEVIO» de la configuración de la empresa contra el sustituto del relé (stubs/whatsapp).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class ConfiguracionWhatsAppPruebas : PruebaConEmpresaCrm
{
    public ConfiguracionWhatsAppPruebas(EmpresaDemo demo) : base(demo) { }

    private static async Task Esperar(Func<bool>? hasta = null)
    {
        // Always runs at least 10 rounds, then keeps going while the condition returns false, up
        // to 200 rounds (about 10 s). With no condition, hasta?.Invoke() is null rather than
        // false, so the loop stops after 10 rounds.
        for (var i = 0; i < 200 && (i < 10 || hasta?.Invoke() == false); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
    }

    /// <summary>
    /// Single throws if no panel or more than one carries that label text, or if the panel does not
    /// hold exactly one TextBox.
    /// </summary>
    private static TextBox Caja(Window ventana, string etiqueta) => ventana.GetLogicalDescendants().OfType<StackPanel>()
        .Where(f => f.Children.OfType<TextBlock>().Any(t => t.Text == etiqueta)).Select(f => f.Children.OfType<TextBox>().Single()).Single();

    /// <summary>WA-01: encendido y guardado, el servicio lee lo mismo (las claves, cifradas en Configuracion); «Probar la conexión» llega al relé y, con otra clave, dice que no la acepta.</summary>
    [AvaloniaFact]
    public async Task LaPestanaDeWhatsAppGuardaYPruebaLaConexion()
    {
        // The substitute gets the same relay key, app secret and token that are typed into the
        // form, so the first connection test is accepted.
        using var stub = new Sustituto(Path.Combine("whatsapp", "rele_y_meta.cs"), "clave-rele", "secreto-app", "token-meta");
        EmpresaCrm.Ejecutar("DELETE FROM \"Configuracion\"; INSERT INTO \"Configuracion\" (\"NIF\", \"NumDigCuentas\") VALUES ('B00000000', 8)");
        var ventana = new ConfiguracionEmpresaWindow();
        ventana.Show();
        await Esperar();
        var barra = ventana.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();
        barra.EditarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ventana.GetLogicalDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Atender mensajes de WhatsApp")).IsChecked = true;
        Caja(ventana, "Dirección del relé:").Text = stub.Url + "rele";
        Caja(ventana, "Clave del relé:").Text = "clave-rele";
        Caja(ventana, "Identificador del número (Meta):").Text = "123456";
        Caja(ventana, "Token de acceso (Meta):").Text = "token-meta";
        Caja(ventana, "Secreto de la aplicación (Meta):").Text = "secreto-app";
        barra.AceptarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Esperar();

        Assert.Equal(new ConfiguracionServicioWhatsApp(true, stub.Url + "rele", "clave-rele", "123456", "token-meta", "secreto-app"),
            new AccessSoporteWhatsAppRepository().LeerConfiguracionServicio());
        // The raw column must not equal the typed key, while the repository above still returned
        // it as typed.
        Assert.NotEqual("clave-rele", EmpresaCrm.Valor("SELECT \"WhatsAppReleClave\" FROM \"Configuracion\""));

        var boton = ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Probar la conexión"));
        async Task<string?> Probar()
        {
            boton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The button being enabled again is taken as the end of the test; the result is the
            // last TextBlock in the button's parent panel.
            await Esperar(() => boton.IsEnabled);
            return ((StackPanel)boton.Parent!).Children.OfType<TextBlock>().Last().Text;
        }
        Assert.StartsWith("El relé contesta (HTTP 200).", await Probar());
        // Changed without accepting, so the 401 shows that the test button uses the key currently
        // in the box.
        Caja(ventana, "Clave del relé:").Text = "otra-clave";
        Assert.Equal("El relé contesta, pero no acepta la clave (HTTP 401).", await Probar());
        ventana.Close();
    }
}
