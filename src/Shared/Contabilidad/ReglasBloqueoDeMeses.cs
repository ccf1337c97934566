using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Reglas puras del bloqueo de meses de la analítica: hasta qué mes está bloqueada, cómo se guarda,
/// y por qué no se puede tocar la analítica de una fecha o de un periodo que cae en un mes bloqueado.
///
/// BLOQUEADO, no CERRADO: el bloqueo guarda solo el último mes bloqueado, así que se puede volver a
/// abrir moviéndolo hacia atrás.
/// </summary>
public static class ReglasBloqueoDeMeses
{
    /// <summary>
    /// Clave del parámetro donde vive el bloqueo: el último MES bloqueado, en formato yyyy-MM.</summary>
    public const string ClaveDelParametro = "BloqueadaHasta";

    /// <summary>El último mes bloqueado que hay guardado, o null si el texto está en blanco o no se
    /// entiende como un mes. Nunca se rompe.</summary>
    public static DateTime? ElUltimoMesBloqueado(string? valorGuardado)
    {
        // Null and blank both mean nothing is locked, so a missing parameter and an emptied one
        // behave the same.
        var t = (valorGuardado ?? "").Trim();
        if (t.Length == 0)
            return null;
        // The value is normalised to day 1 so that every later comparison works on whole months.
        // An unparseable text such as "2026-13" yields null rather than throwing.
        return DateTime.TryParseExact(t, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? new DateTime(d.Year, d.Month, 1)
            : null;
    }

    /// <summary>Lo que se guarda: el mes en formato yyyy-MM, o en blanco que es «no hay nada bloqueado».</summary>
    public static string ComoSeGuarda(DateTime? ultimoMes) =>
        ultimoMes.HasValue ? ultimoMes.Value.ToString("yyyy-MM", CultureInfo.InvariantCulture) : "";

    /// <summary>El último día del mes bloqueado, o null si no hay nada bloqueado.</summary>
    public static DateTime? ElUltimoDiaBloqueado(DateTime? ultimoMes)
    {
        if (!ultimoMes.HasValue)
            return null;
        // The last locked day is the first of the next month minus one day. For example, a lock up
        // to 2024-02 gives 29 Feb 2024.
        return new DateTime(ultimoMes.Value.Year, ultimoMes.Value.Month, 1).AddMonths(1).AddDays(-1);
    }

    /// <summary>¿Esta fecha está en un mes bloqueado?</summary>
    public static bool EstaBloqueada(DateTime fecha, DateTime? ultimoMes)
    {
        var hasta = ElUltimoDiaBloqueado(ultimoMes);
        // Only the date part is compared, so any time on the last locked day still counts as
        // locked.
        return hasta.HasValue && fecha.Date <= hasta.Value;
    }

    /// <summary>Por qué no se puede tocar la analítica de un apunte con esta fecha en el bloqueo vigente,
    /// o vacío si se puede. Nombra el mes del apunte y el último mes bloqueado.</summary>
    public static string PorQueNoSePuede(DateTime fecha, DateTime? ultimoMes)
    {
        if (!EstaBloqueada(fecha, ultimoMes))
            return "";
        // The null-forgiving operator is sound here because EstaBloqueada just returned true,
        // which requires ultimoMes to have a value.
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.BloqueoDeMeses.1", "La analítica de {0} está bloqueada (está bloqueada hasta {1} incluido), y esto la cambiaría. Si hay que cambiarla, desbloquéala en Contabilidad → Analítica → Tramos, pendientes y cuadre → «Bloqueo de meses»."), ComoSeDiceElMes(fecha), ComoSeDiceElMes(ultimoMes!.Value));
    }

    /// <summary>Por qué no se puede imputar un PERIODO que empieza en un mes bloqueado, o vacío si se
    /// puede. Si el periodo entero cae en lo bloqueado, se ofrece también desbloquear esos meses.</summary>
    public static string PorQueNoSePuedeEnElPeriodo(DateTime desde, DateTime hasta, DateTime? ultimoMes)
    {
        // Only the start of the period is checked. A period that starts after the lock is allowed
        // whatever its end date.
        if (!EstaBloqueada(desde, ultimoMes))
            return "";
        // This is the first open day. For example, a lock up to 2024-05 gives 1 Jun 2024, which is
        // offered as the earliest valid «desde».
        var lunes = ElUltimoDiaBloqueado(ultimoMes)!.Value.AddDays(1);
        // Unlocking is suggested only when the whole period ends before the first open day.
        // Otherwise moving «desde» is enough.
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.BloqueoDeMeses.2", "El periodo empieza en un mes con la analítica bloqueada (está bloqueada hasta {0} incluido). Pon el «desde» a partir del {1}{2}"), ComoSeDiceElMes(ultimoMes!.Value), lunes.ToString("d", CultureInfo.CurrentCulture), hasta.Date < lunes ? LanguageService.T("Analitica.Regla.BloqueoDeMeses.3", ", o desbloquea esos meses.") : ".");
    }

    /// <summary>Si lo que se escribiría cambia la analítica que hay. Se comparan las imputaciones que no
    /// son de reparto por su eje, centro, importe y fecha analítica, sin importar el orden.</summary>
    public static bool CambiaLaAnalitica(IEnumerable<(int, ImputacionAnalitica)> lasQueHay, IEnumerable<(int, ImputacionAnalitica)> lasQueSeEscribirian)
    {
        // Each imputation becomes an order-independent fingerprint of
        // index|axis|centre|amount|date. Codes are trimmed and upper-cased, and the amount is
        // rounded to 2 decimals, so " a1 " with 10.004 matches "A1" with 10.00. Reparto entries
        // and null imputations are ignored. A null sequence counts as empty.
        static List<string> huellas(IEnumerable<(int, ImputacionAnalitica)> x) => (x ?? []).Where(p => p.Item2 is not null && p.Item2.Origen != OrigenDeLaImputacion.Reparto).Select(p => p.Item1.ToString(CultureInfo.InvariantCulture) + "|" + (p.Item2.CodEje ?? "").Trim().ToUpperInvariant() + "|" + (p.Item2.CodCentro ?? "").Trim().ToUpperInvariant() + "|" + Math.Round(p.Item2.Importe, 2).ToString("0.00", CultureInfo.InvariantCulture) + "|" + (p.Item2.FechaAnalitica?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "")).OrderBy(s => s, StringComparer.Ordinal).ToList();
        // Duplicates matter: two identical imputations against one differ from a single one.
        return !huellas(lasQueHay).SequenceEqual(huellas(lasQueSeEscribirian));
    }

    /// <summary>Por qué no se puede dejar bloqueado un mes que todavía no ha terminado, o vacío.</summary>
    public static string PorQueNoSePuedeBloquear(DateTime mes, DateTime hoy)
    {
        var enElQueEmpieza = new DateTime(mes.Year, mes.Month, 1);
        var mesDeHoy = new DateTime(hoy.Year, hoy.Month, 1);
        // The current month and any later month are refused. Only months strictly before today's
        // month can be locked.
        return enElQueEmpieza >= mesDeHoy
            ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.BloqueoDeMeses.4", "{0} todavía no ha terminado: solo se bloquean meses ya cerrados."), ComoSeDiceElMes(enElQueEmpieza))
            : "";
    }

    /// <summary>Los meses que se ofrecen: los 24 anteriores al actual, del más reciente al más antiguo, y
    /// el último bloqueado aunque se salga de ese margen.</summary>
    public static List<DateTime> LosMesesQueSeOfrecen(DateTime hoy, DateTime? ultimoMes)
    {
        var meses = new List<DateTime>();
        // The list starts with the previous month, because the current month cannot be locked.
        var mes = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        for (var i = 0; i < 24; i++) { meses.Add(mes); mes = mes.AddMonths(-1); }
        // The stored month is always day 1, so Contains compares it with the generated months
        // exactly. When it is out of range it is appended at the end, after the oldest month.
        if (ultimoMes.HasValue && !meses.Contains(ultimoMes.Value.Date))
            meses.Add(ultimoMes.Value.Date);
        return meses;
    }

    /// <summary>Cómo está el bloqueo, para el aviso: hasta qué mes está bloqueada la analítica y, si los hay,
    /// cuántos apuntes quedan sin imputar en los meses bloqueados
    /// (<paramref name="pendientesEnLoBloqueado"/>), que ya no se pueden imputar sin desbloquear.</summary>
    public static string ComoEsta(DateTime? ultimoMes, int pendientesEnLoBloqueado)
    {
        if (!ultimoMes.HasValue)
            return LanguageService.T("Analitica.Regla.BloqueoDeMeses.5", "No hay ningún mes bloqueado: la analítica de cualquier fecha se puede cambiar.");
        var texto = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.BloqueoDeMeses.6", "La analítica está bloqueada hasta {0} incluido: ni los asientos de esos meses que la cambiarían, ni las reglas, ni los repartos, ni el cambio masivo pueden tocarla."), ComoSeDiceElMes(ultimoMes.Value));
        // The pending count is appended only when it is positive. Zero or negative values leave
        // the plain message.
        if (pendientesEnLoBloqueado > 0)
            texto += string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.BloqueoDeMeses.7", " Ojo: en esos meses quedan {0} apunte(s) pendientes de imputar, que ya no se pueden imputar sin desbloquear."), pendientesEnLoBloqueado.ToString(CultureInfo.CurrentCulture));
        return texto;
    }

    /// <summary>El mes como se dice, «mayo de 2026».</summary>
    public static string ComoSeDiceElMes(DateTime mes) => mes.ToString("Y", CultureInfo.CurrentCulture);
}
