/*
 * Carries one suggested way to reconcile a bank movement: its kind, a description and a confidence
 * score, plus the fields needed to post an entry or impute it directly, most of them mirroring
 * same-named fields on MovimientoBancario.
 */
namespace SolvaDor.Modules.Bancos.Models;

///<summary>Propuesta de conciliacion para un movimiento bancario.</summary>
public sealed class PropuestaConciliacion
{
    public TipoPropuesta Tipo { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public int Confianza { get; set; }

    ///<summary>Datos para el asiento o la imputacion directa</summary>
    public string CodTercero   { get; set; } = string.Empty;
    public string NombreTercero { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the text "0" like the movement's section fields.
    /// </summary>
    public string Seccion      { get; set; } = "0";
    public string NumFactura   { get; set; } = string.Empty;
    public string CodCuenta    { get; set; } = string.Empty;
    public string CodCentroCoste{ get; set; } = string.Empty;
    public TipoDocumentoConciliado TipoDocumento { get; set; }
    public int    NumRecibo    { get; set; }
    public int    CodRegla     { get; set; }
    public bool   ConciliarAutomatico { get; set; }
}
