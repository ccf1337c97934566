using System.Collections.Generic;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — MODELOS DE DOMINIO
//  Estructuras de datos que viajan entre el escaner, el calculador
//  fiscal y los generadores de ficheros AEAT. No contienen logica de
//  calculo: solo datos fiscales agregados (fase comun + 303/390/340…).
// ═══════════════════════════════════════════════════════════════════════

// ---------- Modelo 347 ----------

/// <summary>Un cliente o proveedor de la lista resumen del 347, con su
/// importe anual y su desglose por trimestres.</summary>
public sealed class LineaResumen347
{
    public bool EsCliente { get; set; }
    public string CodTercero { get; set; } = string.Empty;
    public string NombreFiscal { get; set; } = string.Empty;
    public string Nif { get; set; } = string.Empty;
    public decimal ImporteAnual { get; set; }
    /// <summary>
    /// Four quarters, index 0 to 3; the slots may be changed but the array cannot be replaced.
    /// </summary>
    public decimal[] Trimestres { get; } = new decimal[4];
    /// <summary>
    /// Amount received in cash, held apart from the yearly and quarterly totals.
    /// </summary>
    public decimal ImporteMetalico { get; set; }
    // Parte del importe que corresponde a operaciones sobre inmuebles,
    // anual y por trimestres.
    public decimal ImporteInmueblesAnual { get; set; }
    /// <summary>
    /// Same four-slot layout as Trimestres, for the property part only.
    /// </summary>
    public decimal[] TrimestresInmuebles { get; } = new decimal[4];
}

/// <summary>Resultado del calculo del Modelo 347 (declaracion de operaciones
/// con terceras personas): la lista resumen de clientes y proveedores,
/// las lineas de registro del fichero y sus totales.</summary>
public sealed class ResultadoCalculoModelo347
{
    public string NumeroDeclaracion { get; set; } = string.Empty;
    /// <summary>
    /// Stored as given by the calculation, not derived from the Clientes or Proveedores lists.
    /// </summary>
    public int NumRegistros { get; set; }
    public decimal ImporteTotalAnual { get; set; }
    public List<string> LineasRegistro { get; } = new();
    public List<Incidencia> Incidencias { get; } = new();
    public List<LineaResumen347> Clientes { get; } = new();
    public List<LineaResumen347> Proveedores { get; } = new();
}
