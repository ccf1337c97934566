using System;

namespace SolvaDor.Shared.Licencias;

/// <summary>Los datos de una activación, ya verificada su firma: a qué licencia y a qué equipo están atados, y hasta cuándo vale.</summary>
/// <param name="Kid">Qué clave la firmó.</param>
/// <param name="Licencia">La licencia a la que está atada.</param>
/// <param name="Huella">La huella del equipo.</param>
/// <param name="Equipo">Su nombre, por si hay que distinguir equipos.</param>
/// <param name="ValidaHasta">Hasta cuándo vale la activación.</param>
/// <param name="Emitida">Cuándo se emitió.</param>
public sealed record DatosActivacion(
    string Kid,
    string Licencia,
    string Huella,
    string Equipo,
    DateOnly ValidaHasta,
    DateTimeOffset Emitida);
