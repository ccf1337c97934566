using System.Collections.Generic;
using System.Globalization;

namespace SolvaDor.Shared.Clientes;

/// Lo del código que le sale a una dirección de envío nueva: el más alto de los que
/// ya usa el mismo tercero, más uno.
///
/// Al número se le ponen por delante los ceros del que ya use ("013"). Los códigos
/// que no son un número no cuentan.
public static class ReglasCodigoDeDireccion
{
    private const int ElMayorQueCabe = 999;

    public static string ElSiguiente(IEnumerable<string> codigosDelTercero)
    {
        var usados = new HashSet<int>();
        var mayor = 0;
        var ancho = 1;
        foreach (var c in codigosDelTercero)
        {
            var bruto = c?.Trim() ?? "";
            // NumberStyles.None rejects signs, spaces and separators, so codes such as "-1" or
            // "1,5" are skipped rather than counted.
            if (!int.TryParse(bruto, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) continue;
            usados.Add(n);
            if (n > mayor) mayor = n;
            // Los ceros que ya use cada uno mandan, y el más ancho gana.
            if (bruto.Length > 1 && bruto[0] == '0' && bruto.Length > ancho) ancho = bruto.Length;
        }
        // Below 999 the code is simply the highest plus one, and gaps are not reused. For example,
        // with {"001", "005"} the result is "006".
        if (mayor < ElMayorQueCabe) return Dar(mayor + 1, ancho);
        // Llegado al tope, se recupera el primero que quede libre.
        for (var libre = 1; libre <= ElMayorQueCabe; libre++)
            if (!usados.Contains(libre)) return Dar(libre, ancho);
        return "";
    }

    private static string Dar(int n, int ancho)
        => n.ToString(CultureInfo.InvariantCulture).PadLeft(ancho, '0');
}
