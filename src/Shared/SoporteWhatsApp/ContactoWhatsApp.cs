namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>Contacto de cliente visible para el bot, pasado ya a modelo de dominio.</summary>
public sealed record ContactoWhatsApp(
    string CodCliente,
    string CodContacto,
    string Nombre,
    string Telefono,
    string Movil,
    string Email,
    bool AccesoWhatsApp,
    bool DadoDeBaja,
    bool ClienteDeBaja,
    string NombreCliente = "",
    string MailEnvioCliente = "",
    string MailCliente = "");
