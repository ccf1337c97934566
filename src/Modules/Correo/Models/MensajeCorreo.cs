/*
 * Defines the data used when composing a message: recipients, subject, body, attachments given by
 * file path and a receipt request. It also holds the contacts and templates offered for picking,
 * the starting context of a send, and a short client summary. Recipients and contacts build their
 * display text the same way.
 */
namespace SolvaDor.Modules.Correo.Models;
using System.Collections.Generic;
using System.IO;
public sealed class DestinatarioCorreo
{
    public string Nombre { get; set; } = "";
    public string Email { get; set; } = "";
    public string Display => string.IsNullOrWhiteSpace(Nombre) ? Email : $"{Nombre} ({Email})";
}
public sealed class AdjuntoCorreo
{
    public string RutaCompleta { get; set; } = "";
    /// <summary>
    /// Only the last path segment is shown, so "C:\docs\f.pdf" displays as "f.pdf".
    /// </summary>
    public string NombreMostrado => Path.GetFileName(RutaCompleta);
}
public sealed class MensajeCorreo
{
    public List<DestinatarioCorreo> Destinatarios { get; set; } = new();
    public string Asunto { get; set; } = "";
    public string Cuerpo { get; set; } = "";
    public bool EsHtml { get; set; } = true;
    public List<AdjuntoCorreo> Adjuntos { get; set; } = new();
    public bool SolicitarAcuseDeRecibo { get; set; }
}
public sealed class ContactoCorreoDisponible
{
    public string CodContacto { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Email { get; set; } = "";

    public string Display => string.IsNullOrWhiteSpace(Nombre) ? Email : $"{Nombre} ({Email})";
}
public sealed class EnviarCorreoContexto
{
    public string? CodCliente { get; set; }
    public string? RutaAdjuntoInicial { get; set; }
    public string? AsuntoInicial { get; set; }
}
public sealed class FichaClienteResumen
{
    public string? Nombre { get; set; }
    public string? Email { get; set; }
}
public sealed class PlantillaCorreoDisponible
{
    public int? Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public bool PorDefecto { get; set; }
    public int? Orden { get; set; }
}
