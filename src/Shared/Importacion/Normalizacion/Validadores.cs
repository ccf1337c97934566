/*
 * Checks Spanish tax identifiers and bank account codes taken from imported cells, and returns
 * records that hold the cleaned value and any error text. ValidadorNif.Validar keeps only letters
 * and digits and sorts the value by its first character into the NIF, NIE, K/L/M or CIF branch,
 * each with its own control check. A two-letter prefix other than ES is accepted without a check.
 * ValidadorIban.Validar cleans the value the same way, turns a valid 20-digit Spanish account into
 * an IBAN, and then checks shape, Spanish length and the mod-97 rule through the shared Modulo97.
 */
namespace SolvaDor.Shared.Importacion.Normalizacion;

/// <summary>De qué tipo es un documento fiscal.</summary>
public enum TipoDocumentoFiscal
{
    Desconocido,
    Nif,
    Nie,
    Cif,
    /// <summary>NIF de las letras K, L y M (menores, residentes sin NIE, extranjeros sin NIE).</summary>
    ReusCateau,
    Extranjero,
}

/// <summary>El resultado de comprobar un NIF: el valor limpio, su tipo y, si no vale, por qué.</summary>
public sealed record ResultadoNif(bool Valido, string Valor, TipoDocumentoFiscal Tipo, string Error);

/// <summary>Comprueba NIF, NIE y CIF españoles por su letra o cifra de control.</summary>
public static class ValidadorNif
{
    private const string Letras = "TRWAGMYFPDXBNJZSQVHLCKE";

    public static ResultadoNif Validar(string? texto)
    {
        var v = new string((texto ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // The ES prefix is dropped only when nine characters remain; any other value starting with
        // ES is checked as it is.
        if (v.StartsWith("ES") && v.Length == 11) v = v[2..];
        if (v.Length == 0) return new ResultadoNif(false, v, TipoDocumentoFiscal.Desconocido, "vacío");

        // Con prefijo de otro país (FR, DE, PT…): extranjero, no se puede comprobar.
        if (v.Length >= 4 && char.IsLetter(v[0]) && char.IsLetter(v[1]) && !v.StartsWith("ES"))
            return new ResultadoNif(true, v, TipoDocumentoFiscal.Extranjero, string.Empty);

        if (v.Length != 9) return new ResultadoNif(false, v, TipoDocumentoFiscal.Desconocido, "con " + v.Length + " caracteres (tiene que tener 9)");

        char primero = v[0];
        if (char.IsDigit(primero))
        {
            if (!v[..8].All(char.IsDigit)) return new ResultadoNif(false, v, TipoDocumentoFiscal.Nif, "mal formado");
            // The eight digits modulo 23 index the letter table: 12345678 % 23 = 14, which gives
            // Z, so 12345678Z is valid.
            char letra = Letras[int.Parse(v[..8]) % 23];
            return letra == v[8]
                ? new ResultadoNif(true, v, TipoDocumentoFiscal.Nif, string.Empty)
                : new ResultadoNif(false, v, TipoDocumentoFiscal.Nif, "con la letra mal (sería " + letra + ")");
        }
        if (primero is 'X' or 'Y' or 'Z')
        {
            if (!v[1..8].All(char.IsDigit)) return new ResultadoNif(false, v, TipoDocumentoFiscal.Nie, "mal formado");
            // X, Y and Z stand for a leading digit 0, 1 or 2 ahead of the same modulo-23 rule, so
            // Y1234567 is checked as 11234567.
            char letra = Letras[int.Parse((primero - 'X') + v[1..8]) % 23];
            return letra == v[8]
                ? new ResultadoNif(true, v, TipoDocumentoFiscal.Nie, string.Empty)
                : new ResultadoNif(false, v, TipoDocumentoFiscal.Nie, "con la letra mal (sería " + letra + ")");
        }
        if (primero is 'K' or 'L' or 'M')
        {
            if (!v[1..8].All(char.IsDigit)) return new ResultadoNif(false, v, TipoDocumentoFiscal.ReusCateau, "mal formado");
            // Only the seven digits after the letter count here; no leading digit is added.
            char letra = Letras[int.Parse(v[1..8]) % 23];
            return letra == v[8]
                ? new ResultadoNif(true, v, TipoDocumentoFiscal.ReusCateau, string.Empty)
                : new ResultadoNif(false, v, TipoDocumentoFiscal.ReusCateau, "con la letra mal (sería " + letra + ")");
        }
        if ("ABCDEFGHJNPQRSUVW".Contains(primero))
        {
            if (!v[1..8].All(char.IsDigit)) return new ResultadoNif(false, v, TipoDocumentoFiscal.Cif, "mal formado");
            int suma = 0;
            for (int i = 1; i <= 7; i++)
            {
                int d = v[i] - '0';
                // Odd positions are doubled and their digits added (7 becomes 14, then 5); even
                // positions are added as they are.
                if (i % 2 == 1) { d *= 2; d = d / 10 + d % 10; }
                suma += d;
            }
            int control = (10 - suma % 10) % 10;
            char comoLetra = "JABCDEFGHI"[control];
            // Both forms of the control are accepted: for B1234567 the sum is 26 and the control
            // 4, so B12345674 and B1234567D both pass.
            bool valido = v[8] == (char)('0' + control) || v[8] == comoLetra;
            return valido
                ? new ResultadoNif(true, v, TipoDocumentoFiscal.Cif, string.Empty)
                : new ResultadoNif(false, v, TipoDocumentoFiscal.Cif, "con el dígito de control mal");
        }
        return new ResultadoNif(false, v, TipoDocumentoFiscal.Desconocido, "que no es ni NIF, ni NIE, ni CIF");
    }
}

/// <summary>El resultado de comprobar un IBAN: el valor limpio, si vale y, si venía como cuenta de 20 cifras, que se ha convertido.</summary>
public sealed record ResultadoIban(bool Valido, string Valor, string Error, bool ConvertidoDesdeCcc);

/// <summary>Comprueba IBAN (módulo 97), convierte las cuentas españolas de 20 cifras y comprueba BIC.</summary>
public static class ValidadorIban
{
    public static ResultadoIban Validar(string? texto)
    {
        var v = new string((texto ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (v.StartsWith("IBAN")) v = v[4..];
        if (v.Length == 0) return new ResultadoIban(false, string.Empty, "vacío", false);

        bool convertido = false;
        if (v.Length == 20 && v.All(char.IsDigit))
        {
            if (!CccValido(v)) return new ResultadoIban(false, string.Empty, "la cuenta de 20 cifras tiene mal los dígitos de control", false);
            // 1428 are the digits for E and S, with A counting as 10, and 00 holds the place of
            // the check digits. 98 minus the remainder gives those check digits, always written as
            // two digits.
            int control = 98 - Modulo97(v + "142800");
            v = "ES" + control.ToString("00") + v;
            convertido = true;
        }
        // Every failure returns an empty Valor, so a caller gets the cleaned value only when it is
        // valid.
        if (v.Length is < 15 or > 34 || !char.IsLetter(v[0]) || !char.IsLetter(v[1]) || !char.IsDigit(v[2]) || !char.IsDigit(v[3]))
            return new ResultadoIban(false, string.Empty, "no tiene forma de IBAN", false);
        if (v.StartsWith("ES") && v.Length != 24)
            return new ResultadoIban(false, string.Empty, "un IBAN español tiene 24 caracteres", false);
        // The country code and check digits move to the end, and a valid IBAN leaves remainder 1.
        if (Modulo97(v[4..] + v[..4]) != 1)
            return new ResultadoIban(false, string.Empty, "los dígitos de control no cuadran", false);
        return new ResultadoIban(true, v, string.Empty, convertido);
    }

    /// <summary>De cuatro en cuatro, como se escribe: «ES91 2100 0418 …».</summary>
    public static string Agrupado(string? iban)
    {
        var v = (iban ?? string.Empty).Replace(" ", "");
        // (length + 3) / 4 rounds up, so 24 characters give six groups and 22 give five groups
        // with a last group of two.
        return string.Join(' ', Enumerable.Range(0, (v.Length + 3) / 4).Select(i => v.Substring(i * 4, Math.Min(4, v.Length - i * 4))));
    }

    /// <summary>Un BIC: 4 letras del banco, 2 del país, 2 de la plaza y, si lleva, 3 de la oficina.</summary>
    public static bool BicValido(string? bic)
    {
        var v = (bic ?? string.Empty).Replace(" ", "").ToUpperInvariant();
        if (v.Length is not (8 or 11)) return false;
        return v[..6].All(char.IsLetter) && v[6..].All(char.IsLetterOrDigit);
    }

    private static int Modulo97(string texto)
    {
        int resto = 0;
        foreach (var c in texto)
        {
            // Each letter becomes its two-digit number and digits are folded in one at a time, so
            // the remainder stays under 97 and the int cannot overflow, however long the text.
            string trozo = char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString();
            foreach (var d in trozo) resto = (resto * 10 + (d - '0')) % 97;
        }
        return resto;
    }

    private static bool CccValido(string ccc)
    {
        int[] pesos = [1, 2, 4, 8, 5, 10, 9, 7, 3, 6];
        int Dc(string diez)
        {
            int suma = 0;
            for (int i = 0; i < 10; i++) suma += (diez[i] - '0') * pesos[i];
            int dc = 11 - suma % 11;
            return dc == 11 ? 0 : dc == 10 ? 1 : dc;
        }
        // The check digit at index 8 covers bank and branch, padded to ten with 00. The one at
        // index 9 covers the last ten account digits. A result of 11 counts as 0 and 10 as 1.
        return Dc("00" + ccc[..8]) == ccc[8] - '0' && Dc(ccc[10..]) == ccc[9] - '0';
    }
}
