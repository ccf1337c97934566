/*
 * Checks the 303, 111, 347, 390 and 349 tax-model figures without a database. In-memory invoice
 * lists go straight to each static calculation service. Each invoice comes from Factura, so the
 * expected amounts can be worked out by hand from the base, VAT rate and withholding.
 */
using SolvaDor.Modules.Impresos.ModelosHacienda.Models;
using SolvaDor.Modules.Impresos.ModelosHacienda.Services;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>HAC-01, HAC-02, HAC-03 y HAC-04: las cifras de los modelos a partir de facturas emitidas y recibidas.</summary>
public class ModelosHaciendaPruebas
{
    /// <summary>
    /// Quota is base × rate / 100, rounded to two decimals, and total is base plus quota minus
    /// IRPF: 5000 at 21% with 750 withheld gives a quota of 1050 and a total of 5300. The number is
    /// the party code plus "-1", so two invoices for one party share it. The default date is in the
    /// first quarter.
    /// </summary>
    private static FacturaFiscal Factura(string tercero, string nif, decimal baseImponible, decimal porcIva, decimal irpf = 0m, string fecha = "2026-02-10")
        => new()
        {
            Fecha = DateTime.Parse(fecha), CodTercero = tercero, NombreFiscal = "Tercero " + tercero, Nif = nif,
            NumFactura = tercero + "-1", CodPais = "ES", CodProvincia = "46", CodigoPostal = "46001",
            BaseImponible1 = baseImponible, PorcIva1 = porcIva, CuotaIva1 = Math.Round(baseImponible * porcIva / 100m, 2),
            TotalIrpf = irpf, Total = baseImponible + Math.Round(baseImponible * porcIva / 100m, 2) - irpf
        };

    [Fact]
    public void Modelo303_devengado_menos_deducible()
    {
        // Output quotas are 210 (1000 at 21%) and 20 (200 at 10%), input quota is 105, so the
        // result is 230 − 105 = 125.
        var ventas = new[] { Factura("C1", "B11111111", 1000m, 21m), Factura("C2", "B22222222", 200m, 10m) };
        var compras = new[] { Factura("P1", "B33333333", 500m, 21m) };

        ResultadoCalculoModelo303 r = Modelo303CalculoService.Calcular(ventas, compras, null, "2026", "1T");

        Assert.Equal(230m, r.CuotaDevengada);       // 210 + 20
        Assert.Equal(105m, r.TotalADeducir);
        Assert.Equal(125m, r.Resultado);
        // The amount looked up by the box code "27" must be the same figure as CuotaDevengada.
        Assert.Equal(r.CuotaDevengada, r.Importe("27"));
    }

    [Fact]
    public void Modelo111_suma_las_retenciones_y_avisa_del_nif_que_falta()
    {
        // Only P1 has IRPF withheld, and it has an empty NIF. P2 withholds nothing, so it must not
        // appear as a payee, while P1 is listed and also flagged.
        var compras = new[] { Factura("P1", "", 1000m, 21m, irpf: 150m), Factura("P2", "B44444444", 300m, 21m) };

        ResultadoCalculoModelo111 r = Modelo111CalculoService.Calcular(compras);

        Assert.Single(r.Perceptores);
        Assert.Equal(150m, r.Perceptores[0].TotalRetenido);
        Assert.Contains(r.Incidencias, i => i.Mensaje.Contains("sin NIF"));
    }

    [Fact]
    public void Modelo347_solo_los_terceros_por_encima_del_umbral_y_el_fichero_a_500_posiciones()
    {
        // C1 totals 4840 and C2 1210. Only C1 clears the threshold, and the annual total equals
        // C1's 4840, so it counts only the listed parties.
        var ventas = new[] { Factura("C1", "B11111111", 4000m, 21m), Factura("C2", "B22222222", 1000m, 21m) };
        var sinEfectivo = new Dictionary<string, decimal>();

        ResultadoCalculoModelo347 r = Modelo347CalculoService.Calcular(ventas, Array.Empty<FacturaFiscal>(), sinEfectivo, sinEfectivo,
            "2026", "B99999999", "Empresa de prueba", "Ana", "600000000", "", "Principal", "3472026000001", "");

        Assert.Equal("C1", Assert.Single(r.Clientes).CodTercero);
        Assert.Equal(4840m, r.ImporteTotalAnual);
        Assert.All(r.LineasRegistro, l => Assert.Equal(500, l.Length));
    }

    /// <summary>HAC-04: en el 347 los importes de los trimestres suman el anual también cuando la factura lleva retención de IRPF.</summary>
    [Fact]
    public void Modelo347_los_trimestres_suman_el_importe_anual_con_retencion()
    {
        // February gives 5000 + 1050 − 750 = 5300 in Q1, and May gives 1000 + 210 − 150 = 1060 in
        // Q2. Quarters and year both use the after-withholding total.
        var compras = new[] { Factura("P1", "B33333333", 5000m, 21m, irpf: 750m), Factura("P1", "B33333333", 1000m, 21m, irpf: 150m, fecha: "2026-05-10") };
        var sinEfectivo = new Dictionary<string, decimal>();

        ResultadoCalculoModelo347 r = Modelo347CalculoService.Calcular(Array.Empty<FacturaFiscal>(), compras, sinEfectivo, sinEfectivo,
            "2026", "B99999999", "Empresa de prueba", "Ana", "600000000", "", "Principal", "3472026000001", "");

        var proveedor = Assert.Single(r.Proveedores);
        Assert.Equal(6360m, proveedor.ImporteAnual);                 // 5300 + 1060
        Assert.Equal(new[] { 5300m, 1060m, 0m, 0m }, proveedor.Trimestres);
    }

    [Fact]
    public void Modelo390_los_trimestres_suman_el_anyo_y_una_factura_fuera_de_ellos_se_avisa()
    {
        var vacio = new Modelo390CalculoService.FacturasDePeriodo(Array.Empty<FacturaFiscal>(), Array.Empty<FacturaFiscal>());
        var primero = new Modelo390CalculoService.FacturasDePeriodo(new[] { Factura("C1", "B11111111", 1000m, 21m) }, Array.Empty<FacturaFiscal>());
        var tercero = new Modelo390CalculoService.FacturasDePeriodo(new[] { Factura("C2", "B22222222", 200m, 10m, fecha: "2026-08-10") }, Array.Empty<FacturaFiscal>());
        var anyo = new Modelo390CalculoService.FacturasDePeriodo(primero.Venta.Concat(tercero.Venta).ToList(), Array.Empty<FacturaFiscal>());

        // The four quarters go in order, and the whole year is passed separately. Quotas of 210 in
        // Q1 and 20 in Q3 add up to the year's 230.
        var r = Modelo390CalculoService.Calcular("2026", new[] { primero, vacio, tercero, vacio }, anyo);
        Assert.True(r.Cuadra);
        Assert.Equal(230m, r.CuotaDevengadaAnual);

        // El tercer trimestre se queda sin su factura: el año ya no cuadra con los trimestres.
        var mal = Modelo390CalculoService.Calcular("2026", new[] { primero, vacio, vacio, vacio }, anyo);
        // Without Q3 the quarters add up to 210 against the year's 230.
        Assert.False(mal.Cuadra);
        Assert.Contains(mal.Incidencias, i => i.Mensaje.Contains("fuera de los cuatro trimestres"));
    }

    /// <summary>HAC-05: el total del registro de tipo 1 del 349 es la suma de sus líneas, también con un operador cuyos abonos superan sus facturas.</summary>
    [Fact]
    public void Modelo349_el_total_es_la_suma_de_las_lineas_con_un_operador_en_negativo()
    {
        // With a zero rate each total equals its base, so C2 is a net −300. Factura leaves
        // Comunitario unset, hence the loop.
        var ventas = new[] { Factura("C1", "FR11111111111", 1000m, 0m), Factura("C2", "DE222222222", -300m, 0m) };
        foreach (var f in ventas) f.Comunitario = true;

        var r = Modelo349CalculoService.Calcular(ventas, Array.Empty<FacturaFiscal>(), "2026", "01",
            "B99999999", "Empresa de prueba", "Ana", "600000000", "", "3492026000001");

        // The negative operator still counts as a declarant, and its 300 enters the total as a
        // positive amount.
        Assert.Equal(2, r.NumDeclarantes);
        Assert.Equal(1300m, r.ImporteTotal);                         // 1000 + 300, como se escriben las líneas
    }
}
