namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La analítica al corregir un asiento: qué apuntes conservan la suya, y lo escrito a mano en
/// los ejes que no son el del gasto (el eje 1).
/// </summary>
public static class ReglasVolverAGuardarUnAsiento {
    /// <summary>
    /// Los apuntes que conservan su analítica: los que estaban una sola vez antes y siguen con
    /// la misma cuenta, el mismo centro y el mismo importe (a dos decimales).
    /// </summary>
    public static System.Collections.Generic.HashSet<int> LosQueConservanSuAnalitica(
        System.Collections.Generic.IEnumerable<ApunteParaComparar> antes,
        System.Collections.Generic.IEnumerable<ApunteParaComparar> ahora) {
        var conservan = new System.Collections.Generic.HashSet<int>();

        // Entry numbers that appear more than once before are left out, so they can never be
        // matched and always lose their allocation.
        var porId = System.Linq.Enumerable.ToDictionary(
            System.Linq.Enumerable.Where(
                System.Linq.Enumerable.GroupBy(
                    System.Linq.Enumerable.Where(antes ?? System.Linq.Enumerable.Empty<ApunteParaComparar>(), a => a != null),
                    a => a.Apunte),
                g => System.Linq.Enumerable.Count(g) == 1),
            g => g.Key,
            g => System.Linq.Enumerable.First(g));

        foreach (var a in ahora ?? System.Linq.Enumerable.Empty<ApunteParaComparar>()) {
            // Amounts are compared after rounding to 2 decimals: 10.004 and 10.001 both give 10.00
            // and match.
            if (a != null && porId.TryGetValue(a.Apunte, out var de)
                && Igual(a.Cuenta, de.Cuenta) && Igual(a.Centro, de.Centro)
                && System.Math.Round(a.Importe, 2) == System.Math.Round(de.Importe, 2))
                conservan.Add(a.Apunte);
        }

        return conservan;
    }

    /// <summary>
    /// Blanks around the text and case are ignored, and null counts as empty.
    /// </summary>
    private static bool Igual(string x, string y) {
        return System.String.Equals((x ?? "").Trim(), (y ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lo que un apunte llevaba escrito a mano en los ejes que no son el gasto, por eje.
    ///
    /// Solo las imputaciones «Manual», y solo los ejes con un único centro.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> LoEscritoEnOtrosEjes(
        System.Collections.Generic.IEnumerable<ImputacionAnalitica> delApunte) {
        var porEje = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        // Only manual allocations count; the rest are left out before grouping by the normalized
        // axis.
        foreach (var grp in System.Linq.Enumerable.GroupBy(
                     System.Linq.Enumerable.Where(delApunte ?? System.Linq.Enumerable.Empty<ImputacionAnalitica>(),
                         i => i != null && i.Origen == OrigenDeLaImputacion.Manual),
                     i => ReglasEjesAnaliticos.ElEje(i.CodEje), System.StringComparer.OrdinalIgnoreCase)) {
            // Axis 1, the expense axis, is skipped here.
            if (ReglasEjesAnaliticos.EsDelEje(grp.Key, "1")) continue;

            var centros = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(grp, i => (i.CodCentro ?? "").Trim()), c => c.Length > 0),
                System.StringComparer.OrdinalIgnoreCase));

            // An axis split over several centres is left out, so it is not carried over as
            // hand-written.
            if (centros.Count == 1) porEje[grp.Key] = centros[0];
        }

        return porEje;
    }

    /// <summary>
    /// Si la analítica de los ejes que no son el gasto ha cambiado entre el original y lo nuevo.
    /// Sin nada nuevo, no ha cambiado.
    /// </summary>
    public static bool HanCambiadoLosDeOtrosEjes(
        System.Collections.Generic.IReadOnlyDictionary<string, string> antes,
        System.Collections.Generic.IReadOnlyDictionary<string, string> ahora) {
        // With nothing new, this reports no change even if the previous values had entries.
        if (ahora == null) return false;

        var ejes = System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Concat(antes?.Keys ?? System.Linq.Enumerable.Empty<string>(), ahora.Keys),
                ReglasEjesAnaliticos.ElEje),
            e => !ReglasEjesAnaliticos.EsDelEje(e, "1")), System.StringComparer.OrdinalIgnoreCase);

        // An axis missing on one side reads as "", so adding or removing a centre counts as a
        // change.
        return System.Linq.Enumerable.Any(ejes, e => !Igual(ElCentroDelEje(antes, e), ElCentroDelEje(ahora, e)));
    }

    internal static string ElCentroDelEje(System.Collections.Generic.IReadOnlyDictionary<string, string> d, string eje) {
        // Returns the first non-blank centre under keys of that axis; a null dictionary gives "".
        return (d == null ? null : System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(d, kv => ReglasEjesAnaliticos.EsDelEje(kv.Key, eje)),
            kv => (kv.Value ?? "").Trim()), v => v.Length > 0)) ?? "";
    }
}
