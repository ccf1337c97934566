namespace SolvaDor.Shared.Licencias;

/// <summary>
/// En qué está la licencia del programa, según <see cref="ReglasLicencia.Evaluar"/>.
/// </summary>
public enum EstadoLicencia
{
    /// <summary>Sin licencia: versión gratuita, que no emite facturas de cliente.</summary>
    SinLicencia,
    /// <summary>El texto guardado no es una licencia válida.</summary>
    NoValida,
    /// <summary>Hay licencia pero falta activarla en este equipo.</summary>
    PendienteActivar,
    /// <summary>La activación de este equipo ha vencido.</summary>
    ActivacionCaducada,
    /// <summary>La licencia no cubre esta versión del programa.</summary>
    VersionNoCubierta,
    /// <summary>La demostración ha terminado.</summary>
    DemoCaducada,
    /// <summary>Demostración en vigor.</summary>
    Demo,
    /// <summary>Licencia activa.</summary>
    Activa
}
