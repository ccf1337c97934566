using SolvaDor.Modules.Impresos.ModelosHacienda.Models;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

/// <summary>
/// Resumen anual del IVA (Modelo 390).
///
/// No se genera registro AEAT, sino los totales que pide el formulario. Cada casilla se
/// calcula para los cuatro trimestres (<see cref="Modelo303CalculoService"/>) y para el año
/// entero, y se avisa de las casillas en que la suma de los trimestres no da el importe anual.
/// </summary>
public static class Modelo390CalculoService
{
    /// <summary>
    /// The index of each code matches its position in porTrimestre and in resultado.Trimestres.
    /// </summary>
    public static readonly string[] Trimestres = { "1T", "2T", "3T", "4T" };

    /// <summary>Lista vacía, para no crear una por llamada.</summary>
    public static IReadOnlyList<BienDeInversion> SinBienes { get; } = Array.Empty<BienDeInversion>();

    /// <summary>Facturas de venta y de compra de un período.</summary>
    public readonly record struct FacturasDePeriodo(IReadOnlyList<FacturaFiscal> Venta, IReadOnlyList<FacturaFiscal> Compra);

    /// <param name="porTrimestre">Exactamente el 1T, el 2T, el 3T y el 4T, en ese orden
    /// (<see cref="FacturasDePeriodo"/>).</param>
    /// <param name="delAnyo">Las facturas del año entero: con ellas se calcula el importe anual
    /// y se comprueba que los trimestres suman el año.</param>
    /// <param name="bienesDeInversion">Bienes de inversión que se pasan al cálculo de cada
    /// período y del año.</param>
    public static ResultadoCalculoModelo390 Calcular(
        string ejercicio,
        IReadOnlyList<FacturasDePeriodo> porTrimestre,
        FacturasDePeriodo delAnyo,
        IReadOnlyList<BienDeInversion>? bienesDeInversion = null)
    {
        // This also rejects null. Exactly four periods are required because the loops below index
        // 0 to 3 without any further check.
        if (porTrimestre is not { Count: 4 })
            throw new ArgumentException("El Modelo 390 necesita exactamente los cuatro trimestres.", nameof(porTrimestre));

        var resultado = new ResultadoCalculoModelo390 { Ejercicio = ejercicio };

        resultado.Trimestres = porTrimestre
            .Select((p, i) => Modelo303CalculoService.Calcular(p.Venta, p.Compra, bienesDeInversion, ejercicio, Trimestres[i]))
            .ToArray();

        // The whole year is calculated on its own from delAnyo, under code "0A", rather than by
        // adding up the quarters. That is what lets the two results be compared.
        resultado.Anual = Modelo303CalculoService.Calcular(delAnyo.Venta, delAnyo.Compra, bienesDeInversion, ejercicio, "0A");

        // Lines follow the annual boxes. A box that appears only in some quarter's result gets no
        // line here.
        foreach (var casilla in resultado.Anual.TodasLasCasillas)
        {
            var linea = new LineaAnual390
            {
                Numero303 = casilla.Numero,
                Concepto = casilla.Concepto,
                EsTipo = casilla.EsTipo,
                EsTotal = casilla.EsTotal,
                Anual = casilla.Importe
            };

            for (int i = 0; i < 4; i++)
                linea.Trimestres[i] = resultado.Trimestres[i].Importe(casilla.Numero);

            resultado.Lineas.Add(linea);
        }

        // Incidencias de los cuatro períodos, marcadas con su trimestre; y la más grave de
        // todas: si la suma de los trimestres no da el importe del año entero es que alguna
        // factura queda fuera de los cuatro períodos o entra dos veces, y el resumen sería erróneo.
        for (int i = 0; i < 4; i++)
        {
            foreach (var incidencia in resultado.Trimestres[i].Incidencias)
                resultado.Incidencias.Add(new Incidencia($"{Trimestres[i]}: {incidencia.Mensaje}"));
        }

        foreach (var linea in resultado.LineasQueNoCuadran)
        {
            resultado.Incidencias.Add(new Incidencia(
                $"Casilla {linea.Numero303} ({linea.Concepto}): los cuatro trimestres suman {linea.SumaTrimestres:0.00} € y el año entero da {linea.Anual:0.00} €. " +
                "Hay facturas con fecha fuera de los cuatro trimestres del ejercicio: revísalas."));
        }

        return resultado;
    }

    /// <summary>Línea-resumen de lo calculado, para mostrar en la pantalla de generación.</summary>
    public static string Resumen(ResultadoCalculoModelo390 r)
    {
        return $"Cuota devengada {r.CuotaDevengadaAnual:0.00} €, a deducir {r.TotalADeducirAnual:0.00} €, " +
               $"resultado {r.ResultadoAnual:0.00} €. " +
               (r.Cuadra ? "Los cuatro trimestres suman el año." : "⚠ Los trimestres NO suman el año.");
    }
}
