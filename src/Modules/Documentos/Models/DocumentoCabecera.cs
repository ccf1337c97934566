/*
 * Holds the header of a sales or purchase document as a mutable bag of properties. Most codes,
 * dates and amounts are kept as strings that default to empty, document numbers are ints, flags
 * are bools that default to false, and the numbered bases and taxes are decimals. The only
 * computed member is TotalRecargo, which adds up the three TRE values, so callers fill the
 * individual fields and read the sum. Nothing here validates or parses values; keeping the fields
 * consistent is left to the code that fills them.
 */
namespace SolvaDor.Modules.Documentos.Models;

public class DocumentoCabecera
{
    /// <summary>
    /// Text fields start as empty strings rather than null, so readers can use them without null
    /// checks.
    /// </summary>
    public string CodCliente { get; set; } = "";
    public string Fecha { get; set; } = "";
    public string Seccion { get; set; } = "";
    public string CodAlmacen { get; set; } = "";
    public string CodRepresentante { get; set; } = "";
    public string FechaPresupuesto { get; set; } = "";
    public string FechaEntrega { get; set; } = "";
    public string NombreCliente { get; set; } = "";
    public string TipoPortes { get; set; } = "";
    public string ImportePorte { get; set; } = "";
    public string Bultos { get; set; } = "";
    public string Peso { get; set; } = "";
    public string Volumen { get; set; } = "";
    public string CodFormaPago { get; set; } = "";
    public string CodTipoPago { get; set; } = "";
    public string CodCuentaBancaria { get; set; } = "";
    public string DescuentoEnLinea { get; set; } = "";
    public string TipoTarifa { get; set; } = "";
    public string DescuentoComercial { get; set; } = "";
    public string DescuentoPP { get; set; } = "";
    public string CodMoneda { get; set; } = "";
    public string CodDireccion { get; set; } = "";
    public string CodDireccionEnvio { get; set; } = "";
    public string Destinatario { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string CodPais { get; set; } = "";
    public string CodPostal { get; set; } = "";
    public string Provincia { get; set; } = "";
    public string CodAgenciaTransporte { get; set; } = "";
    public string CodIva { get; set; } = "";
    /// <summary>
    /// Numero and NumPresupuesto are ints that stay at 0 when not set.
    /// </summary>
    public int Numero { get; set; } = 0;
    public int NumPresupuesto { get; set; } = 0;
    /// <summary>
    /// Total is text like the other amounts but starts as "0" instead of empty, so a new header
    /// shows a zero total.
    /// </summary>
    public string Total { get; set; } = "0";
    public string Observacions { get; set; } = "";
    public string NumEtiquetas { get; set; } = "";
    public string NumDoc { get; set; } = "";
    public string PorCientoRetenGarantia { get; set; } = "";
    public string CodTecnico { get; set; } = "";
    public string ACuenta { get; set; } = "";
    public string AsientoAC { get; set; } = "";
    public string FechaAC { get; set; } = "";
    public string IntrCodCondEntrega { get; set; } = "";
    public string IntrCodNatTrans { get; set; } = "";
    public string IntrCodModTrans { get; set; } = "";
    public string IntrCodPuerto { get; set; } = "";
    public string CliProRelacionadoEC { get; set; } = "";
    public string DocRelacionadoEC { get; set; } = "";
    public string DescripcionOperacion { get; set; } = "";
    public string FechaFacturaRelacionadoEC { get; set; } = "";
    public string ComentarioEntrega { get; set; } = "";
    public string CodContacto { get; set; } = "";
    public string FechaFactura { get; set; } = "";
    public string NumFactura { get; set; } = "";
    public string NumSerieFactura { get; set; } = "";

    /// <summary>
    /// These state flags all start false for a new header.
    /// </summary>
    public bool Emitido { get; set; } = false;
    public bool Pedido { get; set; } = false;
    public bool Servido { get; set; } = false;
    public bool Etiquetas { get; set; } = false;

    /// <summary>
    /// The numbered decimals come in three slots (1, 2, 3); any slot that is not filled stays at 0
    /// and so adds nothing to a sum.
    /// </summary>
    public decimal BaseImponible1 { get; set; }
    public decimal BaseImponible2 { get; set; }
    public decimal BaseImponible3 { get; set; }
    public decimal TIva1 { get; set; }
    public decimal TIva2 { get; set; }
    public decimal TIva3 { get; set; }
    public decimal TotalIrpf { get; set; }
    public decimal PorcentajeIrpf { get; set; }

    public decimal RE1 { get; set; }
    public decimal RE2 { get; set; }
    public decimal RE3 { get; set; }
    public decimal TRE1 { get; set; }
    public decimal TRE2 { get; set; }
    public decimal TRE3 { get; set; }

    /// <summary>
    /// Read-only and recomputed on each read, so it can't drift from its parts: TRE1 = 1.40, TRE2 =
    /// 0.52 and TRE3 = 0 give 1.92. To change it, set the TRE values.
    /// </summary>
    public decimal TotalRecargo => TRE1 + TRE2 + TRE3;

    /// <summary>
    /// Further flags, also false by default.
    /// </summary>
    public bool AlbaranDeposito { get; set; } = false;
    public bool RetencionGarantia { get; set; } = false;
    public bool CriterioCaja { get; set; } = false;
    public bool Comunitario { get; set; } = false;
    public bool ExtraComunitario { get; set; } = false;
    public bool SujetoPasivo { get; set; } = false;
    public bool Rectificativa { get; set; } = false;
}
