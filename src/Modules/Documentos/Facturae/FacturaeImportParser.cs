using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SolvaDor.Modules.Documentos.Facturae;

/// <summary>
/// Los datos básicos de una factura que viene en formato Facturae (XML), necesarios para
/// registrarla en el módulo Compras: NIF del emisor como identificación, total, número de
/// factura y fecha.
/// </summary>
public sealed class FacturaeImportadaData
{
    public string NifEmisor { get; init; } = string.Empty;
    public string NombreEmisor { get; init; } = string.Empty;
    public string Direccion { get; init; } = string.Empty;
    public string CodigoPostal { get; init; } = string.Empty;
    public string Poblacion { get; init; } = string.Empty;
    public string Provincia { get; init; } = string.Empty;
    public string CodigoPais { get; init; } = string.Empty;
    public string NumeroFacturaProveedor { get; init; } = string.Empty;
    public string FechaEmisionIso { get; init; } = string.Empty;
    public decimal BaseImponible { get; init; }
    public decimal ImporteIva { get; init; }

    /// <summary>Tipo del recargo de equivalencia (el primero que aparece; 0 si no hay). Sale aparte del IVA.</summary>
    public decimal PorcentajeRecargo { get; init; }

    /// <summary>Cuota total del recargo de equivalencia.</summary>
    public decimal ImporteRecargo { get; init; }

    /// <summary>Total de la factura (InvoiceTotals/InvoiceTotal).</summary>
    public decimal Total { get; init; }

    /// <summary>True si el proveedor factura con retención a cuenta del IRPF.</summary>
    public bool ProveedorUsaIrpf { get; init; }

    /// <summary>Porcentaje de retención del IRPF (p.ej. 15.00), en positivo.</summary>
    public decimal PorcentajeIrpf { get; init; }

    /// <summary>Importe de la retención del IRPF, en positivo.</summary>
    public decimal TotalIrpf { get; init; }
    public string CodigoMoneda { get; init; } = string.Empty;

    /// <summary>Fecha analítica; el usuario puede cambiarla en la pantalla de importación.</summary>
    public DateTime? FechaAnalitica { get; init; }

    public int MesesAnalitica { get; init; } = 1;

    /// <summary>Línea a línea del XML: descripción del artículo/servicio (cuenta y centro de coste vacíos -- los pone el usuario en la pantalla de importación).</summary>
    public System.Collections.Generic.IReadOnlyList<FacturaeImportadaLinea> Lineas { get; init; } = new System.Collections.Generic.List<FacturaeImportadaLinea>();
    /// <summary>
    /// Avisos sobre lo que no se ha podido leer o se ha leído de forma aproximada
    /// (varias facturas en un fichero, recargo de equivalencia, varios tipos de IVA),
    /// para que el usuario sepa qué le toca repasar.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Avisos { get; init; } = new System.Collections.Generic.List<string>();

    /// <summary>IBAN del proveedor. Este lector no lo rellena.</summary>
    public string Iban { get; init; } = string.Empty;

    /// <summary>BIC del proveedor. Este lector no lo rellena.</summary>
    public string Bic { get; init; } = string.Empty;

    /// <summary>Condiciones de pago en texto libre. Este lector no lo rellena.</summary>
    public string CondicionesPagoTexto { get; init; } = string.Empty;
}

/// <summary>
/// Una línea de la factura Facturae importada -- solo la parte de "qué se ha comprado y por cuánto",
/// sin cuenta contable ni centro de coste (esos los pone el usuario al importar).
/// </summary>
public sealed class FacturaeImportadaLinea
{
    /// <summary>Cantidad desde el XML (Quantity); 0 si no lo trae.</summary>
    public decimal Cantidad { get; init; }
    /// <summary>Precio por unidad desde el XML (UnitPriceWithoutTax).</summary>
    public decimal PrecioUnitario { get; init; }
    public decimal Total { get; init; }
    /// <summary>Descripción de la línea (ItemDescription).</summary>
    public string Descripcion { get; init; } = string.Empty;

    /// <summary>
    /// Cuenta contable de este concepto; vacío si todavía no se ha asignado.
    /// No se lee del XML.
    /// </summary>
    public string CodCuenta { get; init; } = string.Empty;

    /// <summary>Centro de coste donde se imputa esta línea; vacío si no se indica. No se lee del XML.</summary>
    public string CodCentroCoste { get; init; } = string.Empty;
}

/// <summary>
/// Lee un XML en formato Facturae y extrae lo mínimo que Compras necesita para registrarla:
/// el proveedor (por su NIF), la fecha, el total y demás cabecera. Es solo lectura del fichero.
/// Tolera variaciones de espacio de nombres entre versiones de Facturae con XLinq/LocalName.
/// </summary>
public static class FacturaeImportParser
{
    /// <summary>
    /// Lee el XML y devuelve los datos de la primera factura que contiene; lanza
    /// <see cref="InvalidOperationException"/> si falta algo imprescindible.
    /// </summary>
    public static FacturaeImportadaData Leer(string xmlContenido)
    {
        // Empty or whitespace-only content is rejected before parsing.
        if (string.IsNullOrWhiteSpace(xmlContenido))
            throw new InvalidOperationException("El fichero está vacío.");

        XDocument doc;
        // Any parse error becomes InvalidOperationException, so callers handle a single exception
        // type. The parser's message is appended, but the inner exception is not kept.
        try { doc = XDocument.Parse(xmlContenido); }
        catch (Exception ex) { throw new InvalidOperationException("El fichero no es un XML válido: " + ex.Message); }

        var root = doc.Root;
        // The root is matched by local name, ignoring namespace and case, so files from different
        // Facturae versions are accepted.
        if (root is null || !NombreEs(root, "Facturae"))
            throw new InvalidOperationException("El fichero no parece un XML de Facturae (no se encuentra el elemento raíz <Facturae>).");

        var avisos = new System.Collections.Generic.List<string>();

        // -------------------------------------------------------------------
        // Emisor (SellerParty) -- el proveedor, por su NIF.
        // -------------------------------------------------------------------
        var partes = Hijo(root, "Parties");
        // Both lookups are direct children only: root/Parties/SellerParty. Any other nesting
        // counts as no seller and throws.
        var emisor = partes is not null ? Hijo(partes, "SellerParty") : null;
        if (emisor is null)
            throw new InvalidOperationException("El XML no trae los datos del emisor (SellerParty) -- no se puede identificar de qué proveedor es esta factura.");

        var nif = ExtraerNif(emisor);
        if (string.IsNullOrWhiteSpace(nif))
            throw new InvalidOperationException("El XML no trae el NIF/CIF del proveedor emisor (TaxIdentificationNumber) -- imprescindible para identificarlo.");

        var nombre = ExtraerNombre(emisor);
        var (direccion, cp, poblacion, provincia, codPais) = ExtraerDireccion(emisor);

        // -------------------------------------------------------------------
        // Factura (Invoices > Invoice -- normalmente una sola factura por fichero).
        // -------------------------------------------------------------------
        var invoices = root.Descendants().Where(e => NombreEs(e, "Invoice")).ToList();
        // Invoice elements are searched at any depth, not only under Invoices. They are counted
        // together, and only the first in document order is read.
        if (invoices.Count == 0)
            throw new InvalidOperationException("El XML no trae ninguna factura (elemento <Invoice>) dentro de <Invoices>.");
        if (invoices.Count > 1)
            avisos.Add($"Este XML trae {invoices.Count} facturas juntas (un \"lote\") -- de momento solo se procesa la primera; si necesitas las demás, impórtalas por separado partiendo el fichero.");

        var invoice = invoices[0];

        var header = Hijo(invoice, "InvoiceHeader");
        var numero = header is not null ? Texto(Hijo(header, "InvoiceNumber")) : string.Empty;
        var serie = header is not null ? Texto(Hijo(header, "InvoiceSeriesCode")) : string.Empty;
        // A blank series leaves just the number. Series "A" with number "15" gives the supplier
        // number "A-15".
        if (string.IsNullOrWhiteSpace(numero))
            throw new InvalidOperationException("El XML no trae el número de la factura (InvoiceHeader/InvoiceNumber).");

        // Serie-número cuando hay serie; si no, solo el número.
        var numeroProveedor = string.IsNullOrWhiteSpace(serie) ? numero : serie + "-" + numero;

        var issueData = Hijo(invoice, "InvoiceIssueData");
        // A missing or unrecognised date yields an empty string instead of an error.
        var fechaIso = NormalizarFechaIso(issueData is not null ? Texto(Hijo(issueData, "IssueDate")) : string.Empty);
        var codigoMoneda = issueData is not null ? Texto(Hijo(issueData, "InvoiceCurrencyCode")) : string.Empty;

        var totals = Hijo(invoice, "InvoiceTotals");
        if (totals is null)
            throw new InvalidOperationException("El XML no trae los totales de la factura (InvoiceTotals).");

        // Missing or unparseable amounts read as 0. Only the total is validated.
        var baseImponible = ParseDecimalFacturae(Texto(Hijo(totals, "TotalGrossAmountBeforeTaxes")));
        var totalImpuestos = ParseDecimalFacturae(Texto(Hijo(totals, "TotalTaxOutputs")));
        var total = ParseDecimalFacturae(Texto(Hijo(totals, "InvoiceTotal")));
        var totalIrpf = Math.Abs(ParseDecimalFacturae(Texto(Hijo(totals, "TotalTaxesWithheld"))));
        var retenciones = Hijo(invoice, "TaxesWithheld");
        var impuestoRetenido = retenciones?.Elements().FirstOrDefault(e => NombreEs(e, "Tax"));
        var porcentajeIrpf = impuestoRetenido is not null ? Math.Abs(ParseDecimalFacturae(Texto(Hijo(impuestoRetenido, "TaxRate")))) : 0m;

        // Rejects a zero total, a negative one and an unreadable one alike, so a file with a
        // negative total cannot be imported.
        if (total <= 0m)
            throw new InvalidOperationException("El XML no trae un importe total válido (InvoiceTotals/InvoiceTotal).");

        // ---- Recargo de equivalencia (si no hay, se queda todo a 0) ----
        var totalRecargo = 0m;
        var tipoRecargo = 0m;
        var taxesOutputs = Hijo(invoice, "TaxesOutputs");
        // Without TaxesOutputs there is no surcharge split and no rate warning.
        if (taxesOutputs is not null)
        {
            foreach (var tax in taxesOutputs.Elements().Where(e => NombreEs(e, "Tax")))
            {
                // Only Tax elements with a non-zero surcharge amount count toward the surcharge. A
                // missing or zero amount is skipped.
                var eqs = Hijo(tax, "EquivalenceSurchargeAmount");
                if (eqs is null) continue;
                var cuota = ParseDecimalFacturae(Texto(Hijo(eqs, "TotalAmount")));
                if (cuota == 0m) continue;
                totalRecargo += cuota;
                var tipoLinea = ParseDecimalFacturae(Texto(Hijo(tax, "EquivalenceSurcharge")));
                // The first non-zero rate is kept. Each later tax with a different rate adds its
                // own warning: rates 5.2, 1.4 and 1.4 keep 5.2 and add two warnings.
                if (tipoRecargo == 0m)
                    tipoRecargo = tipoLinea;
                else if (tipoLinea != tipoRecargo)
                    avisos.Add($"Esta factura trae más de un tipo de recargo de equivalencia ({tipoRecargo}% y {tipoLinea}%) " +
                               "y aquí solo cabe uno: se ha guardado la cuota total del recargo con el primer tipo. " +
                               "Revisa el desglose en el XML del proveedor si lo necesitas para algún modelo.");
            }

            // El recargo se saca de la cuota de impuestos y se guarda aparte.
            if (totalRecargo != 0m)
            {
                // The surcharge is taken out of TotalTaxOutputs so ImporteIva holds IVA only.
                // Total taxes of 252.00 with a surcharge of 52.00 leave 200.00.
                totalImpuestos = Redondear2(totalImpuestos - totalRecargo);
                avisos.Add($"Esta factura lleva recargo de equivalencia ({Redondear2(totalRecargo)} €" +
                           (tipoRecargo != 0m ? $", al {tipoRecargo}%" : "") + "), que se ha separado del IVA.");
            }

            // Aviso (no bloqueo) si hay varios tipos de IVA distintos -- solo se guardan la base
            // y la cuota totales; el desglose por tipo sigue estando en el XML.
            var tiposIva = taxesOutputs.Elements()
                .Where(e => NombreEs(e, "Tax"))
                .Select(tax => Texto(Hijo(tax, "TaxRate")))
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct()
                .ToList();
            // Rates are compared as text, so "21" and "21.00" count as two different rates.
            if (tiposIva.Count > 1)
                avisos.Add($"Esta factura tiene {tiposIva.Count} tipos de IVA distintos ({string.Join(", ", tiposIva)}%) -- se ha guardado solo la base y la cuota totales; revisa el desglose en el propio XML/PDF del proveedor si lo necesitas para algún modelo.");
        }

        // Líneas (descripción, unidades y precios) -- cuenta contable y centro de coste quedan
        // vacíos aquí a propósito: el usuario los concreta después, en la pantalla de importación.
        var lineas = new System.Collections.Generic.List<FacturaeImportadaLinea>();
        var itemsNode = Hijo(invoice, "Items");
        if (itemsNode is not null)
        {
            // Only direct InvoiceLine children of Items are read. Missing numbers become 0, and
            // lines are not checked against the totals.
            foreach (var il in itemsNode.Elements().Where(e => NombreEs(e, "InvoiceLine")))
            {
                var descripcion = Texto(Hijo(il, "ItemDescription"));
                var cantidad = ParseDecimalFacturae(Texto(Hijo(il, "Quantity")));
                var precioUnitario = ParseDecimalFacturae(Texto(Hijo(il, "UnitPriceWithoutTax")));
                var totalLinea = ParseDecimalFacturae(Texto(Hijo(il, "TotalCost")));

                lineas.Add(new FacturaeImportadaLinea
                {
                    Descripcion = string.IsNullOrWhiteSpace(descripcion) ? "(sin descripción)" : descripcion,
                    Cantidad = cantidad,
                    PrecioUnitario = precioUnitario,
                    Total = totalLinea,
                });
            }
        }

        // Currency defaults to EUR when absent. IBAN, BIC and payment terms keep their
        // defaults, FechaAnalitica stays null and MesesAnalitica stays 1.
        return new FacturaeImportadaData
        {
            NifEmisor = nif,
            NombreEmisor = nombre,
            Direccion = direccion,
            CodigoPostal = cp,
            Poblacion = poblacion,
            Provincia = provincia,
            CodigoPais = codPais,
            NumeroFacturaProveedor = numeroProveedor,
            FechaEmisionIso = fechaIso,
            CodigoMoneda = string.IsNullOrWhiteSpace(codigoMoneda) ? "EUR" : codigoMoneda,
            BaseImponible = baseImponible,
            ImporteIva = totalImpuestos,
            PorcentajeRecargo = tipoRecargo,
            ImporteRecargo = Redondear2(totalRecargo),
            Total = total,
            ProveedorUsaIrpf = totalIrpf != 0m,
            PorcentajeIrpf = porcentajeIrpf,
            TotalIrpf = Redondear2(totalIrpf),
            Lineas = lineas,
            Avisos = avisos
        };
    }

    /// <summary>
    /// Returns empty when TaxIdentification or its number is missing; Leer rejects that.
    /// </summary>
    private static string ExtraerNif(XElement party)
    {
        var taxId = Hijo(party, "TaxIdentification");
        return taxId is not null ? Texto(Hijo(taxId, "TaxIdentificationNumber")) : string.Empty;
    }

    private static string ExtraerNombre(XElement party)
    {
        // LegalEntity (empresa) o Individual (persona física) -- una u otra.
        var legalEntity = Hijo(party, "LegalEntity");
        // CorporateName wins. An empty CorporateName falls through to Individual.
        if (legalEntity is not null)
        {
            var razon = Texto(Hijo(legalEntity, "CorporateName"));
            if (!string.IsNullOrWhiteSpace(razon)) return razon;
        }

        var individual = Hijo(party, "Individual");
        if (individual is not null)
        {
            var nombreP = Texto(Hijo(individual, "Name"));
            var ap1 = Texto(Hijo(individual, "FirstSurname"));
            var ap2 = Texto(Hijo(individual, "SecondSurname"));
            // Empty name parts are skipped, so a missing second surname adds no trailing space.
            return string.Join(' ', new[] { nombreP, ap1, ap2 }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        return string.Empty;
    }

    private static (string Direccion, string CodigoPostal, string Poblacion, string Provincia, string CodigoPais) ExtraerDireccion(XElement party)
    {
        // AddressInSpain tiene PostCode/Town/Province; OverseasAddress tiene PostCodeAddress/CityName. Se prueban los dos.
        var direccionNode = party.Descendants().FirstOrDefault(e => NombreEs(e, "AddressInSpain") || NombreEs(e, "OverseasAddress"));
        // The address is searched at any depth within the party, and the first Spanish or overseas
        // address found is used. Province also falls back to ProvinceName. With no address, all
        // five fields come back empty.
        if (direccionNode is null) return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

        var dir = Texto(Hijo(direccionNode, "Address"));
        var cp = Texto(Hijo(direccionNode, "PostCode") ?? Hijo(direccionNode, "PostCodeAddress"));
        var pob = Texto(Hijo(direccionNode, "Town") ?? Hijo(direccionNode, "CityName"));
        var prov = Texto(Hijo(direccionNode, "Province") ?? Hijo(direccionNode, "ProvinceName"));
        var cod = Texto(Hijo(direccionNode, "CountryCode"));
        return (dir, cp, pob, prov, cod);
    }

    // La fecha de Facturae es yyyy-MM-dd; si trae otro formato reconocible, se conserva solo el día.
    private static string NormalizarFechaIso(string fechaTexto)
    {
        if (string.IsNullOrWhiteSpace(fechaTexto)) return string.Empty;
        // The exact yyyy-MM-dd format is tried first, then a lenient invariant parse. Any time
        // part is dropped, and an unparseable date gives an empty string.
        if (DateTime.TryParseExact(fechaTexto.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (DateTime.TryParse(fechaTexto.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2))
            return d2.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return string.Empty;
    }

    /// <summary>
    /// Midpoints round away from zero: 0.125 becomes 0.13, where Math.Round's default would give
    /// 0.12.
    /// </summary>
    private static decimal Redondear2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static decimal ParseDecimalFacturae(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0m;
        // Parsed with the invariant culture, so the decimal separator is a dot. An unparseable
        // value gives 0, just like a missing one.
        return decimal.TryParse(texto.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    /// <summary>
    /// Compares the local name only, ignoring namespace and case.
    /// </summary>
    private static bool NombreEs(XElement elemento, string nombreLocal) =>
        string.Equals(elemento.Name.LocalName, nombreLocal, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks at direct children only and returns the first match, or null.
    /// </summary>
    private static XElement? Hijo(XElement padre, string nombreLocal) =>
        padre.Elements().FirstOrDefault(e => NombreEs(e, nombreLocal));

    /// <summary>
    /// Null gives an empty string. XElement.Value joins the text of all descendants before
    /// trimming.
    /// </summary>
    private static string Texto(XElement? elemento) => elemento?.Value?.Trim() ?? string.Empty;
}
