/*
 * Three plain data classes with no behaviour, differing only in whether they can be changed after
 * construction.
 */
using System;
using System.Text.Json.Serialization;

namespace SolvaDor.Modules.Proveedores.Models;

/// <summary>
/// Init-only properties fix each value once the object initializer ends, and strings default to
/// empty rather than null.
/// </summary>
public sealed class ProveedorEncontradoPorNif
{
public string Codigo { get; init; } = string.Empty;

public string Nif { get; init; } = string.Empty;

public string Nombre { get; init; } = string.Empty;

public string NombreFiscal { get; init; } = string.Empty;

public bool UsaIrpf { get; init; }

/// <summary>
/// Stored as text, not a numeric type, and empty by default.
/// </summary>
public string PorcentajeIrpf { get; init; } = string.Empty;

public string Contrapartida { get; init; } = string.Empty;

public bool ReEquivalencia { get; init; }
}

public class Proveedor
{
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
}

public class ProveedorDocumentoResumen
{
    public string Tipo { get; set; } = "";
    public string Seccion { get; set; } = "";
    public string Numero { get; set; } = "";
    public string NumeroRelacionado { get; set; } = "";
    /// <summary>
    /// Both dates are nullable, so a missing date reads as null, not DateTime.MinValue.
    /// </summary>
    public DateTime? Fecha { get; set; }
    public DateTime? FechaRelacionada { get; set; }
    public string CodProveedor { get; set; } = "";
    public decimal Total { get; set; }
    public decimal BaseImponible { get; set; }
    public decimal CuotaIva { get; set; }
    public string Estado { get; set; } = "";
    public bool Facturado { get; set; }
    public bool Pagado { get; set; }
    public string Observaciones { get; set; } = "";
}
