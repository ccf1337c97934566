/*
 * Builds a plain-text summary in Spanish of a VERI*FACTU invoice for display on screen. Texto
 * opens with a header that depends on whether the invoice is already issued. It then writes
 * "label: value" lines through Linea, one line per breakdown tranche, the totals, an IRPF note and
 * the validation outcome when one is given. The helper methods format amounts and percentages in
 * the es-ES culture and turn blank values into "(vacío)". All output goes into a single
 * StringBuilder, and nothing is kept between calls.
 */
using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Enseñar el registro de VERI*FACTU en LETRAS, para que el usuario mire su
/// propia factura <b>antes</b> de mandársela a la AEAT —y, estando ya registrada,
/// para saber qué dirían hoy sus datos.
/// </summary>
public static class ResumenParaLaPantalla
{
    /// <summary>
    /// El resumen de la factura en español: emisor, destinatario, desglose,
    /// importes y, si se da, lo que dice la validación.
    ///
    /// <para>
    /// Con <paramref name="yaEmitida"/> avisa de que lo que de verdad se registró
    /// es lo que está en su XML.
    /// </para>
    /// </summary>
    public static string Texto(
        FacturaVerifactu factura,
        ResultadoValidacion? validacion,
        string descripcionOperacion,
        bool yaEmitida)
    {
        // A null invoice returns a fixed message instead of throwing, so the caller always has
        // text to show.
        if (factura is null)
        {
            return "No hay datos de la factura que enseñar.";
        }

        var t = new StringBuilder();

        // For an issued invoice, the header warns that the text reflects today's data and not the
        // registered record.
        if (yaEmitida)
        {
            t.AppendLine("ESTA FACTURA YA ESTÁ REGISTRADA. Esto es lo que dirían sus datos de HOY:");
            t.AppendLine("(lo que de verdad se registró está congelado en su XML: Tablas → Registros de VERI*FACTU → «Ver el XML del registro»)");
        }
        else
        {
            t.AppendLine("ESTO ES LO QUE SE LE VA A REGISTRAR A LA AEAT CUANDO SE EMITA:");
        }
        t.AppendLine();

        Linea(t, "Emisor", $"{factura.NombreEmisor} ({factura.NifEmisor})");

        // A blank official number skips the whole line, whereas other blank fields show "(vacío)".
        if (!string.IsNullOrWhiteSpace(factura.NumSerieFactura))
        {
            Linea(t, "Nº oficial", factura.NumSerieFactura!);
        }

        // The invariant culture keeps the dd/MM/yyyy separators the same on every machine.
        Linea(t, "Fecha de expedición", factura.FechaExpedicion.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        Linea(t, "Tipo de factura", factura.TipoFactura);
        // A blank description falls back to the generic sale text; any other description is
        // trimmed.
        Linea(
            t,
            "Descripción de la operación",
            string.IsNullOrWhiteSpace(descripcionOperacion) ? "Venta de bienes o prestacion de servicios" : descripcionOperacion.Trim());

        // The recipient counts as present if either the name or the NIF has text. With an empty
        // name and NIF "B1", the value is " — B1", which Linea trims to "— B1".
        var haydestinatario = !(string.IsNullOrWhiteSpace(factura.NombreDestinatario) &&
                                string.IsNullOrWhiteSpace(factura.NifDestinatario));
        // The country is added only for a foreign recipient, and a blank country code shows as
        // "(vacío)".
        var destinatario = haydestinatario
            ? $"{factura.NombreDestinatario} — {factura.NifDestinatario}" +
              (factura.DestinatarioExtranjero
                  ? $" (extranjero, país {Vacio(factura.CodigoPaisDestinatario)})"
                  : "")
            : "(sin destinatario)";

        Linea(t, "Destinatario", destinatario);

        t.AppendLine();
        t.AppendLine("DESGLOSE (una línea por tramo, que es como lo ve la AEAT):");

        if (factura.Desglose.Count == 0)
        {
            t.AppendLine("  (vacío — una factura sin desglose no se puede registrar)");
        }
        else
        {
            foreach (var l in factura.Desglose)
            {
                // Each tranche fills one line: qualification, operation key with its name, then
                // base.
                t.Append("  · ").Append(TextoCalificacion(l));
                t.Append(" · clave de operación ").Append(ClaveConNombre(l.ClaveRegimen));
                t.Append(" · base ").Append(Importe(l.Base));

                // The IVA part appears only when the rate or the quota is nonzero, so exempt or
                // non-subject tranches show just the base. Rate 21 with quota 21 gives " · IVA 21
                // % 21,00 €".
                if (l.TipoIva != 0 || l.Cuota != 0)
                {
                    t.Append(" · IVA ").Append(Porcentaje(l.TipoIva)).Append(' ')
                     .Append(Importe(l.Cuota));
                }

                // The surcharge follows the same rule as IVA and is omitted when both the rate and
                // the quota are zero.
                if (l.TipoRecargo != 0 || l.CuotaRecargo != 0)
                {
                    t.Append(" · recargo ").Append(Porcentaje(l.TipoRecargo)).Append(' ')
                     .Append(Importe(l.CuotaRecargo));
                }

                t.AppendLine();
            }
        }

        t.AppendLine();
        // The total quota adds the IVA and surcharge sums. With 21 and 5.2, Importe renders 26,20
        // € using es-ES N2, and 1234.5 would read 1.234,50 €.
        Linea(t, "Cuota total", Importe(factura.SumaCuotas + factura.SumaRecargos));
        Linea(t, "Importe total", Importe(factura.ImporteTotal));

        if (factura.RetencionIrpf != 0)
        {
            t.AppendLine(
                $"  (el IRPF de {Importe(factura.RetencionIrpf)} NO se resta del importe total: " +
                "la AEAT quiere el total sin descontarlo)");
        }

        if (validacion is not null)
        {
            t.AppendLine();

            // Errors take precedence: an invalid result lists only its errors, and warnings are
            // shown only when the result is valid.
            if (!validacion.EsValida)
            {
                t.AppendLine("⚠ TAL COMO ESTÁ, LA AEAT NO LA ADMITIRÍA:");
                foreach (var e in validacion.Errores)
                {
                    t.Append("  · ").AppendLine(e);
                }
            }
            else if (validacion.Avisos.Count > 0)
            {
                t.AppendLine("Avisos (no impiden registrarla, pero conviene mirarlos):");
                foreach (var a in validacion.Avisos)
                {
                    t.Append("  · ").AppendLine(a);
                }
            }
            else
            {
                t.AppendLine("Todo cuadra: no hay ningún reparo.");
            }
        }

        // The closing reassurance appears only in preview mode, where nothing has been sent.
        if (!yaEmitida)
        {
            t.AppendLine();
            t.AppendLine("Esto es solo una mirada: no se ha emitido nada ni se ha mandado nada a la AEAT.");
        }

        return t.ToString();
    }

    /// <summary>
    /// La clave de operación con su <b>nombre</b>: «01 (…)», no a secas
    /// <c>01</c>, que no le dice nada a nadie.
    /// </summary>
    private static string ClaveConNombre(string clave)
    {
        // The key is first normalised by Efectiva. If it has no description, the bare key is
        // returned without brackets.
        var c = ClaveOperacionVerifactu.Efectiva(clave);
        var nombre = ClaveOperacionVerifactu.Descripcion(c);
        return nombre.Length == 0 ? c : $"{c} ({nombre})";
    }

    private static string TextoCalificacion(LineaDesgloseVerifactu l)
    {
        // An exempt tranche appends its exemption cause when one is set. Values not listed fall
        // back to the enum's own name.
        var c = l.Calificacion switch
        {
            CalificacionIva.S1 => "sujeta y no exenta",
            CalificacionIva.S2 => "sujeta con inversión del sujeto pasivo (S2)",
            CalificacionIva.N1 => "no sujeta (N1)",
            CalificacionIva.N2 => "no sujeta por reglas de localización (N2)",
            CalificacionIva.Exenta => "exenta" + (string.IsNullOrWhiteSpace(l.CausaExencion) ? "" : $" ({l.CausaExencion})"),
            _ => l.Calificacion.ToString(),
        };

        return c;
    }

    private static void Linea(StringBuilder sb, string etiqueta, string valor)
    {
        // Every value passes through Vacio, so it is trimmed and a blank one reads "(vacío)".
        sb.Append(etiqueta).Append(": ").AppendLine(Vacio(valor));
    }

    private static string Vacio(string? v) => string.IsNullOrWhiteSpace(v) ? "(vacío)" : v.Trim();

    /// <summary>Importe con punto de miles y coma de decimal.</summary>
    private static string Importe(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("es-ES")) + " €";

    /// <summary>
    /// "0.##" drops trailing zeros: 21 gives "21 %" and 5.2 gives "5,2 %" with a comma in es-ES.
    /// </summary>
    private static string Porcentaje(decimal v) => v.ToString("0.##", CultureInfo.GetCultureInfo("es-ES")) + " %";
}
