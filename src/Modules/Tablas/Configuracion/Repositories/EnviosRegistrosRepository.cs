/*
 * Two data carriers for sending records: one holds a record's identity, XML payload and retry
 * state, and the other holds the number of records in each send state.
 */
using System;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>Un registro candidato a ser enviado.</summary>
public sealed class RegistroParaEnviar
{
    public string TipoRegistro { get; init; } = "";
    /// <summary>
    /// True when TipoRegistro, trimmed, starts with "Anula" in any case, as in " anulacion" or
    /// "Anulación"; null or empty gives false.
    /// </summary>
    public bool EsAnulacion => (TipoRegistro ?? "").Trim().StartsWith(
        "Anula", StringComparison.OrdinalIgnoreCase);
    public string Entorno { get; init; } = "";
    public string NifEmisor { get; init; } = "";
    public string NumSerieFactura { get; init; } = "";
    public string Xml { get; init; } = "";
    public int Orden { get; init; }
    public int Intentos { get; init; }

    public bool YaLoRechazoLaAeat { get; init; }
}

/// <summary>Conteos por estado de envío.</summary>
public sealed class ResumenEnvios
{
    public int Pendientes  { get; init; }
    public int Aceptados   { get; init; }
    public int Rechazados  { get; init; }
    public int ConError    { get; init; }
    public int Apartados   { get; init; }
}
