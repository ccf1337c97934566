using System;
using System.Linq;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Reconoce, en el detalle que el motor devuelve para cada sentencia, las que dicen que
/// "ya está" aquello que se quería crear — un campo, una tabla o un índice que ya existe.
///
/// <para>
/// No es un error: se da cuando se actualiza una estructura que ya se había actualizado antes.
/// Lo que no encaja con ninguna de estas palabras se considera un error.
/// </para>
/// </summary>
public static class MensajesActualizaEstructura
{
    // Las palabras se buscan sin distinguir mayúsculas de minúsculas.
    private static readonly string[] SenalesDeYaExiste =
    [
        "exist",          // existe, exists, already exist
        "ya está", "ya esta",
        "duplicad", "duplicate",
        "ya tiene un índice", "ya tiene un indice",
        "already has an index",
    ];

    // Detalles que dicen que algo falta; son errores aunque contengan "exist".
    private static readonly string[] SenalesDeNoExiste =
    [
        "not exist", "no exist", "n't exist", "inexistent",
    ];

    /// <summary>Indica si un detalle del motor habla de algo que ya existía.</summary>
    public static bool EsAlgoQueYaExiste(string? detalle)
    {
        // A null or blank detail is never taken as "already exists", so it counts as an error.
        var d = (detalle ?? "").Trim();
        if (d.Length == 0) return false;
        // Any signal anywhere in the text counts; "exist" alone also matches "existe" and "exists",
        // but a detail saying that something does not exist is an error.
        if (SenalesDeNoExiste.Any(s => d.Contains(s, StringComparison.OrdinalIgnoreCase))) return false;
        return SenalesDeYaExiste.Any(s => d.Contains(s, StringComparison.OrdinalIgnoreCase));
    }
}
