/*
 * Fixed-asset record with purchase, amortization, location and write-off data, plus links to the
 * purchase and payment journal entries and to an originating invoice. The computed flags are
 * read-only views over those fields. Clone copies every field, and since each one is a string or a
 * value type, the copy shares nothing mutable.
 */
using System;

namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class ActivoInmovilizado
{
    public string CodInventario { get; set; } = "";
    public string Seccion { get; set; } = "0";
    public string Documento { get; set; } = "";
    public DateTime? FechaCompra { get; set; }
    public string Proveedor { get; set; } = "";
    public string NumFactura { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal ImpCompra { get; set; }
    public DateTime? FechaInicio { get; set; }
    public int Meses { get; set; }
    public float Tipo { get; set; }
    public DateTime? FechaFin { get; set; }
    public string CodGrupo { get; set; } = "";
    public string SubInmovilizado { get; set; } = "";
    public string SubDotacion { get; set; } = "";
    public string SubAmortizacion { get; set; } = "";
    public string CodAlmacen { get; set; } = "";
    public string Ubicacion { get; set; } = "";
    public DateTime? FechaUltima { get; set; }
    public decimal ImpAmortizado { get; set; }
    public DateTime? FechaBaja { get; set; }
    public decimal ImpBaja { get; set; }
    public string CausaBaja { get; set; } = "";
    public int? AsientoCompra { get; set; }
    public DateTime? FechaAsientoCompra { get; set; }
    /// <summary>
    /// Both parts are needed. A null or non-positive entry number, or a missing entry date, means
    /// no purchase entry, so AsientoCompra 0 with a date still gives false.
    /// </summary>
    public bool TieneAsientoDeCompra => AsientoCompra is > 0 && FechaAsientoCompra.HasValue;
    public int? AsientoPago { get; set; }
    public DateTime? FechaAsientoPago { get; set; }
    public bool TienePago => AsientoPago is > 0 && FechaAsientoPago.HasValue;
    public string NOrdenFactura { get; set; } = "";
    /// <summary>
    /// A NOrdenFactura made only of whitespace counts as having no invoice.
    /// </summary>
    public bool VieneDeUnaFactura => !string.IsNullOrWhiteSpace(NOrdenFactura);
    /// <summary>
    /// Any FechaBaja value marks the asset as written off, whatever ImpBaja holds.
    /// </summary>
    public bool EstaDeBaja => FechaBaja.HasValue;
    public ActivoInmovilizado Clone() => (ActivoInmovilizado)MemberwiseClone();
}
