using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MimeKit;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.SoporteWhatsApp.Repositories;
using SolvaDor.Modules.SoporteWhatsApp.Services;
using SolvaDor.Modules.SoporteWhatsApp.Views;
using SolvaDor.Modules.Tablas.Configuracion.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Seguridad;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>WA-02 sobre la empresa de demostración puesta al día con «Actualiza» (Actualiza.dbq), no sobre una base hecha a mano.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class ContactosWhatsAppPruebas
{
    public ContactosWhatsAppPruebas(EmpresaDemo demo) { _ = demo; }

    /// <summary>WA-02: el servicio lee los contactos con acceso y su baja, columnas que la estructura de la empresa trae.</summary>
    [Fact]
    public void El_servicio_lee_los_contactos_con_acceso()
    {
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(AppSession.CurrentCompany!, estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "Actualiza.dbq")));
        EmpresaDePrueba.Ejecutar("DELETE FROM \"ContactosClientes\" WHERE \"CodContacto\" = 'WA02'; " +
            "INSERT INTO \"ContactosClientes\" (\"CodCliente\", \"CodContacto\", \"Nombre\", \"Movil\", \"AccesoWhatsApp\") VALUES ('4300000011', 'WA02', 'Lucía', '600222333', true)");
        try
        {
            var contacto = Assert.Single(new AccessSoporteWhatsAppRepository().LeerContactosConAcceso(), c => c.CodContacto == "WA02");

            Assert.Equal("4300000011", contacto.CodCliente);
            Assert.Equal("600222333", contacto.Movil);
            Assert.False(contacto.DadoDeBaja);
        }
        finally
        {
            EmpresaDePrueba.Ejecutar("DELETE FROM \"ContactosClientes\" WHERE \"CodContacto\" = 'WA02'");
        }
    }

    /// <summary>Con el contacto WA02 de 4300000011 y la configuración dada, la prueba; luego se deja todo como estaba.</summary>
    private static async Task ConElContacto(string configuracion, Func<Task> prueba)
    {
        EmpresaDePrueba.Ejecutar("DELETE FROM \"ContactosClientes\" WHERE \"CodContacto\" = 'WA02'; " +
            "INSERT INTO \"ContactosClientes\" (\"CodCliente\", \"CodContacto\", \"Nombre\", \"Movil\", \"AccesoWhatsApp\") VALUES ('4300000011', 'WA02', 'Lucía', '600222333', true); " +
            "UPDATE \"Configuracion\" SET " + configuracion);
        try { await prueba(); }
        finally
        {
            EmpresaDePrueba.Ejecutar("DELETE FROM \"ContactosClientes\" WHERE \"CodContacto\" = 'WA02'; " +
                "UPDATE \"Configuracion\" SET \"WhatsAppActivo\" = false, \"WhatsAppPagosPendientes\" = false, \"SMTPServer\" = NULL, " +
                "\"ClaveOperacionPorDefecto\" = NULL, \"TopeFacturaSimplificada\" = NULL");
        }
    }

    /// <summary>WA-02/WA-03: «facturas pendientes de pago» contesta con los recibos de la demostración y el número de serie de su factura (VenRecibos.NumFactura es texto; VenFacturas.NumFactura, número).</summary>
    [AvaloniaFact]
    public Task Contesta_las_facturas_pendientes_de_pago() => ConElContacto("\"WhatsAppPagosPendientes\" = true", async () =>
    {
        var ventana = new SimuladorWhatsAppWindow();
        ventana.Show();
        Assert.Matches(@"^Recibos pendientes: \d+, por .*\n- \d+-N\d{4}-\d{6} · vence", await SimuladorWhatsAppPruebas.Escribir(ventana, "34600222333", "facturas pendientes de pago"));
        ventana.Close();
    });

    /// <summary>WA-02 / COR-01: con la cuenta de correo de la empresa escrita en Tablas › Empresas, «reenvíame la última factura» al servicio, que atiende en su propio hilo, llega con el PDF al servidor SMTP local.</summary>
    [AvaloniaFact]
    public async Task El_servicio_reenvia_la_ultima_factura_por_correo()
    {
        using var stub = new Sustituto(Path.Combine("whatsapp", "rele_y_meta.cs"), "clave-rele", "secreto-app", "token-meta");
        Environment.SetEnvironmentVariable(ClienteMetaWhatsApp.VariableDireccion, stub.Url + "meta");
        await ConElContacto($"\"WhatsAppActivo\" = true, \"WhatsAppReleUrl\" = '{stub.Url}rele', \"WhatsAppReleClave\" = '{CredencialConfiguracionProtector.Proteger("clave-rele")}', " +
            $"\"WhatsAppPhoneNumberId\" = '123456', \"WhatsAppToken\" = '{CredencialConfiguracionProtector.Proteger("token-meta")}', \"WhatsAppSecreto\" = '{CredencialConfiguracionProtector.Proteger("secreto-app")}'", async () =>
        {
            // COR-01: la cuenta de correo de la empresa se escribe en Tablas › Empresas y se vuelve a leer.
            var empresa = new ConfiguracionEmpresaWindow();
            empresa.Show();
            Dispatcher.UIThread.RunJobs();
            var barra = empresa.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();
            TextBox Caja(string etiqueta) => empresa.GetLogicalDescendants().OfType<StackPanel>()
                .Single(f => f.Children.OfType<TextBlock>().Any(t => t.Text == etiqueta)).Children.OfType<TextBox>().Single();
            barra.EditarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Caja("Servidor SMTP:").Text = "127.0.0.1";
            Caja("Puerto SMTP:").Text = Environment.GetEnvironmentVariable("SOLVADOR_SMTP_PORT") ?? "2525";
            Caja("Correo del remitente:").Text = "demo@empresa.example";
            barra.AceptarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            barra.RefrescarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("127.0.0.1", Caja("Servidor SMTP:").Text);
            empresa.Close();

            var desde = DateTime.UtcNow.AddSeconds(-1);
            using var http = new HttpClient();
            await http.PostAsync(stub.Url + "rele/webhook", new StringContent(WhatsAppPruebas.Aviso("wamid." + Guid.NewGuid().ToString("N"), "34600222333", "reenvíame la última factura")));
            using var parar = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // Como lo arranca ArranqueServicioWhatsApp: fuera del hilo de la interfaz.
            var servicio = Task.Run(() => new ServicioWhatsAppAnfitrion(EmpresaDemo.Codigo).EjecutarAsync(AppSession.CurrentCompany!, parar.Token));
            List<Dictionary<string, string>> enviados = [];
            while (!parar.IsCancellationRequested && enviados.Count == 0)
            {
                await Task.Delay(300);
                enviados = await http.GetFromJsonAsync<List<Dictionary<string, string>>>(stub.Url + "meta/enviados") ?? [];
            }
            parar.Cancel();
            await servicio;

            Assert.DoesNotContain("No he podido", Assert.Single(enviados)["texto"]);
            var buzon = Path.Combine(Environment.GetEnvironmentVariable("SOLVADOR_SMTP_MAILDIR") ?? "/tmp/solvador-smtp/Maildir", "new");
            MimeMessage? correo = null;
            for (var i = 0; i < 50 && correo is null; i++, await Task.Delay(100))
                correo = Directory.EnumerateFiles(buzon).Where(f => File.GetLastWriteTimeUtc(f) >= desde).Select(f => MimeMessage.Load(f))
                    .FirstOrDefault(m => m.TextBody?.Contains("nos ha pedido por WhatsApp") == true);
            Assert.EndsWith(".pdf", Assert.Single(correo!.Attachments.OfType<MimePart>()).FileName);
        });
    }
}
