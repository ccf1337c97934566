/*
 * Describes how each document type is stored and shown: its header and line tables, its number
 * field, the window title and labels, and switches such as whether a pedido flag is written or
 * whether the document locks once invoiced. Each static preset is an expression-bodied property,
 * so every read builds a new instance and calls LanguageService.T again for its texts. Changing
 * one returned object therefore never affects the next one. Several presets share tables and
 * differ only in their flags, so the table names alone don't tell them apart.
 */
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Models;

/// <summary>
/// Define el comportamiento específico de cada tipo de documento (presupuesto,
/// pedido, albarán, TPV y factura) de venta y de compra.
/// </summary>
public class DocumentoConfig
{
    /// <summary>
    /// FacturaCliente and FacturaProveedor don't set this, so it stays at the enum's default value
    /// and EsFactura tells them apart instead; TpvCliente reuses AlbaranCliente here.
    /// </summary>
    public TipoDocumento TipoDocumento { get; set; }

    public string TituloVentana { get; set; } = "";
    public string EtiquetaNumero { get; set; } = "";
    public string TextoTipoDocumento { get; set; } = "";

    // Tablas
    public string TablaCabecera { get; set; } = "";
    /// <summary>
    /// Empty only in FacturaProveedor; every other preset names a line table.
    /// </summary>
    public string TablaLineas { get; set; } = "";
    /// <summary>
    /// Defaults to "Numero"; the albarán presets use "NumAlbaran", FacturaCliente uses "NumFactura"
    /// and FacturaProveedor uses "NOrden".
    /// </summary>
    public string CampoNumero { get; set; } = "Numero";
    /// <summary>
    /// No preset changes this default.
    /// </summary>
    public string CampoPedido { get; set; } = "Pedido";

    // Comportamientos
    public bool UsaCampoPedido { get; set; } = false;
    /// <summary>
    /// Presupuesto and pedido presets share the same tables and both set UsaCampoPedido;
    /// ValorPedido is true only in PedidoCliente and PedidoProveedor and false in the presupuesto
    /// presets.
    /// </summary>
    public bool ValorPedido { get; set; } = false;
    public bool MuestraFacturacion { get; set; } = false;
    /// <summary>
    /// True only in the three albarán-style presets (AlbaranCliente, TpvCliente, AlbaranProveedor),
    /// which are also the only ones with MuestraFacturacion true.
    /// </summary>
    public bool BloquearSiFacturado { get; set; } = false;
    public bool EsFactura { get; set; } = false;
    /// <summary>
    /// Set only by TpvCliente, and it is the only flag that separates it from AlbaranCliente.
    /// </summary>
    public bool EsTpv { get; set; } = false;

    // Factory methods para los tipos soportados
    public static DocumentoConfig PresupuestoCliente => new()
    {
        TipoDocumento = TipoDocumento.PresupuestoCliente,
        TituloVentana = LanguageService.T("Docs.PresupuestoCliente"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumPresupuesto"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Presupuesto"),
        TablaCabecera = "VenPrev",
        TablaLineas = "VenPrevLin",
        CampoNumero = "Numero",
        UsaCampoPedido = true,
        ValorPedido = false,
        MuestraFacturacion = false,
        BloquearSiFacturado = false
    };

    /// <summary>
    /// Same tables and number field as PresupuestoCliente; only ValorPedido and the texts differ.
    /// </summary>
    public static DocumentoConfig PedidoCliente => new()
    {
        TipoDocumento = TipoDocumento.PedidoCliente,
        TituloVentana = LanguageService.T("Docs.PedidoCliente"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumPedido"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Pedido"),
        TablaCabecera = "VenPrev",
        TablaLineas = "VenPrevLin",
        CampoNumero = "Numero",
        UsaCampoPedido = true,
        ValorPedido = true,
        MuestraFacturacion = false,
        BloquearSiFacturado = false
    };

    public static DocumentoConfig AlbaranCliente => new()
    {
        TipoDocumento = TipoDocumento.AlbaranCliente,
        TituloVentana = LanguageService.T("Docs.AlbaranCliente"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumAlbaran"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Albaran"),
        TablaCabecera = "VenAlba",
        TablaLineas = "VenAlbaLin",
        CampoNumero = "NumAlbaran",
        UsaCampoPedido = false,
        MuestraFacturacion = true,
        BloquearSiFacturado = true
    };

    /// <summary>
    /// Matches AlbaranCliente in TipoDocumento, tables and numbering, so TPV documents are stored
    /// in the same VenAlba tables; the differences are EsTpv and the TPV texts.
    /// </summary>
    public static DocumentoConfig TpvCliente => new()
    {
        TipoDocumento = TipoDocumento.AlbaranCliente,
        TituloVentana = LanguageService.T("Docs.Tpv", "TPV"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumTpv", "Nº TPV"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Tpv", "TPV"),
        TablaCabecera = "VenAlba",
        TablaLineas = "VenAlbaLin",
        CampoNumero = "NumAlbaran",
        UsaCampoPedido = false,
        MuestraFacturacion = true,
        BloquearSiFacturado = true,
        EsTpv = true
    };

    /// <summary>
    /// Numbers documents by NumFactura in VenFacturas and leaves the billing and lock flags off.
    /// </summary>
    public static DocumentoConfig FacturaCliente => new()
    {
        TituloVentana = LanguageService.T("Docs.FacturaCliente"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumFactura"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Factura"),
        TablaCabecera = "VenFacturas",
        TablaLineas = "VenFacturasLin",
        CampoNumero = "NumFactura",
        UsaCampoPedido = false,
        MuestraFacturacion = false,
        BloquearSiFacturado = false,
        EsFactura = true
    };

    public static DocumentoConfig PresupuestoProveedor => new()
    {
        TipoDocumento = TipoDocumento.PresupuestoProveedor,
        TituloVentana = LanguageService.T("Docs.PresupuestoProveedor", "Presupuesto Proveedor"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumPresupuesto"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Presupuesto"),
        TablaCabecera = "ComPrev",
        TablaLineas = "ComPrevLin",
        CampoNumero = "Numero",
        UsaCampoPedido = true,
        ValorPedido = false,
        MuestraFacturacion = false,
        BloquearSiFacturado = false
    };

    public static DocumentoConfig PedidoProveedor => new()
    {
        TipoDocumento = TipoDocumento.PedidoProveedor,
        TituloVentana = LanguageService.T("Docs.PedidoProveedor", "Pedido Proveedor"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumPedido"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Pedido"),
        TablaCabecera = "ComPrev",
        TablaLineas = "ComPrevLin",
        CampoNumero = "Numero",
        UsaCampoPedido = true,
        ValorPedido = true,
        MuestraFacturacion = false,
        BloquearSiFacturado = false
    };

    public static DocumentoConfig AlbaranProveedor => new()
    {
        TipoDocumento = TipoDocumento.AlbaranProveedor,
        TituloVentana = LanguageService.T("Docs.AlbaranProveedor", "Albarán Proveedor"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumAlbaran"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Albaran"),
        TablaCabecera = "ComAlba",
        TablaLineas = "ComAlbaLin",
        CampoNumero = "NumAlbaran",
        UsaCampoPedido = false,
        MuestraFacturacion = true,
        BloquearSiFacturado = true
    };

    /// <summary>
    /// The only preset with no line table, and it is numbered by "NOrden" rather than by a
    /// document-number field.
    /// </summary>
    public static DocumentoConfig FacturaProveedor => new()
    {
        TituloVentana = LanguageService.T("Docs.FacturaProveedor", "Factura Proveedor"),
        EtiquetaNumero = LanguageService.T("Docs.Label.NumFactura"),
        TextoTipoDocumento = LanguageService.T("Docs.Type.Factura"),
        TablaCabecera = "ComFacturas",
        TablaLineas = string.Empty,
        CampoNumero = "NOrden",
        UsaCampoPedido = false,
        MuestraFacturacion = false,
        BloquearSiFacturado = false,
        EsFactura = true
    };
}
