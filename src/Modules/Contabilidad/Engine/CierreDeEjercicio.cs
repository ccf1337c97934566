using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Contabilidad.Engine;

/// <summary>
/// Saldo acumulado de una subcuenta (Debe - Haber) antes del cierre.
/// <see cref="EsExplotacion"/> es true para las subcuentas del grupo 6xx y 7xx, que el cierre debe llevar a
/// pérdidas y ganancias y no al balance.
/// </summary>
public readonly record struct SaldoDeCuenta(string CodCuenta, decimal Saldo, bool EsExplotacion);

/// <summary>
/// Línea de un asiento de regularización, cierre o apertura.
/// </summary>
public readonly record struct LineaDeCierre(string CodCuenta, decimal Debe, decimal Haber, string Descripcion);

/// <summary>
/// Deja los saldos a cero al final del ejercicio. Los asientos que produce son tres: regularización, cierre del
/// ejercicio en curso y apertura del ejercicio siguiente.
/// </summary>
public static class CierreDeEjercicio
{
    /// <summary>
    /// Ordinal ordering gives the same line order on any culture, and a null input is treated as
    /// empty, so every asiento built from it comes out empty rather than throwing.
    /// </summary>
    private static IEnumerable<SaldoDeCuenta> Ordenadas(IEnumerable<SaldoDeCuenta> saldos)
        => (saldos ?? Enumerable.Empty<SaldoDeCuenta>()).OrderBy(s => s.CodCuenta, StringComparer.Ordinal);

    /// <summary>
    /// Asiento de regularización: deja a cero las subcuentas de explotación (grupos 6 y 7) y deposita su resultado
    /// neto —beneficio o pérdida— en <paramref name="cuentaResultado"/>. Si el neto termina valiendo cero, la línea
    /// de resultado no existe y el asiento queda sin ella. Las cuentas de balance no se tocan.
    /// </summary>
    public static List<LineaDeCierre> Regularizacion(IEnumerable<SaldoDeCuenta> saldos, string cuentaResultado, string descripcion = "Regularización")
    {
        var lineas = new List<LineaDeCierre>();
        var net = 0m;

        // Zero balances are skipped so the asiento never carries lines with 0/0.
        foreach (var s in Ordenadas(saldos).Where(x => x.EsExplotacion && x.Saldo != 0))
        {
            // El saldo Debe - Haber vive en la cuenta; si es deudor va por el Haber, si es acreedor por el Debe.
            lineas.Add(s.Saldo > 0
                ? new LineaDeCierre(s.CodCuenta, 0, s.Saldo, descripcion)
                : new LineaDeCierre(s.CodCuenta, -s.Saldo, 0, descripcion));
            // The net adds the signed saldos, so it mirrors ResultadoDelEjercicio for the accounts
            // that produced lines.
            net += s.Saldo;
        }

        // When the net is zero the explotación lines already balance on their own, so leaving out
        // the result line keeps the asiento square. For example, 600 at 100 and 700 at -100 give
        // 700 Debe 100 and 600 Haber 100.
        if (lineas.Count == 0 || net == 0) return lineas;

        // A positive net is a loss, so the result account takes it on the Debe side. For example,
        // 600 has a saldo of 500 and 700 has -300, so the net is 200. The lines are 600 Haber 500,
        // 700 Debe 300 and result Debe 200, which totals 500/500.
        lineas.Add(net > 0
            ? new LineaDeCierre(cuentaResultado, net, 0, descripcion)
            : new LineaDeCierre(cuentaResultado, 0, -net, descripcion));
        return lineas;
    }

    /// <summary>
    /// Asiento de cierre: lleva a saldo cero todas las subcuentas de balance que acaban con un saldo
    /// distinto de cero.
    /// </summary>
    public static List<LineaDeCierre> Cierre(IEnumerable<SaldoDeCuenta> saldosRegularizados, string descripcion = "Cierre del ejercicio")
        => Ordenadas(saldosRegularizados)
            .Where(s => !s.EsExplotacion && s.Saldo != 0)
            .Select(s => s.Saldo > 0
                ? new LineaDeCierre(s.CodCuenta, 0, s.Saldo, descripcion)
                : new LineaDeCierre(s.CodCuenta, -s.Saldo, 0, descripcion))
            .ToList();

    /// <summary>
    /// Asiento de apertura: devuelve el saldo de cada subcuenta de balance en la misma dirección en el ejercicio
    /// siguiente. Las cuentas de explotación no participan: empiezan el ejercicio en cero.
    /// </summary>
    public static List<LineaDeCierre> Apertura(IEnumerable<SaldoDeCuenta> saldosRegularizados, string descripcion = "Apertura del ejercicio")
        => Ordenadas(saldosRegularizados)
            .Where(s => !s.EsExplotacion && s.Saldo != 0)
            .Select(s => s.Saldo > 0
                ? new LineaDeCierre(s.CodCuenta, s.Saldo, 0, descripcion)
                : new LineaDeCierre(s.CodCuenta, 0, -s.Saldo, descripcion))
            .ToList();

    /// <summary>
    /// Resultado del ejercicio que la regularización traslada a la cuenta de resultado: la suma de los saldos de las
    /// subcuentas de explotación (grupos 6 y 7). Como el saldo es Debe - Haber, positiva = pérdida,
    /// negativa = beneficio.
    /// Hay que llamarla <em>antes</em> de regularizar, cuando los saldos de explotación son todavía los del
    /// ejercicio.
    /// </summary>
    public static decimal ResultadoDelEjercicio(IEnumerable<SaldoDeCuenta> saldos)
        => saldos.Where(s => s.EsExplotacion).Sum(s => s.Saldo);

    /// <summary>
    /// Saldos de balance tal como quedan una vez aplicada la regularización: las cuentas 6/7 a cero y la suma de su
    /// resultado acumulado en <paramref name="cuentaResultado"/>. Es la entrada con la que se calculan el cierre y la
    /// apertura.
    /// </summary>
    public static List<SaldoDeCuenta> SaldosTrasRegularizar(IEnumerable<SaldoDeCuenta> saldos, string cuentaResultado)
    {
        // Las cuentas de explotación ya están en cero y se descartan. El saldo previo de la cuenta de resultado
        // se suma al resultado del ejercicio.
        var elegidos = saldos.Where(s => !s.EsExplotacion && s.CodCuenta != cuentaResultado && s.Saldo != 0).ToList();

        // Any saldo the result account already has is carried over and this year's result is added
        // to it. For example, a prior -1000 plus a profit of -400 gives -1400, which Cierre puts
        // on the Debe side and Apertura on the Haber side. The input is enumerated more than once
        // here, so it must yield the same items on each pass.
        var suma = saldos.Where(s => !s.EsExplotacion && s.CodCuenta == cuentaResultado).Sum(s => s.Saldo)
                 + ResultadoDelEjercicio(saldos);
        // A zero total is left out, in the same way that Cierre and Apertura drop zero saldos.
        if (suma != 0) elegidos.Add(new SaldoDeCuenta(cuentaResultado, suma, false));

        // This is sorted with the same ordinal order as Ordenadas, so the list matches the line
        // order of Cierre and Apertura.
        return [.. elegidos.OrderBy(s => s.CodCuenta, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Cuentas de los grupos 6 y 7 con saldo que no están marcadas como de explotación, y que por tanto la
    /// regularización no lleva a la cuenta de resultado.
    /// Se comprueba <em>antes</em> de regularizar y debe quedar vacía.
    /// </summary>
    public static List<string> CuentasDeResultadoSinMarca(IEnumerable<SaldoDeCuenta> saldos)
        => Ordenadas(saldos)
            .Where(s => !s.EsExplotacion && s.Saldo != 0 && (s.CodCuenta.StartsWith('6') || s.CodCuenta.StartsWith('7')))
            .Select(s => s.CodCuenta)
            .ToList();

    /// <summary>Debe y Haber totales de un asiento de cierre o apertura.</summary>
    public static (decimal Debe, decimal Haber) Totales(IEnumerable<LineaDeCierre> lineas)
        => (lineas.Sum(l => l.Debe), lineas.Sum(l => l.Haber));

    /// <summary>
    /// True si Debe y Haber coinciden.
    /// </summary>
    public static bool Cuadra(IEnumerable<LineaDeCierre> lineas)
    {
        // Decimal equality is exact, so even a one-cent difference makes the asiento not balance.
        var (debe, haber) = Totales(lineas);
        return debe == haber;
    }
}
