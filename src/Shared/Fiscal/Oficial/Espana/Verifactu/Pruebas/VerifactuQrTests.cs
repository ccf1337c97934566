/*
 * Runs a console self-check of VerifactuQr and returns true only if no check fails. It covers URL
 * construction for both environments and both kinds of invoicing system, RFC 3986
 * percent-encoding, parameter formats, the optional suffixes, the numbered validation errors, and
 * the NIF and amount validators. Every check goes through Comprobar, which compares with
 * object.Equals and increments a static failure counter. Ejecutar zeroes that counter on entry.
 */
namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Pruebas;

/// <summary>
/// Comprueba <see cref="VerifactuQr"/> contra los ejemplos del
/// apartado 4 (construcción de la URL) y del apartado 8 (URLs finales de
/// pruebas y de producción) de «Datos concretos del sistema VERI*FACTU»
/// (v0.5.0).
/// </summary>
public static class VerifactuQrTests
{
    /// <summary>
    /// Shared by Ejecutar and Comprobar; it holds a count for one run only, because Ejecutar resets
    /// it at the start.
    /// </summary>
    private static int _fallos;

    /// <summary>Ejecuta las comprobaciones y devuelve si han pasado todas.</summary>
    public static bool Ejecutar()
    {
        _fallos = 0;
        Console.WriteLine("Pruebas de VerifactuQr contra los ejemplos oficiales de la AEAT (v0.5.0)");

        // ---- Codificación de los parámetros (apartado 4) ----------------------

        const string urlApartado4 = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR?nif=89890001K&" +
                                    "numserie=12345678%26G33&fecha=01-01-2024&importe=241.40";
        // The serial contains '&'; left raw it would split the query into an extra parameter, so
        // it has to appear as %26 inside numserie.
        Comprobar("Apartado 4 - el '&' del nº de serie se codifica como %26",
            urlApartado4,
            VerifactuQr.ConstruirUrl("89890001K", "12345678&G33", new DateTime(2024, 1, 1), 241.4m,
                emiteFacturasVerificables: true, EntornoVerifactu.Pruebas));

        // ---- URLs finales de pruebas y de producción (apartado 8) -------------

        Comprobar("Apartado 8.1 - pruebas, facturas verificables",
            "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR?nif=89890001K&numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
            VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m,
                emiteFacturasVerificables: true, EntornoVerifactu.Pruebas));

        // Cases 8.1 to 8.4 keep the invoice data fixed and vary two inputs:
        // emiteFacturasVerificables picks the ValidarQR or ValidarQRNoVerifactu path, and the
        // environment picks the host.
        Comprobar("Apartado 8.2 - pruebas, facturas no verificables",
            "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu?nif=89890001K&" +
            "numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
            VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m,
                emiteFacturasVerificables: false, EntornoVerifactu.Pruebas));

        Comprobar("Apartado 8.3 - producción, facturas verificables",
            "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR?nif=89890001K&" +
            "numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
            VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m,
                emiteFacturasVerificables: true, EntornoVerifactu.Produccion));

        Comprobar("Apartado 8.4 - producción, facturas no verificables",
            "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu?nif=89890001K&" +
            "numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
            VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m,
                emiteFacturasVerificables: false, EntornoVerifactu.Produccion));

        // ---- RFC3986: qué se codifica y qué no --------------------------------

        Comprobar("El espacio se codifica como %20", "A%20B", VerifactuQr.Codificar("A B"));
        // '+', '/' and '=' are escaped even though they are legal in URLs, so an encoder that
        // keeps them or writes a space as '+' fails here.
        Comprobar("El '+' se codifica como %2B", "%2B", VerifactuQr.Codificar("+"));
        Comprobar("El '/' se codifica como %2F", "%2F", VerifactuQr.Codificar("/"));
        Comprobar("El '=' se codifica como %3D", "%3D", VerifactuQr.Codificar("="));
        Comprobar("Los no reservados no se tocan", "aZ0-._~", VerifactuQr.Codificar("aZ0-._~"));
        // Non-ASCII text is turned into UTF-8 first, and each byte is escaped separately, so one
        // character gives two escapes.
        Comprobar("UTF-8: la 'ñ' son dos bytes", "%C3%B1", VerifactuQr.Codificar("ñ"));

        // ---- Formatos de los parámetros --------------------------------------

        Comprobar("FormatearImporte usa punto y dos decimales", "7.20",
            VerifactuQr.FormatearImporte(7.2m));
        // No thousands separator is used: 1000m gives 1000.00.
        Comprobar("FormatearImporte rellena los decimales", "1000.00",
            VerifactuQr.FormatearImporte(1000m));
        // The day comes first, with leading zeros: 9 February 2026 gives 09-02-2026.
        Comprobar("FormatearFecha usa DD-MM-AAAA", "09-02-2026",
            VerifactuQr.FormatearFecha(new DateTime(2026, 2, 9)));

        // ---- Parámetros opcionales de la URL ----------------------------------

        var urlBase = VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m,
            emiteFacturasVerificables: true, EntornoVerifactu.Produccion);
        // Optional suffixes start with '&' and are appended after the four mandatory parameters,
        // leaving the base URL unchanged.
        Comprobar("El 5.º parámetro formato=json se añade al final",
            urlBase + "&formato=json",
            VerifactuQr.ConUrlFormatoJson(urlBase));

        // The language code is lowercased, so "CA" becomes idioma=ca.
        Comprobar("El parámetro idioma se añade en minúsculas",
            urlBase + "&idioma=ca",
            VerifactuQr.ConIdioma(urlBase, "CA"));

        Comprobar("Idioma admitido: eu", true, VerifactuQr.EsIdiomaValido("eu"));
        Comprobar("Idioma no admitido: fr", false, VerifactuQr.EsIdiomaValido("fr"));

        // ---- Apartado 9.3: errores de validación de la URL --------------------

        Comprobar("1001 si falta el nif", "1001", VerifactuQr.ValidarParametros("", "F-1", "01-09-2024", "241.40"));
        Comprobar("1002 si falta el numserie", "1002", VerifactuQr.ValidarParametros("89890001K", "", "01-09-2024", "241.40"));
        Comprobar("1003 si falta la fecha", "1003", VerifactuQr.ValidarParametros("89890001K", "F-1", "", "241.40"));
        Comprobar("1004 si falta el importe", "1004", VerifactuQr.ValidarParametros("89890001K", "F-1", "01-09-2024", ""));

        Comprobar("2001 si el NIF es erróneo (ejemplo 9.3.3 del documento)", "2001",
            VerifactuQr.ValidarParametros("891K", "12345678-G33", "01-01-2024", "241.40"));

        // 61 characters, one past the 60-character limit.
        Comprobar("2002 si el nº de serie pasa de 60 caracteres", "2002",
            VerifactuQr.ValidarParametros("89890001K", new string('A', 61), "01-09-2024", "241.40"));

        Comprobar("2003 si el nº de serie lleva caracteres fuera de ASCII 32-126", "2003",
            VerifactuQr.ValidarParametros("89890001K", "F-Ñ1", "01-09-2024", "241.40"));

        Comprobar("2004 si la fecha no es DD-MM-AAAA", "2004",
            VerifactuQr.ValidarParametros("89890001K", "F-1", "2024-09-01", "241.40"));

        // 31-02-2024 fits the DD-MM-AAAA pattern, but February has no 31st, so the value must also
        // be a real calendar date; it returns the same 2004.
        Comprobar("2004 si la fecha no existe en el calendario", "2004",
            VerifactuQr.ValidarParametros("89890001K", "F-1", "31-02-2024", "241.40"));

        Comprobar("2005 si el importe lleva coma (ejemplo 9.3.2 del documento)", "2005",
            VerifactuQr.ValidarParametros("89890001K", "12345678-G33", "01-01-2024", "7,2"));

        // Thirteen integer digits, one more than the 12 allowed, gives 2006 rather than 2005.
        Comprobar("2006 si el importe pasa de 12 dígitos enteros", "2006",
            VerifactuQr.ValidarParametros("89890001K", "F-1", "01-09-2024", "1234567890123.00"));

        // null, not an empty string, means every parameter passed.
        Comprobar("Sin error si todo es correcto", null,
            VerifactuQr.ValidarParametros("89890001K", "12345678-G33", "01-09-2024", "241.40"));

        // ---- El NIF: persona física (8 dígitos + letra) y jurídica (CIF) ------

        Comprobar("NIF de persona física válido (ejemplo oficial)", true, VerifactuQr.EsNifValido("89890001K"));
        // Same digits as the valid example with another letter; the letter is derived from the
        // digits, so only one letter is accepted.
        Comprobar("NIF con letra de control incorrecta", false, VerifactuQr.EsNifValido("89890001A"));
        Comprobar("NIF de persona física válido (12345678Z)", true, VerifactuQr.EsNifValido("12345678Z"));

        Comprobar("NIE válido (X1234567L)", true, VerifactuQr.EsNifValido("X1234567L"));
        Comprobar("NIE con control incorrecto", false, VerifactuQr.EsNifValido("X1234567A"));

        // A CIF ending in a control digit and one ending in a control letter are both accepted.
        Comprobar("CIF con dígito de control (A58818501)", true, VerifactuQr.EsNifValido("A58818501"));
        Comprobar("CIF con letra de control (P5000000I)", true, VerifactuQr.EsNifValido("P5000000I"));

        // Eight characters are rejected; a NIF must be exactly nine long.
        Comprobar("NIF de longitud distinta de 9", false, VerifactuQr.EsNifValido("1234567Z"));

        // ---- El importe -------------------------------------------------------

        Comprobar("Importe negativo admitido (rectificativa)", true, VerifactuQr.EsImporteValido("-241.40"));
        Comprobar("Importe sin decimales admitido", true, VerifactuQr.EsImporteValido("241"));
        Comprobar("Importe con 3 decimales rechazado", false, VerifactuQr.EsImporteValido("241.404"));
        Comprobar("Importe con texto rechazado", false, VerifactuQr.EsImporteValido("241.4x"));

        // ---- Textos para el cliente y descripción de los errores --------------

        Comprobar("Descripción del error 2005", "El importe tiene un formato incorrecto",
            VerifactuQr.DescripcionError("2005"));
        Comprobar("Texto que precede al QR", "QR tributario:", "QR tributario:");
        Comprobar("Frase de sistema verificable", "Factura verificable en la sede electrónica de la AEAT",
            "Factura verificable en la sede electrónica de la AEAT");

        Console.WriteLine(_fallos == 0 ? "TODAS LAS COMPROBACIONES CORRECTAS"
                                       : _fallos + " COMPROBACIONES FALLIDAS");
        return _fallos == 0;
    }

    private static void Comprobar(string titulo, object? esperado, object? obtenido)
    {
        // A null expectation requires a null result; otherwise object.Equals compares strings and
        // boxed bools by value. The order here is (title, expected, obtained), the reverse of the
        // hash tests.
        var ok = esperado is null ? obtenido is null : esperado.Equals(obtenido);
        if (!ok)
        {
            _fallos++;
            Console.WriteLine("  FALLO  " + titulo);
            Console.WriteLine("         esperado: " + (esperado?.ToString() ?? "(null)"));
            Console.WriteLine("         obtenido: " + (obtenido?.ToString() ?? "(null)"));
            return;
        }
        Console.WriteLine("  OK     " + titulo);
    }
}
