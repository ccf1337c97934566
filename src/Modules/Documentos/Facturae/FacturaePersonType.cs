/*
 * Classifies identifier strings by their shape and splits full names or surname strings by word
 * position. Each identifier check normalizes its input first, then matches one of three compiled
 * patterns. DetectarTipoPersona combines those patterns into whether the holder is a natural
 * person and whether that was actually detected. The name splitters share no state.
 */
using System;
using System.Text.RegularExpressions;

namespace SolvaDor.Modules.Documentos.Facturae;

public static class FacturaePersonType
{
    /// <summary>
    /// Patterns check only length and character classes; no check letter or digit is verified.
    /// </summary>
    private static readonly Regex PatronDni = new(@"^\d{8}[A-Za-z]$", RegexOptions.Compiled);
    private static readonly Regex PatronNie = new(@"^[XYZxyz]\d{7}[A-Za-z]$", RegexOptions.Compiled);
    private static readonly Regex PatronCif = new(@"^[ABCDEFGHJNPQRSUVWabcdefghjnpqrsuvw]\d{7}[0-9A-Za-z]$", RegexOptions.Compiled);

    /// <summary>
    /// Null becomes empty, which no pattern matches; for example " 1234-5678 z" becomes
    /// "12345678Z".
    /// </summary>
    public static string Normalizar(string nif)
    {
        return (nif ?? string.Empty)
            .Replace(" ", "")
            .Replace("-", "")
            .Trim()
            .ToUpperInvariant();
    }

    public static bool EsDni(string nif)
    {
        return PatronDni.IsMatch(Normalizar(nif));
    }

    public static bool EsNie(string nif)
    {
        return PatronNie.IsMatch(Normalizar(nif));
    }

    public static bool EsCif(string nif)
    {
        return PatronCif.IsMatch(Normalizar(nif));
    }

    public static FacturaePersonaResultado DetectarTipoPersona(string nif)
    {
        var normalizado = Normalizar(nif);

        // The patterns cannot overlap, since a DNI starts with a digit and the NIE letters X, Y, Z
        // are not in the CIF set.
        if (PatronDni.IsMatch(normalizado) || PatronNie.IsMatch(normalizado))
            return new FacturaePersonaResultado(EsPersonaFisica: true, TipoDetectadoConSeguridad: true);

        if (PatronCif.IsMatch(normalizado))
            return new FacturaePersonaResultado(EsPersonaFisica: false, TipoDetectadoConSeguridad: true);

        // Unmatched input defaults to not a natural person, with the detection flag false.
        return new FacturaePersonaResultado(EsPersonaFisica: false, TipoDetectadoConSeguridad: false);
    }

    public static FacturaeNombreSeparado SepararNombreApellidos(string nombreCompleto)
    {
        var limpio = (nombreCompleto ?? string.Empty).Trim();

        if (limpio.Length == 0)
            return new FacturaeNombreSeparado(string.Empty, string.Empty, string.Empty, Aproximado: true);

        var partes = limpio.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A single word fills both Nombre and Apellido1.
        if (partes.Length == 1)
            return new FacturaeNombreSeparado(partes[0], partes[0], string.Empty, Aproximado: true);

        if (partes.Length == 2)
            return new FacturaeNombreSeparado(partes[0], partes[1], string.Empty, Aproximado: true);

        // First word is the given name, last the second surname, and everything between the first
        // surname: "Ana María López Pérez" gives "Ana", "María López", "Pérez".
        var nombre = partes[0];
        var apellido2 = partes[^1];
        var apellido1 = string.Join(' ', partes[1..^1]);

        return new FacturaeNombreSeparado(nombre, apellido1, apellido2, Aproximado: true);
    }

    public static (string Apellido1, string Apellido2) SepararApellidos(string apellidos)
    {
        var limpio = (apellidos ?? string.Empty).Trim();

        if (limpio.Length == 0)
            return (string.Empty, string.Empty);

        // Splits on spaces only, so tabs stay inside a word.
        var partes = limpio.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (partes.Length == 1)
            return (partes[0], string.Empty);

        if (partes.Length == 2)
            return (partes[0], partes[1]);

        // All words but the last form the first surname: "de la Fuente García" gives "de la
        // Fuente", "García".
        var apellido1 = string.Join(' ', partes[..^1]);
        var apellido2 = partes[^1];
        return (apellido1, apellido2);
    }
}

public readonly record struct FacturaePersonaResultado(
    bool EsPersonaFisica,
    bool TipoDetectadoConSeguridad);

public readonly record struct FacturaeNombreSeparado(
    string Nombre,
    string Apellido1,
    string Apellido2,
    bool Aproximado);
