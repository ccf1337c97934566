namespace SolvaDor.Modules.Correo.Models;
using System;
/// <summary>
/// One user's row from UsuariosCorreo; properties mirror the columns.
/// </summary>
public sealed class CuentaCorreoUsuario
{
    public int CodUsuario { get; set; }
    public string? SmtpServer { get; set; }
    public int? PuertoSmtp { get; set; }
    public bool Ssl { get; set; }
    public string? DeNombre { get; set; }
    public string? DeEmail { get; set; }
    public string? Usuario { get; set; }
    /// <summary>
    /// Contraseña SMTP tal como está almacenada en UsuariosCorreo.
    /// </summary>
    public string? ContrasenaAlmacenada { get; set; }
    public string? CcEmail { get; set; }
    public string? BccEmail { get; set; }
    public string? Firma { get; set; }
    public bool AcuseDeRecibo { get; set; }
    /// <summary>True si la fila de esta cuenta en UsuariosCorreo trae un valor en SmtpServer.
    /// </summary>
    public bool TieneConfiguracionPropia => !string.IsNullOrWhiteSpace(SmtpServer);
    /// <summary>
    /// "Manual" is also what the repository uses when the column is empty or missing.
    /// </summary>
    public string TipoAuth { get; set; } = "Manual";
    public string? RefreshTokenCifrado { get; set; }
    public DateTime? FechaCaducidadToken { get; set; }
}
