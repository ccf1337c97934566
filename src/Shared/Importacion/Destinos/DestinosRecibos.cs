/*
 * Builds two receipt import destinations, one for customers and one for suppliers, from one shared
 * template. They differ only in name, table, counterparty column, label and counterparty synonyms.
 * Each row becomes one receipt record whose code column is NumRecibo, with no required code.
 * TablaTerceros maps a definition back to the master table of its counterparties.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Importacion.Destinos;

/// <summary>
/// Destinos de la importación de recibos: un registro por vencimiento, con su factura,
/// fechas, importe y la referencia al cliente o al proveedor.
/// </summary>
public static class DestinosRecibos
{
    /// <summary>
    /// Only a ficha table of exactly "VenRecibos", compared case-sensitively, maps to Clientes.
    /// ComRecibos and any other table fall through to Proveedores.
    /// </summary>
    public static string TablaTerceros(DefinicionDestino d) =>
        d.TablaFicha == "VenRecibos" ? "Clientes" : "Proveedores";

    /// <summary>
    /// Each call builds fresh field lists and synonym arrays, so Clientes and Proveedores share no
    /// instances.
    /// </summary>
    private static DefinicionDestino Crear(string nombre, string tabla, string columnaTercero,
                                           string etiqueta, string[] sinonimosTercero) => new(
        nombre: nombre,
        tablaFicha: tabla,
        columnaCodigo: "NumRecibo",
        campos: new List<CampoDestino>
        {
            new()
            {
                // The counterparty's own synonyms come first, followed by generic ones appended
                // for both destinations. For Clientes the list starts "cliente", "cod cliente" and
                // ends "nif", "cif", "titular". The counterparty code has 10 characters.
                Clave = Claves.Tercero, Etiqueta = etiqueta, Tabla = TablaCampo.Ficha,
                Columna = columnaTercero, Longitud = 10, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = sinonimosTercero
                    .Concat(new[] { "codigo", "código", "nombre", "razon social", "nif", "cif", "titular" })
                    .ToArray()
            },
            new()
            {
                Clave = Claves.NumFactura, Etiqueta = "Nº de factura", Tabla = TablaCampo.Ficha,
                Columna = "NumFactura", Longitud = 15,
                Sinonimos = new[]
                {
                    "factura", "n factura", "nº factura", "num factura", "numero factura",
                    "número factura", "documento", "n doc", "fra", "n fra", "invoice"
                }
            },
            new()
            {
                Clave = Claves.FechaFactura, Etiqueta = "Fecha de la factura", Tabla = TablaCampo.Ficha,
                Columna = "FechaEmision", Tipo = TipoCampo.Fecha,
                Sinonimos = new[]
                {
                    "fecha factura", "fecha emision", "fecha emisión", "emision", "fecha",
                    "data factura", "fecha documento"
                }
            },
            new()
            {
                Clave = Claves.Vencimiento, Etiqueta = "Vencimiento", Tabla = TablaCampo.Ficha,
                Columna = "FechaVencimiento", Tipo = TipoCampo.Fecha,
                Sinonimos = new[]
                {
                    "vencimiento", "fecha vencimiento", "vto", "vence", "venciment",
                    "data venciment", "due date"
                }
            },
            new()
            {
                Clave = Claves.Importe, Etiqueta = "Importe", Tabla = TablaCampo.Ficha,
                Columna = "Importe", Tipo = TipoCampo.Numero,
                Sinonimos = new[]
                {
                    "importe", "pendiente", "importe pendiente", "cantidad", "import",
                    "amount", "total", "saldo"
                }
            },
            new()
            {
                Clave = Claves.NumRecibo, Etiqueta = "Nº de recibo", Tabla = TablaCampo.Ficha,
                Columna = "NumRecibo", Tipo = TipoCampo.Entero,
                Sinonimos = new[]
                {
                    "recibo", "n recibo", "nº recibo", "num recibo", "numero recibo",
                    "plazo", "efecto", "rebut"
                }
            },
            new()
            {
                Clave = Claves.FormaPago, Etiqueta = "Forma de pago", Tabla = TablaCampo.Ficha,
                Columna = "CodPago", Longitud = 3, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[]
                {
                    "forma pago", "forma de pago", "modo pago", "medio pago", "cod pago",
                    "tipo efecto"
                }
            },
            new()
            {
                Clave = Claves.Concepto, Etiqueta = "Concepto", Tabla = TablaCampo.Ficha,
                Columna = "ConceptoManual", Longitud = 50,
                Sinonimos = new[]
                {
                    "concepto", "observaciones", "descripcion", "descripción", "comentario", "notas"
                }
            }
        },
        codigoObligatorio: false, duplicadosPorNombre: false, modo: ModoDestino.Recibos);

    /// <summary>
    /// Customer receipts use VenRecibos with CodCliente and accept "deudor" among the counterparty
    /// synonyms.
    /// </summary>
    public static DefinicionDestino Clientes { get; } = Crear(
        "Recibos de clientes", "VenRecibos", "CodCliente", "Cliente",
        new[] { "cliente", "cod cliente", "codigo cliente", "nombre cliente", "nif cliente",
                "client", "deudor", "customer" });

    /// <summary>
    /// Supplier receipts use ComRecibos with CodProveedor, and "acreedor" is among the counterparty
    /// synonyms.
    /// </summary>
    public static DefinicionDestino Proveedores { get; } = Crear(
        "Recibos de proveedores", "ComRecibos", "CodProveedor", "Proveedor",
        new[] { "proveedor", "cod proveedor", "codigo proveedor", "nombre proveedor", "nif proveedor",
                "acreedor", "proveidor", "supplier" });

    /// <summary>
    /// These are the field keys of both receipt destinations. Importe and Concepto carry a Recibo
    /// suffix, so they differ from DestinosContabilidad.Claves.Importe and Concepto.
    /// </summary>
    public static class Claves
    {
        /// <summary>
        /// One key covers either counterparty, and TablaTerceros gives the master table it belongs
        /// to.
        /// </summary>
        public const string Tercero = "Tercero";
        public const string NumFactura = "NumFactura";
        /// <summary>
        /// The invoice date is stored as FechaEmision. The bare word "fecha" is among its synonyms,
        /// not among those of Vencimiento.
        /// </summary>
        public const string FechaFactura = "FechaFactura";
        public const string Vencimiento = "Vencimiento";
        /// <summary>
        /// The amount is written to the Importe column, and its synonyms include "total" and
        /// "saldo".
        /// </summary>
        public const string Importe = "ImporteRecibo";
        /// <summary>
        /// The receipt number is a whole number written to NumRecibo, which is also the
        /// definition's code column.
        /// </summary>
        public const string NumRecibo = "NumRecibo";
        /// <summary>
        /// The payment method code has 3 characters and goes to CodPago.
        /// </summary>
        public const string FormaPago = "FormaPagoRecibo";
        /// <summary>
        /// Free text is stored in ConceptoManual, up to 50 characters.
        /// </summary>
        public const string Concepto = "ConceptoRecibo";
    }
}
