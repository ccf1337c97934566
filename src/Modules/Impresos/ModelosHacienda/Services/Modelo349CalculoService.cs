using SolvaDor.Shared.Fiscal;
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

/// <summary>
/// Cálculo del Modelo 349 (declaración recapitulativa de operaciones intracomunitarias).
/// Agrupa las facturas CEE por tercero (NIF-IVA) y por tipo de operación: E (entregas/ventas)
/// y A (adquisiciones/compras).
/// </summary>
public static class Modelo349CalculoService
{
    /// <summary>
    /// Every type 1 and type 2 record must be exactly this many characters; ValidarLongitud checks
    /// each one against it before it is added to the output.
    /// </summary>
    private const int AnchoRegistro = 500;

    public static ResultadoCalculoModelo349 Calcular(
        IReadOnlyList<FacturaFiscal> facturasVenta,
        IReadOnlyList<FacturaFiscal> facturasCompra,
        string ejercicio,
        string periodoAeat,
        string nifDeclarante,
        string nombreDeclarante,
        string personaContacto,
        string telefonoContacto,
        string nifRepresentante,
        string numeroDeclaracion)
    {
        var resultado = new ResultadoCalculoModelo349 { NumeroDeclaracion = numeroDeclaracion };

        // Operaciones intracomunitarias de VENTAS (entregas de bienes a destinatarios UE)
        var entregas = AgruparIntracomunitario(facturasVenta, esCliente: true, claveOperacion: "E", incidencias: resultado.Incidencias);
        // Operaciones intracomunitarias de COMPRAS (adquisiciones de bienes a proveedores UE)
        var adquisiciones = AgruparIntracomunitario(facturasCompra, esCliente: false, claveOperacion: "A", incidencias: resultado.Incidencias);

        resultado.Operaciones.AddRange(entregas);
        resultado.Operaciones.AddRange(adquisiciones);

        // This counts grouped lines, not distinct partners: a partner that is both customer and
        // supplier is counted twice, once under E and once under A.
        resultado.NumDeclarantes = entregas.Count + adquisiciones.Count;
        // The total uses the absolute amounts, as each type 2 line writes the absolute value, so
        // the type 1 total equals the sum of the lines.
        resultado.ImporteTotal = entregas.Sum(v => Math.Abs(v.Importe)) + adquisiciones.Sum(c => Math.Abs(c.Importe));

        // Líneas del registro de tipo 2 (clientes + proveedores)
        foreach (var linea in resultado.Operaciones)
        {
            // Importes en positivo: una nota de abono reduce la línea, pero el Modelo 349 no
            // admite importes negativos. Si el acumulado queda negativo, se declara en positivo
            // y se añade una incidencia para revisarlo.
            var registro = new RegistroAeatBuilder()
                .Texto(4, "2349")
                .Texto(4, ejercicio)
                .Texto(9, RegistroAeatBuilder.LimpiarNif(nifDeclarante))
                .Blancos(58)
                .Texto(17, RegistroAeatBuilder.LimpiarNif(linea.Nif))
                .Texto(40, linea.NombreFiscal)
                .Texto(1, linea.ClaveOperacion)
                .Numero(13, Math.Abs(linea.Importe))
                .Blancos(354);

            registro.ValidarLongitud(AnchoRegistro);
            resultado.LineasRegistro.Add(registro.ToString());

            // The check uses the signed amount, so a line that was written with Math.Abs still
            // raises the incident.
            if (linea.Importe < 0)
                resultado.Incidencias.Add(new Incidencia(
                    $"{linea.CodTercero} - {linea.NombreFiscal}: el importe acumulado es negativo ({linea.Importe:0.00}). " +
                    "El Modelo 349 no admite importes negativos — se ha declarado en positivo, revíselo antes de presentar."));
        }

        // Registro de tipo 1 (totales del soporte)
        var totales = new RegistroAeatBuilder()
            .Texto(4, "1349")
            .Texto(4, ejercicio)
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifDeclarante))
            .Texto(40, nombreDeclarante)
            .Texto(1, "T")
            .Texto(9, telefonoContacto)
            .Texto(40, personaContacto)
            .Texto(13, numeroDeclaracion)
            .Blancos(2)
            .Texto(13, "0000000000000")
            .Texto(2, periodoAeat)
            .NumeroEntero(9, resultado.NumDeclarantes)
            .Numero(15, resultado.ImporteTotal)
            .Blancos(9)
            .Blancos(15)
            .Blancos(205)
            .Texto(9, RegistroAeatBuilder.LimpiarNif(nifRepresentante))
            .Blancos(88)
            .Blancos(13)
            .ValidarLongitud(AnchoRegistro);

        // The totals record has to come first, so it is inserted at position 0 after all the type
        // 2 lines have been built.
        resultado.LineasRegistro.Insert(0, totales.ToString());

        return resultado;
    }

    /// <summary>
    /// Invoices are grouped by partner code, ignoring case. Name and NIF are taken from the first
    /// invoice in each group, so later invoices with a different NIF are merged in without any
    /// warning.
    /// </summary>
    private static List<LineaResumen349> AgruparIntracomunitario(
        IReadOnlyList<FacturaFiscal> facturas, bool esCliente, string claveOperacion, List<Incidencia> incidencias)
    {
        return facturas
            .Where(f => f.Comunitario)
            .GroupBy(f => f.CodTercero, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Only the first invoice's NIF is checked. At most one incident is raised per
                // group, and the line is still declared.
                if (string.IsNullOrWhiteSpace(g.First().Nif))
                    incidencias.Add(new Incidencia($"{g.Key} - {g.First().NombreFiscal}: operación intracomunitaria sin NIF-IVA informado."));

                return new LineaResumen349
                {
                    CodTercero = g.Key,
                    NombreFiscal = g.First().NombreFiscal,
                    Nif = g.First().Nif,
                    EsCliente = esCliente,
                    ClaveOperacion = claveOperacion,
                    Importe = g.Sum(f => f.Total)
                };
            })
            .OrderBy(l => l.CodTercero, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
