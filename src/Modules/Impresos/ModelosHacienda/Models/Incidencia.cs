namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — TIPO COMUN A TODOS LOS MODELOS
//  (303/390/340/347/349/111).
// ═══════════════════════════════════════════════════════════════════════

/// <summary>Una advertencia no bloqueante surgida durante el calculo,
/// que se informa sin interrumpir el resto del proceso.</summary>
public sealed record Incidencia(string Mensaje);
