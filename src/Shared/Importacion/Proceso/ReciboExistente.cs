using SolvaDor.Shared.Importacion.Destinos;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Un recibo ya existente: dónde está, cuándo vence y cuánto debe.
/// </summary>
public sealed record ReciboExistente(
    string Tercero, string Seccion, string NumFactura, long NumRecibo,
    DateTime? Vencimiento, decimal Importe);
