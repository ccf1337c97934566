/*
 * Immutable record of one pending receipt: invoice numbers, optional FechaVencimiento, Importe and
 * Moneda.
 */
namespace SolvaDor.Shared.SoporteWhatsApp;

public sealed record ReciboPendiente(
    string NumeroFactura,
    string NumeroVisible,
    DateTime? FechaVencimiento,
    decimal Importe,
    string Moneda);
