namespace SolvaDor.Modules.Impresos.Engine;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — BUSQUEDA POR PARTE DE UN CAMPO
//  (funcion pura — unit-test-friendly, sin acceso a datos).
//
//  Un rango Desde/Hasta sin comodines se trata como literal (retorna null).
//  Con un '*' en Desde y sin Hasta (salvo TipoDato 2), el rango se convierte
//  en un patron LIKE sobre la misma clave: 'UM1*' selecciona UM1%,
//  'UMH*11A' selecciona UMH%11A, '*YO*' selecciona %YO%.
// ═══════════════════════════════════════════════════════════════════════

/// <summary>Conversion pura desde/hasta → patron SQL LIKE para el escaner de
/// facturas fiscales.</summary>
public static class BusquedaPorParte
{
    /// <summary>Decide si un rango Desde/Hasta del escaner es busqueda por
    /// parte del campo (convierte '*' en '%' para un LIKE sobre el
    /// mismo campo) o se queda literal. <see langword="null"/> =
    /// literales (TipoDato 2, Hasta informado o Desde sin '*'); en
    /// otro caso, el patron LIKE con las comillas duplicadas.</summary>
    public static string? Patron(string? desde, string? hasta, int tipoDeDato)
    {
        // El TipoDato 2 nunca se busca por parte.
        if (tipoDeDato == 2) return null;
        // Any non-blank Hasta keeps the range literal, even when Desde holds '*'.
        if (!string.IsNullOrWhiteSpace(hasta)) return null;
        var d = (desde ?? string.Empty).Trim();
        // A blank Desde or one with no '*' is literal; the input is trimmed first, so " A* "
        // becomes "A%".
        if (d.Length == 0 || !d.Contains('*')) return null;
        // Single quotes are doubled so the pattern can sit inside a SQL literal. Example: "O'B*"
        // gives "O''B%". Only '*' is mapped; '%' or '_' already in Desde pass through as LIKE
        // wildcards.
        return d
            .Replace("'", "''")
            .Replace('*', '%');
    }
}
