using System.Globalization;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Los valores de fábrica de la tabla <c>Configuracion</c>.
/// </summary>
public static partial class DatosInicialesEmpresa
{
    /// <summary>
    /// Los valores con que empieza <c>Configuracion</c>: la moneda, los dígitos de cuenta, los formatos
    /// de los importes, las subcuentas por defecto y las líneas de LOPD.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, object>> ValoresDeConfiguracion()
    {
        // The format values are doubles, not strings, so Comprobar neither measures them nor looks
        // them up as subaccounts.
        List<KeyValuePair<string, object>> pares = new()
        {
            new("CodMoneda", MonedaPorDefecto),
            new("NumDigCuentas", NumeroDeDigitosDeCuenta),
            new("FormatoTotal", 0.01),
            new("FormatoSubTotal", 0.01),
            new("FormatoPrecio", 0.01),
            new("FormatoCantidad", 0.1),
            new("SubCuentaVentas", "7000000000"),
            new("IvaVentas", "4770000000"),
            new("BancoVentas", "5720000000"),
            new("DescuentosVentas", "7060000000"),
            new("ContrapartidaVentas", "7000000000"),
            new("IRPFVentas", "4730000000"),
            new("SubCuentaCompras", "6000000000"),
            new("IvaCompras", "4720000000"),
            new("BancoCompras", "5720000000"),
            new("DescuentosCompras", "6060000000"),
            new("ContrapartidaCompras", "6000000000"),
            new("IRPFCompras", "4751000000"),
            new("IvaComunitarioCompras", "4720000001"),
            new("IvaComunitarioVentas", "4770000001"),
            new("IvaSujetoPasivoCompras", "4720000002"),
            new("IvaSujetoPasivoVentas", "4770000002"),
            new("IvaExtraComunitarioCompras", "4720000003"),
            new("IvaExtraComunitarioVentas", "4770000003"),
        };
        // The LOPD columns are numbered from 1, so index 0 goes to LOPD1. Comprobar limits the
        // list to fifteen lines, which is the last column.
        for (int i = 0; i < LineasLopd.Count; i++)
        {
            pares.Add(new("LOPD" + (i + 1).ToString(CultureInfo.InvariantCulture), LineasLopd[i]));
        }
        return pares;
    }

    /// <summary>
    /// El valor de fábrica de una columna de <c>Configuracion</c>, como texto.
    /// </summary>
    /// <returns>Cadena vacía si se le pasa una columna que esta tabla no lleva.</returns>
    public static string ValorDeFabrica(string clave)
    {
        // A null or blank key returns an empty string, the same result as an unknown column.
        string buscado = (clave ?? "").Trim();
        if (buscado.Length == 0)
        {
            return "";
        }
        foreach (KeyValuePair<string, object> fila in ValoresDeConfiguracion())
        {
            // Keys are matched ignoring case, so "codmoneda" finds CodMoneda. The first match
            // wins.
            if (string.Equals(fila.Key, buscado, StringComparison.OrdinalIgnoreCase))
            {
                // Los formatos, que no son texto, se escriben con el punto decimal invariante,
                // sea cual sea el idioma de quien instala.
                return fila.Value is string texto
                    ? texto.Trim()
                    : Convert.ToString(fila.Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            }
        }
        return "";
    }
}
