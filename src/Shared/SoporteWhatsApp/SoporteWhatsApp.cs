/*
 * Immutable records with value equality carry WhatsApp support data: a logged support entry, a
 * document resend request, and a reply that may attach one resend.
 */
namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Leaving out Origen records the entry as coming from "WhatsApp".
/// </summary>
public sealed record RegistroSoporte(
    DateTime Fecha,
    string Telefono,
    string CodCliente,
    string CodContacto,
    string Mensaje,
    string Intencion,
    string Resultado,
    string Documento,
    string CorreoDestino,
    string Origen = "WhatsApp",
    string IdMensaje = "");

public sealed record ReenvioDocumento(
    string CodCliente,
    TipoDocumentoWhatsApp Tipo,
    string Seccion,
    string Numero,
    string NumeroVisible,
    string Correo);

/// <summary>
/// Reenvio stays null unless the caller attaches a document resend to the reply.
/// </summary>
public sealed record RespuestaSoporte(
    ResultadoSoporte Resultado,
    string Texto,
    ReenvioDocumento? Reenvio = null);
