/*
 * Declares immutable positional records with value equality that hold demonstration data for
 * representatives, families, subfamilies and articles, linked only through string codes.
 */
namespace SolvaDor.Shared.Datos;

public sealed record RepresentanteDemostracion(
    string Codigo,
    string Nombre,
    string Nif,
    decimal Comision,
    string BaseComision
);

public sealed record FamiliaDemostracion(
    string Codigo,
    string Descripcion
);

public sealed record SubFamiliaDemostracion(
    string Codigo,
    string Descripcion
);

/// <summary>
/// Family, subfamily and supplier are referenced by code strings, so nothing here checks that those
/// codes exist.
/// </summary>
public sealed record ArticuloDemostracion(
    string Codigo,
    string Descripcion,
    string CodFamilia,
    string CodSubFamilia,
    string CodIva,
    string CodProveedor,
    string TipoArticulo,
    decimal PrecioCoste,
    decimal Pvp1,
    decimal Pvp2,
    decimal Pvp3,
    decimal Pvp4,
    bool Stockable
);
