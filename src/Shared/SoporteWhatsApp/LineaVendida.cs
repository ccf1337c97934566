/*
 * Immutable record of one sold line; BaseImponible and Fecha are nullable, so either may be
 * absent.
 */
namespace SolvaDor.Shared.SoporteWhatsApp;

public sealed record LineaVendida(
    string CodArticulo,
    string Descripcion,
    decimal Cantidad,
    decimal Precio,
    decimal Descuento1,
    decimal? BaseImponible,
    DateTime? Fecha,
    string NumeroAlbaran,
    string Moneda);
