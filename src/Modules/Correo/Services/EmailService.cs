/*
 * Sends one message over SMTP with MailKit. EnviarAsync first checks that there is a recipient,
 * then builds the MimeMessage through ConstruirMensaje, connects, authenticates only when a user
 * is set, and sends. It disconnects afterwards whenever the client is still connected.
 * Authentication, command and socket failures are rethrown as InvalidOperationException with
 * user-facing text. Cc and Bcc come from the account, while recipients, subject, body, attachments
 * and the receipt request come from the message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using MailKit.Net.Smtp;
using MailKit.Security;
using SolvaDor.Modules.Correo.Models;
using MimeKit;

namespace SolvaDor.Modules.Correo.Services;

public sealed class EmailService
{
    public async Task EnviarAsync(CuentaCorreoEfectiva cuenta, MensajeCorreo mensaje, IProgress<string>? progreso = null)
    {
        // Recipients with a blank email do not count, so a list holding only empty entries is
        // rejected before any connection is attempted.
        if (mensaje.Destinatarios.Count(d => !string.IsNullOrWhiteSpace(d.Email)) == 0)
            throw new InvalidOperationException("Indica al menos un destinatario.");

        progreso?.Report("Preparando el mensaje...");
        var message = ConstruirMensaje(cuenta, mensaje);

        using var client = new SmtpClient();
        try
        {
            progreso?.Report($"Conectando a {cuenta.SmtpServer}:{cuenta.PuertoSmtp}...");
            // When Ssl is true, TLS starts on connect. Otherwise the connection upgrades with
            // STARTTLS if the server offers it and continues unencrypted if it does not.
            var secure = cuenta.Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable;
            await client.ConnectAsync(cuenta.SmtpServer, cuenta.PuertoSmtp, secure).ConfigureAwait(false);

            // A blank user skips authentication entirely, for servers that accept sending without
            // a login.
            if (!string.IsNullOrWhiteSpace(cuenta.Usuario))
            {
                progreso?.Report("Autenticando...");
                await client.AuthenticateAsync(cuenta.Usuario, cuenta.Contrasena).ConfigureAwait(false);
            }

            progreso?.Report("Enviando...");
            await client.SendAsync(message).ConfigureAwait(false);
            progreso?.Report("Enviado correctamente.");
        }
        catch (AuthenticationException)
        {
            throw new InvalidOperationException(
                "El servidor ha rechazado el usuario/contraseña. Si es una cuenta de Gmail o " +
                "Microsoft 365, comprueba que estás usando una CONTRASEÑA DE APLICACIÓN y no " +
                "la contraseña normal de la cuenta — muchos proveedores ya no admiten la " +
                "contraseña normal para programas como este.");
        }
        catch (SmtpCommandException ex)
        {
            // SmtpCommandException covers commands the server refuses during the exchange, such as
            // a rejected recipient. Its message is passed on to the user.
            throw new InvalidOperationException($"El servidor de correo ha devuelto un error: {ex.Message}");
        }
        catch (System.Net.Sockets.SocketException)
        {
            // SocketException arises when the host cannot be resolved or reached, or the port
            // refuses the connection.
            throw new InvalidOperationException(
                $"No se ha podido conectar a '{cuenta.SmtpServer}:{cuenta.PuertoSmtp}'. Revisa el " +
                "nombre del servidor, el puerto, y que este ordenador tenga salida a internet.");
        }
        finally
        {
            // The finally block runs on success and on failure. The IsConnected check skips
            // disconnecting a client that never connected, and passing true sends QUIT before
            // closing.
            if (client.IsConnected)
                await client.DisconnectAsync(true).ConfigureAwait(false);
        }
    }

    private static MimeMessage ConstruirMensaje(CuentaCorreoEfectiva cuenta, MensajeCorreo mensaje)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(cuenta.DeNombre, cuenta.DeEmail));
        foreach (var d in mensaje.Destinatarios)
            if (!string.IsNullOrWhiteSpace(d.Email))
                message.To.Add(new MailboxAddress(d.Nombre, d.Email));
        AgregarDireccionesSeparadasPorPuntoYComa(message.Cc, cuenta.CcEmail);
        AgregarDireccionesSeparadasPorPuntoYComa(message.Bcc, cuenta.BccEmail);
        message.Subject = mensaje.Asunto ?? "";

        var builder = new BodyBuilder();
        // The signature is joined with two "<br/>" in HTML or two newlines in text. For example,
        // body "Hola" with signature "F" gives "Hola\n\nF" as plain text.
        var cuerpo = string.IsNullOrWhiteSpace(cuenta.Firma) ? mensaje.Cuerpo : mensaje.Cuerpo + (mensaje.EsHtml ? "<br/><br/>" : "\n\n") + cuenta.Firma;
        if (mensaje.EsHtml)
            builder.HtmlBody = Services.CorreoHtmlHelper.ConvertirSaltosDeLineaABr(cuerpo);
        else
            builder.TextBody = cuerpo;

        // Attachments whose file does not exist at send time are left out without raising an
        // error.
        foreach (var a in mensaje.Adjuntos)
            if (File.Exists(a.RutaCompleta))
                builder.Attachments.Add(a.RutaCompleta);

        message.Body = builder.ToMessageBody();

        // The read-receipt header points at the sender address, and it is only added when the
        // message requests it and that address is not blank.
        if (mensaje.SolicitarAcuseDeRecibo && !string.IsNullOrWhiteSpace(cuenta.DeEmail))
            message.Headers.Add(HeaderId.DispositionNotificationTo, cuenta.DeEmail);

        return message;
    }

    private static void AgregarDireccionesSeparadasPorPuntoYComa(InternetAddressList lista, string? direcciones)
    {
        if (string.IsNullOrWhiteSpace(direcciones)) return;
        foreach (var parte in direcciones.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string email = parte.Trim();
            // Pieces made only of spaces survive RemoveEmptyEntries and become empty only after
            // trimming, so this check is what drops them.
            if (email.Length == 0) continue;
            try { lista.Add(MailboxAddress.Parse(email)); }
            catch { /* dirección de copia mal escrita: se omite sin bloquear el envío */ }
        }
    }
}
