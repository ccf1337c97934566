namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// De qué versiones de presupuesto hay y cuál manda a cada pantalla — la lógica pura de detrás
/// de las versiones del presupuesto, sin base de datos ni ventana.
///
/// Las líneas de antes (<c>Version = 0</c>) cuentan como la 1.
/// </summary>
public static class ReglasVersionesDePresupuesto {
    /// <summary>La última que haya, sea cual sea. Es la que manda si nadie ha pedido otra.</summary>
    public const int LaUltima = 0;

    /// <summary>
    /// Not shown in the code here as a value any method returns or checks; it only sits below
    /// LaUltima so that "pedida &lt;= LaUltima" also treats it as no specific version.
    /// </summary>
    public const int Ninguna = -1;

    /// <summary>La inicial: la que estaba antes de que hubiera versiones, y la que copian las demás.</summary>
    public const int ElInicial = 1;

    /// <summary>
    /// De qué versión es una línea — 0 son las de antes, que son la 1.
    /// </summary>
    public static int DeLaLinea(LineaDePresupuesto l) {
        // Zero or negative versions fold into 1, so old unversioned lines group together with
        // version 1 everywhere below.
        return l.Version > 0 ? l.Version : ElInicial;
    }

    /// <summary>
    /// Las versiones que se ofrecen: las que haya y la 1, ordenadas.
    /// Un presupuesto tiene que tener al menos una versión.
    /// </summary>
    public static System.Collections.Generic.List<int> LasQueSeOfrecen(
        System.Collections.Generic.IEnumerable<int> lasQueHay) {
        // Seeding with 1 guarantees the list is never empty, so the Max calls that follow cannot
        // throw on a budget with no lines.
        var todas = new System.Collections.Generic.SortedSet<int> { ElInicial };
        // Null input is treated as no versions; non-positive numbers map to 1, and the set drops
        // duplicates, so {0, 1, 3} gives [1, 3].
        foreach (int v in lasQueHay ?? System.Linq.Enumerable.Empty<int>()) todas.Add(v <= 0 ? ElInicial : v);

        return System.Linq.Enumerable.ToList(todas);
    }

    /// <summary>La mayor de todas — la última, que es la que se pone por delante.</summary>
    public static int LaUltimaDe(System.Collections.Generic.IEnumerable<int> lasQueHay) {
        // Always at least 1, even for null or empty input.
        return System.Linq.Enumerable.Max(LasQueSeOfrecen(lasQueHay));
    }

    /// <summary>
    /// La que se crea al pulsar «nueva versión»: la siguiente a la última. De la 2 sale la 3.
    /// </summary>
    public static int LaSiguiente(System.Collections.Generic.IEnumerable<int> lasQueHay) {
        // Example: versions {1, 2} give 3; no versions at all give 2.
        return LaUltimaDe(lasQueHay) + 1;
    }

    /// <summary>
    /// Qué versión se enseña al abrir una pantalla de presupuestos.
    ///
    /// Si se abre desde el mismo sitio, lo que se estaba mirando se queda mirándose, solo si
    /// sigue existiendo. Y si no, manda la última.
    /// </summary>
    public static int LaQueSeEnsena(
        System.Collections.Generic.IEnumerable<int> lasQueHay,
        int laDeAntes,
        bool mismoSitio) {
        var lasQue = LasQueSeOfrecen(lasQueHay);

        // A previous version that no longer exists falls back to the latest, so the screen never
        // shows a deleted version.
        return mismoSitio && lasQue.Contains(laDeAntes) ? laDeAntes : System.Linq.Enumerable.Max(lasQue);
    }

    /// <summary>
    /// Cómo se llama un presupuesto de una versión.
    ///
    /// La 1 se queda con el nombre inicial, la 2 con el revisado, y de la 3 en adelante el
    /// revisado con su número: la 3 es «revisado 2».
    /// </summary>
    public static string ComoSeLlama(int version, string inicial, string revisado) {
        if (version <= 1) return inicial;
        if (version == 2) return revisado;

        // The shown number is one less than the version: version 4 is named "revisado 3".
        return System.String.Concat(revisado, " ", (version - 1).ToString(System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Por qué no se puede sacar una versión nueva de aquí — o "" si se puede.
    ///
    /// Una versión sin líneas no tiene nada que copiar.
    /// </summary>
    public static string PorQueNoSePuedeRevisar(System.Collections.Generic.IEnumerable<LineaDePresupuesto> lasDeLaOrigen) {
        // Null lines do not count, so a source made only of nulls also refuses with the message.
        return System.Linq.Enumerable.Any(lasDeLaOrigen ?? System.Linq.Enumerable.Empty<LineaDePresupuesto>(), l => l != null)
            ? ""
            : SolvaDor.Shared.I18n.LanguageService.T(
                "Analitica.Regla.VersionesDePresupuesto.1",
                "Esta versión no tiene nada que copiar.");
    }

    /// <summary>
    /// Por qué no se puede borrar la versión entera — o "" si se puede.
    ///
    /// La 1 (y cualquier número de 1 para abajo) no se borra entera; las copias sí.
    /// </summary>
    public static string PorQueNoSePuedeBorrar(int version) {
        // Zero and negative numbers are treated like 1, since they read as the initial version.
        return version <= 1
            ? SolvaDor.Shared.I18n.LanguageService.T(
                "Analitica.Regla.VersionesDePresupuesto.2",
                "El presupuesto inicial no se puede borrar entero.")
            : "";
    }

    /// <summary>Copia las líneas de una versión a otra, por su cuenta.</summary>
    public static System.Collections.Generic.List<LineaDePresupuesto> LaCopia(
        System.Collections.Generic.IEnumerable<LineaDePresupuesto> origen, int nueva) {
        // Builds new objects rather than changing the version on the source lines, so the source
        // version keeps its lines.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(origen ?? System.Linq.Enumerable.Empty<LineaDePresupuesto>(), l => l != null),
            l => new LineaDePresupuesto {
                Ejercicio = l.Ejercicio, Version = nueva, CodEje = l.CodEje, CodCentro = l.CodCentro,
                Cuenta = l.Cuenta, Mes = l.Mes, Importe = l.Importe }));
    }

    /// <summary>
    /// De cada ejercicio, las líneas de la versión pedida <paramref name="pedida"/> — o de su
    /// última, si se pide la que manda (<see cref="LaUltima"/>).
    /// </summary>
    public static System.Collections.Generic.List<LineaDePresupuesto> LasDeLaVersion(
        System.Collections.Generic.IEnumerable<LineaDePresupuesto> todas, int pedida) {
        var lasDe = new System.Collections.Generic.List<LineaDePresupuesto>();
        foreach (var grp in System.Linq.Enumerable.GroupBy(
            System.Linq.Enumerable.Where(todas ?? System.Linq.Enumerable.Empty<LineaDePresupuesto>(), l => l != null),
            l => l.Ejercicio)) {
            // With LaUltima each fiscal year picks its own latest version, so year 2023 may use
            // version 3 while 2024 uses version 1.
            int cual = pedida == LaUltima
                ? System.Linq.Enumerable.Max(grp, DeLaLinea)
                : pedida;
            lasDe.AddRange(System.Linq.Enumerable.Where(grp, l => DeLaLinea(l) == cual));
        }

        return lasDe;
    }

    /// <summary>
    /// Los ejercicios que tienen líneas, pero ninguna de la versión pedida. Si se pide la que
    /// manda, ninguno. Con un orden: si no, cada carga lo pregunta distinto.
    /// </summary>
    public static System.Collections.Generic.List<int> LosEjerciciosSinEsaVersion(
        System.Collections.Generic.IEnumerable<LineaDePresupuesto> todas, int pedida) {
        // Both LaUltima and Ninguna return an empty list, because asking for "the latest" always
        // finds one in every year.
        if (pedida <= LaUltima) return new System.Collections.Generic.List<int>();

        // Sorted by fiscal year so each load reports the missing years in the same order.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
            System.Linq.Enumerable.GroupBy(
                System.Linq.Enumerable.Where(todas ?? System.Linq.Enumerable.Empty<LineaDePresupuesto>(), l => l != null),
                l => l.Ejercicio),
            g => !System.Linq.Enumerable.Any(g, l => DeLaLinea(l) == pedida)), g => g.Key), a => a));
    }

    /// <summary>
    /// De cada ejercicio, de qué versión se toman las líneas: la pedida <paramref name="pedida"/>,
    /// o su última — <c>(Ejercicio, Version)</c>, para sacar las cuentas de cada uno
    /// (<see cref="LasDeLaVersion"/>).
    /// </summary>
    public static System.Collections.Generic.List<(int Ejercicio, int Version)> LasQueMandan(
        System.Collections.Generic.IEnumerable<LineaDePresupuesto> todas, int pedida) {
        // Sorted by fiscal year; with a specific version the pair is given even for years that
        // lack it.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.GroupBy(
                System.Linq.Enumerable.Where(todas ?? System.Linq.Enumerable.Empty<LineaDePresupuesto>(), l => l != null),
                l => l.Ejercicio), g => g.Key),
            g => (g.Key, pedida == LaUltima ? System.Linq.Enumerable.Max(g, DeLaLinea) : pedida)));
    }

    /// <summary>
    /// Las desviaciones de las dos versiones, cada una contra el mismo real y con las mismas
    /// filas en las dos. Véase <see cref="ReglasPresupuestos.LasFilasDelI6"/>.
    /// </summary>
    public static
        (System.Collections.Generic.List<FilaDeDesviacion> Una, System.Collections.Generic.List<FilaDeDesviacion> Otra)
        LasDosVersiones(
            System.Collections.Generic.IEnumerable<string> losMeses,
            System.Collections.Generic.IEnumerable<LineaDePresupuesto> una,
            System.Collections.Generic.IEnumerable<LineaDePresupuesto> otra,
            System.Collections.Generic.IEnumerable<(string CodEje, string CodCentro, string Cuenta, decimal Importe)> real,
            bool porCuenta) {
        var meses = System.Linq.Enumerable.ToList(losMeses ?? System.Linq.Enumerable.Empty<string>());
        var realPorCeldas = System.Linq.Enumerable.ToList(real ?? System.Linq.Enumerable.Empty<(string, string, string, decimal)>());

        var filasUna = ReglasPresupuestos.LasFilasDelI6(meses, una, realPorCeldas, porCuenta);
        var filasOtra = ReglasPresupuestos.LasFilasDelI6(meses, otra, realPorCeldas, porCuenta);

        // Cada centro sale con todas las cuentas de las dos versiones, en las dos tablas
        // — una cuenta que solo existiera en una no podría anclarse a una fila de la otra.
        // Una fila en blanco donde una versión no tiene nada que decir.
        var porUna = System.Linq.Enumerable.ToDictionary(filasUna, ClaveDeLaFila);
        // ToDictionary throws if LasFilasDelI6 returns two rows with the same centre, account and
        // month.
        var porOtra = System.Linq.Enumerable.ToDictionary(filasOtra, ClaveDeLaFila);

        // Ordinal ordering keeps both tables in the same row order whatever the culture.
        var claves = System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Concat(porUna.Keys, porOtra.Keys),
                k => (k.CodCentro, k.Cuenta))),
            k => k.CodCentro, System.StringComparer.Ordinal), k => k.Cuenta, System.StringComparer.Ordinal);

        var desUna = new System.Collections.Generic.List<FilaDeDesviacion>();
        var desOtra = new System.Collections.Generic.List<FilaDeDesviacion>();
        foreach (var (codCentro, cuenta) in claves) {
            foreach (string mes in meses) {
                var k = (codCentro, cuenta, mes);
                // Both lists get one row per key per month, so row i of each table always lines up
                // with the other.
                desUna.Add(porUna.TryGetValue(k, out var fU) ? fU : ReglasPresupuestos.LaDesviacion(codCentro, cuenta, mes, 0m, 0m, false));
                desOtra.Add(porOtra.TryGetValue(k, out var fO) ? fO : ReglasPresupuestos.LaDesviacion(codCentro, cuenta, mes, 0m, 0m, false));
            }
        }

        return (desUna, desOtra);
    }

    internal static (string CodCentro, string Cuenta, string Mes) ClaveDeLaFila(FilaDeDesviacion f) {
        return (f.CodCentro, f.Cuenta, f.Mes);
    }
}
