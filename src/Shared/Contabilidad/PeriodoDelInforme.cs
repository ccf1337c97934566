namespace SolvaDor.Shared.Contabilidad;

/// <summary>El periodo de un informe guardado.</summary>
public enum PeriodoDelInforme
{
    Fijo,
    MesEnCurso,
    MesPasado,
    TrimestreEnCurso,
    AnoEnCurso,
    AnoPasado,
}
