using SolvaDor.Shared.Articulos;

namespace SolvaDor.Modules.Articulos.Services;

/// <summary>
/// Resolución centralizada de la clasificación fiscal (bien / servicio) de un artículo.
/// </summary>
public static class ClasificacionBienServicio
{
    public const string CodigoServicio = "S";
    public const string CodigoBien = "B";

    /// <summary>
    /// Clasificación fiscal del artículo.
    /// </summary>
    /// <param name="claseFiscalDelTipo">Texto de la clase fiscal del artículo.</param>
    /// <param name="servicioPorDefecto">
    /// Cuando el artículo no indica nada: ¿se asume que es servicio o bien?
    /// </param>
    public static ClaseFiscalArticulo Resolver(string? claseFiscalDelTipo, bool servicioPorDefecto)
    {
        // Only a blank or unrecognised value falls back to the default; any recognised value
        // overrides it.
        if (Interpretar(claseFiscalDelTipo) is { } clase)
            return clase;

        return servicioPorDefecto ? ClaseFiscalArticulo.Servicio : ClaseFiscalArticulo.Bien;
    }

    /// <summary>
    /// Interpreta el texto guardado: B/S, los códigos P y M (bien), o los booleanos
    /// True/False, 1/-1/0. Devuelve null cuando el texto está vacío o no dice con claridad
    /// cuál es la clase.
    /// </summary>
    public static ClaseFiscalArticulo? Interpretar(string? valor)
    {
        var texto = (valor ?? "").Trim();
        if (texto.Length == 0) return null;

        // The prefix is tested before the boolean forms, so text such as "Servicio" or "Bien" is
        // recognised by its first letter. The order matters: "True" and "False" do not start with
        // S, B, P or M, so they reach the checks below.
        if (texto.StartsWith("S", StringComparison.OrdinalIgnoreCase)) return ClaseFiscalArticulo.Servicio;
        if (texto.StartsWith("B", StringComparison.OrdinalIgnoreCase)) return ClaseFiscalArticulo.Bien;
        if (texto.StartsWith("P", StringComparison.OrdinalIgnoreCase)) return ClaseFiscalArticulo.Bien;
        if (texto.StartsWith("M", StringComparison.OrdinalIgnoreCase)) return ClaseFiscalArticulo.Bien;

        // -1 counts as true as well as 1.
        if (texto.Equals("True", StringComparison.OrdinalIgnoreCase) ||
            texto == "1"     || texto == "-1") return ClaseFiscalArticulo.Servicio;

        if (texto.Equals("False", StringComparison.OrdinalIgnoreCase) ||
            texto == "0") return ClaseFiscalArticulo.Bien;

        return null;
    }

    /// <summary>Código B/S que se guarda para una clasificación.</summary>
    public static string Codigo(ClaseFiscalArticulo clase)
        => clase == ClaseFiscalArticulo.Servicio ? CodigoServicio : CodigoBien;
}
