namespace SolvaDor.Shared.Fiscal;

/// <summary>Gravedad de un problema de la revisión de NIF.</summary>
public enum GravedadRevision
{
    Aviso,
    Error,
}
