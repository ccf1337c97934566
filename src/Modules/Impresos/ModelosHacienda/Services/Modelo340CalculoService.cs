using System.Globalization;
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

/// <summary>
/// Calcula los registros del Modelo 340 a partir de dos listas de facturas (ventas y compras)
/// ya filtradas al periodo/ejercicio a declarar.
/// </summary>
public static class Modelo340CalculoService
{
    /// <summary>
    /// Every record, declarant or detail, must come out exactly 500 characters; ValidarLongitud
    /// checks each built line against this width.
    /// </summary>
    private const int AnchoRegistro = 500;

    /// <summary>
    /// Genera el fichero completo: registro de declarante (tipo 1) más un registro por cada
    /// IVA distinto que aparece en cada factura (tipo 2). Las incidencias se devuelven en el
    /// resultado, no se lanzan.
    /// </summary>
    public static ResultadoCalculoModelo340 Calcular(
        IReadOnlyList<FacturaFiscal> facturasVenta,
        IReadOnlyList<FacturaFiscal> facturasCompra,
        string ejercicio,
        string periodoAeat,
        string nifDeclarante,
        string nombreDeclarante,
        string personaContacto,
        string telefonoContacto,
        string nifRepresentante,
        string tipoPresentacion,
        string numeroDeclaracion,
        string numeroComplementaSustituye,
        string codigoClienteTiques,
        string codigoProveedorTiques)
    {
        var resultado = new ResultadoCalculoModelo340 { NumeroDeclaracion = numeroDeclaracion };

        // Detail records are numbered from 1, sales first and then purchases, so the number keeps
        // running across both lists; each VAT band of an invoice takes its own number.
        int numeroRegistro = 1;
        // Sorting by invoice number with OrdinalIgnoreCase makes the order, and so the record
        // numbers, the same for the same input.
        foreach (var factura in facturasVenta.OrderBy(f => f.NumFactura, StringComparer.OrdinalIgnoreCase))
            GenerarDetalleFactura(factura, esVenta: true, codigoClienteTiques, ejercicio, nifDeclarante,
                resultado, ref numeroRegistro);
        foreach (var factura in facturasCompra.OrderBy(f => f.NumFactura, StringComparer.OrdinalIgnoreCase))
            GenerarDetalleFactura(factura, esVenta: false, codigoProveedorTiques, ejercicio, nifDeclarante,
                resultado, ref numeroRegistro);

        // After the loops the counter is one past the last detail written, so subtracting one
        // gives the detail count; invoices skipped for missing bands or name are not counted.
        resultado.NumRegistros = numeroRegistro - 1; // registros de detalle, sin contar el de declarante

        // Registro 1 - declarante
        string registroDeclarante = new RegistroAeatBuilder()
            .Texto(4, "1340")
            .Texto(4, ejercicio)
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifDeclarante))
            .Texto(40, nombreDeclarante)
            .Texto(1, "T")
            .Texto(9, telefonoContacto)
            .Texto(40, personaContacto)
            .Texto(13, numeroDeclaracion)
            .Texto(2, CodigoPresentacion(tipoPresentacion))
            .Texto(13, tipoPresentacion == "Substitutiva" ? numeroComplementaSustituye.PadLeft(13, '0') : "0000000000000")
            .Texto(2, periodoAeat)
            .NumeroEntero(9, resultado.NumRegistros)
            .Numero(18, resultado.TotalBaseImponible, conSigno: true)
            .Numero(18, resultado.TotalCuotaIva, conSigno: true)
            .Numero(18, resultado.TotalFacturas, conSigno: true)
            .Blancos(190)
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifRepresentante))
            .Blancos(101)
            .ValidarLongitud(AnchoRegistro)
            .ToString();
        // The declarant record goes first in the file but is built last, because it carries the
        // count and the running totals that only exist after every detail record.
        resultado.LineasRegistro.Insert(0, registroDeclarante);

        return resultado;
    }

    private static void GenerarDetalleFactura(
        FacturaFiscal factura,
        bool esVenta,
        string codigoTiques,
        string ejercicio,
        string nifDeclarante,
        ResultadoCalculoModelo340 resultado,
        ref int numeroRegistro)
    {
        // The band list is materialised once because its count is used for the skip check, the
        // operation key and the per-invoice detail count in every record.
        var tramos = factura.Tramos().ToList();
        if (tramos.Count == 0)
        {
            resultado.Incidencias.Add(new Incidencia(
                $"La factura {factura.NumFactura} ({(esVenta ? "cliente" : "proveedor")} {factura.CodTercero}) " +
                "no tiene ninguna base imponible informada — no se incluye en el fichero."));
            return;
        }

        // An invoice with no fiscal name is dropped entirely rather than written with a blank
        // name; its amounts stay out of the totals.
        if (string.IsNullOrWhiteSpace(factura.NombreFiscal))
        {
            resultado.Incidencias.Add(new Incidencia(
                $"La factura {factura.NumFactura} ({(esVenta ? "cliente" : "proveedor")} {factura.CodTercero}) " +
                "no tiene nombre fiscal — no se incluye en el fichero. Rellene ese dato en su ficha antes de volver a generar."));
            return;
        }

        string codHacienda = ResolverCodHacienda(factura, resultado.Incidencias);

        // Clave de operación: varios tipos de IVA = "C", tiquets = "J", compra extranjera con varios tipos = "P".
        string clave = tramos.Count > 1 ? "C" : " ";
        // The ticket code beats both "C" and "P": a ticket customer with three bands still gets
        // "J". A blank ticket code never matches, so no third party is treated as tickets.
        if (!string.IsNullOrWhiteSpace(codigoTiques)
            && factura.CodTercero.Equals(codigoTiques, StringComparison.OrdinalIgnoreCase))
        {
            clave = "J"; // tiquets (facturas simplificadas)
        }
        else if (!esVenta && tramos.Count > 1 && codHacienda != "ES")
        {
            clave = "P";
        }

        // This only warns; the record is still written. Ticket invoices are exempt because they
        // usually carry no individual NIF.
        if (codHacienda == "ES" && RegistroAeatBuilder.LimpiarNif(factura.Nif).Length != 9
            && !factura.CodTercero.Equals(codigoTiques, StringComparison.OrdinalIgnoreCase))
        {
            resultado.Incidencias.Add(new Incidencia(
                $"Factura {factura.NumFactura} ({factura.CodTercero} - {factura.NombreFiscal}): el NIF " +
                $"'{factura.Nif}' no tiene 9 caracteres tras limpiarlo."));
        }

        // Only Canarias counts as outside VAT here; any other value Detectar returns keeps the
        // normal E or R operation type.
        bool fueraDelIva = TerritorioFueraDelIva.Detectar(factura.CodProvincia, factura.CodigoPostal) == TerritorioEspanolSinIva.Canarias;

        foreach (var tramo in tramos)
        {
            // Registro 2 - detalle, uno por cada tramo de IVA de la factura
            var registro = new RegistroAeatBuilder()
                .Texto(4, "2340")        // D1-D4
                .Texto(4, ejercicio)     // D5-D8
                .Texto(9, RegistroAeatBuilder.LimpiarNif(nifDeclarante)) // D9-D17
                .Texto(9, codHacienda == "ES" ? RegistroAeatBuilder.LimpiarNif(factura.Nif) : "") // D18-D26
                .Blancos(9)              // D27-D35
                .Texto(40, factura.NombreFiscal) // D36-D75
                .Texto(2, codHacienda)   // D76-D77
                .Texto(1, factura.TipoNif) // D78
                ;

            // D79-D98: país y NIF del país de residencia, solo para terceros de fuera de España.
            if (codHacienda != "ES")
            {
                // For foreign parties the Spanish NIF field stays blank and the cleaned NIF goes
                // here, in the 15-character slot, alongside the country.
                registro.Texto(2, codHacienda)            // D79-D80
                    .Texto(15, RegistroAeatBuilder.LimpiarNif(factura.Nif)) // D81-D95
                    .Blancos(3);                           // D96-D98
            }
            else
            {
                registro.Blancos(20); // D79-D98
            }

            // Tipo de operación. Venta: E, o F fuera del IVA. Compra: R, o S fuera del IVA.
            string tipoOperacion = esVenta ? (fueraDelIva ? "F" : "E") : (fueraDelIva ? "S" : "R");
            registro.Texto(1, tipoOperacion)     // D99
                    .Texto(1, clave)             // D100
                    .Texto(8, factura.Fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture)) // D101-D108
                    .Texto(8, "00000000");       // D109-D116

            // The VAT rate is written with its sign, like the amounts, so each band line carries
            // rate, base, quota and total for that band alone.
            registro.Numero(5, tramo.PorcIva, conSigno: true); // D117-D121

            // The total is per band, not per invoice: base 100 and quota 21 give 121 in this
            // record, and the header total is the sum of these.
            decimal totalFactura = tramo.Base + tramo.CuotaIva;
            // D122-D135 base, D136-D149 cuota, D150-D163 total, D164-D177 a cero
            registro.Numero(14, tramo.Base, conSigno: true).Numero(14, tramo.CuotaIva, conSigno: true)
                .Numero(14, totalFactura, conSigno: true).Numero(14, 0, conSigno: true);

            registro.Texto(40, factura.NumFactura) // D178-D217
                    .Texto(18, numeroRegistro.ToString(CultureInfo.InvariantCulture)); // D218-D235

            if (esVenta)
            {
                // Sales and purchases share positions only up to D235; after that the two layouts
                // differ, which is why each branch pads to a different set of blanks.
                registro.NumeroEntero(8, 1) // D236-D243
                    .NumeroEntero(2, tramos.Count) // D244-D245 nº registros de detalle por factura
                    .Blancos(120) // D246-D365
                    .Numero(5, tramo.PorcRe) // D366-D370
                    .Numero(14, tramo.CuotaRe, conSigno: true) // D371-D384
                    .Blancos(116); // D385-D500
            }
            else
            {
                registro.NumeroEntero(18, 1) // D236-D253
                    .NumeroEntero(2, tramos.Count) // D254-D255 nº registros de detalle por factura
                    .Blancos(81) // D256-D336
                    .Texto(13, "0") // D337-D349
                    .Blancos(151); // D350-D500
            }

            var lineaRegistro = registro.ValidarLongitud(AnchoRegistro).ToString();

            resultado.LineasRegistro.Add(lineaRegistro);
            // Totals grow only for records actually written, so the header matches the sum of the
            // detail lines.
            resultado.TotalBaseImponible += tramo.Base;
            resultado.TotalCuotaIva += tramo.CuotaIva;
            resultado.TotalFacturas += totalFactura;
            numeroRegistro++;
        }
    }

    /// <summary>
    /// Normaliza el código de país a 2 letras en mayúsculas; vacío o España se declaran como "ES".
    /// Un valor que no tiene 2 letras se usa tal cual y genera una incidencia.
    /// </summary>
    private static string ResolverCodHacienda(FacturaFiscal factura, List<Incidencia> incidencias)
    {
        // Empty, "ES" and "España" all map to "ES" before any trimming; a value like " es " with
        // spaces is not caught here and becomes "ES" only through the trim and uppercase below.
        if (string.IsNullOrWhiteSpace(factura.CodPais)
            || factura.CodPais.Equals("ES", StringComparison.OrdinalIgnoreCase)
            || factura.CodPais.Equals("España", StringComparison.OrdinalIgnoreCase))
        {
            return "ES";
        }

        string codIso = factura.CodPais.Trim().ToUpperInvariant();
        if (codIso.Length != 2)
        {
            // Se acepta tal cual pero se avisa para que se pueda revisar antes de presentar.
            incidencias.Add(new Incidencia(
                $"Factura {factura.NumFactura} ({factura.CodTercero}): el país '{factura.CodPais}' no tiene un " +
                "código de 2 letras reconocible como código de Hacienda AEAT. Se usa tal cual, revíselo antes de presentar."));
        }
        // A code of the wrong length still goes into 2-character fields; the builder decides how
        // it is fitted there.
        return codIso;
    }

    /// <summary>
    /// Código de tipo de presentación del registro de declarante: " S" para la sustitutiva,
    /// en blanco en los demás casos.
    /// </summary>
    private static string CodigoPresentacion(string tipoPresentacion) => tipoPresentacion switch
    {
        "Substitutiva" => " S",
        _ => "  ",
    };
}
