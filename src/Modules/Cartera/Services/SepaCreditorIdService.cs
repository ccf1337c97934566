/*
 * Builds the SEPA creditor identifier and its two check digits from a country, the company NIF and
 * an optional suffix. Both public calculators use the same NIF cleaning and country normalization,
 * so they give the same digits for the same input. The check digits are computed over NIF +
 * country + "00", and the suffix is not part of that calculation.
 */
using System.Globalization;
using System.Text;

namespace SolvaDor.Modules.Cartera.Services;

// Identificador único del acreedor SEPA: país + dígito de control (2) + sufijo
// ("000" si no se indica uno de 3 caracteres) + NIF del ordenante.
// El dígito de control sigue el algoritmo ISO 7064 Mod 97-10.
public static class SepaCreditorIdService
{
    public static string CalcularIdentificadorAcreedor(string paisIban, string nifEmpresa, string sufijo)
    {
        string pais = NormalizarPais(paisIban);
        string nif = LimpiarNif(nifEmpresa).ToUpperInvariant();
        // The trimmed suffix must have exactly 3 characters, so " 001 " becomes "001" and "01"
        // becomes "000".
        string sufijoNormalizado = string.IsNullOrWhiteSpace(sufijo) || sufijo.Trim().Length != 3 ? "000" : sufijo.Trim();
        string digitoControl = DigitoControlMod97(nif, pais);
        return (pais + digitoControl + sufijoNormalizado + nif).Replace(" ", "").ToUpperInvariant();
    }

    public static string CalcularDigitoControl(string nifEmpresa, string paisIban)
    {
        return DigitoControlMod97(LimpiarNif(nifEmpresa).ToUpperInvariant(), NormalizarPais(paisIban));
    }

    /// <summary>
    /// Removes separators and keeps letter case, so "B-12.345/678" becomes "B12345678".
    /// </summary>
    public static string LimpiarNif(string nif)
    {
        if (string.IsNullOrEmpty(nif))
        {
            return "";
        }
        return nif.Replace("-", "").Replace(".", "").Replace(",", "").Replace(" ", "").Replace("*", "").Replace("/", "");
    }

    /// <summary>
    /// Blank or one-character input gives "ES", and longer input keeps its first two letters
    /// upper-cased, for example "es91..." gives "ES".
    /// </summary>
    private static string NormalizarPais(string paisIban)
    {
        if (string.IsNullOrWhiteSpace(paisIban))
        {
            return "ES";
        }
        string p = paisIban.Trim().ToUpperInvariant();
        return p.Length >= 2 ? p[..2] : "ES";
    }

    private static string DigitoControlMod97(string nif, string pais)
    {
        // DC = "00" al calcular. Letras → A=10, D=13, ..., Z=35.
        string baseCadena = (nif + pais + "00").ToUpperInvariant();

        StringBuilder sb = new StringBuilder();
        foreach (char c in baseCadena)
        {
            // Characters that are neither A–Z nor digits are skipped.
            if (c >= 'A' && c <= 'Z')
            {
                sb.Append(c - 'A' + 10);
            }
            else if (char.IsDigit(c))
            {
                sb.Append(c);
            }
        }

        // Computes the remainder digit by digit to avoid big numbers. resto + c.ToString()
        // concatenates, so with resto 45 and digit 7 it parses "457" and 457 % 97 gives 69.
        int resto = 0;
        foreach (char c in sb.ToString())
        {
            resto = int.Parse(resto + c.ToString(), CultureInfo.InvariantCulture) % 97;
        }

        // The result falls between 1 and 98, and the "00" format pads it, so 5 becomes "05".
        int result = 98 - resto;
        return result.ToString("00", CultureInfo.InvariantCulture);
    }
}
