/*
 * Holds one imported bank-statement line with its amount, optional running balance, reconciliation
 * state and the accounting data it gets tied to. The reconciled flag is derived from Estado alone.
 * Clone makes a memberwise copy in which every member is a value type or string, so changing the
 * copy's properties never alters the original.
 */
namespace SolvaDor.Modules.Bancos.Models;

///<summary>Movimiento individual importado de un extracto bancario y su estado
///de conciliacion.</summary>
public sealed class MovimientoBancario
{
    public int    CodMovimiento    { get; set; }
    public string CodCuentaBanco   { get; set; } = string.Empty;
    public DateTime FechaMov       { get; set; }
    public string Concepto         { get; set; } = string.Empty;
    public string Referencia       { get; set; } = string.Empty;
    public string TipoMovimiento   { get; set; } = string.Empty;
    public decimal Importe         { get; set; }
    public decimal? Saldo          { get; set; }

    /// <summary>
    /// New instances start as PendienteIdentificar until some other state is assigned.
    /// </summary>
    public EstadoConciliacion Estado { get; set; } = EstadoConciliacion.PendienteIdentificar;

    // Documento ERP asociado (segun Estado):
    public TipoDocumentoConciliado TipoDocumento { get; set; }
    public int                     NumRecibo     { get; set; }

    /// <summary>
    /// Read-only; the only way to mark a movement reconciled is to set Estado to Conciliado.
    /// </summary>
    public bool   EstaConciliado => this.Estado == EstadoConciliacion.Conciliado;

    public int?      Asiento       { get; set; }

    public DateTime? FechaAsiento  { get; set; }

    // Datos de auditoria y origen
    public int?      Confianza       { get; set; }
    /// <summary>
    /// Seccion and SeccionAsiento default to the text "0" rather than empty, like
    /// PropuestaConciliacion.Seccion.
    /// </summary>
    public string    Seccion         { get; set; } = "0";
    public string    NumFactura      { get; set; } = string.Empty;
    public string    CodCuentaManual { get; set; } = string.Empty;
    public string    CodCentroCoste  { get; set; } = string.Empty;
    public string    SeccionAsiento  { get; set; } = "0";
    public string    Nota            { get; set; } = string.Empty;
    public DateTime  FechaImportacion{ get; set; }
    public string    CodTercero      { get; set; } = string.Empty;
    public string    NombreTercero   { get; set; } = string.Empty;
    public string    HashLinea       { get; set; } = string.Empty;
    public string    LoteImportacion { get; set; } = string.Empty;
    public bool      Duplicado       { get; set; }
    public int       MovimientoOrigen{ get; set; }

    public MovimientoBancario Clone() => (MovimientoBancario)MemberwiseClone();
}
