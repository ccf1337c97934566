using System;
using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// URL del QR VERI*FACTU según el bloque 4.6 de la ficha.
/// </summary>
public static class VerifactuQr
{
    /// <summary>
    /// The test and production hosts differ. UrlBase picks one by comparing with Produccion only,
    /// so every other EntornoVerifactu value goes to test.
    /// </summary>
    public const string UrlBaseVerificablePruebas = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR";
    public const string UrlBaseVerificableProduccion = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
    public const string UrlBaseNoVerificablePruebas = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu";
    public const string UrlBaseNoVerificableProduccion = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu";

    public const string TextoEncima = "QR tributario:";
    public const string FraseVerificable = "Factura verificable en la sede electrónica de la AEAT";
    public const string FraseVerificableCorta = "VERI*FACTU";

    /// <summary>Longitud fija del NIF: 9 caracteres.</summary>
    public const int LongitudNif = 9;
    /// <summary>Máximo de caracteres del número de serie en la URL.</summary>
    public const int MaxLongitudNumSerie = 60;
    /// <summary>Máximo de dígitos de la parte entera del importe en la URL.</summary>
    public const int MaxDigitosEnterosImporte = 12;

    /// <summary>Tamaño mínimo del QR en la representación impresa (mm).</summary>
    public const double TamanoMinimoMm = 30.0;
    /// <summary>Tamaño máximo del QR en la representación impresa (mm).</summary>
    public const double TamanoMaximoMm = 40.0;
    /// <summary>Zona blanca mínima alrededor del QR, 2 mm.</summary>
    public const double ZonaBlancaMinimaMm = 2.0;
    /// <summary>Zona blanca recomendada alrededor del QR, 6 mm.</summary>
    public const double ZonaBlancaRecomendadaMm = 6.0;

    /// <summary>Letras de control del NIF de persona física, indexadas por el número módulo 23.</summary>
    private const string LetrasNif = "TRWAGMYFPDXBNJZSQVHLCKE";
    /// <summary>Letras iniciales válidas de un CIF.</summary>
    private const string LetrasInicialesCif = "ABCDEFGHJKLMNPQRSUVW";

    /// <summary>Letras de control del CIF (dígito de control o letra según el caso).</summary>
    private const string LetrasControlCif = "JABCDEFGHI";

    // ---------------------------------------------------------------
    // Construcción de la URL.
    // ---------------------------------------------------------------

    /// <summary>
    /// URL base según si la factura es verificable y el entorno elegido.
    /// Las facturas no verificables usan ValidarQRNoVerifactu.
    /// </summary>
    public static string UrlBase(bool emiteFacturasVerificables, EntornoVerifactu entorno)
    {
        if (emiteFacturasVerificables)
        {
            // Only an exact Produccion value selects production. Any other entorno uses the test
            // address.
            return entorno == EntornoVerifactu.Produccion
                ? UrlBaseVerificableProduccion
                : UrlBaseVerificablePruebas;
        }
        return entorno == EntornoVerifactu.Produccion
            ? UrlBaseNoVerificableProduccion
            : UrlBaseNoVerificablePruebas;
    }

    /// <summary>Construye la URL completa con los cuatro parámetros en el orden oficial.</summary>
    public static string ConstruirUrl(
        string nif,
        string numSerieFactura,
        DateTime fechaExpedicion,
        decimal importeTotal,
        bool emiteFacturasVerificables,
        EntornoVerifactu entorno)
    {
        // The values are formatted the same way the fingerprint formatters do, so the QR date and
        // amount match the hashed record.
        return ConstruirUrl(nif, numSerieFactura,
            FormatearFecha(fechaExpedicion), FormatearImporte(importeTotal),
            emiteFacturasVerificables, entorno);
    }

    /// <summary>Construye la URL a partir de los valores ya formateados como figuran en la factura.</summary>
    public static string ConstruirUrl(
        string nif,
        string numSerieFactura,
        string fechaExpedicion,
        string importeTotal,
        bool emiteFacturasVerificables,
        EntornoVerifactu entorno)
    {
        var sb = new StringBuilder();
        sb.Append(UrlBase(emiteFacturasVerificables, entorno));
        // Parameters are appended in the fixed order nif, numserie, fecha, importe. Each value is
        // percent-encoded, so "&" or "=" inside a series number cannot split the query.
        sb.Append("?nif=").Append(Codificar(nif));
        sb.Append("&numserie=").Append(Codificar(numSerieFactura));
        sb.Append("&fecha=").Append(Codificar(fechaExpedicion));
        sb.Append("&importe=").Append(Codificar(importeTotal));
        return sb.ToString();
    }

    /// <summary>Añade formato=json a la URL.</summary>
    public static string ConUrlFormatoJson(string urlQr)
    {
        if (string.IsNullOrEmpty(urlQr)) throw new ArgumentException("La URL no puede estar vacía.", nameof(urlQr));
        // This assumes the URL already has a query string, as ConstruirUrl output does, because it
        // appends with "&" rather than "?".
        return urlQr + "&formato=json";
    }

    /// <summary>Añade idioma=xx a la URL. Idiomas: es, ca, gl, eu, va, en.</summary>
    public static string ConIdioma(string url, string idioma)
    {
        if (string.IsNullOrEmpty(url)) throw new ArgumentException("La URL no puede estar vacía.", nameof(url));
        if (!EsIdiomaValido(idioma)) throw new ArgumentException("Idioma no admitido: " + idioma, nameof(idioma));
        // The code is lowercased after validation, so "ES" is accepted and written as "es".
        return url + "&idioma=" + idioma.ToLowerInvariant();
    }

    /// <summary>Indica si el código de idioma es uno de los seis admitidos.</summary>
    public static bool EsIdiomaValido(string idioma)
    {
        if (string.IsNullOrEmpty(idioma)) return false;
        string i = idioma.ToLowerInvariant();
        return i == "es" || i == "ca" || i == "gl" || i == "eu" || i == "va" || i == "en";
    }

    /// <summary>Fecha con formato dd-MM-yyyy.</summary>
    public static string FormatearFecha(DateTime fecha)
    {
        return fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Importe con exactamente 2 decimales y separador decimal punto. Sin punto de miles.</summary>
    public static string FormatearImporte(decimal importe)
    {
        return importe.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Codificación percent-encoding UTF-8 de toda la cadena, con mayúsculas en los
    /// hexadecimales (ej. Mar%C3%ADa G%C3%B3mez). Solo quedan sin codificar A-Z, a-z, 0-9
    /// y los caracteres "-", ".", "_" y "~"; los caracteres no ASCII se codifican siempre.
    /// </summary>
    public static string Codificar(string valor)
    {
        // Null and empty both give an empty value, so the parameter still appears with nothing
        // after "=".
        if (string.IsNullOrEmpty(valor)) return string.Empty;

        // Encoding works on UTF-8 bytes, not chars, so "í" becomes two escapes, "%C3%AD". A space
        // becomes "%20", never "+".
        byte[] bytes = Encoding.UTF8.GetBytes(valor);
        var sb = new StringBuilder(bytes.Length * 3);
        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];
            bool sinCodificar = (b >= (byte)'A' && b <= (byte)'Z')
                             || (b >= (byte)'a' && b <= (byte)'z')
                             || (b >= (byte)'0' && b <= (byte)'9')
                             || b == (byte)'-' || b == (byte)'.' || b == (byte)'_' || b == (byte)'~';
            if (sinCodificar)
            {
                // Safe bytes are all single-byte ASCII, so casting back to char is exact.
                sb.Append((char)b);
            }
            else
            {
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // Validación de parámetros: errores de acceso (bloque 4.6.4).
    // ---------------------------------------------------------------

    /// <summary>
    /// Valida los cuatro parámetros obligatorios y devuelve el código de error del
    /// acceso, o null si todos son válidos.
    /// </summary>
    public static string? ValidarParametros(
        string? nif,
        string? numSerieFactura,
        string? fechaExpedicion,
        string? importeTotal)
    {
        // Presence checks run before format checks and return the first failing code in parameter
        // order. An all-blank nif gives 1001 even if other values are also bad.
        if (string.IsNullOrEmpty(nif) || nif.Trim().Length == 0) return "1001";
        if (string.IsNullOrEmpty(numSerieFactura) || numSerieFactura.Trim().Length == 0) return "1002";
        if (string.IsNullOrEmpty(fechaExpedicion) || fechaExpedicion.Trim().Length == 0) return "1003";
        if (string.IsNullOrEmpty(importeTotal) || importeTotal.Trim().Length == 0) return "1004";

        if (!EsNifValido(nif)) return "2001";
        if (numSerieFactura.Length > MaxLongitudNumSerie) return "2002";
        if (!EsAsciiImprimible(numSerieFactura)) return "2003";
        if (!EsFechaValida(fechaExpedicion)) return "2004";
        if (!EsImporteValido(importeTotal)) return "2005";
        // This is reached only after EsImporteValido passes, so the count here is of a well-formed
        // amount. For example, "1234567890123.00" has 13 integer digits and gives 2006.
        if (DigitosParteEntera(importeTotal) > MaxDigitosEnterosImporte)
        {
            return "2006";
        }
        return null;
    }

    /// <summary>Descripción oficial de un código de error del acceso (bloque 4.6.4).</summary>
    public static string DescripcionError(string codigo)
    {
        // An unlisted code does not throw; it returns a text that includes the code.
        return codigo switch
        {
            "1001" => "No se ha remitido el parámetro: nif",
            "1002" => "No se ha remitido el parámetro: numserie",
            "1003" => "No se ha remitido el parámetro: fecha",
            "1004" => "No se ha remitido el parámetro: importe",
            "2001" => "El NIF tiene un formato erróneo o no es válido",
            "2002" => "El número de serie excede el número máximo de caracteres",
            "2003" => "El número de serie contiene caracteres no permitidos",
            "2004" => "La fecha de expedición tiene formato inválido y debe tener el formato DD-MM-AAAA",
            "2005" => "El importe tiene un formato incorrecto",
            "2006" => "El importe excede el número máximo de caracteres",
            "3001" => "Se ha producido un error técnico en los sistemas de la Agencia Tributaria",
            "3002" => "Se ha excedido el número máximo de intentos permitidos por día, el acceso ha sido bloqueado",
            _ => "Código de error desconocido: " + codigo
        };
    }

    /// <summary>Indica si el texto solo contiene caracteres ASCII imprimibles (rango 32-126).</summary>
    public static bool EsAsciiImprimible(string? texto)
    {
        if (texto == null) return false;
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            // Any char outside 32-126 fails, including tab and any non-ASCII letter such as "ñ".
            if (c < 32 || c > 126) return false;
        }
        return true;
    }

    /// <summary>Comprueba que la fecha tiene el formato estricto dd-MM-yyyy y es una fecha real.</summary>
    public static bool EsFechaValida(string? fecha)
    {
        // The length check rejects forms that TryParseExact might still accept, keeping exactly
        // two-digit day and month and a four-digit year. For example, "1-01-2024" is rejected.
        if (string.IsNullOrEmpty(fecha) || fecha.Length != 10) return false;
        // Parsing also rejects impossible dates, such as day 31 in a 30-day month or 29-02 in a
        // non-leap year.
        return DateTime.TryParseExact(fecha, "dd-MM-yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Indica si el texto es un importe con signo negativo opcional, al menos un dígito
    /// entero y, si lleva punto decimal, 1 o 2 decimales.
    /// </summary>
    public static bool EsImporteValido(string? importe)
    {
        if (string.IsNullOrEmpty(importe)) return false;

        int i = 0;
        // Only a leading "-" is accepted. A "+" sign, spaces, or a "," separator fail later.
        if (importe[0] == '-') i = 1;

        int enteros = 0;
        while (i < importe.Length && importe[i] >= '0' && importe[i] <= '9')
        {
            enteros++;
            i++;
        }
        if (enteros == 0) return false;

        // A bare integer such as "121" is valid. "121." fails because a dot needs at least one
        // decimal.
        if (i == importe.Length) return true; // sin decimales

        if (importe[i] != '.') return false;
        i++;

        int decimales = 0;
        while (i < importe.Length && importe[i] >= '0' && importe[i] <= '9')
        {
            decimales++;
            i++;
        }
        return i == importe.Length && decimales >= 1 && decimales <= 2;
    }

    /// <summary>Número de dígitos de la parte entera de un importe (sin signo).</summary>
    public static int DigitosParteEntera(string? importe)
    {
        if (string.IsNullOrEmpty(importe)) return 0;
        // The minus sign is skipped, so "-123.45" counts 3 digits.
        int i = importe[0] == '-' ? 1 : 0;
        int digitos = 0;
        while (i < importe.Length && importe[i] >= '0' && importe[i] <= '9')
        {
            digitos++;
            i++;
        }
        return digitos;
    }

    /// <summary>
    /// NIF/NIE/CIF: NIF de persona física (8 dígitos + letra), NIE (X/Y/Z + 7 dígitos + letra)
    /// o CIF (inicial + 7 dígitos + código de control, numérico o letra según la inicial).
    /// </summary>
    public static bool EsNifValido(string? nif)
    {
        if (string.IsNullOrEmpty(nif)) return false;

        // Trimming and uppercasing make " 12345678z " valid. ValidarParametros uses this
        // normalized form for 2001.
        string valor = nif.Trim().ToUpperInvariant();
        if (valor.Length != LongitudNif) return false;

        char inicial = valor[0];

        // NIE: X, Y o Z se sustituyen por 0, 1 o 2 y se valida como NIF de persona física.
        if (inicial == 'X' || inicial == 'Y' || inicial == 'Z')
        {
            // X, Y and Z map to 0, 1 and 2. The seven following characters plus that digit form
            // the eight-digit number checked with the same letter table.
            string sustituto = inicial == 'X' ? "0" : (inicial == 'Y' ? "1" : "2");
            return ValidarNifPersonaFisica(sustituto + valor.Substring(1, 7), valor[8]);
        }

        // NIF de persona física: 8 dígitos y letra de control.
        if (inicial >= '0' && inicial <= '9')
        {
            return ValidarNifPersonaFisica(valor.Substring(0, 8), valor[8]);
        }

        // CIF: letra inicial y 7 dígitos y dígito/letra de control.
        return ValidarCif(valor);
    }

    /// <summary>Valida 8 dígitos + letra de control del NIF de persona física.</summary>
    private static bool ValidarNifPersonaFisica(string ochoDigitos, char letra)
    {
        // NumberStyles.None rejects signs, spaces and non-digits. Eight digits always fit in an
        // int, so this fails only on non-digit characters.
        if (!int.TryParse(ochoDigitos, NumberStyles.None, CultureInfo.InvariantCulture, out int numero)) return false;
        return letra == LetrasNif[numero % 23];
    }

    /// <summary>Valida la letra inicial y el código de control del CIF.</summary>
    private static bool ValidarCif(string cif)
    {
        char inicial = cif[0];
        if (LetrasInicialesCif.IndexOf(inicial) < 0) return false;

        // Suma de los 7 dígitos centrales: los de índice impar se duplican y, si pasan
        // de 9, se les resta 9.
        int suma = 0;
        for (int i = 1; i <= 7; i++)
        {
            char c = cif[i];
            if (c < '0' || c > '9') return false;
            int digito = c - '0';
            if (i % 2 == 1)
            {
                digito *= 2;
                if (digito > 9) digito -= 9;
            }
            suma += digito;
        }

        // The outer "% 10" maps a sum ending in 0 to control 0, not 10, which keeps the index
        // within the 10-character table.
        int control = (10 - (suma % 10)) % 10;
        char codigo = cif[8];

        // Initials in "PQRSNW" need the control letter, "ABEH" need the digit, and the rest accept
        // either. For control 4, this means 'D' or '4'.
        bool tipoNumerico = "PQRSNW".IndexOf(inicial) >= 0;
        bool tipoLetra = "ABEH".IndexOf(inicial) >= 0;

        if (tipoNumerico) return codigo == LetrasControlCif[control];
        if (tipoLetra) return codigo == (char)('0' + control);
        return codigo == (char)('0' + control) || codigo == LetrasControlCif[control];
    }
}
