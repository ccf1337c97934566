using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Un documento demostrado: cabecera calculada + líneas (+ vínculo con su pedido origen si es un albarán).
/// </summary>
public sealed record DocumentoDemostracion
{
    /// <summary>
    /// The record has only init setters, so a changed document is a new copy made with a "with"
    /// expression, never a mutation of a shared instance.
    /// </summary>
    public TipoDocDemostracion Tipo { get; init; }
    public bool EsCompra { get; init; }
    public string CodTercero { get; init; } = "";
    public string NombreTercero { get; init; } = "";
    public int Numero { get; init; }
    public DateTime Fecha { get; init; }
    public string Seccion { get; init; } = "0";
    public string CodRepresentante { get; init; } = "";
    public string CodFormaPago { get; init; } = "";
    public string CodTipoPago { get; init; } = "";

    /// <summary>
    /// Lines and tax brackets default to empty arrays, never null, so callers can iterate them
    /// without a null check.
    /// </summary>
    public IReadOnlyList<LineaDemostracion> Lineas { get; init; } = Array.Empty<LineaDemostracion>();
    public IReadOnlyList<TramoIvaDemostracion> Tramos { get; init; } = Array.Empty<TramoIvaDemostracion>();

    public decimal BaseTotal { get; init; }     // CabAlbcli Basetotal
    public decimal CuotaTotal { get; init; }    // Cuotatotal
    /// <summary>
    /// Irpf is stored as a positive amount and subtracted here, so a sign flip in Irpf would
    /// inflate the total.
    /// </summary>
    public decimal Total { get; init; }         // Total (= base + cuota + recargo − irpf)
    /// <summary>
    /// TotalBruto excludes VAT while Bruto includes it; swapping them misstates every printed
    /// figure.
    /// </summary>
    public decimal TotalBruto { get; init; }    // Totalbruto = importe SIN IVA
    public decimal Bruto { get; init; }         // Bruto = importe CON IVA

    public decimal DescuentoComercial { get; init; }
    public decimal DescuentoPP { get; init; }
    public decimal CuotaRecargo { get; init; }
    public decimal Irpf { get; init; }          // importe del IRPF (se le RESTA al total)
    public DateTime? FechaEntrega { get; init; }
    public decimal Comision { get; init; }

    /// <summary>
    /// Holds zero when the document is not a delivery note built from an order.
    /// </summary>
    public int NumeroOrigen { get; init; }      // nºpedido de origen (si es un albarán)
    /// <summary>
    /// Derived from Tipo, so it always agrees with it and is never set separately.
    /// </summary>
    public bool EsPedido => Tipo == TipoDocDemostracion.Pedido;

    // ── Vínculos del ciclo: estado de servicio (pedidos) y de facturación (albaranes) ──
    /// <summary>Pedidos: ¿ya tiene algún albarán (campo AlbCli non-null)? El "Servido en" de los presupuestos.</summary>
    public bool Servido { get; init; }
    /// <summary>Albaranes: ¿ya se ha facturado (tiene Numfactura)?</summary>
    public bool Facturado { get; init; }
    /// <summary>Albaranes: nº de la factura donde se ha facturado (0 si no).</summary>
    public int NumFactura { get; init; }
    /// <summary>Albaranes: fecha de la factura donde se ha facturado.</summary>
    public DateTime? FechaFactura { get; init; }
    /// <summary>Albaranes: serie de la factura donde se ha facturado.</summary>
    public string NumSerieFactura { get; init; } = "";
    /// <summary>Facturas: nºs de los albaranes que incluye (vía FacturaAbono.FacturaOrigen[i] ≤ −1000), sin duplicados.</summary>
    public IReadOnlyList<int> AlbaranesDeLaFactura { get; init; } = Array.Empty<int>();
}
