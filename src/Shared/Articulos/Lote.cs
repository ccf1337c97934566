using System;

namespace SolvaDor.Shared.Articulos;

/// Un posible lote a consumir, con lo que queda en él.
public sealed record LoteDisponible(string Lote, decimal Cantidad, DateTime? Caducidad, DateTime? Entrada);

/// Un trozo de lote tomado para cubrir parte de la venta.
public sealed record TrozoDeLote(string Lote, decimal Cantidad);
