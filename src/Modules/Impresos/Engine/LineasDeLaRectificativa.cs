/*
 * Helpers for the lines of a rectificativa. They decide whether it cancels its original in full or
 * refers to one, and they flip the sign of quantity and amount columns in row dictionaries.
 * NegarFilas maps NegarFila over the rows. NegarFila negates only the columns that
 * SeNiegaLaColumna accepts, through Negar and, for text values, NegarTexto.
 */
using System.Globalization;

namespace SolvaDor.Modules.Impresos.Engine;

public static class LineasDeLaRectificativa
{
    public static readonly decimal ToleranciaDeRedondeoEur = 0.01m;

    public static readonly string[] ColumnasQueSeNiegan =
    {
        "Cantidad",
        "Total",
        "BaseImponible"
    };

    /// <summary>
    /// SeNiegaLaColumna decides from ColumnasQueSeNiegan alone, so these names keep their value, as
    /// does any name that is in neither list.
    /// </summary>
    public static readonly string[] ColumnasQueNuncaSeNiegan =
    {
        "Precio",
        "Iva",
        "CodIVA",
        "Recargo",
        "Descuento1",
        "Descuento2",
        "Descuento3",
        "NumLinea",
        "NumAlbaran",
        "Seccion"
    };

    public static bool AnulaLaFacturaEntera(decimal totalRectificativa, decimal totalOriginal)
    {
        // A zero total on either side never counts as cancelling the whole document.
        if (totalOriginal == 0m || totalRectificativa == 0m) return false;

        // Signs are ignored, so −120.00 against 120.01 leaves 0.01, which is within tolerance and
        // returns true; 120.02 would not.
        decimal descuadre = Math.Abs(Math.Abs(totalRectificativa) - Math.Abs(totalOriginal));
        return descuadre <= ToleranciaDeRedondeoEur;
    }

    public static bool EsUnaRectificativaConOrigen(string? docRelacionado, bool? marcaRectificativa)
    {
        if (string.IsNullOrWhiteSpace(docRelacionado)) return false;
        // A null flag still counts; only an explicit false rejects a document that names a related
        // one.
        return marcaRectificativa != false;
    }

    public static bool SeNiegaLaColumna(string? nombre)
    {
        string desnudo = (nombre ?? string.Empty).Trim();
        if (desnudo.Length == 0) return false;

        int punto = desnudo.LastIndexOf('.');
        // Qualified names compare by their last segment, e.g. "Lineas.Total" as "Total". A
        // trailing dot leaves the name whole, so "Total." is not negated.
        if (punto >= 0 && punto < desnudo.Length - 1)
            desnudo = desnudo[(punto + 1)..];

        foreach (string candidata in ColumnasQueSeNiegan)
        {
            if (string.Equals(desnudo, candidata, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static object? Negar(object? valor)
    {
        switch (valor)
        {
            // Zero is returned as it came, so no negative zero is produced. The short case casts
            // back because unary minus yields an int. Types not listed here, including other
            // numeric types, pass through unchanged.
            case null:
                return null;
            case decimal d:
                return d == 0m ? d : -d;
            case double dd:
                return dd == 0d ? dd : -dd;
            case float f:
                return f == 0f ? f : -f;
            case int i:
                return i == 0 ? i : -i;
            case long l:
                return l == 0L ? l : -l;
            case short s:
                return s == 0 ? s : (short)-s;
            case string texto:
                return NegarTexto(texto);
            default:
                return valor;
        }
    }

    /// <summary>
    /// Text that reads as a number in the current or invariant culture is negated and rewritten in
    /// the current culture with up to four decimals; anything else is returned as it came.
    /// La cultura actual se prueba primero sin separador de miles, luego la invariante y al final
    /// la actual con miles, para que "1.5" sea 1,5 y no 15 con una cultura de coma decimal.
    /// </summary>
    private static object? NegarTexto(string texto)
    {
        string limpio = texto.Trim();
        if (limpio.Length == 0) return texto;

        decimal numero;
        bool leido = decimal.TryParse(limpio, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out numero)
                  || decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out numero)
                  || decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.CurrentCulture, out numero);
        if (!leido) return texto;

        // Zero keeps its original text and format. Results show at most four decimals, so 1.23456
        // becomes -1.2346, written with the current culture's separators.
        if (numero == 0m) return texto;
        return (-numero).ToString("0.####", CultureInfo.CurrentCulture);
    }

    public static IReadOnlyDictionary<string, object?> NegarFila(IReadOnlyDictionary<string, object?>? fila)
    {
        // A null row yields a new empty dictionary.
        if (fila is null) return new Dictionary<string, object?>();

        // Keys are case-insensitive, so two source keys that differ only in case collapse into
        // one, and the later value wins.
        var resultado = new Dictionary<string, object?>(fila.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var par in fila)
        {
            resultado[par.Key] = SeNiegaLaColumna(par.Key) ? Negar(par.Value) : par.Value;
        }
        return resultado;
    }

    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> NegarFilas(
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? filas)
    {
        // Null gives an empty array and an empty list is returned as the same instance; otherwise
        // a new list is built.
        if (filas is null || filas.Count == 0) return filas ?? Array.Empty<IReadOnlyDictionary<string, object?>>();

        var resultado = new List<IReadOnlyDictionary<string, object?>>(filas.Count);
        foreach (var fila in filas) resultado.Add(NegarFila(fila));
        return resultado;
    }
}
