/*
 * Immutable data holders for CRM activities: the activity record, the values set when an activity
 * is completed, the outcome of a permission check with the field and reason for a refusal, and a
 * set of per-status counts. Every property is init-only, and string properties start as empty
 * strings rather than null.
 */
namespace SolvaDor.Shared.Crm;

/// <summary>
/// Datos de una actividad del CRM tal como los conoce la lógica de negocio.
/// </summary>
public sealed class ActividadDelCrm
{
    public int IdOportunidad { get; init; }
    public string CodCliente { get; init; } = "";
    public string NombreCliente { get; init; } = "";
    public string Asunto { get; init; } = "";
    public string Tipo { get; init; } = "";
    public string Estado { get; init; } = "";
    public string CerradoDelEstado { get; init; } = "";
    public DateTime? Fecha { get; init; }
    public DateTime? FechaVencimiento { get; init; }
    public bool Completada { get; init; }
    public DateTime? FechaCompletada { get; init; }
    public string Realiza { get; init; } = "";
    public string Crea { get; init; } = "";
    public int Prioridad { get; init; }
    public string Observaciones { get; init; } = "";
}

public sealed class CambioAlCompletar
{
    /// <summary>
    /// Starts as true, so an initializer that omits Completada still yields a completed change.
    /// </summary>
    public bool Completada { get; init; } = true;
    public DateTime FechaCompletada { get; init; }
    public string Estado { get; init; } = "";
}

public sealed class DecisionDeActividad
{
    public static DecisionDeActividad Si() => new() { SePuede = true };
    /// <summary>
    /// Si leaves Campo and Motivo empty; No fills both, so callers can point at the offending
    /// field.
    /// </summary>
    public static DecisionDeActividad No(string campo, string motivo) => new()
    {
        SePuede = false,
        Campo = campo,
        Motivo = motivo
    };

    public bool SePuede { get; init; }
    public string Motivo { get; init; } = "";
    public string Campo { get; init; } = "";
}

public sealed class ResumenDeActividades
{
    public int Pendientes { get; init; }
    public int Vencidas { get; init; }
    public int ParaHoy { get; init; }
    public int SinFecha { get; init; }
    public int Completadas { get; init; }
}
