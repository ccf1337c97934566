/*
 * Checks and normalises the monthly units of each cost centre, stores them as one line per month,
 * and builds the unit-cost report from them. PorQueNoSePuedeGuardar validates what the form sends,
 * and ComoSeGuardanLosDoceMeses turns the twelve values into lines. LasFilasDelI8 adds up the
 * result lines and the unit lines over the period, then divides each centre's cost and income by
 * its units. LosCentrosConGastosYSinUnidades, ComoSeDiceElI8 and HayQueAvisar read those rows to
 * build the report's text and warnings. ComoSeGuardaLaUnidad is the single normalisation, so units
 * written differently group together.
 */
using System.Globalization;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>Las unidades de un centro en un mes (horas, km, personas…).</summary>
public sealed class LineaDeUnidades
{
    public int Ejercicio { get; init; }
    /// <summary>
    /// Expected to be 1 to 12; LasFilasDelI8 skips any line outside that range.
    /// </summary>
    public int Mes { get; init; }
    /// <summary>
    /// When built by ComoSeGuardanLosDoceMeses, this is already rounded to four decimals.
    /// </summary>
    public decimal Cantidad { get; init; }
    public string CodEje { get; init; } = "";
    public string CodCentro { get; init; } = "";
    public string Unidad { get; init; } = "";
}

/// <summary>Una fila del coste unitario: un centro con su unidad, o el total de esa unidad.</summary>
public sealed class FilaDeCosteUnitario
{
    public decimal Cantidad { get; init; }
    public decimal Coste { get; init; }
    public decimal Ingresos { get; init; }
    /// <summary>
    /// Null when Cantidad is zero or negative, because Dividir refuses to divide by it.
    /// </summary>
    public decimal? CostePorUnidad { get; init; }
    public decimal? IngresoPorUnidad { get; init; }
    /// <summary>
    /// A total row has an empty CodCentro and holds the sums of every centre row of its unit.
    /// </summary>
    public bool EsTotal { get; init; }
    public string CodCentro { get; init; } = "";
    public string Unidad { get; init; } = "";
    /// <summary>
    /// Month keys of the period with no unit line. On a total row this covers months missing for
    /// any centre, in period order.
    /// </summary>
    public List<string> MesesSinUnidades { get; init; } = new();
}

/// <summary>El coste por unidad de los centros: cómo se guardan las unidades y cómo se cuentan.</summary>
public static class ReglasCosteUnitario
{
    /// <summary>
    /// Checked against the unit after trimming and lowercasing, not against the raw input.
    /// </summary>
    public const int LargoDeLaUnidad = 20;

    /// <summary>
    /// Trims and lowercases with the invariant culture, so "Horas " and "horas" become the same key
    /// everywhere.
    /// </summary>
    public static string ComoSeGuardaLaUnidad(string unidad) =>
        (unidad ?? "").Trim().ToLower(CultureInfo.InvariantCulture);

    /// <summary>Lo que hay en una casilla: vacía vale (sin valor); con letras no vale.</summary>
    public static (decimal?, bool) LeerLaCasilla(string texto)
    {
        // Returns (value, valid). An empty cell is valid with no value, so the month is simply not
        // stored.
        string t = (texto ?? "").Trim();
        if (t.Length == 0)
            return (null, true);
        // Only digits, comma, dot, minus and space are allowed; any letter makes the cell invalid.
        if (t.Any(c => !char.IsDigit(c) && c != ',' && c != '.' && c != '-' && c != ' '))
            return (null, false);
        // Rejects inputs such as "-" or ",", which pass the character check but contain no digit.
        if (!t.Any(char.IsDigit))
            return (null, false);
        // Spaces are removed before parsing, so "1 234,5" reaches NumeroDeTexto.Leer as "1234,5".
        return (NumeroDeTexto.Leer(t.Replace(" ", "")), true);
    }

    /// <summary>Por qué no se pueden guardar las unidades; vacío si se puede.</summary>
    public static string PorQueNoSePuedeGuardar(
        string codCentro, string unidad, int ejercicio,
        IReadOnlyList<decimal?> doce, IEnumerable<CentroDeCoste> centrosQueHay)
    {
        // The checks run in order, and only the first failing one is reported.
        string centro = (codCentro ?? "").Trim();
        if (centro.Length == 0)
            return LanguageService.T("Analitica.Regla.CosteUnitario.1", "Falta el centro.");

        // The centre must be in the list, compared trimmed and case-insensitively; null entries
        // are ignored.
        if (!(centrosQueHay ?? Enumerable.Empty<CentroDeCoste>())
                .Any(c => c != null && string.Equals((c.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase)))
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.CosteUnitario.2", "El centro «{0}» no existe."),
                centro);

        // Normalised first, so a unit made only of spaces counts as missing.
        string u = ComoSeGuardaLaUnidad(unidad);
        if (u.Length == 0)
            return LanguageService.T("Analitica.Regla.CosteUnitario.3", "Falta la unidad (horas, km, personas…).");
        if (u.Length > LargoDeLaUnidad)
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.CosteUnitario.4", "El nombre de la unidad es demasiado largo (como mucho {0} letras)."),
                LargoDeLaUnidad);

        // Both bounds are inclusive: 1900 and 2200 are accepted.
        if (ejercicio < 1900 || ejercicio > 2200)
            return LanguageService.T("Analitica.Regla.CosteUnitario.5", "El ejercicio no es válido.");

        if (doce == null || doce.Count != 12)
            return LanguageService.T("Analitica.Regla.CosteUnitario.6", "Tienen que venir los doce meses.");
        // Empty months and zero are allowed; only negative amounts are rejected.
        if (doce.Any(v => v.HasValue && v.Value < 0m))
            return LanguageService.T("Analitica.Regla.CosteUnitario.7", "Una cantidad de unidades no puede ser negativa.");
        // At least one month must have a value, because saving twelve empty months would store
        // nothing.
        if (doce.All(v => !v.HasValue))
            return LanguageService.T("Analitica.Regla.CosteUnitario.8", "No hay ningún mes con unidades. Para quitarlas, usa «Borrar».");

        // An empty string means the units can be saved.
        return "";
    }

    /// <summary>Una línea por cada mes que trae cantidad; los vacíos no se guardan.</summary>
    public static List<LineaDeUnidades> ComoSeGuardanLosDoceMeses(
        int ejercicio, string codEje, string codCentro, string unidad, IReadOnlyList<decimal?> doce)
    {
        var lineas = new List<LineaDeUnidades>();
        // Also bounded by the list's count, so a shorter list stops early instead of throwing.
        for (int mes = 1; mes <= 12 && mes <= doce.Count; mes++)
        {
            // Empty months produce no line. A zero is kept and stored as a line with quantity 0.
            if (doce[mes - 1] is not decimal cantidad)
                continue;
            // Quantity is rounded to four decimals away from zero, e.g. 1.23455 becomes 1.2346.
            lineas.Add(new LineaDeUnidades
            {
                Ejercicio = ejercicio,
                CodEje = (codEje ?? "").Trim(),
                CodCentro = (codCentro ?? "").Trim(),
                Unidad = ComoSeGuardaLaUnidad(unidad),
                Mes = mes,
                Cantidad = Math.Round(cantidad, 4, MidpointRounding.AwayFromZero)
            });
        }
        return lineas;
    }

    /// <summary>Del día 1 de un mes al último día de otro.</summary>
    public static bool EsDeMesesEnteros(DateTime desde, DateTime hasta)
    {
        // The start must be day 1. The time of day of desde is not looked at.
        if (desde.Day != 1)
            return false;
        var primeroDelMes = new DateTime(hasta.Year, hasta.Month, 1);
        // Compares with the last day of hasta's own month, e.g. 1 Jan to 31 Mar is true; 1 Feb to
        // 28 Feb 2024 is false because that February ends on the 29th.
        return hasta.Date == primeroDelMes.AddMonths(1).AddDays(-1);
    }

    /// <summary>
    /// Las filas del informe: por cada unidad, un centro por fila con su coste e ingresos del periodo
    /// entre sus unidades, y al final el total de esa unidad.
    /// </summary>
    public static List<FilaDeCosteUnitario> LasFilasDelI8(
        IEnumerable<LineaDeResultado> resultado, IEnumerable<LineaDeUnidades> unidades, DateTime desde, DateTime hasta)
    {
        // The list keeps the period's month order for the missing-month lists, and the set gives
        // fast membership checks.
        List<string> meses = ReglasMatrizYEvolucion.LosMesesQueSalen(desde, hasta);
        var mesesQueSalen = new HashSet<string>(meses, StringComparer.Ordinal);

        // Gastos and Ingresos summed per trimmed centre, case-insensitively, leaving out subtotal
        // lines and lines with no centre.
        var porCentro = (resultado ?? Enumerable.Empty<LineaDeResultado>())
            .Where(l => l != null && !l.EsSubtotal && (l.CodCentro ?? "").Trim().Length > 0)
            .GroupBy(l => l.CodCentro.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => (Gastos: g.Sum(x => x.Gastos), Ingresos: g.Sum(x => x.Ingresos)),
                StringComparer.OrdinalIgnoreCase);

        // El centro como se escribe en el resultado o en las unidades, no en mayúsculas.
        string ComoSeEscribe(string mayusculas) =>
            porCentro.Keys.FirstOrDefault(k => string.Equals(k, mayusculas, StringComparison.OrdinalIgnoreCase))
            ?? (unidades ?? Enumerable.Empty<LineaDeUnidades>())
                .Select(u => (u?.CodCentro ?? "").Trim())
                .FirstOrDefault(c => string.Equals(c, mayusculas, StringComparison.OrdinalIgnoreCase))
            ?? mayusculas;

        // Keyed by upper-case centre and normalised unit. It holds the summed quantity and the set
        // of month keys that had a line.
        var acumulado = new Dictionary<(string Centro, string Unidad), (decimal Cantidad, HashSet<string> Meses)>();
        foreach (var linea in unidades ?? Enumerable.Empty<LineaDeUnidades>())
        {
            // Lines with an impossible month or outside the period are skipped, so they neither
            // add units nor count as present.
            if (linea == null || linea.Mes < 1 || linea.Mes > 12)
                continue;
            string mes = ReglasPresupuestos.LaClaveDelMes(linea.Ejercicio, linea.Mes);
            if (!mesesQueSalen.Contains(mes))
                continue;
            string centro = (linea.CodCentro ?? "").Trim();
            string unidad = ComoSeGuardaLaUnidad(linea.Unidad);
            if (centro.Length == 0 || unidad.Length == 0)
                continue;

            (string Centro, string Unidad) clave = (centro.ToUpperInvariant(), unidad);
            if (!acumulado.TryGetValue(clave, out var hasta_ahora))
                hasta_ahora = (0m, new HashSet<string>(StringComparer.Ordinal));
            hasta_ahora.Meses.Add(mes);
            // Value tuples are copies, so the entry is written back. The month set is the same
            // object and keeps what was added.
            acumulado[clave] = (hasta_ahora.Cantidad + linea.Cantidad, hasta_ahora.Meses);
        }

        var filas = new List<FilaDeCosteUnitario>();
        // One block per unit in ordinal order. Inside it, centres are ordered by their upper-case
        // key.
        foreach (var porUnidad in acumulado.GroupBy(kv => kv.Key.Unidad).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            decimal cantidad = 0m;
            decimal coste = 0m;
            decimal ingresos = 0m;
            var mesesQueFaltan = new HashSet<string>(StringComparer.Ordinal);

            foreach (var kv in porUnidad.OrderBy(x => x.Key.Centro, StringComparer.Ordinal))
            {
                // Gets back the spelling from the result, then from the unit lines, and otherwise
                // keeps the upper-case key.
                string centro = ComoSeEscribe(kv.Key.Centro);
                // If the centre has units but no result lines, dinero stays (0, 0), so the row
                // shows zero cost and income.
                porCentro.TryGetValue(centro, out var dinero);
                // Period months with no unit line for this centre, in period order.
                var faltan = meses.Where(m => !kv.Value.Meses.Contains(m)).ToList();
                mesesQueFaltan.UnionWith(faltan);

                filas.Add(new FilaDeCosteUnitario
                {
                    CodCentro = centro,
                    Unidad = porUnidad.Key,
                    Cantidad = kv.Value.Cantidad,
                    Coste = dinero.Gastos,
                    Ingresos = dinero.Ingresos,
                    CostePorUnidad = Dividir(dinero.Gastos, kv.Value.Cantidad),
                    IngresoPorUnidad = Dividir(dinero.Ingresos, kv.Value.Cantidad),
                    MesesSinUnidades = faltan
                });

                // The total divides summed money by summed units. Example: A has 100 € over 10 h
                // and B 50 € over 40 h; the total is 150 / 50 = 3.
                cantidad += kv.Value.Cantidad;
                coste += dinero.Gastos;
                ingresos += dinero.Ingresos;
            }

            filas.Add(new FilaDeCosteUnitario
            {
                CodCentro = "",
                Unidad = porUnidad.Key,
                Cantidad = cantidad,
                Coste = coste,
                Ingresos = ingresos,
                CostePorUnidad = Dividir(coste, cantidad),
                IngresoPorUnidad = Dividir(ingresos, cantidad),
                MesesSinUnidades = meses.Where(mesesQueFaltan.Contains).ToList(),
                EsTotal = true
            });
        }
        return filas;
    }

    /// <summary>Los centros que tienen gastos en el resultado pero ninguna fila con unidades.</summary>
    public static List<string> LosCentrosConGastosYSinUnidades(
        IEnumerable<LineaDeResultado> resultado, IEnumerable<FilaDeCosteUnitario> filas)
    {
        // Centres that already have a row; total rows are left out because their centre is empty.
        var conUnidades = new HashSet<string>(
            (filas ?? Enumerable.Empty<FilaDeCosteUnitario>())
                .Where(f => f != null && !f.EsTotal)
                .Select(f => f.CodCentro.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Any non-zero Gastos counts, negative included. Names are de-duplicated and sorted
        // case-insensitively.
        return (resultado ?? Enumerable.Empty<LineaDeResultado>())
            .Where(l => l != null && !l.EsSubtotal && l.Gastos != 0m
                        && (l.CodCentro ?? "").Trim().Length > 0
                        && !conUnidades.Contains(l.CodCentro.Trim()))
            .Select(l => l.CodCentro.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>El texto que acompaña al informe: cuántos centros salen y qué hay que tener en cuenta.</summary>
    public static string ComoSeDiceElI8(
        IReadOnlyList<FilaDeCosteUnitario> filas, IReadOnlyList<string> sinUnidades, DateTime desde, DateTime hasta)
    {
        var frases = new List<string>();
        var centros = (filas ?? Array.Empty<FilaDeCosteUnitario>()).Where(f => !f.EsTotal).ToList();

        // Only non-total rows count as centres.
        if (centros.Count == 0)
            frases.Add(LanguageService.T("Analitica.Regla.CosteUnitario.9",
                "Ningún centro tiene unidades puestas en este periodo: se ponen en Contabilidad → Analítica → Unidades (coste unitario)."));
        else
            frases.Add(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.CosteUnitario.10", "{0} centro(s) con unidades."),
                centros.Count));

        // Centres missing some month have full-period cost over partial units, so they get a
        // warning.
        int conMesesSinUnidades = centros.Count(f => f.MesesSinUnidades.Count > 0);
        if (conMesesSinUnidades > 0)
            frases.Add(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.CosteUnitario.11",
                    "⚠ A {0} le(s) faltan las unidades de algún mes: su coste es de todo el periodo y sus unidades no, así que su coste por unidad sale MÁS ALTO de lo que es."),
                conMesesSinUnidades));

        if (!EsDeMesesEnteros(desde, hasta))
            frases.Add(LanguageService.T("Analitica.Regla.CosteUnitario.12",
                "⚠ El periodo no es de meses enteros y las unidades son por mes: el coste por unidad de los meses a medias no es comparable. Mejor del día 1 al último del mes."));

        // Only the first six names are listed, with "…" added when there are more.
        int cuantosSinUnidades = sinUnidades?.Count ?? 0;
        if (cuantosSinUnidades > 0)
            frases.Add(string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.CosteUnitario.13", "{0} centro(s) con gastos no salen porque no tienen unidades: {1}{2}."),
                cuantosSinUnidades,
                string.Join(", ", sinUnidades!.Take(6)),
                cuantosSinUnidades > 6 ? "…" : ""));

        // Sentences are joined with two spaces.
        return string.Join("  ", frases);
    }

    /// <summary>Si el periodo no es de meses enteros o a algún centro le faltan meses.</summary>
    public static bool HayQueAvisar(IReadOnlyList<FilaDeCosteUnitario> filas, DateTime desde, DateTime hasta)
    {
        // Centres with no units at all do not trigger this, although ComoSeDiceElI8 mentions them.
        if (!EsDeMesesEnteros(desde, hasta))
            return true;
        return (filas ?? Array.Empty<FilaDeCosteUnitario>()).Any(f => !f.EsTotal && f.MesesSinUnidades.Count > 0);
    }

    /// <summary>«12,50 € / hora»; con cuatro decimales si no llega a un euro.</summary>
    public static string ComoSeDiceElCostePorUnidad(decimal? v, string unidad)
    {
        // No value gives an empty text.
        if (v is not decimal valor)
            return "";

        // Non-zero values under one in absolute size get four decimals, e.g. 0.125 is shown as
        // 0.1250. Others get two.
        string numero = Math.Abs(valor) < 1m && valor != 0m
            ? valor.ToString("#,##0.0000", CultureInfo.CurrentCulture)
            : valor.ToString("#,##0.00", CultureInfo.CurrentCulture);

        string u = ComoSeGuardaLaUnidad(unidad);
        // Without a unit, only the amount in euros is shown.
        return u.Length == 0 ? numero + " €" : numero + " € / " + LaUnidadEnSingular(u);
    }

    /// <summary>«horas» → «hora», «meses» → «mes», «camiones» → «camion».</summary>
    public static string LaUnidadEnSingular(string unidad)
    {
        string u = ComoSeGuardaLaUnidad(unidad);
        // "meses" becomes "mes". A stored "mes" (three letters) is left as it is.
        if (u.EndsWith("eses", StringComparison.Ordinal) && u.Length > 4)
            return u[..^2];
        // "es" is dropped only after r, l, n or d, e.g. "camiones" becomes "camion"; "horas" falls
        // through to the next rule.
        if (u.EndsWith("es", StringComparison.Ordinal) && u.Length > 4 && "rlnd".Contains(u[^3]))
            return u[..^2];
        // Drops a final s when longer than three letters: "horas" becomes "hora", while "km" is
        // unchanged.
        if (u.EndsWith('s') && u.Length > 3)
            return u[..^1];
        return u;
    }

    /// <summary>
    /// Zero or negative quantity gives null; otherwise the result is rounded to four decimals away
    /// from zero.
    /// </summary>
    private static decimal? Dividir(decimal dinero, decimal cantidad) =>
        cantidad <= 0m ? null : Math.Round(dinero / cantidad, 4, MidpointRounding.AwayFromZero);
}
