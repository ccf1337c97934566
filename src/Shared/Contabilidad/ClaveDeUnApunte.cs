using System;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La clave de un apunte: fecha del asiento, asiento, sección y apunte. <see cref="De"/>
/// normaliza la fecha al día, para que una diferencia de hora no dé un apunte distinto.
/// </summary>
public readonly record struct ClaveDeUnApunte(
    DateTime FechaAsiento, int Asiento, int Seccion, int Apunte)
{
    /// <summary>
    /// Two keys built with De match when entry dates differ only in time; keys built with the
    /// constructor keep the time and would not.
    /// </summary>
    public static ClaveDeUnApunte De(DateTime fechaAsiento, int asiento, int seccion, int apunte) =>
        new(fechaAsiento.Date, asiento, seccion, apunte);
}
