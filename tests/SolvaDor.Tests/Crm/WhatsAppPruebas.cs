// Espera a que entren en la compilación las clases de otras partes que usa (ver el bloque «Fuera» de la parte):
// hasta entonces no se compila.
using System.Net.Http.Json;
using System.Text.Json;
using SolvaDor.Modules.SoporteWhatsApp.Services;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>El soporte por WhatsApp contra el sustituto del relé y de Meta (stubs/whatsapp).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class WhatsAppPruebas : PruebaConEmpresaCrm
{
    public WhatsAppPruebas(EmpresaDemo demo) : base(demo) { }

    internal static string Aviso(string id, string de, string texto) => JsonSerializer.Serialize(new
    {
        @object = "whatsapp_business_account",
        entry = new[] { new { id = "1", changes = new[] { new { field = "messages", value = new
        {
            messaging_product = "whatsapp",
            metadata = new { display_phone_number = "34910000000", phone_number_id = "123456" },
            messages = new[] { new { from = de, id, timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), type = "text", text = new { body = texto } } },
        } } } } },
    });

    /// <summary>WA-02: el servicio recoge del relé, reconoce al contacto y contesta el menú por Meta; lo de un número sin acceso se contesta con la negativa.</summary>
    [Fact]
    public async Task ElServicioContestaElMenuPorMeta()
    {
        using var stub = new Sustituto(Path.Combine("whatsapp", "rele_y_meta.cs"), "clave-rele", "secreto-app", "token-meta");
        EmpresaCrm.Ejecutar("DELETE FROM \"Configuracion\"; INSERT INTO \"Configuracion\" (\"NIF\", \"NumDigCuentas\", \"WhatsAppActivo\", \"WhatsAppReleUrl\", \"WhatsAppReleClave\", \"WhatsAppPhoneNumberId\", \"WhatsAppToken\", \"WhatsAppSecreto\") VALUES " +
            $"('B00000000', 8, true, '{stub.Url}rele', '{CredencialConfiguracionProtector.Proteger("clave-rele")}', '123456', '{CredencialConfiguracionProtector.Proteger("token-meta")}', '{CredencialConfiguracionProtector.Proteger("secreto-app")}')");
        Environment.SetEnvironmentVariable(ClienteMetaWhatsApp.VariableDireccion, stub.Url + "meta");

        using var http = new HttpClient();
        await http.PostAsync(stub.Url + "rele/webhook", new StringContent(Aviso("wamid.menu1", "34600111222", "menú")));
        await http.PostAsync(stub.Url + "rele/webhook", new StringContent(Aviso("wamid.otro1", "34699999999", "hola")));

        using var parar = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var anfitrion = new ServicioWhatsAppAnfitrion("CRM");
        var servicio = anfitrion.EjecutarAsync(AppSession.CurrentCompany!, parar.Token);
        List<Dictionary<string, string>> enviados = [];
        while (!parar.IsCancellationRequested && enviados.Count < 2)
        {
            await Task.Delay(300);
            enviados = await http.GetFromJsonAsync<List<Dictionary<string, string>>>(stub.Url + "meta/enviados") ?? [];
        }
        parar.Cancel();
        await servicio;

        var menu = Assert.Single(enviados, e => e["to"] == "34600111222");
        Assert.Equal("123456", menu["numero"]);
        Assert.StartsWith("Hola, Ana.", menu["texto"]);
        var negativa = Assert.Single(enviados, e => e["to"] == "34699999999");
        Assert.DoesNotContain("Hola", negativa["texto"]);
        Assert.Equal("Menu", EmpresaCrm.Valor("SELECT \"Resultado\" FROM \"RegistroWhatsApp\" WHERE \"IdMensaje\" = 'wamid.menu1'"));
    }
}
