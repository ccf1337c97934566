using System.Globalization;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Numeración oficial de las facturas que se comunican a Hacienda.
///
/// El identificador de la factura tiene este formato:
///
///     SS - L AAAA - NNNNNN
///     ^^   ^ ^^^^   ^^^^^^
///     |    | |      +--- 6 dígitos. La secuencia 0 NO es válida.
///     |    | +---------- 4 dígitos. El AÑO DE LA FECHA de la factura.
///     |    +------------ 1 letra. La serie.
///     +----------------- 2 caracteres. La SECCIÓN de facturación.
///
/// El PREFIJO de un identificador es (SS-LAAAA-).
///
/// Letras de serie:
///   N  Factura NORMAL
///   R  Factura RECTIFICATIVA
///   T  Factura EMITIDA POR UN TERCERO
///   S  FACTURA SIMPLIFICADA
///
/// Los números son consecutivos desde el 1; el 0 no es válido y el máximo es 999999.
/// </summary>
public static class NumeracionOficial
{
    /// <summary>
    /// These four letters are the only serie letters accepted by EsLetraValida, Prefijo and
    /// TryParse.
    /// </summary>
    public const char LetraNormal = 'N';
    public const char LetraRectificativa = 'R';
    public const char LetraTercero = 'T';
    public const char LetraSimplificada = 'S';

    /// <summary>Máximo que admite el identificador: NNNNNN va de 000001 a 999999.</summary>
    public const int MaxSecuencia = 999999;

    /// <summary>Longitud del identificador completo: SS (2) + '-' (1) + L (1) + AAAA (4) + '-' (1) + NNNNNN (6).</summary>
    public const int Longitud = 15;

    public static bool EsLetraValida(char letra)
    {
        return letra == LetraNormal || letra == LetraRectificativa
            || letra == LetraTercero || letra == LetraSimplificada;
    }

    /// <summary>
    /// Convierte lo que escriba el usuario en la SECCIÓN, que son dos caracteres
    /// alfanuméricos sin caracteres especiales. Vacío → «00».
    ///
    /// Rellena con ceros por la izquierda hasta 2: la «S», por ejemplo, pasa a
    /// ser «0S», y así el identificador siempre tiene la misma forma.
    /// Si no vale, devuelve null y deja el motivo en <paramref name="error"/>.
    /// </summary>
    public static string NormalizarSeccion(string seccion, out string error)
    {
        error = null;
        // Blank input becomes "0", which PadLeft below turns into "00". Uppercasing lets a typed
        // "s" give the same sección as "S".
        string s = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim().ToUpperInvariant();

        if (s.Length > 2)
        {
            error = "La sección \"" + s + "\" tiene más de 2 caracteres y no cabe en el número " +
                    "oficial de factura (SS-LAAAA-NNNNNN).";
            return null;
        }

        foreach (char c in s)
        {
            // Only ASCII A–Z and 0–9 pass, so accented or non-Latin letters that char.IsLetter
            // would accept are rejected here.
            bool letra = c >= 'A' && c <= 'Z';
            bool cifra = c >= '0' && c <= '9';
            if (!letra && !cifra)
            {
                error = "La sección \"" + s + "\" solo puede tener cifras o letras sin acento " +
                        "para el número oficial de factura.";
                return null;
            }
        }

        // For example "7" becomes "07" and "AB" stays "AB", so the result is always two characters
        // long.
        return s.PadLeft(2, '0');
    }

    /// <summary>
    /// El prefijo (SS-LAAAA-) con el que empiezan todos los identificadores de
    /// una sección + serie + año. Sirve para buscar cuál fue el último emitido.
    /// </summary>
    public static string Prefijo(string seccion2, char letra, int anio)
    {
        // The sección must already come from NormalizarSeccion; a one-character "S" is rejected
        // here rather than padded.
        if (seccion2 == null || seccion2.Length != 2)
            throw new ArgumentException("La sección debe tener 2 caracteres ya normalizados.", nameof(seccion2));

        if (!EsLetraValida(letra))
            throw new ArgumentException("Letra de serie no válida: " + letra + ".", nameof(letra));

        if (anio < 2000 || anio > 9999)
            throw new ArgumentOutOfRangeException(nameof(anio));

        // The year is always four digits and culture-independent, for example ("0S", 'N', 2025)
        // gives "0S-N2025-", 9 characters, the first part of the 15.
        return FormattableString.Invariant($"{seccion2}-{letra}{anio:0000}-");
    }

    /// <summary>
    /// El identificador COMPLETO.
    /// Lanza si la secuencia no está en el rango que admite el campo.
    /// </summary>
    public static string Formatear(string seccion2, char letra, int anio, int secuencia)
    {
        // The range is 1 to 999999, so the six-digit field never overflows and never reads 000000.
        if (secuencia < 1 || secuencia > MaxSecuencia)
            throw new ArgumentOutOfRangeException(nameof(secuencia));

        return Prefijo(seccion2, letra, anio) + secuencia.ToString("000000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lee un identificador y lo descompone.
    /// </summary>
    public static bool TryParse(string numero, out string seccion2, out char letra,
                                out int anio, out int secuencia)
    {
        seccion2 = "";
        letra = ' ';
        anio = 0;
        secuencia = 0;

        string n = (numero ?? "").Trim();
        // The length and dash positions match Formatear's layout: SS at 0–1, '-' at 2, letter at
        // 3, year at 4–7, '-' at 8, sequence at 9–14.
        if (n.Length != Longitud || n[2] != '-' || n[8] != '-') return false;

        string sec = n.Substring(0, 2);
        // Comparing with the normalized form rejects lowercase or symbols, so only the uppercase
        // form Formatear writes is accepted.
        if (NormalizarSeccion(sec, out _) != sec) return false;      // tiene que venir ya normalizada

        if (!EsLetraValida(n[3])) return false;

        // NumberStyles.None allows digits only: no sign, spaces or separators inside the year or
        // the sequence.
        if (!int.TryParse(n.AsSpan(4, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int a)) return false;
        // A sequence of 000000 is rejected, matching the rule that the sequence starts at 1.
        if (!int.TryParse(n.AsSpan(9, 6), NumberStyles.None, CultureInfo.InvariantCulture, out int s) || s < 1) return false;

        seccion2 = sec;
        letra = n[3];
        anio = a;
        secuencia = s;
        return true;
    }

    /// <summary>
    /// Mayor secuencia ya usada por un prefijo, mirando una lista de identificadores
    /// existentes. Ignora los que no son de ese prefijo o no cumplen el formato oficial.
    /// </summary>
    public static int UltimaSecuencia(IEnumerable<string> numerosExistentes, string prefijo)
    {
        int mayor = 0;

        foreach (string numero in numerosExistentes)
        {
            // The prefix is compared ordinally after Trim, so "0s-N2025-" does not match
            // "0S-N2025-".
            if (numero == null || !numero.Trim().StartsWith(prefijo, StringComparison.Ordinal)) continue;

            // A matching prefix alone is not enough; a malformed number under the right prefix is
            // ignored and does not raise the maximum.
            if (TryParse(numero, out _, out _, out _, out int s) && s > mayor)
                mayor = s;
        }
        // 0 means no valid number with that prefix yet, which SiguienteSecuencia turns into 1.
        return mayor;
    }

    /// <summary>
    /// La secuencia siguiente a la mayor de las dos conocidas: el contador guardado
    /// de la serie y la última secuencia encontrada en las facturas. Lanza si se
    /// pasa del máximo que admite el identificador.
    /// </summary>
    /// <param name="ultimoContador">El último número que marca el contador de la serie.</param>
    /// <param name="ultimoEnFacturas">
    /// La mayor secuencia ya usada por esta serie, leída del prefijo.
    /// Pasar 0 si todavía no se ha consultado.
    /// </param>
    public static int SiguienteSecuencia(int ultimoContador, int ultimoEnFacturas)
    {
        // Taking the larger of counter and invoices means a counter that lags behind issued
        // invoices cannot reuse a number. Negative inputs count as 0. For example (5, 8) gives 9
        // and (0, 0) gives 1.
        int candidata = Math.Max(Math.Max(ultimoContador, ultimoEnFacturas), 0) + 1;

        if (candidata > MaxSecuencia)
            throw new InvalidOperationException(
                "La serie ha llegado al máximo de " + MaxSecuencia + " facturas este año.");

        return candidata;
    }

    /// <summary>
    /// Las fechas de las facturas de una misma serie no pueden ir hacia atrás:
    /// una factura no puede tener fecha anterior a la última de su serie.
    /// </summary>
    /// <returns>Un aviso con lo que hay que hacer, o <c>null</c> si la fecha vale.</returns>
    public static string ValidarFechaCorrelativa(DateTime fecha,
                                                 DateTime? fechaUltimaDeLaSerie,
                                                 string prefijo)
    {
        // Only calendar days are compared, so an earlier time on the same day is accepted. With no
        // previous invoice, any date passes.
        if (fechaUltimaDeLaSerie.HasValue && fecha.Date < fechaUltimaDeLaSerie.Value.Date)
        {
            return $"La factura tiene fecha {fecha:dd/MM/yyyy}, anterior a la última de su serie " +
                   $"({prefijo}…, del {fechaUltimaDeLaSerie.Value:dd/MM/yyyy}). En una serie las " +
                   $"fechas no pueden ir hacia atrás: pon fecha {fechaUltimaDeLaSerie.Value:dd/MM/yyyy} " +
                   $"o posterior.";
        }
        return null;
    }

    /// <summary>
    /// Requisito de formato del número (como mucho 60 caracteres): solo ASCII
    /// imprimible, del 32 al 126.
    /// </summary>
    public static bool CumpleFormatoAeat(string numero)
    {
        // Null, empty and more than 60 characters are all rejected.
        if (string.IsNullOrEmpty(numero) || numero.Length > 60) return false;
        foreach (char c in numero)
        {
            // Anything outside printable ASCII fails, including tab, line breaks, accented letters
            // and €.
            if (c < 32 || c > 126) return false;
        }
        return true;
    }
}
