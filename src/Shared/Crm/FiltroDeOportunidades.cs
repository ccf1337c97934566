/*
 * Holds the criteria for the opportunity listing as an immutable record: every property is
 * init-only, so a changed filter is a new instance (for example through a with expression), and
 * two filters holding the same values compare equal.
 */
namespace SolvaDor.Shared.Crm;

/// <summary>Qué oportunidades pasan al listado y en qué orden (<see cref="ReglasListadoDeOportunidades"/>).</summary>
public sealed record FiltroDeOportunidades
{
    public string Usuario { get; init; } = "";
    public bool SoloMias { get; init; }
    public SituacionDeLaOportunidad Situacion { get; init; } = SituacionDeLaOportunidad.Todas;
    public bool SoloOlvidadas { get; init; }
    public bool IncluirArchivadas { get; init; }
    public string CodCliente { get; init; } = "";
    public string IdEstado { get; init; } = "";
    public string UsuarioResponsable { get; init; } = "";
    public string IdOrigen { get; init; } = "";
    public string CodRepresentante { get; init; } = "";
    public string Texto { get; init; } = "";
    /// <summary>
    /// Both date bounds are nullable, so a missing bound is null rather than a sentinel date.
    /// </summary>
    public DateTime? Desde { get; init; }
    public DateTime? Hasta { get; init; }
    public OrdenDelListado Orden { get; init; } = OrdenDelListado.LoQueCorreMasPrisa;
}

/// <summary>Abiertas, cerradas (ganadas o perdidas) o todas.</summary>
public enum SituacionDeLaOportunidad
{
    Todas,
    Abiertas,
    Cerradas,
}
