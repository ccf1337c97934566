/*
 * Immutable record of one customer document: Numero and NumeroVisible kept apart, optional Fecha,
 * Total and Moneda.
 */
namespace SolvaDor.Shared.SoporteWhatsApp;

public sealed record DocumentoCliente(
    TipoDocumentoWhatsApp Tipo,
    string Seccion,
    string Numero,
    string NumeroVisible,
    DateTime? Fecha,
    decimal Total,
    string Moneda);
