using System;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — DECLARACION YA GENERADA
// ═══════════════════════════════════════════════════════════════════════

/// <summary>Datos de una declaracion ya generada: modelo, ejercicio,
/// periodo, tipo, numero de declaracion, registros, importe total,
/// fecha de generacion y ruta del fichero.</summary>
public sealed class DeclaracionGenerada
{
    public int Id { get; set; }
    public string Modelo { get; set; } = string.Empty;
    public string Ejercicio { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    /// <summary>
    /// A new declaration defaults to "Principal" instead of an empty type.
    /// </summary>
    public string Tipo { get; set; } = "Principal";
    public string NumeroDeclaracion { get; set; } = string.Empty;
    /// <summary>
    /// Only meaningful for a declaration that complements or replaces another; otherwise left
    /// empty.
    /// </summary>
    public string NumeroComplementaSustituye { get; set; } = string.Empty;
    public int NumRegistros { get; set; }
    public decimal ImporteTotal { get; set; }
    /// <summary>
    /// Default is DateTime.MinValue until a generation date is assigned.
    /// </summary>
    public DateTime FechaGeneracion { get; set; }
    public string RutaFichero { get; set; } = string.Empty;
}
