/*
 * Decides whether, after a print's query fails, the whole table may be read instead. It may not
 * when the failed SQL has a WHERE or when ConsultaQueSumaVentas.Agrega reports true. It also may
 * not when any condition is Parametro or Pregunta, or when CondicionFijaDelImpreso.Aplica accepts
 * it.
 */
using System.Text.RegularExpressions;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Engine;

public static class ReglaDelRespaldoDeImpreso
{
    public static bool PuedeLeerLaTablaEntera(string? sqlQueHaFallado, IEnumerable<LegacyCondition> condiciones)
    {
        if (Regex.IsMatch(sqlQueHaFallado ?? string.Empty, @"\bWHERE\b", RegexOptions.IgnoreCase))
            return false;

        if (ConsultaQueSumaVentas.Agrega(sqlQueHaFallado)) return false;

        return !condiciones.Any(c =>
            c.Type is LegacyConditionType.Parametro or LegacyConditionType.Pregunta
            || CondicionFijaDelImpreso.Aplica(c));
    }
}
