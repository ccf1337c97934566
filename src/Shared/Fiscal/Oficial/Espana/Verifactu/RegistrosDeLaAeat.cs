using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Un registro de facturación tal como consta en los libros de la AEAT, según lo devuelve
/// la consulta de facturas VERI*FACTU.
/// </summary>
public sealed class RegistroEnAeat
{
    public string IdEmisorFactura { get; init; } = "";
    public string NumSerieFactura { get; init; } = "";
    public string FechaExpedicion { get; init; } = "";
    public string TipoFactura { get; init; } = "";
    public decimal CuotaTotal { get; init; }
    public decimal ImporteTotal { get; init; }
    public string FechaHoraGeneracion { get; init; } = "";
    public string Huella { get; init; } = "";
    public string HuellaAnterior { get; init; } = "";
    public string NumSerieAnterior { get; init; } = "";
    public string FechaAnterior { get; init; } = "";

    /// <summary>
    /// Estado del registro en los libros, TAL CUAL lo escribe la AEAT: «Correcto»,
    /// «Anulado», «Aceptado con errores».
    /// </summary>
    public string Estado { get; init; } = "";

    // --- El bloque SistemaInformatico del registro ---
    public string NumeroInstalacion { get; init; } = "";
    public string IdSistemaInformatico { get; init; } = "";
    public string VersionSif { get; init; } = "";

    public string NombreProductor { get; init; } = "";
    public string NifProductor { get; init; } = "";
    public string NombreSistemaInformatico { get; init; } = "";

    // --- Datos de la presentación y del error, si lo hubo ---
    public string TimestampPresentacion { get; init; } = "";
    public string IdPeticion { get; init; } = "";
    public string CodigoError { get; init; } = "";
    public string DescripcionError { get; init; } = "";

    /// <summary>¿Trae datos del bloque SistemaInformatico?</summary>
    public bool HaySistemaInformatico =>
        NumeroInstalacion.Length > 0 || IdSistemaInformatico.Length > 0 || VersionSif.Length > 0;

    /// <summary>
    /// Prefix match so that both "Anulado" and "Anulada" count.
    /// </summary>
    public bool EstaAnulada =>
        Estado.StartsWith("Anulad", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Covers "Correcto" and "Aceptado con errores"; any other status, including an empty one, is
    /// not accepted.
    /// </summary>
    public bool Aceptada =>
        Estado.StartsWith("Correct", StringComparison.OrdinalIgnoreCase)
        || Estado.StartsWith("Aceptad", StringComparison.OrdinalIgnoreCase);

    /// <summary>¿Lo tiene en sus LIBROS? Solo si la AEAT le da algún estado.</summary>
    public bool ConstaEnLosLibros => Estado.Length > 0;
}

/// <summary>
/// La respuesta a una consulta de registros a la AEAT: los registros de la página y, si
/// hay más, la clave para pedir la siguiente.
/// </summary>
public sealed class RespuestaConsultaVerifactu
{
    public string Periodo { get; init; } = "";
    public bool HayMasPaginas { get; init; }
    public ClavePaginacionAeat? ClaveSiguientePagina { get; init; }

    public string ResultadoConsulta { get; init; } = "";

    public int Ejercicio { get; init; }

    public List<RegistroEnAeat> Registros { get; } = new();

    public bool SinDatos => Registros.Count == 0;
}

/// <summary>
/// Lo que hace falta para volver a pedirle a la AEAT la página siguiente: sin estos tres
/// valores la consulta se repetiría desde el principio.
/// </summary>
public sealed class ClavePaginacionAeat
{
    public string IdEmisorFactura { get; init; } = "";
    public string NumSerieFactura { get; init; } = "";
    public string FechaExpedicionFactura { get; init; } = "";

    /// <summary>
    /// All three must be present; a key with any empty value cannot ask for the next page.
    /// </summary>
    public bool Vale => IdEmisorFactura.Length > 0
        && NumSerieFactura.Length > 0
        && FechaExpedicionFactura.Length > 0;
}
