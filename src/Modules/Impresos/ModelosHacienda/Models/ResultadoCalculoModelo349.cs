using System.Collections.Generic;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — MODELOS DE DOMINIO
//  Estructuras de datos que viajan entre el escaner, el calculador
//  fiscal y los generadores de ficheros AEAT. No contienen logica de
//  calculo: solo datos fiscales agregados (fase comun + 303/390/340…).
// ═══════════════════════════════════════════════════════════════════════

// ---------- Modelo 349 ----------

/// <summary>Una operacion intracomunitaria de la lista resumen del 349,
/// con su tercero, importe y clave de operacion.</summary>
public sealed class LineaResumen349
{
    public bool EsCliente { get; set; }
    public string CodTercero { get; set; } = string.Empty;
    public string NombreFiscal { get; set; } = string.Empty;
    public string Nif { get; set; } = string.Empty;
    public decimal Importe { get; set; }
    /// <summary>
    /// Operation key taken as stored; no format is checked here.
    /// </summary>
    public string ClaveOperacion { get; set; } = string.Empty;
}

/// <summary>Resultado del calculo del Modelo 349 (declaracion recapitulativa
/// de operaciones intracomunitarias): las operaciones, las lineas de
/// registro del fichero y sus totales.</summary>
public sealed class ResultadoCalculoModelo349
{
    public string NumeroDeclaracion { get; set; } = string.Empty;
    /// <summary>
    /// Stored as given by the calculation, not counted from Operaciones.
    /// </summary>
    public int NumDeclarantes { get; set; }
    public decimal ImporteTotal { get; set; }
    public List<string> LineasRegistro { get; } = new();
    public List<Incidencia> Incidencias { get; } = new();
    public List<LineaResumen349> Operaciones { get; } = new();
}
