/*
 * Tree node that shows how documents relate: each node has display texts and a Hijos list of child
 * nodes, plus the keys needed to open its attachments.
 */
using System.Collections.ObjectModel;

namespace SolvaDor.Modules.Documentos.Models;

public sealed class RelacionDocumentoNodo
{
    public string Tipo { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string ColorEstado { get; set; } = string.Empty;
    public string Aviso { get; set; } = string.Empty;
    /// <summary>
    /// Get-only and created empty, so children are added to this collection rather than replacing
    /// it; as an ObservableCollection, additions notify bound views.
    /// </summary>
    public ObservableCollection<RelacionDocumentoNodo> Hijos { get; } = [];
    /// <summary>
    /// With a blank Fecha this gives "Albarán Nº 12"; otherwise the Fecha text is appended in
    /// parentheses.
    /// </summary>
    public string TextoVisual => string.IsNullOrWhiteSpace(Fecha) ? $"{Tipo} Nº {Numero}" : $"{Tipo} Nº {Numero} ({Fecha})";

    public string CodigoTipoDocumento { get; set; } = string.Empty;
    public string Seccion { get; set; } = string.Empty;
    public string CodTercero { get; set; } = string.Empty;
    public string NombreTercero { get; set; } = string.Empty;
    /// <summary>
    /// Requires CodigoTipoDocumento, CodTercero and Numero all to be non-blank.
    /// </summary>
    public bool PuedeAbrirAdjuntos => !string.IsNullOrWhiteSpace(CodigoTipoDocumento) && !string.IsNullOrWhiteSpace(CodTercero) && !string.IsNullOrWhiteSpace(Numero);
}
