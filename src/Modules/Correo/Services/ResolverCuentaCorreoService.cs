/*
 * Decides which SMTP account a send will use. The user's own account is chosen when it has its own
 * configuration, the company settings are used otherwise, and an error is thrown when neither
 * gives a server. Both branches trim text, fall back to port 587, and use the login user as the
 * From address when none is set. The user branch decrypts its stored password through
 * CredencialCorreoProtector and keeps its signature and read-receipt settings. The company branch
 * uses its plain-text password, no signature and no receipt. Origen records which source was
 * chosen.
 */
using System;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Shared.Correo;

namespace SolvaDor.Modules.Correo.Services;

public static class ResolverCuentaCorreoService
{
    /// <summary>
    /// Port 587 is the standard mail submission port, normally used with STARTTLS.
    /// </summary>
    public const int PuertoPorDefecto = 587;

    public static CuentaCorreoEfectiva Resolver(
        CuentaCorreoUsuario? cuentaUsuario,
        ConfiguracionCorreoEmpresa configuracionEmpresa)
    {
        // The user account takes priority whenever it reports its own configuration, even if
        // company settings also exist.
        if (cuentaUsuario != null && cuentaUsuario.TieneConfiguracionPropia)
        {
            return new CuentaCorreoEfectiva
            {
                SmtpServer        = cuentaUsuario.SmtpServer!.Trim(),
                PuertoSmtp        = cuentaUsuario.PuertoSmtp ?? PuertoPorDefecto,
                Ssl               = cuentaUsuario.Ssl,
                DeNombre          = (cuentaUsuario.DeNombre ?? "").Trim(),
                DeEmail           = (string.IsNullOrWhiteSpace(cuentaUsuario.DeEmail)
                                        ? cuentaUsuario.Usuario ?? ""
                                        : cuentaUsuario.DeEmail).Trim(),
                Usuario           = (cuentaUsuario.Usuario ?? "").Trim(),
                Contrasena        = CredencialCorreoProtector.Desproteger(cuentaUsuario.ContrasenaAlmacenada),
                CcEmail           = cuentaUsuario.CcEmail,
                BccEmail          = cuentaUsuario.BccEmail,
                Firma             = cuentaUsuario.Firma,
                AcuseDeRecibo     = cuentaUsuario.AcuseDeRecibo,
                Origen            = "Usuario",
            };
        }

        // This point is reached when there is no user account or it has no configuration of its
        // own.
        if (string.IsNullOrWhiteSpace(configuracionEmpresa.SmtpServer))
            throw new InvalidOperationException(
                "No hay ninguna cuenta de correo configurada: ni el usuario actual tiene una " +
                "cuenta propia (Utilidades → Mi cuenta de correo), ni la empresa tiene datos " +
                "de servidor SMTP en Configuración.");

        return new CuentaCorreoEfectiva
        {
            SmtpServer        = configuracionEmpresa.SmtpServer.Trim(),
            PuertoSmtp        = configuracionEmpresa.PuertoSmtp ?? PuertoPorDefecto,
            Ssl               = configuracionEmpresa.Ssl,
            DeNombre          = (configuracionEmpresa.DeNombre ?? "").Trim(),
            DeEmail           = (string.IsNullOrWhiteSpace(configuracionEmpresa.DeEmail)
                                    ? configuracionEmpresa.Usuario ?? ""
                                    : configuracionEmpresa.DeEmail).Trim(),
            Usuario           = (configuracionEmpresa.Usuario ?? "").Trim(),
            Contrasena        = configuracionEmpresa.ContrasenaTextoPlano ?? "",
            CcEmail           = configuracionEmpresa.CcEmail,
            BccEmail          = configuracionEmpresa.BccEmail,
            Firma             = null,
            AcuseDeRecibo     = false,
            Origen            = "Empresa",
        };
    }
}
