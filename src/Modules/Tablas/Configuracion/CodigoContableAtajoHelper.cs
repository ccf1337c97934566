/*
 * Expands an account-code shortcut written as two digit groups joined by a comma into one full
 * code. It pads zeros between the groups up to the configured number of account digits. Any other
 * text yields null.
 */
using System;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;

namespace SolvaDor.Modules.Tablas.Configuracion;

public static class CodigoContableAtajoHelper
{
    private static readonly Regex Atajo = new(
        @"^\s*(\d+)\s*,\s*(\d+)\s*$",
        RegexOptions.Compiled);

    public static string? ExpandirSiAplica(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        var m = Atajo.Match(texto);
        if (!m.Success)
            return null;

        var grupo = m.Groups[1].Value;
        var subcuenta = m.Groups[2].Value;

        int digitos;
        try
        {
            digitos = new AccessConfiguracionRepository().ObtenerNumeroDigitosCuentas();
        }
        catch
        {
            // If reading the configured digit count throws, 10 digits is assumed.
            digitos = 10;
        }

        // Example: with 10 digits, "43,1" gives total 10 and 7 zeros, so "4300000001". When the
        // groups together already exceed the digit count, no zeros are added.
        var total = Math.Max(digitos, grupo.Length + subcuenta.Length);
        var ceros = new string('0', total - grupo.Length - subcuenta.Length);

        return grupo + ceros + subcuenta;
    }
}
