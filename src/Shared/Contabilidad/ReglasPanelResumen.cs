using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// El panel que hay encima de los informes.
///
/// Qué decide esto:
///  - qué rango cubre el panel: el año que se elija, hasta hoy si es el actual, y qué años se
///    ofrece elegir;
///  - el resultado por centro frente al año anterior y la escala de las barras.
/// </summary>
public static class ReglasPanelResumen
{
    /// <summary>Cuántos años hacia atrás se ofrecen, contando el actual.</summary>
    public const int AnosQueSeOfrecen = 6;

    /// <summary>
    /// El año natural entero y, si el año es el actual, hasta hoy.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) ElPeriodoDelPanel(int ano, DateTime hoy)
    {
        // The clamp keeps both dates inside what DateTime accepts; a year of 0 becomes 1900 and
        // 10000 becomes 9998.
        int año = Math.Clamp(ano, 1900, 9998);
        var desde = new DateTime(año, 1, 1);
        var hasta = new DateTime(año, 12, 31);
        // A past or future year keeps 31 December; only the current year is cut to today, and on
        // 31 December it stays whole.
        if (año == hoy.Year && hoy.Date < hasta) hasta = hoy.Date;
        return (desde, hasta);
    }

    /// <summary>
    /// Los <see cref="AnosQueSeOfrecen"/> años hacia atrás desde éste, empezando por éste.
    /// </summary>
    public static List<int> LosAnosQueSeOfrecen(DateTime hoy) =>
        Enumerable.Range(0, AnosQueSeOfrecen).Select(i => hoy.Year - i).ToList();

    /// <summary>
    /// Cómo va un centro frente al año anterior.
    ///
    /// No se puede dar la diferencia en porcentaje sin más: para un centro que el año pasado
    /// no tuvo nada daría infinito.
    /// </summary>
    public static ComoVaContraElAnterior ElCaso(decimal ahora, decimal antes)
    {
        // A zero last year means there is no base for a percentage: zero both years gives nothing
        // to compare, anything now gives "nuevo".
        if (antes == 0m) return ahora == 0m ? ComoVaContraElAnterior.NadaQueComparar : ComoVaContraElAnterior.Nuevo;
        // A zero now with something last year is reported as no movement rather than as -100%.
        if (ahora == 0m) return ComoVaContraElAnterior.SinMovimiento;
        return ComoVaContraElAnterior.Porcentaje;
    }

    /// <summary>
    /// Una tarjeta por centro, con su resultado del periodo, su comparativa con el mismo del año
    /// anterior y la serie mes a mes de los dos años.
    ///
    /// El reparto por mes y centro sale de <see cref="ReglasMatrizYEvolucion.LasCeldasDeLaEvolucion"/>
    /// y el resultado del periodo y del año pasado de
    /// <see cref="ReglasInformesDeAnalitica.ResultadoPorCentro"/>.
    /// </summary>
    public static List<TarjetaDeCentro> LasTarjetas(IEnumerable<ImputacionConSuApunte> deAhora,
                                                    IEnumerable<ImputacionConSuApunte> delAnoAnterior,
                                                    IEnumerable<CentroDeCoste> centros,
                                                    DateTime desde, DateTime hasta)
    {
        var ahora     = (deAhora          ?? Enumerable.Empty<ImputacionConSuApunte>()).Where(i => i != null).ToList();
        var antes     = (delAnoAnterior   ?? Enumerable.Empty<ImputacionConSuApunte>()).Where(i => i != null).ToList();
        var catalogo  = (centros          ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null).ToList();

        var mesesAhora = ReglasMatrizYEvolucion.LosMesesQueSalen(desde, hasta);
        var (desdeAnterior, hastaAnterior) = ReglasMatrizYEvolucion.ElMismoPeriodoDelAnoAnterior(desde, hasta);
        var mesesAntes = ReglasMatrizYEvolucion.LosMesesQueSalen(desdeAnterior, hastaAnterior);

        var resumenAhora = ReglasInformesDeAnalitica.ResultadoPorCentro(ahora, catalogo)
            .ToDictionary(l => l.CodCentro, StringComparer.OrdinalIgnoreCase);
        var resumenAntes = ReglasInformesDeAnalitica.ResultadoPorCentro(antes, catalogo)
            .ToDictionary(l => l.CodCentro, StringComparer.OrdinalIgnoreCase);

        var celdasAhora = ReglasMatrizYEvolucion.LasCeldasDeLaEvolucion(ahora);
        var celdasAntes = ReglasMatrizYEvolucion.LasCeldasDeLaEvolucion(antes);

        // The codes are the union of both years, sorted ignoring case, so a centre with results
        // only last year still gets a card.
        var codigos = new SortedSet<string>(resumenAhora.Keys, StringComparer.OrdinalIgnoreCase);
        codigos.UnionWith(resumenAntes.Keys);

        var normales = new List<TarjetaDeCentro>();
        var huerfanos = new List<TarjetaDeCentro>();

        foreach (var codigo in codigos)
        {
            resumenAhora.TryGetValue(codigo, out var la);
            resumenAntes.TryGetValue(codigo, out var lp);
            // El nombre y el tipo, de la línea de este año; si no la hay, de la del año anterior.
            var referencia = la ?? lp!;
            decimal ahoraEste = la?.Resultado ?? 0m;
            decimal antesEste = lp?.Resultado ?? 0m;

            var tarjeta = new TarjetaDeCentro
            {
                CodCentro    = codigo,
                Nombre       = (referencia.Nombre ?? "").Trim(),
                Resultado    = ahoraEste,
                AnoAnterior  = antesEste,
                Diferencia   = ReglasMatrizYEvolucion.ComoVaContraElAnoAnterior(ahoraEste, antesEste).Diferencia,
                ComoVa       = ElCaso(ahoraEste, antesEste),
                PorMes       = LosMesesDe(celdasAhora, codigo, mesesAhora),
                PorMesAnoAnterior = LosMesesDe(celdasAntes, codigo, mesesAntes),
                Cuantas      = la?.Cuantas ?? 0
            };

            // Lines whose Tipo is anything but the default are gathered into the single "resto"
            // card, not shown on their own.
            if (referencia.Tipo != default) huerfanos.Add(tarjeta);
            else normales.Add(tarjeta);
        }

        // Las líneas que no son de un centro se juntan en una sola tarjeta, al final.
        if (huerfanos.Count > 0)
            normales.Add(Juntadas(huerfanos, mesesAhora.Count, esElResto: true));

        return normales;
    }

    /// <summary>
    /// La tarjeta del total del panel: todas las tarjetas juntas, salvo las que ya sean un total.
    /// </summary>
    public static TarjetaDeCentro ElTotal(IEnumerable<TarjetaDeCentro> tarjetas, int cuantosMeses)
    {
        // Total cards are left out so that passing the full list, total included, does not count
        // it twice.
        var endes = (tarjetas ?? Enumerable.Empty<TarjetaDeCentro>()).Where(t => t != null && !t.EsElTotal);
        return Juntadas(endes.ToList(), cuantosMeses, esElResto: false);
    }

    /// <summary>
    /// Si el panel cuadra con el resultado por centro de la misma pantalla. Si cuadra, vacío; si
    /// no, el aviso con lo que suma cada uno.
    /// </summary>
    public static string ElPanelCuadra(IEnumerable<TarjetaDeCentro> tarjetas,
                                       IEnumerable<ImputacionConSuApunte> deAhora,
                                       IEnumerable<CentroDeCoste> centros)
    {
        // Zero months is enough here because only Resultado is compared; the monthly series are
        // not needed.
        var delPanel   = ElTotal(tarjetas, cuantosMeses: 0).Resultado;
        var porCentros = ReglasInformesDeAnalitica.ElTotal(
            ReglasInformesDeAnalitica.ResultadoPorCentro(deAhora, centros)).Resultado;

        // Exact decimal comparison: any difference, even one cent, produces the warning.
        if (delPanel == porCentros) return "";

        return string.Format(CultureInfo.CurrentCulture,
                             LanguageService.T("Analitica.Regla.PanelResumen.1", "El panel no cuadra con el resultado por centro: el panel suma {0} y el resultado por centro {1}. Es un fallo del panel, no de la contabilidad."),
                             delPanel.ToString("N2", CultureInfo.CurrentCulture),
                             porCentros.ToString("N2", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// La escala vertical de una serie: el mayor y el menor de todos los valores que se le
    /// pasan. Incluye el cero: una serie de todo pérdida tiene que verse por debajo de la línea
    /// de cero.
    /// </summary>
    public static (decimal Mayor, decimal Menor) LaEscala(IEnumerable<decimal> valores)
    {
        // Starting both at zero keeps zero inside the scale: values 5 and 8 give (8, 0), values -3
        // and -7 give (0, -7).
        decimal mayor = 0m, menor = 0m;
        foreach (var v in valores ?? Enumerable.Empty<decimal>())
        {
            if (v > mayor) mayor = v;
            if (v < menor) menor = v;
        }
        return (mayor, menor);
    }

    /// <summary>
    /// A qué altura, contando desde arriba del todo, está el cero de esa escala. Si todo es
    /// pérdida, el cero está arriba del todo; si todo es ganancia, abajo del todo. Sin escala o
    /// sin alto, abajo del todo.
    /// </summary>
    public static double DondeVaElCero((decimal Mayor, decimal Menor) escala, double alto)
    {
        var todo = escala.Mayor - escala.Menor;
        // With no span or no height the zero sits at the bottom, which is the given height.
        if (todo <= 0m || alto <= 0) return alto;
        // Example: scale (80, -20) and height 100 put the zero 80 from the top.
        return (double)(escala.Mayor / todo) * alto;
    }

    /// <summary>
    /// La posición de arriba y el alto de la barra de un valor, en la misma escala de la
    /// columna. El valor 0 —un mes sin movimiento— se queda en el cero con alto cero.
    /// </summary>
    public static (double Arriba, double Alto) LaBarra(decimal valor, (decimal Mayor, decimal Menor) escala, double alto)
    {
        var todo   = escala.Mayor - escala.Menor;
        var cero   = DondeVaElCero(escala, alto);
        if (valor == 0m || todo <= 0m || alto <= 0) return (cero, 0);

        // Al menos 2 de alto, para que un importe pequeño no quede invisible.
        double barra = Math.Max(2, (double)(Math.Abs(valor) / todo) * alto);
        return valor > 0
            ? (Math.Max(0, cero - barra), Math.Min(barra, cero))
            : (cero, Math.Min(barra, alto - cero));
    }

    /// <summary>Los importes de un centro en cada mes, en orden. Los meses que no traen
    /// imputaciones salen a cero.</summary>
    private static List<decimal> LosMesesDe(IEnumerable<CeldaDeMatriz> celdas, string centro, IReadOnlyList<string> meses)
    {
        // Cells match on the trimmed row ignoring case, but months match on the exact column text.
        var porMes = celdas.Where(c => string.Equals((c.Fila ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase))
                           .GroupBy(c => c.Columna, StringComparer.Ordinal)
                           .ToDictionary(g => g.Key, g => g.Sum(c => c.Importe), StringComparer.Ordinal);

        return meses.Select(m => porMes.TryGetValue(m, out var v) ? v : 0m).ToList();
    }

    /// <summary>Varias tarjetas juntas en una: el resto, o el total.</summary>
    private static TarjetaDeCentro Juntadas(IReadOnlyList<TarjetaDeCentro> tarjetas, int cuantosMeses, bool esElResto)
    {
        var resultado = tarjetas.Sum(t => t.Resultado);
        var anterior  = tarjetas.Sum(t => t.AnoAnterior);

        // Tantos meses como la serie más larga, y al menos los que se piden.
        int huecos      = Math.Max(cuantosMeses, tarjetas.Select(t => t.PorMes.Count).DefaultIfEmpty(0).Max());
        int huecosAntes = Math.Max(cuantosMeses, tarjetas.Select(t => t.PorMesAnoAnterior.Count).DefaultIfEmpty(0).Max());

        return new TarjetaDeCentro
        {
            EsElResto   = esElResto,
            EsElTotal   = !esElResto,
            Resultado   = resultado,
            AnoAnterior = anterior,
            Diferencia  = ReglasMatrizYEvolucion.ComoVaContraElAnoAnterior(resultado, anterior).Diferencia,
            ComoVa      = ElCaso(resultado, anterior),
            PorMes      = Enumerable.Range(0, huecos)
                .Select(i => tarjetas.Sum(t => i < t.PorMes.Count ? t.PorMes[i] : 0m)).ToList(),
            PorMesAnoAnterior = Enumerable.Range(0, huecosAntes)
                .Select(i => tarjetas.Sum(t => i < t.PorMesAnoAnterior.Count ? t.PorMesAnoAnterior[i] : 0m)).ToList(),
            Cuantas     = tarjetas.Sum(t => t.Cuantas)
        };
    }
}
