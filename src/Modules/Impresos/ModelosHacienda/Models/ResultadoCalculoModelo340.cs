using System.Collections.Generic;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — MODELOS DE DOMINIO
//  Estructuras de datos que viajan entre el escaner, el calculador
//  fiscal y los generadores de ficheros AEAT. No contienen logica de
//  calculo: solo datos fiscales agregados (fase comun + 303/390/340…).
// ═══════════════════════════════════════════════════════════════════════

// ---------- Modelo 340 ----------

/// <summary>Resultado del calculo del Modelo 340 (libro registro de IVA):
/// numero de declaracion, totales, lineas de registro e incidencias.</summary>
public sealed class ResultadoCalculoModelo340
{
    public string NumeroDeclaracion { get; set; } = string.Empty;
    /// <summary>
    /// Set by the calculation; this class does not tie it to the count of LineasRegistro.
    /// </summary>
    public int NumRegistros { get; set; }
    public decimal TotalBaseImponible { get; set; }
    public decimal TotalCuotaIva { get; set; }
    public decimal TotalFacturas { get; set; }
    /// <summary>
    /// Text lines of the output file, kept in the order they were added.
    /// </summary>
    public List<string> LineasRegistro { get; } = new();
    public List<Incidencia> Incidencias { get; } = new();
}
