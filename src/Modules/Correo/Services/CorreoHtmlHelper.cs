/*
 * Turns CRLF or LF line breaks into "<br/>" plus a newline, and returns an empty string for null
 * input.
 */
using System;

namespace SolvaDor.Modules.Correo.Services;

public static class CorreoHtmlHelper
{
    public static string ConvertirSaltosDeLineaABr(string? html)
    {
        if (string.IsNullOrEmpty(html))
            return html ?? string.Empty;
        return html.Replace("\r\n", "\n").Replace("\n", "<br/>\n");
    }
}
