using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — MODELOS DE DOMINIO
//  Estructuras de datos que viajan entre el escaner, el calculador
//  fiscal y los generadores de ficheros AEAT. No contienen logica de
//  calculo: solo datos fiscales agregados (fase comun + 303/390/340…).
// ═══════════════════════════════════════════════════════════════════════

// ---------- Modelo 111 (Retenciones IRPF) ----------

/// <summary>Un perceptor de rendimientos con retencion de IRPF: el
/// proveedor, su base de retenciones y el total retenido.</summary>
public sealed class LineaPerceptor111
{
    public string CodProveedor { get; set; } = string.Empty;
    public string NombreFiscal { get; set; } = string.Empty;
    public string Nif { get; set; } = string.Empty;
    public decimal BaseRetenciones { get; set; }
    public decimal TotalRetenido { get; set; }
}

/// <summary>Resultado del calculo del Modelo 111 (retenciones e ingresos a
/// cuenta del IRPF): una linea por perceptor y los totales que se
/// derivan de ellas.</summary>
public sealed class ResultadoCalculoModelo111
{
    public List<LineaPerceptor111> Perceptores { get; } = new();
    public List<Incidencia> Incidencias { get; } = new();

    // Solo cuentan los perceptores con retencion; las sumas abarcan todas las lineas.
    public int NumeroPerceptores => Perceptores.Count(p => p.TotalRetenido != 0);
    /// <summary>
    /// Recomputed from the list each time it is read; an empty list gives 0.
    /// </summary>
    public decimal BaseTotal => Perceptores.Sum(p => p.BaseRetenciones);
    public decimal RetencionesTotal => Perceptores.Sum(p => p.TotalRetenido);
}
