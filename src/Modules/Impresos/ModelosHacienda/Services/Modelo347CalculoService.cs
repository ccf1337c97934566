/*
 * Builds the fixed-width lines of the Modelo 347 file from sales and purchase invoices. Each list
 * is grouped by third party, skipping Comunitario and ExtraComunitario invoices, and totals are
 * summed per year and per quarter, with "I" invoices also summed apart and cash amounts taken from
 * a lookup. Only groups whose absolute annual amount exceeds UmbralDeclaracion become type 2
 * records: customers first with key "B", then suppliers with "A". Problems are collected as
 * Incidencia entries instead of being thrown. The declarant type 1 record is built last, because
 * it carries the count and the total, and is then placed first.
 */
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;
using SolvaDor.Shared.Fiscal;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

/// <summary>
/// Calcula los registros del Modelo 347 a partir de las facturas del propio ERP:
/// suma por tercero (cliente o proveedor) las facturas del ejercicio seleccionado.
/// </summary>
public static class Modelo347CalculoService
{
    /// <summary>Importe anual a partir del cual se declara un tercero (3.005,06 €).</summary>
    public const decimal UmbralDeclaracion = 3005.06m;
    /// <summary>
    /// Cash is declared only when it is strictly above this amount; a third party with exactly 6000
    /// in cash gets 0.
    /// </summary>
    public const decimal UmbralMetalico = 6000m;

    /// <summary>
    /// Width of every record line, both the declarant line and each detail line.
    /// </summary>
    private const int AnchoRegistro = 500;

    /// <summary>
    /// Genera el fichero completo: registro de declarante (tipo 1) más un registro de detalle
    /// (tipo 2) por cada cliente y proveedor que supera el umbral.
    /// </summary>
    public static ResultadoCalculoModelo347 Calcular(
        IReadOnlyList<FacturaFiscal> facturasVenta,
        IReadOnlyList<FacturaFiscal> facturasCompra,
        IReadOnlyDictionary<string, decimal> efectivoPorCliente,
        IReadOnlyDictionary<string, decimal> efectivoPorProveedor,
        string ejercicio,
        string nifDeclarante,
        string nombreDeclarante,
        string personaContacto,
        string telefonoContacto,
        string nifRepresentante,
        string tipoPresentacion,
        string numeroDeclaracion,
        string numeroComplementaSustituye)
    {
        var resultado = new ResultadoCalculoModelo347 { NumeroDeclaracion = numeroDeclaracion };

        // Grouping is done once per side and the same lists feed both the summary lists and the
        // detail records, so the two always match.
        var lineasClientes = AgruparPorTercero(facturasVenta, efectivoPorCliente);
        var lineasProveedores = AgruparPorTercero(facturasCompra, efectivoPorProveedor);

        resultado.Clientes.AddRange(lineasClientes);
        resultado.Proveedores.AddRange(lineasProveedores);

        // One counter is shared by both loops and goes up once per detail record, so its final
        // value minus one is the detail count.
        int numeroRegistro = 1;
        foreach (var linea in lineasClientes)
            GenerarLineaDetalle(linea, facturasVenta, claveOperacion: "B", ejercicio, nifDeclarante, resultado, ref numeroRegistro);
        foreach (var linea in lineasProveedores)
            GenerarLineaDetalle(linea, facturasCompra, claveOperacion: "A", ejercicio, nifDeclarante, resultado, ref numeroRegistro);

        resultado.NumRegistros = numeroRegistro - 1;
        // Signs are kept: a customer at 5000 and a supplier at -4000 give a total of 1000.
        resultado.ImporteTotalAnual = lineasClientes.Sum(c => c.ImporteAnual) + lineasProveedores.Sum(c => c.ImporteAnual);

        // The record count comes from the two list sizes; this equals NumRegistros because each
        // summary line produces exactly one detail record.
        string registroDeclarante = new RegistroAeatBuilder()
            .Texto(4, "1347")
            .Texto(4, ejercicio)
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifDeclarante))
            .Texto(40, nombreDeclarante)
            .Texto(1, "T")
            .Texto(9, telefonoContacto)
            .Texto(40, personaContacto)
            .Texto(13, numeroDeclaracion)
            .Texto(2, tipoPresentacion == "Substitutiva" ? " S" : "  ")
            .Texto(13, tipoPresentacion == "Substitutiva" ? numeroComplementaSustituye.PadLeft(13, '0') : "0000000000000")
            .NumeroEntero(9, lineasClientes.Count + lineasProveedores.Count)
            .Numero(16, resultado.ImporteTotalAnual, conSigno: true)
            .Blancos(9)
            .Blancos(1)
            .Blancos(15)
            .Blancos(205)
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifRepresentante))
            .Blancos(88)
            .Blancos(13)
            .ValidarLongitud(AnchoRegistro)
            .ToString();
        // Inserting at index 0 puts the declarant record before the details that were added
        // earlier.
        resultado.LineasRegistro.Insert(0, registroDeclarante);

        return resultado;
    }

    /// <summary>
    /// A null TipoOperacion347 is read as empty, and surrounding spaces and letter case are
    /// ignored, so " i " counts as real estate.
    /// </summary>
    private static bool EsInmueble(FacturaFiscal f) =>
        string.Equals((f.TipoOperacion347 ?? string.Empty).Trim(), "I", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Grouping ignores letter case, so "C001" and "c001" form one third party, and the key keeps
    /// the spelling of the first invoice. Name and NIF are also taken from the first invoice of the
    /// group.
    /// </summary>
    private static List<LineaResumen347> AgruparPorTercero(
        IReadOnlyList<FacturaFiscal> facturas,
        IReadOnlyDictionary<string, decimal> efectivoPorTercero)
    {
        // The annual amount and the quarters both sum Total, so the four quarters add up to the
        // year.
        return facturas
            .Where(f => !f.Comunitario && !f.ExtraComunitario) // operaciones con el extranjero: fuera de este modelo
            .GroupBy(f => f.CodTercero, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                decimal importeAnual = g.Sum(f => f.Total);
                decimal importeInmueblesAnual = g.Where(EsInmueble).Sum(f => f.Total);
                var linea = new LineaResumen347
                {
                    CodTercero = g.Key,
                    NombreFiscal = g.First().NombreFiscal,
                    Nif = g.First().Nif,
                    ImporteAnual = importeAnual,
                    ImporteInmueblesAnual = importeInmueblesAnual,
                };
                foreach (var factura in g)
                {
                    // Maps the month to a quarter index from 0 to 3: May gives (5-1)/3 = 1,
                    // December gives 11/3 = 3.
                    int indiceTrimestre = (factura.Fecha.Month - 1) / 3;
                    linea.Trimestres[indiceTrimestre] += factura.Total;
                    if (EsInmueble(factura))
                        linea.TrimestresInmuebles[indiceTrimestre] += factura.Total;
                }

                // El efectivo solo se declara si supera 6.000 €.
                decimal importeMetalico = efectivoPorTercero.TryGetValue(g.Key, out var metalico)
                    ? metalico
                    : 0m;
                // A third party missing from the cash lookup gets 0.
                linea.ImporteMetalico = importeMetalico > UmbralMetalico ? importeMetalico : 0m;

                return linea;
            })
            // Solo se declaran los terceros con importe anual superior a 3.005,06 €.
            .Where(l => Math.Abs(l.ImporteAnual) > UmbralDeclaracion)
            .OrderBy(l => l.CodTercero, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void GenerarLineaDetalle(
        LineaResumen347 linea,
        IReadOnlyList<FacturaFiscal> facturasDelTercero,
        string claveOperacion,
        string ejercicio,
        string nifDeclarante,
        ResultadoCalculoModelo347 resultado,
        ref int numeroRegistro)
    {
        // A match always exists, because each summary line was grouped from this same list with
        // the same case-insensitive comparison. Country and province come from the first matching
        // invoice in input order.
        var primera = facturasDelTercero.First(f => f.CodTercero.Equals(linea.CodTercero, StringComparison.OrdinalIgnoreCase));
        string codigoPais = string.IsNullOrWhiteSpace(primera.CodPais) || primera.CodPais.Equals("ES", StringComparison.OrdinalIgnoreCase)
            ? "ES" : primera.CodPais.Trim().ToUpperInvariant();
        string codigoProvinciaHacienda = primera.CodProvincia;

        // The record is still written; the incident only records that the province was replaced
        // with "08".
        if (string.IsNullOrWhiteSpace(codigoProvinciaHacienda) || codigoProvinciaHacienda.Length != 2)
        {
            resultado.Incidencias.Add(new Incidencia(
                $"{linea.CodTercero} - {linea.NombreFiscal}: sin código de provincia válido, se usa 08 (Barcelona) por defecto."));
            codigoProvinciaHacienda = "08";
        }
        // Only Spanish third parties are checked here, because foreign ones leave the NIF field
        // blank. The record is still generated when the check fails.
        if (codigoPais == "ES" && RegistroAeatBuilder.LimpiarNif(linea.Nif).Length != 9)
        {
            resultado.Incidencias.Add(new Incidencia(
                $"{linea.CodTercero} - {linea.NombreFiscal}: el NIF '{linea.Nif}' no tiene 9 caracteres tras limpiarlo."));
        }
        // Only warns; the record is still written with a blank name.
        if (string.IsNullOrWhiteSpace(linea.NombreFiscal))
        {
            resultado.Incidencias.Add(new Incidencia($"{linea.CodTercero}: no tiene nombre fiscal informado."));
        }

        // Registro de detalle (tipo 2): los terceros de España llevan NIF y provincia;
        // los de fuera llevan provincia 99 y su código de país.
        var registro = new RegistroAeatBuilder()
            .Texto(4, "2347") // 1-4
            .Texto(4, ejercicio) // 5-8
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifDeclarante)) // 9-17
            .Texto(9, codigoPais == "ES" ? RegistroAeatBuilder.LimpiarNif(linea.Nif) : "") // 18-26
            .Blancos(9) // 27-35
            .Texto(40, linea.NombreFiscal) // 36-75
            .Texto(1, "D") // 76
            .Texto(2, codigoPais == "ES" ? codigoProvinciaHacienda : "99") // 77-78
            .Texto(2, codigoPais == "ES" ? "  " : codigoPais) // 79-80
            .Blancos(1) // 81
            .Texto(1, claveOperacion) // 82 - "A": compras, "B": ventas.
            .Numero(16, linea.ImporteAnual, conSigno: true) // 83-98
            .Blancos(1) // 99
            .Blancos(1) // 100
            .Numero(15, linea.ImporteMetalico) // 101-115 - operaciones en efectivo (superior a 6.000 €)
            .Numero(16, linea.ImporteInmueblesAnual, conSigno: true) // 116-131 - importe de inmuebles
            .Texto(4, linea.ImporteMetalico > 0m ? ejercicio : "0000"); // 132-135

        // 136-263: importe de cada trimestre y su parte correspondiente a inmuebles.
        for (int t = 0; t < 4; t++)
        {
            // Four passes of two 16-character amounts fill 128 characters, ending at position 263.
            // Quarters come from invoice months, so their sum equals ImporteAnual.
            registro.Numero(16, linea.Trimestres[t], conSigno: true) // 136-151 / 168-183 / 200-215 / 232-247
                .Numero(16, linea.TrimestresInmuebles[t], conSigno: true); // 152-167 / 184-199 / 216-231 / 248-263
        }
        // These blanks total 237 characters, bringing the record from 263 to exactly 500.
        registro.Blancos(17) // 264-280
            .Blancos(3) // 281-283
            .Blancos(1) // 284
            .Blancos(15) // 285-299
            .Blancos(201); // 300-500

        var lineaRegistro = registro.ValidarLongitud(AnchoRegistro).ToString();
        resultado.LineasRegistro.Add(lineaRegistro);
        // This is the only place the shared counter moves, which keeps NumRegistros equal to the
        // number of detail lines.
        numeroRegistro++;
    }
}
