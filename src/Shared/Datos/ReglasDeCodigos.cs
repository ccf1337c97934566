namespace SolvaDor.Shared.Datos;

using System.Globalization;

/// <summary>
/// Los códigos que el cliente no teclea.
///
/// Cuando se da de alta un cliente o un proveedor sin código, se propone el
/// primero libre: el menor no usado entre el más pequeño y el más grande de
/// los que tienen la misma longitud, o el siguiente al mayor si no hay hueco.
/// Un código que no tenga esa longitud o no sea un número no entra en la cuenta.
/// </summary>
public static class ReglasDeCodigos
{
    /// <summary>
    /// El código para dar de alta: el primero LIBRE. Sin códigos, el prefijo
    /// completado con ceros y un uno al final.
    /// </summary>
    /// <param name="codigos">Los códigos que ya existen en esa tabla.</param>
    /// <param name="prefijo">El prefijo de la tabla.</param>
    /// <param name="longitudConfigurada">La longitud del código configurada para la empresa.</param>
    public static string SiguienteCodigoDisponible(
        IEnumerable<string?> codigos,
        string prefijo,
        int longitudConfigurada)
    {
        string pre = prefijo ?? "";

        // Como mínimo, el prefijo y una cifra más.
        int largo = System.Math.Max(longitudConfigurada, pre.Length + 1);

        HashSet<long> usados = [];
        foreach (string c in codigos ?? Enumerable.Empty<string>())
        {
            if (c == null) continue;
            // Only codes of exactly this length count, so "0042" does not take up a slot when the
            // length is 6.
            if (c.Length != largo) continue;
            // Integer style accepts a sign and spaces; negatives are discarded on the next line.
            if (!long.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out long valor)) continue;
            if (valor < 0) continue;
            usados.Add(valor);
        }

        if (usados.Count == 0)
        {
            // Sin códigos no hay nada que mirar: el prefijo, ceros y un uno al final.
            return pre + new string('0', System.Math.Max(0, largo - pre.Length - 1)) + "1";
        }

        // El primer hueco entre el menor y el mayor; si no hay, el siguiente al mayor.
        long mn = usados.Min();
        long mx = usados.Max();
        // Gaps are only looked for between the existing minimum and maximum. With {1, 2, 4}, 3 is
        // returned; values below the minimum are never proposed.
        for (long c = mn + 1; c < mx; c++)
        {
            if (usados.Contains(c)) continue;
            return c.ToString(CultureInfo.InvariantCulture).PadLeft(largo, '0');
        }

        // With {1, 2, 3} and length 6 the result is "000004".
        return (mx + 1).ToString(CultureInfo.InvariantCulture).PadLeft(largo, '0');
    }

    /// <summary>
    /// Los que tienen que contar para ESTA tabla: los que empiezan por el
    /// prefijo y son todo números.
    /// </summary>
    public static List<string> SoloLosDelPrefijo(
        IEnumerable<string?> codigos,
        string prefijo)
    {
        string pre = prefijo ?? "";
        List<string> limpios = [];
        foreach (string? c in codigos ?? Enumerable.Empty<string?>())
        {
            string bruto = (c ?? "").Trim();
            if (bruto.Length == 0) continue;
            // The prefix comparison ignores case.
            if (!bruto.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) continue;
            // Whole codes made only of digits; a code with a space inside is discarded because
            // trimming only removes the ends.
            if (!bruto.All(char.IsDigit)) continue;
            limpios.Add(bruto);
        }
        return limpios;
    }
}
