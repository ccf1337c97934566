/*
 * Declares two settings holders whose properties can be set only in an object initializer; the
 * first describes a copy's source company, database and program, the second a restore's
 * destination.
 */
using System.IO.Compression;
using Npgsql;

namespace SolvaDor.Modules.BaseDatos.Services;

public sealed class OrigenCopia
{
    public bool EsPostgres { get; init; }
    /// <summary>
    /// Like every string property here, this defaults to empty, so an unset value reads as an empty
    /// string rather than null.
    /// </summary>
    public string CodigoEmpresa { get; init; } = "";
    public string NombreEmpresa { get; init; } = "";
    public string CarpetaEmpresa { get; init; } = "";
    public string RutaBaseDatosAccess { get; init; } = "";
    public string BaseDatosPostgres { get; init; } = "";
    public string RutaPermisos { get; init; } = "";
    public string CarpetaPrograma { get; init; } = "";
    public string Usuario { get; init; } = "";
    public string VersionPrograma { get; init; } = "";
}

public sealed class DestinoRestauracion
{
    public bool RestaurarCatalogoYConfiguracion { get; init; }
    public string CarpetaEmpresa { get; init; } = "";
    public string CarpetaPrograma { get; init; } = "";
}
