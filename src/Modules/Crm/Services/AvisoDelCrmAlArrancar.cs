/*
 * Decides the CRM notice shown at startup and keeps, in static state, the single company it was
 * last marked as shown for. Calcular never marks anything itself, so a caller must call Apuntar
 * after showing the notice, or the next Calcular for that company will compute it again. Any
 * failure is logged and yields a silent notice.
 */
using System;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Crm.Services;

/// <summary>
/// Calcula el aviso del CRM al arrancar, una sola vez por empresa.
/// </summary>
public static class AvisoDelCrmAlArrancar
{
    /// <summary>
    /// Holds only the last company passed to Apuntar, trimmed; empty means none yet, so switching
    /// to another company and back makes the notice due again.
    /// </summary>
    private static string _ensenadoPara = "";

    public static bool YaSeEnseno(string empresa)
    {
        // The length check comes first, so an empty or null company never matches; after Apuntar("
        // ab "), a call with "AB" returns true.
        return _ensenadoPara.Length > 0 && string.Equals(_ensenadoPara, (empresa ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static void Apuntar(string empresa)
    {
        _ensenadoPara = (empresa ?? "").Trim();
    }

    public static AvisoDelCrm Calcular(string usuario, string empresa, DateTime ahora)
    {
        try
        {
            if (YaSeEnseno(empresa)) return AvisoDelCrm.Callado();
            var repositorio = new AccessCrmPipelineRepository();
            var actividades = repositorio.ActividadesDelCrm(null);
            var olvidadas = CuantasOlvidadas(repositorio, usuario, ahora);
            return ReglasAvisoDelCrm.Decidir(actividades, olvidadas, usuario, ahora, false);
        }
        catch (Exception exc)
        {
            // Any exception, including one from the repository or the rules, becomes a silent
            // notice so startup carries on.
            IncidenciaHelper.Registrar("No se ha podido calcular el aviso del CRM al arrancar, así que puede haber actividades vencidas sin avisar. Motivo: " + exc.GetType().Name + ": " + exc.Message);
            return AvisoDelCrm.Callado();
        }
    }

    /// <summary>Cuántas oportunidades entran en el filtro de las olvidadas.</summary>
    private static int CuantasOlvidadas(AccessCrmPipelineRepository repositorio, string usuario, DateTime ahora)
    {
        var oportunidades = repositorio.ObtenerParaElListado();
        // With no opportunities the pipeline states are never loaded.
        if (oportunidades.Count == 0) return 0;
        var estados = repositorio.ObtenerEstadosDelPipeline();
        var criterio = ReglasListadoDeOportunidades.FiltroDeLasOlvidadas(usuario);
        return ReglasListadoDeOportunidades.Filtrar(oportunidades, estados, criterio, ahora).Count;
    }
}
