using MimeKit;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Correo.Services;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>
/// COR-01 / IMP-04: un correo con adjunto al servidor SMTP local (tests/SolvaDor.Tests/Impresos/smtp.sh,
/// OpenSMTPD en 127.0.0.1:2525), leído luego del buzón donde lo entrega.
/// </summary>
public class CorreoPruebas
{
    private static readonly string Buzon = Environment.GetEnvironmentVariable("SOLVADOR_SMTP_MAILDIR") ?? "/tmp/solvador-smtp/Maildir";

    /// <summary>
    /// A new account on every read, without SSL and with no user set; Firma is expected later in
    /// the received HTML body.
    /// </summary>
    private static CuentaCorreoEfectiva Cuenta => new()
    {
        SmtpServer = "127.0.0.1",
        PuertoSmtp = int.Parse(Environment.GetEnvironmentVariable("SOLVADOR_SMTP_PORT") ?? "2525"),
        Ssl = false,
        DeNombre = "Empresa de prueba",
        DeEmail = "facturacion@empresa.example",
        Firma = "Un saludo",
        Origen = "Pruebas"
    };

    [Fact]
    public async Task Envia_el_documento_adjunto_y_llega_al_buzon()
    {
        // A GUID makes the subject unique, so LeerDelBuzon cannot pick up a message from an
        // earlier run; the same text with spaces turned into underscores names the PDF, whose file
        // name is then checked on the attachment.
        string asunto = "Factura " + Guid.NewGuid().ToString("N");
        string pdf = Path.Combine(Path.GetTempPath(), asunto.Replace(' ', '_') + ".pdf");
        // Minimal PDF content; only the attachment's file name is checked.
        await File.WriteAllTextAsync(pdf, "%PDF-1.4\n%%EOF\n");
        try
        {
            await new EmailService().EnviarAsync(Cuenta, new MensajeCorreo
            {
                Destinatarios = { new DestinatarioCorreo { Nombre = "Cliente", Email = "cliente@cliente.example" } },
                Asunto = asunto,
                Cuerpo = "Le adjuntamos la factura.",
                Adjuntos = { new AdjuntoCorreo { RutaCompleta = pdf } }
            });

            MimeMessage? recibido = LeerDelBuzon(asunto);

            Assert.NotNull(recibido);
            Assert.Equal("cliente@cliente.example", recibido!.To.Mailboxes.Single().Address);
            Assert.Contains("Un saludo", recibido.HtmlBody);
            Assert.Equal(Path.GetFileName(pdf), recibido.Attachments.OfType<MimePart>().Single().FileName);
        }
        finally
        {
            File.Delete(pdf);
        }
    }

    /// <summary>El mensaje con ese asunto que el servidor ha dejado en el buzón (espera hasta 5 s).</summary>
    internal static MimeMessage? LeerDelBuzon(string asunto)
    {
        // Polls the Maildir new folder up to 50 times, 100 ms apart, loading every file on each
        // pass; gives null after about 5 s.
        for (int i = 0; i < 50; i++)
        {
            var recibido = Directory.EnumerateFiles(Path.Combine(Buzon, "new"))
                .Select(f => MimeMessage.Load(f))
                .FirstOrDefault(m => m.Subject == asunto);
            if (recibido is not null) return recibido;
            Thread.Sleep(100);
        }
        return null;
    }

    [Fact]
    public async Task Sin_destinatario_no_se_envia()
    {
        // The message has a subject but no recipients.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new EmailService().EnviarAsync(Cuenta, new MensajeCorreo { Asunto = "x" }));
        Assert.Equal("Indica al menos un destinatario.", ex.Message);
    }
}
