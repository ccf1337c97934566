using System;
using System.Globalization;

namespace SolvaDor.Shared.Datos;

// Los NIF y CIF que se ponen a los contactos inventados de la demostración, con su dígito o letra
// de control bien calculados.
public static class NifDeDemostracion
{
    // Las iniciales de CIF que usa la demostración.
    public const string InicialesUsadas = "ABEHPQS";

    // El código de provincia que no existe, para que un CIF de demostración no sea el de una
    // empresa real.
    public const string ProvinciaQueNoExiste = "00";

    // Los NIF de demostración van por debajo de este tope.
    public const int TopeNifPersona = 100000;

    private const string LetrasNif = "TRWAGMYFPDXBNJZSQVHLCKE";
    private const string LetrasControlCif = "JABCDEFGHI";

    // El CIF de demostración número `numero`, de cinco cifras.
    public static string Cif(char inicial, int numero)
    {
        // Only the initials listed in InicialesUsadas are allowed, so a code outside that set is
        // never produced.
        if (InicialesUsadas.IndexOf(inicial) < 0)
            throw new ArgumentException($"La inicial '{inicial}' no está entre las que usa la demostración ({InicialesUsadas}).", nameof(inicial));
        if (numero < 0 || numero > 99999)
            throw new ArgumentOutOfRangeException(nameof(numero), "El número del CIF de demostración son cinco dígitos.");
        // Two province digits plus five digits give the seven digits the control is worked from.
        // Numero 123 gives 0000123.
        string siete = ProvinciaQueNoExiste + numero.ToString("00000", CultureInfo.InvariantCulture);
        int digitoDeControl = DigitoDeControlCif(siete);
        // Initials in PQRSNW carry a control letter, and the rest carry a control digit. Of the
        // allowed initials, P, Q and S get a letter, and A, B, E and H get a digit.
        char caracter = "PQRSNW".IndexOf(inicial) >= 0
            ? LetrasControlCif[digitoDeControl]
            : (char)('0' + digitoDeControl);
        return $"{inicial}{siete}{caracter}";
    }

    // El NIF de demostración número `numero`, de ocho cifras con la letra de control.
    public static string Nif(int numero)
    {
        if (numero <= 0 || numero >= TopeNifPersona)
            throw new ArgumentOutOfRangeException(nameof(numero),
                $"Los NIF de demostración van de 1 a {TopeNifPersona - 1}, que es el rango que no está en circulación.");
        string ocho = numero.ToString("00000000", CultureInfo.InvariantCulture);
        // The letter is numero modulo 23 looked up in the table. Numero 1 gives 00000001R.
        char letra = LetrasNif[numero % 23];
        return $"{ocho}{letra}";
    }

    private static int DigitoDeControlCif(string sieteDigitos)
    {
        int suma = 0;
        for (int i = 0; i < 7; i++)
        {
            int digito = sieteDigitos[i] - '0';
            // Positions 0, 2, 4 and 6 are doubled, and any doubled result over 9 has its digits
            // summed. 0000123 gives 0+0+0+0+2+2+6=10, so the control is 0.
            if (i % 2 == 0)
            {
                digito *= 2;
                if (digito > 9) digito -= 9;
            }
            suma += digito;
        }
        // The outer % 10 turns a sum that is already a multiple of ten into control 0, not 10.
        return (10 - suma % 10) % 10;
    }
}
