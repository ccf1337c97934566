/*
 * Holds one recorded change to an apunte's analytics as immutable before-and-after pairs for the
 * analytic date, Meses, centre and reparto, identified by FechaAsiento, Asiento, Seccion and
 * Apunte.
 */
using System;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Un cambio registrado en la fecha analítica, el centro o el reparto de un apunte.
/// </summary>
public sealed class CambioDeAnalitica
{
    public int IdHistorial { get; init; }
    public DateTime? Cuando { get; init; }
    public DateTime FechaAsiento { get; init; }
    public int Asiento { get; init; }
    public int Seccion { get; init; }
    public int Apunte { get; init; }
    public DateTime? FechaAnaliticaAnterior { get; init; }
    public DateTime? FechaAnaliticaNueva { get; init; }
    public int MesesAnterior { get; init; }
    public int MesesNuevo { get; init; }
    public PorQueCambioLaAnalitica? Motivo { get; init; }
    /// <summary>
    /// These text fields start as "" instead of null, so an unset value reads as empty.
    /// </summary>
    public string Usuario { get; init; } = "";
    public string CodEje { get; init; } = "";
    public string CentroAnterior { get; init; } = "";
    public string CentroNuevo { get; init; } = "";
    public string RepartoAnterior { get; init; } = "";
    public string RepartoNuevo { get; init; } = "";
}
