namespace SolvaDor.Shared.Documentos;

/// <summary>
/// Reglas de los números de documento que comparten varias pantallas, para probarlas sin levantar nada.
/// SIN BASE DE DATOS ni interfaz.
/// </summary>
public static class ReglasNumeroDeDocumento
{
    /// <summary>
    /// La fila de la tabla de números de documento QUE MANDA para un número —y si viene, una sección—.
    /// </summary>
    /// <remarks>
    /// Primero la fila cuyo número propio es ese número; si no hay ninguna, la que no tiene número propio (0 o
    /// menos). Entre las que valen, gana la de la misma sección; si ninguna lo es, la primera. -1 si no hay.
    /// </remarks>
    public static int LaFilaDelNumero(IReadOnlyList<int> numerosPropios, IReadOnlyList<string?> secciones, int numero, string? seccion = null)
    {
        // An exact match on the number beats any row with no number of its own, even if the exact
        // row is in another section.
        var fila = LaMejorEntre(numerosPropios, secciones, propio => propio == numero, seccion);
        if (fila < 0)
            return LaMejorEntre(numerosPropios, secciones, propio => propio <= 0, seccion);
        return fila;
    }

    /// <summary>
    /// Walks the list once: it returns the first valid row in the same section, or else the first
    /// valid row. Assumes secciones is at least as long as numerosPropios.
    /// </summary>
    private static int LaMejorEntre(IReadOnlyList<int> numerosPropios, IReadOnlyList<string?> secciones, Func<int, bool> vale, string? seccion)
    {
        var primera = -1;
        for (var i = 0; i < numerosPropios.Count; i++)
        {
            if (!vale(numerosPropios[i])) continue;
            if (primera < 0)
                primera = i;
            // With no section given, the first valid row wins and sections are ignored.
            if (seccion is not null && LaMismaSeccion(secciones[i], seccion))
                return i;
        }
        return primera;
    }

    private static bool LaMismaSeccion(string? una, string? otra)
        => string.Equals(SeccionNormalizada(una), SeccionNormalizada(otra), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or null counts as section "0", so "" and "0" match each other.
    /// </summary>
    private static string SeccionNormalizada(string? seccion)
        => string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

    /// <summary>Si la clave de la tabla es tercero y número (VenPrev, ComPrev y ComAlba).</summary>
    public static bool LaClaveEsTerceroYNumero(string? tabla)
        => string.Equals(tabla, "VenPrev", StringComparison.OrdinalIgnoreCase)
           || string.Equals(tabla, "ComPrev", StringComparison.OrdinalIgnoreCase)
           || string.Equals(tabla, "ComAlba", StringComparison.OrdinalIgnoreCase);
}
