/*
 * Adds a private immutable record to the repository that holds an optional impediment text,
 * invoice and validation result, plus description, date and invoice type.
 */
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using System;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Record equality compares all six members by value, and the three nullable members may be
    /// null.
    /// </summary>
    private sealed record PrevisionFacturaDeAlbaranes(
        string? Impedimento,
        FacturaVerifactu? Factura,
        ResultadoValidacion? Validacion,
        string Descripcion,
        DateTime Fecha,
        string TipoFactura);
}
