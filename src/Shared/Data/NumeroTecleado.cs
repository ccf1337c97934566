/*
 * Parses amounts typed in Spanish or English style into a decimal and formats numbers back for
 * display. Leer strips spaces, non-breaking spaces, euro and percent signs. From the separators
 * that appear, it decides whether a comma or a dot is the decimal mark, then falls back to
 * invariant and then current-culture parsing. LeerO and ParaPantalla build on Leer, and Escribir
 * renders with the current culture's group and decimal separators.
 */
using System;
using System.Globalization;

namespace SolvaDor.Shared.Data;

/// <summary>
/// Lee lo que el usuario teclea en una casilla de importe y saca de ahí un número de verdad.
/// </summary>
public static class NumeroTecleado
{
    public static decimal? Leer(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        var t = texto.Trim()
                     .Replace(" ", string.Empty)
                     .Replace("\u00A0", string.Empty)
                     .Replace("€", string.Empty)
                     .Replace("%", string.Empty);
        if (t.Length == 0)
        {
            return null;
        }

        var tieneComa = t.Contains(',');
        var tienePunto = t.Contains('.');

        // With only commas, each comma is read as the decimal mark: "12,5" gives 12.5 and "1,234"
        // gives 1.234.
        if (tieneComa && !tienePunto)
        {
            if (Invariante(t.Replace(",", "."), out decimal v))
            {
                return v;
            }
        }
        else if (tienePunto && !tieneComa)
        {
            var partes = t.Split('.');
            // A single dot followed by one or two digits is decimal, so "12.50" gives 12.50. Three
            // digits, as in "1.234", or several dots, as in "1.234.567", are taken as thousands
            // separators and removed, giving 1234 and 1234567.
            if (partes.Length == 2)
            {
                var decimalesTraPunto = partes[1].Length;
                if (decimalesTraPunto >= 1 && decimalesTraPunto <= 2 && Invariante(t, out decimal v))
                {
                    return v;
                }
            }
            if (Invariante(t.Replace(".", string.Empty), out decimal v2))
            {
                return v2;
            }
        }
        else if (tieneComa && tienePunto)
        {
            // With both marks, whichever comes last is the decimal one: "1.234,56" and "1,234.56"
            // both give 1234.56.
            if (t.LastIndexOf(',') > t.LastIndexOf('.'))
            {
                if (Invariante(t.Replace(".", string.Empty).Replace(",", "."), out decimal v))
                {
                    return v;
                }
            }
            else if (Invariante(t.Replace(",", string.Empty), out decimal v))
            {
                return v;
            }
        }

        // Reached when the branch chosen above failed to parse; current-culture parsing is the
        // last try before null.
        if (Invariante(t, out decimal inv))
        {
            return inv;
        }
        if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out var local))
        {
            return local;
        }

        return null;
    }

    public static decimal LeerO(string texto, decimal siNoEsUnNumero = 0m)
        => Leer(texto) ?? siNoEsUnNumero;

    public static string ParaPantalla(object valor, int decimales = 2)
    {
        if (valor == null)
        {
            return "";
        }

        switch (valor)
        {
            case decimal d: return Escribir(d, decimales);
            case double dd: return EscribirDoble(dd, decimales);
            case float f: return EscribirDoble(f, decimales);
            case int i: return Escribir(i, decimales);
            case long l: return Escribir(l, decimales);
            case short s: return Escribir(s, decimales);
            case byte b: return Escribir(b, decimales);
        }

        var texto = valor as string ?? valor.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(texto))
        {
            return "";
        }
        var n = Leer(texto);
        return n.HasValue ? Escribir(n.Value, decimales) : texto;
    }

    public static string Escribir(decimal valor, int decimales = 2)
        => valor.ToString("N" + decimales.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);

    private static string EscribirDoble(double valor, int decimales)
    {
        // The cast to decimal would throw for NaN, infinities or magnitudes beyond decimal's
        // range, so these show as empty.
        if (double.IsNaN(valor) || double.IsInfinity(valor) || Math.Abs(valor) >= (double)decimal.MaxValue)
        {
            return "";
        }
        return Escribir((decimal)valor, decimales);
    }

    private static bool Invariante(string texto, out decimal valor)
        => decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
}
