/*
 * Init-only input for creating a document: the tercero's code and name, section, date, and a
 * number together with a switch for automatic numbering, plus an optional tercero record that is
 * already loaded.
 */
namespace SolvaDor.Modules.Documentos.Models;

public sealed class NuevoDocumentoRequest
{
    public bool UsarNumeroAutomatico { get; init; }
    public string CodTercero { get; init; } = string.Empty;
    public string NombreTercero { get; init; } = string.Empty;
    public int NumeroDocumento { get; init; }
    public string Seccion { get; init; } = string.Empty;
    public string Fecha { get; init; } = string.Empty;

    /// <summary>Ficha del tercero ya cargada, si la hay.</summary>
    public DocumentoTerceroInfo? Tercero { get; init; }
}
