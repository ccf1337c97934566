/*
 * Fills in and checks receipt rows across the whole preview. Existing receipts are limited to the
 * import section. Two dictionaries carry state from row to row: the highest receipt number per
 * third party and invoice, and the first Excel row seen for each receipt key. Through them,
 * missing numbers continue the existing numbering, and repeats inside the file point back to their
 * first row. Rows are then matched against existing receipts, first exactly and then by same due
 * date and amount.
 */
using System.Globalization;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Lo que los recibos necesitan mirar entre filas, después de comprobar cada una: el número de
/// recibo que falta, las filas repetidas dentro del fichero y los recibos que ya existen en la
/// empresa (en la sección en la que se importa).
/// </summary>
public static class ConstructorRecibos
{
    public static void Completar(VistaPrevia vista, IContextoImportacion contexto)
    {
        // Sections are compared trimmed and case-insensitively, so " a " in the data matches
        // section "A".
        var seccion = ConstructorAsientos.SeccionDe(vista.Opciones, contexto);
        var existentes = contexto.RecibosExistentes(vista.Opciones.Tipo)
            .Where(r => string.Equals(r.Seccion.Trim(), seccion, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // El último número de recibo de cada factura, para seguir la numeración.
        var ultimo = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in existentes)
        {
            var k = Clave(r.Tercero, r.NumFactura);
            // Keeps the highest number per key; existing receipts 1 and 3 for invoice F1 leave 3.
            if (!ultimo.TryGetValue(k, out var n) || r.NumRecibo > n) ultimo[k] = r.NumRecibo;
        }

        var vistos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in vista.Filas)
        {
            // Rows with no amount are skipped before numbering, so they never use up a receipt
            // number.
            if (fila.Valor("ImporteRecibo").Length == 0)
            {
                fila.SinImporte = true;
                fila.Avisar("ImporteRecibo", NivelAviso.Error, "sin importe: no se importa");
                continue;
            }

            var tercero = fila.Valor("Tercero");
            var factura = fila.Valor("NumFactura");
            var claveFactura = Clave(tercero, factura);

            // Sin número de recibo, el siguiente de esa factura.
            if (fila.Valor("NumRecibo").Length == 0)
            {
                // With a highest of 3 the row gets 4; an invoice with no receipts starts at 1.
                var siguiente = (ultimo.TryGetValue(claveFactura, out var n) ? n : 0) + 1;
                fila.Valores["NumRecibo"] = siguiente.ToString(CultureInfo.InvariantCulture);
                fila.Avisar("NumRecibo", NivelAviso.Info, "recibo nº " + siguiente + " de la factura " + factura);
            }
            if (!long.TryParse(fila.Valor("NumRecibo"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero))
            {
                fila.Avisar("NumRecibo", NivelAviso.Error, "«" + fila.Valor("NumRecibo") + "» no es un número de recibo");
                continue;
            }
            // Raising the highest here lets the next blank row of the same invoice continue from
            // it: an explicit 10 makes the next blank row 11.
            if (!ultimo.TryGetValue(claveFactura, out var u) || numero > u) ultimo[claveFactura] = numero;

            var claveRecibo = claveFactura + "|" + numero.ToString(CultureInfo.InvariantCulture);
            // The first row with a receipt key wins; later rows record its Excel row and are not
            // matched against existing receipts.
            if (vistos.TryGetValue(claveRecibo, out var anterior))
            {
                fila.RepiteFila = anterior;
                fila.Avisar("NumRecibo", NivelAviso.Aviso, "repite el recibo de la fila " + anterior);
                continue;
            }
            vistos[claveRecibo] = fila.FilaExcel;

            var mismo = existentes.FirstOrDefault(r => Clave(r.Tercero, r.NumFactura) == claveFactura && r.NumRecibo == numero);
            // An exact match is flagged as certain and the row is skipped.
            if (mismo is not null)
            {
                fila.Duplicado = new PosibleDuplicado(factura + "/" + numero, true, "ya existe el recibo " + factura + "/" + numero);
                fila.Avisar("NumRecibo", NivelAviso.Aviso, "ya existe el recibo " + factura + "/" + numero + ": se saltará");
                continue;
            }

            // Misma factura, mismo vencimiento y mismo importe con otro número: seguramente es el mismo.
            var importe = ConstructorAsientos.Dec(fila.Valor("ImporteRecibo"));
            var vence = fila.Valor("Vencimiento");
            // Due dates are compared as yyyy-MM-dd text, and a missing stored date matches an
            // empty cell. This match is only flagged as uncertain and the row is kept.
            var parecido = existentes.FirstOrDefault(r => Clave(r.Tercero, r.NumFactura) == claveFactura
                && r.Importe == importe
                && (r.Vencimiento?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty) == vence);
            if (parecido is not null)
            {
                fila.Duplicado = new PosibleDuplicado(factura + "/" + parecido.NumRecibo, false,
                    "parece el recibo " + factura + "/" + parecido.NumRecibo + " (mismo vencimiento e importe)");
                fila.Avisar("NumRecibo", NivelAviso.Aviso, fila.Duplicado.Motivo);
            }
        }
    }

    /// <summary>
    /// Builds the key from trimmed, upper-cased parts, with null read as empty: " ab " and "f1"
    /// give "AB|F1".
    /// </summary>
    private static string Clave(string tercero, string factura) =>
        (tercero ?? string.Empty).Trim().ToUpperInvariant() + "|" + (factura ?? string.Empty).Trim().ToUpperInvariant();
}
