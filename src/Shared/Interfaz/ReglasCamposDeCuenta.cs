namespace SolvaDor.Shared.Interfaz;

/// <summary>
/// Qué columnas son un código de cuenta (PGC), para hacerlas pinchables en los informes.
/// </summary>
public static class ReglasCamposDeCuenta
{
    // En los informes, columnas y filtros llegan como "Alias.Columna" y entre paréntesis ("(DebeBuscado)");
    // la regla va con el nombre pelado. "Cuentas" / "Cuentas08" es el alias del plan general.
    private static readonly HashSet<string> SonCuenta = new(StringComparer.OrdinalIgnoreCase)
    {
        "CodCuenta", "Cuenta", "SubCuenta", "CodSubCuenta", "CuentaContable", "CodCuentaContable",
        "CuentaPago", "CuentaCobro", "CuentaNV", "CodCuentaBanco", "CuentaBanco",
        "SubInmovilizado", "SubAmortizacion", "SubCuentaInmovilizado", "SubCuentaAmortizacion",
        // el código de cliente y el de proveedor llevan las cuentas (400/430), así que
        // también se pinchan: llevan al tercero de detrás.
        "CodCliente", "CodProveedor", "CodAcreedor", "CodigoCliente", "CodigoProveedor"
    };

    private static readonly HashSet<string> NoSonCuenta = new(StringComparer.OrdinalIgnoreCase)
    {
        // la cuenta bancaria del cliente (su IBAN): un texto, no llevan a nada.
        "CodCuentaBancaria", "NumCuenta", "ACuenta", "Cuentas"
    };

    /// <summary>
    /// El "alias.campo" de un resultado o de un filtro puede llevar paréntesis,
    /// "(Cuentas08.CodCuenta)", y segmentos entre corchetes: se parte por el último punto
    /// y la regla va con el último segmento pelado. Lo que cuelga del alias del plan
    /// general ("Cuentas.CodPlan") y "ACuenta" no son una cuenta del PGC.
    /// </summary>
    public static bool EsCampoDeCuenta(string campo)
    {
        // Brackets, parentheses and spaces are trimmed from both ends, so "(Cuentas08.CodCuenta)"
        // becomes "Cuentas08.CodCuenta" before splitting.
        var bruto = (campo ?? "").Trim().Trim('(', ')', '[', ']', ' ');
        var punto = bruto.LastIndexOf('.');
        if (punto >= 0)
        {
            var alias = bruto[..punto].Trim('[', ']', ' ');
            // Anything under the chart-of-accounts alias, even "Cuentas.CodCuenta", is rejected
            // here before the name lists are checked.
            if (alias.Equals("Cuentas", StringComparison.OrdinalIgnoreCase)
                || alias.Equals("Cuentas08", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bruto = bruto[(punto + 1)..].Trim('[', ']', ' ');
        }

        if (bruto.Length == 0)
        {
            return false;
        }

        // The exclusion list is checked first, so a name in both lists is never treated as an
        // account.
        if (NoSonCuenta.Contains(bruto))
        {
            return false;
        }

        if (SonCuenta.Contains(bruto))
        {
            return true;
        }

        // Las contrapartidas del asiento también son cuentas.
        return bruto.StartsWith("Contrapartida", StringComparison.OrdinalIgnoreCase);
    }
}
