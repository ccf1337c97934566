using System;
using System.Globalization;
using System.Text;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Shared.Verifactu
{
    /// <summary>
    /// Construye la URL normalizada del QR tributario de la AEAT (VERI*FACTU).
    /// <para>
    /// Formato: <c>{base}?nif={NIF}&amp;numserie={NumSerieFactura}&amp;fecha={DD-MM-AAAA}&amp;importe={ImporteTotal}</c>
    /// </para>
    /// </summary>
    public static class VerifactuQr
    {
        /// <summary>URL para consulta de facturas verificables en entorno de pruebas.</summary>
        public const string UrlBaseVerificablePruebas = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR";

        /// <summary>URL para consulta de facturas verificables en entorno de producción.</summary>
        public const string UrlBaseVerificableProduccion = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";

        /// <summary>URL para consulta de facturas NO verificables en entorno de pruebas.</summary>
        public const string UrlBaseNoVerificablePruebas = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu";

        /// <summary>URL para consulta de facturas NO verificables en entorno de producción.</summary>
        public const string UrlBaseNoVerificableProduccion = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu";

        /// <summary>Texto que precede al QR.</summary>
        public const string TextoEncima = "QR tributario:";

        /// <summary>Frase de sistema para facturas verificables.</summary>
        public const string FraseVerificable = "Factura verificable en la sede electrónica de la AEAT";

        /// <summary>Frase de sistema abreviada.</summary>
        public const string FraseVerificableCorta = "VERI*FACTU";

        /// <summary>Longitud obligatoria del NIF del emisor.</summary>
        public const int LongitudNif = 9;

        /// <summary>Longitud máxima del número de serie de factura.</summary>
        public const int MaxLongitudNumSerie = 60;

        /// <summary>Máximo de dígitos para la parte entera del importe total de la factura.</summary>
        public const int MaxDigitosEnterosImporte = 12;

        /// <summary>Tamaño mínimo del QR, en milímetros.</summary>
        public const double TamanoMinimoMm = 30.0;

        /// <summary>Tamaño máximo del QR, en milímetros.</summary>
        public const double TamanoMaximoMm = 40.0;

        /// <summary>Zona blanca mínima alrededor del QR, en milímetros.</summary>
        public const double ZonaBlancaMinimaMm = 2.0;

        /// <summary>Zona blanca recomendada alrededor del QR, en milímetros.</summary>
        public const double ZonaBlancaRecomendadaMm = 6.0;

        // Letra de control del NIF de personas físicas.
        private const string LetrasNif = "TRWAGMYFPDXBNJZSQVHLCKE";

        // Para los CIF, la letra de control válida depende de la letra inicial.
        private const string LetrasInicialesCif = "ABCDEFGHJKLMNPQRSUVW";
        private const string LetrasControlCif = "JABCDEFGHI";

        /// <summary>
        /// Devuelve la URL base para consulta de facturas verificables o no verificables y en el entorno indicado.
        /// </summary>
        /// <param name="emiteFacturasVerificables">
        /// <c>true</c> si el sistema emite facturas VERIFACTU;
        /// <c>false</c> si el sistema solo emite facturas no verificables.
        /// </param>
        /// <param name="entorno">
        /// Entorno operativo: <see cref="EntornoVerifactu.Produccion"/> para producción; cualquier otro valor usa pruebas.
        /// </param>
        public static string UrlBase(bool emiteFacturasVerificables, EntornoVerifactu entorno)
        {
            // Only the Produccion value selects the production host. Any other value of the enum
            // uses the test URLs.
            if (emiteFacturasVerificables)
            {
                return entorno == EntornoVerifactu.Produccion
                    ? UrlBaseVerificableProduccion
                    : UrlBaseVerificablePruebas;
            }

            return entorno == EntornoVerifactu.Produccion
                ? UrlBaseNoVerificableProduccion
                : UrlBaseNoVerificablePruebas;
        }

        /// <summary>
        /// Construye la <strong>URL normalizada</strong> completa del QR tributario.
        /// El importe se representa con dos decimales, usando <strong>punto</strong> como separador decimal.
        /// Todos los parámetros se codifican en UTF-8 con codificación segura para URL.
        /// </summary>
        /// <param name="nif">NIF del emisor, nueve caracteres, sin guiones ni espacios (por ejemplo 89890001K).</param>
        /// <param name="numSerieFactura">Número de serie de la factura.</param>
        /// <param name="fechaExpedicion">Fecha de expedición de la factura.</param>
        /// <param name="importeTotal">Importe total de la factura.</param>
        /// <param name="emiteFacturasVerificables">
        /// <c>true</c> si el sistema emite facturas VERIFACTU;
        /// <c>false</c> si solo emite facturas no verificables.
        /// </param>
        /// <param name="entorno">Entorno operativo.</param>
        /// <returns>URL lista para codificar en el QR tributario.</returns>
        public static string ConstruirUrl(
            string nif,
            string numSerieFactura,
            DateTime fechaExpedicion,
            decimal importeTotal,
            bool emiteFacturasVerificables,
            EntornoVerifactu entorno)
        {
            // Formats the date and amount first, then reuses the string overload so both paths
            // encode in the same way.
            return ConstruirUrl(
                nif,
                numSerieFactura,
                FormatearFecha(fechaExpedicion),
                FormatearImporte(importeTotal),
                emiteFacturasVerificables,
                entorno);
        }

        /// <summary>
        /// Construye la <strong>URL normalizada</strong> completa del QR tributario a partir de los valores ya preparados.
        /// Use esta sobrecarga cuando la fecha o el importe deban mostrarse exactamente igual que en la factura.
        /// </summary>
        /// <param name="nif">NIF del emisor, nueve caracteres, sin guiones ni espacios.</param>
        /// <param name="numSerieFactura">Número de serie de la factura.</param>
        /// <param name="fechaExpedicion">Fecha de expedición en formato DD-MM-AAAA.</param>
        /// <param name="importeTotal">Importe total, usando punto como separador decimal.</param>
        /// <param name="emiteFacturasVerificables">
        /// <c>true</c> si el sistema emite facturas VERIFACTU;
        /// <c>false</c> si solo emite facturas no verificables.
        /// </param>
        /// <param name="entorno">Entorno operativo.</param>
        /// <returns>URL lista para codificar en el QR tributario.</returns>
        public static string ConstruirUrl(
            string nif,
            string numSerieFactura,
            string fechaExpedicion,
            string importeTotal,
            bool emiteFacturasVerificables,
            EntornoVerifactu entorno)
        {
            // The parameter order nif, numserie, fecha, importe is fixed. The official examples in
            // the tests compare whole strings, so reordering breaks them. The values are not
            // validated here; use ValidarParametros first if needed.
            var sb = new StringBuilder();
            sb.Append(UrlBase(emiteFacturasVerificables, entorno));
            sb.Append("?nif=").Append(Codificar(nif));
            sb.Append("&numserie=").Append(Codificar(numSerieFactura));
            sb.Append("&fecha=").Append(Codificar(fechaExpedicion));
            sb.Append("&importe=").Append(Codificar(importeTotal));
            return sb.ToString();
        }

        /// <summary>
        /// Devuelve la URL con el parámetro <c>formato=json</c> añadido al final.
        /// </summary>
        public static string ConUrlFormatoJson(string urlQr)
        {
            if (string.IsNullOrEmpty(urlQr))
            {
                throw new ArgumentException("La URL no puede estar vacía.", nameof(urlQr));
            }

            // The parameter is added with '&' because the URL is expected to already carry a
            // query. It is not checked whether it is already present.
            return urlQr + "&formato=json";
        }

        /// <summary>
        /// Devuelve la URL con el parámetro <c>idioma</c> (<c>es</c>, <c>ca</c>, <c>gl</c>, <c>eu</c>, <c>va</c> o <c>en</c>)
        /// añadido al final en minúsculas.
        /// </summary>
        public static string ConIdioma(string url, string idioma)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("La URL no puede estar vacía.", nameof(url));
            }

            if (!EsIdiomaValido(idioma))
            {
                throw new ArgumentException("Idioma no admitido: " + idioma, nameof(idioma));
            }

            // The language is validated without regard to case and is always written in lower
            // case, so "CA" ends up as "idioma=ca".
            return url + "&idioma=" + idioma.ToLowerInvariant();
        }

        /// <summary>
        /// Indica si un código de idioma, sin distinguir mayúsculas y minúsculas, corresponde a los admitidos.
        /// </summary>
        public static bool EsIdiomaValido(string idioma)
        {
            if (string.IsNullOrEmpty(idioma))
            {
                return false;
            }

            // The invariant culture makes the lower-casing independent of the current culture.
            var valor = idioma.ToLowerInvariant();
            return valor == "es" || valor == "ca" || valor == "gl" || valor == "eu" || valor == "va" || valor == "en";
        }

        /// <summary>Formatea una fecha al estilo requerido por el QR: <c>DD-MM-AAAA</c>.</summary>
        public static string FormatearFecha(DateTime fecha)
        {
            // Without the invariant culture the date could take different digits or separators
            // depending on the current culture. Example: 9 February 2026 gives "09-02-2026".
            return fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formatea un importe al estilo requerido por el QR: separador decimal <strong>punto</strong>, dos decimales,
        /// sin separador de miles ni símbolos de moneda. Los importes negativos se permiten.
        /// </summary>
        public static string FormatearImporte(decimal importe)
        {
            // The invariant culture keeps the point as separator whatever the machine culture is.
            // "0.00" pads and rounds to two decimals, so 7.2 gives "7.20" and 1000 gives
            // "1000.00". It has no thousands separator.
            return importe.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Codifica un valor en UTF-8 y en formato seguro para URL: los caracteres no reservados se mantienen y el resto
        /// de bytes se codifican como <c>%XX</c> con letras hexadecimales mayúsculas. Los espacios se codifican como
        /// <c>%20</c> y no como <c>+</c>.
        /// </summary>
        public static string Codificar(string valor)
        {
            // Null and empty input both produce an empty value, so the URL still contains the
            // parameter name with nothing after '='.
            if (string.IsNullOrEmpty(valor))
            {
                return string.Empty;
            }

            var bytes = Encoding.UTF8.GetBytes(valor);
            // Each byte takes at most three characters ("%XX"), so this capacity is enough and the
            // builder never has to grow.
            var sb = new StringBuilder(bytes.Length * 3);

            foreach (var b in bytes)
            {
                // Only unreserved ASCII characters are kept as they are. Each byte of a multi-byte
                // UTF-8 character is at least 0x80, so it is always escaped. Example: 'ñ' becomes
                // %C3%B1.
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
                    || b == '-' || b == '.' || b == '_' || b == '~')
                {
                    sb.Append((char)b);
                }
                else
                {
                    // Upper-case hexadecimal with exactly two digits per byte. A space therefore
                    // gives %20 and '&' gives %26, which stops a serial number from opening a new
                    // query parameter.
                    sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Valida los parámetros y devuelve el código de error correspondiente, o <c>null</c> si los parámetros son correctos.
        /// <para><c>1001</c> a <c>1004</c> si falta nif / numserie / fecha / importe · <c>2001</c> a <c>2006</c>
        /// si dichos parámetros no cumplen su formato.</para>
        /// </summary>
        public static string? ValidarParametros(string? nif, string? numSerieFactura, string? fechaExpedicion, string? importeTotal)
        {
            // The checks run in a fixed order and only the first failure is reported. All missing
            // parameters are reported before any format error, so empty values never reach the
            // format checks.
            if (string.IsNullOrEmpty(nif) || nif.Trim().Length == 0)
            {
                return "1001";
            }
            if (string.IsNullOrEmpty(numSerieFactura) || numSerieFactura.Trim().Length == 0)
            {
                return "1002";
            }
            if (string.IsNullOrEmpty(fechaExpedicion) || fechaExpedicion.Trim().Length == 0)
            {
                return "1003";
            }
            if (string.IsNullOrEmpty(importeTotal) || importeTotal.Trim().Length == 0)
            {
                return "1004";
            }

            // EsNifValido trims on its own, so a NIF with spaces around it still passes here.
            if (!EsNifValido(nif))
            {
                return "2001";
            }
            // The length counts characters as received, without trimming, so spaces at the ends
            // count towards the 60.
            if (numSerieFactura.Length > MaxLongitudNumSerie)
            {
                return "2002";
            }
            if (!EsAsciiImprimible(numSerieFactura))
            {
                return "2003";
            }
            if (!EsFechaValida(fechaExpedicion))
            {
                return "2004";
            }
            if (!EsImporteValido(importeTotal))
            {
                return "2005";
            }
            // This is only reached once the amount's format is valid, so the minus sign is never
            // counted as a digit. "1234567890123.00" has 13 integer digits and gives 2006.
            if (DigitosParteEntera(importeTotal) > MaxDigitosEnterosImporte)
            {
                return "2006";
            }

            return null;
        }

        /// <summary>Devuelve la descripción de un código de error.</summary>
        public static string DescripcionError(string codigo)
        {
            // Codes 3001 and 3002 are never returned by ValidarParametros. Any other code gets a
            // generic text that includes the code itself.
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
                _ => "Código de error desconocido: " + codigo,
            };
        }

        /// <summary>
        /// Indica si el texto contiene únicamente caracteres ASCII imprimibles (códigos 32 a 126, incluidos límites),
        /// que son los admitidos en el número de serie de factura.
        /// </summary>
        public static bool EsAsciiImprimible(string texto)
        {
            if (texto is null)
            {
                return false;
            }

            foreach (var c in texto)
            {
                // Compares UTF-16 code units, so 'Ñ' and any character outside 32 to 126 fail. Tab
                // and line breaks fail as well.
                if (c < 32 || c > 126)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Indica si la fecha cumple el formato DD-MM-AAAA y es una fecha del calendario válida.
        /// </summary>
        public static bool EsFechaValida(string fecha)
        {
            // The exact length of 10 requires two-digit day and month. TryParseExact also rejects
            // dates that do not exist, such as 31-02-2024.
            if (string.IsNullOrEmpty(fecha) || fecha.Length != 10)
            {
                return false;
            }

            return DateTime.TryParseExact(
                fecha,
                "dd-MM-yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _);
        }

        /// <summary>
        /// Indica si el importe es un número decimal válido: signo negativo opcional, al menos un dígito entero,
        /// sin separador de miles y, opcionalmente, punto decimal seguido de uno o dos decimales.
        /// </summary>
        public static bool EsImporteValido(string importe)
        {
            if (string.IsNullOrEmpty(importe))
            {
                return false;
            }

            int i = 0;
            // A single leading minus is allowed, and a minus sign on its own is rejected just
            // below.
            if (importe[0] == '-')
            {
                i = 1;
            }

            if (i >= importe.Length)
            {
                return false;
            }

            int enteros = 0;
            while (i < importe.Length && importe[i] >= '0' && importe[i] <= '9')
            {
                enteros++;
                i++;
            }

            if (enteros == 0)
            {
                return false;
            }

            if (i == importe.Length)
            {
                return true;
            }

            // After the integer part only a point may follow. A comma, as in "7,2", makes the
            // amount invalid.
            if (importe[i] != '.')
            {
                return false;
            }

            i++;
            int decimales = 0;
            while (i < importe.Length && importe[i] >= '0' && importe[i] <= '9')
            {
                decimales++;
                i++;
            }

            // It must end right after one or two decimals. "241." with no decimals and "241.404"
            // with three are both rejected, while "241" with no point is accepted above.
            return i == importe.Length && decimales >= 1 && decimales <= 2;
        }

        /// <summary>Cuenta los dígitos de la parte entera de un importe, para aplicar el máximo de doce.</summary>
        public static int DigitosParteEntera(string importe)
        {
            if (string.IsNullOrEmpty(importe))
            {
                return 0;
            }

            // Counts only the leading digit run after an optional minus sign and stops at the
            // point or any other character. It does not check the format.
            int i = importe[0] == '-' ? 1 : 0;
            int enteros = 0;
            while (i < importe.Length && importe[i] >= '0' && importe[i] <= '9')
            {
                enteros++;
                i++;
            }

            return enteros;
        }

        /// <summary>
        /// Comprueba un NIF de 9 caracteres: para DNI, 8 dígitos seguidos de la letra de control; para NIE, la inicial
        /// X/Y/Z equivale a 0/1/2 con la misma letra de control; para sociedades (CIF), la letra inicial admitida,
        /// 7 dígitos y el carácter de control (dígito o letra según la inicial).
        /// </summary>
        public static bool EsNifValido(string nif)
        {
            if (string.IsNullOrEmpty(nif))
            {
                return false;
            }

            // Surrounding spaces are ignored and lower case is accepted, so " 89890001k " passes
            // the same as 89890001K. Nine characters are counted only after trimming.
            string nifMay = nif.Trim().ToUpperInvariant();
            if (nifMay.Length != LongitudNif)
            {
                return false;
            }

            char primer = nifMay[0];

            // NIE: las iniciales X/Y/Z sustituyen a un 0/1/2 y se valida con el mismo algoritmo de letra de control.
            if (primer == 'X' || primer == 'Y' || primer == 'Z')
            {
                // The initial is replaced by its digit before the shared algorithm runs. For
                // X1234567L the number is 01234567, and 1234567 % 23 = 19 gives 'L'.
                string equivalente = primer == 'X' ? "0" : primer == 'Y' ? "1" : "2";
                return ValidarNifPersonaFisica(equivalente + nifMay.Substring(1, 7), nifMay[8]);
            }

            // A leading digit is handled as an eight-digit DNI. Any other initial, including
            // letters that no rule admits, falls through to the company check.
            if (primer >= '0' && primer <= '9')
            {
                return ValidarNifPersonaFisica(nifMay.Substring(0, 8), nifMay[8]);
            }

            return ValidarCif(nifMay);
        }

        /// <summary>
        /// Expects eight characters that should all be digits. NumberStyles.None rejects signs,
        /// spaces and separators, so any non-digit makes the check fail.
        /// </summary>
        private static bool ValidarNifPersonaFisica(string ochoDigitos, char letra)
        {
            if (!int.TryParse(ochoDigitos, NumberStyles.None, CultureInfo.InvariantCulture, out int numero))
            {
                return false;
            }

            // The control letter is the remainder of the number divided by 23, used as an index
            // into LetrasNif. Example: 12345678 % 23 = 14, and the letter at index 14 is 'Z'.
            return letra == LetrasNif[numero % 23];
        }

        private static bool ValidarCif(string cif)
        {
            char inicial = cif[0];
            if (LetrasInicialesCif.IndexOf(inicial) < 0)
            {
                return false;
            }

            int suma = 0;
            // The seven digits are weighted alternately. Those at odd positions (1, 3, 5, 7) are
            // doubled, and their two digits are added together by subtracting 9. Example for
            // A58818501: 5→10→1, 8, 8→16→7, 1, 8→16→7, 5, 0, which sum to 29.
            for (int i = 1; i <= 7; i++)
            {
                char c = cif[i];
                if (c < '0' || c > '9')
                {
                    return false;
                }

                int digito = c - '0';
                if (i % 2 == 1)
                {
                    digito *= 2;
                    if (digito > 9)
                    {
                        digito -= 9;
                    }
                }

                suma += digito;
            }

            // The control digit is whatever brings the sum up to the next multiple of ten. A sum
            // of 29 gives 1, and a sum of 30 gives 0 rather than 10, so the result always stays in
            // the range 0 to 9.
            int controlNumerico = (10 - (suma % 10)) % 10;
            char controlLetra = cif[8];

            // The initials listed here accept only a letter as control, and those on the next line
            // accept only a digit. Any other admitted initial accepts either form.
            bool exigeLetra = "PQRSNW".IndexOf(inicial) >= 0;
            bool exigeNumero = "ABEH".IndexOf(inicial) >= 0;

            if (exigeLetra)
            {
                // The letter is taken by index from LetrasControlCif. For P5000000I the sum is 1,
                // the control is 9, and the letter at index 9 is 'I'.
                return controlLetra == LetrasControlCif[controlNumerico];
            }
            if (exigeNumero)
            {
                // The digit is compared through its character code, so a control of 1 must appear
                // as the character '1'.
                return controlLetra == ('0' + controlNumerico);
            }

            return controlLetra == ('0' + controlNumerico) || controlLetra == LetrasControlCif[controlNumerico];
        }
    }
}

namespace SolvaDor.Shared.Verifactu
{
    // ============================================================================
    // PRUEBAS — Se pueden invocar desde cualquier programa con: VerifactuQrTests.Ejecutar()
    // ============================================================================
    public static class VerifactuQrTests
    {
        private static int _fallos;

        /// <summary>Ejecuta todas las comprobaciones. Devuelve true si todas son correctas.</summary>
        public static bool Ejecutar()
        {
            // The failure counter is static, so it is reset at the start of every run. Running two
            // sets of tests at the same time would mix their counts.
            _fallos = 0;
            System.Console.WriteLine("Pruebas de VerifactuQr contra los ejemplos oficiales de la AEAT (v0.5.0)");

            // Construcción completa de la URL.
            Comprobar(
                "Apartado 4 - el '&' del nº de serie se codifica como %26",
                "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR?nif=89890001K&numserie=12345678%26G33&fecha=01-01-2024&importe=241.40",
                VerifactuQr.ConstruirUrl("89890001K", "12345678&G33", new DateTime(2024, 1, 1), 241.4m, true, EntornoVerifactu.Pruebas));

            Comprobar(
                "Apartado 8.1 - pruebas, facturas verificables",
                "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR?nif=89890001K&numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
                VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m, true, EntornoVerifactu.Pruebas));

            Comprobar(
                "Apartado 8.2 - pruebas, facturas no verificables",
                "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu?nif=89890001K&numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
                VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m, false, EntornoVerifactu.Pruebas));

            Comprobar(
                "Apartado 8.3 - producción, facturas verificables",
                "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR?nif=89890001K&numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
                VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m, true, EntornoVerifactu.Produccion));

            Comprobar(
                "Apartado 8.4 - producción, facturas no verificables",
                "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu?nif=89890001K&numserie=12345678-G33&fecha=01-09-2024&importe=241.40",
                VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m, false, EntornoVerifactu.Produccion));

            // Codificación segura en URL, ASCII unreserved: A-Z a-z 0-9 - . _ ~
            Comprobar("El espacio se codifica como %20", "A%20B", VerifactuQr.Codificar("A B"));
            Comprobar("El '+' se codifica como %2B", "%2B", VerifactuQr.Codificar("+"));
            Comprobar("El '/' se codifica como %2F", "%2F", VerifactuQr.Codificar("/"));
            Comprobar("El '=' se codifica como %3D", "%3D", VerifactuQr.Codificar("="));
            Comprobar("Los no reservados no se tocan", "aZ0-._~", VerifactuQr.Codificar("aZ0-._~"));
            // Codificación UTF-8: bytes en hexadecimal mayúsculas con percent-encode.
            Comprobar("UTF-8: la 'ñ' son dos bytes", "%C3%B1", VerifactuQr.Codificar("ñ"));

            // Formato del importe: punto decimal y dos decimales.
            Comprobar("FormatearImporte usa punto y dos decimales", "7.20", VerifactuQr.FormatearImporte(7.2m));
            Comprobar("FormatearImporte rellena los decimales", "1000.00", VerifactuQr.FormatearImporte(1000m));

            // Formato de la fecha: DD-MM-AAAA.
            Comprobar("FormatearFecha usa DD-MM-AAAA", "09-02-2026", VerifactuQr.FormatearFecha(new DateTime(2026, 2, 9)));

            // Parámetro formato=json y parámetro idioma, minúsculas admitidas.
            string urlQrBase = VerifactuQr.ConstruirUrl("89890001K", "12345678-G33", new DateTime(2024, 9, 1), 241.40m, true, EntornoVerifactu.Produccion);
            Comprobar("El 5.º parámetro formato=json se añade al final", urlQrBase + "&formato=json", VerifactuQr.ConUrlFormatoJson(urlQrBase));
            Comprobar("El parámetro idioma se añade en minúsculas", urlQrBase + "&idioma=ca", VerifactuQr.ConIdioma(urlQrBase, "CA"));
            Comprobar("Idioma admitido: eu", true, VerifactuQr.EsIdiomaValido("eu"));
            Comprobar("Idioma no admitido: fr", false, VerifactuQr.EsIdiomaValido("fr"));

            // Códigos de error.
            Comprobar("1001 si falta el nif", "1001", VerifactuQr.ValidarParametros("", "F-1", "01-09-2024", "241.40"));
            Comprobar("1002 si falta el numserie", "1002", VerifactuQr.ValidarParametros("89890001K", "", "01-09-2024", "241.40"));
            Comprobar("1003 si falta la fecha", "1003", VerifactuQr.ValidarParametros("89890001K", "F-1", "", "241.40"));
            Comprobar("1004 si falta el importe", "1004", VerifactuQr.ValidarParametros("89890001K", "F-1", "01-09-2024", ""));
            Comprobar("2001 si el NIF es erróneo (ejemplo 9.3.3 del documento)", "2001", VerifactuQr.ValidarParametros("891K", "12345678-G33", "01-01-2024", "241.40"));
            Comprobar("2002 si el nº de serie pasa de 60 caracteres", "2002", VerifactuQr.ValidarParametros("89890001K", new string('A', 61), "01-09-2024", "241.40"));
            Comprobar("2003 si el nº de serie lleva caracteres fuera de ASCII 32-126", "2003", VerifactuQr.ValidarParametros("89890001K", "F-Ñ1", "01-09-2024", "241.40"));
            Comprobar("2004 si la fecha no es DD-MM-AAAA", "2004", VerifactuQr.ValidarParametros("89890001K", "F-1", "2024-09-01", "241.40"));
            Comprobar("2004 si la fecha no existe en el calendario", "2004", VerifactuQr.ValidarParametros("89890001K", "F-1", "31-02-2024", "241.40"));
            Comprobar("2005 si el importe lleva coma (ejemplo 9.3.2 del documento)", "2005", VerifactuQr.ValidarParametros("89890001K", "12345678-G33", "01-01-2024", "7,2"));
            Comprobar("2006 si el importe pasa de 12 dígitos enteros", "2006", VerifactuQr.ValidarParametros("89890001K", "F-1", "01-09-2024", "1234567890123.00"));
            Comprobar("Sin error si todo es correcto", null, VerifactuQr.ValidarParametros("89890001K", "12345678-G33", "01-09-2024", "241.40"));

            // Validación de NIF, NIE y CIF.
            Comprobar("NIF de persona física válido (ejemplo oficial)", true, VerifactuQr.EsNifValido("89890001K"));
            Comprobar("NIF con letra de control incorrecta", false, VerifactuQr.EsNifValido("89890001A"));
            Comprobar("NIF de persona física válido (12345678Z)", true, VerifactuQr.EsNifValido("12345678Z"));
            Comprobar("NIE válido (X1234567L)", true, VerifactuQr.EsNifValido("X1234567L"));
            Comprobar("NIE con control incorrecto", false, VerifactuQr.EsNifValido("X1234567A"));
            Comprobar("CIF con dígito de control (A58818501)", true, VerifactuQr.EsNifValido("A58818501"));
            Comprobar("CIF con letra de control (P5000000I)", true, VerifactuQr.EsNifValido("P5000000I"));
            Comprobar("NIF de longitud distinta de 9", false, VerifactuQr.EsNifValido("1234567Z"));

            // Formato del importe: los negativos se admiten.
            Comprobar("Importe negativo admitido (rectificativa)", true, VerifactuQr.EsImporteValido("-241.40"));
            Comprobar("Importe sin decimales admitido", true, VerifactuQr.EsImporteValido("241"));
            Comprobar("Importe con 3 decimales rechazado", false, VerifactuQr.EsImporteValido("241.404"));
            Comprobar("Importe con texto rechazado", false, VerifactuQr.EsImporteValido("241.4x"));

            Comprobar("Descripción del error 2005", "El importe tiene un formato incorrecto", VerifactuQr.DescripcionError("2005"));

            // Constantes y frases de sistema.
            Comprobar("Texto que precede al QR", "QR tributario:", VerifactuQr.TextoEncima);
            Comprobar("Frase de sistema verificable", "Factura verificable en la sede electrónica de la AEAT", VerifactuQr.FraseVerificable);

            // The result is printed and also returned, so a caller can use it as an exit code.
            System.Console.WriteLine(_fallos == 0
                ? "TODAS LAS COMPROBACIONES CORRECTAS"
                : _fallos + " COMPROBACIONES FALLIDAS");
            return _fallos == 0;
        }

        private static void Comprobar(string titulo, object? esperado, object? obtenido)
        {
            // Compares with Equals on the values, so strings are compared by content and booleans
            // by value. Two nulls count as equal.
            bool igual = esperado is null ? obtenido is null : esperado.Equals(obtenido);
            if (!igual)
            {
                _fallos++;
                System.Console.WriteLine("  FALLO  " + titulo);
                System.Console.WriteLine("         esperado: " + (esperado is null ? "(null)" : esperado.ToString()));
                System.Console.WriteLine("         obtenido: " + (obtenido is null ? "(null)" : obtenido.ToString()));
            }
            else
            {
                System.Console.WriteLine("  OK     " + titulo);
            }
        }
    }
}
