using System.Globalization;

namespace SolvaDor.Shared.Datos;

// Los números escritos, con coma o con punto decimal y con o sin separador de miles. Si no viene
// nada con sentido, da cero.
public static class NumeroDeTexto
{
    public static decimal Leer(string texto)
    {
        // Null, empty, whitespace and unparseable text all give 0, so a caller cannot tell "0"
        // apart from bad input.
        if (string.IsNullOrWhiteSpace(texto)) return 0m;

        string lo = texto.Trim();
        // El último en la fila, que es el que separa los decimales: «300.000,45» es 300000,45,
        // no 30000045, y «300,000.45» es al revés.
        int i = lo.LastIndexOf(',');
        int j = lo.LastIndexOf('.');
        char separador, miles;
        if (i >= 0 && j >= 0)
        {
            bool primeroLaComa = i > j;
            separador = primeroLaComa ? ',' : '.';
            miles = primeroLaComa ? '.' : ',';
        }
        else if (i >= 0)
        {
            separador = ',';
            miles = '.';
        }
        else
        {
            // Sin coma, el punto es el decimal.
            separador = '.';
            miles = ',';
        }

        // Thousands marks are removed and the decimal mark becomes a dot before parsing as
        // invariant. With only commas, "1,234" reads as 1.234, not 1234.
        return decimal.TryParse(lo.Replace(miles.ToString(), "", System.StringComparison.Ordinal).Replace(separador, '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valor)
            ? valor
            : 0m;
    }
}
