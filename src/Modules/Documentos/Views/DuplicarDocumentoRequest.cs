/*
 * Carries the values chosen for a duplicated document; init-only properties fix them at
 * construction, and the string fields default to empty rather than null.
 */
using System;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class DuplicarDocumentoRequest
{
    public int Numero { get; init; }
    public bool ElNumeroLoPoneElPrograma { get; init; }
    public DateTime Fecha { get; init; }
    public DateTime? FechaEntrega { get; init; }
    public string CodTercero { get; init; } = "";
    public string NombreTercero { get; init; } = "";
    public string Seccion { get; init; } = "";
}
