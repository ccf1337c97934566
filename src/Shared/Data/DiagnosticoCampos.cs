/*
 * Turns Access engine failures on save into Spanish explanations for the user.
 * EsErrorDeRegistroDemasiadoGrande recognises the whole-record-too-large error from its message
 * text in Spanish or English, and ExplicacionRegistroDemasiadoGrande is the fixed text for that
 * case. ExplicarCampoDemasiadoPequeno compares each text value being saved with its column width
 * and names the fields that overflow.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Data;

/// <summary>
/// Traductor «humano» de los errores del motor de Access.
/// </summary>
public static class DiagnosticoCampos
{
    public const string ExplicacionRegistroDemasiadoGrande =
        "No se ha podido guardar porque esa FILA de la base de datos ya no admite más datos: " +
        "Access no deja pasar de unos 4.000 caracteres entre todos los campos de un mismo registro, " +
        "y esa tabla ya está en el límite. No es culpa del dato que acabas de escribir (aunque " +
        "fuera corto). Hay que guardarlo en otro sitio, no acortarlo.";

    /// <summary>
    /// A qué campo NO le cabe el valor que se está guardando.
    /// </summary>
    public static string ExplicarCampoDemasiadoPequeno(
        string tabla,
        IReadOnlyList<string>? nombresCampos,
        IReadOnlyList<object?>? valores,
        IReadOnlyDictionary<string, int> tamanosDeColumna)
    {
        // Any missing input gives an empty string, the same result as finding no culprit, so
        // callers can read an empty return as nothing to explain.
        if (nombresCampos == null || valores == null || tamanosDeColumna == null)
        {
            return "";
        }

        var culpables = new List<string>();
        // Names and values are paired by index up to the shorter list. Only non-empty strings are
        // checked, and a column missing from the sizes or with size zero or less is skipped. For
        // example, a column of size 10 given a 12-character text is reported.
        for (var i = 0; i < nombresCampos.Count && i < valores.Count; i++)
        {
            if (valores[i] is not string texto || texto.Length == 0)
            {
                continue;
            }
            if (tamanosDeColumna.TryGetValue(nombresCampos[i], out var tamano)
                && tamano > 0 && texto.Length > tamano)
            {
                culpables.Add(
                    $"«{nombresCampos[i]}» de la tabla {tabla} admite {tamano} caracteres " +
                    $"y se le están metiendo {texto.Length} (\"{texto}\")");
            }
        }

        if (culpables.Count == 0)
        {
            return "";
        }
        return "El campo que no cabe es: " + string.Join("; ", culpables)
             + ". Se arregla ensanchando esa columna desde Actualiza.dbq (ModTamano).";
    }

    public static bool EsErrorDeRegistroDemasiadoGrande(string? mensaje)
    {
        var m = (mensaje ?? "").ToLowerInvariant();
        return (m.Contains("registro") && m.Contains("demasiado grande"))
            || (m.Contains("record") && m.Contains("too large"));
    }
}
