using System.Globalization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana;

/// <summary>
/// Los datos de una factura rectificativa que se nombran en los textos de la
/// factura a la que corrige.
/// </summary>
public sealed class RectificativaDeUnaFactura
{
    /// <summary>
    /// Numero is the user's own number and may be null; NumeroOficial is used when Numero is blank.
    /// </summary>
    public string? Numero { get; init; } = "";
    public string NumeroOficial { get; init; } = "";
    public DateTime? Fecha { get; init; }
    public decimal Total { get; init; }
}

/// <summary>
/// Los textos que acompañan a una factura rectificativa y a la factura que corrige.
/// </summary>
public static class MencionRectificativa
{
    public const int LargoMaximoMotivo = 90;

    /// <summary>La línea que describe la rectificativa: qué factura corrige, de qué fecha y por qué.</summary>
    public static string? TextoEnLaRectificativa(string? clave,
                                                 string? numeroRectificada,
                                                 string? numeroOficialRectificada,
                                                 DateTime? fechaRectificada,
                                                 string? motivo)
    {
        var c = clave?.Trim() ?? "";
        var nr = numeroRectificada?.Trim() ?? "";
        var no = numeroOficialRectificada?.Trim() ?? "";
        var mot = motivo?.Trim() ?? "";

        var titulo = c.Length > 0
            ? "FACTURA RECTIFICATIVA (" + c.ToUpperInvariant() + ")"
            : "FACTURA RECTIFICATIVA";

        string cabecera;
        // With neither number available the text says so explicitly instead of leaving "nº" empty.
        if (nr.Length == 0 && no.Length == 0)
        {
            cabecera = " de una factura anterior cuyo número no consta";
        }
        else
        {
            // El número del usuario si lo hay; el oficial, entre paréntesis, solo si es distinto.
            var identificador = nr.Length > 0 ? nr : no;
            // The official number is added only when both exist and differ, so the same number
            // never appears twice.
            var oficialAparte = nr.Length > 0 && no.Length > 0 &&
                                !string.Equals(nr, no, StringComparison.Ordinal)
                ? " (" + no + ")"
                : "";
            cabecera = " de la factura nº " + identificador + oficialAparte;
        }

        // The date follows the current culture's calendar and digits but uses a fixed
        // day/month/year order.
        var fecha = fechaRectificada is DateTime f
            ? " de fecha " + f.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
            : "";

        // The reason is trimmed and cut to LargoMaximoMotivo so a long reason cannot take over the
        // line.
        var enMotivo = mot.Length > 0 ? ". Motivo: " + Recortar(mot, LargoMaximoMotivo) : "";

        return titulo + cabecera + fecha + enMotivo + ".";
    }

    /// <summary>
    /// El rótulo de la rectificativa: el número de la factura que corrige, si consta.
    /// </summary>
    public static string TitularDeLaRectificativa(string? numeroRectificada, string? numeroOficialRectificada)
    {
        var nr = numeroRectificada?.Trim() ?? "";
        var no = numeroOficialRectificada?.Trim() ?? "";
        var identificador = nr.Length > 0 ? nr : no;

        return identificador.Length > 0
            ? "RECTIFICA A LA FACTURA Nº " + identificador
            : "FACTURA RECTIFICATIVA";
    }

    /// <summary>
    /// El rótulo de la FACTURA RECTIFICADA: quién la corrige.
    /// </summary>
    /// <remarks>
    /// Con varias rectificativas solo cuenta cuántas son. Sin ninguna, vacío.
    /// </remarks>
    public static string TitularDeLaRectificada(IReadOnlyList<RectificativaDeUnaFactura>? rectificativas)
    {
        // Null and empty both give an empty heading, so callers can print it unconditionally.
        if (rectificativas == null || rectificativas.Count == 0) return "";

        if (rectificativas.Count > 1)
            return "FACTURA RECTIFICADA POR " + rectificativas.Count + " FACTURAS RECTIFICATIVAS";

        var r = rectificativas[0];
        var nr = r.Numero?.Trim() ?? "";
        var no = r.NumeroOficial?.Trim() ?? "";
        var identificador = nr.Length > 0 ? nr : no;

        return identificador.Length > 0
            ? "RECTIFICADA POR LA FACTURA Nº " + identificador
            : "FACTURA RECTIFICADA";
    }

    /// <summary>
    /// El detalle de la FACTURA RECTIFICADA: qué rectificativas la corrigen y si anulan
    /// su importe total o solo una parte.
    /// </summary>
    public static string TextoEnLaRectificada(IReadOnlyList<RectificativaDeUnaFactura>? rectificativas, decimal totalOriginal)
    {
        if (rectificativas == null || rectificativas.Count == 0) return "";

        // El orden lo manda la fecha; las que no tienen fecha van al final.
        var ordenadas = rectificativas
            .Where(r => r is not null)
            .OrderBy(r => r.Fecha ?? DateTime.MaxValue)
            .ThenBy(r => r.Numero?.Trim() ?? "", StringComparer.Ordinal)
            .ToList();

        // All entries may have been null, so this check is needed after filtering.
        if (ordenadas.Count == 0) return "";

        // Absolute values, so rectifying lines written as negative or positive add up the same
        // way.
        var rectificado = ordenadas.Sum(r => Math.Abs(r.Total));
        // Céntimo de margen: el redondeo del importe no cambia el sentido de la frase.
        var anulaTodo = totalOriginal != 0m && Math.Abs(Math.Abs(totalOriginal) - rectificado) < 0.005m;

        // Número del usuario (o el oficial), el oficial entre paréntesis si difiere, y fecha.
        var descripciones = ordenadas.Select(r =>
        {
            var nr = r.Numero?.Trim() ?? "";
            var no = r.NumeroOficial?.Trim() ?? "";
            var identificador = nr.Length > 0 ? nr : no;

            // A rectificativa without any number still appears in the list as «(sin número)».
            if (identificador.Length == 0) identificador = "(sin número)";
            else if (nr.Length > 0 && no.Length > 0 && !string.Equals(nr, no, StringComparison.Ordinal))
                identificador += " (" + no + ")";

            return r.Fecha is DateTime f
                ? identificador + " de " + f.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
                : identificador;
        });

        var lista = string.Join("; ", descripciones);
        var cabecera = ordenadas.Count == 1
            ? "FACTURA RECTIFICADA por la factura rectificativa nº " + lista
            : "FACTURA RECTIFICADA por las facturas rectificativas nº " + lista;

        return cabecera + (anulaTodo
            ? ", que anula el importe total de esta factura."
            : ", que rectifica " + Importe(rectificado) + " de los " + Importe(Math.Abs(totalOriginal)) + " de esta factura.");
    }

    static string Importe(decimal valor) =>
        valor.ToString("N2", CultureInfo.CurrentCulture) + " €";

    static string Limpio(string? texto) => (texto ?? "").Trim();

    /// <summary>Recorta sin cortar palabras, para no pasarse de <paramref name="largo"/> caracteres.</summary>
    static string Recortar(string texto, int largo)
    {
        if (texto.Length <= largo) return texto;

        // It looks for the last space at or before largo, and the index is capped at the end of
        // the text.
        var corte = texto.LastIndexOf(' ', Math.Min(largo, texto.Length - 1));
        // If the only space is in the first half, it cuts hard at largo so a single long word does
        // not leave a very short result.
        if (corte < largo / 2) corte = largo;

        // Trailing punctuation is removed before the ellipsis, so the result can be up to largo +
        // 1 characters.
        return texto.Substring(0, corte).TrimEnd(' ', ',', ';', '.') + "…";
    }
}
