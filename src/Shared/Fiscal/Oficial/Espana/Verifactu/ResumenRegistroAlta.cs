/*
 * Reads a stored RegistroAlta XML into flat raw strings and compares two such readings. Leer
 * matches elements by local name only, so any namespace prefix works. It returns null for blank
 * input, unparsable XML or a missing RegistroAlta. Diferencias compares field by field with
 * ordinal equality and returns one readable Spanish line per change. Comparar chains Leer on both
 * sides with Diferencias and returns null when either side cannot be read. Values are only
 * trimmed, never normalised, so "100.00" against "100.0" counts as a change.
 */
using System.Xml.Linq;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Sacar del XML guardado de un registro (RegistroAlta) los <b>datos del
/// receptor</b> y los importes, en crudo —sin maquillar ni formatear.
/// </summary>
public sealed class ResumenRegistroAlta
{
    public static ResumenRegistroAlta? Leer(string? xml)
    {
        // Blank or null XML gives null, the same result as a missing record.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        XElement ra;
        try
        {
            // Descendants searches the whole tree, so the record is found even inside a wrapping
            // message; only the first match is used.
            var alta = XDocument.Parse(xml).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "RegistroAlta");

            if (alta is null)
            {
                return null;
            }

            ra = alta;
        }
        catch (Exception)
        {
            // Any parse failure also yields null, so callers cannot tell malformed XML from a
            // missing record.
            return null;
        }

        // IDDestinatario is searched at any depth and the first one wins, whereas IDOtro must be
        // its direct child.
        var idDest = ra.Descendants().FirstOrDefault(e => e.Name.LocalName == "IDDestinatario");
        var idOtro = idDest is not null
            ? idDest.Elements().FirstOrDefault(e => e.Name.LocalName == "IDOtro")
            : null;

        // When the NIF has text, it takes precedence over IDOtro for both IdDestinatario and
        // FormaDeIdentificar.
        var idTexto = Valor(idDest, "NIF");

        var desglose = new List<string>();
        // Desglose must be a direct child of the record, and each DetalleDesglose becomes one
        // string.
        var det = ra.Elements().FirstOrDefault(e => e.Name.LocalName == "Desglose");
        if (det is not null)
        {
            foreach (var l in det.Elements().Where(e => e.Name.LocalName == "DetalleDesglose"))
            {
                var partes = new List<string>();

                // Fields are read in this fixed order, and only non-empty ones are kept, joined by
                // spaces, e.g. "ClaveRegimen=01 TipoImpositivo=21.00 CuotaRepercutida=21.00". The
                // fixed order is what lets Diferencias compare tranches as whole strings.
                foreach (var nombre in new[]
                              {
                                  "Impuesto", "ClaveRegimen", "CalificacionOperacion",
                                  "OperacionExenta", "BaseImponibleOimporteNoSujeto",
                                  "TipoImpositivo", "CuotaRepercutida",
                                  "TipoRecargoEquivalencia", "CuotaRecargoEquivalencia"
                              })
                {
                    var v = Valor(l, nombre);
                    if (v.Length > 0)
                    {
                        partes.Add($"{nombre}={v}");
                    }
                }

                // A tranche with none of the fields still adds an empty string, so the tranche
                // count stays right.
                desglose.Add(string.Join(" ", partes));
            }
        }

        var r = new ResumenRegistroAlta
        {
            TipoFactura = Valor(ra, "TipoFactura"),
            CuotaTotal = Valor(ra, "CuotaTotal"),
            ImporteTotal = Valor(ra, "ImporteTotal"),
            NombreDestinatario = Valor(idDest, "NombreRazon"),
            IdDestinatario = idTexto.Length > 0 ? idTexto : Valor(idOtro, "ID"),
            FormaDeIdentificar = idTexto.Length > 0 ? "NIF" : idOtro is not null ? "IDOtro" : "",
            PaisDestinatario = Valor(idOtro, "CodigoPais"),
            TipoIdentificacion = Valor(idOtro, "IDType"),
            DescripcionOperacion = Valor(ra, "DescripcionOperacion"),
            Desglose = desglose
        };

        return r;
    }

    private static string Valor(XElement? padre, string nombreLocal)
    {
        if (padre is null)
        {
            return "";
        }

        // Only direct children are looked at, and the first with the local name wins. A missing
        // element gives "", which the length checks rely on.
        var e = padre.Elements().FirstOrDefault(x => x.Name.LocalName == nombreLocal);
        return (e?.Value ?? "").Trim();
    }

    /// <summary>
    /// Lo que <b>ha cambiado</b> entre dos registros.
    ///
    /// <para>
    /// Compara <b>los datos</b>, no los XML en bruto.
    /// </para>
    /// </summary>
    public static List<string> Diferencias(
        ResumenRegistroAlta antes, ResumenRegistroAlta despues)
    {
        // Unlike Comparar, this method throws on null arguments instead of returning null.
        ArgumentNullException.ThrowIfNull(antes);
        ArgumentNullException.ThrowIfNull(despues);

        var cambios = new List<string>();

        // A line is added only when the values differ ordinally, so a change of case alone counts
        // as a change.
        void Mira(string que, string viejo, string nuevo)
        {
            if (!string.Equals(viejo, nuevo, StringComparison.Ordinal))
            {
                cambios.Add($"{que} pasa de {Mostrar(viejo)} a {Mostrar(nuevo)}");
            }
        }

        Mira("el NIF del destinatario", antes.IdDestinatario, despues.IdDestinatario);
        Mira("el nombre del destinatario", antes.NombreDestinatario, despues.NombreDestinatario);
        Mira("el país del destinatario", antes.PaisDestinatario, despues.PaisDestinatario);
        Mira("el tipo de identificación del extranjero", antes.TipoIdentificacion, despues.TipoIdentificacion);

        // The way of identifying gets its own wording, with both sides in guillemets.
        if (!string.Equals(antes.FormaDeIdentificar, despues.FormaDeIdentificar, StringComparison.Ordinal))
        {
            cambios.Add(
                $"el destinatario pasa de identificarse en «{Mostrar(antes.FormaDeIdentificar)}» a «{Mostrar(despues.FormaDeIdentificar)}»");
        }

        Mira("el tipo de factura", antes.TipoFactura, despues.TipoFactura);
        Mira("la cuota total", antes.CuotaTotal, despues.CuotaTotal);
        Mira("el importe total", antes.ImporteTotal, despues.ImporteTotal);
        Mira("la descripción de la operación", antes.DescripcionOperacion, despues.DescripcionOperacion);

        // When the counts differ, only the counts are reported. Comparing by index is safe only
        // when both lists have the same length.
        if (antes.Desglose.Count != despues.Desglose.Count)
        {
            cambios.Add(
                $"el desglose pasa de {antes.Desglose.Count} tramo(s) a {despues.Desglose.Count}");
        }
        else
        {
            // Tranches are compared by position: ["A","B"] against ["A","C"] gives 1.
            int diferentes = antes.Desglose
                .Where((t, i) => !string.Equals(t, despues.Desglose[i], StringComparison.Ordinal))
                .Count();

            if (diferentes > 0)
            {
                cambios.Add($"cambia {diferentes} tramo(s) del desglose (bases, tipos o cuotas)");
            }
        }

        return cambios;
    }

    /// <summary>La misma comparación partiendo de los dos XML.</summary>
    public static List<string>? Comparar(string? xmlAntes, string? xmlDespues)
    {
        var antes = Leer(xmlAntes);
        var despues = Leer(xmlDespues);

        if (antes is null || despues is null)
        {
            // Sin los dos, no se sabe qué cambió; que lo diga en lugar de afirmarlo.
            return null;
        }

        return Diferencias(antes, despues);
    }

    /// <summary>
    /// Null or empty values show as "(vacío)", so an emptied field still reads clearly.
    /// </summary>
    private static string Mostrar(string? valor) => valor?.Length > 0 ? valor : "(vacío)";

    public string TipoFactura { get; init; } = "";
    public string CuotaTotal { get; init; } = "";
    public string ImporteTotal { get; init; } = "";
    public string NombreDestinatario { get; init; } = "";
    public string IdDestinatario { get; init; } = "";

    /// <summary>«NIF» (español) o «IDOtro» (extranjero/NIF-IVA): cada uno en SU apartado.</summary>
    public string FormaDeIdentificar { get; init; } = "";

    public string PaisDestinatario { get; init; } = "";
    public string TipoIdentificacion { get; init; } = "";
    public string DescripcionOperacion { get; init; } = "";
    public List<string> Desglose { get; init; } = new();
}
