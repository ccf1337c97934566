namespace SolvaDor.Shared.Datos;

/// <summary>Línea de la demostración.</summary>
public sealed record LineaDemostracion(
    int NumLinea,
    string CodArticulo,
    string Descripcion,
    decimal Cantidad,
    decimal Precio,
    decimal Descuento,
    string? CodIva,
    decimal PorcentajeIva,
    decimal ImporteBruto,
    decimal ImporteDescuento,
    decimal BaseImponible,
    decimal CuotaIva,
    decimal Total);

/// <summary>Un tramo de IVA: base, tipo y cuota.</summary>
public sealed record TramoIvaDemostracion(
    decimal Base,
    decimal Porcentaje,
    decimal Cuota,
    decimal PorcentajeRecargo = 0m,
    decimal CuotaRecargo = 0m);
