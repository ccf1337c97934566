namespace SolvaDor.Shared.Datos;

// Una fila de tarifa: para un artículo, una subfamilia o una familia, con su precio, su comisión
// y su descuento de línea.
public sealed record FilaDeTarifa(string CodArticulo, string CodFamilia, string CodSubFamilia,
    string Precio, string Comision, string DtoLinea);
