/*
 * Describes the account a message is sent with, fixed at construction. The server, port, SSL flag,
 * sender address and Origen are required, and the name, user and password default to empty
 * strings.
 */
namespace SolvaDor.Modules.Correo.Models;
public sealed class CuentaCorreoEfectiva
{
    public required string SmtpServer { get; init; }
    public required int PuertoSmtp { get; init; }
    public required bool Ssl { get; init; }
    public string DeNombre { get; init; } = "";
    public required string DeEmail { get; init; }
    public string Usuario { get; init; } = "";
    public string Contrasena { get; init; } = "";
    public string? CcEmail { get; init; }
    public string? BccEmail { get; init; }
    public string? Firma { get; init; }
    public bool AcuseDeRecibo { get; init; }
    public required string Origen { get; init; }
}
