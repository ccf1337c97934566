using SolvaDor.Shared.Seguridad;

namespace SolvaDor.Shared.Config;

/// Lo que hace falta para abrir una base de datos de PostgreSQL.
public sealed record ConfiguracionPostgres(
    string Host,
    int Puerto,
    string Usuario,
    string ContrasenaAlmacenada)
{
    /// Se la doy en claro a quien la necesite.
    public string ObtenerContrasenaEnClaro()
        => CredencialProtector.Desproteger(ContrasenaAlmacenada);

    /// <summary>
    /// Only checks that something is stored; it never tries to unprotect it, so a stored value that
    /// fails to decrypt still counts as configured.
    /// </summary>
    public bool TieneContrasenaConfigurada
        => !string.IsNullOrWhiteSpace(ContrasenaAlmacenada);
}
