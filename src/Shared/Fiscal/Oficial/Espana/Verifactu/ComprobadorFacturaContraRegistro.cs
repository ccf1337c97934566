using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Comprueba que cada factura de la base de datos TODAVÍA dice exactamente lo que se
/// declaró a la AEAT en su registro. No toca ni la red ni la base de datos: recibe los
/// registros y las facturas ya leídos.
/// </summary>
public static class ComprobadorFacturaContraRegistro
{
    /// <summary>
    /// <paramref name="registros"/> son los declarados de UNA empresa (y de su entorno:
    /// <paramref name="nif"/> se comprueba en el propio campo
    /// <see cref="RegistroGuardado.NifEmisor"/>). <paramref name="facturas"/> son TODAS
    /// las de la tabla del programa, las anuladas incluidas.
    /// </summary>
    public static ResultadoFacturaRegistro Comprobar(
        IEnumerable<RegistroGuardado> registros,
        IEnumerable<FacturaParaCotejar> facturas,
        string entorno,
        string nif = "")
    {
        // The unfiltered list is kept because the reverse check below searches every record, of
        // any environment or issuer, by official number.
        List<RegistroGuardado> todos = (registros ?? Enumerable.Empty<RegistroGuardado>()).ToList();
        List<RegistroGuardado> deEsteModelo = todos
            .Where(r =>
                (string.IsNullOrWhiteSpace(entorno)
                 || string.Equals((r.Entorno ?? "").Trim(), entorno.Trim(), StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(nif)
                    || string.Equals((r.NifEmisor ?? "").Trim(), nif.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();

        // Invoices sharing a key are collapsed to the first one seen, so a duplicate internal
        // number and section is checked only once.
        Dictionary<string, FacturaParaCotejar> porSerie = (facturas ?? Enumerable.Empty<FacturaParaCotejar>())
            .GroupBy(f => f.Clave, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // El ÚLTIMO registro de cada factura manda (las subsanaciones reenvían varias
        // veces; quedarse con el primero sería mirar una versión vieja de la factura).
        Dictionary<string, RegistroGuardado> registroVigente = new Dictionary<string, RegistroGuardado>(StringComparer.Ordinal);
        // Cancellation records and records without an internal number never become the current
        // record; ordering by Orden lets a later resend overwrite an earlier one under the same
        // key.
        foreach (RegistroGuardado r in deEsteModelo.Where(x => !x.EsAnulacion && !string.IsNullOrWhiteSpace(x.NumFactura)).OrderBy(x => x.Orden))
            registroVigente[FacturaParaCotejar.Llave(r.NumFactura, r.Seccion)] = r;

        // Counts distinct invoices with a current record, not records: three resends of one
        // invoice count as one.
        ResultadoFacturaRegistro resultado = new ResultadoFacturaRegistro { FacturasMiradas = registroVigente.Count };

        foreach (KeyValuePair<string, RegistroGuardado> par in registroVigente)
        {
            RegistroGuardado r = par.Value;
            // The lookup uses the same upper-cased "number|section" key as the invoice side, so
            // "a1|b" and "A1 |B" match.
            if (!porSerie.TryGetValue(par.Key, out FacturaParaCotejar? f))
            {
                resultado.Diferencias.Add(new DiferenciaConElRegistro
                {
                    NumSerieFactura = r.NumSerieFactura,
                    NumFactura = r.NumFactura,
                    SeDeclaro = $"esta factura se declaró a la AEAT y YA NO ESTÁ en la base de datos " +
                                $"(nº interno {r.NumFactura}, sección {r.Seccion})",
                });
                // With no invoice there is nothing to compare field by field; only the
                // missing-invoice difference is reported.
                continue;
            }

            // Lo que identifica la factura es el número oficial y la fecha: si alguno de
            // los dos ya no cuadra, la factura que tiene la base es OTRA que la declarada.
            Comparar(resultado, r, "el número oficial", r.NumSerieFactura, f.NumSerieFactura);
            // Dates are compared as text after only trimming and turning '/' into '-', so
            // "01/02/2025" matches "01-02-2025" but not "2025-02-01".
            Comparar(resultado, r, "la fecha", NormalizarFecha(r.FechaExpedicion), NormalizarFecha(f.FechaExpedicion));
            // El total y la cuota se comparan redondeados a dos decimales.
            Comparar(resultado, r, "el total", Dinero(r.ImporteTotal), Dinero(f.ImporteTotal));
            // Both sides go through the same rounding, so 10.005 and 10.01 both become "10.01" and
            // do not differ.
            Comparar(resultado, r, "la cuota de IVA", Dinero(r.CuotaTotal), Dinero(f.CuotaTotal));
        }

        // Lo contrario: facturas que SÍ llevan número oficial y NO tienen ningún registro
        // (ni el vigente ni ningún otro con ese número oficial).
        foreach (FacturaParaCotejar f in porSerie.Values)
        {
            // Invoices without an official number were never issued, so they need no record.
            if (string.IsNullOrWhiteSpace(f.NumSerieFactura))
                continue;
            // Any invoice with a current record was already compared in the loop above.
            if (registroVigente.ContainsKey(f.Clave))
                continue;
            // Searches all records, including cancellations and other environments, so an invoice
            // whose only record is a cancellation is not reported here.
            if (todos.Any(r => string.Equals((r.NumSerieFactura ?? "").Trim(), f.NumSerieFactura.Trim(), StringComparison.OrdinalIgnoreCase)))
                continue;

            resultado.Diferencias.Add(new DiferenciaConElRegistro
            {
                NumSerieFactura = f.NumSerieFactura,
                NumFactura = f.NumFactura,
                SeDeclaro = "esta factura tiene número oficial (" + f.NumSerieFactura + ") y NO tiene ningún registro: " +
                            "se emitió y no se declaró, o le han borrado el registro",
            });
        }

        return resultado;
    }

    /// <summary>
    /// Apunta una diferencia cuando el valor declarado no coincide con el que hay ahora.
    /// Un valor declarado vacío no se compara.
    /// </summary>
    private static void Comparar(
        ResultadoFacturaRegistro resultado,
        RegistroGuardado r,
        string campo,
        string declarado,
        string ahora)
    {
        // An empty declared value means nothing was sent for that field, so any current value is
        // accepted.
        if (string.IsNullOrWhiteSpace(declarado))
            return;
        // Comparison ignores case and surrounding spaces; a null current value counts as empty and
        // so differs from any declared value.
        if (string.Equals(declarado.Trim(), (ahora ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        resultado.Diferencias.Add(new DiferenciaConElRegistro
        {
            NumSerieFactura = r.NumSerieFactura,
            NumFactura = r.NumFactura,
            Campo = campo,
            SeDeclaro = declarado,
            DiceAhora = ahora ?? "",
        });
    }

    /// <summary>
    /// Rounds half away from zero and prints with invariant culture, so 2.345 gives "2.35" and the
    /// decimal separator is always a point.
    /// </summary>
    private static string Dinero(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    private static string NormalizarFecha(string fecha)
    {
        string f = (fecha ?? "").Trim().Replace('/', '-');
        return f;
    }
}

/// <summary>
/// Lo que dice la base de datos de una factura, en los términos en que se declara a la
/// AEAT: el número oficial de SERIE (no el interno), la fecha y los importes.
/// </summary>
public sealed class FacturaParaCotejar
{
    public string NumFactura { get; init; } = "";
    public string Seccion { get; init; } = "";
    public string NumSerieFactura { get; init; } = "";
    public string FechaExpedicion { get; init; } = "";
    public decimal ImporteTotal { get; init; }
    public decimal CuotaTotal { get; init; }

    /// <summary>
    /// Key for matching an invoice to its records; must stay built the same way as Llave, which the
    /// records side also uses.
    /// </summary>
    public string Clave => Llave(NumFactura, Seccion);

    /// <summary>
    /// Trimmed and upper-cased so case and padding never split one invoice into two keys; the '|'
    /// keeps "1"+"23" apart from "12"+"3".
    /// </summary>
    public static string Llave(string numFactura, string seccion) =>
        ((numFactura ?? "").Trim() + "|" + (seccion ?? "").Trim()).ToUpperInvariant();
}

/// <summary>Una factura cuya base de datos ya no dice lo que se le mandó a la AEAT.</summary>
public sealed class DiferenciaConElRegistro
{
    public string NumSerieFactura { get; init; } = "";
    public string NumFactura { get; init; } = "";

    /// <summary>Vacío cuando lo que falta es la factura o el registro entero.</summary>
    public string Campo { get; init; } = "";
    public string SeDeclaro { get; init; } = "";
    public string DiceAhora { get; init; } = "";

    public override string ToString()
    {
        // An empty field marks a whole missing invoice or record, whose text already explains
        // itself.
        if (string.IsNullOrWhiteSpace(Campo))
            return $"{NumSerieFactura}: {SeDeclaro}";
        return $"{NumSerieFactura}: {Campo} declarado «{SeDeclaro}», ahora dice «{DiceAhora}»";
    }
}

public sealed class ResultadoFacturaRegistro
{
    public int FacturasMiradas { get; init; }

    /// <summary>
    /// True also when nothing was looked at: zero records gives zero differences.
    /// </summary>
    public bool TodoCuadra => Diferencias.Count == 0;

    public List<DiferenciaConElRegistro> Diferencias { get; } = new();

    public string Resumen() =>
        TodoCuadra
            ? $"Las {FacturasMiradas} facturas con registro siguen diciendo exactamente lo que se declaró de ellas."
            : $"¡ATENCIÓN! {Diferencias.Count} diferencia(s) entre lo que se declaró a la AEAT y lo que dice hoy la base de datos, " +
              $"de {FacturasMiradas} facturas miradas.";
}
