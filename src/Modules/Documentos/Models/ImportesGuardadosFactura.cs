/*
 * Read-only snapshot of the amounts stored on an existing invoice: discounts, IRPF, retención de
 * garantía, the total and its IVA tramos as TramoIvaGuardado records.
 */
using System;
using System.Collections.Generic;

namespace SolvaDor.Modules.Documentos.Models;

/// <summary>
/// Importes guardados de una factura existente.
/// </summary>
public sealed class ImportesGuardadosFactura
{
    public decimal Descuento1 { get; init; }
    public decimal Descuento2 { get; init; }
    public decimal Descuento3 { get; init; }
    public decimal TotalDescuentoComercial { get; init; }
    public decimal DescuentoPP { get; init; }
    public decimal TotalDescuentoPP { get; init; }
    public decimal PorcentajeIrpf { get; init; }
    public decimal TotalIrpf { get; init; }
    public decimal PorcentajeRetencionGarantia { get; init; }
    public decimal TotalRetencionGarantia { get; init; }
    public decimal Total { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an object built without tramos enumerates as empty.
    /// </summary>
    public IReadOnlyList<TramoIvaGuardado> Tramos { get; init; } = Array.Empty<TramoIvaGuardado>();
}
