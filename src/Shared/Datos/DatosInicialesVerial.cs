/*
 * Declares five immutable positional records for initial data, each getting value equality and
 * deconstruction from the compiler, with no logic of its own.
 */
namespace SolvaDor.Shared.Datos;

public sealed record CuentaInicial(
    string Codigo,
    string Titulo,
    string DebeHaber,
    bool CuentaExplotacion);

/// <summary>
/// Repeats the CuentaInicial fields and adds Marca instead of inheriting, because CuentaInicial is
/// sealed.
/// </summary>
public sealed record SubcuentaInicial(
    string Codigo,
    string Titulo,
    string DebeHaber,
    bool CuentaExplotacion,
    string Marca);

public sealed record ImpresoInicial(
    int TipoDoc,
    string Descripcion,
    string Documento);

public sealed record AlmacenInicial(
    string Codigo,
    string Descripcion);

public sealed record TipoNifInicial(
    string Codigo,
    string Descripcion);
