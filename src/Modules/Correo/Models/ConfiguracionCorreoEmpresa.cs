/*
 * Holds a company-level set of SMTP, sender and credential settings, plus a default subject and a
 * PDF path; every value except the SSL flag may be left null.
 */
namespace SolvaDor.Modules.Correo.Models;
public sealed class ConfiguracionCorreoEmpresa
{
    public string? SmtpServer { get; set; }
    public int? PuertoSmtp { get; set; }
    public bool Ssl { get; set; }
    public string? DeNombre { get; set; }
    public string? DeEmail { get; set; }
    public string? Usuario { get; set; }
    public string? ContrasenaTextoPlano { get; set; }
    public string? CcEmail { get; set; }
    public string? BccEmail { get; set; }
    public string? AsuntoPorDefecto { get; set; }
    public string? RutaGenPdf { get; set; }
}
