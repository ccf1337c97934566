using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Contabilidad;

public static class ReglasCentrosDelUsuario
{
    /// <summary>
    /// Returns null when there is no restriction: an administrator, a blank user name, or a user
    /// with no assigned codes. An empty set is different and means the user sees nothing, because
    /// every assigned code no longer exists as a centre or group.
    /// </summary>
    public static HashSet<string>? LosQuePuedeVer(
        string? usuario, bool esAdministrador,
        IEnumerable<(string Usuario, string CodCentro)> asignados,
        IEnumerable<CentroDeCoste> centros,
        IEnumerable<GrupoDeCentros> grupos)
    {
        // Un administrador lo puede todo; que los centros de su usuario estén sin señalar, también.
        if (esAdministrador) return null;
        // A user name of only spaces counts as no user, and that leaves the user unrestricted.
        var u = (usuario ?? "").Trim();
        if (u.Length == 0) return null;

        var losSuyos = LosSuyos(u, asignados);
        if (losSuyos.Count == 0) return null;

        // Null inputs and null entries are dropped here so the lookups below never fail on them.
        var cs = (centros ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null).ToList();
        var gs = (grupos ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null).ToList();

        var puedeVer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A code is looked up as a centre first and only then as a group, so a code that names
        // both is treated as a single centre.
        foreach (var codigo in losSuyos)
        {
            // Un centro se elige uno a uno: solo ese.
            var centro = cs.FirstOrDefault(c =>
                string.Equals((c.CodCentro ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase));
            // The centre's own code is stored, trimmed, so later Contains checks match the master
            // data and not the assigned spelling.
            if (centro != null) { puedeVer.Add(centro.CodCentro.Trim()); continue; }

            // Un grupo, en cambio, no es un número: es la familia de centros que cuelga de él,
            // con los de sus grupos hijos, y eso se saca del maestro de centros. Si se eligió
            // uno, se le dan los suyos; el resto, no.
            if (gs.Any(g => string.Equals((g.CodGrupo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase)))
                foreach (var c in ReglasMaestroDeCentros.LosDeEsteGrupoYSusHijos(codigo, cs, gs))
                    puedeVer.Add((c.CodCentro ?? "").Trim());
        }
        // Codes are compared without case, so "c01" and "C01" count as the same centre.
        return puedeVer;
    }

    // Los centros —sellados o códigos sueltos— que se le han asignado a usuario.
    public static List<string> LosSuyos(string usuario, IEnumerable<(string Usuario, string CodCentro)> asignados)
    {
        // Blank codes and duplicates that differ only in case collapse to one entry, and the
        // result is sorted so it is stable between calls.
        var u = (usuario ?? "").Trim();
        return (asignados ?? Enumerable.Empty<(string, string)>())
            .Where(a => string.Equals((a.Usuario ?? "").Trim(), u, StringComparison.OrdinalIgnoreCase))
            .Select(a => (a.CodCentro ?? "").Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Se le sacan a la lista lo que no se puede ver: a quien no tiene asignado ningún centro,
    // no se le toca nada. Mientras quede al menos uno, sí.
    public static List<T> Solo<T>(HashSet<string>? puedeVer, IEnumerable<T>? cosas, Func<T, string?> suCentro)
    {
        // Null input gives an empty list, never null. The list is always a new copy, even when
        // nothing is filtered out.
        var todo = (cosas ?? Enumerable.Empty<T>()).ToList();
        if (puedeVer == null) return todo;
        // Items with a null or blank centre are removed whenever a restriction applies.
        return todo.Where(x => x != null && puedeVer.Contains((suCentro(x) ?? "").Trim())).ToList();
    }

    /// <summary>
    /// Text for the banner explaining the restriction. An empty string means there is no
    /// restriction to show. At most 12 codes are listed by name: with 15 codes the text shows the
    /// first 12 and then " y 3 más".
    /// </summary>
    public static string LoQueSeDice(HashSet<string>? puedeVer)
    {
        if (puedeVer == null) return "";
        if (puedeVer.Count == 0)
            return I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.1", "No ves ningún centro: los que tienes asignados ya no existen. Pide a un administrador que te los revise en Contabilidad → Analítica → Tramos, pendientes y cuadre → Centros por usuario.");
        var lista = puedeVer.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.2", "Solo ves {0}{1}{2}. Los totales son los de tus centros, no los de la empresa."),
            lista.Count == 1
                ? I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.3", "el centro ")
                : I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.4", "los centros "),
            string.Join(", ", lista.Take(12)),
            lista.Count > 12
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.5", " y {0} más"),
                    (lista.Count - 12).ToString(System.Globalization.CultureInfo.CurrentCulture))
                : "");
    }

    // El código que puede apuntar es uno de tipo C o G y existe. Lo que no, no se guarda.
    public static string PorQueNoSePuedeGuardar(string? usuario, bool loHaceUnAdministrador,
        IEnumerable<string> codigos, IEnumerable<CentroDeCoste> centros, IEnumerable<GrupoDeCentros> grupos)
    {
        // The administrator check comes before anything else, so a non-administrator never gets
        // told which codes are invalid.
        if (!loHaceUnAdministrador)
            return I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.6", "Solo un administrador puede decir qué centros ve cada usuario.");
        if ((usuario ?? "").Trim().Length == 0)
            return I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.7", "Elige el usuario.");

        // Centre codes and group codes share one set, so an assigned code is valid if it names
        // either one.
        var existen = new HashSet<string>(
            (centros ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null).Select(c => (c.CodCentro ?? "").Trim())
                .Concat((grupos ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null).Select(g => (g.CodGrupo ?? "").Trim())),
            StringComparer.OrdinalIgnoreCase);

        // Only the first unknown code is reported. Blank codes are skipped, not rejected.
        var malo = (codigos ?? Enumerable.Empty<string>())
            .Select(c => (c ?? "").Trim()).Where(c => c.Length > 0)
            .FirstOrDefault(c => !existen.Contains(c));
        if (malo != null)
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                I18n.LanguageService.T("Analitica.Regla.CentrosDelUsuario.8", "«{0}» no es ningún centro ni grupo de esta empresa."), malo);
        // An empty string means the assignment may be saved.
        return "";
    }
}
