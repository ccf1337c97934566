using System;

namespace SolvaDor.Shared.Licencias;

/// <summary>
/// La situación de la licencia, la que manda: el aviso del marco, lo que se puede o no se puede hacer, y si hace falta
/// activar ya. No la mira cada vista por su cuenta, que es como se acaba contradiciendo.
/// </summary>
public sealed record SituacionLicencia(
    EstadoLicencia Estado,
    bool PuedeFacturar,
    bool SoloEntornoPruebas,
    DatosLicencia? Licencia,
    DateOnly? ActivacionHasta,
    string Mensaje)
{
    /// <summary>Hace falta activar en serio: con licencia y, o no hay activación todavía, o la que hay vence en menos de 30 días.</summary>
    public bool NecesitaActivar(DateOnly hoy) =>
        Licencia is not null
        && Estado is EstadoLicencia.Activa or EstadoLicencia.Demo or EstadoLicencia.PendienteActivar or EstadoLicencia.ActivacionCaducada or EstadoLicencia.VersionNoCubierta or EstadoLicencia.DemoCaducada
        && (ActivacionHasta is null || ActivacionHasta.Value.DayNumber - hoy.DayNumber < 30);
}
