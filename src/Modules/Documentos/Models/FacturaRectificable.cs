/*
 * Carries the data used to rectify an invoice. FacturaRectificable presents the original invoice
 * with its tramos, SolicitudRectificativa holds what is asked to be credited, and
 * ResultadoRectificativa returns the number, total and optional asiento that were created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Modules.Documentos.Services;

namespace SolvaDor.Modules.Documentos.Models;

/// <summary>Presentación de una factura origen para poder rectificarla.</summary>
public sealed class FacturaRectificable
{
    public string CodCliente { get; init; } = "";
    public string NombreFiscal { get; init; } = "";
    public string Seccion { get; init; } = "0";
    public string NumFactura { get; init; } = "";
    public DateTime? FechaFactura { get; init; }
    public decimal Total { get; init; }
    public decimal PorcentajeIrpf { get; init; }
    public decimal Irpf { get; init; }
    public bool Contabilizada { get; init; }
    /// <summary>
    /// Recomputed from Tramos on each read; with no tramos it is 0.
    /// </summary>
    public decimal BaseOriginal => Tramos.Sum(t => t.Base);
    public List<CalculoRectificativa.TramoOriginal> Tramos { get; init; } = [];
    public bool PuedeSaberRectificacionesPrevias { get; init; } = true;
    /// <summary>
    /// True when any tramo has a nonzero YaRectificado; the default empty Tramos gives false.
    /// </summary>
    public bool TieneRectificacionesPrevias => Tramos.Any(t => t.YaRectificado != 0);
}

/// <summary>Lo que pide el usuario: un abono total o parcial de unas bases concretas.</summary>
public sealed class SolicitudRectificativa
{
    public string CodCliente { get; init; } = "";
    public string NumFacturaOriginal { get; init; } = "";
    public string Seccion { get; init; } = "0";
    /// <summary>
    /// DateTime.Today is read when the object is built, so a request created just before midnight
    /// keeps that day.
    /// </summary>
    public DateTime Fecha { get; init; } = DateTime.Today;
    /// <summary>
    /// Holds an amount for each int key and starts as an empty dictionary.
    /// </summary>
    public Dictionary<int, decimal> BasesARectificar { get; init; } = [];
    public bool Total { get; init; }
    public string Clave { get; init; } = "R1";
    public string Motivo { get; init; } = "";
    public bool DevolverStock { get; init; }
}

public sealed class ResultadoRectificativa
{
    public int Numero { get; init; }
    public decimal Total { get; init; }
    /// <summary>
    /// Nullable, so a result can carry no asiento.
    /// </summary>
    public int? Asiento { get; init; }
    public string Seccion { get; init; } = "0";
    public string Mensaje { get; init; } = "";
}
