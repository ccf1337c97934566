namespace SolvaDor.Shared.Documentos;

/// <summary>Qué documento de ventas se duplica, según su tipo (ver <see cref="ReglasDuplicarDocumento.LoQueSeDuplica"/>).</summary>
public enum QueSeDuplica
{
    /// <summary>Una factura o un documento sin tipo: no se duplica.</summary>
    NoSeDuplica,
    Presupuesto,
    Pedido,
    Albaran
}
