/*
 * Reads the company mail settings from the key/value dictionary returned by
 * AccessConfiguracionRepository.Load and maps the named fields into a ConfiguracionCorreoEmpresa.
 * Three small helpers convert stored values to text, number or flag. A missing key or an
 * unreadable value gives null, or false for the flag, instead of an error.
 */
using System;
using System.Collections.Generic;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;

namespace SolvaDor.Modules.Correo.Repositories;

public sealed class AccessConfiguracionCorreoRepository
{
    private readonly AccessConfiguracionRepository _repository = new();

    public ConfiguracionCorreoEmpresa Cargar()
    {
        Dictionary<string, object?> valores = _repository.Load();
        return new ConfiguracionCorreoEmpresa
        {
            SmtpServer              = Texto(valores, "SMTPServer"),
            PuertoSmtp              = Entero(valores, "PuertoSMTP"),
            Ssl                     = Booleano(valores, "SSLSmtp"),
            DeNombre                = Texto(valores, "De"),
            DeEmail                 = Texto(valores, "DeMail"),
            Usuario                 = Texto(valores, "UsuarioMail"),
            ContrasenaTextoPlano    = Texto(valores, "PassUsuario"),
            CcEmail                 = Texto(valores, "ConCopia"),
            BccEmail                = Texto(valores, "ConCopiaOculta"),
            AsuntoPorDefecto        = Texto(valores, "Asunto"),
            RutaGenPdf              = Texto(valores, "RutaGenPDF"),
        };
    }

    /// <summary>
    /// Returns null when the key is absent or its value is null; otherwise it returns the ToString
    /// of whatever object was stored.
    /// </summary>
    private static string? Texto(Dictionary<string, object?> valores, string campo)
        => valores.TryGetValue(campo, out var v) && v != null ? v.ToString() : null;

    /// <summary>
    /// Returns null when the text is missing or not an integer. For example, "587" gives 587 and
    /// "abc" gives null.
    /// </summary>
    private static int? Entero(Dictionary<string, object?> valores, string campo)
        => int.TryParse(Texto(valores, campo), out int n) ? n : (int?)null;

    /// <summary>
    /// Accepts "true"/"false", any integer, or "Sí"/"Si" in any case. For example, "1" gives true,
    /// "0" gives false, and "Si" gives true. Missing text or any other value gives false.
    /// </summary>
    private static bool Booleano(Dictionary<string, object?> valores, string campo)
    {
        string? t = Texto(valores, campo)?.Trim();
        if (bool.TryParse(t, out bool b)) return b;
        if (int.TryParse(t, out int n)) return n != 0;
        return string.Equals(t, "Sí", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "Si", StringComparison.OrdinalIgnoreCase);
    }
}
